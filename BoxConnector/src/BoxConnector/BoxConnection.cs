using Box.V2;
using Box.V2.Auth;
using Box.V2.Config;
using Box.V2.Exceptions;
using Box.V2.Models;
using Box.V2.Utility;
using DmsNetCommon;
using DmsNetCommon.DisplayFormat;
using DmsNetCommon.GenericTypes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;


namespace BoxConnector
{
    public class BoxConnection : IConnection
    {
        BoxConfig config;
        BoxClient client;
        const int CHUNKED_UPLOAD_MINIMUM = 20971520;
        private const int LogID = 2;

        public string AccessToken
        {
            get
            {
                return client.Auth.Session.AccessToken;
            }
        }

        public string RefreshToken
        {
            get
            {
                return client.Auth.Session.RefreshToken;
            }
        }

        public string UserId { get; set; }
        public string UserName { get; set; }
        public string LogonEmail { get; set; }
        public Action<int> UpdateProgress { get; set; }

        Action<BoxProgress> ReportProgress;

        public BoxConnection()
        {
            config = new BoxConfig(
                box_globals.get_oauth2_clientid(),
                box_globals.get_oauth2_secret(),
                box_globals.get_oauth2_redirect_uri());

            client = new BoxClient(config);
            client.Auth.SessionAuthenticated += Auth_SessionAuthenticated;
            client.Auth.SessionInvalidated += Auth_SessionInvalidated;

            UserId = string.Empty;
            UserName = string.Empty;
            LogonEmail = string.Empty;

            ReportProgress = (boxProgress) => { UpdateProgress?.Invoke(boxProgress.progress); };
        }

        private void Auth_SessionInvalidated(object sender, EventArgs e)
        {
        }

        private void Auth_SessionAuthenticated(object sender, SessionAuthenticatedEventArgs e)
        {
            // Each new or refreshed token triggers a save of all connections so the stored tokens
            // stay current.
            ConnectionManager.Instance.SaveConnections();
        }

        public BoxConnection(string access_token, string refresh_token, string user_id, string user_name, string logon_mail)
        {
            config = new BoxConfig(
                box_globals.get_oauth2_clientid(),
                box_globals.get_oauth2_secret(),
                box_globals.get_oauth2_redirect_uri());

            // From already known auth_token:
            var session = new OAuthSession(access_token, refresh_token, 3600, "bearer");
            client = new BoxClient(config, session);
            client.Auth.SessionAuthenticated += Auth_SessionAuthenticated;
            client.Auth.SessionInvalidated += Auth_SessionInvalidated;

            // Unlike the default constructor, this one does not set ReportProgress, and these
            // values may be null.
            UserId = user_id;
            UserName = user_name;
            LogonEmail = logon_mail;
        }

        public string GetAuthenticationUri()
        {
            return client.Config.AuthCodeUri.ToString();
        }

        public bool Authenticate(string auth_code)
        {
            try
            {
                // Task.Run with Wait blocks the caller on the async SDK call; errors arrive
                // wrapped, so a BoxException is seldom caught directly and most failures return
                // false silently.
                Task<OAuthSession> task1 = Task.Run(() => client.Auth.AuthenticateAsync(auth_code));
                task1.Wait();
                return ((client.Auth.Session != null) && (client.Auth.Session.AccessToken.Length > 0));
            }
            catch (BoxException e)
            {
                UIManager.Instance.DisplayMessage(e.Message);
            }
            catch (Exception)
            {
            }
            return false;
        }

        public bool GetUserInfo()
        {
            try
            {
                Task<BoxUser> currentUserTask = Task.Run(() => client.UsersManager.GetCurrentUserInformationAsync());
                if (currentUserTask.Result != null)
                {
                    UserId = currentUserTask.Result.Id;
                    UserName = currentUserTask.Result.Name;
                    LogonEmail = currentUserTask.Result.Login;
                }
            }
            catch (AggregateException e)
            {
                // Task.Result wraps the API error, so its inner exception carries the message.
                UIManager.Instance.DisplayMessage(e.InnerException.Message);
                return false;
            }

            // Returns false when no user data arrived, since UserId then stays empty.
            return (UserId.Length > 0);
        }

        /// <summary>
        /// async void: the caller cannot await the logout, and every failure is ignored.
        /// </summary>
        public async void Disconnect()
        {
            try
            {
                await client.Auth.LogoutAsync();
            }
            catch
            { };
        }

