using System.Diagnostics;
using System.Runtime.InteropServices;
using DmsNetCommon;
using DmsNetCommon.GenericTypes;

namespace BoxConnector
{
    /// <summary>
    /// The connector's start, created by the host: it sets up the shared trace source and the
    /// UIManager.
    /// </summary>
    public class Connector
    {
        public static Connector theConnector;
        public static TraceSourceDecorated Log;

        public Connector()
        {
            theConnector = this;
            Log = new TraceSourceDecorated("BoxConnector", SourceLevels.Warning, 2);
            UIManager.Instance.Init(Log);
        }

        public string ConnectorName
        {
            get { return Properties.Resources.DialogTitle; }
        }

        /// <summary>
        /// Whether the native browser dialog (cef_dialog.dll) can be loaded.
        /// </summary>
        public bool CEFLoaded()
        {
            try
            {
                Marshal.Prelink(typeof(UIManager).GetMethod(nameof(UIManager.GetAuthenticationResultFromCEFDialog)));
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The host's main window, owner of the connector's dialogs.
        /// </summary>
        public WindowWrapper GetParentWindow()
        {
            return new WindowWrapper(Process.GetCurrentProcess().MainWindowHandle);
        }
    }
}
