// Stands in for Google Drive's v3 REST service (and, in SignIn.cs, Google's sign-in endpoints), served on
// http://127.0.0.1:<port>/ by System.Net.HttpListener. Use: new DriveServer(folder, port).Start(); BaseUrl is what
// GOOGLE_DRIVE_URL should say for the client library stand-in. Port 0 picks a free port.
//
// The drive folder (GOOGLE_DRIVE_DIR for the example) is "My Drive" of the signed-in account: its folders are
// folders and its files are files. The hidden sub-folder .drive/ holds the rest, as tab-separated tables (a row a
// line; '#' lines skipped; \t \n \\ escape a tab, line break or backslash inside a value). Paths are relative to
// the drive folder with '/'. Every table may be missing; every request reads them again.
//   ids           id, path          ids of folders and files; the row with the empty path is My Drive (also
//                                   called "root"). Items without a row get a new id (appended) when first seen.
//                                   A test may write its own ids first, e.g. "f1<TAB>Reports/q1.pdf".
//   shared/       folder            items shared with the user, owned by others: each entry directly in it is in
//                                   "Shared with me" (sharedWithMe, no parents); below them as usual.
//   permissions   id, email, role   role owner, writer, commenter or reader on the item and all below it (the
//                                   nearest item's row wins; for one item and user, the last row). Without rows
//                                   My Drive items are the user's and shared/ items are owner@example.com's, and
//                                   the user is a writer in My Drive and a reader of shared/ items.
//   restricted    id                copyRequiresWriterPermission: commenters and readers can't download or copy.
//   locked        id, reason        a read-only content restriction: nobody can modify the content.
//   trashed       id                in the trash (and so is everything below it).
//   starred       id                starred.
//   shortcuts     id, name, parentId, targetId     shortcuts (they are not on disk).
//   names         id, name          the Drive name when it differs from the name on disk (same name twice in a
//                                   folder, or characters a file name can't hold).
//   descriptions  id, text          descriptions.
//   mimetypes     id, mimeType      a MIME type other than the one the file name gives (e.g. Google Docs types,
//                                   which can't be downloaded).
//   modifiers     id, email         lastModifyingUser, when not the owner.
//   users         email, name       display names; sign-in adds the signed-in user.
//   tokens        token, email, issued (UTC, ISO 8601), kind (access|refresh), scope    issued tokens; an access
//                                   token is good for 3599 s after it was issued.
//   codes         code, email, clientId, redirectUri, codeChallenge, method, scope, issued    sign-in codes not yet
//                                   exchanged (good for 10 minutes, once).
//   uploads/      resumable upload content received so far.
//
// Endpoints (Drive errors are Google's JSON {"error":{"code","message","errors":[{"domain","reason","message"}]}}):
//   GET    drive/v3/files                 q, fields, pageSize (1..1000, default 100), pageToken -> FileList with
//                                        nextPageToken while more remain. Trashed items are listed unless q
//                                        excludes them (trashed = false), as Drive does; My Drive itself is not.
//   GET    drive/v3/files/{id}            fields; alt=media returns the content (Range: bytes=a-b gives 206).
//   PATCH  drive/v3/files/{id}            body name, description, trashed, starred; addParents/removeParents
//                                        move; parents in the body is refused (403 fieldNotWritable) as by Drive.
//   POST   drive/v3/files/{id}/copy       body name (default "Copy of <name>"), parents (default the same).
//   DELETE drive/v3/files/{id}            deletes for good (owner only) -> 204.
//   POST   upload/drive/v3/files?uploadType=resumable          starts a new file's upload (body: name, parents,
//                                        mimeType, description) -> 200, Location: the session URL.
//   PATCH  upload/drive/v3/files/{id}?uploadType=resumable     starts new content for a file (needs
//                                        canModifyContent).
//   PUT    <session URL>                  Content-Range: bytes a-b/total chunks -> 308 with Range: bytes=0-n
//                                        until all is there, then 200 with the file (as "fields" says).
//   "fields": top-level names, a/b paths and files(...) sub-lists; default kind,id,name,mimeType
//   (list: kind,incompleteSearch,nextPageToken,files(kind,id,name,mimeType)); an unknown field is a 400.
//   403 for content updates without canModifyContent, downloads without canDownload, folders, shortcuts and
//   Google Docs types (fileNotDownloadable); 404 for unknown ids; 401 without a good bearer token; 403 when the
//   token's scopes don't allow the call (drive or drive.file: all; drive.readonly: reading;
//   drive.metadata(.readonly): metadata only).
// q: terms '<id>' in parents ('root' too), '<email>' in owners|writers|readers, name = | != | contains '<text>'
//   (contains matches at the start of the name or of a word in it, case ignored), mimeType = | != | contains,
//   trashed = | != true|false, starred = true|false, sharedWithMe (alone or = true|false), modifiedTime and
//   createdTime = != < <= > >= '<RFC 3339>', joined by and, or, not and parentheses. Others are a 400.

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Google.Apis.Drive.v3.Stub
{
    /// <summary>The Drive v3 REST stand-in and Google's sign-in endpoints over a drive folder.</summary>
    public sealed partial class DriveServer : IDisposable
    {
        private const string FileDefaultFields = "kind,id,name,mimeType";
        private const string ListDefaultFields = "kind,incompleteSearch,nextPageToken,files(kind,id,name,mimeType)";
        private readonly DriveStore store;
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, UploadSession> uploads = new Dictionary<string, UploadSession>();
        private Thread thread;

        public DriveServer(string driveFolder, int port)
        {
            store = new DriveStore(driveFolder);
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            BaseUrl = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(BaseUrl);
        }

        /// <summary>http://127.0.0.1:port/ : the value for GOOGLE_DRIVE_URL.</summary>
        public string BaseUrl { get; }

        public void Start()
        {
            listener.Start();
            thread = new Thread(Loop) { IsBackground = true, Name = "DriveServer" };
            thread.Start();
        }

        public void Dispose()
        {
            try
            {
                listener.Close();
            }
            catch (Exception)
            {
                // Already closed.
            }
        }

        private void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var x = new Exchange(context);
            try
            {
                Route(x);
            }
            catch (BadValueException e)
            {
                x.Error(400, "invalid", e.Message);
            }
            catch (Exception e)
            {
                try
                {
                    x.Error(500, "internalError", e.GetType().Name + ": " + e.Message);
                }
                catch (Exception)
                {
                    // The client went away.
                }
            }
            finally
            {
                try
                {
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // The client went away.
                }
            }
        }

        private void Route(Exchange x)
        {
            string path = x.Path;
            if (path == "/o/oauth2/v2/auth" || path == "/o/oauth2/auth")
            {
                Authorize(x);
            }
            else if (path == "/token" || path == "/oauth2/v4/token")
            {
                Token(x);
            }
            else if (path == "/oauth2/v3/userinfo")
            {
                UserInfo(x);
            }
            else if (path == "/drive/v3/files" || path.StartsWith("/drive/v3/files/"))
            {
                Files(x, path.Substring("/drive/v3/files".Length).Trim('/'));
            }
            else if (path == "/upload/drive/v3/files" || path.StartsWith("/upload/drive/v3/files/"))
            {
                Upload(x, path.Substring("/upload/drive/v3/files".Length).Trim('/'));
            }
            else
            {
                x.Error(404, "notFound", "Not Found: " + path);
            }
        }

        // ----- drive/v3/files -----

        private void Files(Exchange x, string rest)
        {
            string[] parts = rest.Length == 0 ? new string[0] : rest.Split('/').Select(Uri.UnescapeDataString).ToArray();
            string user = Authenticate(x, out string scope);
            if (user == null)
            {
                return;
            }
            bool media = parts.Length == 1 && x.Method == "GET" && x.Query["alt"] == "media";
            bool write = x.Method != "GET";
            if (!Allowed(x, scope, write, media))
            {
                return;
            }
            Stream content = null;
            Item item = null;
            lock (store.Lock)
            {
                Snapshot s = store.Load(user);
                if (parts.Length == 0 && x.Method == "GET")
                {
                    List(x, s);
                    return;
                }
                item = parts.Length > 0 ? s.Find(parts[0]) : null;
                if (parts.Length == 0 || parts.Length > 2 || parts.Length == 2 && parts[1] != "copy")
                {
                    x.Error(404, "notFound", "Not Found");
                    return;
                }
                if (item == null)
                {
                    x.Error(404, "notFound", "File not found: " + parts[0] + ".", "fileId", "parameter");
                    return;
                }
                if (parts.Length == 2 && x.Method == "POST")
                {
                    Copy(x, s, item);
                }
                else if (parts.Length == 2)
                {
                    x.Error(405, "methodNotAllowed", "Method not allowed");
                }
                else if (media)
                {
                    content = OpenContent(x, s, item);
                    if (content != null)
                    {
                        x.Response.ContentType = s.MimeType(item);
                    }
                }
                else if (x.Method == "GET")
                {
                    x.Json(200, Fields(x, "file", FileDefaultFields).Apply(s.Json(item)));
                }
                else if (x.Method == "PATCH")
                {
                    UpdateMetadata(x, s, item);
                }
                else if (x.Method == "DELETE")
                {
                    Delete(x, s, item);
                }
                else
                {
                    x.Error(405, "methodNotAllowed", "Method not allowed");
                }
            }
            if (content != null)
            {
                using (content)
                {
                    SendContent(x, content);
                }
            }
        }

        private static FieldMask Fields(Exchange x, string type, string defaults)
        {
            string fields = x.Query["fields"];
            return FieldMask.Parse(string.IsNullOrWhiteSpace(fields) ? defaults : fields, type);
        }

        private void List(Exchange x, Snapshot s)
        {
            int pageSize = 100;
            string sizeText = x.Query["pageSize"];
            if (sizeText != null && (!int.TryParse(sizeText, out pageSize) || pageSize < 1 || pageSize > 1000))
            {
                x.Error(400, "invalidParameter", "Invalid value '" + sizeText + "'. Values must be within the range: [1, 1000]", "pageSize", "parameter");
                return;
            }
            int offset = 0;
            string token = x.Query["pageToken"];
            if (!string.IsNullOrEmpty(token) && (!token.StartsWith("~") || !int.TryParse(token.Substring(1), out offset) || offset < 0))
            {
                x.Error(400, "invalid", "Invalid Value", "pageToken", "parameter");
                return;
            }
            FieldMask mask = Fields(x, "fileList", ListDefaultFields);
            Func<Item, bool> test;
            try
            {
                test = DriveQuery.Parse(x.Query["q"], s);
            }
            catch (BadValueException e)
            {
                x.Error(400, "invalid", "Invalid Value: " + e.Message, "q", "parameter");
                return;
            }
            List<Item> found = s.Items.Where(test).ToList();
            var page = new JObject
            {
                ["kind"] = "drive#fileList",
                ["incompleteSearch"] = false,
                ["files"] = new JArray(found.Skip(offset).Take(pageSize).Select(s.Json))
            };
            if (offset + pageSize < found.Count)
            {
                page["nextPageToken"] = "~" + (offset + pageSize);
            }
            x.Json(200, mask.Apply(page));
        }

        private Stream OpenContent(Exchange x, Snapshot s, Item item)
        {
            if (!s.HasContent(item))
            {
                x.Error(403, "fileNotDownloadable", "Only files with binary content can be downloaded. Use Export with Docs Editors files.", "alt", "parameter");
                return null;
            }
            if (!s.Capabilities(item)["canDownload"])
            {
                x.Error(403, "cannotDownloadFile", "The user does not have permission to download this file.");
                return null;
            }
            return new FileStream(s.DiskPath(item), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        /// <summary>The content, or the part a "Range: bytes=a-b" header asks for (206).</summary>
        private static void SendContent(Exchange x, Stream content)
        {
            long length = content.Length, from = 0, to = length - 1;
            string range = x.Request.Headers["Range"];
            if (range != null && range.StartsWith("bytes=") && range.IndexOf(',') < 0)
            {
                string[] ends = range.Substring(6).Split('-');
                bool ok = ends.Length == 2;
                if (ok && ends[0] == "")
                {
                    ok = long.TryParse(ends[1], out long last) && last > 0;
                    from = Math.Max(0, length - last);
                }
                else if (ok)
                {
                    ok = long.TryParse(ends[0], out from) && (ends[1] == "" || long.TryParse(ends[1], out to)) && from <= to;
                    to = Math.Min(to, length - 1);
                }
                if (!ok || from >= length)
                {
                    x.Response.Headers["Content-Range"] = "bytes */" + length;
                    x.Send(416, "text/plain", Encoding.UTF8.GetBytes("Requested range not satisfiable"));
                    return;
                }
                x.Response.StatusCode = 206;
                x.Response.Headers["Content-Range"] = "bytes " + from + "-" + to + "/" + length;
            }
            else
            {
                x.Response.StatusCode = 200;
            }
            x.Response.ContentLength64 = to - from + 1;
            content.Position = from;
            var buffer = new byte[81920];
            for (long left = to - from + 1; left > 0;)
            {
                int n = content.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                if (n <= 0)
                {
                    break;
                }
                x.Response.OutputStream.Write(buffer, 0, n);
                left -= n;
            }
        }

        private void UpdateMetadata(Exchange x, Snapshot s, Item item)
        {
            JObject body = x.JsonBody();
            FieldMask mask = Fields(x, "file", FileDefaultFields);
            if (body.Property("parents") != null)
            {
                x.Error(403, "fieldNotWritable", "The resource body includes fields which are not directly writable.");
                return;
            }
            Dictionary<string, bool> can = s.Capabilities(item);
            string name = (string)body["name"];
            string description = body.Property("description") == null ? null : (string)body["description"] ?? "";
            bool? trashed = (bool?)body["trashed"];
            bool? starred = (bool?)body["starred"];
            string addParents = x.Query["addParents"], removeParents = x.Query["removeParents"];
            Item newParent = null;
            if (!string.IsNullOrEmpty(addParents))
            {
                newParent = s.Find(addParents);
                if (newParent == null || !newParent.IsFolder)
                {
                    x.Error(404, "notFound", "File not found: " + addParents + ".", "addParents", "parameter");
                    return;
                }
                if (!can["canMoveItemWithinDrive"] || !s.Capabilities(newParent)["canAddChildren"] || newParent.IsWithin(item))
                {
                    x.Error(403, "insufficientFilePermissions", "The user does not have sufficient permissions for this file.");
                    return;
                }
            }
            else if (!string.IsNullOrEmpty(removeParents))
            {
                x.Error(403, "cannotRemoveParent", "A file must keep a parent: add the new one with addParents.");
                return;
            }
            s.Descriptions.TryGetValue(item.Id, out string oldDescription);
            if (name != null && name != item.Name && !can["canRename"] || description != null && description != (oldDescription ?? "") && !can["canEdit"]
                || trashed != null && trashed != s.Trashed.Contains(item.Id) && !can[trashed.Value ? "canTrash" : "canUntrash"])
            {
                x.Error(403, "insufficientFilePermissions", "The user does not have sufficient permissions for this file.");
                return;
            }
            if (name == "")
            {
                x.Error(400, "badRequest", "The name can't be empty.");
                return;
            }
            if (newParent != null && newParent != item.Parent)
            {
                Place(s, item, newParent, item.Name);
            }
            if (name != null && name != item.Name)
            {
                Place(s, item, item.Parent, name);
            }
            if (description != null)
            {
                store.Descriptions.Put(item.Id, description == "" ? null : new[] { description });
            }
            if (trashed != null)
            {
                store.Trashed.Put(item.Id, trashed.Value ? new string[0] : null);
            }
            if (starred != null)
            {
                store.Starred.Put(item.Id, starred.Value ? new string[0] : null);
            }
            Reply(x, item.Id, s.User, mask);
        }

        /// <summary>Moves and/or renames an item: on disk to a free name in the parent's folder (the Drive name
        /// kept in the names table when it differs), or in the shortcuts table.</summary>
        private void Place(Snapshot s, Item item, Item parent, string name)
        {
            if (item.IsShortcut)
            {
                store.Shortcuts.Write(store.Shortcuts.Read().Select(r => r[0] == item.Id ? new[] { r[0], name, parent?.Id ?? "", r[3] } : r).ToList());
                store.Names.Put(item.Id, null);
                return;
            }
            string oldPath = item.Path;
            string newPath = FreePath(parent, name, item.Path);
            if (newPath != oldPath)
            {
                string from = store.DiskPath(oldPath), to = store.DiskPath(newPath);
                if (item.IsFolder)
                {
                    Directory.Move(from, to);
                }
                else
                {
                    File.Move(from, to);
                }
                store.Ids.Write(store.Ids.Read().Select(r => r.Length < 2 ? r
                    : r[1] == oldPath ? new[] { r[0], newPath }
                    : r[1].StartsWith(oldPath + "/") ? new[] { r[0], newPath + r[1].Substring(oldPath.Length) } : r).ToList());
            }
            store.Names.Put(item.Id, newPath.Substring(newPath.LastIndexOf('/') + 1) == name ? null : new[] { name });
            item.Path = newPath;
            item.Name = name;
            item.Parent = parent;
        }

        /// <summary>A path in the parent's folder (no parent: .drive/shared/) for the name that no other entry
        /// uses: the name itself when it can be a file name, else a cleaned one, with " (2)", " (3)", ... before the
        /// extension when taken.</summary>
        private string FreePath(Item parent, string name, string self)
        {
            string prefix = parent == null ? ".drive/shared/" : parent.IsRoot ? "" : parent.Path + "/";
            string clean = new string(name.Select(c => c == '/' || c == '\\' || c == '\0' || char.IsControl(c) ? '_' : c).ToArray()).Trim();
            if (clean == "" || clean == "." || clean == ".." || prefix == "" && clean == ".drive")
            {
                clean = "_" + clean;
            }
            string stem = Path.GetFileNameWithoutExtension(clean), ext = Path.GetExtension(clean);
            for (int n = 1; ; n++)
            {
                string candidate = prefix + (n == 1 ? clean : stem + " (" + n + ")" + ext);
                string disk = store.DiskPath(candidate);
                if (candidate == self || !File.Exists(disk) && !Directory.Exists(disk))
                {
                    return candidate;
                }
            }
        }

        private void Copy(Exchange x, Snapshot s, Item item)
        {
            JObject body = x.JsonBody();
            FieldMask mask = Fields(x, "file", FileDefaultFields);
            if (item.IsFolder || !s.Capabilities(item)["canCopy"])
            {
                x.Error(403, "cannotCopyFile", "This file cannot be copied by the user.");
                return;
            }
            var parentIds = body["parents"] as JArray;
            if (parentIds != null && parentIds.Count > 1)
            {
                x.Error(403, "cannotAddParent", "Increasing the number of parents is not allowed.");
                return;
            }
            string parentId = parentIds != null && parentIds.Count == 1 ? (string)parentIds[0] : item.Parent?.Id ?? "root";
            Item parent = s.Find(parentId);
            if (parent == null || !parent.IsFolder)
            {
                x.Error(404, "notFound", "File not found: " + parentId + ".", "parents", "body");
                return;
            }
            if (!s.Capabilities(parent)["canAddChildren"])
            {
                x.Error(403, "insufficientFilePermissions", "The user does not have sufficient permissions for this file.");
                return;
            }
            string name = (string)body["name"];
            if (string.IsNullOrEmpty(name))
            {
                name = "Copy of " + item.Name;
            }
            string id;
            if (item.IsShortcut)
            {
                id = DriveStore.NewId("1", 33);
                store.Shortcuts.Append(id, name, parent.Id, item.TargetId);
                if (!Snapshot.Same(s.Owner(parent), s.User))
                {
                    store.Permissions.Append(id, s.User, "owner");
                }
            }
            else
            {
                string path = FreePath(parent, name, null);
                File.Copy(s.DiskPath(item), store.DiskPath(path));
                File.SetLastWriteTimeUtc(store.DiskPath(path), DateTime.UtcNow);
                id = AddFile(s, parent, path, name);
                if (s.MimeTypes.TryGetValue(item.Id, out string mime))
                {
                    store.MimeTypes.Append(id, mime);
                }
            }
            if (s.Descriptions.TryGetValue(item.Id, out string description))
            {
                store.Descriptions.Append(id, description);
            }
            Reply(x, id, s.User, mask);
        }

        /// <summary>Records a new file written at the path: its id, its Drive name when the path differs, and the
        /// user as its owner when the folder is someone else's.</summary>
        private string AddFile(Snapshot s, Item parent, string path, string name)
        {
            string id = DriveStore.NewId("1", 33);
            store.Ids.Append(id, path);
            if (path.Substring(path.LastIndexOf('/') + 1) != name)
            {
                store.Names.Append(id, name);
            }
            if (!Snapshot.Same(s.Owner(parent), s.User))
            {
                store.Permissions.Append(id, s.User, "owner");
            }
            return id;
        }

        private void Delete(Exchange x, Snapshot s, Item item)
        {
            if (!s.Capabilities(item)["canDelete"])
            {
                x.Error(403, "insufficientFilePermissions", "The user does not have sufficient permissions for this file.");
                return;
            }
            var gone = new HashSet<string>(s.Items.Where(i => i.IsWithin(item)).Select(i => i.Id));
            if (!item.IsShortcut)
            {
                string disk = s.DiskPath(item);
                if (item.IsFolder)
                {
                    Directory.Delete(disk, true);
                }
                else
                {
                    File.Delete(disk);
                }
                store.Ids.RemoveWhere(r => r.Length > 1 && (r[1] == item.Path || r[1].StartsWith(item.Path + "/")));
            }
            foreach (Table table in new[] { store.Shortcuts, store.Permissions, store.Trashed, store.Starred, store.Restricted,
                                             store.Locked, store.Descriptions, store.Names, store.MimeTypes, store.Modifiers })
            {
                table.RemoveWhere(r => gone.Contains(r[0]));
            }
            x.Send(204, null, new byte[0]);
        }

        /// <summary>Answers with the item as it is now, cut down to the fields.</summary>
        private void Reply(Exchange x, string id, string user, FieldMask mask)
        {
            Snapshot s = store.Load(user);
            x.Json(200, mask.Apply(s.Json(s.Find(id))));
        }

        // ----- upload/drive/v3/files -----

        private sealed class UploadSession
        {
            public string Id, User, FileId, Name, ParentId, MimeType, Description, Fields, TempFile;
            public long Total = -1, Received;
        }

        private void Upload(Exchange x, string rest)
        {
            string uploadId = x.Query["upload_id"];
            if (uploadId != null)
            {
                Chunk(x, uploadId);
                return;
            }
            string user = Authenticate(x, out string scope);
            if (user == null || !Allowed(x, scope, true, false))
            {
                return;
            }
            if (x.Query["uploadType"] != "resumable")
            {
                x.Error(400, "badRequest", "This stand-in takes uploadType=resumable only.", "uploadType", "parameter");
                return;
            }
            JObject body = x.JsonBody();
            var session = new UploadSession
            {
                Id = DriveStore.NewId("AD", 40),
                User = user,
                Fields = x.Query["fields"],
                Name = (string)body["name"],
                Description = (string)body["description"],
                MimeType = (string)body["mimeType"] ?? x.Request.Headers["X-Upload-Content-Type"]
            };
            if (long.TryParse(x.Request.Headers["X-Upload-Content-Length"], out long total))
            {
                session.Total = total;
            }
            FieldMask.Parse(string.IsNullOrWhiteSpace(session.Fields) ? FileDefaultFields : session.Fields, "file");
            lock (store.Lock)
            {
                Snapshot s = store.Load(user);
                if (rest == "" && x.Method == "POST")
                {
                    var parentIds = body["parents"] as JArray;
                    if (parentIds != null && parentIds.Count > 1)
                    {
                        x.Error(403, "cannotAddParent", "Increasing the number of parents is not allowed.");
                        return;
                    }
                    session.ParentId = parentIds != null && parentIds.Count == 1 ? (string)parentIds[0] : "root";
                    Item parent = s.Find(session.ParentId);
                    if (parent == null || !parent.IsFolder)
                    {
                        x.Error(404, "notFound", "File not found: " + session.ParentId + ".", "parents", "body");
                        return;
                    }
                    if (!s.Capabilities(parent)["canAddChildren"])
                    {
                        x.Error(403, "insufficientFilePermissions", "The user does not have sufficient permissions for this file.");
                        return;
                    }
                    if (string.IsNullOrEmpty(session.Name))
                    {
                        session.Name = "Untitled";
                    }
                }
                else if (rest != "" && !rest.Contains("/") && x.Method == "PATCH")
                {
                    Item item = s.Find(Uri.UnescapeDataString(rest));
                    if (item == null)
                    {
                        x.Error(404, "notFound", "File not found: " + rest + ".", "fileId", "parameter");
                        return;
                    }
                    if (body.Property("parents") != null)
                    {
                        x.Error(403, "fieldNotWritable", "The resource body includes fields which are not directly writable.");
                        return;
                    }
                    Dictionary<string, bool> can = s.Capabilities(item);
                    if (item.IsFolder || item.IsShortcut || !can["canModifyContent"] || session.Name != null && session.Name != item.Name && !can["canRename"])
                    {
                        x.Error(403, "insufficientFilePermissions", "The user does not have sufficient permissions for this file.");
                        return;
                    }
                    session.FileId = item.Id;
                }
                else
                {
                    x.Error(405, "methodNotAllowed", "Method not allowed");
                    return;
                }
                Directory.CreateDirectory(store.UploadsFolder);
                session.TempFile = Path.Combine(store.UploadsFolder, session.Id);
                File.WriteAllBytes(session.TempFile, new byte[0]);
                uploads[session.Id] = session;
            }
            x.Response.Headers["Location"] = BaseUrl + "upload/drive/v3/files" + (rest == "" ? "" : "/" + rest) + "?uploadType=resumable&upload_id=" + session.Id;
            x.Response.Headers["X-GUploader-UploadID"] = session.Id;
            x.Send(200, "text/plain", new byte[0]);
        }

        /// <summary>A PUT to a session URL: "Content-Range: bytes a-b/total" with the bytes, or "bytes */total" to
        /// ask what arrived. 308 (Range: bytes=0-n) until everything is there, then 200 and the file.</summary>
        private void Chunk(Exchange x, string uploadId)
        {
            byte[] data = x.BodyBytes();
            UploadSession session;
            lock (store.Lock)
            {
                if (x.Method != "PUT" || !uploads.TryGetValue(uploadId, out session))
                {
                    x.Error(404, "notFound", "No upload session " + uploadId);
                    return;
                }
                string range = x.Request.Headers["Content-Range"] ?? "bytes */" + data.Length;
                var m = System.Text.RegularExpressions.Regex.Match(range, @"^bytes (?:(\d+)-(\d+)|\*)/(\d+|\*)$");
                if (!m.Success)
                {
                    x.Error(400, "badContentRange", "Bad Content-Range: " + range);
                    return;
                }
                if (m.Groups[3].Value != "*")
                {
                    session.Total = long.Parse(m.Groups[3].Value);
                }
                if (m.Groups[1].Success && long.Parse(m.Groups[1].Value) == session.Received)
                {
                    using (var f = new FileStream(session.TempFile, FileMode.Append, FileAccess.Write))
                    {
                        f.Write(data, 0, data.Length);
                    }
                    session.Received += data.Length;
                }
                if (session.Total < 0 || session.Received < session.Total)
                {
                    if (session.Received > 0)
                    {
                        x.Response.Headers["Range"] = "bytes=0-" + (session.Received - 1);
                    }
                    x.Response.StatusDescription = "Resume Incomplete";
                    x.Send(308, "text/plain", new byte[0]);
                    return;
                }
                uploads.Remove(uploadId);
                Finish(x, session);
            }
        }

        private void Finish(Exchange x, UploadSession session)
        {
            Snapshot s = store.Load(session.User);
            string id = session.FileId;
            if (id == null)
            {
                Item parent = s.Find(session.ParentId);
                if (parent == null || !parent.IsFolder)
                {
                    File.Delete(session.TempFile);
                    x.Error(404, "notFound", "File not found: " + session.ParentId + ".", "parents", "body");
                    return;
                }
                string path = FreePath(parent, session.Name, null);
                File.Move(session.TempFile, store.DiskPath(path));
                id = AddFile(s, parent, path, session.Name);
                if (!string.IsNullOrEmpty(session.MimeType) && session.MimeType != System.Web.MimeMapping.GetMimeMapping(session.Name))
                {
                    store.MimeTypes.Append(id, session.MimeType);
                }
            }
            else
            {
                Item item = s.Find(id);
                if (item == null)
                {
                    File.Delete(session.TempFile);
                    x.Error(404, "notFound", "File not found: " + id + ".", "fileId", "parameter");
                    return;
                }
                File.Copy(session.TempFile, s.DiskPath(item), true);
                File.Delete(session.TempFile);
                if (session.Name != null && session.Name != item.Name)
                {
                    Place(s, item, item.Parent, session.Name);
                }
                store.Modifiers.Put(id, Snapshot.Same(s.Owner(item), s.User) ? null : new[] { s.User });
            }
            if (session.Description != null)
            {
                store.Descriptions.Put(id, session.Description == "" ? null : new[] { session.Description });
            }
            Reply(x, id, s.User, FieldMask.Parse(string.IsNullOrWhiteSpace(session.Fields) ? FileDefaultFields : session.Fields, "file"));
        }
    }

    /// <summary>One request and its response, with the helpers the endpoints share.</summary>
    internal sealed class Exchange
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private byte[] body;

        public Exchange(HttpListenerContext context)
        {
            Request = context.Request;
            Response = context.Response;
            string raw = Request.RawUrl ?? "/";
            int q = raw.IndexOf('?');
            if (raw.StartsWith("http://") || raw.StartsWith("https://"))
            {
                raw = new Uri(raw).PathAndQuery;
                q = raw.IndexOf('?');
            }
            Path = q < 0 ? raw : raw.Substring(0, q);
            Query = HttpUtility.ParseQueryString(q < 0 ? "" : raw.Substring(q + 1));
        }

        public HttpListenerRequest Request { get; }

        public HttpListenerResponse Response { get; }

        public string Method => Request.HttpMethod;

        public string Path { get; }

        public NameValueCollection Query { get; }

        /// <summary>The request body, unzipped when it came gzip-encoded (as the client library sends JSON).</summary>
        public byte[] BodyBytes()
        {
            if (body == null)
            {
                using (var memory = new MemoryStream())
                {
                    if (Request.HasEntityBody)
                    {
                        bool gzip = string.Equals(Request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase);
                        using (Stream input = gzip ? new GZipStream(Request.InputStream, CompressionMode.Decompress) : Request.InputStream)
                        {
                            input.CopyTo(memory);
                        }
                    }
                    body = memory.ToArray();
                }
            }
            return body;
        }

        public string BodyText()
        {
            return Utf8.GetString(BodyBytes());
        }

        /// <summary>The JSON object in the body; an empty body is an empty object.</summary>
        public JObject JsonBody()
        {
            string text = BodyText();
            if (string.IsNullOrWhiteSpace(text))
            {
                return new JObject();
            }
            try
            {
                return JObject.Parse(text);
            }
            catch (JsonException e)
            {
                throw new BadValueException("Invalid JSON payload received. " + e.Message);
            }
        }

        public void Send(int status, string contentType, byte[] data)
        {
            Response.StatusCode = status;
            if (contentType != null)
            {
                Response.ContentType = contentType;
            }
            Response.ContentLength64 = data.Length;
            if (data.Length > 0)
            {
                Response.OutputStream.Write(data, 0, data.Length);
            }
        }

        public void Json(int status, JToken json)
        {
            Send(status, "application/json; charset=UTF-8", Utf8.GetBytes(json.ToString(Formatting.Indented)));
        }

        /// <summary>Google's error JSON.</summary>
        public void Error(int status, string reason, string message, string location = null, string locationType = null)
        {
            var error = new JObject { ["message"] = message, ["domain"] = "global", ["reason"] = reason };
            if (location != null)
            {
                error["location"] = location;
                error["locationType"] = locationType;
            }
            Json(status, new JObject { ["error"] = new JObject { ["code"] = status, ["message"] = message, ["errors"] = new JArray(error) } });
        }
    }
}
