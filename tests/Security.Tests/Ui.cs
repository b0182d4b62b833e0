using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Plays the user of modal dialogs: each step acts, on the UI thread, on the next visible
    /// form (of type TForm) that opens while show() runs.
    /// </summary>
    internal static class Ui
    {
        public static T Answer<TForm, T>(Func<T> show, params Action<TForm>[] steps) where TForm : Form
        {
            Exception failure = null;
            var handled = new HashSet<Form>();
            int next = 0;
            DateTime lastStep = DateTime.Now;
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                if (next == steps.Length)
                {
                    // A dialog still open long after the last step would hang the run: close it.
                    if ((DateTime.Now - lastStep).TotalSeconds > 10)
                        foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
                        {
                            failure = failure ?? new Exception("dialog left open: " + open.Text);
                            open.Close();
                        }
                    return;
                }
                TForm form = Application.OpenForms.OfType<TForm>().FirstOrDefault(f => f.Visible && !handled.Contains(f));
                if (form == null)
                    return;
                handled.Add(form);
                lastStep = DateTime.Now;
                Action<TForm> step = steps[next++];
                // Run after this tick returns, so that a dialog the step opens gets its own turn.
                form.BeginInvoke(new Action(() =>
                {
                    try { step(form); }
                    catch (Exception ex) { failure = failure ?? ex; form.Close(); }
                }));
            };
            timer.Start();
            T result;
            try { result = show(); }
            finally { timer.Dispose(); }
            if (failure != null)
                throw failure;
            Assert.Equal(steps.Length, next);
            return result;
        }

        /// <summary>
        /// Runs the action on a thread of its own whose posts run in its own message loop, as on
        /// the host's UI thread. (Mono's WinForms context posts to the first thread that used
        /// WinForms in the process, which a later test thread would never see run.)
        /// </summary>
        public static void OnUiContext(Action action)
        {
            Exception failure = null;
            var thread = new System.Threading.Thread(() =>
            {
                System.Threading.SynchronizationContext.SetSynchronizationContext(new ThreadContext());
                WindowsFormsSynchronizationContext.AutoInstall = false;
                try { action(); }
                catch (Exception ex) { failure = ex; }
                finally { WindowsFormsSynchronizationContext.AutoInstall = true; }
            });
            thread.Start();
            thread.Join();
            if (failure != null)
                throw failure;
        }

        private class ThreadContext : System.Threading.SynchronizationContext
        {
            private readonly Control control = new Control();

            public ThreadContext() => control.CreateControl();
            public override void Post(System.Threading.SendOrPostCallback d, object state) => control.BeginInvoke(d, state);
            public override void Send(System.Threading.SendOrPostCallback d, object state) => control.Invoke(d, state);
        }

        public static Control Find(this Form form, string name) => form.Controls.Find(name, true)[0];

        public static void Press(this Control form, string text) =>
            All(form).OfType<Button>().First(b => b.Text == text).PerformClick();

        private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

        public static void Select(this ListView list, string text)
        {
            foreach (ListViewItem row in list.Items)
                row.Selected = row.Text == text;
        }
    }
}
