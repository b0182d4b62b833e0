// Stand-in for DFC (Documentum Foundation Classes) and its repository: the checkout, checkin,
// cancel-checkout, export and import operations, their nodes and their error lists.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Documentum.Interop.DFC
{
    /// <summary>
    /// Operations here run against the local-folder docbase of this stub, not against a Documentum
    /// Content Server as DFC's do. Each add wraps a typed object in a node. execute runs the
    /// subclass's Run for each node, and every failure is appended to the error list.
    /// </summary>
    public class DfOperationError : IDfOperationError
    {
        internal DfOperationError(IDfOperationNode node, Exception e)
        {
            Node = node;
            Exception = e;
        }

        public IDfOperationNode Node { get; }

        public Exception Exception { get; }

        public string getMessage() => Exception.Message;
    }

    public class DfOperationNode : IDfOperationNode
    {
        internal readonly object Obj;
        internal string FilePath;
        internal IDfId NewId;

        internal DfOperationNode(object obj) => Obj = obj;

        internal DfSysObject Sys => Obj as DfSysObject;

        public object getObject() => Obj;
        public IDfId getObjectId() => Sys?.getObjectId() ?? new DfId("");
        public string getFilePath() => FilePath ?? "";
    }

    public class DfCheckoutNode : DfOperationNode, IDfCheckoutNode
    {
        internal DfCheckoutNode(object obj)
            : base(obj)
        {
        }
    }

    public class DfCheckinNode : DfOperationNode, IDfCheckinNode
    {
        internal DfCheckinNode(object obj)
            : base(obj)
        {
        }

        public IDfId getNewObjectId() => NewId ?? new DfId("0000000000000000");
    }

    public class DfCancelCheckoutNode : DfOperationNode, IDfCancelCheckoutNode
    {
        internal DfCancelCheckoutNode(object obj)
            : base(obj)
        {
        }
    }

    public class DfExportNode : DfOperationNode, IDfExportNode
    {
        internal DfExportNode(object obj)
            : base(obj)
        {
        }

        public void setFilePath(string newFilePath) => FilePath = newFilePath;
    }

    public class DfImportNode : DfOperationNode, IDfImportNode
    {
        internal string NewName, DocType, Format;

        internal DfImportNode(string file)
            : base(new DfFile(file))
        {
            FilePath = file;
        }

        public void setNewObjectName(string newObjectName) => NewName = newObjectName;

        /// <summary>Object type of the new document (default dm_document).</summary>
        public void setDocType(string docType) => DocType = docType;

        /// <summary>Format of the new document (default: from the local file's extension).</summary>
        public void setFormat(string format) => Format = format;
    }

    /// <summary>Runs each node; a node that fails adds an IDfOperationError to getErrors and execute
    /// returns false. Errors stay listed until resetErrors.</summary>
    public abstract class DfOperation : IDfOperation
    {
        internal readonly DfClientX ClientX;
        internal readonly List<DfOperationNode> Nodes = new List<DfOperationNode>();
        private DfList errors = new DfList();

        internal DfOperation(DfClientX clientX) => ClientX = clientX;

        internal abstract DfOperationNode Node(object newObject);

        internal abstract void Run(DfOperationNode node);

        /// <summary>Returns null for an object this operation cannot take.</summary>
        public IDfOperationNode add(object newObject)
        {
            var n = Node(newObject);
            if (n != null)
                Nodes.Add(n);
            return n;
        }

        public bool execute()
        {
            bool ok = Nodes.Count > 0;
            foreach (var n in Nodes)
            {
                try
                {
                    Run(n);
                }
                catch (Exception e)
                {
                    errors.Append(new DfOperationError(n, e));
                    ok = false;
                }
            }
            if (Nodes.Count == 0)
                errors.Append(new DfOperationError(null, new DfException("DM_OPERATION_E_NO_NODES", "Nothing was added to the operation.")));
            return ok;
        }

        public IDfList getErrors() => errors;
        public void resetErrors() => errors = new DfList();

        /// <summary>
        /// This does nothing for checkout, checkin, cancel-checkout and export. DFC's abort instead
        /// tries to undo the steps an operation has already done. Only the import operation below
        /// overrides it.
        /// </summary>
        public virtual void abort()
        {
        }

        public IDfList getNodes()
        {
            var l = new DfList();
            Nodes.ForEach(l.Append);
            return l;
        }

        internal static string InDir(string dir, string name)
        {
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }
    }

    /// <summary>Locks each object for the session user; with download (the default) writes its content
    /// as &lt;destination&gt;/&lt;object_name&gt; (destination default: the client registry's checkout
    /// directory).</summary>
    public class DfCheckoutOperation : DfOperation, IDfCheckoutOperation
    {
        private string dir;
        private bool download = true;

        internal DfCheckoutOperation(DfClientX clientX)
            : base(clientX)
        {
        }

        internal override DfOperationNode Node(object newObject) => newObject is DfSysObject ? new DfCheckoutNode(newObject) : null;

        internal override void Run(DfOperationNode node)
        {
            var sys = node.Sys;
            sys.OnStored((db, r) =>
            {
                string file = download ? InDir(dir ?? ClientX.CheckoutDir, db.Values(r, "object_name")[0]) : null;
                db.Lock(r, sys.Session.UserName, file);
                if (file != null)
                {
                    File.Copy(db.ContentFile(r), file, true);
                    node.FilePath = file;
                }
                return r;
            });
        }

        public void setDestinationDirectory(string dirPath) => dir = dirPath;
        public void setDownloadContent(bool downloadContent) => download = downloadContent;
    }

    /// <summary>Checks in a new version of each object: content from the object's setFile, else from
    /// the file its checkout wrote, else unchanged.</summary>
    public class DfCheckinOperation : DfOperation, IDfCheckinOperation
    {
        private string labels = "";
        private bool keepLocal, retainLock;
        private int version = tagDfCheckinMinorMajorTypes.DF_CHECKIN_NEXT_MINOR;

        internal DfCheckinOperation(DfClientX clientX)
            : base(clientX)
        {
        }

        internal override DfOperationNode Node(object newObject) => newObject is DfSysObject ? new DfCheckinNode(newObject) : null;

        internal override void Run(DfOperationNode node)
        {
            var sys = node.Sys;
            var n = sys.OnStored((db, r) =>
            {
                string local = r["checkout_file"];
                string source = sys.PendingFile ?? (local.Length > 0 && File.Exists(local) ? local : null);
                var created = db.Checkin(r, sys.Session.UserName, retainLock, labels, version, source);
                if (!retainLock && !keepLocal && sys.PendingFile == null && source != null)
                    File.Delete(source);
                node.FilePath = source;
                return created;
            });
            sys.PendingFile = null;
            node.NewId = new DfId(n["r_object_id"]);
        }

        public void setVersionLabels(string newVersionLabels) => labels = newVersionLabels ?? "";
        public void setKeepLocalFile(bool keepFile) => keepLocal = keepFile;
        public void setRetainLock(bool retain) => retainLock = retain;
        public void setCheckinVersion(int checkinVersion) => version = checkinVersion;
    }

    /// <summary>Releases each lock; unless told to keep it, deletes the local file the checkout wrote.</summary>
    public class DfCancelCheckoutOperation : DfOperation, IDfCancelCheckoutOperation
    {
        private bool keepLocal;

        internal DfCancelCheckoutOperation(DfClientX clientX)
            : base(clientX)
        {
        }

        internal override DfOperationNode Node(object newObject) => newObject is DfSysObject ? new DfCancelCheckoutNode(newObject) : null;

        internal override void Run(DfOperationNode node)
        {
            var sys = node.Sys;
            string local = sys.OnStored((db, r) => db.Unlock(r, sys.Session.UserName));
            node.FilePath = local;
            if (!keepLocal && local.Length > 0 && File.Exists(local))
                File.Delete(local);
        }

        public void setKeepLocalFile(bool keepFile) => keepLocal = keepFile;
    }

    /// <summary>Writes each object's content to its node's file path (default: the checkout directory
    /// and the object name).</summary>
    public class DfExportOperation : DfOperation, IDfExportOperation
    {
        internal DfExportOperation(DfClientX clientX)
            : base(clientX)
        {
        }

        internal override DfOperationNode Node(object newObject) => newObject is DfSysObject ? new DfExportNode(newObject) : null;

        internal override void Run(DfOperationNode node)
        {
            node.FilePath = node.FilePath ?? InDir(ClientX.CheckoutDir, node.Sys.getObjectName());
            node.Sys.getFile(node.FilePath);
        }
    }

    /// <summary>Creates a new document in the destination folder from each local file (IDfFile or path),
    /// named by setNewObjectName (default: the file name), with the numeric label of setVersionLabels
    /// (default 1.0), its symbolic labels and CURRENT.</summary>
    public class DfImportOperation : DfOperation, IDfImportOperation
    {
        private DfSession session;
        private IDfId folderId;
        private string labels = "";
        private bool keepLocal = true;
        private readonly DfList created = new DfList();

        internal DfImportOperation(DfClientX clientX)
            : base(clientX)
        {
        }

        internal override DfOperationNode Node(object newObject)
        {
            string file = newObject is DfFile f ? f.FullPath : newObject as string;
            return file != null ? new DfImportNode(file) : null;
        }

        internal override void Run(DfOperationNode node)
        {
            var n = (DfImportNode)node;
            if (session == null || folderId == null)
                throw new DfException("DM_IMPORT_E_SETUP", "Set the session and the destination folder before execute.");
            if (!File.Exists(n.FilePath))
                throw new DfException("DM_IMPORT_E_FILE_NOT_FOUND", "The file '" + n.FilePath + "' does not exist.");
            var doc = session.Run(db =>
            {
                var folder = db.ById(folderId.getId());
                if (folder == null || !db.IsFolder(folder))
                    throw new DfException("DM_IMPORT_E_NO_FOLDER", "The destination folder '" + folderId.getId() + "' does not exist.");
                var given = labels.Split(',').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
                var draft = new Rec();
                draft["object_name"] = n.NewName ?? Path.GetFileName(n.FilePath);
                draft["r_object_type"] = n.DocType ?? "dm_document";
                draft["a_content_type"] = n.Format ?? db.FormatForFile(n.FilePath);
                draft.A["r_version_label"] = new[] { given.FirstOrDefault(Docbase.IsNumericLabel) ?? "1.0" }
                    .Concat(given.Where(l => !Docbase.IsNumericLabel(l))).Union(new[] { "CURRENT" }).ToList();
                if (!db.Types.ContainsKey(draft["r_object_type"]) || !db.IsTypeOf(draft["r_object_type"], "dm_document"))
                    throw new DfException("DM_IMPORT_E_BAD_TYPE", "'" + draft["r_object_type"] + "' is not a document type.");
                return DfSysObject.Wrap(session, db, db.Create(draft, folder["path"], session.UserName, n.FilePath));
            });
            created.Append(doc);
            n.NewId = doc.getObjectId();
            if (!keepLocal)
                File.Delete(n.FilePath);
        }

        /// <summary>Removes the documents this operation imported.</summary>
        public override void abort()
        {
            foreach (var doc in created.Items.OfType<DfSysObject>())
            {
                session.Run(db =>
                {
                    db.Destroy(doc.Id);
                    return 0;
                });
            }
            created.Items.Clear();
        }

        public IDfList getNewObjects() => created;
        public void setSession(IDfSession importSession) => session = importSession as DfSession;
        public void setVersionLabels(string newVersionLabels) => labels = newVersionLabels ?? "";
        public void setKeepLocalFile(bool keepFile) => keepLocal = keepFile;
        public void setDestinationFolderId(IDfId destinationFolderId) => folderId = destinationFolderId;
    }
}
