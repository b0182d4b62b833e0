// Stand-in for Box's .NET SDK (Box.V2) and the Box service: the Box account, kept in a local folder.
//
// The account folder is named by BOX_ACCOUNT_DIR (read when a BoxClient is created; default
// <temp>/box-account, created when missing). Its folders are real folders and its files real files; the
// account folder itself is the root folder, id "0", name "All Files". Metadata lives in <account>/.box/
// (never listed), UTF-8 text, one record a line, fields separated by one tab (missing trailing fields = ""):
//   items.tsv           id  path  ownerUserId  description
//                       path relative to the account folder with '/' separators, "" for the root "0". An item
//                       found on disk without a line gets the next id and the calling user as owner; a line
//                       whose path is gone is dropped together with its versions, lock and collaborations.
//   users.tsv           id  login  name  enterpriseName
//   tokens.tsv          accessToken  refreshToken  userId          (one line a valid sign-in; logout removes it)
//   versions.tsv        fileId  versionId  versionNumber  uploaderUserId
//                       the highest number is the current version, whose content is the file itself; older
//                       contents are kept in versions/<fileId>/<versionId>. A file without lines gets version 1.
//   locks.tsv           fileId  userId  downloadPrevented(true|false)
//   collaborations.tsv  itemId  userId  role  status
//                       role: owner, co-owner, editor, viewer uploader, viewer, previewer, uploader; status:
//                       accepted, pending, ...; a collaboration on a folder also covers everything below it.
//   counter             the last number issued as an id (items, versions and users share the sequence)
// Environment: BOX_ACCOUNT_DIR, BOX_USER (login signed in, default user@example.com), BOX_USER_NAME (name of
// a new user, default the login's part before '@'), BOX_AUTH_URL (authorize URL, see BoxConfig).

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Box.V2.Auth;
using Box.V2.Exceptions;
using Box.V2.Models;
using Box.V2.Utility;

namespace Box.V2
{
    /// <summary>One call on the account: the tables loaded, the disk scanned and the caller's user known.</summary>
    internal sealed class BoxAccount
    {
        const int PartSize = 8 * 1024 * 1024;
        static readonly object Gate = new object();

        readonly string root, meta;
        readonly Table items, users, tokens, versions, locks, collaborations;
        readonly long savedCounter;
        long counter;

        BoxAccount(string root)
        {
            this.root = root;
            meta = Path.Combine(root, ".box");
            Directory.CreateDirectory(meta);
            items = new Table(Path.Combine(meta, "items.tsv"), 4);
            users = new Table(Path.Combine(meta, "users.tsv"), 4);
            tokens = new Table(Path.Combine(meta, "tokens.tsv"), 3);
            versions = new Table(Path.Combine(meta, "versions.tsv"), 4);
            locks = new Table(Path.Combine(meta, "locks.tsv"), 3);
            collaborations = new Table(Path.Combine(meta, "collaborations.tsv"), 4);
            string counterFile = Path.Combine(meta, "counter");
            long.TryParse(File.Exists(counterFile) ? File.ReadAllText(counterFile).Trim() : "", out savedCounter);
            counter = items.Rows.Select(r => r[0]).Concat(users.Rows.Select(r => r[0])).Concat(versions.Rows.Select(r => r[1]))
                .Select(id => long.TryParse(id, out long n) ? n : 0).Concat(new[] { savedCounter }).Max();
        }

        public string UserId { get; private set; }

        public static string Locate()
        {
            string dir = Environment.GetEnvironmentVariable("BOX_ACCOUNT_DIR");
            dir = Path.GetFullPath(string.IsNullOrEmpty(dir) ? Path.Combine(Path.GetTempPath(), "box-account") : dir);
            Directory.CreateDirectory(dir);
            return dir.Length > 1 ? dir.TrimEnd('/', '\\') : dir;
        }

