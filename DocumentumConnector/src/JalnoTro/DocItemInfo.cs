/*
 * Describes a repository folder or file and maps it to a local working copy. A wrapped
 * DocumentumDocument supplies the version, checkout, owner, title and size values through its
 * attribute dictionary. Path properties derive a repository path from parentFolder and fileName,
 * and a local path under the static _userLocalDocumentPath root. Serialize writes the struct as an
 * XML sidecar beside the local copy. CheckLocalFile reads that sidecar into a separate instance
 * and compares it with the current attributes to set the three meta flags. Because this is a
 * struct, CheckLocalFile and Deserialize change only the copy they are called on.
 */
using System;
using System.Runtime.Serialization;
using System.Xml;
using System.IO;
using DocumentumAPI;

namespace JalnoTro
{
    [Serializable]
    public struct DocItemMetaInfo
    {
        public enum ItemTypes { Folder, File }
        public ItemTypes itemType;
        public DMSConnector.OpenMode openMode;
        public string parentFolder;
        public string fileName;
        /// <summary>
        /// Shared by every instance and used as the prefix of localFolder, so set it before reading
        /// local paths. It is joined with no separator added, so a root of C:\Docs\ plus Cab\X1\
        /// gives C:\Docs\Cab\X1\.
        /// </summary>
        public static string _userLocalDocumentPath;
        //meta properties
        private bool _hasLocalCopy;
        /// <summary>
        /// These flags are set only by CheckLocalFile and start out false.
        /// </summary>
        private bool _isLocalCheckedOut;
        private bool _isLocalSameAsServer;

        /// <summary>
        /// openMode defaults to read-write and every meta flag starts false.
        /// </summary>
        public DocItemMetaInfo(DocItemMetaInfo.ItemTypes _itemType, string _parentFolder, string _fileName, string oId)
        {
            itemType = _itemType;
            parentFolder = _parentFolder;
            fileName = _fileName;
            openMode = DMSConnector.OpenMode.OPEN_READWRITE;
            //meta properties
            _hasLocalCopy = false;
            _isLocalCheckedOut = false;
            _isLocalSameAsServer = false;
            dd = new DocumentumDocument("");
            objectID = oId;
        }

        public bool hasLocalCopy
        {
            get { return _hasLocalCopy; }
        }

        public bool isLocalCheckedOut
        {
            get { return _isLocalCheckedOut; }
        }

        public bool isLocalSameAsServer
        {
            get { return _isLocalSameAsServer; ; }
        }

        /// <summary>
        /// Every attribute-based property below reads from this field, so callers replace it to
        /// bind real document data.
        /// </summary>
        public DocumentumDocument dd;
        private string objectID;
        public string ObjectID
        {
            get { return objectID; }
        }
        public string documentID
        {
            get { return dd.DocumentID; }
        }
        public string extension
        {
            get { return dd.DosExtension; }
        }
        /// <summary>
        /// Each attribute key is looked up by casting the DocAttributes value to int and using it
        /// as an index into DocAttributeNames.
        /// </summary>
        public string version { get { return dd.Attributes[DocumentumAPIFull.DocAttributeNames[(int)DocumentumAPIFull.DocAttributes.DD_ATTR_VERSION]]; } }
        public string checkedOutDate
        {
            get { return dd.Attributes[DocumentumAPIFull.DocAttributeNames[(int)DocumentumAPIFull.DocAttributes.DD_ATTR_CHECKEDOUT]]; }
            set { dd.Attributes[DocumentumAPIFull.DocAttributeNames[(int)DocumentumAPIFull.DocAttributes.DD_ATTR_CHECKEDOUT]] = value; }
        }

