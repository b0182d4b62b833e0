using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Plays the user of a modal dialog: once a visible form of type TForm is open, acts on it on
    /// the UI thread.
    /// </summary>
    internal static class Ui
    {
        public static T Answer<TForm, T>(Func<T> show, Action<TForm> act) where TForm : Form
        {
            Exception failure = null;
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                TForm form = Application.OpenForms.OfType<TForm>().FirstOrDefault(f => f.Visible);
                if (form == null)
                    return;
                timer.Stop();
                try { act(form); }
                catch (Exception ex) { failure = ex; form.Close(); }
            };
            timer.Start();
            T result = show();
            timer.Dispose();
            if (failure != null)
                throw failure;
            return result;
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