        /// <summary>Runs body on the account, as the user of accessToken when signedIn (401 when unknown).</summary>
        public static T Run<T>(string root, string accessToken, bool signedIn, Func<BoxAccount, T> body)
        {
            lock (Gate)
            {
                var account = new BoxAccount(root);
                if (signedIn)
                {
                    account.UserId = account.tokens.Rows.FirstOrDefault(r => r[0].Length > 0 && r[0] == accessToken)?[2]
                        ?? throw Error(HttpStatusCode.Unauthorized, "The access token is unknown or was revoked.");
                    account.Scan();
                    account.Save();
                }
                T result = body(account);
                account.Save();
                return result;
            }
        }

        public OAuthSession SignIn()
        {
            string login = Env("BOX_USER", "user@example.com");
            string[] user = users.Rows.FirstOrDefault(r => string.Equals(r[1], login, StringComparison.OrdinalIgnoreCase));
            if (user == null)
                users.Rows.Add(user = new[] { NextId(), Clean(login), Clean(Env("BOX_USER_NAME", login.Split('@')[0])), "" });
            // The session reports 3600 seconds, but this stub never expires a token: its
            // tokens.tsv line stays valid until a logout removes it. Box stops accepting an access
            // token once its expiry period has passed.
            var session = new OAuthSession(NewToken(), NewToken(), 3600, "bearer");
            tokens.Rows.Add(new[] { session.AccessToken, session.RefreshToken, user[0] });
            return session;
        }

        public bool Revoke(string accessToken) => tokens.Rows.RemoveAll(r => r[0] == accessToken) > 0;

        public BoxUser User(string id)
        {
            string[] u = users.Rows.FirstOrDefault(r => r[0] == id);
            return new BoxUser
            {
                Id = id, Type = "user", Name = u?[2] ?? id, Login = u?[1] ?? "",
                Enterprise = string.IsNullOrEmpty(u?[3]) ? null : new BoxEnterprise { Name = u[3] }
            };
        }

        public BoxItem Item(string id, bool folder, IEnumerable<string> fields) => Build(Row(id, folder), fields);

        /// <summary>Folders then files, by name; a page of at most 1000 entries.</summary>
        public BoxCollection<BoxItem> List(string id, int limit, int offset, IEnumerable<string> fields)
        {
            string[] folder = Row(id, true);
            if (limit <= 0 || offset < 0) throw Error(HttpStatusCode.BadRequest, "limit must be positive and offset not negative.");
            List<string[]> children = items.Rows.Where(r => r[1].Length > 0 && ParentPath(r[1]) == folder[1])
                .OrderBy(r => File.Exists(Full(r[1]))).ThenBy(Name, StringComparer.OrdinalIgnoreCase).ThenBy(Name, StringComparer.Ordinal).ToList();
            return new BoxCollection<BoxItem>
            {
                Entries = children.Skip(offset).Take(Math.Min(limit, 1000)).Select(r => Build(r, fields)).ToList(),
                TotalCount = children.Count
            };
        }

        public BoxPreflightCheck Preflight(BoxPreflightCheckRequest request)
        {
            string[] parent = Row(request?.Parent?.Id, true);
            NewPath(parent, request.Name, null);
            if (!Rights(parent).CanUpload) throw Error(HttpStatusCode.Forbidden, $"No upload rights in folder '{Name(parent)}'.");
            return new BoxPreflightCheck { Success = true };
        }

        public BoxPreflightCheck PreflightVersion(string id)
        {
            CheckWritable(Row(id, false));
            return new BoxPreflightCheck { Success = true };
        }