        public string checkedOutBy { get { return dd.Attributes[DocumentumAPIFull.DocAttributeNames[(int)DocumentumAPIFull.DocAttributes.DD_ATTR_CHECKEDOUTBY]]; } }
        public string owner { get { return dd.Attributes[DocumentumAPIFull.DocAttributeNames[(int)DocumentumAPIFull.DocAttributes.DD_ATTR_OWNER]]; } }
        public string modifiedDate { get { return dd.Attributes[DocumentumAPIFull.DocAttributeNames[(int)DocumentumAPIFull.DocAttributes.DD_ATTR_MODIFIED]]; } }
        public string FormattedSize
        {
            get
            {
                int size = dd.Size;
                string retval;
                // Integer division picks the unit. For 3145728 bytes it gives 3 MB, for 1536 bytes
                // 1536/1024 = 1 gives KB, and the {0:0} format rounds 1.5 to "2 KB".
                if (size / (1048576) > 0)
                {
                    // Up to two decimals are kept, so 1572864 bytes shows as "1.5 MB".
                    retval = string.Format("{0:0.##} MB", size / 1048576.0);
                }
                else if (size / (1024) > 0)
                {
                    retval = string.Format("{0:0} KB", size / 1024.0);
                }
                else
                {
                    retval = string.Format("{0:0} B", size);
                }
                return retval;
            }
        }

