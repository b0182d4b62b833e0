/*
 * A single shared instance gathers the connector's user-facing interactions. It gets an
 * authorization code through a native embedded-browser login dialog, shows content pickers for
 * choosing documents or save destinations, builds message boxes from localized resource strings,
 * and shows a properties dialog whose size and position persist in settings. It also shows a
 * progress dialog while work runs on a background worker. Most dialogs are owned by the parent
 * window taken from Connector.theConnector. The pickers browse through
 * ConnectionManager.Instance's connection list and folder-content callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace BoxConnector
{

    public class UIManager
    {
        #region staticMethodsDeclarations

        /// <summary>
        /// Native export in cef_dialog.dll that shows the login page at loginUrl with redirectUrl
        /// as its redirect target. It returns a string marshalled from a BSTR, which
        /// GetAuthorizationCode searches for the code parameter. Here reg_root receives the
        /// connector name, reg_value a login-dialog size key, and both sizes are passed as 0.
        /// </summary>
        [DllImport("cef_dialog.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall, EntryPoint = "GetAuthenticationResultFromCEFDialog")]
        [return: MarshalAs(UnmanagedType.BStr)]
        public static extern string GetAuthenticationResultFromCEFDialog(string reg_root, string reg_value, string loginUrl, string redirectUrl, IntPtr parent, UInt32 default_width, UInt32 default_height);

        #endregion

        // shared based, cross-class, service objects:
        protected DmsNetCommon.TraceSourceDecorated Log;
        //localization context:
        protected System.Globalization.CultureInfo CultInfo;

        //Singleton implementation. 
        private static readonly UIManager instance = new UIManager();

        /// <summary>
        /// Private, so the static field holds the only UIManager and Instance always returns that
        /// same object.
        /// </summary>
        private UIManager()
        {
        }

        public static UIManager Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Keeps the given trace log in the protected Log field, replacing any log stored by an
        /// earlier call.
        /// </summary>
        public void Init(DmsNetCommon.TraceSourceDecorated log)
        {
            Log = log;
        }
        /// <summary>
        /// Write-only: the culture is stored in CultInfo and cannot be read back through this
        /// property.
        /// </summary>
        public System.Globalization.CultureInfo culture_info
        {
            set { CultInfo = value; }
        }

        /// <summary>
        /// Returns the value of the code query parameter from the URL the login dialog hands back.
        /// The result is an empty string when the embedded browser is not loaded, when the dialog
        /// returns an empty or null string, or when no code parameter is present. The redirect
        /// target passed to the dialog is read from the redirect_uri parameter of auth_code_uri.
        /// </summary>
        public string GetAuthorizationCode(string auth_code_uri, System.Windows.Forms.IWin32Window owner)
        {
            string auth_code = string.Empty;

            if (Connector.theConnector.CEFLoaded())
            {
                string redirectUrl = string.Empty;
                // new Uri throws UriFormatException for a relative or malformed auth_code_uri, and
                // nothing in this method catches it.
                Uri uri = new Uri(auth_code_uri);
                // ParseQueryString URL-decodes the values, so redirectUrl reaches the dialog in
                // decoded form.
                System.Collections.Specialized.NameValueCollection qsCollection = System.Web.HttpUtility.ParseQueryString(uri.Query);
                // Without a redirect_uri parameter, redirectUrl stays empty and the dialog is
                // still opened.
                if (qsCollection.Count > 0 && qsCollection["redirect_uri"] != null)
                {
                    redirectUrl = qsCollection["redirect_uri"];
                }

                // owner.Handle becomes the dialog's parent, so a null owner throws
                // NullReferenceException here.
                string resultUrl = UIManager.GetAuthenticationResultFromCEFDialog(Connector.theConnector.ConnectorName, Galtarix.PowerPDF.globals.globals.regKey_login_dlg_size, auth_code_uri, redirectUrl, owner.Handle, 0, 0);
                if (!string.IsNullOrEmpty(resultUrl))
                {
                    // The parameter named "code" alone, not one whose name ends in "code=" (for
                    // example "error_code=").
                    var match = System.Text.RegularExpressions.Regex.Match(resultUrl, "(?<=^|[?&])code=");
                    int index = match.Success ? match.Index : -1;
                    if (index > -1)
                    {
                        // The search for '&' starts at the match, so the code ends where the next
                        // parameter begins.
                        int codeEnd = resultUrl.IndexOf("&", index);
                        if (codeEnd > -1)
                        {
                            // Five is the length of "code=". For "...?code=abc&state=x" with index
                            // 10, codeEnd is 18, so the result is Substring(15, 3) = "abc".
                            auth_code = resultUrl.Substring(index + 5, codeEnd - index - 5);
                        }
                        else
                        {
                            // No later parameter, so the code runs to the end of the string; for
                            // "...?code=abc" this gives "abc". The value is returned exactly as it
                            // appears in the URL, without URL-decoding.
                            auth_code = resultUrl.Substring(index + 5);
                        }
                    }
                }
            }

            return auth_code;
        }

        #region dialogs adaptors
        /// <summary>
        /// Shows the content picker at CurrentPath, with the third argument false where the
        /// destination pickers pass true. It returns the chosen items, or an empty list when the
        /// dialog is not accepted. CurrentPath goes to the window by ref, so the picker may change
        /// the caller's path.
        /// </summary>
        public List<DmsNetCommon.GenericTypes.DMSItem> PickDocuments(bool bMultiSelect, ref DmsNetCommon.GenericTypes.PathItemCollection CurrentPath)
        {
            DmsNetCommon.GenericTypes.WindowWrapper wnd = Connector.theConnector.GetParentWindow();
            // ShowInTaskbar is true only when the parent wrapper has no handle, so a picker
            // without an owner still gets a taskbar entry.
            var pickWnd = new DmsNetCommon.Forms.ContentPicker.ContentPickerWindow(
                                                                                   Connector.theConnector.ConnectorName,
                                                                                   DmsNetCommon.IconHelper.IconName.icoPerspTiff,
                                                                                   false,
                                                                                   ConnectionManager.Instance.GetSelectedConnectionId(),
                                                                                   ref CurrentPath,
                                                                                   "",
                                                                                   bMultiSelect,
                                                                                   false,
                                                                                   ConnectionManager.Instance.GetConnections,
                                                                                   ConnectionManager.Instance.GetFolderContent)
            {
                ShowInTaskbar = !wnd.HasHandle,
                OwnerHandle = wnd.Handle
            };

            // ShowDialog returns bool?, and only an explicit true counts as acceptance, so null
            // and false both lead to the empty list.
            var res = pickWnd.ShowDialog();
            if (res == true)
                return pickWnd.SelectedItems;
            return new List<DmsNetCommon.GenericTypes.DMSItem>();
        }

        /// <summary>
        /// Same picker as PickDocuments, but with the third argument true, itemName passed where
        /// PickDocuments passes an empty string, and single selection. It returns the first
        /// selected item, or null when the dialog is not accepted.
        /// </summary>
        public DmsNetCommon.GenericTypes.DMSItem PickNewDestination(string itemName, ref DmsNetCommon.GenericTypes.PathItemCollection CurrentPath)
        {
            DmsNetCommon.GenericTypes.WindowWrapper wnd = Connector.theConnector.GetParentWindow();
            var pickWnd = new DmsNetCommon.Forms.ContentPicker.ContentPickerWindow(
                                                                                   Connector.theConnector.ConnectorName,
                                                                                   DmsNetCommon.IconHelper.IconName.icoPerspTiff,
                                                                                   true,
                                                                                   ConnectionManager.Instance.GetSelectedConnectionId(),
                                                                                   ref CurrentPath,
                                                                                   itemName,
                                                                                   false,
                                                                                   false,
                                                                                   ConnectionManager.Instance.GetConnections,
                                                                                   ConnectionManager.Instance.GetFolderContent)
            {
                ShowInTaskbar = !wnd.HasHandle,
                OwnerHandle = wnd.Handle
            };

            var res = pickWnd.ShowDialog();
            // An accepted dialog must have at least one selected item; an empty SelectedItems
            // throws ArgumentOutOfRangeException on the next line.
            if (res == true)
                return pickWnd.SelectedItems[0];
            return null;
        }

        /// <summary>
        /// Unlike PickNewDestination, it sets no owner handle or taskbar flag. After construction
        /// it assigns connectionId to CurrentConnection, even though the selected connection id was
        /// given to the constructor, and sets CurrentDocName to itemName. It returns the first
        /// selection, or null when the dialog is not accepted.
        /// </summary>
        public DmsNetCommon.GenericTypes.DMSItem PickNewVersionDestination(string connectionId, string itemName, ref DmsNetCommon.GenericTypes.PathItemCollection CurrentPath)
        {
            var pickWnd = new DmsNetCommon.Forms.ContentPicker.ContentPickerWindow(
                                                                                   Connector.theConnector.ConnectorName,
                                                                                   DmsNetCommon.IconHelper.IconName.icoPerspTiff,
                                                                                   true,
                                                                                   ConnectionManager.Instance.GetSelectedConnectionId(),
                                                                                   ref CurrentPath,
                                                                                   itemName,
                                                                                   false,
                                                                                   false,
                                                                                   ConnectionManager.Instance.GetConnections,
                                                                                   ConnectionManager.Instance.GetFolderContent);
            pickWnd.CurrentConnection = connectionId;
            pickWnd.CurrentDocName = itemName;
            bool? res = pickWnd.ShowDialog();
            if (res == true)
                return pickWnd.SelectedItems[0];
            return null;
        }

        /// <summary>
        /// Asks whether to open docName read-only and returns true only for OK. A non-empty
        /// userName counts as a lock: MsgDocIsLocked, formatted with docName as {0} and userName as
        /// {1}, then comes before the confirmation on its own line. Otherwise only the confirmation
        /// text is shown.
        /// </summary>
        public bool DoOpenAsReadOnly(string docName, string userName)
        {
            string caption = BoxConnector.Properties.Resources.ResourceManager.GetString("DialogTitle");
            string msgConfirmOpenAsReadOnly = "";
            bool bIsLocked = !String.IsNullOrEmpty(userName);
            if (bIsLocked)
            {
                string msgDocIsLocked = BoxConnector.Properties.Resources.ResourceManager.GetString("MsgDocIsLocked");

                msgConfirmOpenAsReadOnly = string.Format(msgDocIsLocked, docName, userName);
            }

            string msg = BoxConnector.Properties.Resources.ResourceManager.GetString("MsgConfirmOpenAsReadOnly");
            DialogResult answer = DmsNetCommon.MUI_MessageBox.Show(Connector.theConnector.GetParentWindow(), bIsLocked ? msgConfirmOpenAsReadOnly + "\n" + msg : msg,
                                                                   caption, MessageBoxButtons.OKCancel, MessageBoxDefaultButton.Button1);
            return answer == DialogResult.OK;
        }

        /// <summary>
        /// Shows MsgDocCanBeEdited with docName as {0}, then the read-write confirmation on a new
        /// line. It returns true only for OK, so Cancel and closing the box both give false.
        /// </summary>
        public bool DoEnableReadWrite(string docName)
        {
            string caption = BoxConnector.Properties.Resources.ResourceManager.GetString("DialogTitle");
            string msgDocCanBeEdited = BoxConnector.Properties.Resources.ResourceManager.GetString("MsgDocCanBeEdited");
            string msgDocCanBeEdited2 = string.Format(msgDocCanBeEdited, docName);
            string msgConfirmEnableReadWrite = BoxConnector.Properties.Resources.ResourceManager.GetString("MsgConfirmEnableReadWrite");

            DialogResult answer = DmsNetCommon.MUI_MessageBox.Show(Connector.theConnector.GetParentWindow(),
                                                                   msgDocCanBeEdited2 + "\n" + msgConfirmEnableReadWrite, caption, MessageBoxButtons.OKCancel,
                                                                   MessageBoxDefaultButton.Button1);

            if (answer == DialogResult.OK)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns the DialogResult itself rather than a bool, since Yes, No and Cancel are three
        /// distinct answers; Yes is the default button.
        /// </summary>
        public DialogResult DoUpdateOriginalDoc()
        {
            string caption = BoxConnector.Properties.Resources.ResourceManager.GetString("DialogTitle");
            string msgConfirmUpdateOriginalDoc = BoxConnector.Properties.Resources.ResourceManager.GetString("MsgConfirmUpdateOriginalDoc");

            DialogResult answer = DmsNetCommon.MUI_MessageBox.Show(Connector.theConnector.GetParentWindow(),
                                                                   msgConfirmUpdateOriginalDoc,
                                                                   caption, MessageBoxButtons.YesNoCancel,
                                                                   MessageBoxDefaultButton.Button1);

            return answer;
        }

        /// <summary>
        /// Shows MsgDocWasModified with docName as {0}; true only when the user presses OK.
        /// </summary>
        public bool DoUpdateModifiedDoc(string docName)
        {
            string caption = BoxConnector.Properties.Resources.ResourceManager.GetString("DialogTitle");
            string msgConfirmUpdateModifiedDoc = BoxConnector.Properties.Resources.ResourceManager.GetString("MsgDocWasModified");
            string msgConfirmUpdateModifiedDoc2 = string.Format(msgConfirmUpdateModifiedDoc, docName);

            DialogResult answer = DmsNetCommon.MUI_MessageBox.Show(Connector.theConnector.GetParentWindow(),
                                                                   msgConfirmUpdateModifiedDoc2,
                                                                   caption, MessageBoxButtons.OKCancel,
                                                                   MessageBoxDefaultButton.Button1);

            if (answer == DialogResult.OK)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Looks up msgResId and fills its {0} with docName. If the resource is missing, GetString
        /// returns null and string.Format throws ArgumentNullException.
        /// </summary>
        public void DisplayFormattedWarning(string msgResId, string docName)
        {
            string caption = BoxConnector.Properties.Resources.ResourceManager.GetString("DialogTitle");
            string msg = BoxConnector.Properties.Resources.ResourceManager.GetString(msgResId);
            string msg2 = string.Format(msg, docName);
            DmsNetCommon.MUI_MessageBox.Show(Connector.theConnector.GetParentWindow(), msg2, caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
        }

        /// <summary>
        /// Joins two resource messages with a newline in one exclamation box; a missing resource
        /// adds empty text rather than throwing.
        /// </summary>
        public void DisplayWarnings(string msgResId1, string msgResId2)
        {
            string caption = BoxConnector.Properties.Resources.ResourceManager.GetString("DialogTitle");
            string msg1 = BoxConnector.Properties.Resources.ResourceManager.GetString(msgResId1);
            string msg2 = BoxConnector.Properties.Resources.ResourceManager.GetString(msgResId2);
            DmsNetCommon.MUI_MessageBox.Show(Connector.theConnector.GetParentWindow(), msg1 + "\n" + msg2, caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
        }

        /// <summary>
        /// As DisplayFormattedWarning, but the resource text takes docName as {0} and param as {1}.
        /// </summary>
        public void DisplayFormattedWarning2(string msgResId, string docName, string param)
        {
            string caption = BoxConnector.Properties.Resources.ResourceManager.GetString("DialogTitle");
            string msg = BoxConnector.Properties.Resources.ResourceManager.GetString(msgResId);
            string msg2 = string.Format(msg, docName, param);
            DmsNetCommon.MUI_MessageBox.Show(Connector.theConnector.GetParentWindow(), msg2, caption,
                                             MessageBoxButtons.OK, MessageBoxIcon.Exclamation,
                                             MessageBoxDefaultButton.Button1);
        }

        /// <summary>
        /// Shows the resource text with the Hand icon, whereas the warning methods use Exclamation.
        /// </summary>
        public void DisplayError(string msgResId)
        {
            string caption = BoxConnector.Properties.Resources.ResourceManager.GetString("DialogTitle");
            string msg = BoxConnector.Properties.Resources.ResourceManager.GetString(msgResId);
            DmsNetCommon.MUI_MessageBox.Show(Connector.theConnector.GetParentWindow(), msg, caption, MessageBoxButtons.OK,
                                              MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
        }
        /// <summary>
        /// Takes literal text, not a resource id, and shows it with the warning icon under the
        /// usual title.
        /// </summary>
        public void DisplayMessage(string msg)
        {
            string caption = BoxConnector.Properties.Resources.ResourceManager.GetString("DialogTitle");
            DmsNetCommon.MUI_MessageBox.Show(Connector.theConnector.GetParentWindow(), msg, caption, MessageBoxButtons.OK,
                                             MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
        }
        /// <summary>
        /// msgReason fills {0} of the resource text, which is shown with the Hand icon; a missing
        /// resource makes string.Format throw.
        /// </summary>
        public void DisplayFormattedError(string msgResId, string msgReason)
        {
            string caption = BoxConnector.Properties.Resources.ResourceManager.GetString("DialogTitle");
            string msg1 = BoxConnector.Properties.Resources.ResourceManager.GetString(msgResId);
            string msg = string.Format(msg1, msgReason);
            DmsNetCommon.MUI_MessageBox.Show(Connector.theConnector.GetParentWindow(), msg, caption,
                                              MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
        }

        /// <summary>
        /// Moves the description and name entries, matched by their localized Prop_Description and
        /// Prop_Name labels, out of properties and into the form's own fields. It shows the rest as
        /// formatted pairs and saves the form's final position and size. Those entries are removed
        /// from the caller's list, so the list is shorter after the call.
        /// </summary>
        public void ShowDocProperties(List<KeyValuePair<string, string>> properties)
        {
            string desc_key =  BoxConnector.Properties.Resources.ResourceManager.GetString("Prop_Description");
            string desc = string.Empty;
            string name_key =  BoxConnector.Properties.Resources.ResourceManager.GetString("Prop_Name");
            string name = string.Empty;
            // Only the first entry with each label is taken; a duplicate stays in the list and is
            // shown among the other properties.
            int index = properties.FindIndex(x => x.Key.Equals(desc_key));
            if (index != -1)
            {
                desc = properties[index].Value.ToString();
                properties.RemoveAt(index);
            }
            index = properties.FindIndex(x => x.Key.Equals(name_key));
            if (index != -1)
            {
                name = properties[index].Value.ToString();
                properties.RemoveAt(index);
            }
            List<KeyValuePair<string, string>> PropCollectionString = new List<KeyValuePair<string, string>>();
            // Every remaining value passes through PrintNumerals before display; keys are kept
            // unchanged.
            foreach (var prop in properties)
            {
                PropCollectionString.Add(new KeyValuePair<string, string>
                    (prop.Key, DmsNetCommon.DisplayFormat.Numerals.PrintNumerals(prop.Value)));
            }

            // The form is disposed when the method returns, after the settings below have read its
            // Location and Size.
            using var propForm = new DmsNetCommon.Forms.DocPropertiesForm(DmsNetCommon.IconHelper.IconName.icoPerspTiff)
            {
                LayoutType = DmsNetCommon.Forms.DocPropertiesForm.LayoutTypes.WithoutOpenUri,
                Properties = PropCollectionString,
                FileName = name,
                Description = desc
            };
            Point location = BoxConnector.Properties.Settings.Default.DocProperties_Location;
            Size size = BoxConnector.Properties.Settings.Default.DocProperties_Size;

            // An empty size (0 by 0) counts as no stored layout, so the form keeps its default
            // size and position; otherwise both are restored together.
            if (!size.IsEmpty)
            {
                propForm.Size = size;
                propForm.Location = location;
            }

            // Modal: the lines below run only after the user closes the form.
            propForm.ShowDialog(Connector.theConnector.GetParentWindow());

            // Saved on every close, whatever the dialog result, so the next call reopens the form
            // with this layout.
            BoxConnector.Properties.Settings.Default.DocProperties_Location = propForm.Location;
            BoxConnector.Properties.Settings.Default.DocProperties_Size = propForm.Size;
            BoxConnector.Properties.Settings.Default.Save();
        }
        #endregion

        #region Progress support
        /// <summary>
        /// Creates ProgressWindow, shows it as a dialog,
        /// runs work in the background, then closes the window when the work is completed
        /// </summary>
        /// <param name="title"></param>
        /// <param name="labelText"></param>
        /// <param name="doWork"></param>
        /// <param name="doWorkParameter">Parameter for doWork method - a ProgressData gets the window's progress method</param>
        /// <param name="doCancelled">called when the window is cancelled</param>
        /// <param name="doCompleted">additional method to be called at the completion of work (after closing wnd)</param>
        /// <returns></returns>
        public object RunLongProcess(string title, string labelText,
                                                          System.ComponentModel.DoWorkEventHandler doWork,
                                                          object doWorkParameter,
                                                          EventHandler doCancelled = null,
                                                          System.ComponentModel.RunWorkerCompletedEventHandler doCompleted = null,
                                                          bool indeterminate = true)
        {
            // The progress window is owned by the parent window's handle, and the work starts only
            // once that window is shown.
            DmsNetCommon.GenericTypes.WindowWrapper wnd = Connector.theConnector.GetParentWindow();
            var progressWindow = new ProgressWindow(wnd.Handle, title, labelText, indeterminate);
            // Both locals are captured by the lambdas below. The flag makes the worker start once,
            // even though Activated fires again each time the window regains focus.
            bool bWorkStarted = false;
            object workResult = null;

            // The worker was started on the UI thread inside Activated, so this handler runs
            // there. Closing the window here ends the ShowDialog call below.
            System.ComponentModel.RunWorkerCompletedEventHandler workerCompleted = new System.ComponentModel.RunWorkerCompletedEventHandler(
                                                (sender, e) =>
                                                {
                                                    if (progressWindow != null)
                                                        progressWindow.Close();

                                                    // Error and Cancelled are checked before e.Result is
                                                    // read, because reading Result when Error is set
                                                    // throws. An exception in doWork therefore yields
                                                    // null rather than being rethrown.
                                                    workResult = e.Error == null && !e.Cancelled ? e.Result : null;
                                                    // doCompleted runs after the window has been closed
                                                    // and gets the same event data, including any error.
                                                    if (doCompleted != null)
                                                        doCompleted(sender, e);
                                                });


            // The work starts from Activated rather than before ShowDialog, so the window is
            // already shown when a fast job completes and closes it.
            EventHandler delayedActivation = new EventHandler((sender, e) =>
                                        {
                                            if (!bWorkStarted)
                                            {
                                                bWorkStarted = true;
                                                System.ComponentModel.BackgroundWorker bw = new System.ComponentModel.BackgroundWorker();
                                                // With no doWork, the worker completes at once with
                                                // a null result, which simply closes the window.
                                                if (doWork != null)
                                                    bw.DoWork += doWork;
                                                bw.RunWorkerCompleted += workerCompleted;

                                                // doWorkParameter reaches doWork as e.Argument, and
                                                // whatever doWork stores in e.Result becomes this
                                                // method's return value.
                                                bw.RunWorkerAsync(doWorkParameter);
                                            }
                                        });

            progressWindow.Activated += delayedActivation;

            // The worker is a local object that is never asked to cancel, so e.Cancelled is true
            // only if doWork itself sets e.Cancel.
            if (doCancelled != null)
                progressWindow.Cancelled += doCancelled;


            // When the parameter is a ProgressData, its UpdateProgress is pointed at the window's
            // progress method before the dialog opens, so doWork can report progress through it.
            // Any other parameter type is passed on without this link.
            var progressData = doWorkParameter as DmsNetCommon.Forms.ProgressData;
            if (progressData != null)
                progressData.UpdateProgress = progressWindow.UpdateProgress;

            // Runs the window's message loop until the window closes; when workerCompleted did the
            // closing, workResult is already set.
            progressWindow.ShowDialog();

            // Null when the work failed, was cancelled, or had not finished when the dialog
            // returned.
            return workResult;
        }
        #endregion
    }
}
