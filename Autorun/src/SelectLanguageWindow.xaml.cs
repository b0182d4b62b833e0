using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Autorun
{
    /// <summary>
    /// One radio button per offered language, its Tag the culture tag. OK and close only hide the
    /// window, so MainWindow shows the same instance again.
    /// </summary>
    public partial class SelectLanguageWindow : Window
    {
        public SelectLanguageWindow()
        {
            InitializeComponent();
        }

        public void ClearLanguages()
        {
            PanelLanguages.Children.Clear();
        }

        public RadioButton AddLanguage(string text, string tag)
        {
            RadioButton item = new RadioButton { Content = text, Tag = tag, Margin = new Thickness(0, 2, 0, 2) };
            PanelLanguages.Children.Add(item);
            return item;
        }

        /// <summary>
        /// The checked language, or null when none is.
        /// </summary>
        public RadioButton GetSelectItem()
        {
            return PanelLanguages.Children.OfType<RadioButton>().FirstOrDefault(item => item.IsChecked == true);
        }

        public void SetSelectItem(RadioButton item)
        {
            item.IsChecked = true;
        }

        public void SetSelectItem(int index)
        {
            SetSelectItem((RadioButton)PanelLanguages.Children[index]);
        }

        public int GetCount()
        {
            return PanelLanguages.Children.Count;
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        // Closing from the title bar or with Alt+F4 hides too; the application's shutdown still
        // closes it.
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
    }
}
