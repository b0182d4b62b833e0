/*
 * Contract for one signed-in session with the document store. It covers the tokens and user
 * identity, listing a folder's items by key, and downloading a version's content as a stream. It
 * also covers uploading new documents or new versions, deleting documents or single versions, and
 * checking download, upload and lock rights. Lock state and changes since a timestamp complete it.
 * Several checks return a second answer through out parameters next to their boolean result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DmsNetCommon.GenericTypes;

namespace BoxConnector
{
    public interface IConnection
    {
        string AccessToken { get; }
        string RefreshToken { get; }
        string UserId { get; set; }
        string UserName { get; set; }
        string LogonEmail { get; set; }

        Action<int> UpdateProgress { get; set; }

        bool Authenticate(string auth_code);
        void Disconnect();
        Dictionary<string, DMSItem> GetFolderContent(string folderId);
        Stream GetDocContent(string docId, string docVersion);
        DMSItem AddNewDoc(string fileToUpload, string destinationFolderID, string name);
        DMSItem AddNewVersionToDoc(string fileToUpload, string destinationDocID, string destinationDocName);
        List<KeyValuePair<string, string>> GetDocProperties(string docId, string docPath);
        DMSItem GetDocItemData(string docId);
        bool DeleteDoc(string docId);
        bool DeleteDocVersion(string docId, string versionId);
        bool CanDownloadDocument(string docId);
        bool CanUploadToDocument(string docId);
        bool CanUploadToFolder(string folderId, out string folderName);
        bool CanLockDocument(string docId, DMSUser[] owners);
        bool IsDocumentLocked(string docId, out string userLockingDoc);
        bool LockDocument(string docId);
        bool UnlockDocument(string docId);
        bool HasDocumentChanged(string docId, DateTime? modifiedAt);
        /// <summary>
        /// The out parameters carry the current path and name beside the boolean, so a caller can
        /// learn where the document now lives in the same call.
        /// </summary>
        bool WasDocumentMovedOrRenamed(string docId, PathItemCollection docPath, string docName, out PathItemCollection currentPath, out string currentName);
    }
}
