using System;
using System.Windows.Forms;

namespace DmsNetCommon
{
    /// <summary>
    /// The connectors' message box, in the language of the current UI culture.
    /// </summary>
    public static class MUI_MessageBox
    {
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons,
                                        MessageBoxDefaultButton defaultButton)
        {
            return Show(owner, text, caption, buttons, MessageBoxIcon.None, defaultButton);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon,
                                        MessageBoxDefaultButton defaultButton)
        {
            return MessageBox.Show(text, caption, buttons, icon, defaultButton);
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons,
                                        MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            // A window with no handle owns nothing: the box then has no owner.
            if (owner == null || owner.Handle == IntPtr.Zero)
                return Show(text, caption, buttons, icon, defaultButton);
            return MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);
        }
    }
}
