/*
 * Connects a host application to a Documentum repository through the DFC interop and exposes it as
 * a COM-visible document-management connector. The host drives menu, open, save and close entry
 * points, and these run repository queries, check-out and check-in operations and a local file
 * cache. Initialize creates the DFC client objects on first use and records the checkout
 * directory. StartSession then binds the session that the repository query methods check for
 * before they run. Documents move through shared dictionaries: OpenDoc stages metadata and a
 * server path, DocOpen downloads and registers the file, DocPrepareSave records a save choice that
 * DocSave consumes, and DocClose undoes the checkout and removes the cached copy. Static helpers
 * register the COM class under a Connectors registry key and fetch file-type icons through Win32
 * shell calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DMSConnector;
using DmsNetCommon;
using JalnoTro;
using JalnoTro.Properties;
using JalnoTro.Resources;
using Microsoft.Win32;

namespace DocumentumAPI
{
    /// <summary>
    /// The ProgId given here is also read back at registration time to name the registry subkey, so
    /// changing it changes both the COM name and the registered connector key.
    /// </summary>
    [ProgId("RENRILIODocumentum.Connector")]
    public class DocumentumAPIFull : MarshalByRefObject, IDisposable, IDocumentumAPI, DMSConnector.IPropertyPageHandler
    {
        /// <summary>
        /// Starts true, so menu items stay enabled until an Initialize attempt fails. Initialize
        /// sets it false when the factory or local client is missing and true again when both
        /// exist, and MenuGetItemState returns it for every item.
        /// </summary>
        private bool m_IsInitializedSuccessfully = true;
        #region private members

        // Variables that hold pointers to global interfaces
        private Documentum.Interop.DFC.DfClientX m_pClientX;   // IDfClientX
        /// <summary>
        /// Local client obtained from the factory. Initialize treats the factory and this client
        /// both being non-null as already initialized and returns at once.
        /// </summary>
        private Documentum.Interop.DFC.IDfClient m_pClient;   // IDfClient

        // Variables that hold pointers to session-specific interfaces
        private Documentum.Interop.DFC.IDfSession m_pCurrentSession;   // IDfSession
        /// <summary>
        /// Created by the first StartSession after a release and reused by later calls, which first
        /// clear its identity for the target docbase.
        /// </summary>
        private Documentum.Interop.DFC.IDfSessionManager m_pSessionManager;   // IDfSessionManager

        // Login related members
        private Documentum.Interop.DFC.IDfLoginInfo m_pLoginInfo;   // IDfLoginInfo
        /// <summary>
        /// Repository name from the last StartSession call; it is used to fetch the session and is
        /// returned by GetDocbaseName.
        /// </summary>
        private string m_sDocbaseName;

        /// <summary>
        /// Metadata staged by OpenDoc for a picked document and removed by DocOpen when it takes
        /// it. Without a staged entry, DocOpen has to rebuild the metadata through
        /// PrepareDocItemMetaInfo.
        /// </summary>
        private Dictionary<string, DocItemMetaInfo> m_AboutToOpenDocs = new Dictionary<string, DocItemMetaInfo>();
        /// <summary>
        /// Documents currently open in the host, keyed by object id. DocOpen adds entries, DocClose
        /// removes them on a normal close, and DocSave rewrites the entry after a save.
        /// </summary>
        private Dictionary<string, DocItemMetaInfo> m_OpenedDocs = new Dictionary<string, DocItemMetaInfo>();
        /// <summary>
        /// Save choices recorded by DocPrepareSave and removed by DocSave in its finally block.
        /// Because the prepare step uses Add, a second prepare for the same id with no DocSave in
        /// between throws.
        /// </summary>
        private Dictionary<string, DocItemSaveInfo> m_DocsSaveInfo = new Dictionary<string, DocItemSaveInfo>();
        /// <summary>
        /// Maps an object id to its repository path in the form folder/name. PrepareDocItemMetaInfo
        /// needs an entry here to open a document that OpenDoc did not stage.
        /// </summary>
        private Dictionary<string, string> m_DocIDPathMap = new Dictionary<string, string>();

        /// <summary>
        /// Set once Login succeeds; while it is true, Login skips the authentication form.
        /// </summary>
        public bool m_Logined = false;

        #endregion private members

        #region public members

        /// <summary>
        /// Used as the caption of every message box shown here and as the menu title.
        /// </summary>
        static public string m_ConnectorName = "RENRILIO Documentum";
        public string m_LanguageCode;
        public string m_UserProfile = Environment.GetEnvironmentVariable("USERPROFILE");
        /// <summary>
        /// Host window handle, written through the write-only ParentWindow property.
        /// </summary>
        public  int m_ParentWindow = 0;
        /// <summary>
        /// Checkout directory ending in exactly one backslash. It is filled in by Initialize and
        /// copied into DocItemMetaInfo's static local path.
        /// </summary>
        public string m_UserDokuPath;
        /// <summary>
        /// Built by Init from the resource menu definitions. The menu methods index into it, so
        /// Init must run before them.
        /// </summary>
        public MenuItemList m_MenuItems;

        // define member as internal -> can be accessed by from within our assembly only!
        internal static TraceSource Log = new TraceSource("RENRILIOConnector");

        #endregion public members
        
        #region COM Registration

        /// <summary>
        /// Called by regasm at registration. It opens or creates each level of HKLM\Software down
        /// to the Connectors key, then adds a subkey named after the class ProgId; the presence of
        /// that subkey is what registers the connector.
        /// </summary>
        [ComRegisterFunction]   // This function is called by regasm
        public static void RegisterAsConnector(Type t)
        {
            // An empty machine name opens the local machine's hive.
            RegistryKey machineKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, string.Empty);
            RegistryKey softwareKey = OpenOrCreateSubkey(machineKey, "Software");
            RegistryKey qualatiaKey = OpenOrCreateSubkey(softwareKey, "QualaTia");
            RegistryKey connectorsKey = OpenOrCreateSubkey(qualatiaKey, "Connectors");

            // Get the ProgId of the class from the custom attribute
            string progId = ((ProgIdAttribute)t.GetCustomAttributes(typeof(ProgIdAttribute), true).First()).Value;
            // The subkey is created with no values; only its existence is used.
            RegistryKey connectorKey = OpenOrCreateSubkey(connectorsKey, progId);
        }

        /// <summary>
        /// Removes the ProgId subkey under the Connectors key. DeleteSubKey throws when the subkey
        /// is missing or has child keys.
        /// </summary>
        [ComUnregisterFunction]   // This function is called by regasm
        public static void UnregisterAsConnector(Type t)
        {
            RegistryKey machineKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, string.Empty);

            // Get the ProgId of the class from the custom attribute
            string progId = ((ProgIdAttribute)t.GetCustomAttributes(typeof(ProgIdAttribute), true).First()).Value;

            // open software\QualaTia\Connectors key and remove Connector subkey
            machineKey.DeleteSubKey(@"Software\Qualatia\Connectors\" + progId);
        }

        #endregion COM Registration

        #region Initialize protection
        /// <summary>
        /// Set only by Dispose(true), so any later Dispose call does nothing.
        /// </summary>
        protected bool m_bDisposed = false;
        #endregion Initialize protection

        #region Initialize logging
        /// <summary>
        /// Replaces every listener on the shared static trace source with the given one and sets
        /// the level from a SourceSwitch value string such as "verbose". Since Log is static, the
        /// last call affects all instances.
        /// </summary>
        public static void SetLog(TextWriterTraceListener listener, string level)
        {
            Log.Listeners.Clear();
            Log.Listeners.Add(listener);
            Log.Switch = new SourceSwitch("RENRILIOConnectorSwitch", level);
        }
        #endregion Initialize logging

        #region Constructor/Destructor

        /// <summary>
        /// Asks LogHelper for a log file path. An empty result leaves the trace source with its
        /// default listeners and switch.
        /// </summary>
        public DocumentumAPIFull()
        {
            var sLogFile = LogHelper.LogFile("RENRILIODocumentum");
            if (!string.IsNullOrEmpty(sLogFile))
            {
                Trace.AutoFlush = true;
                TextWriterTraceListener listener = new TextWriterTraceListener(sLogFile);
                SetLog(listener, "verbose");
            }
        }

        /// <summary>
        /// Passes false, so the finalizer neither releases the session nor clears the DFC
        /// references; only an explicit Dispose does that.
        /// </summary>
        ~DocumentumAPIFull()
        {
            Dispose(false);
        }

        /// <summary>
        /// MarshalByRefObject Members
        /// </summary>
        public override object InitializeLifetimeService()
        {
            // Returning null gives the remoted object an infinite lease, so remoting does not
            // disconnect it while a remote caller still holds a reference.
            return null;
        }

        /// <summary>
        /// Public implementation of Dispose pattern callable by consumers
        /// </summary>
        public void Dispose()
        {
            // Runs the full cleanup: releases the session and drops the DFC references before
            // finalization is suppressed.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose(bool disposing) executes in two distinct scenarios
        /// </summary>
        /// <param name="disposing"></param>
        /// <remarks>
        /// If disposing equals true, the method has been called directly or indirectly by a user's code. Managed and unmanaged resources can be disposed.
        /// If disposing equals false, the method has been called by the runtime from inside the finalizer and you should not reference other objects. Only unmanaged resources can be disposed.
        /// </remarks>
        protected virtual void Dispose(bool disposing)
        {
            // The guard makes repeated calls harmless. Only the disposing path sets the flag and
            // does work.
            if (!m_bDisposed)
            {
                if (disposing)
                {
                    // Release managed resources
                    m_bDisposed = true;
                    // ReleaseSession catches its own exceptions, so the two client references
                    // below are cleared even when releasing the session fails.
                    ReleaseSession();
                    m_pClientX = null;
                    m_pClient = null;
                }
            }
        }

        #endregion Constructor/Destructor

        #region External functions

        /// <summary>
        /// Reports whether DFC can be loaded by running Initialize; any exception counts as
        /// missing. A failed Initialize also shows its failure message box from its finally block.
        /// </summary>
        public bool IsPrerequisitePresent()
        {
            bool bRet = false;
            try
            {
                bRet = Initialize();
            }
            catch (Exception )
            {
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Looks in the 32-bit registry view for the DFC ProgID, follows its CLSID to the class
        /// key, and accepts only when that class's default value is exactly "DfClientX Class". A
        /// missing key at either step returns false.
        /// </summary>
        public bool CheckDFCInstalled()
        {
            Log.TraceInformation("CheckDFCInstalled in");

            // The 32-bit view is opened explicitly, so the lookup reads the same registration area
            // whether the process runs as 32 or 64 bit.
            using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using RegistryKey clsidKey = localMachine.OpenSubKey(@"Software\Classes\Documentum.Dfc\CLSID");
            if (clsidKey != null)
            {
                // The default value of the ProgID's CLSID key holds the class id string used to
                // build the class key path below.
                string clsid = clsidKey.GetValue(string.Empty).ToString();
                using RegistryKey classKey = localMachine.OpenSubKey(@"Software\Classes\CLSID\" + clsid);
                if (classKey != null)
                {
                    string sValue = classKey.GetValue(string.Empty).ToString();
                    if (sValue == @"DfClientX Class")
                    {
                        Log.TraceInformation("CheckDFCInstalled out: true");
                        return true;
                    }
                }
            }

            Log.TraceInformation("CheckDFCInstalled out: false");
            return false;
        }

        /// <summary>
        /// Loads icons by index from an icon-bearing file. ExtractIconFromFile calls it and must
        /// destroy each handle it returns.
        /// </summary>
        [DllImport("Shell32", CharSet = CharSet.Auto)]
        static extern int ExtractIconEx(
              string lpszFile
              , int nIconIndex
              , IntPtr[] phIconLarge
              , IntPtr[] phIconSmall
              , int nIcons);   

        /// <summary>
        /// Frees the icon handles returned by ExtractIconEx and SHGetFileInfo.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern int DestroyIcon(IntPtr hIcon);
        
        /// <summary>
        /// Queries the shell for a file type's icon. With SHGFI_USEFILEATTRIBUTES the path need not
        /// exist, so an extension alone is enough.
        /// </summary>
        [DllImport("Shell32", CharSet = CharSet.Auto)]
        static extern IntPtr SHGetFileInfo(string pszPath,
            int dwFileAttributes,
            out SHFILEINFO psfi,
            int cbFileInfo,
            FileInfoFlags uFlags);

        /// <summary>
        /// Re-parents the property page form into the host's window in IPropertyPageHandler.Create.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
        
        /// <summary>
        /// Creates the DFC objects at most once. If both the factory and the client are already
        /// set, it returns true at once. Otherwise it prepares CLASSPATH, builds the factory, the
        /// local client and the client registry, and records the checkout directory. The return
        /// value also needs the client registry, while the finally block looks only at the factory
        /// and the client. Each failing call shows the failure message box again, and every public
        /// entry that calls this one can trigger it.
        /// </summary>
        public bool Initialize()
        {
            Log.TraceInformation("Initialize in");

            bool bRet = false;

            if(m_pClientX != null && m_pClient != null)   // already initialized
            {
                Log.TraceInformation("Initialize out: true");
                return true;
            }

            try
            {
                // Creation runs only while the factory is null, so this block is skipped on any
                // call after the factory exists.
                if (m_pClientX == null)
                {
                    // Runs before the factory is created, so the process CLASSPATH is already set
                    // when DFC is loaded.
                    FixClasspath4DFC();
                    Log.TraceInformation("Path fixed");

                    // A failure to create the client surfaces as an exception in the catch below,
                    // not as a load failure of this assembly.
                    m_pClientX = new Documentum.Interop.DFC.DfClientX();
                    Log.TraceInformation("DfClientX created");

                    if (m_pClientX != null)
                    {
                        m_pClient = m_pClientX.getLocalClient();
                        Log.TraceInformation("got LocalClient");

                        if (m_pClient != null)
                        {
                            Documentum.Interop.DFC.IDfClientRegistry pClientRegistry = m_pClientX.getClientRegistry();
                            Log.TraceInformation("got ClientRegistry");

                            if (pClientRegistry != null)
                            {
                                // The checkout directory is normalized to end in exactly one
                                // backslash. For example, D:\co/ with a trailing space is trimmed
                                // of spaces, slashes and backslashes to D:\co and becomes D:\co\.
                                m_UserDokuPath = pClientRegistry.getCheckoutDirectory();
                                m_UserDokuPath = m_UserDokuPath.TrimEnd(" \\/".ToCharArray());
                                m_UserDokuPath = m_UserDokuPath + "\\";
                                // A shared static copy, so DocItemMetaInfo builds its local cache
                                // paths under the same directory that checkouts use.
                                DocItemMetaInfo._userLocalDocumentPath = m_UserDokuPath;
                                Log.TraceInformation("we are good");
                                bRet = true;
                            }
                        }


                    }
                }
            }
            catch (Exception ex)
            {
                Log.TraceInformation(string.Format("Exception: {0} {1}", ex.ToString(), ex.GetType().ToString()));
                Log.TraceInformation(string.Format("Exception message: {0}", string.IsNullOrEmpty(ex.Message) ? "null" : ex.Message));
                Log.TraceInformation(string.Format("Exception inner: {0}", ex.InnerException));
            }
            finally
            {
                // Failure is reported from inside the finally block, so the message appears both
                // when creation threw and when a DFC call returned null.
                if (m_pClientX == null || m_pClient == null)
                {
                    // Failed to initialize DFC -> most likely the DFC components are missing (or failed to load)
                    m_IsInitializedSuccessfully = false;
                    MUI_MessageBox.Show(StringResources.strInitFail, m_ConnectorName, MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                }
                else
                {
                    m_IsInitializedSuccessfully = true;
                }
            }
            Log.TraceInformation("Initialize out: " + bRet.ToString());

            return bRet;
        }

        /// <summary>
        /// Gives access to the C runtime's _wputenv, which updates the C runtime's copy of the
        /// environment as well as the process environment.
        /// </summary>
        public class CRT
        {
            [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            public static extern int _wputenv(string strEnv);
        }

        /// <summary>
        /// Acts only when the process has no CLASSPATH. It then builds one from the machine value
        /// followed by the user value and sets it through _wputenv; an existing process value is
        /// left alone and counts as success. Example: machine "a.jar;" and user "b.jar" give
        /// "CLASSPATH=a.jar;b.jar". With no user value the result is "CLASSPATH=a.jar;".
        /// </summary>
        bool FixClasspath4DFC()
        {
            string process_classpath = Environment.GetEnvironmentVariable("CLASSPATH", EnvironmentVariableTarget.Process);
            string user_classpath = Environment.GetEnvironmentVariable("CLASSPATH", EnvironmentVariableTarget.User);
            string machine_classpath = Environment.GetEnvironmentVariable("CLASSPATH", EnvironmentVariableTarget.Machine);

            bool bRet = false;
            if (string.IsNullOrEmpty(process_classpath))
            {
                process_classpath = "CLASSPATH=";

                if (!string.IsNullOrEmpty(machine_classpath))
                    process_classpath += machine_classpath.Trim(new char[] { ';' }) + ";";
                if (!string.IsNullOrEmpty(user_classpath))
                    process_classpath += user_classpath.Trim(new char[] { ';' });

                try
                {
                    // _wputenv returns 0 on success. An exception, such as a missing runtime entry
                    // point, is caught and reported as false.
                    bRet = (CRT._wputenv(process_classpath) == 0);
                }
                catch
                {
                    bRet = false;
                }
            }
            else
                bRet = true;

            return bRet;
        }

        /// <summary>
        /// Lists repository names from the client's docbase map after Initialize. If any entry
        /// comes back empty, the whole result is discarded and an empty array is returned.
        /// </summary>
        public string[] GetDocbaseNames()
        {
            string[] emptyArray = new string[0];
            // Initialize shows its own failure message, so a missing DFC also surfaces as a dialog
            // from this call.
            if (!Initialize())
            {
                return emptyArray;
            }

            Documentum.Interop.DFC.IDfDocbaseMap pDocbaseMap = m_pClient.getDocbaseMap();
            int nCount = pDocbaseMap.getDocbaseCount();
            List<string> list = new List<string>();
            for (int i = 0; i < nCount; ++i)
            {
                string sName = pDocbaseMap.getDocbaseName(i);
                if (string.IsNullOrEmpty(sName))
                {
                    return emptyArray;
                }
                list.Add(sName);
            }
            return list.ToArray();
        }


        public string GetDocbaseName()
        {
            return m_sDocbaseName;
        }

        /// <summary>
        /// Binds a new session for auth.docbase. It releases any current session, creates or resets
        /// the session manager, fills the reusable login info with the given credentials, sets it
        /// as the manager's identity and requests a session. Any null result or exception returns
        /// false and leaves m_pCurrentSession null, so IsSessionValid stays false. Each call also
        /// sleeps twice for 100 ms.
        /// </summary>
        public bool StartSession(AuthenticationStrings auth)
        {
            try
            {
                System.Threading.Thread.Sleep(100);
                if(!Initialize())
                {
                    Debug.Assert(false);
                    return false;
                }
                // Releasing first keeps at most one session per instance; the assert records that
                // a session implies a manager.
                if (m_pCurrentSession != null)   // release first if already exists
                {
                    Debug.Assert(m_pSessionManager != null);
                    m_pSessionManager.release(m_pCurrentSession);
                    m_pCurrentSession = null;
                }

                if (m_pSessionManager == null)
                {
                    m_pSessionManager = m_pClient.newSessionManager();
                    if (m_pSessionManager == null)
                    {
                        return false;
                    }
                }
                else
                {
                    // An existing manager may still hold an identity for this repository from an
                    // earlier login; it is cleared before the new identity is set below.
                    m_pSessionManager.clearIdentity(auth.docbase);
                }

                if (m_pLoginInfo == null)
                {
                    m_pLoginInfo = m_pClientX.getLoginInfo();
                    if (m_pLoginInfo == null)
                    {
                        return false;
                    }
                }
                m_pLoginInfo.setUser(auth.user);
                m_pLoginInfo.setPassword(auth.password);
                m_pLoginInfo.setDomain(auth.domain);

                m_pSessionManager.setIdentity(auth.docbase, m_pLoginInfo);

                // Stored before the session is requested, so GetDocbaseName reflects the last
                // attempt even when getSession fails.
                m_sDocbaseName = auth.docbase;
                System.Threading.Thread.Sleep(100);
                m_pCurrentSession = m_pSessionManager.getSession(m_sDocbaseName);
                if (m_pCurrentSession == null)
                {
                    return false;
                }
                Debug.Assert(m_pCurrentSession != null);
            }
            catch (Exception )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the current session to its manager, drops every identity the manager holds, and
        /// nulls the manager, session and login info so the next StartSession starts from scratch.
        /// Exceptions are swallowed; if a DFC call throws, the assignments after it in the try do
        /// not run.
        /// </summary>
        public void ReleaseSession()
        {
            try
            {
                if (m_pSessionManager != null)
                {
                    if (m_pCurrentSession != null)
                    {
                        m_pSessionManager.release(m_pCurrentSession);
                    }
                    m_pSessionManager.clearIdentities();
                }
                m_pSessionManager = null;
                m_pCurrentSession = null;
                m_pLoginInfo = null;
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// Finds every folder holding a document whose object_name equals sDocumentName and returns
        /// true when one of their paths equals sCabinetFolderPath, ignoring case. Example:
        /// "plan.docx" stored in /A and /B, checked against "/b", returns true. No session, a
        /// failed query or an exception all give false.
        /// </summary>
        public bool CheckForDuplicateDocumentName(string sDocumentName, string sCabinetFolderPath)
        {
            if (!IsSessionValid())
            {
                Debug.Assert(false);
                return false;
            }

            bool bRet = false;
            Documentum.Interop.DFC.IDfCollection pCollection = null;

            try
            {
                // Single quotes are doubled, so a name like it's.docx stays one DQL string
                // literal.
                string sQuery = string.Format("SELECT r_folder_path FROM dm_folder WHERE r_object_id IN (SELECT i_folder_id FROM dm_document WHERE object_name ='{0}')", sDocumentName.Replace("'", "''"));
                pCollection = ExecuteQuery(m_pCurrentSession, sQuery);
                if (pCollection == null)
                {
                    return false;
                }
                while (pCollection.next())
                {
                    string sFolderId = pCollection.getString("r_folder_path");
                    if (sCabinetFolderPath.Equals(sFolderId, StringComparison.InvariantCultureIgnoreCase))
                    {
                        bRet = true;
                        break;
                    }
                }
            }
            catch (Exception )
            {
                return false;
            }
            finally
            {
                if (pCollection != null)
                {
                    pCollection.close();
                }
            }

            return bRet;
        }

        /// <summary>
        /// Returns the login names of non-group users in ascending order, optionally only those
        /// starting with strSearchStart, compared in upper case, and capped at ECPY_RESULTS_MAX
        /// (200). Example: "ad" becomes LIKE 'AD%', which matches admin and ADx but not load. An
        /// exception ends the scan and returns the names collected so far.
        /// </summary>
        public string[] GetUserNames(string strSearchStart)
        {
            string[] emptyArray = new string[0];
            List<string> list = new List<string>();
            if (m_pCurrentSession == null)
            {
                Debug.Assert(false);
                return emptyArray;
            }
            string sQuery;
            if (string.IsNullOrEmpty(strSearchStart))
            {
                sQuery = "SELECT user_login_name FROM dm_user WHERE r_is_group = 0 ORDER BY user_login_name ASC";
            }
            else
            {
                strSearchStart = strSearchStart.ToUpper();
                sQuery = "SELECT user_login_name FROM dm_user WHERE r_is_group = 0 AND UPPER(user_login_name) LIKE '";
                sQuery += strSearchStart.Replace("'", "''");
                sQuery += "%' ORDER BY user_login_name ASC";
            }

            Documentum.Interop.DFC.IDfCollection pCollection = null;
            try
            {
                pCollection = ExecuteQuery(m_pCurrentSession, sQuery);
                if (pCollection == null)
                {
                    return emptyArray;
                }
                while (pCollection.next())
                {
                    string sUser = pCollection.getString("user_login_name");
                    list.Add(sUser);
                    // Stops reading once 200 names are held; the remaining rows are discarded when
                    // the collection is closed.
                    if (list.Count >= ECPY_RESULTS_MAX)
                    {
                        break;
                    }
                }
            }
            catch (Exception )
            {
            }
            finally
            {
                if (pCollection != null)
                {
                    pCollection.close();
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Lists up to max cabinets of every scope, each with its private flag, as CabinetInfo
        /// items in an ArrayList. A failed query or an exception yields the entries gathered so
        /// far.
        /// </summary>
        public ArrayList GetCabinetsWithScope(int max)
        {
            List<CabinetInfo> ungrouped = new List<CabinetInfo>();
            Documentum.Interop.DFC.IDfCollection pCollection = null;
            try
            {
                // CabTypeAll with no pattern; the true argument adds the is_private column that
                // the loop reads.
                pCollection = GetCabinetCollection(CabType.CabTypeAll, string.Empty, true, max);
                if (pCollection == null)
                {
                    return new ArrayList(ungrouped);
                }
                while (pCollection.next())
                {
                    string sName = pCollection.getString("object_name");
                    bool bPrivate = pCollection.getBoolean("is_private");
                    ungrouped.Add(new CabinetInfo(sName, bPrivate));
                }
            }
            catch (Exception )
            {
            }
            finally
            {
                if (pCollection != null)
                {
                    pCollection.close();
                }
            }
            return new ArrayList(ungrouped);
        }

        /// <summary>
        /// Returns (name, id) pairs for cabinets of the given scope whose names start with
        /// sPattern. GetCabinetCollection shows how scope, pattern and max shape the query.
        /// </summary>
        public Tuple<string, string>[] GetCabinets(CabType cabType, string sPattern, int max)
        {
            List<Tuple<string, string>> list = new List<Tuple<string, string>>();
            Documentum.Interop.DFC.IDfCollection pCollection = null;
            try
            {
                // False leaves out the is_private column, since only the name and id are read
                // here.
                pCollection = GetCabinetCollection(cabType, sPattern, false, max);
                if (pCollection == null)
                {
                    return list.ToArray();
                }
                while (pCollection.next())
                {
                    string sName = pCollection.getString("object_name");
                    string sID = pCollection.getString("r_object_id");
                    list.Add(new Tuple<string, string>(sName, sID));
                }
            }
            catch (Exception )
            {
            }
            finally
            {
                if (pCollection != null)
                {
                    pCollection.close();
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Counts the folders directly inside sParentFolderPath with a COUNT(*) query. It returns 0
        /// when there is no session or no collection, -1 when the query throws or returns no row,
        /// and the count otherwise.
        /// </summary>
        public int GetFolderCount(string sParentFolderPath)
        {
            if (!IsSessionValid())
            {
                Debug.Assert(false);
                return 0;
            }

            // encode ' to '' in the path
            string encodeFolderPath = sParentFolderPath;
            encodeFolderPath = encodeFolderPath.Replace("'", "''");
            string sQuery = string.Format("SELECT COUNT(*) AS NUMBER_ROW FROM dm_folder WHERE FOLDER ('{0}')", encodeFolderPath);
            int nCount = -1;
            Documentum.Interop.DFC.IDfCollection pCollection = null;
            try
            {
                pCollection = ExecuteQuery(m_pCurrentSession, sQuery);
                if (pCollection == null)
                {
                    Debug.Assert(false);
                    return 0;
                }
                if (pCollection.next())
                {
                    nCount = pCollection.getInt("number_row");
                }
            }
            catch (Exception )
            {
            }
            finally
            {
                if (pCollection != null)
                {
                    pCollection.close();
                }
            }
            return nCount;
        }

        /// <summary>
        /// Returns (name, id) pairs of the folders directly in parentFolderPath, sorted by name.
        /// The pattern is used as given in LIKE after upper-casing, so callers add their own %
        /// wildcards; the cabinet query, by contrast, appends one. A max of ECPY_RESULTS_ALL (0)
        /// means no limit; any other value adds ENABLE (RETURN_TOP max).
        /// </summary>
        public Tuple<string, string>[] GetFolderNames(string parentFolderPath, string pattern, int max)
        {
            List<Tuple<string, string>> list = new List<Tuple<string, string>>();

            if (!IsSessionValid())
            {
                Debug.Assert(false);
                return list.ToArray();
            }

            // Get folder definitions
            string path = parentFolderPath.Replace("'", "''");

            StringBuilder sbQuery = new StringBuilder("");
            // FOLDER('path') without DESCEND matches only direct children of the path.
            sbQuery.Append(string.Format("SELECT object_name, r_object_id FROM dm_folder WHERE FOLDER ('{0}')", path));

            if (!string.IsNullOrEmpty(pattern))
            {
                string p = pattern.Replace("'", "''").ToUpper();
                sbQuery.Append(string.Format(" AND UPPER(object_name) LIKE '{0}'", p));
            }
            sbQuery.Append(" ORDER BY object_name ASC");
            if (max != ECPY_RESULTS_ALL)
            {
                sbQuery.Append(string.Format(" ENABLE (RETURN_TOP {0})", max));
            }

            Documentum.Interop.DFC.IDfCollection pCollection = null;
            try
            {
                pCollection = ExecuteQuery(m_pCurrentSession, sbQuery.ToString());
                if (pCollection == null)
                {
                    Debug.Assert(false);
                    return list.ToArray();
                }

                while (pCollection.next())
                {
                    string sName = pCollection.getString("object_name");
                    string sID = pCollection.getString("r_object_id");

                    int tp = pCollection.getAttrDataType("r_object_id");
                    var objId = pCollection.getObjectId();
                    list.Add(new Tuple<string, string>(sName, sID));
                }
            }
            catch (Exception )
            {
            }
            finally
            {
                if (pCollection != null)
                {
                    pCollection.close();
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Returns (name, id) pairs for the documents directly in parentFolderPath. It joins
        /// dm_format on the content type so the optional extension filter can compare the format's
        /// dos_extension. Example: extension "pdf" adds UPPER(f.dos_extension) = 'PDF'. The pattern
        /// and max behave as in GetFolderNames.
        /// </summary>
        public Tuple<string, string>[] GetFileNames(string parentFolderPath, string pattern, string extension, int max)
        {
            List<Tuple<string, string>> list = new List<Tuple<string, string>>();

            if (!IsSessionValid())
            {
                Debug.Assert(false);
                return list.ToArray();
            }

            string path = parentFolderPath.Replace("'", "''");

            StringBuilder sbQuery = new StringBuilder("");
            sbQuery.Append(string.Format("SELECT o.\"object_name\", o.\"r_object_id\" FROM \"dm_sysobject\" o, \"dm_format\" f WHERE FOLDER ('{0}') AND TYPE (dm_document) AND o.\"a_content_type\" = f.\"name\"", path));
            if (!string.IsNullOrEmpty(pattern))
            {
                string p = pattern.Replace("'", "''").ToUpper();
                sbQuery.Append(string.Format(" AND UPPER(o.\"object_name\") LIKE '{0}'", p));
            }
            if (!string.IsNullOrEmpty(extension))
            {
                string e = extension.Replace("'", "''").ToUpper();
                sbQuery.Append(string.Format(" AND UPPER(f.\"dos_extension\") = '{0}'", e));
            }
            sbQuery.Append(" ORDER BY o.\"object_name\" ASC");
            if (max != ECPY_RESULTS_ALL)
            {
                sbQuery.Append(string.Format(" ENABLE (RETURN_TOP {0})", max));
            }

            Documentum.Interop.DFC.IDfCollection pCollection = null;
            try
            {
                pCollection = ExecuteQuery(m_pCurrentSession, sbQuery.ToString());
                if (pCollection == null)
                {
                    Debug.Assert(false);
                    return list.ToArray();
                }

                while (pCollection.next())
                {
                    string sName = pCollection.getString("object_name");
                    string sID = pCollection.getString("r_object_id");
                    list.Add(new Tuple<string, string>(sName, sID));
                }
            }
            catch (Exception )
            {
            }
            finally
            {
                if (pCollection != null)
                {
                    pCollection.close();
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Resolves the id of the document with exactly this name directly inside parentFolderPath,
        /// or returns null without a session. Both values are quote-escaped into the qualification.
        /// </summary>
        private Documentum.Interop.DFC.IDfId GetFileID(string fileName, string parentFolderPath)
        {
            Documentum.Interop.DFC.IDfId pID = null;
            if (!IsSessionValid())
            {
                Debug.Assert(false);
                return pID;
            }

            pID = m_pCurrentSession.getIdByQualification(string.Format("dm_sysobject where object_name = '{0}' and FOLDER ('{1}') and TYPE (dm_document)", fileName.Replace("'", "''"), parentFolderPath.Replace("'", "''")));
            return pID;
        }

        /// <summary>
        /// Looks up the document by name and folder, reads its content format, and returns that
        /// format's DOS extension with a leading dot; for example, docx gives ".docx". Any failure
        /// or missing piece returns "".
        /// </summary>
        public string GetFileExtension(string fileName, string parentFolderPath)
        {
            string strFileExt = "";
            if (!IsSessionValid())
            {
                Debug.Assert(false);
                return strFileExt;
            }

            Documentum.Interop.DFC.IDfId pID = null;
            try
            {
                pID = m_pCurrentSession.getIdByQualification(string.Format("dm_document where object_name='{0}' and FOLDER ('{1}')", fileName.Replace("'", "''"), parentFolderPath.Replace("'", "''")));
                if (pID != null)
                {
                    Documentum.Interop.DFC.IDfSysObject pObj = (m_pCurrentSession.getObject(pID) as Documentum.Interop.DFC.IDfSysObject);
                    if (pObj != null)
                    {
                        string sFileFormat = pObj.getContentType();
                        Documentum.Interop.DFC.IDfFormat pFormat = m_pCurrentSession.getFormat(sFileFormat);
                        if (pFormat != null)
                        {
                            strFileExt = pFormat.getDOSExtension();
                            strFileExt = strFileExt.Insert(0, ".");
                        }
                    }
                }
            }
            catch (Exception )
            {
            }

            return strFileExt;
        }

        /// <summary>
        /// Subset of the Win32 SHGFI flags passed to SHGetFileInfo. SystemIconSize values are OR'd
        /// in as well: Small (1) is the shell's small-icon flag, and Large (0) adds nothing, which
        /// selects the large icon.
        /// </summary>
        [Flags]
        enum FileInfoFlags : int
        {
            SHGFI_ICON = 0x000000100,     // get icon
            SHGFI_USEFILEATTRIBUTES = 0x000000010     // use passed dwFileAttribute
        }

        /// <summary>
        /// Options to specify the size of icons to return.
        /// </summary>
        public enum SystemIconSize : int
        {
            /// <summary>
            /// Specify large icon - 32 pixels by 32 pixels.
            /// </summary>
            Large = 0,
            /// <summary>
            /// Specify small icon - 16 pixels by 16 pixels.
            /// </summary>
            Small = 1
        }

        /// <summary>
        /// Mirrors the Win32 SHFILEINFO layout so SHGetFileInfo can fill it. The fixed string
        /// lengths must match that structure, or the size passed as cbFileInfo and the field
        /// offsets would not agree with it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public IntPtr iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        };
        /// <summary>
        /// Finds the icon for an extension by walking HKEY_CLASSES_ROOT. The extension key's
        /// default value names the file type, and that type's DefaultIcon, or the DefaultIcon of
        /// the type named by its CurVer, holds "file,index". The text is split at the last comma
        /// and the icon is extracted from that file. An exception or a missing piece falls back to
        /// asking the shell by extension. A null return means neither source produced an icon.
        /// </summary>
        public Icon GetAssociatedIcon(String fileExtension)
        {
            Icon Ico = null;

            RegistryKey root = Registry.ClassesRoot;
            RegistryKey key = null;
            RegistryKey subkey = null;
            RegistryKey subKeyDocLink = null;
            try
            {
                key = root.OpenSubKey(fileExtension);
                if (key != null)
                {
                    string fileType = "";

                    // A key without a default value yields null here, which makes the Length check
                    // throw and sends control to the shell fallback.
                    fileType = key.GetValue("") as string;

                    if (fileType.Length > 0)
                    {
                        subkey = root.OpenSubKey(fileType + "\\DefaultIcon");
                        if (subkey == null)
                        {
                            // Without DefaultIcon on the type itself, the file type named by
                            // CurVer is used instead and its DefaultIcon is read.
                            subKeyDocLink = root.OpenSubKey(fileType + "\\CurVer");
                            if (subKeyDocLink != null)
                            {
                                fileType = subKeyDocLink.GetValue("") as string;
                                subkey = root.OpenSubKey(fileType + "\\DefaultIcon");
                                subKeyDocLink.Close();
                            }

                        }
                        if (subkey != null)
                        {
                            string filePathToLoadFrom = subkey.GetValue("") as string;
                            subkey.Close();
                            if (filePathToLoadFrom.Length > 0)
                            {
                                // Example: "icons.dll,3" splits into the file icons.dll and index
                                // 3. A value without a comma gives index -1 and is skipped, and a
                                // non-numeric index parses to 0.
                                int index = filePathToLoadFrom.LastIndexOf(',');
                                if (index > -1 && index < filePathToLoadFrom.Length)
                                {
                                    string imageIndex = filePathToLoadFrom.Substring(index + 1);

                                    int iImageIndex;
                                    int.TryParse(imageIndex, out iImageIndex);
                                    filePathToLoadFrom = filePathToLoadFrom.Substring(0, index);

                                    Ico = ExtractIconFromFile(filePathToLoadFrom, iImageIndex, false);
                                }
                            }

                        }

                    }
                }

            }
            catch (Exception )
            {
            }
            finally
            {
                if (subKeyDocLink != null) subKeyDocLink.Close();
                if (subkey != null) subkey.Close();
                if (key != null) key.Close();
                root.Close();
            }

            // The shell lookup is used only when the registry route produced no icon.
            if (Ico == null)
            {
                try
                {
                    Ico = ShellIconFromExtension(fileExtension, SystemIconSize.Small);
                }
                catch (TypeLoadException)
                {
                    // No shell here (Shell32 is Windows only): the list keeps its default image.
                }
            }

            return Ico;
        }



        /// <summary>
        /// Extracts one icon at index from file, in the requested size, and returns a managed copy.
        /// The native handles are destroyed in finally, which is why the icon is cloned before it
        /// is returned. Returns null when no icon is found and wraps any failure in an
        /// ApplicationException.
        /// </summary>
        public static Icon ExtractIconFromFile(string file, int index, bool large)
        {
            int readIconCount = 0;
            IntPtr[] hDummy = new IntPtr[1] { IntPtr.Zero };
            IntPtr[] hIconEx = new IntPtr[1] { IntPtr.Zero };

            try
            {
                // The array in the requested size slot receives the icon that is returned; the
                // other slot gets hDummy, so any icon written there is freed below as well.
                if (large) readIconCount = ExtractIconEx(file, index, hIconEx, hDummy, 1);
                else readIconCount = ExtractIconEx(file, index, hDummy, hIconEx, 1);

                if (readIconCount > 0 && hIconEx[0] != IntPtr.Zero)
                {
                    // Get first icon
                    return (Icon)System.Drawing.Icon.FromHandle(hIconEx[0]).Clone();
                }
                else // No icons found
                    return null;
            }
            catch (Exception exc)
            {
                throw new ApplicationException("Could not extract icon", exc);
            }
            finally
            {
                // Release resources
                foreach (IntPtr ptr in hIconEx)
                    if (ptr != IntPtr.Zero)
                        DestroyIcon(ptr);


                foreach (IntPtr ptr in hDummy)
                    if (ptr != IntPtr.Zero)
                        DestroyIcon(ptr);
            }
        }

        /// <summary>
        /// Asks the shell for a file type's icon from the extension alone, adding a missing leading
        /// dot ("txt" becomes ".txt"); a null, empty or lone "." extension throws. The handle is
        /// cloned into a managed Icon and then destroyed, so the caller owns only the managed copy.
        /// </summary>
        public static Icon ShellIconFromExtension(string extension, SystemIconSize size)
        {
            if (extension == null) throw new ArgumentNullException("extension");
            if (extension.Length == 0 || extension == ".") throw new ArgumentException("Empty extension", "extension");
            if (extension[0] != '.') extension = "." + extension;
            SHFILEINFO shinfo = new SHFILEINFO();
            SHGetFileInfo(extension,
                0,
                out shinfo,
                Marshal.SizeOf(shinfo),
                FileInfoFlags.SHGFI_USEFILEATTRIBUTES | FileInfoFlags.SHGFI_ICON | (FileInfoFlags)size);

            Icon icon = (Icon)Icon.FromHandle(shinfo.hIcon).Clone();
            DestroyIcon(shinfo.hIcon);
            return icon;
        }

        /// <summary>
        /// Returns the current user's default_folder, where the DQL keyword USER stands for the
        /// session's login user. Returns "" without a session, when no row comes back, or on error.
        /// </summary>
        public string GetHomeDir()
        {
            var homeDir = string.Empty;
            if (!IsSessionValid())
            {
                Debug.Assert(false);
                return homeDir;
            }
            string sQuery = "SELECT default_folder FROM dm_user WHERE user_name = USER";
            Documentum.Interop.DFC.IDfCollection pCollection = null;
            try
            {
                pCollection = ExecuteQuery(m_pCurrentSession, sQuery);
                if (pCollection == null)
                {
                    return homeDir;
                }

                if (pCollection.next())
                {
                    homeDir = pCollection.getString("default_folder");
                }
            }
            catch (Exception )
            {
            }
            finally
            {
                if (pCollection != null)
                {
                    pCollection.close();
                }
            }
            return homeDir;
        }

        /// <summary>
        /// Collects the paths of objects the current user subscribes to. It reads the
        /// dm_subscription relations whose child is the user, loads each parent object, and keeps
        /// its r_folder_path when the object has that attribute; objects without it are skipped. A
        /// null id or object clears everything gathered and returns an empty array.
        /// </summary>
        public string[] GetSubscriptions()
        {
            List<String> list = new List<string>();
            if (!IsSessionValid())
            {
                Debug.Assert(false);
                return list.ToArray();
            }

            // In these relations, the parent is the subscribed object and the child is the user
            // row that matches the session's login name.
            string sQuery = "SELECT parent_id FROM dm_relation WHERE relation_name = 'dm_subscription'  AND child_id in (SELECT r_object_id FROM dm_user WHERE user_login_name = USER)";

            Documentum.Interop.DFC.IDfCollection pCollection = null;
            try
            {
                pCollection = ExecuteQuery(m_pCurrentSession, sQuery);
                if (pCollection == null)
                {
                    return list.ToArray();
                }

                while (pCollection.next())
                {
                    Documentum.Interop.DFC.IDfId pID = pCollection.getId("parent_id");
                    if (pID == null)
                    {
                        Debug.Assert(false);
                        list.Clear();
                        break;
                    }
                    Documentum.Interop.DFC.IDfPersistentObject pObject = m_pCurrentSession.getObject(pID);
                    if (pObject == null)
                    {
                        Debug.Assert(false);
                        list.Clear();
                        break;
                    }
                    string attr = "r_folder_path";
                    // findAttrIndex returns -1 when the object's type has no such attribute, so
                    // only objects that carry folder paths contribute.
                    if (-1 != pObject.findAttrIndex(attr))
                    {
                        string sPath = pObject.getString(attr);
                        list.Add(sPath);
                    }
                }
            }
            catch (Exception )
            {
            }
            finally
            {
                if (pCollection != null)
                {
                    pCollection.close();
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Returns true when some folder lists sPath among its r_folder_path values and that row
        /// has a non-empty id. No session, a failed query or an exception give false.
        /// </summary>
        public bool IsValidPath(string sPath)
        {
            if (!IsSessionValid())
            {
                Debug.Assert(false);
                return false;
            }

            string strPathEncoded = sPath.Replace("'", "''");
            string sQuery = string.Format("SELECT r_object_id FROM dm_folder WHERE ANY r_folder_path ='{0}'", strPathEncoded);
            bool bRet = false;
            Documentum.Interop.DFC.IDfCollection pCollection = null;
            try
            {
                pCollection = ExecuteQuery(m_pCurrentSession, sQuery);
                if (pCollection == null)
                {
                    return false;
                }
                while (pCollection.next())
                {
                    string sID = pCollection.getString("r_object_id");
                    if (sID.Length > 0)
                    {
                        bRet = true;
                        break;
                    }
                }
            }
            catch (Exception )
            {
            }
            finally
            {
                if (pCollection != null)
                {
                    pCollection.close();
                }
            }
            return bRet;
        }

        /// <summary>
        /// Returns true when the path resolves to a folder object. No session (GetFolder throws), a
        /// missing path or an object that is not a folder give false.
        /// </summary>
        public bool DoesFolderExist(string strFolderPath)
        {
            bool bRet = false;
            try
            {
                Documentum.Interop.DFC.IDfFolder pFolder = GetFolder(strFolderPath);
                bRet = (pFolder != null);
            }
            catch (Exception )
            {
            }
            return bRet;
        }

        /// <summary>
        /// Compares the folder's permit with DFPermissions.Write (6), so Write or Delete passes.
        /// Example: a permit of 5 (Version) gives false, and a missing folder gives 0 and false.
        /// </summary>
        public bool DoesUserHaveWritePermission(string strPath)
        {
            bool bRet = false;
            try
            {
                int iPermission = GetFolderPermission(strPath);
                bRet = (iPermission >= (int)DFPermissions.Write);
            }
            catch (Exception )
            {
            }
            return bRet;
        }

        /// <summary>
        /// Returns a Hashtable whose keys are the type names that have dm_document among their
        /// supertypes, with empty values. A failure during the scan keeps the keys read so far.
        /// </summary>
        public Hashtable GetDocTypes()
        {
            Hashtable hash = new Hashtable();
            if (!IsSessionValid())
            {
                Debug.Assert(false);
                return hash;
            }

            string sQuery = "SELECT r_type_name FROM dmi_type_info WHERE ANY r_supertype='dm_document'";

            Documentum.Interop.DFC.IDfCollection pCollection = null;
            try
            {
                pCollection = ExecuteQuery(m_pCurrentSession, sQuery);
                if (pCollection == null)
                {
                    Debug.Assert(false);
                    return hash;
                }

                while (pCollection.next())
                {
                    string sType = pCollection.getString("r_type_name");
                    // Hashtable.Add throws on a repeated type name, which ends the scan at that
                    // row.
                    hash.Add(sType, "");
                }
            }
            catch (Exception )
            {
            }
            finally
            {
                if (pCollection != null)
                {
                    pCollection.close();
                }
            }
            return hash;
        }

        /// <summary>
        /// Returns the names of formats whose dos_extension equals the given extension in all upper
        /// or all lower case. Example: "Docx" matches 'DOCX' or 'docx' but not a stored 'Docx'.
        /// </summary>
        public string[] GetDocumentFormats(string sFileExt)
        {
            List<String> list = new List<string>();
            if (!IsSessionValid())
            {
                Debug.Assert(false);
                return list.ToArray();
            }

            string sFileExtUpper = sFileExt.ToUpper().Replace("'", "''");
            string sFileExtLower = sFileExt.ToLower().Replace("'", "''");

            string strQuery = string.Format("SELECT name FROM dm_format WHERE dos_extension = '{0}' OR dos_extension = '{1}'", sFileExtUpper, sFileExtLower);

            Documentum.Interop.DFC.IDfCollection pCollection = null;

            try
            {
                pCollection = ExecuteQuery(m_pCurrentSession, strQuery);

                while (pCollection.next())
                {
                    string sName = pCollection.getString("name");
                    list.Add(sName);
                }
            }
            catch (Exception )
            {
            }
            finally
            {
                if (pCollection != null)
                {
                    pCollection.close();
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Lists the attributes of docTypeName that are offered for editing. It skips names
        /// starting with a_, i_ or r_, the three *_permit attributes and object_name. Any error,
        /// including an unknown type, empties the list.
        /// </summary>
        public string[] EnumAttributes(string docTypeName)
        {
            List<String> list = new List<string>();
            if (!IsSessionValid())
            {
                Debug.Assert(false);
                return list.ToArray();
            }

            try
            {
                Documentum.Interop.DFC.IDfType pType = m_pCurrentSession.getType(docTypeName);
                int nCount = pType.getTypeAttrCount();
                for (int i = 0; i < nCount; ++i)
                {
                    string sName = pType.getTypeAttrNameAt(i);
                    if (sName.StartsWith("a_") || sName.StartsWith("i_") || sName.StartsWith("r_"))
                    {
                        continue;
                    }
                    if (sName.Equals("group_permit") || sName.Equals("owner_permit") || sName.Equals("world_permit"))
                    {
                        continue;
                    }
                    if (sName.Equals("object_name"))
                    {
                        continue;
                    }

                    list.Add(sName);
                }
            }
            catch (Exception )
            {
                list.Clear();
            }
            return list.ToArray();
        }

        /// <summary>
        /// Reads the default_value entries of the attribute's type description. The delimited
        /// repeating string is split only to count the entries; each index's id is then loaded and
        /// its expression_text taken. Example: two entries give indices 0 and 1 and two expression
        /// texts. Needs a live session, and exceptions reach the caller.
        /// </summary>
        private List<String> GetAttributeDefaultValue(string docTypeName, string attrName)
        {
            List<String> list = new List<string>();
            string delimeter = ",";
            var desc = m_pCurrentSession.getTypeDescription(docTypeName, attrName, null, null);
            // RemoveEmptyEntries means empty default values are not counted, so the loop reads
            // that many ids from index 0 upward.
            var values = desc.getAllRepeatingStrings("default_value", delimeter).Split(new string[] { delimeter }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < values.Count(); ++i)
            {
                var id = desc.getRepeatingId("default_value", i);
                var obj = m_pCurrentSession.getObject(id);
                list.Add(obj.getString("expression_text"));
            }
            return list;
        }

        /// <summary>
        /// Returns the first default expression, or "" when the attribute has none.
        /// </summary>
        private String GetSimpleAttributeDefaultValue(string docTypeName, string attrName)
        {
            return GetAttributeDefaultValue(docTypeName, attrName).FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Builds an AttributeInfo from the data-dictionary flags, the type's description, length,
        /// data type and repeating flag, the first default expression and the value-assistance
        /// parents. Required is set when either is_required or not_null is set. Returns null
        /// without a session or on any exception.
        /// </summary>
        public AttributeInfo GetAttributeInfo(string docTypeName, string attrName)
        {
            if (!IsSessionValid())
            {
                Debug.Assert(false);
                return null;
            }

            AttributeInfo attrInfo = new AttributeInfo();
            attrInfo.Name = attrName;
            // Both the type and the attribute name are quote-escaped into the data-dictionary
            // query.
            string sQuery = string.Format("SELECT is_required, not_null, read_only, is_hidden FROM dmi_dd_attr_info WHERE type_name='{0}' AND attr_name='{1}'", docTypeName.Replace("'", "''"), attrName.Replace("'", "''"));

            Documentum.Interop.DFC.IDfCollection pCollection = null;
            try
            {
                try
                {
                    pCollection = ExecuteQuery(m_pCurrentSession, sQuery);
                    if (pCollection != null)
                    {
                        Documentum.Interop.DFC.IDfTypedObject pTypedObject = null;
                        // Without a matching row the typed object stays null, so the reads below
                        // throw and the method returns null.
                        if (pCollection.next())
                            pTypedObject = pCollection;
                        bool required = pTypedObject.getBoolean("is_required");
                        if (!required)
                            required = pTypedObject.getBoolean("not_null");
                        attrInfo.Required = required;

                        attrInfo.ReadOnly = pTypedObject.getBoolean("read_only");
                        attrInfo.Hidden = pTypedObject.getBoolean("is_hidden");
                        pCollection.close();
                    }
                }
                catch (Exception )
                {
                    // The inner catch closes the collection before rethrowing; the outer catch
                    // turns the failure into a null result.
                    if (pCollection != null)
                    {
                        pCollection.close();
                    }
                    throw;
                }

                Documentum.Interop.DFC.IDfClient pClient = m_pCurrentSession.getClient();
                Documentum.Interop.DFC.IDfType pType = m_pCurrentSession.getType(docTypeName);
                attrInfo.DisplayName = pType.getTypeAttrDescription(attrName);
                attrInfo.Length = pType.getTypeAttrLength(attrName);
                // The DFC data type code is cast straight to AttributeTypes, so the two
                // enumerations must share their numbering.
                attrInfo.Type = (AttributeTypes)pType.getTypeAttrDataType(attrName);
                attrInfo.Repeating = pType.isTypeAttrRepeating(attrName);
                attrInfo.DefValue = GetSimpleAttributeDefaultValue(docTypeName, attrName);

                bool valueAssisted = false;
                attrInfo.Parents = GetParents(docTypeName, attrName, ref valueAssisted);
                attrInfo.ValueAssisted = valueAssisted;
            }
            catch (Exception )
            {
                attrInfo = null;
            }
            return attrInfo;
        }

        /// <summary>
        /// Clears attrInfo.ValueList in place. Unless the attribute is custom, it then fills the
        /// list with value-assistance choices computed from the current values in valMap and sets
        /// SelOnly. Returns false for custom attributes or when GetAssistValues fails, and true
        /// with an empty list when the attribute has no value assistance.
        /// </summary>
        public bool GetValueAssistance(string docTypeName, string attrName, ValAssistMap valMap, ref AttributeInfo attrInfo)
        {
            bool bRet = false;
            List<NameSet> nameSetList = attrInfo.ValueList;
            nameSetList.Clear();

            if (attrInfo.IsCustomAttribute())
            {
                bRet = false;
            }
            else
            {
                List<NameSet> values;
                bool selectOnly;
                if (GetAssistValues(docTypeName, attrName, valMap, out values, out selectOnly))
                {
                    attrInfo.SelOnly = selectOnly;
                    nameSetList.AddRange(values);
                    bRet = true;
                }
            }

            return bRet;
        }

        /// <summary>
        /// Creates a dm_folder named strFolderName inside the existing folder strFolderPath. Each
        /// step (find the parent, create the object, set the name, link, save) returns false on
        /// failure, and nothing reaches the repository before the final save.
        /// </summary>
        public bool CreateFolder(string strFolderName, string strFolderPath)
        {
            if (!IsSessionValid())
            {
                Debug.Assert(false);
                return false;
            }

            Documentum.Interop.DFC.IDfFolder pFolder = null;
            try
            {
                pFolder = GetFolder(strFolderPath);
            }
            catch (Exception )
            {
            }

            if (pFolder == null)
            {
                return false;
            }
            var docTypeName = pFolder.getTypeName();

            string sResult = string.Empty;
            Documentum.Interop.DFC.IDfFolder pNewFolder = null;
            try
            {
                // newObject creates the folder in the session only; it is stored by the save
                // below.
                pNewFolder = m_pCurrentSession.newObject("dm_folder") as Documentum.Interop.DFC.IDfFolder;
            }
            catch (Exception ex)
            {
                sResult = ex.ToString();
            }

            if (pNewFolder == null)
            {
                return false;
            }

            try
            {
                pNewFolder.setObjectName(strFolderName);
            }
            catch (Exception )
            {
                return false;
            }

            try
            {
                // Linking attaches the new folder under the parent path before its first save.
                pNewFolder.link(strFolderPath);
            }
            catch (Exception )
            {
                return false;
            }

            try
            {
                pNewFolder.save();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        #endregion External functions

        #region Acquire/Release functions

        #endregion Acquire/Release functions

        #region Implementation functions

        // Retrieve Parent attributes
        private HashSet<string> GetParents(string strDocType, string strAttribute, ref bool valueAssisted)
        {
            // Sets valueAssisted from the type validator and, when it is true, returns the names
            // of the attributes this attribute's value assistance depends on. An error leaves the
            // set empty or partial, with valueAssisted as last assigned.
            HashSet<string> listStr = new HashSet<string>();

            if (m_pCurrentSession == null)
            {
                Debug.Assert(false);
                return listStr;
            }

            try
            {
                Documentum.Interop.DFC.IDfValidator pValAssistValidator = GetValidator(strDocType);
                // The ref flag is written before the dependencies are read, so the caller learns
                // about value assistance even when reading them fails.
                valueAssisted = pValAssistValidator.hasValueAssistance(strAttribute);
                if (valueAssisted)
                {
                    Documentum.Interop.DFC.IDfProperties pValMap = pValAssistValidator.getValueAssistanceDependencies(strAttribute);
                    if (pValMap == null)
                    {
                        return listStr;
                    }
                    Documentum.Interop.DFC.IDfList pList = pValMap.getProperties();
                    // A null property list counts as having no dependencies.
                    int cnt = (pList != null) ? pList.getCount() : 0;

                    for (int i = 0; i < cnt; i++)
                    {
                        string sProperty = pList.getString(i);
                        listStr.Add(sProperty);
                    }
                }
            }
            catch (Exception )
            {
            }
            return listStr;
        }

        /// <summary>
        /// Builds and runs the cabinet DQL. WHERE 1=1 lets each optional clause start with AND, the
        /// pattern is upper-cased and matched as a prefix, the scope adds its own predicate, and
        /// any max other than 0 appends RETURN_TOP. Example: CabTypeUser, pattern "pro" and max 20
        /// give ... AND UPPER(object_name) LIKE 'PRO%' AND is_private = '1' AND owner_name = USER
        /// ORDER BY object_name ASC ENABLE (RETURN_TOP 20). Returns null without a session or on
        /// error; the caller closes the collection.
        /// </summary>
        private Documentum.Interop.DFC.IDfCollection GetCabinetCollection(CabType cabType, string pattern, bool wantsPrivateStatus, int max)
        {
            if (!IsSessionValid())
            {
                Debug.Assert(false);
                return null;
            }
            try
            {
                StringBuilder sbQuery = new StringBuilder("SELECT object_name, r_object_id");
                if (wantsPrivateStatus)
                {
                    sbQuery.Append(", is_private");
                }
                sbQuery.Append(" FROM dm_cabinet WHERE 1=1");
                if (!string.IsNullOrEmpty(pattern))
                {
                    string p = pattern.Replace("'", "''").ToUpper();
                    sbQuery.Append(string.Format(" AND UPPER(object_name) LIKE '{0}%'", p));
                }

                switch (cabType)
                {
                    case CabType.CabTypePubAndUser:
                        // Public cabinets plus those named after, or owned by, the current user.
                        sbQuery.Append(" AND (is_private = '0' OR object_name = USER OR owner_name = USER)");
                        break;
                    case CabType.CabTypeUser:
                        sbQuery.Append(" AND is_private = '1' AND owner_name = USER");
                        break;
                    case CabType.CabTypeAll:
                        // No condition to append!
                        break;
                }
                sbQuery.Append(" ORDER BY object_name ASC");
                if (max != ECPY_RESULTS_ALL)
                {
                    sbQuery.Append(string.Format(" ENABLE (RETURN_TOP {0})", max));
                }

                return ExecuteQuery(m_pCurrentSession, sbQuery.ToString());
            }
            catch (Exception )
            {
                return null;
            }
        }

        /// <summary>
        /// Throws when there is no session; returns null when the path is missing or names an
        /// object that is not a folder.
        /// </summary>
        private Documentum.Interop.DFC.IDfFolder GetFolder(string path)
        {
            if (m_pCurrentSession == null)
            {
                throw new Exception("Current session object is null!");
            }

            return m_pCurrentSession.getObjectByPath(path) as Documentum.Interop.DFC.IDfFolder;
        }

        /// <summary>
        /// Returns the folder's permit, or 0 when there is no session, no folder or an error. 0
        /// sits below DFPermissions.None (1), so it fails every permission comparison.
        /// </summary>
        private int GetFolderPermission(string path)
        {
            int nPermission = 0;
            Documentum.Interop.DFC.IDfFolder pFolder = null;
            try
            {
                pFolder = GetFolder(path);
            }
            catch (Exception )
            {
            }

            if (pFolder == null)
            {
                nPermission = 0;
            }
            else
            {
                try
                {
                    nPermission = pFolder.getPermit();
                }
                catch (Exception )
                {
                }
            }
            return nPermission;
        }

        /// <summary>
        /// Returns the type's validator with no object or policy context; returns null when there
        /// is no session.
        /// </summary>
        private Documentum.Interop.DFC.IDfValidator GetValidator(string typeName)
        {
            if (m_pCurrentSession == null)
            {
                Debug.Assert(false);
                return null;
            }
            Documentum.Interop.DFC.IDfType pType = m_pCurrentSession.getType(typeName);
            return pType.getTypeValidator(null, null);
        }

        /// <summary>
        /// Forces a login, then asks the type validator for value assistance on attrName, given the
        /// current values in valMap. Each map entry becomes a one-item list: an int when the
        /// attribute's type is integer, a string otherwise. Returns true with no values when the
        /// attribute has no value assistance, and false when login, the validator or the assistance
        /// object is missing.
        /// </summary>
        private bool GetAssistValues(string docTypeName, string attrName, ValAssistMap valMap, out List<NameSet> valSets, out bool selectOnly)
        {
            selectOnly = false;
            valSets = new List<NameSet>();

            if (!Login())
            {
                return false;
            }

            Documentum.Interop.DFC.IDfValidator pValAssistValidator = GetValidator(docTypeName);
            if (pValAssistValidator == null)
            {
                return false;
            }

            bool bOk = pValAssistValidator.hasValueAssistance(attrName);
            if (!bOk)
            {
                return true;
            }

            Documentum.Interop.DFC.IDfProperties pProperties = m_pClientX.getProperties();

            foreach (KeyValuePair<string, string> keyValuePair in valMap)
            {
                Documentum.Interop.DFC.IDfList pList = m_pClientX.getList();
                if (GetAttributeDataType(docTypeName, keyValuePair.Key) == (int)Documentum.Interop.DFC.tagDfValueTypes.DF_INTEGER)
                {
                    // Convert.ToInt32 throws on non-numeric text, and that exception propagates to
                    // the caller.
                    pList.appendInt(Convert.ToInt32(keyValuePair.Value));
                }
                else
                {
                    pList.appendString(keyValuePair.Value);
                }
                pProperties.putList(keyValuePair.Key, pList);
            }

            Documentum.Interop.DFC.IDfValueAssistance pValAssist = pValAssistValidator.getValueAssistance(attrName, pProperties);
            if (pValAssist == null)
            {
                return false;
            }

            Documentum.Interop.DFC.IDfList pActualValues = pValAssist.getActualValues();
            // isListComplete marks the list as closed; the caller stores it as select-only.
            selectOnly = pValAssist.isListComplete();
            int nListCount = pActualValues.getCount();

            // Display only 200 values
            nListCount = Math.Min(nListCount, ECPY_RESULTS_MAX);

            for (int i = 0; i < nListCount; ++i)
            {
                string sValue = pActualValues.getString(i);
                string sDisplayValue = pValAssist.getDisplayValue(sValue);
                // An empty display value falls back to the stored value.
                if (sDisplayValue.Equals(string.Empty))
                {
                    sDisplayValue = sValue;
                }

                // Each value is inserted at the front, so the list ends up reversed: server order
                // A, B, C becomes C, B, A.
                valSets.Insert(0, new NameSet(sValue, sDisplayValue));
            }

            return true;
        }

        /// <summary>
        /// Returns the type's declared length for the attribute, or -1 when there is no session, no
        /// type or an error.
        /// </summary>
        private int GetAttributeMaxLength(string strTypeName, string strAttrName)
        {
            try
            {
                if (!IsSessionValid())
                {
                    Debug.Assert(false);
                    return -1;
                }
                Documentum.Interop.DFC.IDfType pType = m_pCurrentSession.getType(strTypeName);
                if (pType == null)
                {
                    return -1;
                }
                return pType.getTypeAttrLength(strAttrName);
            }
            catch (Exception )
            {
                return -1;
            }
        }

        /// <summary>
        /// Returns the DFC data type code for the attribute, or -1 when there is no session, no
        /// type or an error. Callers cast the result to tagDfValueTypes.
        /// </summary>
        private int GetAttributeDataType(string strTypeName, string strAttrName)
        {
            try
            {
                if (!IsSessionValid())
                {
                    Debug.Assert(false);
                    return -1;
                }
                Documentum.Interop.DFC.IDfType pType = m_pCurrentSession.getType(strTypeName);
                if (pType == null)
                {
                    return -1;
                }
                return pType.getTypeAttrDataType(strAttrName);
            }
            catch (Exception )
            {
                return -1;
            }
        }

        /// <summary>
        /// A session is usable only when both the manager and the session are present; StartSession
        /// and ReleaseSession set and clear them together.
        /// </summary>
        private bool IsSessionValid()
        {
            return (m_pSessionManager != null) && (m_pCurrentSession != null);
        }

        /// <summary>
        /// Runs query as a DF_READ_QUERY on pSession and returns its open collection, which the
        /// caller must close. A null session gives null. The method uses the factory, so Initialize
        /// must have succeeded first.
        /// </summary>
        private Documentum.Interop.DFC.IDfCollection ExecuteQuery(Documentum.Interop.DFC.IDfSession pSession, string query)
        {
            if (pSession == null)
            {
                return null;
            }
            Documentum.Interop.DFC.IDfQuery pQuery = m_pClientX.getQuery();
            pQuery.setDQL(query);
            return pQuery.execute(pSession, Documentum.Interop.DFC.tagDfQueryTypes.DF_READ_QUERY);
        }

        /// <summary>
        /// Throws for an unknown type rather than returning false.
        /// </summary>
        private bool IsAttributeRepeating(string typeName, string attrName)
        {
            Documentum.Interop.DFC.IDfType pType = m_pCurrentSession.getType(typeName);
            if (pType == null)
            {
                throw new Exception(string.Format("Type '{0}' does not exist!", typeName));
            }

            return pType.isTypeAttrRepeating(attrName);
        }

        /// <summary>
        /// Writes one value. Integers are parsed with Convert.ToInt32 and set with setInt; every
        /// other type, booleans included, is written as a string. Example: "12" on an integer
        /// attribute sets 12, while "x" throws a FormatException.
        /// </summary>
        private void SetDocumentSimpleAttribute(Documentum.Interop.DFC.IDfSysObject docObject, Documentum.Interop.DFC.tagDfValueTypes attrType, string attrName, string attrValue)
        {
            switch (attrType)
            {
                case Documentum.Interop.DFC.tagDfValueTypes.DF_INTEGER:
                    {
                        int nValue = Convert.ToInt32(attrValue);
                        docObject.setInt(attrName, nValue);
                    }
                    break;
                case Documentum.Interop.DFC.tagDfValueTypes.DF_STRING:
                    docObject.setString(attrName, attrValue);
                    break;
                case Documentum.Interop.DFC.tagDfValueTypes.DF_BOOLEAN:
                case Documentum.Interop.DFC.tagDfValueTypes.DF_UNDEFINED:
                default:
                    docObject.setString(attrName, attrValue);
                    break;
            }
        }

        /// <summary>
        /// Splits on commas and drops the empty pieces: "a,,b," gives a and b.
        /// </summary>
        private string [] GetRepeatingAttributeValues(string attrValuesAsString)
        {
            string [] delimeter = { "," };
            return attrValuesAsString.Split(delimeter, StringSplitOptions.RemoveEmptyEntries);
        }


        /// <summary>
        /// Appends each comma-separated value with the matching append call. Integers are parsed as
        /// in the single-value case; every other type is appended as a string.
        /// </summary>
        private void SetDocumentRepeatingAttribute(Documentum.Interop.DFC.IDfSysObject docObject, Documentum.Interop.DFC.tagDfValueTypes attrType, string attrName, string attrValuesAsString)
        {
            string[] arrStrValue = GetRepeatingAttributeValues(attrValuesAsString);

            foreach (string val in arrStrValue)
            {
                switch (attrType)
                {
                    case Documentum.Interop.DFC.tagDfValueTypes.DF_INTEGER:
                        {
                            int nValue = Convert.ToInt32(val);
                            docObject.appendInt(attrName, nValue);
                        }
                        break;
                    case Documentum.Interop.DFC.tagDfValueTypes.DF_STRING:
                        docObject.appendString(attrName, val);
                        break;
                    case Documentum.Interop.DFC.tagDfValueTypes.DF_BOOLEAN:
                    case Documentum.Interop.DFC.tagDfValueTypes.DF_ID:
                    case Documentum.Interop.DFC.tagDfValueTypes.DF_TIME:
                    case Documentum.Interop.DFC.tagDfValueTypes.DF_DOUBLE:
                    case Documentum.Interop.DFC.tagDfValueTypes.DF_UNDEFINED:
                    default:
                        docObject.appendString(attrName, val);
                        break;
                }
            }


        }

        /// <summary>
        /// Applies the document's attribute map to each newly imported object and saves it. Pairs
        /// with an empty name or value are skipped, and the attribute type is looked up on
        /// DocumentumDocument.DocType. Any exception returns false, which makes StoreDocument abort
        /// the import.
        /// </summary>
        private bool SetDocumentAttributes(DocumentumDocument DocumentumDocument, Documentum.Interop.DFC.IDfList importedObjs)
        {
            int nNewObjectCount = importedObjs.getCount();
            Debug.Assert(nNewObjectCount == 1);
            for (int i = 0; i < nNewObjectCount; ++i)
            {
                try
                {
                    Documentum.Interop.DFC.IDfSysObject docObject = importedObjs.get(i) as Documentum.Interop.DFC.IDfSysObject;
                    string objId = docObject.getObjectId().getId();
                    foreach (KeyValuePair<string, string> keyValue in DocumentumDocument.Attributes)
                    {
                        string _attrName = keyValue.Key;
                        string _attrValue = keyValue.Value;
                        if (String.IsNullOrEmpty(_attrName) || String.IsNullOrEmpty(_attrValue))
                            continue;
                        Documentum.Interop.DFC.tagDfValueTypes _attrType = (Documentum.Interop.DFC.tagDfValueTypes)GetAttributeDataType(DocumentumDocument.DocType, _attrName);
                        bool _isAttrRepeating = IsAttributeRepeating(DocumentumDocument.DocType, _attrName);
                        _isAttrRepeating = false;
                        if (_isAttrRepeating)
                        {
                            SetDocumentRepeatingAttribute(docObject, _attrType, _attrName, _attrValue);
                        }
                        else
                        {
                            SetDocumentSimpleAttribute(docObject, _attrType, _attrName, _attrValue);
                        }

                    }
                    docObject.save();
                }
                catch (Exception )
                {
                    return false;
                }
            }
            return true;
        }
        #region test/debug

        #endregion test/debug

        #endregion Implementation functions
        #region ConnectorCommonAPI

        /// <summary>
        /// Logs in once per instance. After a successful Initialize it tries a silent login through
        /// the authentication form and shows the dialog only if that fails. The stored flag is
        /// returned, so after one success the result stays true even when Initialize fails later.
        /// </summary>
        public bool Login()
        {
            if (Initialize() && !m_Logined)
            {
                AuthenticationForm authForm = new AuthenticationForm(this);
                if (authForm.TryLogin() || authForm.ShowDialog() == DialogResult.OK)
                    m_Logined = true;
            }

            return m_Logined;
        }


        /// <summary>
        /// Shows the file picker in open mode. On OK it records the picked id's server path, stages
        /// its metadata for DocOpen unless the document is already open, and returns the id. Cancel
        /// throws a COMException; a failed Initialize returns "".
        /// </summary>
        public string OpenDoc(bool bNoFileLock)
        {
            if (Initialize())
            {
                var fileSelectForm = new FileSelectForm(this, FileSelectForm.Mode.OpenMode, bNoFileLock, string.Empty, string.Empty);
                if (fileSelectForm.ShowDialog() == DialogResult.OK)
                {
                    m_DocIDPathMap[fileSelectForm.m_selectedDoc] = fileSelectForm.m_selectedPath;
                    if (!m_OpenedDocs.ContainsKey(fileSelectForm.m_selectedDoc))
                    {
                        //If selected in OpenDialogBox
                        m_AboutToOpenDocs.Add(fileSelectForm.m_selectedDoc, fileSelectForm.m_selectedDocItem);
                    }
                    return fileSelectForm.m_selectedDoc;
                }
                else
                {
                    throw new COMException("Operation cancelled", HResults.EBC_OPERATION_FAILED);
                }
            }
            return "";
        }

        /// <summary>
        /// Shows the modal properties form for the path when Initialize succeeds; otherwise it does
        /// nothing.
        /// </summary>
        public void ShowDocProperties(string strFilePath)
        {
            if (Initialize())
            {
                var docSheetForm = new DocPropertiesForm(this, strFilePath);
                docSheetForm.ShowDialog();
            }

        }

        /// <summary>
        /// Runs a DFC checkout operation on doc. With bDownload the content goes to the checkout
        /// directory recorded by Initialize; otherwise only the lock is taken. Returns the
        /// operation result; no session, a null doc or any exception gives false.
        /// </summary>
        public bool CheckOut(ref Documentum.Interop.DFC.IDfSysObject doc, bool bDownload)
        {
            bool bRet = false;
            try
            {
                if (!IsSessionValid() || doc == null)
                {
                    throw new Exception(string.Format("Unknown error (session is invalid)."));
                }

                Documentum.Interop.DFC.IDfCheckoutOperation op = m_pClientX.getCheckoutOperation();
                if (bDownload)
                {
                    op.setDestinationDirectory(JalnoTro.DocItemMetaInfo._userLocalDocumentPath);
                }
                else
                    op.setDownloadContent(false);

                Documentum.Interop.DFC.IDfCheckoutNode node = op.add(doc) as Documentum.Interop.DFC.IDfCheckoutNode;
                if (node != null)
                {
                    bRet = op.execute();
                }
            }
            catch (Exception )
            {
                Debug.Assert(false);
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Checks doc in as the next major or minor version, labelled CURRENT. keepLocal takes
        /// effect only when the lock is released, because it is set only in that branch. No
        /// session, a null doc or an exception gives false.
        /// </summary>
        public bool CheckIn(ref Documentum.Interop.DFC.IDfSysObject doc, bool keepLock, bool keepLocal, bool newAsNextMajor)
        {
            bool bRet = false;
            try
            {
                if (!IsSessionValid() || doc == null)
                {
                    throw new Exception(string.Format("Unknown error (session is invalid)."));
                }

                Documentum.Interop.DFC.IDfCheckinOperation op = m_pClientX.getCheckinOperation();
                if (newAsNextMajor)
                {
                    op.setCheckinVersion(Documentum.Interop.DFC.tagDfCheckinMinorMajorTypes.DF_CHECKIN_NEXT_MAJOR);
                }
                else
                {
                    op.setCheckinVersion(Documentum.Interop.DFC.tagDfCheckinMinorMajorTypes.DF_CHECKIN_NEXT_MINOR);
                }
                op.setVersionLabels("CURRENT");
                op.setRetainLock(keepLock);
                if (!keepLock)
                {
                    op.setKeepLocalFile(keepLocal);
                }

                Documentum.Interop.DFC.IDfCheckinNode node = op.add(doc) as Documentum.Interop.DFC.IDfCheckinNode;
                if (node != null)
                {
                    bRet = op.execute();
                    if (bRet)
                    {
                        Documentum.Interop.DFC.IDfId newId = node.getNewObjectId();
                    }
                }
            }
            catch (Exception )
            {
                Debug.Assert(false);
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Resolves docId, quote-escaped, to a document and cancels its checkout through a DFC
        /// operation, keeping the local file when asked. Failure or an exception gives false.
        /// </summary>
        public bool CancelCheckout(string docId, bool keepLocal)
        {
            bool bRet = false;
            try
            {
                if (!IsSessionValid())
                {
                    throw new Exception(string.Format("Unknown error (session is invalid)."));
                }
                Documentum.Interop.DFC.IDfId docIdObj = m_pCurrentSession.getIdByQualification("dm_sysobject where r_object_id='" + docId.Replace("'", "''") + "'");
                Documentum.Interop.DFC.IDfDocument pDoc = m_pCurrentSession.getObject(docIdObj) as Documentum.Interop.DFC.IDfDocument;
                Documentum.Interop.DFC.IDfCancelCheckoutOperation op = m_pClientX.getCancelCheckoutOperation();
                op.setKeepLocalFile(keepLocal);
                Documentum.Interop.DFC.IDfCancelCheckoutNode node = op.add(pDoc) as Documentum.Interop.DFC.IDfCancelCheckoutNode;
                if (node != null)
                {
                    bRet = op.execute();
                }
            }
            catch (Exception )
            {
                Debug.Assert(false);
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Exports the document into targetLocalDirectory as objectName.extension, adding a '/'
        /// when the directory ends in neither slash. Example: C:\out, name Report and extension pdf
        /// give C:\out/Report.pdf. Returns the export result, or false on error.
        /// </summary>
        public bool RetrieveDocument(string docId, string targetLocalDirectory)
        {
            bool bRet = true;
            try
            {
                if (!IsSessionValid())
                {
                    throw new Exception(string.Format("Unknown error (session is invalid)."));
                }

                Documentum.Interop.DFC.IDfId docIdObj = m_pCurrentSession.getIdByQualification("dm_sysobject where r_object_id='" + docId.Replace("'", "''") + "'");
                Documentum.Interop.DFC.IDfDocument doc = m_pCurrentSession.getObject(docIdObj) as Documentum.Interop.DFC.IDfDocument;

                Documentum.Interop.DFC.IDfExportOperation op = m_pClientX.getExportOperation();
                Documentum.Interop.DFC.IDfExportNode node = op.add(doc) as Documentum.Interop.DFC.IDfExportNode;
                Documentum.Interop.DFC.IDfFormat docFormat = doc.getFormat();
                if (targetLocalDirectory.LastIndexOf("/") != (targetLocalDirectory.Length - 1)
                    && targetLocalDirectory.LastIndexOf("\\") != (targetLocalDirectory.Length - 1))
                    targetLocalDirectory += "/";
                node.setFilePath(targetLocalDirectory + doc.getObjectName() + "." + docFormat.getDOSExtension());
                if (node != null)
                {
                    bRet = op.execute();
                }
            }
            catch (Exception )
            {
                Debug.Assert(false);
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Imports the local file into CabinetFolderPath. It checks that the file and folder exist,
        /// sets up a DFC import that keeps the local file and labels the version 1.0, gives the new
        /// object the name DocName and executes. On success it writes the new object's id into
        /// documentumDocument.DocumentID and applies the attributes, aborting the operation if that
        /// fails. Every failure is thrown inside and turned into a false return.
        /// </summary>
        public bool StoreDocument(ref DocumentumDocument documentumDocument)
        {
            bool bRet = true;

            try
            {
                if (!IsSessionValid())
                {
                    throw new Exception(string.Format("Unknown error (session is invalid)."));
                }
                // The local path is wrapped as a DFC file object, and its existence is checked
                // before any repository work.
                Documentum.Interop.DFC.IDfFile pFile = m_pClientX.getFile(documentumDocument.FilePath);
                if (!pFile.exists())
                {
                    throw new Exception(string.Format("File '{0}' does not exist!", documentumDocument.FilePath));
                }

                Documentum.Interop.DFC.IDfFolder pFolder = GetFolder(documentumDocument.CabinetFolderPath);
                if (pFolder == null)
                {
                    throw new Exception(string.Format("Destination folder path '{0}' does not exist!", documentumDocument.CabinetFolderPath));
                }

                string strAttrNameID = "r_object_id";
                Documentum.Interop.DFC.IDfId pID = pFolder.getId(strAttrNameID);
                if (pID == null)
                {
                    throw new Exception(string.Format("Destination folder path '{0} has not an ID!", documentumDocument.CabinetFolderPath));
                }

                Documentum.Interop.DFC.IDfImportOperation op = m_pClientX.getImportOperation();
                op.resetErrors();
                op.setSession(m_pCurrentSession);
                // The destination is the folder's id, read from its r_object_id attribute.
                op.setDestinationFolderId(pID);
                // Keeping the local file leaves the source in place, so the host's open copy is
                // not removed by the import.
                op.setKeepLocalFile(true);
                op.setVersionLabels("1.0");
                Documentum.Interop.DFC.IDfImportNode pImportNode = op.add(pFile) as Documentum.Interop.DFC.IDfImportNode;
                if (pImportNode == null)
                {
                    throw new Exception(string.Format("The object '{0}' could not be added to the import operation!", pFile));
                }

                pImportNode.setNewObjectName(documentumDocument.DocName);
                bool bExecuted = op.execute();

                if (!bExecuted)
                {
                    // Collects each non-empty operation error message, one per line, into the
                    // exception text.
                    StringBuilder builder = new StringBuilder("An error occurred while storing the document.\n");
                    Documentum.Interop.DFC.IDfList pList = op.getErrors();
                    int nErrorsCount = pList.getCount();
                    for (int i = 0; i < nErrorsCount; ++i)
                    {
                        Documentum.Interop.DFC.IDfOperationError pError = pList.get(i) as Documentum.Interop.DFC.IDfOperationError;
                        string sMessage = pError.getMessage();
                        if (!string.IsNullOrEmpty(sMessage))
                        {
                            builder.Append("\n");
                            builder.Append(sMessage);
                        }
                    }

                    throw new Exception(string.Format("Failed to execute import operation: {0}", builder.ToString()));
                }

                //Use an IdfList to store our new objects that are imported from the file system
                Documentum.Interop.DFC.IDfList pNewObjects = op.getNewObjects();
                if (pNewObjects == null)
                {
                    throw new Exception("Error occured getting new objects (ImportOperation.getNewObjects())");
                }

                // The first new object is taken as the imported document; one file was added, so
                // one object is expected.
                documentumDocument.DocumentID = (pNewObjects.get(0) as Documentum.Interop.DFC.IDfSysObject).getObjectId().getId();

                if (!SetDocumentAttributes(documentumDocument, pNewObjects))
                {
                    op.abort();
                    throw new Exception("SetDocumentAttributes Failed! Abort operation!");
                }
            }
            catch (Exception)
            {
                Debug.Assert(false);
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Loads the object by id and copies its standard properties into
        /// documentumDocument.Attributes under the DocAttributeNames keys, then fills the path,
        /// name, folder, format, extension and permit. Null dates become "". When the loaded object
        /// is null nothing is filled in and true is still returned; any exception returns false.
        /// </summary>
        public bool GetDocumentPropertiesById(string objectID, ref DocumentumDocument documentumDocument, string strDocPath)
        {
            try
            {
                Documentum.Interop.DFC.IDfId docIdObj = m_pClientX.getId(objectID);
                Documentum.Interop.DFC.IDfSysObject document = (Documentum.Interop.DFC.IDfSysObject)m_pCurrentSession.getObject(docIdObj);

                if (document != null)
                {
                    string ssTitle = document.getTitle();
                    string ssSubject = document.getSubject();
                    string ssKeyWords = "";
                    // Keywords and authors get ", " after every entry: a and b give "a, b, ".
                    for (int i = 0; i < document.getKeywordsCount(); ++i)
                        ssKeyWords += document.getKeywords(i) + ", ";
                    string ssAuthors = "";
                    for (int i = 0; i < document.getAuthorsCount(); ++i)
                        ssAuthors += document.getAuthors(i) + ", ";
                    string ssFileSize = document.getContentSize().ToString();
                    string ssOwner = document.getOwnerName();
                    string ssVersion = "";
                    int vcount = document.getVersionLabelCount();
                    // Keeps at most the last two version labels, joined by a comma. With three
                    // labels, indices 1 and 2 are used; with one label, only index 0.
                    if (vcount > 1)
                    {
                        ssVersion = document.getVersionLabel(vcount - 2) + ",";
                    }
                    ssVersion += document.getVersionLabel(vcount - 1);

                    var checkOutDate = document.getLockDate();
                    string ssCheckedOutDate = checkOutDate.isNullDate() ? "" : checkOutDate.asString("");
                    string ssCheckedOutBy = document.getLockOwner();
                    string ssLifeCycle = "";//lifecycleID
                    string ssState = document.getCurrentStateName();
                    string ssComment = "";
                    var creationDate = document.getCreationDate();
                    string ssCreation = creationDate.isNullDate() ? "" : creationDate.asString("");
                    string ssCreator = document.getCreatorName();
                    var modifyDate = document.getModifyDate();
                    string ssModified = modifyDate.isNullDate() ? "" : modifyDate.asString("");
                    string ssModifiedBy = document.getModifier();
                    var asscessDate = document.getAccessDate();
                    string ssAccessed = asscessDate.isNullDate() ? "" : asscessDate.asString("");
                    string ssStorage = document.getStorageType();
                    var retentionDate = document.getRetentionDate();
                    string ssRetention = retentionDate.isNullDate() ? "" : retentionDate.asString("");

                    documentumDocument.Attributes[DocAttributeNames[(int)DocAttributes.DD_ATTR_TITLE]] = ssTitle;
                    documentumDocument.Attributes[DocAttributeNames[(int)DocAttributes.DD_ATTR_SUBJECT]] = ssSubject;
                    documentumDocument.Attributes[DocAttributeNames[(int)DocAttributes.DD_ATTR_KEYWORDS]] = ssKeyWords;
                    documentumDocument.Attributes[DocAttributeNames[(int)DocAttributes.DD_ATTR_AUTHORS]] = ssAuthors;
                    documentumDocument.Attributes[DocAttributeNames[(int)DocAttributes.DD_ATTR_SIZE]] = ssFileSize;
                    documentumDocument.Attributes[DocAttributeNames[(int)DocAttributes.DD_ATTR_OWNER]] = ssOwner;
                    documentumDocument.Attributes[DocAttributeNames[(int)DocAttributes.DD_ATTR_VERSION]] = ssVersion;
                    documentumDocument.Attributes[DocAttributeNames[(int)DocAttributes.DD_ATTR_CHECKEDOUT]] = ssCheckedOutDate;
                    documentumDocument.Attributes[DocAttributeNames[(int)DocAttributes.DD_ATTR_CHECKEDOUTBY]] = ssCheckedOutBy;
                    documentumDocument.Attributes[DocAttributeNames[(int)DocAttributes.DD_ATTR_LIFECYCLEID]] = ssLifeCycle;//lifecycleID
                    documentumDocument.Attributes[DocAttributeNames[(int)DocAttributes.DD_ATTR_STATE]] = ssState;
                    documentumDocument.Attributes[DocAttributeNames[(int)DocAttributes.DD_ATTR_COMMENTS]] = ssComment;
                    documentumDocument.Attributes[DocAttributeNames[(int)DocAttributes.DD_ATTR_CREATED]] = ssCreation;
                    documentumDocument.Attributes[DocAttributeNames[(int)DocAttributes.DD_ATTR_CREATOR]] = ssCreator;
                    documentumDocument.Attributes[DocAttributeNames[(int)DocAttributes.DD_ATTR_MODIFIED]] = ssModified;
                    documentumDocument.Attributes[DocAttributeNames[(int)DocAttributes.DD_ATTR_MODIFIEDBY]] = ssModifiedBy;
                    documentumDocument.Attributes[DocAttributeNames[(int)DocAttributes.DD_ATTR_ACCESSED]] = ssAccessed;
                    documentumDocument.Attributes[DocAttributeNames[(int)DocAttributes.DD_ATTR_STORAGETYPE]] = ssStorage;
                    documentumDocument.Attributes[DocAttributeNames[(int)DocAttributes.DD_ATTR_RETAINUNTIL]] = ssRetention;

                    documentumDocument.FilePath = strDocPath;
                    documentumDocument.DocName = System.IO.Path.GetFileName(documentumDocument.FilePath);
                    documentumDocument.DocType = "dm_document";
                    documentumDocument.DocumentFormat = document.getContentType();
                    documentumDocument.DocumentID = objectID;

                    // Folder part of the repository path: "/Cab/Sub/a.doc" gives "/Cab/Sub", and a
                    // path without '/' gives "".
                    documentumDocument.CabinetFolderPath = string.IsNullOrEmpty(strDocPath) ? "" : strDocPath.Substring(0, Math.Max(0, strDocPath.LastIndexOf('/')));
                    var formatObj = m_pCurrentSession.getFormat(documentumDocument.DocumentFormat);
                    if (formatObj != null)
                    {
                        // The format's extension is normalized to start with a dot (pdf becomes
                        // .pdf). An empty one, or a missing format, falls back to the extension of
                        // the document name.
                        documentumDocument.DosExtension = formatObj.getDOSExtension();

                        if (string.IsNullOrEmpty(documentumDocument.DosExtension))
                        {
                            documentumDocument.DosExtension = System.IO.Path.GetExtension(documentumDocument.DocName);
                        }
                        else if (!documentumDocument.DosExtension.StartsWith("."))
                        {
                            documentumDocument.DosExtension = documentumDocument.DosExtension.Insert(0, ".");
                        }
                    }
                    else
                        documentumDocument.DosExtension = System.IO.Path.GetExtension(documentumDocument.DocName);
                    
                    documentumDocument.CurrentUserPermission = document.getPermit();
                }

                return true;

            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Splits strDocPath at the last '/' into folder and file, resolves the document id, and
        /// delegates to GetDocumentPropertiesById. Example: "/Cab/a.doc" gives folder /Cab and file
        /// a.doc. An empty path, a path without '/' or one ending in '/' returns false.
        /// </summary>
        public bool GetDocumentProperties(string strDocPath, ref DocumentumDocument documentumDocument)
        {
            bool bRet = false;
            if (strDocPath.Length > 0)
            {
                string fileName = "";
                string folderPath = "";
                int pos = strDocPath.LastIndexOf('/');
                if (pos > -1 && pos < (strDocPath.Length - 1))
                {
                    fileName = strDocPath.Substring(pos + 1);
                    folderPath = strDocPath.Substring(0, pos);
                    Documentum.Interop.DFC.IDfId pID = GetFileID(fileName, folderPath);
                    // Only a non-null id that is a real object id continues.
                    if (pID != null && !pID.isNull() && pID.isObjectId())
                    {
                        try
                        {
                            if (!IsSessionValid())
                            {
                                throw new Exception(string.Format("Unknown error (session is invalid)."));
                            }

                            string sObjectId = pID.getId();
                            bRet = GetDocumentPropertiesById(sObjectId, ref documentumDocument, strDocPath);
                        }
                        catch (Exception )
                        {
                        }
                    }
                }
            }
            return bRet;
        }

        /// <summary>
        /// Returns the user name stored in the reusable login info by the last StartSession call.
        /// </summary>
        public string CurrentUser()
        {
            return m_pLoginInfo.getUser();
        }

        /* Return repository user name, which may be domain specified. */
        public string CurrentRepositoryUser()
        {
            // Falls back to "" without a session or when DFC throws. With "", the lock-owner
            // checks in the save path treat any non-empty lock owner as another user.
            string sUserName;
            if (m_pCurrentSession == null)
            {
                Debug.Assert(false);
                sUserName = string.Empty;
            }
            else
            {
                try
                {
                    sUserName = m_pCurrentSession.getLoginUserName();
                }
                catch (Exception )
                {
                    Debug.Assert(false);
                    sUserName = string.Empty;
                }
            }
            return sUserName;
        }

        /// <summary>
        /// Returns a GDI bitmap handle for a named image resource, or zero when the name is empty
        /// or the resource is not a bitmap. GetHbitmap creates a new GDI object that whoever
        /// receives the handle must delete.
        /// </summary>
        private IntPtr GetHBitmapResource(string resName)
        {
            if (string.IsNullOrEmpty(resName))
                return IntPtr.Zero;
            Bitmap bmp = Resources.ResourceManager.GetObject(resName) as Bitmap;
            if (bmp != null)
                return bmp.GetHbitmap();
            return IntPtr.Zero;
        }

        /// <summary>
        /// Opens name under parent for writing, or creates it when missing; a COMException is
        /// thrown only when creation also returns null.
        /// </summary>
        private static RegistryKey OpenOrCreateSubkey(RegistryKey parent, string name)
        {
            RegistryKey subkey = parent.OpenSubKey(name, true);
            if (subkey == null)
            {
                subkey = parent.CreateSubKey(name);
                if (subkey == null)
                {
                    throw new COMException("Can't create registry key!");
                }
            }
            return subkey;
        }

        public string ConnectorName { get { return m_ConnectorName; } }

        /// <summary>
        /// After Login, shows the picker in save mode with the title, or else the source file's
        /// name, as the suggested name. It then saves the local file as a new repository document
        /// and records the new id's path. Example: source C:\work\plan.docx with no title suggests
        /// plan.docx; if the user enters Plan the server name becomes Plan.docx, while Plan.DOCX is
        /// kept as is because the comparison ignores case. Cancel or a failed save throws; a failed
        /// login returns "".
        /// </summary>
        public string DocAddNew(string sourceFile, string title, string[] docProperties)
        {
            if (Login())
            {
                string saveDocTitle = title;
                if (string.IsNullOrEmpty(saveDocTitle))
                {
                    // Splits on the platform directory separator; the last piece is the file name.
                    string[] SourceName = sourceFile.Split(Path.DirectorySeparatorChar);
                    saveDocTitle = SourceName[SourceName.Length - 1];
                }

                FileSelectForm fileSelectForm = new FileSelectForm(this, FileSelectForm.Mode.SaveMode, false, string.Empty, saveDocTitle);
                string fileExtention = Path.GetExtension(sourceFile);
                if (fileSelectForm.ShowDialog() == DialogResult.OK)
                {
                    DocItemSaveInfo saveInfo = new DocItemSaveInfo();
                    saveInfo.saveAsLocalFile = sourceFile;
                    saveInfo.saveAsServerPath = fileSelectForm.m_selectedPath;
                    string saveSelectExtension = Path.GetExtension(fileSelectForm.m_selectedDoc);
                    saveInfo.saveAsServerFileName = fileSelectForm.m_selectedDoc;
                    if (String.Compare(fileExtention, saveSelectExtension, StringComparison.OrdinalIgnoreCase) != 0)
                        saveInfo.saveAsServerFileName += fileExtention;
                    string newDocId = "";
                    if (!HandleSaveAsNew(saveInfo, out newDocId))
                    {
                        throw new COMException("Operation failed", HResults.EBC_OPERATION_FAILED);
                    }
                    m_DocIDPathMap[newDocId] = saveInfo.saveAsServerPath + "/" + saveInfo.saveAsServerFileName;
                    return newDocId;
                }
                else
                    throw new COMException("Operation cancelled", HResults.EBC_OPERATION_FAILED);
            }
            return "";
        }

        /// <summary>
        /// Acts only on a normal close of a tracked document. It cancels any checkout; if that
        /// worked, it deletes the cached file, its metadata file and the cache folder when no files
        /// remain. The id stops being tracked even when the undo fails. Other close reasons keep
        /// the entry and the local files.
        /// </summary>
        public void DocClose(string docId, DMSConnector.CloseReason reason)
        {
            DocItemMetaInfo docInfo;
            if (m_OpenedDocs.TryGetValue(docId, out docInfo))
            {
                if (reason == DMSConnector.CloseReason.CLOSE_NORMAL)
                {
                    //operation after save as: undo checkout and delete cached file
                    if (HandleUndoCheckOut(docInfo))
                    {
                        try
                        {
                            File.Delete(docInfo.localPath);
                            File.Delete(docInfo.localMetaInfo);
                            // GetFiles counts only files, so a folder that still holds subfolders
                            // is passed to Directory.Delete, which then throws; the exception is
                            // swallowed here.
                            if (Directory.Exists(docInfo.localFolder))
                            {
                                string[] dirs = Directory.GetFiles(docInfo.localFolder);
                                if (dirs.Length == 0)
                                    Directory.Delete(docInfo.localFolder);
                            }
                        }
                        catch (Exception )
                        {
                        }
                    }
                    m_OpenedDocs.Remove(docId);
                }
            }
        }

        /// <summary>
        /// Returns the cached local path of an open document, or "" for an id that is not open.
        /// </summary>
        public string DocGetLocalFile(string docId)
        {
            DocItemMetaInfo docInfo;
            if (m_OpenedDocs.TryGetValue(docId, out docInfo))
            {
                return docInfo.localPath;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// OPEN_NONE tells the caller that the id is not open here.
        /// </summary>
        public OpenMode DocGetOpenMode(string docId)
        {
            DocItemMetaInfo docInfo;
            if (m_OpenedDocs.TryGetValue(docId, out docInfo))
            {
                return docInfo.openMode;
            }
            else
            {
                return OpenMode.OPEN_NONE;
            }
        }

        public string DocGetTitle(string docId)
        {
            DocItemMetaInfo docInfo;
            if (m_OpenedDocs.TryGetValue(docId, out docInfo))
            {
                return docInfo.Title;
            }
            else
            {
                return "";
            }
        }

        public void DocModified(string docId)
        {
            //do nothing
        }

        /// <summary>
        /// Opens a document for the host. It rejects ids that are already open, logs in, takes the
        /// metadata staged by OpenDoc or builds it from the recorded path, and checks the local
        /// cache. A local copy identical to the server is registered as is. A differing one is kept
        /// if the user declines to overwrite it, and the id is then not registered. Otherwise the
        /// document is checked out when both sides ask for read-write and the checks pass, or made
        /// read-only; it is then downloaded, its metadata serialized and the id registered.
        /// </summary>
        public void DocOpen(string docId, OpenMode appRequestedMode)
        {
            if (m_OpenedDocs.ContainsKey(docId))
            {
                // The staged entry is dropped, so a later OpenDoc for the same id starts fresh.
                if(m_AboutToOpenDocs.ContainsKey(docId))
                {
                    m_AboutToOpenDocs.Remove(docId);
                }
                throw new COMException("Document already opened", HResults.EBC_OPERATION_FAILED);
            }

            if (Login())
            {
                DocItemMetaInfo docInfo;

                if (m_AboutToOpenDocs.TryGetValue(docId, out docInfo))
                {
                    m_AboutToOpenDocs.Remove(docId);
                }
                else if (!PrepareDocItemMetaInfo(docId, out docInfo))
                {
                    throw new COMException("No such document available!", HResults.EBC_OPERATION_FAILED);
                }

                try
                {
                    docInfo.CheckLocalFile();

                    Documentum.Interop.DFC.IDfId objId = m_pClientX.getId(docId);
                    var currentObj = m_pCurrentSession.getObject(objId) as Documentum.Interop.DFC.IDfSysObject;
                    if (docInfo.hasLocalCopy)
                    {
                        if (!docInfo.isLocalSameAsServer)
                        {
                            // Asks before a differing local copy is replaced; No returns without
                            // downloading or registering the id.
                            DialogResult result = MUI_MessageBox.Show(StringResources.strMsgOverwrite, m_ConnectorName, MessageBoxButtons.YesNo, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                            if (result == DialogResult.No)
                            {
                                return;
                            }
                        }
                        else
                        {
                            // An identical local copy is reused with no checkout or download, so
                            // its openMode stays as it was stored.
                            m_OpenedDocs.Add(docId, docInfo);
                            return;
                        }
                    }

                    //Should check Document properties to determine if it can be checked out
                    if (docInfo.openMode == OpenMode.OPEN_READWRITE && appRequestedMode == OpenMode.OPEN_READWRITE && !currentObj.isCheckedOut() && 
                        docInfo.CanCheckOut(CurrentRepositoryUser()) && docInfo.IsValidWorkFile() && !docInfo.IsCheckedOut())
                    {
                        try
                        {
                            currentObj.checkout();
                            // The checkout time is stored in docInfo as a UTC string before
                            // docInfo is serialized below.
                            docInfo.checkedOutDate = DateTime.UtcNow.ToString();
                        }
                        catch (Exception )
                        {
                        }
                    }
                    else
                    {
                        // Any failed condition makes the copy read-only, which DocPrepareSave
                        // treats as not checked out by this copy.
                        docInfo.openMode = OpenMode.OPEN_READONLY;
                    }

                    // The cache folder is created before getFile writes the content to localPath.
                    Directory.CreateDirectory(docInfo.localFolder);
                    currentObj.getFile(docInfo.localPath);

                    docInfo.Serialize();

                    m_OpenedDocs.Add(docId, docInfo);
                }
                catch (Exception )
                {
                    MUI_MessageBox.Show(StringResources.strMsgFailedToRetriveDoc, m_ConnectorName, MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                    throw new COMException("Cannot retrieve document from server", HResults.EBC_OPERATION_FAILED);
                }
            }
        }

        /// <summary>
        /// Rebuilds the metadata for an id that OpenDoc did not stage. It needs a path in
        /// m_DocIDPathMap, loads the properties by id, creates metadata from the folder, name and
        /// id, and keeps the loaded document in dd. Returns false with an empty DocItemMetaInfo
        /// when the path is unknown or loading fails.
        /// </summary>
        private bool PrepareDocItemMetaInfo(string docId, out DocItemMetaInfo docInfo)
        {
            DocumentumDocument DocumentumDocument = new DocumentumDocument();

            string path = "";
            if (m_DocIDPathMap.ContainsKey(docId))
                path = m_DocIDPathMap[docId];
            else
            {
                docInfo = new DocItemMetaInfo();
                return false;
            }

            if (GetDocumentPropertiesById(docId, ref DocumentumDocument, path))
            {
                DocItemMetaInfo.ItemTypes typ = DocItemMetaInfo.ItemTypes.File;
                if(DocumentumDocument.DocType == "dm_folder")
                {
                    typ = DocItemMetaInfo.ItemTypes.Folder;
                }
                docInfo = new DocItemMetaInfo(typ, DocumentumDocument.CabinetFolderPath, DocumentumDocument.DocName, DocumentumDocument.DocumentID);
                docInfo.dd = DocumentumDocument;

                return true;
            }
            else
            {
                docInfo = new DocItemMetaInfo();
                return false;
            }
        }

        /// <summary>
        /// Runs before the host writes the file. It computes the next version labels and write
        /// access, asks the user through PreSaveForm (and the picker for save-as), stores the
        /// choice in m_DocsSaveInfo for DocSave, and returns the local cache path as the target.
        /// menuItemId 0 is the close path: it refuses without write access, warns when this copy is
        /// not checked out, disables save-as and marks the save as onClose. Every refusal or cancel
        /// throws a COMException.
        /// </summary>
        public void DocPrepareSave(string docId, int menuItemId, string[] docProperties, out string targetFileName)
        {
            targetFileName = string.Empty;
            if (Login())
            {
                string fileType = string.Empty;
                string nextMinorVersion = "-";
                string nextMajorVersion = "-";
                bool hasCheckoutFunction = false;
                bool noWriteAccess = false;

                DocItemMetaInfo docInfo;
                if (!m_OpenedDocs.TryGetValue(docId, out docInfo))
                {
                    throw new COMException("Operation failed", HResults.EBC_OPERATION_FAILED);
                }

                Documentum.Interop.DFC.IDfId objId = m_pClientX.getId(docId);
                var currentObj = m_pCurrentSession.getObject(objId) as Documentum.Interop.DFC.IDfSysObject;
                Documentum.Interop.DFC.IDfVersionPolicy version = currentObj.getVersionPolicy();
                nextMajorVersion = version.getNextMajorLabel();
                nextMinorVersion = version.getNextMinorLabel();

                targetFileName = docInfo.localPath;

                int ownerPermit = currentObj.getPermit();
                string lockOwner = currentObj.getLockOwner();
                string strUserName = CurrentRepositoryUser();
                // No write access means a permit below Write (6) or a lock held by a different
                // user name. Example: permit 7 with lock owner "u1" while the current user is "u2"
                // gives true; an empty lock owner with permit 6 gives false.
                noWriteAccess = ownerPermit < (int)DFPermissions.Write
                    || !String.IsNullOrEmpty(lockOwner) && lockOwner != strUserName;

                if (menuItemId == 0)
                {
                    if (noWriteAccess)
                    {
                        string noPermissionMsg = string.Format(StringResources.strMsgNoPermission, docInfo.fileName);
                        MUI_MessageBox.Show(noPermissionMsg, m_ConnectorName, MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                        throw new COMException("Operation canceled", HResults.EBC_OPERATION_FAILED);
                    }
                    // Undo-checkout is offered only for a checked-out object that was not opened
                    // read-only.
                    if (currentObj.isCheckedOut() && docInfo.openMode != OpenMode.OPEN_READONLY)
                    {
                        hasCheckoutFunction = true;
                    }
                    else
                    {
                        string notCheckedOutMsg = string.Format(StringResources.strMsgWarningNotCheckedOut
                            , docInfo.fileName, m_ConnectorName);
                        DialogResult result = MUI_MessageBox.Show(notCheckedOutMsg, m_ConnectorName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                        if (result == DialogResult.No)
                        {
                            throw new COMException("Operation canceled", HResults.EBC_OPERATION_FAILED);
                        }
                    }
                }

                PreSaveForm saveForm = new PreSaveForm(this, docInfo, fileType);
                saveForm.SetNextVersions(nextMajorVersion, nextMinorVersion);
                if (hasCheckoutFunction)
                {
                    saveForm.EnableUndoCheckOut();
                }
                if (menuItemId == 0)
                {
                    saveForm.DisableSaveAs();
                }
                else if (noWriteAccess) //not interested with {SaveToNewVersion}
                {
                    // Without write access, only save-as remains available.
                    saveForm.EnableOnlySaveAs();
                }
                if (saveForm.ShowDialog() == DialogResult.OK)
                {
                    DocItemSaveInfo saveInfo = saveForm.GetSaveInfo();
                    saveInfo.saveAsLocalFile = targetFileName;
                    saveInfo.onClose = menuItemId == 0;
                    if (saveInfo.saveMethod == DocItemSaveInfo.SaveMethod.SaveAsNewDoc)
                    {
                        FileSelectForm fileSelectForm = new FileSelectForm(this, FileSelectForm.Mode.SaveMode, false, 
                            docInfo.parentFolder, saveInfo.saveAsServerFileName);
                        if (fileSelectForm.ShowDialog() == DialogResult.OK)
                        {
                            saveInfo.saveAsServerPath = fileSelectForm.m_selectedPath;
                            saveInfo.saveAsServerFileName = fileSelectForm.m_selectedDoc;
                        }
                        else
                        {
                            throw new COMException("Operation cancelled", HResults.EBC_OPERATION_FAILED);
                        }
                    }
                    else
                    {
                        // A versioned save needs write access; save-as does not.
                        if (noWriteAccess)
                        {
                            string noPermissionMsg = string.Format(StringResources.strMsgNoPermission, docInfo.fileName);
                            MUI_MessageBox.Show(noPermissionMsg, m_ConnectorName, MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                            throw new COMException("Operation canceled", HResults.EBC_OPERATION_FAILED);
                        }
                    }
                    //track
                    m_DocIDPathMap[docId] = saveInfo.saveAsServerPath + "/" + saveInfo.saveAsServerFileName;
                    // Add throws if an earlier prepare for this id was never followed by DocSave,
                    // since only DocSave removes the entry.
                    m_DocsSaveInfo.Add(docId, saveInfo);
                }
                else
                {
                    throw new COMException("Operation cancelled", HResults.EBC_OPERATION_FAILED);
                }
            }
        }

        /// <summary>
        /// Carries out the save chosen in DocPrepareSave. Save-as creates a new document and
        /// returns its id, undo-checkout cancels the checkout, and the two version methods check
        /// the cached file in and return the new version's id; any other method leaves newDocId as
        /// docId. It then rewrites the open-document entry and the path map for the resulting id
        /// and throws on failure. The stored choice is removed in every case, so the next
        /// DocPrepareSave can add one.
        /// </summary>
        public void DocSave(string docId, string targetFileName, out string newDocId)
        {
            try
            {
                DocItemSaveInfo saveInfo;
                if (!m_DocsSaveInfo.TryGetValue(docId, out saveInfo))
                {
                    throw new COMException("Operation cancelled", HResults.EBC_OPERATION_FAILED);
                }
                DocItemMetaInfo docInfo;
                if (m_OpenedDocs.TryGetValue(docId, out docInfo))
                {

                }
                else
                {
                    throw new COMException("Operation cancelled", HResults.EBC_OPERATION_FAILED);
                }

                newDocId = docId;
                bool bExecuted = true;
                switch (saveInfo.saveMethod)
                {
                    case DocItemSaveInfo.SaveMethod.SaveAsNewDoc:
                        bExecuted = HandleSaveAsNew(saveInfo, out newDocId);
                        break;
                    case DocItemSaveInfo.SaveMethod.UndoCheckout:
                        bExecuted = HandleUndoCheckOut(docInfo);
                        break;
                    case DocItemSaveInfo.SaveMethod.SaveAsNextMinor:
                    case DocItemSaveInfo.SaveMethod.SaveAsNextMajor:
                        bExecuted = HandleCheckIn(saveInfo, ref docInfo, out newDocId);
                        break;
                }
                m_OpenedDocs[docId] = docInfo; //need to refresh the id which was changed by possible checkin
                m_DocIDPathMap[newDocId] = saveInfo.saveAsServerPath + "/" + saveInfo.saveAsServerFileName;
                if (!bExecuted)
                {
                    throw new COMException("Operation failed", HResults.EBC_OPERATION_FAILED);
                }
            }
            finally
            {
                m_DocsSaveInfo.Remove(docId);
            }
        }

        /// <summary>
        /// Wraps StoreDocument for a new document at saveAsServerPath/saveAsServerFileName;
        /// newDocId is "" on failure.
        /// </summary>
        private bool HandleSaveAsNew(DocItemSaveInfo saveInfo, out string newDocId)
        {
            DocumentumDocument docToSave = new DocumentumDocument();
            docToSave.FilePath = saveInfo.saveAsLocalFile;
            docToSave.CabinetFolderPath = saveInfo.saveAsServerPath;
            docToSave.DocName = saveInfo.saveAsServerFileName;

            if (StoreDocument(ref docToSave))
            {
                newDocId = docToSave.DocumentID;
                return true;
            }
            else
            {
                newDocId = "";
                return false;
            }
        }

        /// <summary>
        /// Cancels the checkout only while the object is still checked out, so an object that is
        /// already unlocked counts as success. Any DFC error returns false.
        /// </summary>
        private bool HandleUndoCheckOut(DocItemMetaInfo docInfo)
        {
            try
            {
                Documentum.Interop.DFC.IDfId objId = m_pClientX.getId(docInfo.ObjectID);
                var currentObj = m_pCurrentSession.getObject(objId) as Documentum.Interop.DFC.IDfSysObject;
                if (currentObj.isCheckedOut())
                {
                    currentObj.cancelCheckout();
                }
            }
            catch (Exception )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Re-checks write access with the same rule as DocPrepareSave, checks the object out if
        /// needed, replaces its content with the local file, and checks it in with the chosen
        /// version label plus CURRENT. It returns the new object's id. Example: nextVersion "1.2"
        /// gives the labels "1.2,CURRENT". Any failure, including the permission refusal thrown
        /// here, returns false with "".
        /// </summary>
        private bool HandleCheckIn(DocItemSaveInfo saveInfo, ref DocItemMetaInfo docInfo, out string newId)
        {
            try
            {
                Documentum.Interop.DFC.IDfId objId = m_pClientX.getId(docInfo.ObjectID);
                var currentObj = m_pCurrentSession.getObject(objId) as Documentum.Interop.DFC.IDfSysObject;
                int ownerPermit = currentObj.getPermit();

                string lockOwner = currentObj.getLockOwner();
                string strUserName = CurrentRepositoryUser();

                if (ownerPermit < (int)DFPermissions.Write
                    || !String.IsNullOrEmpty(lockOwner) && lockOwner != strUserName)
                {
                    string noPermissionMsg = string.Format(StringResources.strMsgNoPermission, saveInfo.saveAsServerFileName);
                    MUI_MessageBox.Show(noPermissionMsg, m_ConnectorName, MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                    throw new COMException("Operation canceled", HResults.EBC_OPERATION_FAILED);
                }

                if (!currentObj.isCheckedOut())
                {
                    // checkin works on a checked-out object, so the lock is taken first when it is
                    // missing.
                    currentObj.checkout();
                }
                currentObj.setFile(saveInfo.saveAsLocalFile);

                //http://support.renrilio.com/docs/16059/DctmEnterprise50_DFC.pdf
                //keepLock and keepLocal can't both be TRUE,
                //otherwise calling checkin methods will take no effect
                newId = currentObj.checkin(false, saveInfo.nextVersion + ",CURRENT").getId();

                // The checked-in old version is no longer locked and can't be saved again.
                if (currentObj.isCheckedOut())
                    currentObj.save();
            }
            catch (Exception )
            {
                newId = "";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a one-element array holding the id picked through OpenDoc. The document opens
        /// without a lock when MenuIndex is one of the two no-lock entries. If Login fails, the
        /// element stays null.
        /// </summary>
        public void DocSelectFiles(DMSConnector.SelectType type, int MenuIndex, out string[] docIds)
        {
            //type ignored, only Select mode (in autocad-like drawing open dialonbox) implemented
            string[] docIDs = new string[1];
            if (Login())
            {
                docIDs[0] = OpenDoc(MenuIndex == (int)HostMenuIndex.EBCB_OPEN_NO_LOCK_MENU_ITEM || 
                    MenuIndex == (int)HostMenuIndex.EBCB_OPEN_NO_LOCK_TOOLBAR);
            }
            docIds = docIDs;
        }

        /// <summary>
        /// Always returns "", so no local file is reported as coming from the repository.
        /// </summary>
        public string FileIsFromDms(string localFile)
        {
            return string.Empty;
        }

        /// <summary>
        /// Must run before the menu methods. It throws a COMException when DFC is not registered,
        /// then sets the culture from LangCode for both resource classes and builds the menu list.
        /// </summary>
        public void Init(object application, string LangCode)
        {
            if (!CheckDFCInstalled())
                throw new COMException("DFC not installed", HResults.EBC_OPERATION_FAILED);
            m_LanguageCode = LangCode;

            CultureInfo newCulture = Langs.initialize_culture(m_LanguageCode, Langs.LangCodeFormat.TwoCharTwoLetter);

            // Resources
            Resources.Culture = newCulture;
            StringResources.Culture = newCulture;

            m_MenuItems = MenuItemList.Create(RENRILIOResourceLoader.menuDefinitions, new RENRILIOResourceLoader());
        }


        public void MenuAction(int menuItemId, string docId)
        {
            //do nothing
        }

        /// <summary>
        /// Gives the same answer for every item and document: enabled until an Initialize attempt
        /// fails.
        /// </summary>
        public bool MenuGetItemState(int menuItemId, string docId)
        {
            return m_IsInitializedSuccessfully;
        }

        /// <summary>
        /// Copies menu entry num into the out parameters; a num outside 0 to Count-1 throws. Icon
        /// handles are narrowed with IntPtr.ToInt32, which throws an OverflowException for a value
        /// that does not fit in 32 bits.
        /// </summary>
        public void MenuGetMenuItem(
            int num,
            out int menuItemId,
            out string text,
            out string tooltip,
            out bool isPartOfToolbar,
            out int cbType,
            out int hIconBig,
            out int hIconSmall,
            out bool enabledWithoutDoc)
        {
            if (num < 0 || num >= m_MenuItems.Count)
                throw new ArgumentOutOfRangeException("num");

            DmsNetCommon.MenuItem item = m_MenuItems[num];

            menuItemId = item.menuItemId;
            text = item.text;
            tooltip = item.tooltip;
            isPartOfToolbar = item.isPartOfToolbar;
            cbType = (int)item.cbType;
            hIconBig = item.hIconBig.ToInt32();
            hIconSmall = item.hIconSmall.ToInt32();
            enabledWithoutDoc = item.enabledWithoutDoc;
        }

        /// <summary>
        /// Reads the list built by Init, so this throws if no list has been set.
        /// </summary>
        public void MenuGetNumberOfItems(out int num, out string menuTitle)
        {
            num = m_MenuItems.Count;
            menuTitle = m_ConnectorName;
        }

        /// <summary>
        /// Write-only property; it stores the host window handle in m_ParentWindow.
        /// </summary>
        public int ParentWindow
        {
            set { m_ParentWindow = value; }
        }

        /// <summary>
        /// Releases the session but keeps the DFC client objects and the login flag.
        /// </summary>
        public void Shutdown()
        {
            ReleaseSession();
        }

        /// <summary>
        /// Returns null when DFC is not registered, so no page handler is offered; otherwise this
        /// object handles the property page.
        /// </summary>
        public DMSConnector.IPropertyPageHandler PropertyPageHandler
        {
            get
            {
                if (!CheckDFCInstalled())
                    return null;
                return this;
            }
        }
        /// <summary>
        /// A max of 0 means listing queries get no RETURN_TOP clause.
        /// </summary>
        public const int ECPY_RESULTS_ALL = 0;
        /// <summary>
        /// Cap on user-name results and value-assistance entries.
        /// </summary>
        public const int ECPY_RESULTS_MAX = 200;

        /// <summary>
        /// Numbering starts at 1 so the values match the DFC permit levels compared against
        /// getPermit: Write is 6 and Delete 7, and Write or above counts as write access.
        /// </summary>
        public enum DFPermissions
        {
            None = 1,
            Browse,
            Read,
            Relate,
            Version,
            Write,
            Delete
        }

        /// <summary>
        /// Indexes into DocAttributeNames; the enum and the array must match entry for entry, 19
        /// each.
        /// </summary>
        public enum DocAttributes
        {
            DD_ATTR_TITLE = 0,
            DD_ATTR_SUBJECT,
            DD_ATTR_KEYWORDS,
            DD_ATTR_AUTHORS,
            DD_ATTR_SIZE,
            DD_ATTR_OWNER,
            DD_ATTR_VERSION,
            DD_ATTR_CHECKEDOUT,
            DD_ATTR_CHECKEDOUTBY,
            DD_ATTR_LIFECYCLEID,
            DD_ATTR_STATE,
            DD_ATTR_COMMENTS,
            DD_ATTR_CREATED,
            DD_ATTR_CREATOR,
            DD_ATTR_MODIFIED,
            DD_ATTR_MODIFIEDBY,
            DD_ATTR_ACCESSED,
            DD_ATTR_STORAGETYPE,
            DD_ATTR_RETAINUNTIL
        }

        /// <summary>
        /// Keys under which GetDocumentPropertiesById stores each property. Reordering them breaks
        /// the index lookup through DocAttributes.
        /// </summary>
        public static string[] DocAttributeNames = new string[]
        {
            "title", "subject", "keywords", "authors", "size", "owner", "version", "checkedout", "checkedoutby", "lifecycleID",
            "state", "comments", "created", "creator", "modified", "modifiedby", "accessed", "storagetype", "retainuntil"
        };

        /// <summary>
        /// Creates a property page form, places it inside the host window, and returns its handle
        /// as the page id that the other handler methods use to find it again.
        /// </summary>
        int DMSConnector.IPropertyPageHandler.Create(int parenthWnd)
        {
            var form = new DocumentumDMSPropForm(this);
            try
            {
                SetParent(form.Handle, new IntPtr(parenthWnd));
            }
            catch (TypeLoadException)
            {
                // No user32 here (Windows only): the page stays a window of its own.
            }
            return form.Handle.ToInt32();
        }

        /// <summary>
        /// ShowHelp, CheckData and UpdateData each look the form up by that handle and do nothing
        /// when no page matches.
        /// </summary>
        void DMSConnector.IPropertyPageHandler.ShowHelp(int hWnd)
        {
            var form = DocumentumDMSPropForm.GetSheet(hWnd);
            if (form != null)
                form.ShowHelp();
        }

        void DMSConnector.IPropertyPageHandler.CheckData(int hWnd)
        {
            var form = DocumentumDMSPropForm.GetSheet(hWnd);
            if (form != null)
                form.CheckData();
        }

        void DMSConnector.IPropertyPageHandler.UpdateData(int hWnd)
        {
            var form = DocumentumDMSPropForm.GetSheet(hWnd);
            if (form != null)
                form.UpdateData();
        }
        #endregion ConnectorCommonAPI
    }
}
