// Stand-in for DFC (Documentum Foundation Classes) and its repository: the docbase kept in a local
// folder (layout described at the top of DfClientX.cs), its tables, permissions and versioning.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Documentum.Interop.DFC
{
    /// <summary>One table row: attribute name to its values (one value for single attributes).</summary>
    internal sealed class Rec
    {
        /// <summary>
        /// The docbase lives in a local directory, whereas a real Documentum repository keeps its
        /// objects in a Content Server's database and file stores. Each cabinet and folder is a
        /// directory and each CURRENT document is a file. Object rows, users, formats, types and
        /// subscriptions are tab-separated tables under its .dfc folder. Docbase.Load reads those
        /// tables, adds the built-in types and formats, and Reconcile matches the rows to what is
        /// on disk. Create, Save, Lock, Unlock, Checkin and Destroy change rows and files, then
        /// rewrite the objects table at once.
        /// </summary>
        public readonly Dictionary<string, List<string>> A = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public string this[string name]
        {
            get { return A.TryGetValue(name, out var v) && v.Count > 0 ? v[0] : ""; }
            set { A[name] = new List<string> { value ?? "" }; }
        }

        public List<string> All(string name) => A.TryGetValue(name, out var v) ? v : new List<string>();

        public Rec Clone()
        {
            var r = new Rec();
            foreach (var kv in A)
                r.A[kv.Key] = new List<string>(kv.Value);
            return r;
        }
    }

    /// <summary>Tab-separated tables: '#' lines are comments, the first other line names the columns,
    /// '|' separates repeating values, backslash escapes \t \n \r \| \\.</summary>
    internal static class Table
    {
        public static List<Rec> Read(string file)
        {
            if (!File.Exists(file))
                return null;
            var rows = new List<Rec>();
            string[] header = null;
            foreach (var line in File.ReadAllLines(file))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#"))
                    continue;
                var fields = line.Split('\t');
                if (header == null)
                {
                    header = fields.Select(f => f.Trim()).ToArray();
                    continue;
                }
                var rec = new Rec();
                for (int i = 0; i < header.Length; i++)
                    rec.A[header[i]] = i < fields.Length ? Parse(fields[i]) : new List<string>();
                rows.Add(rec);
            }
            return rows;
        }

        private static List<string> Parse(string field)
        {
            var values = new List<string>();
            if (field.Length == 0)
                return values;
            var sb = new StringBuilder();
            for (int i = 0; i < field.Length; i++)
            {
                char c = field[i];
                if (c == '\\' && i + 1 < field.Length)
                {
                    char n = field[++i];
                    sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n == 'r' ? '\r' : n);
                }
                else if (c == '|')
                {
                    values.Add(sb.ToString());
                    sb.Clear();
                }
                else
                    sb.Append(c);
            }
            values.Add(sb.ToString());
            return values;
        }

        public static void Write(string file, IList<string> columns, IEnumerable<Rec> rows)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var sb = new StringBuilder(string.Join("\t", columns)).Append('\n');
            foreach (var r in rows)
                sb.Append(string.Join("\t", columns.Select(c => string.Join("|", r.All(c).Select(Escape))))).Append('\n');
            File.WriteAllText(file + ".tmp", sb.ToString());
            if (File.Exists(file))
                File.Delete(file);
            File.Move(file + ".tmp", file);
        }

        private static string Escape(string v) => v.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r").Replace("|", "\\|");
    }

    internal sealed class AttrDef
    {
        public string Name, Owner;
        public int Type = (int)tagDfValueTypes.DF_STRING;
        public bool Repeating;
        public int Length;
        public string Label;
        public bool Required, NotNull, ReadOnly, Hidden;
        public List<string> Defaults = new List<string>();
    }

    internal sealed class TypeDef
    {
        public string Name;
        public string Super;
        public List<AttrDef> Own = new List<AttrDef>();
    }

    /// <summary>One docbase, loaded from its folder. Callers hold Docbase.Sync while they load, change
    /// and save, so sessions of one process see each other's changes.</summary>
    internal sealed class Docbase
    {
        public static readonly object Sync = new object();
        public const int PermitNone = 1, PermitBrowse = 2, PermitRead = 3, PermitRelate = 4, PermitVersion = 5, PermitWrite = 6, PermitDelete = 7;

        public readonly string Name, Dir, Meta;
        public List<Rec> Users, Formats, ValueAssist, Subscriptions, Objects;
        public readonly Dictionary<string, TypeDef> Types = new Dictionary<string, TypeDef>(StringComparer.OrdinalIgnoreCase);
        private long counter;
        private bool dirty;

        private static readonly string[] ObjectColumns =
        {
            "r_object_id", "path", "r_object_type", "owner_name", "a_content_type", "title", "subject", "keywords", "authors",
            "r_version_label", "i_chronicle_id", "r_lock_owner", "r_lock_date", "checkout_file", "r_creation_date", "r_creator_name",
            "r_modify_date", "r_modifier", "r_access_date", "owner_permit", "world_permit", "acl", "is_private"
        };

        // Built-in types: name, super type, then attributes "name:type[:r][:length]" (type letters b i s d t f).
        private static readonly string[][] BuiltInTypes =
        {
            new[] { "dm_sysobject", "", "object_name:s:255", "r_object_type:s:32", "title:s:400", "subject:s:192", "authors:s:r:48",
                "keywords:s:r:48", "a_content_type:s:32", "owner_name:s:32", "owner_permit:i", "group_name:s:32", "group_permit:i",
                "world_permit:i", "r_creation_date:t", "r_creator_name:s:32", "r_modify_date:t", "r_modifier:s:32", "r_access_date:t",
                "a_storage_type:s:32", "r_content_size:i", "r_lock_owner:s:32", "r_lock_date:t", "r_version_label:s:r:32",
                "i_chronicle_id:d", "i_folder_id:d:r", "r_object_id:d", "r_current_state:i", "i_retain_until:t" },
            new[] { "dm_document", "dm_sysobject" },
            new[] { "dm_folder", "dm_sysobject", "r_folder_path:s:r:740" },
            new[] { "dm_cabinet", "dm_folder", "is_private:b" }
        };

        private static readonly string[][] BuiltInFormats =
        {
            new[] { "crtext", "txt", "Text Document (Windows)" }, new[] { "pdf", "pdf", "Acrobat PDF" },
            new[] { "msw8", "doc", "Microsoft Word 97-2003" }, new[] { "msw12", "docx", "Microsoft Word 2007" },
            new[] { "excel8book", "xls", "Microsoft Excel 97-2003" }, new[] { "excel12book", "xlsx", "Microsoft Excel 2007" },
            new[] { "ppt8", "ppt", "Microsoft PowerPoint 97-2003" }, new[] { "ppt12", "pptx", "Microsoft PowerPoint 2007" },
            new[] { "html", "htm", "HTML Document" }, new[] { "xml", "xml", "XML Document" }, new[] { "jpeg", "jpg", "JPEG Image" },
            new[] { "gif", "gif", "GIF Image" }, new[] { "tiff", "tif", "TIFF Image" }, new[] { "zip", "zip", "Zip Archive" },
            new[] { "acad", "dwg", "AutoCAD Drawing" }, new[] { "unknown", "", "Unknown format" }
        };

        private Docbase(string root, string name)
        {
            Name = name;
            Dir = Path.Combine(root, name);
            Meta = Path.Combine(Dir, ".dfc");
        }

        public static Docbase Load(string root, string name)
        {
            var db = new Docbase(root, name);
            if (string.IsNullOrEmpty(name) || name.StartsWith(".") || !Directory.Exists(db.Dir))
                throw new DfException("DM_DOCBROKER_E_NO_SERVERS_FOR_DOCBASE", "The docbase '" + name + "' is not known.");
            db.Users = Table.Read(Path.Combine(db.Meta, "users")) ?? new List<Rec> { Row("user_name", "dmadmin", "password", "dmadmin") };
            foreach (var u in db.Users)
            {
                Fill(u, "user_login_name", u["user_name"]);
                Fill(u, "default_folder", "/" + u["user_name"]);
                Fill(u, "r_is_group", "0");
                Fill(u, "user_privileges", "0");
                Fill(u, "r_object_id", db.DerivedId("11", u["user_name"]));
            }
            var formats = Table.Read(Path.Combine(db.Meta, "formats")) ?? new List<Rec>();
            db.Formats = formats.Concat(BuiltInFormats.Where(f => !formats.Any(x => x["name"] == f[0]))
                .Select(f => Row("name", f[0], "dos_extension", f[1], "description", f[2]))).ToList();
            foreach (var f in db.Formats)
                Fill(f, "r_object_id", db.DerivedId("27", f["name"]));
            db.LoadTypes();
            db.ValueAssist = Table.Read(Path.Combine(db.Meta, "value_assistance")) ?? new List<Rec>();
            db.Subscriptions = Table.Read(Path.Combine(db.Meta, "subscriptions")) ?? new List<Rec>();
            db.Objects = Table.Read(Path.Combine(db.Meta, "objects")) ?? new List<Rec>();
            db.Reconcile();
            return db;
        }

        private static Rec Row(params string[] nameValues)
        {
            var r = new Rec();
            for (int i = 0; i + 1 < nameValues.Length; i += 2)
                r[nameValues[i]] = nameValues[i + 1];
            return r;
        }

        private static void Fill(Rec r, string name, string value)
        {
            if (r[name].Length == 0)
                r[name] = value;
        }

        private void LoadTypes()
        {
            foreach (var t in BuiltInTypes)
            {
                var td = new TypeDef { Name = t[0], Super = t[1] };
                foreach (var spec in t.Skip(2))
                {
                    var p = spec.Split(':');
                    td.Own.Add(new AttrDef
                    {
                        Name = p[0], Owner = td.Name, Type = "bisdtf".IndexOf(p[1][0]), Repeating = p.Contains("r"),
                        Length = p.Length > 2 && int.TryParse(p.Last(), out int len) ? len : 0,
                        ReadOnly = p[0].StartsWith("r_") || p[0].StartsWith("i_")
                    });
                }
                Types[td.Name] = td;
            }
            foreach (var r in Table.Read(Path.Combine(Meta, "types")) ?? new List<Rec>())
            {
                if (!Types.ContainsKey(r["type_name"]))
                    Types[r["type_name"]] = new TypeDef { Name = r["type_name"], Super = r["super_name"].Length > 0 ? r["super_name"] : "dm_document" };
            }
            foreach (var r in Table.Read(Path.Combine(Meta, "attributes")) ?? new List<Rec>())
            {
                if (!Types.TryGetValue(r["type_name"], out var td))
                    continue;
                var a = td.Own.FirstOrDefault(x => x.Name.Equals(r["attr_name"], StringComparison.OrdinalIgnoreCase));
                if (a == null)
                    td.Own.Add(a = new AttrDef { Name = r["attr_name"], Owner = td.Name });
                if (r["attr_type"].Length > 0)
                    a.Type = ParseType(r["attr_type"]);
                a.Repeating = r.A.ContainsKey("attr_repeating") ? Bool(r["attr_repeating"]) : a.Repeating;
                a.Length = int.TryParse(r["attr_length"], out int len) ? len : a.Length;
                a.Label = r["label_text"].Length > 0 ? r["label_text"] : a.Label;
                a.Required = Bool(r["is_required"]);
                a.NotNull = Bool(r["not_null"]);
                a.ReadOnly = r.A.ContainsKey("read_only") ? Bool(r["read_only"]) : a.ReadOnly;
                a.Hidden = Bool(r["is_hidden"]);
                a.Defaults = r.All("default_value").ToList();
            }
        }

        private static int ParseType(string s)
        {
            if (int.TryParse(s, out int n))
                return n;
            var names = new[] { "boolean", "integer", "string", "id", "time", "double" };
            int i = Array.FindIndex(names, x => x.StartsWith(s.ToLowerInvariant()));
            return i >= 0 ? i : (int)tagDfValueTypes.DF_UNDEFINED;
        }

        public static bool Bool(string s)
        {
            s = (s ?? "").Trim().ToLowerInvariant();
            return s == "1" || s == "t" || s == "true" || s == "y" || s == "yes";
        }

        public static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        // ---- ids ----

        public string DerivedId(string tag, string key)
        {
            uint h = 2166136261;
            foreach (char c in (Name + "/" + key).ToLowerInvariant())
                h = (h ^ c) * 16777619;
            return tag + DocbaseHex + "8" + (h & 0x0FFFFFFF).ToString("x7");
        }

        /// <summary>
        /// Real object ids carry the docbase id set in the server's configuration. Here these six
        /// hex digits come from a hash of the docbase name.
        /// </summary>
        private string DocbaseHex
        {
            get
            {
                uint h = 0;
                foreach (char c in Name.ToLowerInvariant())
                    h = h * 31 + c;
                return (h % 0xFFFFFF).ToString("x6");
            }
        }

        public string NewId(string type)
        {
            string tag = IsTypeOf(type, "dm_cabinet") ? "0c" : IsTypeOf(type, "dm_folder") ? "0b" : "09";
            return tag + DocbaseHex + (++counter).ToString("x8");
        }

        // ---- types ----

        public List<string> Chain(string type)
        {
            var chain = new List<string>();
            while (!string.IsNullOrEmpty(type) && Types.TryGetValue(type, out var td) && !chain.Contains(td.Name))
            {
                chain.Add(td.Name);
                type = td.Super;
            }
            return chain;
        }

        public bool IsTypeOf(string type, string ancestor) => Chain(type).Contains(ancestor, StringComparer.OrdinalIgnoreCase);

        public List<AttrDef> AllAttrs(string type)
        {
            var chain = Chain(type);
            chain.Reverse();
            return chain.SelectMany(t => Types[t].Own).ToList();
        }

        // ---- users, formats, permits ----

        public Rec User(string userName) => Users.FirstOrDefault(u => u["user_name"] == userName);

        public Rec UserByLogin(string login)
        {
            return Users.FirstOrDefault(u => !Bool(u["r_is_group"]) && u["user_login_name"].Equals(login, StringComparison.OrdinalIgnoreCase))
                ?? Users.FirstOrDefault(u => !Bool(u["r_is_group"]) && u["user_name"].Equals(login, StringComparison.OrdinalIgnoreCase));
        }

        public Rec Format(string name) => Formats.FirstOrDefault(f => f["name"] == name);

        public string FormatForFile(string fileName)
        {
            string ext = Path.GetExtension(fileName).TrimStart('.');
            var f = ext.Length == 0 ? null : Formats.FirstOrDefault(x => x["dos_extension"].Equals(ext, StringComparison.OrdinalIgnoreCase));
            return f != null ? f["name"] : "unknown";
        }

        /// <summary>Permit level of a user on an object: superusers (user_privileges 16 or more) get
        /// Delete; otherwise the highest of world_permit, the user's "name=level" entry in acl and, for
        /// the owner, owner_permit.</summary>
        public int Permit(Rec r, string userName)
        {
            if (IsSuperuser(userName))
                return PermitDelete;
            // Documentum takes permits from the object's dm_acl object, including entries for
            // groups the user belongs to. Here only world_permit, owner_permit and acl entries
            // that name the user directly count.
            int p = Int(r["world_permit"], PermitWrite);
            foreach (var e in r.All("acl"))
            {
                int eq = e.IndexOf('=');
                if (eq > 0 && e.Substring(0, eq).Trim() == userName)
                    p = Math.Max(p, Int(e.Substring(eq + 1), 0));
            }
            if (r["owner_name"] == userName)
                p = Math.Max(p, Int(r["owner_permit"], PermitDelete));
            return p;
        }

        public bool IsSuperuser(string userName) => Int(User(userName)?["user_privileges"], 0) >= 16;
        public static int Int(string s, int dflt) => int.TryParse(s, out int n) ? n : dflt;

        // ---- objects ----

        public static bool IsCurrent(Rec r) => r.All("r_version_label").Contains("CURRENT");
        public Rec ById(string id) => Objects.FirstOrDefault(o => o["r_object_id"].Equals(id ?? "", StringComparison.OrdinalIgnoreCase));

        public Rec ByPath(string path)
        {
            path = NormPath(path);
            return Objects.FirstOrDefault(o => IsCurrent(o) && o["path"].Equals(path, StringComparison.OrdinalIgnoreCase));
        }

        public static string NormPath(string path) => "/" + (path ?? "").Replace('\\', '/').Trim().Trim('/');

        public static string Parent(string path)
        {
            int i = path.LastIndexOf('/');
            return i > 0 ? path.Substring(0, i) : "";
        }

        public string ContentFile(Rec r) => IsCurrent(r) ? Path.Combine(Dir, r["path"].TrimStart('/')) : Path.Combine(Meta, "versions", r["r_object_id"]);
        public bool IsFolder(Rec r) => IsTypeOf(r["r_object_type"], "dm_folder");

        /// <summary>Attribute values as DQL and the typed objects see them: the stored columns plus the
        /// computed object_name, i_folder_id, r_folder_path, r_content_size and a_storage_type.</summary>
        public List<string> Values(Rec r, string attr)
        {
            switch (attr.ToLowerInvariant())
            {
                case "object_name":
                    return new List<string> { r["path"].Substring(r["path"].LastIndexOf('/') + 1) };
                case "i_folder_id":
                    var parent = ByPath(Parent(r["path"]));
                    return parent != null && Parent(r["path"]).Length > 0 ? new List<string> { parent["r_object_id"] } : new List<string>();
                case "r_folder_path":
                    return IsFolder(r) ? new List<string> { r["path"] } : new List<string>();
                case "r_content_size":
                    var f = new FileInfo(ContentFile(r));
                    return new List<string> { !IsFolder(r) && f.Exists ? f.Length.ToString(CultureInfo.InvariantCulture) : "0" };
                case "a_storage_type":
                    return new List<string> { IsFolder(r) ? "" : "filestore_01" };
                case "owner_permit":
                    return new List<string> { Int(r["owner_permit"], PermitDelete).ToString() };
                case "world_permit":
                    return new List<string> { Int(r["world_permit"], PermitWrite).ToString() };
                case "r_current_state":
                    return new List<string> { "0" };
                default:
                    return r.All(attr);
            }
        }

        private Rec NewRec(string type, string path, string owner, Rec parent)
        {
            var r = new Rec();
            string now = Now();
            r["r_object_id"] = NewId(type);
            r["path"] = path;
            r["r_object_type"] = type;
            r["owner_name"] = owner;
            r["r_version_label"] = "1.0";
            r.All("r_version_label").Add("CURRENT");
            r["i_chronicle_id"] = r["r_object_id"];
            r["r_creation_date"] = now;
            r["r_creator_name"] = owner;
            r["r_modify_date"] = now;
            r["r_modifier"] = owner;
            r["owner_permit"] = PermitDelete.ToString();
            r["world_permit"] = parent != null ? parent["world_permit"] : PermitWrite.ToString();
            r.A["acl"] = parent != null ? new List<string>(parent.All("acl")) : new List<string>();
            if (!IsFolder(r))
                r["a_content_type"] = FormatForFile(path);
            return r;
        }

        /// <summary>Gives every folder and file on disk a row (new ids, defaults), drops rows of current
        /// objects whose folder or file is gone, and saves the objects table when anything changed.</summary>
        private void Reconcile()
        {
            foreach (var o in Objects)
            {
                var id = o["r_object_id"];
                if (id.Length == 16 && long.TryParse(id.Substring(8), NumberStyles.HexNumber, null, out long n))
                    counter = Math.Max(counter, n & 0x7FFFFFFF);
                o["path"] = NormPath(o["path"]);
                if (o["r_object_type"].Length == 0)
                {
                    o["r_object_type"] = Directory.Exists(Path.Combine(Dir, o["path"].TrimStart('/')))
                        ? (Parent(o["path"]).Length == 0 ? "dm_cabinet" : "dm_folder") : "dm_document";
                }
                if (o.All("r_version_label").Count == 0)
                    o.A["r_version_label"] = new List<string> { "1.0", "CURRENT" };
                if (!IsFolder(o) && o["a_content_type"].Length == 0)
                    o["a_content_type"] = FormatForFile(o["path"]);
            }
            foreach (var o in Objects.Where(o => o["r_object_id"].Length == 0))
            {
                o["r_object_id"] = NewId(o["r_object_type"]);
                dirty = true;
            }
            foreach (var o in Objects.Where(o => o["i_chronicle_id"].Length == 0))
                o["i_chronicle_id"] = o["r_object_id"];
            int before = Objects.Count;
            // A real repository never picks up files dropped into its storage. Here, every
            // directory or file added on disk becomes a cabinet, folder or document on the next
            // Load. Rows whose directory or file is gone are dropped.
            Objects.RemoveAll(o => !(IsCurrent(o) ? (IsFolder(o) ? Directory.Exists(ContentFile(o)) : File.Exists(ContentFile(o))) : File.Exists(ContentFile(o))));
            dirty |= before != Objects.Count;
            Walk(Dir, "", null);
            if (dirty)
                SaveObjects();
        }

        private void Walk(string dir, string path, Rec parent)
        {
            foreach (var d in Directory.GetDirectories(dir).OrderBy(x => x, StringComparer.Ordinal))
            {
                string name = Path.GetFileName(d);
                if (name.StartsWith("."))
                    continue;
                string p = path + "/" + name;
                var r = ByPath(p);
                if (r == null)
                {
                    string type = parent == null ? "dm_cabinet" : "dm_folder";
                    string owner = parent != null ? parent["owner_name"] : (User(name) != null ? name : DocbaseOwner);
                    r = NewRec(type, p, owner, parent);
                    r["r_creation_date"] = r["r_modify_date"] = Directory.GetLastWriteTime(d).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    if (type == "dm_cabinet")
                        r["is_private"] = User(name) != null ? "1" : "0";
                    Objects.Add(r);
                    dirty = true;
                }
                Walk(d, p, r);
            }
            if (parent == null)
                return;
            foreach (var f in Directory.GetFiles(dir).OrderBy(x => x, StringComparer.Ordinal))
            {
                string name = Path.GetFileName(f);
                if (name.StartsWith(".") || ByPath(path + "/" + name) != null)
                    continue;
                var r = NewRec("dm_document", path + "/" + name, parent["owner_name"], parent);
                r["r_creation_date"] = r["r_modify_date"] = File.GetLastWriteTime(f).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                Objects.Add(r);
                dirty = true;
            }
        }

        /// <summary>The first user (not group) of the users table.</summary>
        public string DocbaseOwner => Users.FirstOrDefault(u => !Bool(u["r_is_group"]))?["user_name"] ?? "dmadmin";

        public void SaveObjects()
        {
            var columns = ObjectColumns.ToList();
            columns.AddRange(Objects.SelectMany(o => o.A.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(c => !columns.Contains(c, StringComparer.OrdinalIgnoreCase)).OrderBy(c => c, StringComparer.Ordinal));
            Table.Write(Path.Combine(Meta, "objects"), columns, Objects);
            dirty = false;
        }

        // ---- creating, saving, locking, versioning ----

        /// <summary>Creates a new object from a new typed object's attributes: a folder or cabinet as a
        /// directory, a document as a file (content from contentFile, or empty).</summary>
        public Rec Create(Rec draft, string parentPath, string user, string contentFile)
        {
            string type = draft["r_object_type"];
            string name = draft["object_name"];
            if (name.Length == 0 || name.IndexOfAny(new[] { '/', '\\' }) >= 0)
                throw new DfException("DM_SYSOBJECT_E_NO_NAME", "The object needs a valid object_name.");
            Rec parent = null;
            if (IsTypeOf(type, "dm_cabinet"))
                parentPath = "";
            else
            {
                parent = ByPath(parentPath);
                if (parentPath.Length == 0 || parent == null || !IsFolder(parent))
                    throw new DfException("DM_SYSOBJECT_E_NO_FOLDER", "Link the object to an existing folder before saving it ('" + parentPath + "').");
                if (Permit(parent, user) < PermitWrite)
                    throw new DfException("DM_SYSOBJECT_E_NO_WRITE_ACCESS", "No write permission on folder '" + parentPath + "'.");
            }
            string path = (parentPath.Length > 0 ? NormPath(parentPath) : "") + "/" + name;
            string disk = Path.Combine(Dir, path.TrimStart('/'));
            if (ByPath(path) != null || File.Exists(disk) || Directory.Exists(disk))
                throw new DfException("DM_SYSOBJECT_E_DUPLICATE_NAME", "'" + path + "' already exists in this stand-in repository.");
            var r = NewRec(type, path, user, parent);
            foreach (var kv in draft.A.Where(kv => !kv.Key.Equals("object_name", StringComparison.OrdinalIgnoreCase) && kv.Value.Count > 0))
                r.A[kv.Key] = new List<string>(kv.Value);
            r["path"] = path;
            if (IsFolder(r))
                Directory.CreateDirectory(disk);
            else if (contentFile != null)
            {
                File.Copy(contentFile, disk);
                if (draft["a_content_type"].Length == 0)
                    r["a_content_type"] = FormatForFile(contentFile);
            }
            else
                File.WriteAllBytes(disk, new byte[0]);
            Objects.Add(r);
            SaveObjects();
            return r;
        }

        /// <summary>Saves changed attributes (and new content) of an existing object, releasing the
        /// caller's lock as DFC's save does.</summary>
        public Rec Save(string id, Rec changes, string user, string contentFile)
        {
            var r = Existing(id);
            if (Permit(r, user) < PermitWrite)
                throw new DfException("DM_SYSOBJECT_E_NO_WRITE_ACCESS", "No write permission on '" + r["path"] + "'.");
            if (r["r_lock_owner"].Length > 0 && r["r_lock_owner"] != user)
                throw new DfException("DM_SYSOBJECT_E_LOCKED", "'" + r["path"] + "' is checked out by " + r["r_lock_owner"] + ".");
            // DFC lets a saved object be renamed by setting object_name. This stub throws instead,
            // because the name is the last part of the object's path on disk.
            if (changes.A.ContainsKey("object_name") && changes["object_name"] != Values(r, "object_name")[0])
                throw new DfException("DM_SYSOBJECT_E_RENAME", "This stand-in does not rename saved objects.");
            foreach (var kv in changes.A)
                r.A[kv.Key] = new List<string>(kv.Value);
            if (contentFile != null && IsCurrent(r) && !IsFolder(r))
                File.Copy(contentFile, ContentFile(r), true);
            r["r_modify_date"] = Now();
            r["r_modifier"] = user;
            r["r_lock_owner"] = "";
            r["r_lock_date"] = "";
            SaveObjects();
            return r;
        }

        public Rec Existing(string id)
        {
            var r = ById(id);
            if (r == null)
                throw new DfException("DM_API_E_EXIST", "The object '" + id + "' does not exist.");
            return r;
        }

        public void Lock(Rec r, string user, string localFile)
        {
            if (r["r_lock_owner"].Length > 0 && r["r_lock_owner"] != user)
                throw new DfException("DM_SYSOBJECT_E_LOCKED", "'" + r["path"] + "' is already checked out by " + r["r_lock_owner"] + ".");
            // Documentum allows checking out an older version, whose checkin then makes a branch
            // version. This stub refuses any version that is not CURRENT.
            if (!IsCurrent(r))
                throw new DfException("DM_SYSOBJECT_E_CANT_LOCK_NON_CURRENT", "Only the CURRENT version can be checked out.");
            if (Permit(r, user) < PermitVersion)
                throw new DfException("DM_SYSOBJECT_E_NO_VERSION_ACCESS", "No version permission on '" + r["path"] + "'.");
            r["r_lock_owner"] = user;
            r["r_lock_date"] = Now();
            r["checkout_file"] = localFile ?? "";
            SaveObjects();
        }

        /// <summary>Releases the lock (the lock owner or a superuser); returns the local file recorded by the checkout (or "").</summary>
        public string Unlock(Rec r, string user)
        {
            if (r["r_lock_owner"].Length == 0)
                throw new DfException("DM_SYSOBJECT_E_NOT_LOCKED", "'" + r["path"] + "' is not checked out.");
            if (r["r_lock_owner"] != user && !IsSuperuser(user))
                throw new DfException("DM_SYSOBJECT_E_LOCKED", "'" + r["path"] + "' is checked out by " + r["r_lock_owner"] + ".");
            string file = r["checkout_file"];
            r["r_lock_owner"] = r["r_lock_date"] = r["checkout_file"] = "";
            SaveObjects();
            return file;
        }

        private static readonly Regex Numeric = new Regex(@"^\d+(\.\d+)+$");

        public static bool IsNumericLabel(string label) => Numeric.IsMatch(label ?? "");

        /// <summary>Next major and minor labels: major = highest major of the version tree + 1 (".0");
        /// minor = the object's major, dot, highest minor under that major + 1.</summary>
        public string[] NextLabels(Rec r)
        {
            var labels = Objects.Where(o => o["i_chronicle_id"] == r["i_chronicle_id"])
                .SelectMany(o => o.All("r_version_label")).Where(IsNumericLabel).Select(l => l.Split('.').Select(int.Parse).ToArray()).ToList();
            var own = r.All("r_version_label").FirstOrDefault(IsNumericLabel) ?? "1.0";
            int major = int.Parse(own.Split('.')[0]);
            int maxMajor = labels.Count > 0 ? labels.Max(l => l[0]) : major;
            int maxMinor = labels.Where(l => l[0] == major && l.Length == 2).Select(l => l[1]).DefaultIfEmpty(0).Max();
            return new[] { (maxMajor + 1) + ".0", major + "." + (maxMinor + 1), own };
        }

        /// <summary>Checks in a new version of r (locked by user): the numeric label given in labels, or
        /// else the next major/minor one; CURRENT and the other symbolic labels move to the new version;
        /// the old content goes to .dfc/versions/&lt;old id&gt;.</summary>
        public Rec Checkin(Rec r, string user, bool retainLock, string labels, int checkinVersion, string contentFile)
        {
            if (!IsCurrent(r) || IsFolder(r))
                throw new DfException("DM_SYSOBJECT_E_CANT_CHECKIN", "Only the CURRENT version of a document can be checked in.");
            if (r["r_lock_owner"] != user)
                throw new DfException("DM_SYSOBJECT_E_NOT_LOCKED_BY_USER", "'" + r["path"] + "' is not checked out by " + user + ".");
            if (Permit(r, user) < PermitVersion)
                throw new DfException("DM_SYSOBJECT_E_NO_VERSION_ACCESS", "No version permission on '" + r["path"] + "'.");
            var given = (labels ?? "").Split(',').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            var next = NextLabels(r);
            string numeric = given.FirstOrDefault(IsNumericLabel);
            if (numeric == null)
            {
                // DFC can check in as the same version. This stub throws for
                // DF_CHECKIN_SAME_VERSION unless a numeric label is given in labels.
                if (checkinVersion == tagDfCheckinMinorMajorTypes.DF_CHECKIN_SAME_VERSION)
                    throw new DfException("DM_SYSOBJECT_E_SAME_VERSION", "Checking in as the same version is not supported by this stand-in.");
                numeric = checkinVersion == tagDfCheckinMinorMajorTypes.DF_CHECKIN_NEXT_MAJOR ? next[0] : next[1];
            }
            if (Objects.Any(o => o["i_chronicle_id"] == r["i_chronicle_id"] && o.All("r_version_label").Contains(numeric)))
                throw new DfException("DM_SYSOBJECT_E_VERSION_LABEL_EXISTS", "The version label '" + numeric + "' is already used.");
            var symbolic = given.Where(l => !IsNumericLabel(l)).Union(new[] { "CURRENT" }).ToList();
            string disk = ContentFile(r);
            var n = r.Clone();
            n["r_object_id"] = NewId(r["r_object_type"]);
            n.A["r_version_label"] = new[] { numeric }.Concat(symbolic).ToList();
            n["r_creation_date"] = n["r_modify_date"] = Now();
            n["r_creator_name"] = n["r_modifier"] = user;
            if (!retainLock)
                n["r_lock_owner"] = n["r_lock_date"] = n["checkout_file"] = "";
            r.A["r_version_label"] = r.All("r_version_label").Where(l => !symbolic.Contains(l)).ToList();
            r["r_lock_owner"] = r["r_lock_date"] = r["checkout_file"] = "";
            Directory.CreateDirectory(Path.Combine(Meta, "versions"));
            File.Copy(disk, ContentFile(r), true);
            if (contentFile != null && Path.GetFullPath(contentFile) != Path.GetFullPath(disk))
                File.Copy(contentFile, disk, true);
            Objects.Add(n);
            SaveObjects();
            return n;
        }

        /// <summary>Removes a document created by an import that is being aborted.</summary>
        public void Destroy(string id)
        {
            var r = ById(id);
            if (r == null)
                return;
            string file = ContentFile(r);
            if (File.Exists(file))
                File.Delete(file);
            Objects.Remove(r);
            SaveObjects();
        }
    }
}
