// Stand-in for DFC (Documentum Foundation Classes) and its repository. DfClientX and the client,
// session manager and sessions it leads to answer from a repository kept in a local folder.
//
// Settings (environment variables, read when a DfClientX is created):
//   DFC_REPOSITORY_DIR  folder holding the docbases           (default <temp>/dfc-repository)
//   DFC_CHECKOUT_DIR    the client registry's checkout folder (default <temp>/dfc-checkout)
//
// Layout of DFC_REPOSITORY_DIR:
//   <docbase>/                        each sub-folder is a docbase (the docbase map lists them sorted;
//                                     names starting with '.' are ignored)
//   <docbase>/<cabinet>/              top-level folders are cabinets (dm_cabinet)
//   <docbase>/<cabinet>/<folder>/...  deeper folders are folders (dm_folder)
//   <docbase>/<cabinet>/.../<file>    files are the CURRENT content of documents (dm_document); the
//                                     file name is the object_name
//   <docbase>/.dfc/                   metadata tables, each optional
//   <docbase>/.dfc/versions/<id>      content of old (non-CURRENT) versions, by r_object_id
//
// Tables in .dfc: tab-separated text; lines starting with '#' are comments; the first other line
// names the columns (any order, missing columns take their defaults); '|' separates the values of
// repeating attributes; backslash escapes \t \n \r \| \\. Booleans are 1/0 (T/F, true/false read too).
//   users             user_name, user_login_name (default user_name), password, default_folder
//                     (default /<user_name>), r_is_group (0), user_privileges (0; 16 or more is a
//                     superuser), r_object_id (derived), user_address, ... Absent: one user dmadmin
//                     with password dmadmin. The first user is the docbase owner.
//   objects           r_object_id, path, r_object_type, owner_name, a_content_type, title, subject,
//                     keywords, authors, r_version_label, i_chronicle_id, r_lock_owner, r_lock_date,
//                     checkout_file, r_creation_date, r_creator_name, r_modify_date, r_modifier,
//                     r_access_date, owner_permit, world_permit, acl, is_private, then any custom
//                     attribute. path is the repository path (/Cabinet/Folder/name). Written back by
//                     the stand-in: a folder or file on disk without a row gets one (new 16-hex-digit
//                     id: 0c cabinet, 0b folder, 09 document; type from its depth; owner: the cabinet's
//                     user if a user has the cabinet's name, else the parent's owner, else the docbase
//                     owner; format from the extension; labels 1.0|CURRENT; owner_permit 7;
//                     world_permit 6; is_private 1 for a cabinet named after a user); rows of CURRENT
//                     objects whose folder or file is gone are dropped. Times: yyyy-MM-dd HH:mm:ss.
//   types             type_name, super_name (default dm_document). Built in: dm_sysobject >
//                     dm_document, dm_sysobject > dm_folder > dm_cabinet.
//   attributes        type_name, attr_name, attr_type (0 boolean, 1 integer, 2 string, 3 id, 4 time,
//                     5 double, or the word), attr_repeating, attr_length, label_text, is_required,
//                     not_null, read_only, is_hidden, default_value (repeating). Adds to or overrides
//                     the built-in attributes (see Repository.cs).
//   value_assistance  type_name, attr_name, value, display_value, complete, depends_on, depends_value
//                     (a row with depends_on applies only when that attribute's given value equals
//                     depends_value).
//   formats           name, dos_extension, description. Added to the built-in formats (crtext txt,
//                     pdf, msw8 doc, msw12 docx, excel8book xls, excel12book xlsx, ppt8, ppt12, html,
//                     xml, jpeg, gif, tiff, zip, acad dwg, unknown); a row with a built-in name replaces it.
//   subscriptions     user_name, object_id (an object id or a repository path): dm_relation rows of
//                     relation_name dm_subscription (parent_id = object, child_id = the user's id).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Documentum.Interop.DFC
{
    /// <summary>Stands in for the DFC installer's registration: the two registry keys
    /// DocumentumAPIFull.CheckDFCInstalled reads (32-bit view of HKEY_LOCAL_MACHINE).</summary>
    public static class DfcInstaller
    {
        public const string ClientXClsid = "{EFAC2D80-175B-11D2-9927-006097C27C31}";

        public static void Register()
        {
            using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using (var progId = machine.CreateSubKey(@"Software\Classes\Documentum.Dfc\CLSID"))
                {
                    progId.SetValue(string.Empty, ClientXClsid);
                }
                using (var clsid = machine.CreateSubKey(@"Software\Classes\CLSID\" + ClientXClsid))
                {
                    clsid.SetValue(string.Empty, "DfClientX Class");
                }
            }
        }
    }

    [ComVisible(true)]
    [Guid("EFAC2D80-175B-11D2-9927-006097C27C31")]
    [ProgId("Documentum.Dfc")]
    public class DfClientX : IDfClientX
    {
        internal readonly string RepositoryDir, CheckoutDir;

        public DfClientX()
        {
            RepositoryDir = Setting("DFC_REPOSITORY_DIR", "dfc-repository");
            CheckoutDir = Setting("DFC_CHECKOUT_DIR", "dfc-checkout");
            Directory.CreateDirectory(RepositoryDir);
            Directory.CreateDirectory(CheckoutDir);
        }

        private static string Setting(string name, string tempName)
        {
            string v = Environment.GetEnvironmentVariable(name);
            return Path.GetFullPath(string.IsNullOrEmpty(v) ? Path.Combine(Path.GetTempPath(), tempName) : v);
        }

        public IDfClient getLocalClient() => new DfClient(this);
        public IDfClientRegistry getClientRegistry() => new DfClientRegistry(CheckoutDir);
        public IDfLoginInfo getLoginInfo() => new DfLoginInfo();
        public IDfQuery getQuery() => new DfQuery();
        public IDfProperties getProperties() => new DfProperties();
        public IDfList getList() => new DfList();
        public IDfId getId(string id) => new DfId(id);
        public IDfFile getFile(string filePath) => new DfFile(filePath);
        public IDfCheckoutOperation getCheckoutOperation() => new DfCheckoutOperation(this);
        public IDfCheckinOperation getCheckinOperation() => new DfCheckinOperation(this);
        public IDfCancelCheckoutOperation getCancelCheckoutOperation() => new DfCancelCheckoutOperation(this);
        public IDfExportOperation getExportOperation() => new DfExportOperation(this);
        public IDfImportOperation getImportOperation() => new DfImportOperation(this);
    }

    public class DfClientRegistry : IDfClientRegistry
    {
        private readonly string dir;

        internal DfClientRegistry(string dir) => this.dir = dir;
        public string getCheckoutDirectory() => dir;
    }

    public class DfClient : IDfClient
    {
        internal readonly DfClientX ClientX;

        internal DfClient(DfClientX clientX) => ClientX = clientX;

        public IDfDocbaseMap getDocbaseMap()
        {
            var names = Directory.GetDirectories(ClientX.RepositoryDir).Select(Path.GetFileName)
                .Where(n => !n.StartsWith(".")).OrderBy(n => n, StringComparer.Ordinal).ToList();
            return new DfDocbaseMap(names);
        }

        public IDfSessionManager newSessionManager() => new DfSessionManager(this);
    }

    public class DfDocbaseMap : DfTypedObject, IDfDocbaseMap
    {
        private readonly List<string> names;

        internal DfDocbaseMap(List<string> names)
        {
            this.names = names;
            Cols.Add(new Col("r_docbase_name", (int)tagDfValueTypes.DF_STRING, true, names));
        }

        public int getDocbaseCount() => names.Count;
        public string getDocbaseName(int index) => names[index];
    }

    public class DfLoginInfo : IDfLoginInfo
    {
        internal string User = "", Password = "", Domain = "";

        public string getUser() => User;
        public void setUser(string u) => User = u ?? "";
        public void setPassword(string p) => Password = p ?? "";
        public void setDomain(string d) => Domain = d ?? "";
    }

    /// <summary>Keeps a copy of the identity given for each docbase; getSession checks it against the
    /// docbase's users table (login name, then user name; the password must match exactly).</summary>
    public class DfSessionManager : IDfSessionManager
    {
        private readonly DfClient client;
        private readonly Dictionary<string, DfLoginInfo> identities = new Dictionary<string, DfLoginInfo>(StringComparer.OrdinalIgnoreCase);

        internal DfSessionManager(DfClient client) => this.client = client;

        public void setIdentity(string docbase, IDfLoginInfo info)
        {
            var given = info as DfLoginInfo;
            identities[docbase ?? ""] = new DfLoginInfo { User = info?.getUser() ?? "", Password = given?.Password ?? "", Domain = given?.Domain ?? "" };
        }

        public void clearIdentity(string docbase) => identities.Remove(docbase ?? "");
        public void clearIdentities() => identities.Clear();

        public IDfSession getSession(string docbase)
        {
            if (!identities.TryGetValue(docbase ?? "", out var id))
                throw new DfException("DM_SESSION_E_NO_IDENTITY", "No identity was set for the docbase '" + docbase + "'.");
            lock (Docbase.Sync)
            {
                var db = Docbase.Load(client.ClientX.RepositoryDir, docbase);
                var user = db.UserByLogin(id.User);
                if (user == null || user["password"] != id.Password)
                    throw new DfException("DM_SESSION_E_AUTH_FAIL", "Authentication failed for user '" + id.User + "' on docbase '" + docbase + "'.");
                return new DfSession(client, db.Name, user["user_name"]);
            }
        }

        public void release(IDfSession session)
        {
            if (session is DfSession s)
                s.Released = true;
        }
    }

    /// <summary>A connection of one user to one docbase. Every call reloads the docbase from its folder
    /// under Docbase.Sync, so sessions of one process see each other's changes at once.</summary>
    public class DfSession : IDfSession
    {
        internal readonly DfClient Client;
        internal readonly string DocbaseName, UserName;
        internal bool Released;

        internal DfSession(DfClient client, string docbase, string userName)
        {
            Client = client;
            DocbaseName = docbase;
            UserName = userName;
        }

        internal T Run<T>(Func<Docbase, T> f)
        {
            lock (Docbase.Sync)
            {
                if (Released)
                    throw new DfException("DM_SESSION_E_RELEASED", "The session was released.");
                return f(Docbase.Load(Client.ClientX.RepositoryDir, DocbaseName));
            }
        }

        public IDfClient getClient() => Client;

        /// <summary>Any version of a sysobject the user may browse, or a default-value expression
        /// (expression_text) by id; throws when there is none.</summary>
        public IDfPersistentObject getObject(IDfId objectId)
        {
            string id = objectId?.getId() ?? "";
            return Run<IDfPersistentObject>(db =>
            {
                var r = db.ById(id);
                if (r != null && db.Permit(r, UserName) >= Docbase.PermitBrowse)
                    return DfSysObject.Wrap(this, db, r);
                foreach (var a in db.Types.Values.SelectMany(x => x.Own))
                {
                    for (int i = 0; i < a.Defaults.Count; i++)
                    {
                        if (ExpressionId(db, a, i) == id)
                        {
                            return new DfPersistentObject(new[]
                            {
                                new Col("r_object_id", (int)tagDfValueTypes.DF_ID, false, new[] { id }),
                                new Col("expression_text", (int)tagDfValueTypes.DF_STRING, false, new[] { a.Defaults[i] })
                            });
                        }
                    }
                }
                throw new DfException("DM_API_E_EXIST", "The object '" + id + "' does not exist or is not accessible.");
            });
        }

        private static string ExpressionId(Docbase db, AttrDef a, int index) => db.DerivedId("5a", a.Owner + "." + a.Name + "#" + index);

        /// <summary>Runs "SELECT r_object_id FROM " + qualification; the first row's id, or a null id.</summary>
        public IDfId getIdByQualification(string qualification)
        {
            return Run(db =>
            {
                var rows = new Dql(db, UserName).Run("SELECT r_object_id FROM " + qualification);
                return new DfId(rows.Count > 0 ? rows[0][0].Values.FirstOrDefault() : "0000000000000000");
            });
        }

        /// <summary>The data-dictionary description of one attribute: type_name, attr_name, label_text,
        /// is_required, not_null, read_only, is_hidden and default_value (ids of dm_expression objects).</summary>
        public IDfTypedObject getTypeDescription(string typeName, string attribute, IDfId businessPolicyId, string state)
        {
            return Run(db =>
            {
                if (!db.Types.ContainsKey(typeName ?? ""))
                    throw new DfException("DM_API_E_NO_TYPE", "The type '" + typeName + "' does not exist.");
                var a = db.AllAttrs(typeName).FirstOrDefault(x => x.Name.Equals(attribute ?? "", StringComparison.OrdinalIgnoreCase))
                    ?? throw new DfException("DM_API_E_BADATTRNAME", "The type '" + typeName + "' has no attribute '" + attribute + "'.");
                var o = new DfTypedObject();
                Func<bool, string> b = v => v ? "1" : "0";
                o.Cols.Add(new Col("type_name", (int)tagDfValueTypes.DF_STRING, false, new[] { typeName }));
                o.Cols.Add(new Col("attr_name", (int)tagDfValueTypes.DF_STRING, false, new[] { a.Name }));
                o.Cols.Add(new Col("label_text", (int)tagDfValueTypes.DF_STRING, false, new[] { a.Label ?? a.Name }));
                o.Cols.Add(new Col("is_required", (int)tagDfValueTypes.DF_BOOLEAN, false, new[] { b(a.Required) }));
                o.Cols.Add(new Col("not_null", (int)tagDfValueTypes.DF_BOOLEAN, false, new[] { b(a.NotNull) }));
                o.Cols.Add(new Col("read_only", (int)tagDfValueTypes.DF_BOOLEAN, false, new[] { b(a.ReadOnly) }));
                o.Cols.Add(new Col("is_hidden", (int)tagDfValueTypes.DF_BOOLEAN, false, new[] { b(a.Hidden) }));
                o.Cols.Add(new Col("default_value", (int)tagDfValueTypes.DF_ID, true, a.Defaults.Select((d, i) => ExpressionId(db, a, i))));
                return o;
            });
        }

        /// <summary>A new, unsaved sysobject of the type; setObjectName, link and save create it.</summary>
        public IDfPersistentObject newObject(string typeName)
        {
            return Run<IDfPersistentObject>(db =>
            {
                if (!db.Types.ContainsKey(typeName ?? ""))
                    throw new DfException("DM_API_E_NO_TYPE", "The type '" + typeName + "' does not exist.");
                string type = db.Types[typeName].Name;
                if (db.IsTypeOf(type, "dm_folder"))
                    return new DfFolder(this, db, null, type);
                return db.IsTypeOf(type, "dm_document") ? new DfDocument(this, db, null, type) : new DfSysObject(this, db, null, type);
            });
        }

        public IDfFormat getFormat(string formatName)
        {
            return Run(db =>
            {
                var f = db.Format(formatName);
                return f == null ? null : new DfFormat(f);
            });
        }

        /// <summary>The CURRENT object at a repository path (/Cabinet/Folder/name), or null.</summary>
        public IDfPersistentObject getObjectByPath(string objectPath)
        {
            return Run<IDfPersistentObject>(db =>
            {
                var r = db.ByPath(objectPath);
                return r != null && db.Permit(r, UserName) >= Docbase.PermitBrowse ? DfSysObject.Wrap(this, db, r) : null;
            });
        }

        public IDfType getType(string typeName) => Run(db => db.Types.TryGetValue(typeName ?? "", out var t) ? new DfType(db, t) : null);

        /// <summary>The session user's user_name (what DQL USER means, and what lock owners hold).</summary>
        public string getLoginUserName() => UserName;
    }
}