        public bool IsCheckedOut()
        {
            // The item counts as checked out when the checkout date attribute is non-empty.
            return checkedOutDate.Length > 0;
        }
        public string Title
        {
            get
            {
                string displayTitle = dd.Attributes[DocumentumAPIFull.DocAttributeNames[(int)DocumentumAPIFull.DocAttributes.DD_ATTR_TITLE]];//title
                // With no title attribute the file name is used instead. The DOS extension is
                // stripped from it, so "report.docx" with ".docx" becomes "report", but a ".pdf"
                // name keeps its extension.
                if (string.IsNullOrEmpty(displayTitle))
                {
                    displayTitle = fileName;
                    //file name
                    if (string.Compare(extension, ".pdf", StringComparison.OrdinalIgnoreCase) != 0)//pdf is not in our dos extension.
                    {
                        if (displayTitle.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                        {
                            displayTitle = fileName.Remove(fileName.Length - extension.Length);
                        }
                    }
                }
                return displayTitle;
            }
        }

        public string fullPath
        {
            get
            {
                // A file joins folder and name, so "/Cab/Sub" and "a.pdf" give "/Cab/Sub/a.pdf". A
                // folder returns parentFolder itself.
                return itemType == ItemTypes.File ? (parentFolder + "/" + fileName) : parentFolder;
            }
        }

        public string localPath
        {
            get
            {
                // An empty result, returned for a missing ObjectID or for a folder, makes
                // Serialize do nothing and CheckLocalFile return false.
                if (string.IsNullOrEmpty(ObjectID)) return string.Empty;
                if (itemType == ItemTypes.File)
                {
                    string relativeFolder = string.Empty;
                    if (!string.IsNullOrEmpty(parentFolder))
                    {
                        relativeFolder = parentFolder.Trim(new char[] { '/' }).Replace('/', '\\') + "\\";
                    }
                    // The extension is appended only when the name lacks it, ignoring case. "plan"
                    // with ".pdf" becomes "plan.pdf", while "plan.PDF" stays as it is.
                    if (string.IsNullOrEmpty(extension) || fileName.EndsWith(extension,StringComparison.OrdinalIgnoreCase))
                    {
                        return localFolder + fileName;
                    }
                    else
                    {//name ends with a different extension append
                        return localFolder + fileName + extension;
                    }
                }
                else return string.Empty;
            }
        }
        public string localFolder
        {
            get
            {
                string localFolder = string.Empty;
                if (!string.IsNullOrEmpty(parentFolder))
                {
                    // Each object gets its own subfolder named after its ObjectID. "/Cab/Sub/"
                    // with ObjectID "X1" gives "Cab\Sub\X1\". With an empty parentFolder, files
                    // sit directly in the root.
                    localFolder = parentFolder.Trim(new char[] { '/' }).Replace('/', '\\') + "\\" + ObjectID + "\\";
                }
                return DocItemMetaInfo._userLocalDocumentPath + localFolder;
            }
        }

        public string localMetaInfo
        {
            get
            {
                if (itemType == ItemTypes.File)
                {
                    // The sidecar sits next to the local copy with ".xml" appended, for example
                    // "a.pdf.xml".
                    return localPath + ".xml";
                }
                else return string.Empty;
            }
        }

        public bool CanCheckOut(string currentUser)
        {
            // Checkout is allowed when nobody holds the item, or the same user does by ordinal,
            // case-sensitive comparison, and the document is not read-only.
            return (string.IsNullOrEmpty(checkedOutBy) || checkedOutBy == currentUser) && !dd.IsReadOnly;
        }
        public bool IsReadOnly()
        {
            return dd.IsReadOnly;
        }
        public bool IsValidWorkFile()
        {
            //helper method to encapsulate a valid work file extension or extensions
            return string.Compare(extension, ".pdf", StringComparison.OrdinalIgnoreCase) == 0;
        }

        //does nothing to a meta info that hasn't been checked out yet
        public void Serialize()
        {
            // FileMode.Create overwrites any existing sidecar. The local folder must already
            // exist, because FileStream does not create directories.
            if (!string.IsNullOrEmpty(localPath))
            {
                FileStream fs = new FileStream(localMetaInfo, FileMode.Create);
                // Construct a DataContractSerializer to serialize an object graph.
                try
                {
                    DataContractSerializer serializer = new DataContractSerializer(typeof(DocItemMetaInfo));
                    serializer.WriteObject(fs, this);
                }
                catch (Exception e)
                {
                    throw e;
                }
                finally
                {
                    // The finally block closes the stream whether or not writing succeeded.
                    fs.Close();
                }
            }
        }

        public bool Deserialize(string fromFile)
        {
            // The file is opened outside the try, so a missing file throws instead of returning
            // false.
            FileStream fs = new FileStream(fromFile, FileMode.Open);
            XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(fs, new XmlDictionaryReaderQuotas());
            try
            {
                DataContractSerializer serializer = new DataContractSerializer(typeof(DocItemMetaInfo));

                // Assigning to this replaces every field, including dd and the private flags. On
                // failure the fields stay as they were and false is returned.
                this = (DocItemMetaInfo)serializer.ReadObject(reader, true);
            }
            catch (Exception)
            {
                //serialization failed current field data may still be valid
                return false;
            }
            finally
            {
                reader.Close();
                fs.Close();
            }
            return true;
        }
        public bool CheckLocalFile()
        {
            // The flags are reset first, so stale true values never survive a check that fails.
            _hasLocalCopy = false;
            _isLocalSameAsServer = false;
            _isLocalCheckedOut = false;
            if (itemType == ItemTypes.File && !string.IsNullOrEmpty(localPath))
            {
                if (File.Exists(localPath) && File.Exists(localMetaInfo))
                {
                    // The sidecar is read into a separate instance, so the current
                    // attribute-derived fields are kept for comparison. Any difference in path,
                    // owner or version, such as "1.0" against "1.1", marks the local copy as not
                    // matching.
                    DocItemMetaInfo di = new DocItemMetaInfo();
                    if (di.Deserialize(localMetaInfo))
                    {
                        _hasLocalCopy = true;
                        _isLocalSameAsServer = (di.fullPath == fullPath && di.owner == owner && di.version == version);
                        // This reflects the checkout state recorded in the sidecar, not the
                        // current one.
                        _isLocalCheckedOut = di.IsCheckedOut();
                        return true;
                    }
                    else return false;
                }
            }
            return false;
        }
    }


}

namespace JalnoTro
{
    /// <summary>
    /// Bundles the options chosen for a save: method, target names and paths, version label and
    /// description.
    /// </summary>
    public class DocItemSaveInfo
    {
        public SaveMethod saveMethod;
        public bool onClose;
        public string saveAsLocalFile;
        public string saveAsServerFileName;
        public string saveAsServerPath;
        public string nextVersion;
        public string versionLabel;
        public string description;
        /// <summary>
        /// Exactly one of these four methods is carried in saveMethod.
        /// </summary>
        public enum SaveMethod
        {
            UndoCheckout,
            SaveAsNextMinor,
            SaveAsNextMajor,
            SaveAsNewDoc
        }
    }
}
