// Stand-in for Box's .NET SDK (Box.V2) and the Box service: the users, folders and files managers; each call
// runs against the account folder (BoxAccount) as the client's signed-in user.

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Box.V2.Auth;
using Box.V2.Models;
using Box.V2.Utility;

namespace Box.V2
{
    public class BoxUsersManager
    {
        readonly AuthRepository auth;

        internal BoxUsersManager(AuthRepository auth)
        {
            this.auth = auth;
        }

        public Task<BoxUser> GetCurrentUserInformationAsync() => auth.Call(a => a.User(a.UserId));
    }

    public class BoxFoldersManager
    {
        readonly AuthRepository auth;

        internal BoxFoldersManager(AuthRepository auth)
        {
            this.auth = auth;
        }

        public Task<BoxCollection<BoxItem>> GetFolderItemsAsync(string id, int limit, int offset, IEnumerable<string> fields)
            => auth.Call(a => a.List(id, limit, offset, fields));

        public Task<BoxFolder> GetInformationAsync(string id, IEnumerable<string> fields)
            => auth.Call(a => (BoxFolder)a.Item(id, true, fields));
    }

    public class BoxFilesManager
    {
        readonly AuthRepository auth;

        internal BoxFilesManager(AuthRepository auth)
        {
            this.auth = auth;
        }

        public Task<BoxFile> GetInformationAsync(string id, IEnumerable<string> fields)
            => auth.Call(a => (BoxFile)a.Item(id, false, fields));

        /// <summary>The current content when versionId is null, else that stored version's.</summary>
        public Task<Stream> DownloadAsync(string id, string versionId) => auth.Call(a => a.Download(id, versionId));

        public Task<BoxPreflightCheck> PreflightCheck(BoxPreflightCheckRequest request) => auth.Call(a => a.Preflight(request));

        public Task<BoxPreflightCheck> PreflightCheckNewVersion(string id, BoxPreflightCheckRequest request)
            => auth.Call(a => a.PreflightVersion(id));

        /// <summary>Uploads the whole stream (from position 0); a given SHA1 must match the content.</summary>
        public Task<BoxFile> UploadAsync(BoxFileRequest fileRequest, Stream stream, IEnumerable<string> fields, TimeSpan? timeout, byte[] sha1)
            => auth.Call(a => a.Upload(fileRequest?.Parent?.Id, null, fileRequest?.Name, stream, sha1, null, fields));

        /// <summary>Keeps the current content as an old version; a differing fileName renames the file.</summary>
        public Task<BoxFile> UploadNewVersionAsync(string fileName, string fileId, Stream stream, string etag, IEnumerable<string> fields,
            TimeSpan? timeout, byte[] sha1)
            => auth.Call(a => a.Upload(null, fileId, fileName, stream, sha1, null, fields));

        public Task<BoxFile> UploadUsingSessionAsync(Stream stream, string fileName, string folderId, TimeSpan? timeout, IProgress<BoxProgress> progress)
            => auth.Call(a => a.Upload(folderId, null, fileName, stream, null, progress, null));

        public Task<BoxFile> UploadNewVersionUsingSessionAsync(Stream stream, string fileId, string fileName, TimeSpan? timeout,
            IProgress<BoxProgress> progress)
            => auth.Call(a => a.Upload(null, fileId, fileName, stream, null, progress, null));

        public Task<bool> DeleteAsync(string id) => auth.Call(a => a.Delete(id));

        public Task<bool> DeleteOldVersionAsync(string id, string versionId) => auth.Call(a => a.DeleteVersion(id, versionId));

        public Task<BoxFileLock> LockAsync(BoxFileLockRequest lockRequest, string id)
            => auth.Call(a => a.SetLock(id, lockRequest?.Lock?.IsDownloadPrevented ?? false));

        /// <summary>True when the caller's lock was removed, false when there was none.</summary>
        public Task<bool> UnLock(string id) => auth.Call(a => a.Unlock(id));

        public Task<BoxCollectionMarkerBasedV2<BoxCollaboration>> GetCollaborationsCollectionAsync(string id)
            => auth.Call(a => a.Collaborations(id));
    }
}