        /// <summary>A new file in parentId (fileId null) or a new version of fileId, read from the stream's start.</summary>
        public BoxFile Upload(string parentId, string fileId, string name, Stream stream, byte[] sha1, IProgress<BoxProgress> progress,
            IEnumerable<string> fields)
        {
            string[] file = fileId == null ? null : Row(fileId, false);
            string[] parent = file == null ? Row(parentId, true) : ParentRow(file);
            if (file != null) CheckWritable(file);
            else if (!Rights(parent).CanUpload) throw Error(HttpStatusCode.Forbidden, $"No upload rights in folder '{Name(parent)}'.");
            string path = file != null && (string.IsNullOrEmpty(name) || name == Name(file)) ? file[1] : NewPath(parent, name, file?[0]);
            string temp = Receive(stream, sha1, progress);
            string[] current = file == null ? null : Current(file[0]);
            if (file == null)
            {
                // The uploading user always becomes the new file's owner here, even inside a
                // folder owned by someone else. In Box, content added to a collaborated folder is
                // owned by that folder's owner.
                items.Rows.Add(file = new[] { NextId(), path, UserId, "" });
            }
            else
            {
                string old = Path.Combine(meta, "versions", file[0]);
                Directory.CreateDirectory(old);
                File.Move(Full(file[1]), Path.Combine(old, current[1]));
                file[1] = path;
            }
            File.Move(temp, Full(path));
            versions.Rows.Add(new[] { file[0], NextId(), ((current == null ? 0 : Number(current)) + 1).ToString(CultureInfo.InvariantCulture), UserId });
            return (BoxFile)Build(file, fields);
        }

        public Stream Download(string id, string versionId)
        {
            string[] file = Row(id, false), fileLock = LockRow(id);
            if (!Rights(file).CanDownload || (fileLock != null && fileLock[1] != UserId && Flag(fileLock)))
                throw Error(HttpStatusCode.Forbidden, $"No download rights for file '{Name(file)}'.");
            string source = Full(file[1]);
            if (versionId != null && versionId != Current(id)[1])
            {
                source = Path.Combine(meta, "versions", id, versionId);
                if (!versions.Rows.Any(v => v[0] == id && v[1] == versionId) || !File.Exists(source))
                    throw Error(HttpStatusCode.NotFound, $"Not found: version '{versionId}' of file '{id}'.");
            }
            return new MemoryStream(File.ReadAllBytes(source));
        }

        public bool Delete(string id)
        {
            string[] file = Row(id, false);
            CheckWritable(file);
            // The file is removed from disk outright, together with its versions, lock and
            // collaborations, so nothing can be restored. Box instead moves a deleted file to the
            // trash, where it can still be restored.
            File.Delete(Full(file[1]));
            Forget(id);
            return true;
        }

        public bool DeleteVersion(string id, string versionId)
        {
            CheckWritable(Row(id, false));
            string[] version = versions.Rows.FirstOrDefault(v => v[0] == id && v[1] == versionId);
            if (version == null || version == Current(id)) throw Error(HttpStatusCode.NotFound, $"Not found: old version '{versionId}' of file '{id}'.");
            versions.Rows.Remove(version);
            // The old version's content is deleted outright. Box instead moves a removed file
            // version to the trash.
            File.Delete(Path.Combine(meta, "versions", id, versionId));
            return true;
        }

        public BoxFileLock SetLock(string id, bool downloadPrevented)
        {
            CheckWritable(Row(id, false));
            locks.Rows.RemoveAll(r => r[0] == id);
            locks.Rows.Add(new[] { id, UserId, downloadPrevented ? "true" : "false" });
            return Lock(id);
        }

        public bool Unlock(string id)
        {
            string[] file = Row(id, false), fileLock = LockRow(id);
            if (fileLock == null) return false;
            if (fileLock[1] != UserId) throw Error(HttpStatusCode.Conflict, $"The file '{Name(file)}' is locked by {User(fileLock[1]).Name}.");
            return locks.Rows.Remove(fileLock);
        }

        public BoxCollectionMarkerBasedV2<BoxCollaboration> Collaborations(string id)
        {
            Row(id, false);
            return new BoxCollectionMarkerBasedV2<BoxCollaboration>
            {
                Entries = collaborations.Rows.Where(c => c[0] == id)
                    .Select(c => new BoxCollaboration { AccessibleBy = User(c[1]), Role = c[2], Status = c[3] }).ToList()
            };
        }

