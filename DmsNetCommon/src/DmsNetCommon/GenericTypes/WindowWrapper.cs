using System;
using System.Windows.Forms;

namespace DmsNetCommon.GenericTypes
{
    /// <summary>
    /// A window handle of the host, to own the connector's dialogs.
    /// </summary>
    public class WindowWrapper : IWin32Window
    {
        public WindowWrapper(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }

        public bool HasHandle
        {
            get { return Handle != IntPtr.Zero; }
        }
    }
}
