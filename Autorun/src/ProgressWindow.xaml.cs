using System.Windows;

namespace Autorun
{
    /// <summary>
    /// Shown by Progressing on its own thread while a component's setup runs.
    /// </summary>
    public partial class ProgressWindow : Window
    {
        public ProgressWindow()
        {
            InitializeComponent();
        }

        public string Message
        {
            get { return textMessage.Text; }
            set { textMessage.Text = value; }
        }
    }
}
