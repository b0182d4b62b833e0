using System;
using System.Windows.Forms;
using DmsNetCommon.GenericTypes;

namespace BoxConnector
{
    /// <summary>
    /// The progress dialog of a long process. Cancel only raises Cancelled; the caller closes the
    /// window when the work ends.
    /// </summary>
    public class ProgressWindow : Form
    {
        private readonly IntPtr owner;
        private readonly ProgressBar bar = new ProgressBar { Dock = DockStyle.Top, Minimum = 0, Maximum = 100 };

        public event EventHandler Cancelled;

        public ProgressWindow(IntPtr owner, string title, string label, bool indeterminate)
        {
            this.owner = owner;
            Text = title;
            ClientSize = new System.Drawing.Size(360, 100);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ControlBox = false;
            ShowInTaskbar = false;
            bar.Style = indeterminate ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            var cancel = new Button { Text = Properties.Resources.ProgressWindow_CancelBtnText, Dock = DockStyle.Bottom };
            cancel.Click += (s, e) =>
            {
                cancel.Enabled = false;
                Cancelled?.Invoke(this, EventArgs.Empty);
            };
            Controls.Add(bar);
            Controls.Add(new Label { Text = label, Dock = DockStyle.Top });
            Controls.Add(cancel);
        }

        /// <summary>
        /// Sets the progress (0-100); may be called from any thread.
        /// </summary>
        public void UpdateProgress(int percent)
        {
            if (InvokeRequired)
                BeginInvoke(new Action<int>(UpdateProgress), percent);
            else
                bar.Value = Math.Max(0, Math.Min(100, percent));
        }

        /// <summary>
        /// Without a window manager the window is never activated, so being shown counts as the
        /// first activation, which starts the work.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            OnActivated(e);
        }

        public new DialogResult ShowDialog()
        {
            return owner != IntPtr.Zero ? ShowDialog(new WindowWrapper(owner)) : base.ShowDialog();
        }
    }
}
