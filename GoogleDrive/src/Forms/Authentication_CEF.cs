/*
 * Runs the OAuth sign-in page in a native dialog exported by cef_dialog.dll. GetAuthorizationCode
 * reads redirect_uri from the authorization URL's query, opens the dialog with it, and keeps
 * whatever string the dialog returns. ResponseQuery parses that stored string as a URL query each
 * time it is read, so it is empty until a call has succeeded. Errors are logged and reported as
 * false.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DmsNetCommon;
using Newtonsoft.Json;
using Galtarix.PowerPDF.globals;
using System.Web;
using GoogleDrive.Core;

namespace GoogleDrive.Forms
{
    /// <summary>Support Galtarix Embeded Browser (CEF), so if CEF installed we can use it for authentication.</summary>
    internal class Authentication_CEF
    {
        /// <summary>
        /// The BStr return is marshalled into a .NET string; this class passes zero for both
        /// default sizes.
        /// </summary>
        [DllImport(@"cef_dialog.dll", EntryPoint = "GetAuthenticationResultFromCEFDialog", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public static extern string GetAuthenticationResultFromCEFDialog(string reg_root,
                                                                         string reg_value,
                                                                         string loginUrl,
                                                                         string redirectUrl,
                                                                         IntPtr parent,
                                                                         uint default_width,
                                                                         uint default_height);

        /// <summary>
        /// Starting empty lets ResponseQuery return an empty collection before any sign-in.
        /// </summary>
        private string _response = "";

        /// <summary>Authorization result</summary>
        public NameValueCollection ResponseQuery { get { return HttpUtility.ParseQueryString(_response); } }

        public bool GetAuthorizationCode(string dataStoreName,
                                         string authUri,
                                         IWin32Window owner)
        {
            try
            {
                string redirectUrl = string.Empty;
                // Parse URI to try to find the redirect_uri parameter value
                var parameters = HttpUtility.ParseQueryString(new Uri(authUri).Query);
                // Without a redirect_uri in the query, an empty redirect URL is passed to the
                // dialog. A relative or malformed authUri makes the Uri constructor throw, which
                // ends in false.
                if (parameters.Count > 0 && parameters["redirect_uri"] != null)
                {
                    redirectUrl = parameters["redirect_uri"];
                }
                else
                {
                    Log.TraceData(TraceEventType.Verbose, "GetAuthorizationCode(). No redirect uri.");
                }

                // dataStoreName goes in as reg_root and the dialog-size value from globals as
                // reg_value; owner.Handle parents the dialog.
                _response = Authentication_CEF.GetAuthenticationResultFromCEFDialog(dataStoreName, globals.regKey_login_dlg_size, authUri, redirectUrl, owner.Handle, 0, 0);

                // Any non-empty string counts as success; its contents are not checked here and
                // are read later through ResponseQuery.
                if (!string.IsNullOrEmpty(_response))
                {
                    Log.TraceData(TraceEventType.Verbose, "GetAuthorizationCode(). Have the response.");
                    return true;
                }

                Log.TraceData(TraceEventType.Verbose, "GetAuthorizationCode(). Empty response.");
            }
            catch 
            {
                Log.TraceData(TraceEventType.Verbose, "GetAuthorizationCode(). Unknown error.");
            }
            Log.TraceData(TraceEventType.Verbose, "GetAuthorizationCode(). Result: False.");
            return false;
        }
        /// <summary>
        /// Being static readonly, the logger is created before any instance method that uses it
        /// runs, even though it is declared last.
        /// </summary>
        protected static readonly TraceSourceDecorated Log = new TraceSourceDecorated("GoogleDrive", SourceLevels.Verbose, 1);
    }
}