        public Dictionary<string, DMSItem> GetFolderContent(string folderId)
        {
            Dictionary<string, DMSItem> folderContent = new Dictionary<string, DMSItem>();
            DMSItem item;

            try
            {
                Task<BoxCollection<BoxItem>> task1 = null;
                int limit = 100;
                int offset = 0;
                bool more = false;
                // Only these fields are requested, so every BoxItem property read below must be
                // among them.
                string[] fields = { box_globals.ITEM_ID, box_globals.ITEM_NAME, box_globals.ITEM_PARENT, box_globals.ITEM_TYPE, box_globals.ITEM_ITEM_STATUS, box_globals.ITEM_SIZE,
                    box_globals.ITEM_MODIFIED_AT, box_globals.ITEM_MODIFIED_BY, box_globals.ITEM_OWNED_BY, box_globals.ITEM_LOCK, box_globals.ITEM_FILE_VERSION };
                do
                {
                    task1 = Task.Run(() => client.FoldersManager.GetFolderItemsAsync(folderId, limit, offset, fields));
                    // When the result or its entries are null, 'more' keeps its value from the
                    // previous pass.
                    if ((task1.Result != null) && (task1.Result.Entries != null))
                    {
                        // Paging stops once offset plus this page's count reaches TotalCount; with
                        // limit 100 and TotalCount 250 the pages start at offsets 0, 100 and 200,
                        // and 'more' turns false after the third page.
                        more = ((ulong)(offset + task1.Result.Entries.Count) < (ulong)task1.Result.TotalCount);
                        // Offset advances by the entries actually returned rather than by limit,
                        // so a short page does not skip items on the next request.
                        offset += task1.Result.Entries.Count;

                        foreach (BoxItem folderitem in task1.Result.Entries)
                        {
                            // Only items whose status matches the active value are listed; any
                            // other status is dropped without a trace.
                            if (folderitem.ItemStatus.CompareTo(box_globals.ITEM_STATUS_ACTIVE) == 0)
                            {
                                bool isFolder = (folderitem.Type.CompareTo(box_globals.ITEM_TYPE_FOLDER) == 0);
                                bool isFile = (folderitem.Type.CompareTo(box_globals.ITEM_TYPE_FILE) == 0);
                                // Entries that are neither file nor folder are skipped, so the
                                // dictionary can hold fewer items than TotalCount.
                                if (isFile || isFolder)
                                {
                                    string versionId = "";
                                    // Version and lock data exist only on files, so the cast to
                                    // BoxFile is done only when the type says file.
                                    if (isFile && ((folderitem as BoxFile).FileVersion != null))
                                    {
                                        versionId = (folderitem as BoxFile).FileVersion.Id;
                                    }

                                    string lockedByUserName = "";
                                    string toolTipText = "";
                                    if (isFile && ((folderitem as BoxFile).Lock != null))
                                    {
                                        lockedByUserName = (folderitem as BoxFile).Lock.CreatedBy.Name;
                                        // The tooltip text comes from a resource format string
                                        // that takes the document's name and the locking user's
                                        // name.
                                        toolTipText = String.Format(Properties.Resources.ResourceManager.GetString("ToolTipDocIsLockedBy"), folderitem.Name, lockedByUserName);
                                    }
                                    string parentId = "";
                                    if ((folderitem.Parent != null) && (folderitem.Parent.Id != null))
                                    {
                                        parentId = folderitem.Parent.Id.ToString();
                                    }
                                    DMSUser[] ownedBy = { new DMSUser(folderitem.OwnedBy.Id.ToString(), folderitem.OwnedBy.Name.ToString()) };
                                    // A missing size becomes 0 and a missing modification time
                                    // becomes the current UTC time, so an item without those
                                    // fields looks freshly modified.
                                    item = new DMSItem(folderitem.Id, folderitem.Name, versionId, parentId, isFile ? DMSItem.Type.FILE : DMSItem.Type.FOLDER,
                                    folderitem.Size.GetValueOrDefault(0), folderitem.ModifiedAt.GetValueOrDefault(DateTime.UtcNow).UtcDateTime, folderitem.ModifiedBy.Name, null, ownedBy, null);
                                    if (!String.IsNullOrEmpty(lockedByUserName)) item.LockedBy = lockedByUserName;
                                    if (!String.IsNullOrEmpty(toolTipText)) item.ToolTipText = toolTipText;
                                    // Dictionary.Add throws on a duplicate id; that exception ends
                                    // the listing through the general catch and returns the items
                                    // gathered so far.
                                    folderContent.Add(folderitem.Id, item);
                                }
                            }
                        }
                    }
                } while (more == true);
            }
            catch (BoxException e)
            {
                UIManager.Instance.DisplayMessage(e.Message);
                // A Box error is shown to the user and the partial listing is returned; any other
                // exception is swallowed and also returns what was collected.
                return folderContent;
            }
            catch
            {
            }

            return folderContent;
        }

