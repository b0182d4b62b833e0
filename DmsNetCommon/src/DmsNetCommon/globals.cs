using System;
using System.IO;

namespace Galtarix.PowerPDF.globals
{
    /// <summary>
    /// The host's shared settings.
    /// </summary>
    public static class globals
    {
        /// <summary>
        /// The registry value that keeps the size of the sign-in dialog.
        /// </summary>
        public static string regKey_login_dlg_size = "LoginDialogSize";

        /// <summary>
        /// The host's folder in the user's application data.
        /// </summary>
        public static string appdata_folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Galtarix", "PowerPDF");
    }
}
