// Stands in for Google Drive's storage behind the Drive v3 REST stand-in (DriveServer): the drive folder and the
// tables in its .drive/ sub-folder, laid out as described at the top of DriveServer.cs. Every request loads them
// again (Load), so what a test writes there shows up at once; ids missing from .drive/ids are added on the way.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Google.Apis.Drive.v3.Stub
{
    /// <summary>A tab-separated table in .drive/: a row a line, '#' lines and empty lines skipped; a tab, line
    /// break or backslash inside a value is written \t, \n, \\.</summary>
    internal sealed class Table
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private readonly string file;

        public Table(string file)
        {
            this.file = file;
        }

        public List<string[]> Read()
        {
            var rows = new List<string[]>();
            if (File.Exists(file))
            {
                foreach (string line in File.ReadAllLines(file, Utf8))
                {
                    if (line.Length > 0 && !line.StartsWith("#"))
                    {
                        rows.Add(line.Split('\t').Select(Unescape).ToArray());
                    }
                }
            }
            return rows;
        }

        /// <summary>First column to second column (the last row wins).</summary>
        public Dictionary<string, string> ReadMap(StringComparer comparer = null)
        {
            var map = new Dictionary<string, string>(comparer ?? StringComparer.Ordinal);
            foreach (string[] row in Read())
            {
                map[row[0]] = row.Length > 1 ? row[1] : "";
            }
            return map;
        }

        public HashSet<string> ReadKeys()
        {
            return new HashSet<string>(Read().Select(r => r[0]), StringComparer.Ordinal);
        }

        public void Write(IEnumerable<string[]> rows)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, string.Concat(rows.Select(r => Line(r) + "\n")), Utf8);
        }

        public void Append(IEnumerable<string[]> rows)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.AppendAllText(file, string.Concat(rows.Select(r => Line(r) + "\n")), Utf8);
        }

        public void Append(params string[] row)
        {
            Append(new[] { row });
        }

        public void RemoveWhere(Func<string[], bool> match)
        {
            List<string[]> rows = Read();
            if (rows.RemoveAll(r => match(r)) > 0)
            {
                Write(rows);
            }
        }

        /// <summary>Replaces the rows keyed by row[0] with row, or only removes them when the rest is null.</summary>
        public void Put(string key, params string[] rest)
        {
            List<string[]> rows = Read();
            rows.RemoveAll(r => r[0] == key);
            if (rest != null)
            {
                rows.Add(new[] { key }.Concat(rest).ToArray());
            }
            Write(rows);
        }

        private static string Line(string[] row)
        {
            return string.Join("\t", row.Select(v => (v ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "")));
        }

        private static string Unescape(string value)
        {
            if (value.IndexOf('\\') < 0)
            {
                return value;
            }
            var sb = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 1 < value.Length)
                {
                    char c = value[++i];
                    sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c);
                }
                else
                {
                    sb.Append(value[i]);
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>A file, folder or shortcut as loaded from the drive folder.</summary>
    internal sealed class Item
    {
        public string Id;
        public string Name;
        /// <summary>On disk, relative to the drive folder with '/'; "" for the root; null for shortcuts.</summary>
        public string Path;
        public bool IsFolder;
        /// <summary>Kept under .drive/shared/ (owned by others).</summary>
        public bool InShared;
        /// <summary>Null for the root and for the items shared with the user directly.</summary>
        public Item Parent;
        public string TargetId;

        public bool IsShortcut => Path == null;

        public bool IsRoot => Path == "";

        public bool SharedWithMe => InShared && Parent == null;

        public IEnumerable<Item> SelfAndAncestors
        {
            get
            {
                for (Item i = this; i != null; i = i.Parent)
                {
                    yield return i;
                }
            }
        }

        public bool IsWithin(Item folder)
        {
            return SelfAndAncestors.Contains(folder);
        }
    }

    /// <summary>The drive folder and its tables.</summary>
    internal sealed class DriveStore
    {
        public const string FolderMime = "application/vnd.google-apps.folder";
        public const string ShortcutMime = "application/vnd.google-apps.shortcut";
        /// <summary>The owner of an item under .drive/shared/ that no permissions row names an owner for.</summary>
        public const string DefaultSharedOwner = "owner@example.com";

        public readonly string Folder;
        public readonly string Meta;
        public readonly object Lock = new object();
        public readonly Table Ids, Permissions, Users, Trashed, Starred, Shortcuts, Restricted, Locked, Descriptions,
            Names, MimeTypes, Modifiers, Tokens, Codes;

        public DriveStore(string folder)
        {
            Folder = Path.GetFullPath(folder);
            Meta = Path.Combine(Folder, ".drive");
            Directory.CreateDirectory(Meta);
            Ids = Open("ids");
            Permissions = Open("permissions");
            Users = Open("users");
            Trashed = Open("trashed");
            Starred = Open("starred");
            Shortcuts = Open("shortcuts");
            Restricted = Open("restricted");
            Locked = Open("locked");
            Descriptions = Open("descriptions");
            Names = Open("names");
            MimeTypes = Open("mimetypes");
            Modifiers = Open("modifiers");
            Tokens = Open("tokens");
            Codes = Open("codes");
        }

        public string SharedFolder => Path.Combine(Meta, "shared");

        public string UploadsFolder => Path.Combine(Meta, "uploads");

        private Table Open(string name)
        {
            return new Table(Path.Combine(Meta, name));
        }

        /// <summary>The full path on disk of a path relative to the drive folder.</summary>
        public string DiskPath(string relative)
        {
            return relative == "" ? Folder : Path.Combine(Folder, relative.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>A random id: the prefix and then URL-safe characters up to the length.</summary>
        public static string NewId(string prefix, int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
            var bytes = new byte[length];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            var sb = new StringBuilder(prefix);
            for (int i = prefix.Length; i < length; i++)
            {
                sb.Append(chars[bytes[i] % chars.Length]);
            }
            return sb.ToString();
        }

        /// <summary>Stable digits for an email: the user's sub and permission id.</summary>
        public static string Digits(string email)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes((email ?? "").ToLowerInvariant()));
                return "1" + (BitConverter.ToUInt64(hash, 0) % 10000000000000000000UL).ToString("D19");
            }
        }

        /// <summary>The display name of a user: the users table, else the part of the email before '@'.</summary>
        public string UserName(string email)
        {
            Users.ReadMap(StringComparer.OrdinalIgnoreCase).TryGetValue(email, out string name);
            return string.IsNullOrEmpty(name) ? email.Split('@')[0] : name;
        }

        /// <summary>Reads the folder and the tables as the user sees them, giving new items their ids.</summary>
        public Snapshot Load(string user)
        {
            var s = new Snapshot(this, user);
            var idOfPath = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string[] row in Ids.Read())
            {
                if (row.Length >= 2 && !idOfPath.ContainsKey(row[1]))
                {
                    idOfPath[row[1]] = row[0];
                }
            }
            var added = new List<string[]>();
            Func<string, string> idFor = rel =>
            {
                if (!idOfPath.TryGetValue(rel, out string id))
                {
                    // An id belongs to a relative path and is first given when Load meets that
                    // path, so a file or folder moved or renamed on disk gets a new id here, while
                    // Google Drive keeps an item's id when it is moved or renamed.
                    id = rel == "" ? NewId("0A", 19) : NewId("1", 33);
                    idOfPath[rel] = id;
                    added.Add(new[] { id, rel });
                }
                return id;
            };
            Dictionary<string, string> names = Names.ReadMap();
            s.Root = new Item { Id = idFor(""), Path = "", Name = "My Drive", IsFolder = true };
            s.ById[s.Root.Id] = s.Root;
            Walk(s, Folder, "", s.Root, idFor, names);
            if (Directory.Exists(SharedFolder))
            {
                Walk(s, SharedFolder, ".drive/shared/", null, idFor, names);
            }
            var shortcuts = new List<KeyValuePair<Item, string>>();
            foreach (string[] row in Shortcuts.Read().Where(r => r.Length >= 4 && !s.ById.ContainsKey(r[0])))
            {
                var item = new Item { Id = row[0], Name = names.TryGetValue(row[0], out string n) ? n : row[1], TargetId = row[3] };
                s.Items.Add(item);
                s.ById[item.Id] = item;
                shortcuts.Add(new KeyValuePair<Item, string>(item, row[2]));
            }
            foreach (var pair in shortcuts)
            {
                pair.Key.Parent = s.Find(pair.Value);
                pair.Key.InShared = pair.Key.Parent != null && pair.Key.Parent.InShared;
            }
            if (added.Count > 0)
            {
                Ids.Append(added);
            }
            foreach (string[] row in Permissions.Read().Where(r => r.Length >= 3))
            {
                if (!s.PermissionRows.TryGetValue(row[0], out List<string[]> list))
                {
                    s.PermissionRows[row[0]] = list = new List<string[]>();
                }
                list.RemoveAll(r => Snapshot.Same(r[1], row[1]) || r[2] == "owner" && row[2] == "owner");
                list.Add(row);
            }
            s.Trashed = Trashed.ReadKeys();
            s.Starred = Starred.ReadKeys();
            s.Restricted = Restricted.ReadKeys();
            s.Locked = Locked.ReadMap();
            s.Descriptions = Descriptions.ReadMap();
            s.MimeTypes = MimeTypes.ReadMap();
            s.Modifiers = Modifiers.ReadMap();
            s.UserNames = Users.ReadMap(StringComparer.OrdinalIgnoreCase);
            return s;
        }

        private void Walk(Snapshot s, string dir, string prefix, Item parent, Func<string, string> idFor, Dictionary<string, string> names)
        {
            foreach (string entry in Directory.EnumerateFileSystemEntries(dir).OrderBy(e => e, StringComparer.Ordinal))
            {
                string fileName = System.IO.Path.GetFileName(entry);
                if (prefix == "" && fileName == ".drive")
                {
                    continue;
                }
                string rel = prefix + fileName;
                string id = idFor(rel);
                if (s.ById.ContainsKey(id))
                {
                    continue;
                }
                bool isFolder = Directory.Exists(entry);
                var item = new Item
                {
                    Id = id,
                    Path = rel,
                    Name = names.TryGetValue(id, out string name) ? name : fileName,
                    IsFolder = isFolder,
                    InShared = rel.StartsWith(".drive/shared/"),
                    Parent = parent
                };
                s.Items.Add(item);
                s.ById[id] = item;
                if (isFolder)
                {
                    Walk(s, entry, rel + "/", item, idFor, names);
                }
            }
        }
    }

    /// <summary>The drive as one user sees it during one request: items, their access and their JSON.</summary>
    internal sealed class Snapshot
    {
        public readonly DriveStore Store;
        public readonly string User;
        public Item Root;
        /// <summary>Every item but the root, folders before their content, names in ordinal order.</summary>
        public readonly List<Item> Items = new List<Item>();
        public readonly Dictionary<string, Item> ById = new Dictionary<string, Item>(StringComparer.Ordinal);
        public readonly Dictionary<string, List<string[]>> PermissionRows = new Dictionary<string, List<string[]>>(StringComparer.Ordinal);
        public HashSet<string> Trashed, Starred, Restricted;
        public Dictionary<string, string> Locked, Descriptions, MimeTypes, Modifiers, UserNames;

        public Snapshot(DriveStore store, string user)
        {
            Store = store;
            User = user;
        }

        /// <summary>The item with the id ("root" names My Drive), or null.</summary>
        public Item Find(string id)
        {
            if (id == "root")
            {
                return Root;
            }
            return id != null && ById.TryGetValue(id, out Item item) ? item : null;
        }

        public string DiskPath(Item item)
        {
            return item.IsShortcut ? null : Store.DiskPath(item.Path);
        }

        /// <summary>The nearest owner row of the item or a folder above it; else the user for My Drive and
        /// DefaultSharedOwner for shared items.</summary>
        public string Owner(Item item)
        {
            foreach (Item a in item.SelfAndAncestors)
            {
                if (PermissionRows.TryGetValue(a.Id, out List<string[]> rows))
                {
                    string[] owner = rows.FirstOrDefault(r => r[2] == "owner");
                    if (owner != null)
                    {
                        return owner[1];
                    }
                }
            }
            return item.InShared ? DriveStore.DefaultSharedOwner : User;
        }

        /// <summary>Each user with access and the role, owner first; the nearest row for a user wins. The signed-in
        /// user without a row is a writer in My Drive and a reader of shared items.</summary>
        public List<KeyValuePair<string, string>> Access(Item item)
        {
            string owner = Owner(item);
            var roles = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(owner, "owner") };
            foreach (Item a in item.SelfAndAncestors)
            {
                if (PermissionRows.TryGetValue(a.Id, out List<string[]> rows))
                {
                    foreach (string[] row in rows.Where(r => !roles.Any(k => Same(k.Key, r[1]))))
                    {
                        roles.Add(new KeyValuePair<string, string>(row[1], row[2] == "owner" ? "writer" : row[2]));
                    }
                }
            }
            // A signed-in user with no permission row still gets access here: writer in My Drive
            // and reader under .drive/shared/. On Google Drive such a user has no permission and
            // can't see the item.
            if (!roles.Any(k => Same(k.Key, User)))
            {
                roles.Add(new KeyValuePair<string, string>(User, item.InShared ? "reader" : "writer"));
            }
            return roles;
        }

        public string Role(Item item, string email)
        {
            return Access(item).Where(k => Same(k.Key, email)).Select(k => k.Value).FirstOrDefault();
        }

        public static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsTrashed(Item item)
        {
            return item.SelfAndAncestors.Any(a => Trashed.Contains(a.Id));
        }

        public string MimeType(Item item)
        {
            if (item.IsFolder)
            {
                return DriveStore.FolderMime;
            }
            if (item.IsShortcut)
            {
                return DriveStore.ShortcutMime;
            }
            if (MimeTypes.TryGetValue(item.Id, out string mime) && mime != "")
            {
                return mime;
            }
            return System.Web.MimeMapping.GetMimeMapping(item.Name);
        }

        /// <summary>True for content that alt=media can return: files, but not Google Docs types.</summary>
        public bool HasContent(Item item)
        {
            return !item.IsFolder && !item.IsShortcut && !MimeType(item).StartsWith("application/vnd.google-apps.");
        }

        /// <summary>The capabilities by the user's role: owner all; writer all but delete and trash; commenter and
        /// reader copy and download unless copyRequiresWriterPermission (the restricted table) is set; a locked
        /// item's content can't be modified.</summary>
        public Dictionary<string, bool> Capabilities(Item item)
        {
            string role = Role(item, User);
            bool owner = role == "owner";
            bool writer = owner || role == "writer";
            bool commenter = writer || role == "commenter";
            bool restricted = Restricted.Contains(item.Id) && !writer;
            bool folder = item.IsFolder;
            bool root = item.IsRoot;
            return new Dictionary<string, bool>
            {
                ["canAddChildren"] = folder && writer,
                ["canComment"] = commenter && !folder,
                ["canCopy"] = !folder && !restricted,
                ["canDelete"] = owner && !root,
                ["canDownload"] = !restricted,
                ["canEdit"] = writer,
                ["canListChildren"] = folder,
                ["canModifyContent"] = writer && !Locked.ContainsKey(item.Id),
                ["canModifyContentRestriction"] = writer && !folder,
                ["canMoveItemWithinDrive"] = writer && !root,
                ["canReadRevisions"] = writer && !folder,
                ["canRemoveChildren"] = folder && writer,
                ["canRename"] = writer && !root,
                ["canShare"] = writer,
                ["canTrash"] = owner && !root,
                ["canUntrash"] = owner && !root
            };
        }

        public JObject UserJson(string email)
        {
            UserNames.TryGetValue(email, out string name);
            return new JObject
            {
                ["kind"] = "drive#user",
                ["displayName"] = string.IsNullOrEmpty(name) ? email.Split('@')[0] : name,
                ["emailAddress"] = email,
                ["me"] = Same(email, User),
                ["permissionId"] = DriveStore.Digits(email)
            };
        }

        /// <summary>Every field the stand-in keeps for the item; the caller cuts it down to "fields".</summary>
        public JObject Json(Item item)
        {
            string owner = Owner(item);
            // Every permission below comes out with type user; the group, domain and anyone
            // permission types of Google Drive are never produced by this stub.
            List<KeyValuePair<string, string>> access = Access(item);
            // Every shortcut takes its times, and so its version, from the one shortcuts table
            // file, so all shortcuts report the same createdTime and modifiedTime and change
            // together whenever that table is written; on Google Drive each shortcut keeps its own
            // times.
            FileSystemInfo info = item.IsShortcut ? new FileInfo(Path.Combine(Store.Meta, "shortcuts"))
                : item.IsFolder ? (FileSystemInfo)new DirectoryInfo(DiskPath(item)) : new FileInfo(DiskPath(item));
            // version is the last write time in milliseconds since 1970, so it moves only when the
            // file or folder on disk is written, not on a rename, star, trash or permission change
            // kept in .drive/; Google Drive raises version on every change to the file.
            var o = new JObject
            {
                ["kind"] = "drive#file",
                ["id"] = item.Id,
                ["name"] = item.Name,
                ["mimeType"] = MimeType(item),
                ["starred"] = Starred.Contains(item.Id),
                ["trashed"] = IsTrashed(item),
                ["explicitlyTrashed"] = Trashed.Contains(item.Id),
                ["version"] = ((long)(info.LastWriteTimeUtc - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString(),
                ["createdTime"] = Time(info.CreationTimeUtc < info.LastWriteTimeUtc ? info.CreationTimeUtc : info.LastWriteTimeUtc),
                ["modifiedTime"] = Time(info.LastWriteTimeUtc),
                ["owners"] = new JArray(UserJson(owner)),
                ["ownedByMe"] = Same(owner, User),
                ["shared"] = item.InShared || access.Count > 1,
                ["copyRequiresWriterPermission"] = Restricted.Contains(item.Id),
                ["lastModifyingUser"] = UserJson(Modifiers.TryGetValue(item.Id, out string modifier) ? modifier : owner),
                ["permissions"] = new JArray(access.Select(k => new JObject
                {
                    ["kind"] = "drive#permission",
                    ["id"] = DriveStore.Digits(k.Key),
                    ["type"] = "user",
                    ["role"] = k.Value,
                    ["emailAddress"] = k.Key,
                    ["displayName"] = (string)UserJson(k.Key)["displayName"]
                })),
                ["capabilities"] = JObject.FromObject(Capabilities(item))
            };
            if (item.Parent != null)
            {
                o["parents"] = new JArray(item.Parent.Id);
            }
            if (Descriptions.TryGetValue(item.Id, out string description))
            {
                o["description"] = description;
            }
            if (item.InShared)
            {
                o["sharingUser"] = UserJson(owner);
            }
            if (item.IsShortcut)
            {
                Item target = Find(item.TargetId);
                o["shortcutDetails"] = target == null ? new JObject { ["targetId"] = item.TargetId }
                    : new JObject { ["targetId"] = item.TargetId, ["targetMimeType"] = MimeType(target) };
            }
            if (!item.IsFolder && !item.IsShortcut)
            {
                long size = ((FileInfo)info).Length;
                o["size"] = size.ToString();
                o["quotaBytesUsed"] = Same(owner, User) ? size.ToString() : "0";
            }
            else
            {
                o["quotaBytesUsed"] = "0";
            }
            if (Locked.TryGetValue(item.Id, out string reason))
            {
                o["contentRestrictions"] = new JArray(new JObject
                {
                    ["readOnly"] = true,
                    ["reason"] = reason,
                    ["type"] = "globalContentRestriction",
                    ["restrictingUser"] = UserJson(owner),
                    ["restrictionTime"] = Time(info.LastWriteTimeUtc)
                });
            }
            return o;
        }

        public static string Time(DateTime utc)
        {
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