        /// <summary>The item with the fields asked for (plus id and type); null fields: all but lock and permissions.</summary>
        BoxItem Build(string[] row, IEnumerable<string> fields)
        {
            var wanted = fields == null ? null : new HashSet<string>(fields);
            bool Want(string field) => wanted == null ? field != "lock" && field != "permissions" : wanted.Contains(field);
            string full = Full(row[1]);
            bool isFolder = Directory.Exists(full);
            FileSystemInfo info = isFolder ? new DirectoryInfo(full) : (FileSystemInfo)new FileInfo(full);
            BoxItem item = isFolder ? new BoxFolder() : (BoxItem)new BoxFile();
            string[] current = isFolder ? null : Current(row[0]);
            item.Id = row[0];
            item.Type = isFolder ? "folder" : "file";
            if (Want("name")) item.Name = Name(row);
            if (Want("parent") && row[1].Length > 0) item.Parent = Reference(ParentRow(row));
            // Always "active" in this stub, which has no trash. Box can also report trashed or
            // deleted items.
            if (Want("item_status")) item.ItemStatus = "active";
            string below = row[1].Length == 0 ? "" : row[1] + "/";
            if (Want("size"))
                item.Size = !isFolder ? ((FileInfo)info).Length : items.Rows
                    .Where(r => r[1].StartsWith(below, StringComparison.Ordinal) && File.Exists(Full(r[1]))).Sum(r => new FileInfo(Full(r[1])).Length);
            if (Want("modified_at")) item.ModifiedAt = Seconds(info.LastWriteTimeUtc);
            if (Want("content_created_at")) item.ContentCreatedAt = Seconds(info.CreationTimeUtc);
            if (Want("content_modified_at")) item.ContentModifiedAt = Seconds(info.LastWriteTimeUtc);
            if (Want("modified_by")) item.ModifiedBy = User(current?[3] ?? row[2]);
            if (Want("owned_by")) item.OwnedBy = User(row[2]);
            if (Want("description")) item.Description = row[3];
            if (Want("path_collection"))
            {
                var chain = new List<BoxFolder>();
                for (string[] r = ParentRow(row); r != null; r = ParentRow(r)) chain.Insert(0, Reference(r));
                item.PathCollection = new BoxCollection<BoxFolder> { Entries = chain, TotalCount = chain.Count };
            }
            if (Want("permissions")) item.Permissions = Rights(row);
            if (item is BoxFile file && current != null)
            {
                if (Want("file_version"))
                {
                    file.FileVersion = new BoxFileVersion { Id = current[1], Type = "file_version" };
                    file.VersionNumber = current[2];
                }
                if (Want("uploader_display_name")) file.UploaderDisplayName = User(current[3]).Name;
                if (Want("lock")) file.Lock = Lock(row[0]);
            }
            return item;
        }

        /// <summary>Owner, or no collaboration for the user on the item or above it: all rights; else the accepted roles'.</summary>
        BoxItemPermission Rights(string[] row)
        {
            bool related = false, download = false, upload = false;
            for (string[] r = row; r != null && row[2] != UserId; r = ParentRow(r))
                foreach (string[] c in collaborations.Rows.Where(c => c[0] == r[0] && c[1] == UserId))
                {
                    related = true;
                    if (!c[3].Equals("accepted", StringComparison.OrdinalIgnoreCase)) continue;
                    string role = c[2].ToLowerInvariant();
                    download |= role is "owner" or "co-owner" or "editor" or "viewer uploader" or "viewer";
                    upload |= role is "owner" or "co-owner" or "editor" or "viewer uploader" or "uploader";
                }
            return new BoxItemPermission { CanDownload = !related || download, CanUpload = !related || upload };
        }