        public PathItemCollection GetDocPath(string docId, out string currentName)
        {
            currentName = null;
            try
            {
                string[] fields = { box_globals.ITEM_DOCNAME, box_globals.ITEM_PATH_COLLECTION };
                var task1 = Task.Run(() => client.FilesManager.GetInformationAsync(docId, fields));
                BoxFile docItem = task1.Result;
                PathItemCollection pathcollection = null;
                // With no path collection the method returns null even though the name may still
                // be set.
                if ((docItem.PathCollection != null) && (docItem.PathCollection.Entries != null))
                {
                    // The path starts at the root folder, and entries with the root's id are
                    // skipped, so the root never appears twice.
                    pathcollection = new PathItemCollection(box_globals.ROOTFOLDER_ID, box_globals.ROOTFOLDER_NAME, box_globals.PATH_SEPARATOR);
                    // see if the path is also part of the rootfolder
                    foreach (BoxFolder i in docItem.PathCollection.Entries)
                    {
                        // if we are not in the first level of the rootfolder then we have to add the items to the path-string
                        if (i.Id != pathcollection.Items[0].FolderId)
                            pathcollection.Append(new PathItem(i.Id, i.Name));
                    }
                }
                if (!String.IsNullOrEmpty(docItem.Name)) currentName = docItem.Name;

                return pathcollection;
            }
            catch (Exception e)
            {
                // Only a not-found error from the API is logged; every other failure returns null
                // with currentName still null.
                if (e.InnerException is BoxAPIException)
                {
                    if (HttpStatusCode.NotFound == (e.InnerException as BoxAPIException).StatusCode)
                        Connector.Log.TraceData(TraceEventType.Verbose, LogID, String.Format("Document with docId {0} not found in DMS.", docId));
                }
            }

            return null;
        }

        public Stream GetDocContent(string docId, string docVersion)
        {
            Task<Stream> task1 = null;
            try
            {
                // An empty version string is turned into null so the download fetches the current
                // version instead of asking for an empty version id.
                string version = String.IsNullOrEmpty(docVersion) ? null : docVersion;
                task1 = Task.Run(() => client.FilesManager.DownloadAsync(docId, version));
                // Blocking on Result wraps failures in an AggregateException, so the displayed
                // message may be the wrapper's text rather than the API's.
                return task1.Result;

            }
            catch (Exception e)
            {
                UIManager.Instance.DisplayMessage(e.Message);
                return null;
            }
        }

        /**
         * Performs PreflightCheck with the Box-API (c.f. https://docs.box.com/reference/preflight-check/)
         * 
         * @param itemName          the name of the new item
         * @param parentId          the id of the parent folder, where the new item would be stored
         * @param fileSize          the size of the new item
         * 
         * @returns true if successful, otherwise false :
         *  => false if the name for the new item is already taken and if the new item would be too big for the parent folder
         *  => false if something else fails (explanation in 'message')
         */
        public bool PreflightCheck_NewDoc(string itemName, string parentId, long fileSize, out string message)
        {
            message = string.Empty;

            BoxPreflightCheck result = null;
            try
            {
                var preflightCheckRequest = new BoxPreflightCheckRequest
                {
                    Name = itemName,
                    Parent = new BoxRequestEntity() { Id = parentId },
                    Size = fileSize
                };

                var task1 = Task.Run(() => client.FilesManager.PreflightCheck(preflightCheckRequest));
                result = task1.Result;
            }
            catch (BoxPreflightCheckConflictException<BoxFile> e)
            {
                // it seems like we never get here, because we only get the info if the check failed, and it automatically throws an exception in this case
                message = e.Message;
            }
            catch (BoxException e)
            {
                message = e.Message;
            }
            catch (Exception e)
            {
                // Task.Result wraps the API error in an AggregateException, which is why the inner
                // exception's message is taken here.
                message = e.InnerException.Message;
            }

            // A failed check is logged at verbose level with the size and message to help find the
            // cause; callers only get false.
            if ((result == null) || !result.Success)
            {
                Connector.Log.TraceData(TraceEventType.Verbose, LogID, 
                    String.Format("PreflightCheck_NewDoc( itemName: '{0}', parentId: '{1}', fileSize: '{2}') \n\t returned false with message: '{3}'", itemName, parentId, fileSize.ToString(), message)
                    );
            }

            return (result != null) && result.Success;
        }

