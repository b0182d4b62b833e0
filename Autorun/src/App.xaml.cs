using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Autorun
{
    public partial class App : Application
    {
        public static App Instance => (App)Current;

        /// <summary>
        /// Sets the UI culture from a language tag such as "de-DE"; an unknown tag throws.
        /// </summary>
        public void SwitchLanguage(string tag)
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(tag);
        }

        /// <summary>
        /// The constructor does the silent run and the error cases itself and then ends the run;
        /// the window is shown after the queued work, so such a run ends before it is shown.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            MainWindow window = new MainWindow();
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(window.Show));
        }
    }
}