        void CheckWritable(string[] file)
        {
            string[] fileLock = LockRow(file[0]);
            if (fileLock != null && fileLock[1] != UserId)
                throw Error(HttpStatusCode.Conflict, $"The file '{Name(file)}' is locked by {User(fileLock[1]).Name}.");
            if (!Rights(file).CanUpload) throw Error(HttpStatusCode.Forbidden, $"No upload rights for file '{Name(file)}'.");
        }

        /// <summary>The path of a new item name in parent; 400 for a bad name, 409 when another item holds it.</summary>
        string NewPath(string[] parent, string name, string self)
        {
            // Besides these checks, Box also refuses names longer than 255 characters and names
            // with trailing spaces; this stub accepts both.
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(new[] { '/', '\\', '\t', '\r', '\n' }) >= 0 || name == "." || name == ".."
                || (parent[1].Length == 0 && name == ".box"))
                throw Error(HttpStatusCode.BadRequest, $"Invalid item name '{name}'.");
            string path = parent[1].Length == 0 ? name : parent[1] + "/" + name;
            if (items.Rows.Any(r => r[0] != self && r[1].Length > 0 && ParentPath(r[1]) == parent[1]
                && string.Equals(Name(r), name, StringComparison.OrdinalIgnoreCase)))
                throw new BoxPreflightCheckConflictException<BoxFile>($"Item with the same name already exists: '{name}'.");
            return path;
        }