        /**
         * Performs PreflightCheck with the Box-API (c.f. https://docs.box.com/reference/preflight-check/)
         * 
         * @param docId             the unique ID for the doc (old version)
         * @param fileSize          the size of the new version of the item
         * 
         * @returns true if successful, otherwise false :
         *  => false if the new version would be too big for the parent folder
         *  => false if something else fails (explanation in 'message')
         */
        public bool PreflightCheck_ExistingDoc(string docId, long fileSize, out string message)
        {
            message = string.Empty;

            BoxPreflightCheck result = null;
            try
            { 
                var preflightCheckRequest = new BoxPreflightCheckRequest()
                {
                    Size = fileSize
                };

                var task1 = Task.Run(() => client.FilesManager.PreflightCheckNewVersion(docId, preflightCheckRequest));
                result = task1.Result;
            }
            catch (BoxPreflightCheckConflictException<BoxFile> e)
            {
                // it seems like we never get here, because we only get the info if the check failed, and it automatically throws an exception in this case
                message = e.Message;
            }
            catch (BoxException e)
            {
                message = e.Message;
            }
            catch (Exception e)
            {
                // Task.Result wraps the API error in an AggregateException, which is why the inner
                // exception's message is taken here.
                message = e.InnerException.Message;
            }

            if ((result == null) || !result.Success)
            {
                Connector.Log.TraceData(TraceEventType.Verbose, LogID,
                    String.Format("PreflightCheck_ExistingDoc( docId: '{0}', fileSize: '{1}') \n\t returned false with message: '{2}'", docId, fileSize.ToString(), message)
                    );

            }

            return (result != null) && result.Success;
        }

