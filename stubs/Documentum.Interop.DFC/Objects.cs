// Stand-in for DFC (Documentum Foundation Classes) and its repository: typed and persistent objects
// (sysobjects, documents, folders, formats, types), validators, value assistance, version policy,
// ids, times, lists, properties and local files, all computed from the folder-backed docbase.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Documentum.Interop.DFC
{
    /// <summary>
    /// Models repository objects as ordered lists of name-and-values columns looked up
    /// case-insensitively. A sysobject keeps a copy of its stored row, buffers attribute edits and
    /// a pending content file, and sends each save, lock, checkin or content read through the
    /// session to the docbase. After a save, lock, checkin or content read, it reloads its columns,
    /// permit and next version labels from the row stored afterwards.
    /// </summary>
    internal sealed class Col
    {
        public string Name;
        public int Type = (int)tagDfValueTypes.DF_STRING;
        public bool Rep;
        public List<string> Values = new List<string>();

        public Col(string name, int type, bool rep, IEnumerable<string> values)
        {
            Name = name;
            Type = type;
            Rep = rep;
            Values = values.ToList();
        }
    }

    /// <summary>Attributes by name (case-insensitive), in order.</summary>
    public class DfTypedObject : IDfTypedObject
    {
        internal List<Col> Cols = new List<Col>();

        internal Col Find(string name) => Cols.FirstOrDefault(c => c.Name.Equals(name ?? "", StringComparison.OrdinalIgnoreCase));
        internal virtual Col C(string name) => Find(name) ?? throw new DfException("DM_API_E_BADATTRNAME", "Bad attribute name '" + name + "' for this object.");
        public virtual IDfId getObjectId() => new DfId(Find("r_object_id")?.Values.FirstOrDefault() ?? "");
        public string getString(string attrName) => C(attrName).Values.FirstOrDefault() ?? "";
        public bool getBoolean(string attrName) => Docbase.Bool(getString(attrName));

        public int getInt(string attrName)
        {
            var c = C(attrName);
            string s = c.Values.FirstOrDefault() ?? "";
            if (c.Type == (int)tagDfValueTypes.DF_BOOLEAN)
                return Docbase.Bool(s) ? 1 : 0;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? (int)d : 0;
        }

        public double getDouble(string attrName) => double.TryParse(getString(attrName), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
        public IDfId getId(string attrName) => new DfId(getString(attrName));
        public IDfTime getTime(string attrName) => new DfTime(getString(attrName));
        public int getValueCount(string attrName) => C(attrName).Values.Count;

        public string getRepeatingString(string attrName, int index)
        {
            var v = C(attrName).Values;
            if (index < 0 || index >= v.Count)
                throw new DfException("DM_API_E_BADINDEX", "Index " + index + " out of range for '" + attrName + "'.");
            return v[index];
        }

        public IDfId getRepeatingId(string attrName, int index) => new DfId(getRepeatingString(attrName, index));
        public string getAllRepeatingStrings(string attrName, string separator) => string.Join(separator ?? ",", C(attrName).Values);
        public int getAttrCount() => Cols.Count;
        public int findAttrIndex(string attrName) => Cols.FindIndex(c => c.Name.Equals(attrName ?? "", StringComparison.OrdinalIgnoreCase));
        public bool hasAttr(string attrName) => Find(attrName) != null;
        public int getAttrDataType(string attrName) => C(attrName).Type;
        public bool isAttrRepeating(string attrName) => C(attrName).Rep;
    }

    /// <summary>A repository object that is not a sysobject (format, type, user, default-value expression).</summary>
    public class DfPersistentObject : DfTypedObject, IDfPersistentObject
    {
        internal DfPersistentObject(IEnumerable<Col> cols) => Cols = cols.ToList();
    }

    public class DfSysObject : DfPersistentObject, IDfSysObject
    {
        internal readonly DfSession Session;
        internal Rec Rec;                 // snapshot of the stored row; null until a new object is saved
        internal string Type;
        private Rec changes = new Rec();
        private string linkPath;
        internal string PendingFile;
        private int permit;
        private string[] nextLabels = { "2.0", "1.1", "1.0" };

        internal DfSysObject(DfSession session, Docbase db, Rec rec, string type)
            : base(new Col[0])
        {
            Session = session;
            Type = type;
            if (rec != null)
                Refresh(db, rec);
            else
            {
                Cols = db.AllAttrs(type).Select(a => new Col(a.Name, a.Type, a.Repeating, new string[0])).ToList();
                C("r_object_type").Values = new List<string> { type };
                C("owner_name").Values = new List<string> { session.UserName };
                permit = Docbase.PermitDelete;
            }
        }

        internal static DfSysObject Wrap(DfSession session, Docbase db, Rec rec)
        {
            string type = rec["r_object_type"];
            if (db.IsFolder(rec))
                return new DfFolder(session, db, rec, type);
            return db.IsTypeOf(type, "dm_document") ? new DfDocument(session, db, rec, type) : new DfSysObject(session, db, rec, type);
        }

        internal static List<Col> RowOf(Docbase db, Rec rec)
        {
            var defs = db.AllAttrs(rec["r_object_type"]);
            var cols = defs.Select(a => new Col(a.Name, a.Type, a.Repeating, db.Values(rec, a.Name))).ToList();
            foreach (var c in cols.Where(c => !c.Rep && c.Values.Count == 0))
            {
                // single-valued attributes always hold a value, as in Documentum
                c.Values.Add(c.Type == (int)tagDfValueTypes.DF_ID ? "0000000000000000" : c.Type == (int)tagDfValueTypes.DF_BOOLEAN
                    || c.Type == (int)tagDfValueTypes.DF_INTEGER || c.Type == (int)tagDfValueTypes.DF_DOUBLE ? "0" : "");
            }
            var hidden = new[] { "path", "checkout_file", "acl" };
            foreach (var kv in rec.A.Where(kv => !hidden.Contains(kv.Key) && !defs.Any(a => a.Name.Equals(kv.Key, StringComparison.OrdinalIgnoreCase))))
                cols.Add(new Col(kv.Key, (int)tagDfValueTypes.DF_STRING, kv.Value.Count > 1, kv.Value));
            return cols;
        }

        internal void Refresh(Docbase db, Rec rec)
        {
            Rec = rec.Clone();
            Type = rec["r_object_type"];
            Cols = RowOf(db, rec);
            changes = new Rec();
            permit = db.Permit(rec, Session.UserName);
            nextLabels = db.NextLabels(rec);
        }

        internal string Id => Rec?["r_object_id"] ?? "";

        /// <summary>Reloads the docbase, finds this object's current row and runs f on both.</summary>
        internal T OnStored<T>(Func<Docbase, Rec, T> f)
        {
            return Session.Run(db =>
            {
                if (Rec == null)
                    throw new DfException("DM_API_E_NOT_SAVED", "The new object has not been saved yet.");
                var r = db.Existing(Id);
                var result = f(db, r);
                Refresh(db, db.Existing(Id));
                return result;
            });
        }

        private void Set(string attrName, IEnumerable<string> values, bool append)
        {
            var c = C(attrName);
            if (c.Name.StartsWith("r_") || c.Name.StartsWith("i_"))
                throw new DfException("DM_API_E_READ_ONLY", "The attribute '" + attrName + "' is read only.");
            var list = values.Select(v => Normalize(c, v)).ToList();
            c.Values = append ? c.Values.Concat(list).ToList() : list;
            changes.A[c.Name] = new List<string>(c.Values);
        }

        private static string Normalize(Col c, string v)
        {
            v = v ?? "";
            switch ((tagDfValueTypes)c.Type)
            {
                case tagDfValueTypes.DF_BOOLEAN:
                    return Docbase.Bool(v) ? "1" : "0";
                case tagDfValueTypes.DF_INTEGER:
                    if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                        throw new DfException("DM_API_E_BADVALUE", "'" + v + "' is not an integer (" + c.Name + ").");
                    return n.ToString(CultureInfo.InvariantCulture);
                default:
                    return v;
            }
        }

        public void appendInt(string attrName, int value) => Set(attrName, new[] { value.ToString(CultureInfo.InvariantCulture) }, true);
        public void appendString(string attrName, string value) => Set(attrName, new[] { value }, true);
        public void setInt(string attrName, int value) => Set(attrName, new[] { value.ToString(CultureInfo.InvariantCulture) }, false);
        public void setString(string attrName, string value) => Set(attrName, new[] { value }, false);
        public void setObjectName(string objectName) => setString("object_name", objectName);
        public string getObjectName() => getString("object_name");
        public string getTypeName() => Type;

        /// <summary>Links a new object into a folder, given by path or by id.</summary>
        public void link(string folderSpec)
        {
            // In DFC, link also works on saved objects and can put one object in several folders.
            // Here a saved object throws, and a new object keeps only the last folder linked,
            // since each call overwrites linkPath.
            if (Rec != null)
                throw new DfException("DM_SYSOBJECT_E_LINK", "This stand-in keeps each object in one folder; link works on new objects only.");
            linkPath = Session.Run(db =>
            {
                var f = DfId.Looks(folderSpec) ? db.ById(folderSpec) : db.ByPath(folderSpec);
                if (f == null || !db.IsFolder(f))
                    throw new DfException("DM_SYSOBJECT_E_NO_FOLDER", "The folder '" + folderSpec + "' does not exist.");
                return f["path"];
            });
        }

        /// <summary>Creates a new object, or stores changed attributes and content (the lock is released).</summary>
        public void save()
        {
            if (Rec == null)
            {
                Session.Run(db =>
                {
                    var draft = new Rec();
                    foreach (var c in Cols.Where(c => c.Values.Count > 0))
                        draft.A[c.Name] = new List<string>(c.Values);
                    var r = db.Create(draft, linkPath ?? "", Session.UserName, PendingFile);
                    Refresh(db, r);
                    return r;
                });
            }
            else if (changes.A.Count > 0 || PendingFile != null)
            {
                var ch = changes;
                OnStored((db, r) => db.Save(Id, ch, Session.UserName, PendingFile));
            }
            PendingFile = null;
        }

        public string getTitle() => getString("title");
        public string getSubject() => getString("subject");
        public string getAuthors(int index) => getRepeatingString("authors", index);
        public int getAuthorsCount() => getValueCount("authors");
        public string getKeywords(int index) => getRepeatingString("keywords", index);
        public int getKeywordsCount() => getValueCount("keywords");
        public IDfTime getCreationDate() => getTime("r_creation_date");
        public IDfTime getModifyDate() => getTime("r_modify_date");
        public string getModifier() => getString("r_modifier");
        public IDfTime getAccessDate() => getTime("r_access_date");
        public IDfTime getRetentionDate() => getTime("i_retain_until");
        public string getContentType() => getString("a_content_type");
        public double getContentSize() => getDouble("r_content_size");
        public string getStorageType() => getString("a_storage_type");
        public string getOwnerName() => getString("owner_name");
        public string getLockOwner() => getString("r_lock_owner");
        public IDfTime getLockDate() => getTime("r_lock_date");
        public string getVersionLabel(int index) => getRepeatingString("r_version_label", index);
        public int getVersionLabelCount() => getValueCount("r_version_label");
        public string getCreatorName() => getString("r_creator_name");

        /// <summary>No lifecycles in this stand-in: always "".</summary>
        public string getCurrentStateName() => "";
        public int getPermit() => permit;

        public void checkout()
        {
            OnStored((db, r) =>
            {
                db.Lock(r, Session.UserName, null);
                return r;
            });
        }

        public void cancelCheckout() => OnStored((db, r) => db.Unlock(r, Session.UserName));

        /// <summary>Checks in a new version (content from setFile, else unchanged) as the next minor
        /// version unless versionLabels holds a numeric label; returns the new version's id.</summary>
        public IDfId checkin(bool fRetainLock, string versionLabels)
        {
            var n = OnStored((db, r) => db.Checkin(r, Session.UserName, fRetainLock, versionLabels, tagDfCheckinMinorMajorTypes.DF_CHECKIN_NEXT_MINOR, PendingFile));
            PendingFile = null;
            changes = new Rec();
            return new DfId(n["r_object_id"]);
        }

        public bool isCheckedOut() => getLockOwner().Length > 0;
        public IDfVersionPolicy getVersionPolicy() => new DfVersionPolicy(nextLabels[0], nextLabels[1], nextLabels[2]);

        /// <summary>Writes the content to fileName (its folder is created) and returns fileName.</summary>
        public string getFile(string fileName)
        {
            return OnStored((db, r) =>
            {
                if (db.Permit(r, Session.UserName) < Docbase.PermitRead)
                    throw new DfException("DM_SYSOBJECT_E_NO_READ_ACCESS", "No read permission on '" + r["path"] + "'.");
                string dir = Path.GetDirectoryName(fileName);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                File.Copy(db.ContentFile(r), fileName, true);
                return fileName;
            });
        }

        public void setFile(string fileName)
        {
            if (!File.Exists(fileName))
                throw new DfException("DM_SYSOBJECT_E_FILE_NOT_FOUND", "The file '" + fileName + "' does not exist.");
            PendingFile = fileName;
        }

        public IDfFormat getFormat()
        {
            return Session.Run(db =>
            {
                var f = db.Format(getContentType());
                return f == null ? null : new DfFormat(f);
            });
        }
    }

    public class DfDocument : DfSysObject, IDfDocument
    {
        internal DfDocument(DfSession session, Docbase db, Rec rec, string type)
            : base(session, db, rec, type)
        {
        }
    }

    public class DfFolder : DfSysObject, IDfFolder
    {
        internal DfFolder(DfSession session, Docbase db, Rec rec, string type)
            : base(session, db, rec, type)
        {
        }
    }

    public class DfFormat : DfPersistentObject, IDfFormat
    {
        /// <summary>
        /// A real dm_format object has more attributes, such as mime_type. Here only these four
        /// columns exist, so any other name given to the typed-object getters throws
        /// DM_API_E_BADATTRNAME.
        /// </summary>
        internal DfFormat(Rec f)
            : base(new[]
            {
                new Col("r_object_id", (int)tagDfValueTypes.DF_ID, false, f.All("r_object_id")),
                new Col("name", (int)tagDfValueTypes.DF_STRING, false, f.All("name")),
                new Col("dos_extension", (int)tagDfValueTypes.DF_STRING, false, f.All("dos_extension")),
                new Col("description", (int)tagDfValueTypes.DF_STRING, false, f.All("description"))
            })
        {
        }

        public string getDOSExtension() => getString("dos_extension");
    }

    public class DfType : DfPersistentObject, IDfType
    {
        private readonly List<AttrDef> attrs;
        private readonly List<string> chain;
        private readonly List<Rec> valueAssist;

        internal DfType(Docbase db, TypeDef td)
            : base(new Col[0])
        {
            attrs = db.AllAttrs(td.Name);
            chain = db.Chain(td.Name);
            valueAssist = db.ValueAssist;
            // The real dm_type object also carries attributes such as attr_type, attr_length and
            // attr_repeating. This stub exposes only these four columns, so getString and the
            // other typed-object getters throw DM_API_E_BADATTRNAME for those names.
            Cols = new List<Col>
            {
                new Col("r_object_id", (int)tagDfValueTypes.DF_ID, false, new[] { db.DerivedId("03", td.Name) }),
                new Col("name", (int)tagDfValueTypes.DF_STRING, false, new[] { td.Name }),
                new Col("super_name", (int)tagDfValueTypes.DF_STRING, false, new[] { td.Super ?? "" }),
                new Col("attr_name", (int)tagDfValueTypes.DF_STRING, true, attrs.Select(a => a.Name))
            };
        }

        private AttrDef A(string attrName)
        {
            return attrs.FirstOrDefault(a => a.Name.Equals(attrName ?? "", StringComparison.OrdinalIgnoreCase))
                ?? throw new DfException("DM_API_E_BADATTRNAME", "The type " + chain[0] + " has no attribute '" + attrName + "'.");
        }

        public int getTypeAttrCount() => attrs.Count;

        public string getTypeAttrNameAt(int index)
        {
            if (index < 0 || index >= attrs.Count)
                throw new DfException("DM_API_E_BADINDEX", "Attribute index " + index + " out of range.");
            return attrs[index].Name;
        }

        public int getTypeAttrDataType(string attrName) => A(attrName).Type;
        public bool isTypeAttrRepeating(string attrName) => A(attrName).Repeating;
        public int getTypeAttrLength(string attrName) => A(attrName).Length;
        public string getTypeAttrDescription(string attrName) => A(attrName).Label ?? A(attrName).Name;
        /// <summary>
        /// DFC picks the validator by the lifecycle policy id and state it is given. This stub
        /// ignores both arguments and always builds a validator from the type's super-type chain
        /// and the docbase's value-assistance rows.
        /// </summary>
        public IDfValidator getTypeValidator(IDfId policyId, string state) => new DfValidator(chain, valueAssist);
    }

    /// <summary>Value assistance from the value_assistance table, for the type or its nearest super type
    /// that has rows for the attribute.</summary>
    public class DfValidator : IDfValidator
    {
        private readonly List<string> chain;
        private readonly List<Rec> rows;

        internal DfValidator(List<string> chain, List<Rec> rows)
        {
            this.chain = chain;
            this.rows = rows;
        }

        private List<Rec> Rows(string attrName)
        {
            foreach (var t in chain)
            {
                var r = rows.Where(x => x["type_name"].Equals(t, StringComparison.OrdinalIgnoreCase)
                    && x["attr_name"].Equals(attrName ?? "", StringComparison.OrdinalIgnoreCase)).ToList();
                if (r.Count > 0)
                    return r;
            }
            return new List<Rec>();
        }

        public bool hasValueAssistance(string attrName) => Rows(attrName).Count > 0;

        public IDfProperties getValueAssistanceDependencies(string attrName)
        {
            var p = new DfProperties();
            foreach (var d in Rows(attrName).Select(r => r["depends_on"]).Where(d => d.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
                p.putList(d, new DfList());
            return p;
        }

        public IDfValueAssistance getValueAssistance(string attrName, IDfProperties dependentValues)
        {
            var props = dependentValues as DfProperties;
            var chosen = Rows(attrName).Where(r => r["depends_on"].Length == 0
                || (props != null && props.Values(r["depends_on"]).Contains(r["depends_value"]))).ToList();
            return new DfValueAssistance(chosen);
        }
    }

    public class DfValueAssistance : IDfValueAssistance
    {
        private readonly List<Rec> rows;

        internal DfValueAssistance(List<Rec> rows) => this.rows = rows;

        public IDfList getActualValues()
        {
            var l = new DfList();
            foreach (var v in rows.Select(r => r["value"]).Distinct())
                l.appendString(v);
            return l;
        }

        public string getDisplayValue(string actualValue) => rows.FirstOrDefault(r => r["value"] == actualValue)?["display_value"] ?? "";

        /// <summary>True when every row of the list has complete = 1.</summary>
        public bool isListComplete() => rows.Count > 0 && rows.All(r => Docbase.Bool(r["complete"]));
    }

    public class DfVersionPolicy : IDfVersionPolicy
    {
        private readonly string major, minor, same;

        internal DfVersionPolicy(string major, string minor, string same)
        {
            this.major = major;
            this.minor = minor;
            this.same = same;
        }

        public string getNextMajorLabel() => major;
        public string getNextMinorLabel() => minor;
        public string getSameLabel() => same;
    }

    public class DfId : IDfId
    {
        private readonly string id;

        public DfId(string id) => this.id = id ?? "";
        internal static bool Looks(string s) => s != null && Regex.IsMatch(s, "^[0-9a-fA-F]{16}$");
        public string getId() => id;
        public bool isNull() => id.Trim('0').Length == 0;
        public string toString() => id;
        public override string ToString() => id;
        public bool isObjectId() => Looks(id) && !isNull();
    }

    /// <summary>A time stored as "yyyy-MM-dd HH:mm:ss"; asString takes DFC patterns (yyyy, yy, mm,
    /// dd, hh, mi, ss, mon, month); "" gives mm/dd/yyyy hh:mi:ss.</summary>
    public class DfTime : IDfTime
    {
        private readonly DateTime? value;

        public DfTime(string text)
        {
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
                value = d;
        }

        public string asString(string pattern)
        {
            if (value == null)
                return "nulldate";
            if (string.IsNullOrEmpty(pattern))
                pattern = "mm/dd/yyyy hh:mi:ss";
            var map = new Dictionary<string, string> { { "yyyy", "yyyy" }, { "yy", "yy" }, { "month", "MMMM" }, { "mon", "MMM" }, { "mm", "MM" }, { "dd", "dd" }, { "hh", "HH" }, { "mi", "mm" }, { "ss", "ss" } };
            return Regex.Replace(pattern, "yyyy|yy|month|mon|mm|dd|hh|mi|ss|.", m => map.TryGetValue(m.Value.ToLowerInvariant(), out string f)
                ? value.Value.ToString(f, CultureInfo.InvariantCulture) : m.Value, RegexOptions.IgnoreCase);
        }

        public bool isNullDate() => value == null;
    }

    public class DfList : IDfList
    {
        internal readonly List<object> Items = new List<object>();

        public int appendString(string value)
        {
            Items.Add(value ?? "");
            return Items.Count - 1;
        }

        public int appendInt(int value)
        {
            Items.Add(value);
            return Items.Count - 1;
        }

        internal void Append(object value) => Items.Add(value);
        public object get(int index) => Items[index];
        public string getString(int index) => Convert.ToString(Items[index], CultureInfo.InvariantCulture);
        public int getCount() => Items.Count;
    }

    public class DfProperties : IDfProperties
    {
        private readonly List<KeyValuePair<string, IDfList>> lists = new List<KeyValuePair<string, IDfList>>();

        public void putList(string propertyName, IDfList propertyValue)
        {
            lists.RemoveAll(kv => kv.Key.Equals(propertyName, StringComparison.OrdinalIgnoreCase));
            lists.Add(new KeyValuePair<string, IDfList>(propertyName, propertyValue ?? new DfList()));
        }

        public IDfList getProperties()
        {
            var l = new DfList();
            foreach (var kv in lists)
                l.appendString(kv.Key);
            return l;
        }

        internal List<string> Values(string propertyName)
        {
            var list = lists.FirstOrDefault(kv => kv.Key.Equals(propertyName, StringComparison.OrdinalIgnoreCase)).Value;
            var values = new List<string>();
            for (int i = 0; list != null && i < list.getCount(); i++)
                values.Add(list.getString(i));
            return values;
        }
    }

    public class DfFile : IDfFile
    {
        public DfFile(string filePath) => FullPath = filePath ?? "";

        public string FullPath { get; }

        public bool exists() => File.Exists(FullPath);
        public override string ToString() => FullPath;
    }
}
