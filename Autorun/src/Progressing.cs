/*
 * Shows a progress window on its own STA thread with its own dispatcher loop, so the window keeps
 * painting while the caller blocks on a child process; HideWindow ends that thread.
 */
using System.Windows;
using System.Threading;
using System.Windows.Threading;

namespace Autorun
{
    public class Progressing
    {
        Thread viewerThread;

        public void ShowWindow(string message, string title, FlowDirection flowDirection)
        {
            viewerThread = new Thread(
                delegate()
                {
                    var window = new ProgressWindow();
                    window.Message = message;
                    window.Title = title;
                    window.FlowDirection = flowDirection;
                    window.Show();
                    System.Windows.Threading.Dispatcher.Run();
                }
            );
            viewerThread.SetApartmentState(ApartmentState.STA);
            viewerThread.Start();
        }

        public void HideWindow()
        {
            if (viewerThread != null)
            {
                // Aborting the thread stops its dispatcher loop; clearing the field makes a later
                // call do nothing.
                viewerThread.Abort();
                viewerThread = null;
            }
        }

    }
}