        public DMSItem AddNewDoc(string fileToUpload, string destinationFolderID, string name)
        {
            DMSItem newdoc = null;

            try
            {
                // FileShare.ReadWrite lets the file be read while another program still has it
                // open for writing.
                using (System.IO.Stream stream = System.IO.File.Open(fileToUpload, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    string message;
                    // The preflight check runs before any upload, so a name clash or a quota limit
                    // stops the upload without transferring data.
                    bool success = PreflightCheck_NewDoc(name, destinationFolderID, stream.Length, out message);
                    if (success)
                    {
                        BoxFile uploadedDoc = null;

                        // Files larger than 20971520 bytes (20 MB) use a chunked upload session;
                        // files of exactly that size or smaller use a single request.
                        if (stream.Length > CHUNKED_UPLOAD_MINIMUM)
                        {
                            Progress<Box.V2.Utility.BoxProgress> boxProgressIndicator = null;
                            if (UpdateProgress != null)
                            {
                                boxProgressIndicator = new Progress<Box.V2.Utility.BoxProgress>();
                                boxProgressIndicator.ProgressChanged += (s, e) => UpdateProgress.Invoke(e.progress);
                                // Progress starts at 0 so the caller's indicator resets before the
                                // first chunk is reported.
                                UpdateProgress.Invoke(0);
                            }
                            // Note that this covers the 20 MB or more case.
                            var task1 = Task.Run(() => client.FilesManager.UploadUsingSessionAsync(stream, name, destinationFolderID, null, boxProgressIndicator));
                            uploadedDoc = task1.Result;
                        }
                        else
                        {
                            using (SHA1 sha = SHA1.Create())
                            {
                                // Note: The SHA1 computation is an added security step, and not required to upload a file.
                                var fileUploadRequest = new BoxFileRequest
                                {
                                    Name = name,
                                    Parent = new BoxRequestEntity() { Id = destinationFolderID }
                                };

                                // Computing the hash reads the stream to its end, so its position
                                // has moved before the stream is passed to the upload.
                                byte[] fileSHA = sha.ComputeHash(stream);
                                var task1 = Task.Run(() => client.FilesManager.UploadAsync(fileUploadRequest, stream, null, null, fileSHA) );
                                uploadedDoc = task1.Result;
                            }
                        }

                        if (uploadedDoc != null)
                        {
                            string parentId = string.Empty;
                            if (uploadedDoc.Parent != null) parentId = uploadedDoc.Parent.Id;
                            DMSUser[] ownedBy = { new DMSUser(uploadedDoc.OwnedBy.Id, uploadedDoc.OwnedBy.Name) };
                            // This stores VersionNumber in the version slot, whereas listings
                            // store the FileVersion id.
                            newdoc = new DMSItem(uploadedDoc.Id, uploadedDoc.Name, uploadedDoc.VersionNumber, parentId, DMSItem.Type.FILE, uploadedDoc.Size.HasValue ? uploadedDoc.Size : 0L,
                                uploadedDoc.ModifiedAt.Value.UtcDateTime, uploadedDoc.ModifiedBy.Name, null, ownedBy, null);
                        }
                    }
                }
            }
            catch
            {
            }

            return newdoc;
        }

        public DMSItem AddNewVersionToDoc(string fileToUpload, string destinationDocId, string destinationDocName)
        {
            DMSItem newdoc = null;

            try
            {
                using (System.IO.Stream stream = System.IO.File.Open(fileToUpload, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    string message;
                    bool success = PreflightCheck_ExistingDoc(destinationDocId, stream.Length, out message);
                    if (success)
                    {
                        BoxFile uploadedDoc = null;

                        // Files larger than 20 MB go through a chunked upload session, the same
                        // rule as for new documents.
                        if (stream.Length > CHUNKED_UPLOAD_MINIMUM)
                        {
                            Progress<Box.V2.Utility.BoxProgress> boxProgressIndicator = null;
                            if (UpdateProgress != null)
                            {
                                boxProgressIndicator = new Progress<Box.V2.Utility.BoxProgress>();
                                boxProgressIndicator.ProgressChanged += (s, e) => UpdateProgress.Invoke(e.progress);
                                UpdateProgress.Invoke(0);
                            }

                            Task<BoxFile> task1 = Task.Run(() => client.FilesManager.UploadNewVersionUsingSessionAsync(stream, destinationDocId, null, null, boxProgressIndicator));
                            uploadedDoc = task1.Result;
                        }
                        else
                        {
                            using (SHA1 sha = SHA1.Create())
                            {
                                // Note: The SHA1 computation is an added security step, and not required to upload a file.
                                byte[] fileSHA = sha.ComputeHash(stream);
                                var task1 = Task.Run(() => client.FilesManager.UploadNewVersionAsync(destinationDocName, destinationDocId, stream, null, null, null, fileSHA) );
                                uploadedDoc = task1.Result;
                            }
                        }

                        if (uploadedDoc != null)
                        {
                            string parentId = string.Empty;
                            if (uploadedDoc.Parent != null) parentId = uploadedDoc.Parent.Id;
                            DMSUser[] ownedBy = { new DMSUser(uploadedDoc.OwnedBy.Id, uploadedDoc.OwnedBy.Name) };
                            newdoc = new DMSItem(uploadedDoc.Id, uploadedDoc.Name, uploadedDoc.VersionNumber, parentId, DMSItem.Type.FILE, 
                                (uploadedDoc.Size.HasValue ? uploadedDoc.Size.Value : 0), uploadedDoc.ModifiedAt.Value.UtcDateTime, uploadedDoc.ModifiedBy.Name, null, ownedBy, null);
                        }
                    }
                }
            }
            catch
            {
            }

            return newdoc;
        }

        public List<KeyValuePair<string, string>> GetDocProperties(string docId, string docPath)
        {
            List<KeyValuePair<string, string>> propertylist = new List<KeyValuePair<string, string>>();
            // we will display the path as first item in the list
            string item_location = Properties.Resources.ResourceManager.GetString("Prop_Location");
            string item_name = Properties.Resources.ResourceManager.GetString("Prop_Name");
            string item_description = Properties.Resources.ResourceManager.GetString("Prop_Description");
            string item_owner = Properties.Resources.ResourceManager.GetString("Prop_Owner");
            string item_uploader = Properties.Resources.ResourceManager.GetString("Prop_Uploader");
            string item_enterpriseowner = Properties.Resources.ResourceManager.GetString("Prop_EnterpriseOwner");
            string item_modifiedby = Properties.Resources.ResourceManager.GetString("Prop_ModifiedBy");
            string item_size = Properties.Resources.ResourceManager.GetString("Prop_Size");
            string item_created = Properties.Resources.ResourceManager.GetString("Prop_Created");
            string item_modified = Properties.Resources.ResourceManager.GetString("Prop_Modified");
            string[] fields = { box_globals.ITEM_DOCNAME, box_globals.ITEM_DESCRIPTION, box_globals.ITEM_OWNED_BY, box_globals.ITEM_UPLOADER_DISPLAYNAME, 
                box_globals.ITEM_SIZE, box_globals.ITEM_CONTENT_CREATED_AT, box_globals.ITEM_CONTENT_MODIFIED_AT, box_globals.ITEM_MODIFIED_BY };

            try
            {
                var task = Task.Run(() => client.FilesManager.GetInformationAsync(docId, fields));
                BoxFile docItem = task.Result;
                if (docItem != null)
                {
                    // The location comes first so it shows at the top of the displayed list.
                    propertylist.Add(new KeyValuePair<string, string>(item_location, docPath));
                    propertylist.Add(new KeyValuePair<string, string>(item_name, docItem.Name));
                    propertylist.Add(new KeyValuePair<string, string>(item_description, docItem.Description));
                    propertylist.Add(new KeyValuePair<string, string>(item_owner, docItem.OwnedBy.Name));
                    // Enterprise is only present for enterprise accounts, so this row is added
                    // only when it exists.
                    if (docItem.OwnedBy.Enterprise != null)
                        propertylist.Add(new KeyValuePair<string, string>(item_enterpriseowner, docItem.OwnedBy.Enterprise.Name));
                    propertylist.Add(new KeyValuePair<string, string>(item_uploader, docItem.UploaderDisplayName));
                    propertylist.Add(new KeyValuePair<string, string>(item_modifiedby, docItem.ModifiedBy.Name));
                    // The cast of the nullable size throws when the size is missing; the catch
                    // then returns only the rows added so far.
                    propertylist.Add(new KeyValuePair<string, string>(item_size, new Size((ulong)docItem.Size).ComplexFormat));
                    // what is the best representation of creation date? There are 2 entries: content-created and created-at. We will use content-created, as created-at sometimes shows 
                    // a different date (the date the item was synced with us?)
                    propertylist.Add(new KeyValuePair<string, string>(item_created, DMSItem.GetFormattedDateTime(docItem.ContentCreatedAt.Value.UtcDateTime)));
                    // what is the best representation of modification date? There are 2 entries: content-modified and modified-at. we will use content-modified, as modified-at sometimes shows 
                    // a different date (the date the item was synced with us?)
                    propertylist.Add(new KeyValuePair<string, string>(item_modified, DMSItem.GetFormattedDateTime(docItem.ContentModifiedAt.Value.UtcDateTime)));
                }
            }
            catch
            {
            }

            return propertylist;
        }

        public DMSItem GetDocItemData(string docId)
        {
            DMSItem doc = null;

            try
            {
                // Passing null fields asks for the default field set.
                var task1 = Task.Run(() => client.FilesManager.GetInformationAsync(docId, null));
                BoxFile fileItem = task1.Result;
                if (fileItem != null)
                {
                    string versionId = "";
                    if (fileItem.FileVersion != null)
                    {
                        versionId = fileItem.FileVersion.Id;
                    }
                    string parentId = "";
                    if ((fileItem.Parent != null) && (fileItem.Parent.Id != null))
                    {
                        parentId = fileItem.Parent.Id.ToString();
                    }
                    DMSUser[] ownedBy = { new DMSUser(fileItem.OwnedBy.Id.ToString(), fileItem.OwnedBy.Name.ToString()) };
                    doc = new DMSItem(fileItem.Id, fileItem.Name, versionId, parentId, DMSItem.Type.FILE,
                        fileItem.Size.GetValueOrDefault(0), fileItem.ModifiedAt.GetValueOrDefault(DateTime.UtcNow).UtcDateTime, fileItem.ModifiedBy.Name, null, ownedBy, null);
                }
            }
            catch
            {
            }

            return doc;
        }

        public bool DeleteDoc(string docId)
        {
            bool deleted = false;
            try
            {
                var task1 = Task.Run(() => client.FilesManager.DeleteAsync(docId));
                deleted = task1.Result;
            }
            catch
            {
            }
            return deleted;
        }

        public bool DeleteDocVersion(string docId, string versionId)
        {
            bool deleted = false;
            try
            {
                var task1 = Task.Run(() => client.FilesManager.DeleteOldVersionAsync(docId, versionId));
                deleted = task1.Result;
            }
            catch
            {
            }
            return deleted;            
        }

        public bool IsDocumentLocked(string docId, out string userLockingDoc)
        {
            userLockingDoc = null;
            try
            {
                // because the lock-parameter isn't part of the default request, we have to explicitly ask for it
                string[] fields = { box_globals.ITEM_LOCK };
                var task = Task.Run(() => client.FilesManager.GetInformationAsync(docId, fields));
                BoxFile file = task.Result;
                if (file is not null)
                {
                    // there is a lock if there's a lock-object AND if it was done by someone else (someone else can still modify the document)
                    if (file.Lock is not null)
                    {
                        // if the lock was done by me, then everything else can be ignored
                        if ((file.Lock.CreatedBy.Id).CompareTo(UserId) != 0)
                        {
                            // we either have the userName of the locking user and can use him in our error message, or use question-marks to be compatible with SharePoint
                            if (file.Lock.CreatedBy is not null) userLockingDoc = file.Lock.CreatedBy.Name;
                            else userLockingDoc = "???";
                        }
                    }
                    // True means any lock exists; userLockingDoc is set only when someone else
                    // holds it.
                    return (file.Lock != null);
                }
                else
                {
                    // returning false (and not locked) would lead to too many problems, because we don't know if the doc is really locked or if we simply couldn't retrieve it
                    throw new WebException(string.Format("GetInformationAsync returned null for document {0}", docId));
                }
            }
            catch
            {
                // the Box.V2 nuget-package seems to implement exception-handling, so we wrap a WebException to make it easier to detect problems
                throw new WebException(string.Format("GetInformationAsync failed for document {0}", docId));
            }
        }

        public bool LockDocument(string docId)
        {
            try
            {
                // The lock still allows downloads and only blocks changes by other users.
                var task1 = Task.Run(() => client.FilesManager.LockAsync(new BoxFileLockRequest { Lock = new BoxFileLock { IsDownloadPrevented = false } }, docId));
                BoxFileLock result = task1.Result;
                return result != null;
            }
            catch
            {
            }
            return false;
        }

        public bool UnlockDocument(string docId)
        {
            bool result;
            try
            {
                var task1 = Task.Run(() => client.FilesManager.UnLock(docId));
                result = task1.Result;
            }
            catch
            {
                result = false;
            }
            return result;
        }

        public bool HasDocumentChanged(string docId, DateTime? modifiedAt)
        {
            bool changed = false;
            try
            {
                Connector.Log.TraceData(TraceEventType.Verbose, LogID, "HasDocumentChanged(" + docId + ", " + (modifiedAt.HasValue ? modifiedAt.Value.ToLongTimeString() : "???") + ")");
                string[] fields = { box_globals.ITEM_MODIFIED_AT };
                var task1 = Task.Run(() => client.FilesManager.GetInformationAsync(docId, fields));
                BoxFile fileItem = task1.Result;

                if ((fileItem != null) && (fileItem.ModifiedAt.HasValue))
                {
                    // The comparison is exact, so any difference at all, including offset or
                    // precision, counts as a change; a null modifiedAt always counts as changed.
                    changed = (fileItem.ModifiedAt.Value != modifiedAt);
                    if (changed)
                        Connector.Log.TraceData(TraceEventType.Verbose, LogID, "The document has been changed at " + fileItem.ModifiedAt.Value.ToString() + ".");
                    else
                        Connector.Log.TraceData(TraceEventType.Verbose, LogID, "The document has not changed.");
                }
                else
                {
                    Connector.Log.TraceEvent(TraceEventType.Error, LogID, "GetInformationAsync() returned null.");
                    // This throw is caught just below, so a missing item or timestamp is logged
                    // and reported as unchanged.
                    throw new WebException(string.Format("GetInformationAsync returned null for document {0}", docId));
                }
            }
            catch (Exception e)
            {
                // Frame 1 is the caller of this method, which names the caller in the error log.
                string caller = new StackTrace().GetFrame(1).GetMethod().ToString();
                Connector.Log.TraceEvent(TraceEventType.Error, LogID, caller + " -> exception: " + e.Message);
            }

            return changed;
        }

        /**
         * Checks, if a Document was moved or renamed by comparing the currentPath with the previous PathItemCollection.
         * If the path was changed, then the documentName is checked in addition.
         * So 'true' is returned, if the Document was renamed or moved and therefore the linkValue isn't valid anymore.
         */
        public bool WasDocumentMovedOrRenamed(string docId, PathItemCollection docPath, string docName, out PathItemCollection currentPath, out string currentName)
        {
            currentName = null;
            // currentName is filled by GetDocPath and stays null when the lookup fails.
            currentPath = GetDocPath(docId, out currentName);
            if ((currentPath != null) && (currentName != null))
            {
                // first check, if the name was changed in DMS
                bool renamed = !currentName.Equals(docName);
                if (renamed)
                    Connector.Log.TraceEvent(TraceEventType.Error, LogID, 
                        string.Format("Document with ID {0} was renamed from '{1}' to '{2}' in DMS.", docId, docName, currentName));

                // and check if the path to our Document is still the same.
                bool moved = !currentPath.Equals(docPath);
                if (moved)
                    Connector.Log.TraceEvent(TraceEventType.Error, LogID, 
                        string.Format("Document with ID {0} was moved from '{1}' to '{2}' in DMS.", docId, docPath.FullPathString, currentPath.FullPathString));

                return (moved || renamed);
            }
            else
            {
                // Any lookup failure, not only a real deletion, is logged as deleted and reported
                // as moved or renamed.
                Connector.Log.TraceEvent(TraceEventType.Error, LogID, string.Format("Document with ID {0} was deleted in DMS.", docId));
                return true;
            }
        }

        public bool CanDownloadDocument(string docId)
        {
            try
            {
                // we have to request the permissions, because they're not part of the default-fields
                string[] fields = { box_globals.ITEM_PERMISSIONS };
                var task = Task.Run(() => client.FilesManager.GetInformationAsync(docId, fields));
                BoxFile docItem = task.Result;
                if (docItem != null)
                    return docItem.Permissions.CanDownload;
            }
            catch
            { };

            return false;
        }

        public bool CanUploadToDocument(string docId)
        {
            try
            {
                // we have to request the permissions, because they're not part of the default-fields
                string[] fields = { box_globals.ITEM_PERMISSIONS };
                var task = Task.Run(() => client.FilesManager.GetInformationAsync(docId, fields));
                BoxFile docItem = task.Result;
                if (docItem != null)
                    return docItem.Permissions.CanUpload;
            }
            catch
            { };

            return false;
        }

        /**
         * CanUploadToFolder returns 'true', if the user is allowed to upload new files into the Folder with the given folderId. It additionally saves our folderName (which we need in another method).
         * If we are unable to check this or if we don't have permission, we return false.
         */
        public bool CanUploadToFolder(string folderId, out string folderName)
        {
            folderName = string.Empty;
            try
            {
                // The name is requested along with permissions so the caller gets the folder name
                // without a second call.
                string[] fields = { box_globals.ITEM_ID, box_globals.ITEM_NAME, box_globals.ITEM_PERMISSIONS };
                var task = Task.Run(() => client.FoldersManager.GetInformationAsync(folderId, fields));
                BoxFolder docFolder = task.Result;
                if (docFolder != null)
                {
                    folderName = docFolder.Name;
                    return docFolder.Permissions.CanUpload;
                }
            }
            catch
            { };

            return false;
        }

        /*
         * CanLockDocument returns true if the currently logged-in user is allowed to lock the Document with the given docId. It takes the DMSUser-array with the owners of the document.
         * If the owner-field is not empty, it checks if the currently logged-in user is contained (if so, then it gives him the authority to lock the document). If the owner-field
         * is empty OR if the user is not contained, we try to load the collaborators for this document. If there aren't any collaborators, then we additionally give the user 
         * the authority to lock the document.
         * If the user isn't one of the collaborators, then we don't give him the authority to lock the document.
         */
        public bool CanLockDocument(string docId, DMSUser[] owners)
        {
            // first check if the user is in the list of owners
            foreach (DMSUser owner in owners)
            {
                // owners must not be null; an owner match grants locking without any network call.
                if (UserId.CompareTo(owner.UserId) == 0)
                {
                    return true;
                }
            }
            // if the user isn't one of the owners, then see if there are any collaborators
            bool authorized = false;
            try
            {
                var task = Task.Run(() => client.FilesManager.GetCollaborationsCollectionAsync(docId));
                BoxCollectionMarkerBasedV2<BoxCollaboration> collaborations = task.Result;
                // An empty or missing collaboration list authorizes the user, while a failed
                // request leaves authorized false.
                if ((collaborations != null) && (collaborations.Entries != null) && (collaborations.Entries.Count > 0))
                {
                    foreach (BoxCollaboration item in collaborations.Entries)
                    {
                        // it's possible to invite people, who aren't registered in the Box.com. 'Status' tells us if the invitee accepted our invitation.
                        if (item.Status.CompareTo(box_globals.ITEM_STATUS_ACCEPTED) == 0)
                        {
                            // check all accepted collaborations, if the user is contained, then check his role
                            if (item.AccessibleBy.Id.CompareTo(UserId) == 0)
                            {
                                // from the API we know 2 different roles, that may get the authority to lock a document: owner, editor. From the web-interface we know another one: co-owner. 
                                // and then we also know a viewer-role, that allows to upload a new version of a document. 
                                if ((item.Role.CompareTo(box_globals.ITEM_ROLE_OWNER) == 0) || (item.Role.CompareTo(box_globals.ITEM_ROLE_EDITOR) == 0)
                                    || (item.Role.CompareTo(box_globals.ITEM_ROLE_COOWNER) == 0) || (item.Role.CompareTo(box_globals.ITEM_ROLE_UPLOADER) == 0))
                                {
                                    authorized = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // no collaborators => everyone is authorized
                    authorized = true;
                }
            }
            catch
            { };

            // Any exception during the collaboration check results in false.
            return authorized;
        }
    }
}