        /// <summary>Copies the stream from its start into a temporary file, reporting each 8 MiB part; checks the SHA1.</summary>
        string Receive(Stream stream, byte[] sha1, IProgress<BoxProgress> progress)
        {
            if (stream.CanSeek) stream.Position = 0;
            long total = stream.CanSeek ? stream.Length : -1, done = 0, reported = -1, mark = PartSize;
            void Report() => progress?.Report(new BoxProgress { progress = total > 0 ? (int)(done * 100 / total) : 100 });
            string temp = Path.Combine(meta, "upload-" + Guid.NewGuid().ToString("N"));
            try
            {
                byte[] hash;
                using (SHA1 sha = SHA1.Create())
                using (FileStream output = File.Create(temp))
                {
                    var buffer = new byte[65536];
                    int n;
                    while ((n = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, mark - done))) > 0)
                    {
                        output.Write(buffer, 0, n);
                        sha.TransformBlock(buffer, 0, n, null, 0);
                        if ((done += n) == mark)
                        {
                            Report();
                            reported = done;
                            mark += PartSize;
                        }
                    }
                    sha.TransformFinalBlock(buffer, 0, 0);
                    hash = sha.Hash;
                }
                if (sha1 != null && !sha1.SequenceEqual(hash))
                    throw Error(HttpStatusCode.PreconditionFailed, "The SHA1 digest does not match the uploaded content.");
                if (reported != done) Report();
                return temp;
            }
            catch
            {
                File.Delete(temp);
                throw;
            }
        }

        /// <summary>Adds the items on disk that have no line yet and drops the lines whose item is gone.</summary>
        void Scan()
        {
            var found = new HashSet<string> { "" };
            var pending = new Stack<string>(new[] { root });
            while (pending.Count > 0)
                foreach (string entry in Directory.EnumerateFileSystemEntries(pending.Pop()))
                {
                    string path = entry.Substring(root.Length + 1).Replace('\\', '/');
                    if (path == ".box") continue;
                    found.Add(path);
                    if (Directory.Exists(entry)) pending.Push(entry);
                }
            foreach (string id in items.Rows.Where(r => !found.Contains(r[1])).Select(r => r[0]).ToList()) Forget(id);
            found.ExceptWith(items.Rows.Select(r => r[1]));
            foreach (string path in found.OrderBy(p => p, StringComparer.Ordinal))
                items.Rows.Add(new[] { path.Length == 0 ? "0" : NextId(), path, UserId, "" });
            foreach (string[] file in items.Rows.Where(r => File.Exists(Full(r[1])) && Current(r[0]) == null).ToList())
                versions.Rows.Add(new[] { file[0], NextId(), "1", file[2] });
        }

        void Forget(string id)
        {
            items.Rows.RemoveAll(r => r[0] == id);
            versions.Rows.RemoveAll(r => r[0] == id);
            locks.Rows.RemoveAll(r => r[0] == id);
            collaborations.Rows.RemoveAll(r => r[0] == id);
            string old = Path.Combine(meta, "versions", id);
            if (Directory.Exists(old)) Directory.Delete(old, true);
        }

        void Save()
        {
            foreach (Table table in new[] { items, users, tokens, versions, locks, collaborations }) table.Save();
            if (counter != savedCounter) File.WriteAllText(Path.Combine(meta, "counter"), counter.ToString(CultureInfo.InvariantCulture) + "\n");
        }

        /// <summary>The line of a file or folder; 404 when missing or of the other kind.</summary>
        string[] Row(string id, bool folder)
        {
            string[] row = items.Rows.FirstOrDefault(r => r[0] == id);
            if (row == null || (folder ? !Directory.Exists(Full(row[1])) : !File.Exists(Full(row[1]))))
                throw Error(HttpStatusCode.NotFound, $"Not found: {(folder ? "folder" : "file")} '{id}'.");
            return row;
        }

        string[] ParentRow(string[] row) => row[1].Length == 0 ? null : items.Rows.FirstOrDefault(r => r[1] == ParentPath(row[1]));

        string[] Current(string fileId) => versions.Rows.Where(v => v[0] == fileId).OrderBy(Number).LastOrDefault();

        string[] LockRow(string fileId) => locks.Rows.FirstOrDefault(r => r[0] == fileId);

        BoxFileLock Lock(string fileId)
        {
            string[] fileLock = LockRow(fileId);
            return fileLock == null ? null : new BoxFileLock { CreatedBy = User(fileLock[1]), IsDownloadPrevented = Flag(fileLock) };
        }

        BoxFolder Reference(string[] row) => new BoxFolder { Id = row[0], Type = "folder", Name = Name(row) };

        string Full(string path) => path.Length == 0 ? root : Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar));

        string NextId() => (++counter).ToString(CultureInfo.InvariantCulture);

        static string Name(string[] row) => row[1].Length == 0 ? "All Files" : row[1].Substring(row[1].LastIndexOf('/') + 1);

        static string ParentPath(string path) => path.LastIndexOf('/') < 0 ? "" : path.Substring(0, path.LastIndexOf('/'));

        static int Number(string[] version) => int.TryParse(version[2], out int n) ? n : 0;

        static bool Flag(string[] fileLock) => fileLock[2].Equals("true", StringComparison.OrdinalIgnoreCase);

        static DateTimeOffset Seconds(DateTime utc) => new DateTimeOffset(utc.Ticks - utc.Ticks % TimeSpan.TicksPerSecond, TimeSpan.Zero);

        static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is string v && v.Length > 0 ? v : fallback;

        static string Clean(string value) => value.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

        static string NewToken()
        {
            var bytes = new byte[20];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }

        static BoxAPIException Error(HttpStatusCode status, string message) => new BoxAPIException(status, message);

        /// <summary>A tab-separated file, its rows padded to a width; written back only when changed.</summary>
        sealed class Table
        {
            readonly string path;
            string text;

            public Table(string path, int width)
            {
                this.path = path;
                text = File.Exists(path) ? File.ReadAllText(path) : "";
                Rows = text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0)
                    .Select(l => l.Split('\t').Concat(Enumerable.Repeat("", width)).Take(Math.Max(width, l.Split('\t').Length)).ToArray()).ToList();
            }

            public List<string[]> Rows { get; }

            public void Save()
            {
                string now = string.Concat(Rows.Select(r => string.Join("\t", r) + "\n"));
                if (now != text) File.WriteAllText(path, text = now);
            }
        }
    }
}
