/*
 * Browses a document repository through m_API so the user can pick a document to open, or a folder
 * and a file name to save to. Every navigation action rebuilds the list the same way: ResetView
 * empties ItemCache and the autocomplete names, AppendToItemCache refills them, and SetupView
 * sizes the virtual ListView. Navigation comes from the Cabinets, Home and Subscriptions buttons,
 * double-click, Enter and Move Up, and most of it goes through OpenFolder. Because the ListView is
 * virtual, RetrieveVirtualItem asks FillCache for each row, so document properties are fetched
 * only for rows that are drawn. On confirmation, HandleOpen or HandleSave fills the public
 * m_selected* fields, sets DialogResult to OK and closes; the static ms_startPath carries the last
 * folder to the next dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace JalnoTro
{
    public partial class FileSelectForm : Form
    {
        /// <summary>
        /// One entry of the file-type combo box: Name is the text shown and Extension is the value
        /// that OpenFolder passes to GetFileNames as the filter; the All Files entry uses an empty
        /// extension.
        /// </summary>
        public class FileType
        {
            public FileType(string strName, string strExtension)
            {
                m_Name = strName;
                m_Extension = strExtension;
            }
            /// <summary>
            /// Returning Name means the object shows its label wherever it is turned into text.
            /// </summary>
            override public string ToString()
            {
                return m_Name;
            }
            public string Name
            {
                get
                {
                    return m_Name;
                }
            }
            public string Extension
            {
                get
                {
                    return m_Extension;
                }
            }

            private string m_Name;
            private string m_Extension;
        };

        /// <summary>
        /// Chooses captions and behaviour: OpenMode shows the lock check box and hides New Folder,
        /// while SaveMode pre-fills the name box and shows New Folder.
        /// </summary>
        public enum Mode
        {
            OpenMode = 0,
            SaveMode = 1
        }

        private Mode m_mode;
        /// <summary>
        /// Set by OpenFolder from the write-permission check; it gates the Save button, the lock
        /// box, New Folder and the red folder text.
        /// </summary>
        private bool m_isCurrFolderWritable = false;
        /// <summary>
        /// Holds the lock box's checked state while the box is disabled for a file that cannot be
        /// checked out, so it can be restored when a lockable file is selected again.
        /// </summary>
        private bool m_cbLockLastState = true;
        /// <summary>
        /// When true, the lock box is hidden and HandleOpen always chooses read-only.
        /// </summary>
        private bool m_bNoFileLock = false;
        /// <summary>
        /// Index of the filter last applied, so comboBox1_SelectedIndexChanged reloads only on a
        /// real change; the constructor sets it to 0 together with the combo.
        /// </summary>
        private int m_cbExtensionSelInd = -1;

        private DocumentumAPI.DocumentumAPIFull m_API;

        /// <summary>
        /// Display path shown to the user, e.g. the Home label followed by "/a/b"; btnMoveUp_Click
        /// walks up by cutting this string at its last '/'.
        /// </summary>
        private string m_curFolder;
        /// <summary>
        /// Repository path of the folder OpenFolder last loaded; it stays empty until the first
        /// OpenFolder succeeds.
        /// </summary>
        private string m_curFullPath;

        /// <summary>
        /// Static, so it is shared by every dialog instance: the constructor sets it only from a
        /// non-empty startPath, and HandleOpen and HandleSave set it to the current folder on
        /// confirmation.
        /// </summary>
        private static string ms_startPath;
        /// <summary>
        /// Result for the caller after DialogResult.OK: the document's object id when opening, the
        /// typed new file name when saving.
        /// </summary>
        public string m_selectedDoc;
        /// <summary>
        /// The chosen document's path when opening, or the current folder's path when saving.
        /// </summary>
        public string m_selectedPath;
        /// <summary>
        /// Set only by HandleOpen, including the open mode it decided on.
        /// </summary>
        public DocItemMetaInfo m_selectedDocItem;

        /// <summary>
        /// Indices into imageList1, looked up by key in the constructor; IndexOfKey gives -1 for a
        /// key that is not in the list.
        /// </summary>
        private static int ImgIdxFolder;
        private static int ImgIdxCabinet;
        private static int ImgIdxLock;
        private static int ImgIdxReadOnly;

        /// <summary>
        /// Backing store of the virtual ListView; a row index is also an index into this list.
        /// </summary>
        private List<ListViewItem> ItemCache;
        /// <summary>
        /// Names in the current listing, offered as suggestions in tboxPath.
        /// </summary>
        private AutoCompleteStringCollection AutoCompleteStringData = new AutoCompleteStringCollection();

        /// <summary>
        /// Width of the first column as laid out by the designer, used as its minimum in
        /// listView1_SizeChanged.
        /// </summary>
        private int m_column0DefaultWidth = 0;

        /// <summary>
        /// InitializeComponent must run before any control is touched; the mode then decides the
        /// title, the button text and which controls are shown.
        /// </summary>
        public FileSelectForm(DocumentumAPI.DocumentumAPIFull docAPI, Mode mode, bool bNoFileLock, string startPath, string startFileName)
        {
            m_API = docAPI;
            m_mode = mode;
            m_bNoFileLock = bNoFileLock;

            InitializeComponent();

            // Clears the two designer string items so the combo holds only the FileType objects
            // bound below.
            comboBox1.Items.Clear();
            System.Collections.ArrayList fileTypeArray = new System.Collections.ArrayList();
            fileTypeArray.Add(new FileType("PDF Files (*.pdf)", "pdf"));
            fileTypeArray.Add(new FileType("All Files (*.*)", string.Empty));
            comboBox1.DisplayMember = "Name";
            comboBox1.ValueMember = "Extension";
            comboBox1.DataSource = fileTypeArray;
            // Storing the same index in m_cbExtensionSelInd keeps SelectedIndexChanged from
            // treating this first selection as a change; m_curFullPath is also still unset here,
            // so no reload happens.
            this.m_cbExtensionSelInd = comboBox1.SelectedIndex = 0;

            m_curFolder = string.Empty;
            m_curFullPath = string.Empty;

            // Read before any resize has widened the column.
            m_column0DefaultWidth = listView1.Columns[0].Width;

            ItemCache = new List<ListViewItem>();
            // ItemCache has to exist first, because ResetView clears it.
            ResetView();

            ImgIdxFolder = listView1.SmallImageList.Images.IndexOfKey("folder");
            ImgIdxCabinet = listView1.SmallImageList.Images.IndexOfKey("cabinet");
            ImgIdxLock = listView1.SmallImageList.Images.IndexOfKey("lock2");
            ImgIdxReadOnly = listView1.SmallImageList.Images.IndexOfKey("forbidden");

            // Save mode hides the box again below, so it is shown only in open mode without
            // m_bNoFileLock.
            cbLock.Visible = !m_bNoFileLock;

            if (m_mode == Mode.OpenMode)
            {
                Text = string.Format(JalnoTro.Resources.StringResources.strOpenFrom, DocumentumAPI.DocumentumAPIFull.m_ConnectorName);
                btnOpen.Text = JalnoTro.Resources.StringResources.strOpen;
                btnNewFolder.Visible = false;
                tboxPath.Text = string.Empty;
            }
            else
            {
                Text = string.Format(JalnoTro.Resources.StringResources.strSaveTo, DocumentumAPI.DocumentumAPIFull.m_ConnectorName);
                btnOpen.Text = JalnoTro.Resources.StringResources.strSave;
                cbLock.Visible = false;
                tboxPath.Text = startFileName;
                btnNewFolder.Visible = true;
            }

            // The same warning goes on three controls; OpenFolder activates ttFolder only for a
            // folder without write permission, so the tips appear only then.
            string strToolTip = JalnoTro.Resources.StringResources.strToolTipNoPermissionForFolder;
            ttFolder.SetToolTip(btnOpen, strToolTip);
            ttFolder.SetToolTip(cbLock, strToolTip);
            ttFolder.SetToolTip(txtBoxCurrentFolder, strToolTip);

            // An empty startPath keeps the value left by an earlier dialog; backslashes become '/'
            // so the path splits like the others.
            if (!string.IsNullOrEmpty(startPath))
            {
                ms_startPath = startPath.Replace('\\', '/');
            }
        }

        /// <summary>
        /// Lists every cabinet as a folder with an empty parent, so a cabinet "Finance" gets the
        /// path "/Finance". m_curFullPath and the permission state are left as they were.
        /// </summary>
        private void btnCabinets_Click(object sender, EventArgs e)
        {
            Tuple<string, string>[] cabs = m_API.GetCabinets(DocumentumAPI.CabType.CabTypeAll, "", DocumentumAPI.DocumentumAPIFull.ECPY_RESULTS_ALL);
            ResetView();
            AppendToItemCache(cabs, ImgIdxCabinet, DocItemMetaInfo.ItemTypes.Folder, string.Empty);
            SetupView();

            m_curFolder = JalnoTro.Resources.StringResources.strCabinets;
            txtBoxCurrentFolder.Text = m_curFolder;

            listView1.Invalidate();
        }

        /// <summary>
        /// Turns (name, object id) pairs into rows and skips empty names. A file keeps the parent
        /// folder as its path and its name separately, while a folder's path is the parent joined
        /// to its name: parent "/Finance" and folder "2020" give "/Finance/2020". An imgIdx of -1
        /// leaves the image unset, so FillCache can choose an icon by extension.
        /// </summary>
        void AppendToItemCache(Tuple<string, string>[] items, int imgIdx, DocItemMetaInfo.ItemTypes itemType, string strParentFolder)
        {
            foreach(var item in items)
            {
                string name = item.Item1;
                string objectid = item.Item2;
                if (name.Length > 0)
                {
                    ListViewItem lvi = new ListViewItem(name);
                    AutoCompleteStringData.Add(name);

                    if (itemType == DocItemMetaInfo.ItemTypes.File)
                    {
                        lvi.Tag = new DocItemMetaInfo(itemType, strParentFolder, name, objectid);
                    }
                    else
                    {
                        lvi.Tag = new DocItemMetaInfo(itemType, strParentFolder + "/" + name, string.Empty, objectid);
                    }
                    if (imgIdx > -1)
                    {
                        lvi.ImageIndex = imgIdx;
                    }
                    ItemCache.Add(lvi);
                }
            }
            return;
        }

        /// <summary>
        /// The display label changes only if the home folder really opened.
        /// </summary>
        private void btnHome_Click(object sender, EventArgs e)
        {
            String strFullPath = m_API.GetHomeDir();
            if (!OpenFolder(strFullPath))
                return;

            m_curFolder = JalnoTro.Resources.StringResources.strHome;
            txtBoxCurrentFolder.Text = m_curFolder;
        }

        private void btnSubscriptions_Click(object sender, EventArgs e)
        {
            ResetView();
            // Each subscribed folder is listed under its own parent path.
            foreach (string path in m_API.GetSubscriptions())
            {
                // Splits each full path at its last '/': "/Finance/Reports" gives the name
                // "Reports" and the parent "/Finance", so the folder path rebuilt in
                // AppendToItemCache is the original path; the object id is left empty.
                int idx = path.LastIndexOf('/');
                AppendToItemCache(new[] { Tuple.Create(path.Substring(idx + 1), string.Empty) }, ImgIdxFolder, DocItemMetaInfo.ItemTypes.Folder, path.Substring(0, idx));
            }
            SetupView();

            m_curFolder = JalnoTro.Resources.StringResources.strSubscriptions;
            txtBoxCurrentFolder.Text = m_curFolder;

            listView1.Invalidate();
        }

        /// <summary>
        /// The event carries no item, so the row is found from the cursor position. A folder opens
        /// and its last path segment is added to the display path; a file goes to btnOpen_Click,
        /// which works on the current selection.
        /// </summary>
        private void listView1_DoubleClick(object sender, EventArgs e)
        {
            Point cursor = Cursor.Position;
            Point relativeCursor = listView1.PointToClient(cursor);
            ListViewItem item = listView1.GetItemAt(relativeCursor.X, relativeCursor.Y);
            if (item != null)
            {
                DocItemMetaInfo docItem = (DocItemMetaInfo)item.Tag;
                if (docItem.itemType == DocItemMetaInfo.ItemTypes.Folder)
                {
                    if (!OpenFolder(docItem.fullPath))
                        return;
                    int previousIdx = docItem.fullPath.LastIndexOf('/');
                    string name = docItem.fullPath.Substring(previousIdx + 1);
                    m_curFolder = m_curFolder + "/" + name;
                    txtBoxCurrentFolder.Text = m_curFolder;
                }
                else
                {
                    btnOpen_Click(sender, e);
                }
            }
            return;
        }

        /// <summary>
        /// Checks write permission and updates the controls, fetches the folders and the filtered
        /// files, then rebuilds the list. It returns false on any exception. The finally block
        /// re-enables the form and restores the cursor on both paths, so a failure cannot leave the
        /// dialog disabled.
        /// </summary>
        private bool OpenFolder(string strParentFolder)
        {
            this.Cursor = Cursors.WaitCursor;
            this.Enabled = false;

            try
            {
                m_isCurrFolderWritable = m_API.DoesUserHaveWritePermission(strParentFolder);

                // In save mode, Save follows the folder's write permission; in open mode the name
                // box is cleared and the lock box follows the permission.
                if (m_mode == Mode.SaveMode)
                {
                    btnOpen.Enabled = m_isCurrFolderWritable;
                }
                else if (m_mode == Mode.OpenMode)
                {
                    tboxPath.Text = string.Empty;
                    cbLock.Enabled = m_isCurrFolderWritable;
                }
                ttFolder.Active = !m_isCurrFolderWritable;

                if (m_isCurrFolderWritable)
                {
                    txtBoxCurrentFolder.ForeColor = System.Drawing.SystemColors.ControlText;
                    btnNewFolder.Enabled = true;
                }
                else
                {
                    txtBoxCurrentFolder.ForeColor = System.Drawing.Color.Red;
                    btnNewFolder.Enabled = false;
                }

                Tuple<string, string>[] folders = m_API.GetFolderNames(strParentFolder, string.Empty, 50);
                // SelectedValue is the FileType's Extension, because ValueMember was set to
                // "Extension" in the constructor.
                Tuple<string,string>[] files = m_API.GetFileNames(strParentFolder, string.Empty, comboBox1.SelectedValue.ToString(), DocumentumAPI.DocumentumAPIFull.ECPY_RESULTS_ALL);

                // Both listings are fetched before the path and the view change, so if either call
                // throws, the previous folder and its list stay in place and false is returned.
                m_curFullPath = strParentFolder;

                ResetView();

                AppendToItemCache(folders, ImgIdxFolder, DocItemMetaInfo.ItemTypes.Folder, strParentFolder);
                AppendToItemCache(files, -1, DocItemMetaInfo.ItemTypes.File, strParentFolder);

                SetupView();
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                this.Enabled = true;
                listView1.Invalidate();

                this.ResetCursor();
            }
            return true;
        }

        /// <summary>
        /// Fills a row lazily and ignores indices outside the cache. A folder gets four empty
        /// subitems once; a new item holds one subitem, so the Count check keeps them from being
        /// added twice. A file's properties are fetched only once, tracked by dd.IsRetrieved, and
        /// then added as version, size, modified date and checked-out-by, in the order of the
        /// columns.
        /// </summary>
        private void FillCache(int index)
        {
            if ((index >= 0) && (index < ItemCache.Count))
            {
                DocItemMetaInfo docItem = (DocItemMetaInfo)ItemCache[index].Tag;
                if (docItem.itemType == DocItemMetaInfo.ItemTypes.Folder)
                {
                    if (ItemCache[index].SubItems.Count < 3)
                    {
                        ItemCache[index].SubItems.Add("");
                        ItemCache[index].SubItems.Add("");
                        ItemCache[index].SubItems.Add("");
                        ItemCache[index].SubItems.Add("");
                    }
                }
                else
                {
                    if (docItem.dd.IsRetrieved == false)
                    {
                        if (m_API.GetDocumentPropertiesById(docItem.ObjectID, ref docItem.dd, docItem.fullPath) == true)
                        {
                            if (docItem.IsCheckedOut())
                            {
                                // A file that is also not check-out-able gets the forbidden image
                                // below in place of this lock image.
                                ItemCache[index].StateImageIndex = ImgIdxLock;
                            }
                            ItemCache[index].SubItems.Add(docItem.version);
                            ItemCache[index].SubItems.Add(docItem.FormattedSize);
                            ItemCache[index].SubItems.Add(docItem.modifiedDate);
                            ItemCache[index].SubItems.Add(docItem.checkedOutBy);
                            if (docItem.extension.Length > 0)
                            {
                                // Icons are cached in the shared image list under the extension as
                                // key. If GetAssociatedIcon returns null, the row keeps its
                                // default image and the lookup is tried again for the next file
                                // with that extension.
                                if (!listView1.SmallImageList.Images.ContainsKey(docItem.extension))
                                {
                                    System.Drawing.Icon icon = m_API.GetAssociatedIcon(docItem.extension);
                                    if (icon != null)
                                    {
                                        listView1.SmallImageList.Images.Add(docItem.extension, icon);
                                        ItemCache[index].ImageIndex = listView1.SmallImageList.Images.IndexOfKey(docItem.extension);
                                    }
                                }
                                else
                                {
                                    ItemCache[index].ImageIndex = listView1.SmallImageList.Images.IndexOfKey(docItem.extension);
                                }
                            }

                            // DocItemMetaInfo is a value type, so docItem is a copy of the boxed Tag;
                            // the properties filled through ref docItem.dd are lost unless the copy is
                            // stored back here.
                            ItemCache[index].Tag = docItem;
                            // A file the current user cannot check out is marked with the
                            // forbidden image, and its tooltip says whether it lacks write
                            // permission or is locked.
                            if (docItem.CanCheckOut(m_API.CurrentRepositoryUser()) == false)
                            {
                                ItemCache[index].StateImageIndex = ImgIdxReadOnly;
                                ItemCache[index].ToolTipText = JalnoTro.Resources.StringResources.strDocIsReadOnly;
                                if (docItem.IsReadOnly())
                                {
                                    ItemCache[index].ToolTipText += " " + JalnoTro.Resources.StringResources.strNoWritePermission;
                                }
                                else
                                {
                                    ItemCache[index].ToolTipText += " " + JalnoTro.Resources.StringResources.strDocLocked;
                                }
                            }
                        }
                        return;
                    }
                    return;
                }
            }
            return;
        }

        /// <summary>
        /// In open mode the first row is selected and its name copied into the name box.
        /// Autocomplete is attached only when the list is non-empty.
        /// </summary>
        private void SetupView()
        {
            listView1.VirtualListSize = ItemCache.Count;
            if (ItemCache.Count > 0)
            {
                if (m_mode == Mode.OpenMode)
                {
                    listView1.SelectedIndices.Clear();
                    listView1.SelectedIndices.Add(0);
                    tboxPath.Text = ItemCache[0].Text;
                }
                tboxPath.AutoCompleteCustomSource = AutoCompleteStringData;
            }
            return;
        }

        /// <summary>
        /// Autocomplete is detached before its collection is cleared, and the virtual size drops to
        /// 0 before the cache empties, so the ListView asks for no row that is gone.
        /// </summary>
        private void ResetView()
        {
            tboxPath.AutoCompleteCustomSource = null;
            AutoCompleteStringData.Clear();
            listView1.VirtualListSize = 0;
            ItemCache.Clear();
        }

        /// <summary>
        /// Works on the display path. "Home/a/b" becomes "Home/a"; the first '/' is at 4, so "/a"
        /// is joined to the home directory and opened. "Home/a" becomes "Home", which has no '/',
        /// so the Home button runs. A start path "/Finance/x" becomes "/Finance" and opens as it
        /// stands, but "/Finance" becomes "", which matches no label, so nothing happens.
        /// </summary>
        private void btnMoveUp_Click(object sender, EventArgs e)
        {
            int idx = m_curFolder.LastIndexOf('/');
            if (idx > -1)
            {
                m_curFolder = m_curFolder.Substring(0, idx);
                idx = m_curFolder.IndexOf('/');
                if (idx == -1)
                {
                    if (String.Compare(m_curFolder, JalnoTro.Resources.StringResources.strHome) == 0)
                    {
                        btnHome_Click(null, null);
                    }
                    else if (String.Compare(m_curFolder, JalnoTro.Resources.StringResources.strCabinets) == 0)
                    {
                        btnCabinets_Click(null, null);
                    }
                    else if (String.Compare(m_curFolder, JalnoTro.Resources.StringResources.strSubscriptions) == 0)
                    {
                        btnSubscriptions_Click(null, null);
                    }
                }
                else
                {
                    string strPath = m_curFolder.Substring(idx);
                    if (m_curFolder.StartsWith(JalnoTro.Resources.StringResources.strHome))
                    {
                        strPath = m_API.GetHomeDir() + strPath;
                    }
                    if (!OpenFolder(strPath))
                        return;

                    txtBoxCurrentFolder.Text = m_curFolder;
                }
            }
        }

        /// <summary>
        /// Open mode uses the selected row and asks for read-write only if the lock box is checked.
        /// Save mode looks for a row named exactly like the typed text: FindItemWithText with
        /// prefix search off goes through listView1_SearchForVirtualItem, which matches without
        /// regard to case.
        /// </summary>
        private void btnOpen_Click(object sender, EventArgs e)
        {
            if (m_mode == Mode.OpenMode)
            {
                if (listView1.SelectedIndices.Count > 0)
                {
                    DocItemMetaInfo docItem = (DocItemMetaInfo)ItemCache[listView1.SelectedIndices[0]].Tag;
                    HandleOpen(docItem, cbLock.Checked ? DMSConnector.OpenMode.OPEN_READWRITE : DMSConnector.OpenMode.OPEN_READONLY);   
                }
            }
            else
            {
                ListViewItem item = null;
                if (ItemCache.Count > 0)
                {
                    item = listView1.FindItemWithText(tboxPath.Text, false, 0, false);
                }
                DocItemMetaInfo? docItem = item != null ? (DocItemMetaInfo)item.Tag : (DocItemMetaInfo?)null;

                HandleSave(tboxPath.Text, docItem);
            }
        }

        /// <summary>
        /// Reloads only after a folder has been opened and when the index really changed; the new
        /// index is stored even when OpenFolder fails.
        /// </summary>
        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(m_curFullPath) && (m_cbExtensionSelInd != comboBox1.SelectedIndex))
            {
                OpenFolder(m_curFullPath);
                m_cbExtensionSelInd = comboBox1.SelectedIndex;
            }
        }

        /// <summary>
        /// The first listing loads when the form is shown: with no start path the home folder
        /// opens, otherwise the start path serves as both the repository path and the display path.
        /// </summary>
        private void OpenForm_Shown(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(ms_startPath))
            {
                btnHome_Click(null, null);
            }
            else
            {
                if (!OpenFolder(ms_startPath))
                    return;
                m_curFolder = ms_startPath;
                txtBoxCurrentFolder.Text = m_curFolder;
            }
        }

        /// <summary>
        /// A folder is opened in place and the dialog stays open; a file ends the dialog with OK.
        /// </summary>
        private bool HandleOpen(DocItemMetaInfo docItem, DMSConnector.OpenMode openMode)
        {
            if (docItem.itemType == DocItemMetaInfo.ItemTypes.Folder)
            {
                if (!OpenFolder(docItem.fullPath))
                    return false;
                int previousIdx = docItem.fullPath.LastIndexOf('/');
                string name = docItem.fullPath.Substring(previousIdx + 1);
                m_curFolder = m_curFolder + "/" + name;
                txtBoxCurrentFolder.Text = m_curFolder;
            }
            else
            {
                // Remembers the current folder for the next dialog.
                ms_startPath = m_curFullPath;
                m_selectedDoc = docItem.ObjectID;
                m_selectedPath = docItem.fullPath;
                m_selectedDocItem = docItem;
                // Read-only wins whenever locking is turned off, the folder is not writable, or
                // the box is unchecked; only otherwise is the caller's mode kept.
                m_selectedDocItem.openMode = (m_bNoFileLock || !m_isCurrFolderWritable || !cbLock.Checked) ? DMSConnector.OpenMode.OPEN_READONLY : openMode;

                DialogResult = DialogResult.OK;
                Close();
            }
            return true;
        }

        /// <summary>
        /// A matching folder is opened, a matching existing file is refused with a message, and a
        /// new non-empty name closes the dialog with OK and the current folder as m_selectedPath.
        /// </summary>
        private bool HandleSave(string newFileName, DocItemMetaInfo? docItem)
        {
            if (docItem != null && docItem.Value.itemType == DocItemMetaInfo.ItemTypes.Folder)
            {
                if (!OpenFolder(docItem.Value.fullPath))
                    return false;
                int previousIdx = docItem.Value.fullPath.LastIndexOf('/');
                string name = docItem.Value.fullPath.Substring(previousIdx + 1);
                m_curFolder = m_curFolder + "/" + name;
                txtBoxCurrentFolder.Text = m_curFolder;
            }
            else if (docItem != null)
            {
                DmsNetCommon.MUI_MessageBox.Show(JalnoTro.Resources.StringResources.strCannotOverwrite, DocumentumAPI.DocumentumAPIFull.m_ConnectorName, MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                return false;
            }
            else 
            {
                if (string.IsNullOrEmpty(newFileName))
                {
                    DmsNetCommon.MUI_MessageBox.Show(JalnoTro.Resources.StringResources.strMsgFileNameEmpty, DocumentumAPI.DocumentumAPIFull.m_ConnectorName, MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                    return false;
                }

                ms_startPath = m_curFullPath;
                m_selectedDoc = newFileName;
                m_selectedPath = m_curFullPath;
                DialogResult = DialogResult.OK;
                Close();
            }
            return true;
        }

        /// <summary>
        /// Reads the current selection rather than e.Item, and ignores events that leave nothing
        /// selected.
        /// </summary>
        private void listView1_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            if (listView1.SelectedIndices.Count == 0)
            {
                return;
            }

            ListViewItem item = ItemCache[listView1.SelectedIndices[0]];
            if (item != null)
            {
                // In save mode a folder without write permission keeps Save off for its files.
                btnOpen.Enabled = m_mode != Mode.SaveMode || m_isCurrFolderWritable || ((DocItemMetaInfo)item.Tag).itemType == DocItemMetaInfo.ItemTypes.Folder;
                DocItemMetaInfo docItem = (DocItemMetaInfo)item.Tag;
                if (docItem.itemType == DocItemMetaInfo.ItemTypes.File)
                {
                    // The lock box is enabled only for a file that can be checked out and is a
                    // valid work file. The Enabled checks make state change only when the box
                    // switches, so the saved m_cbLockLastState is not overwritten by the forced
                    // unchecked value.
                    if (docItem.CanCheckOut(m_API.CurrentRepositoryUser()) && docItem.IsValidWorkFile())
                    {
                        if (!cbLock.Enabled)
                        {
                            cbLock.Enabled = true;
                            cbLock.Checked = m_cbLockLastState;
                        }
                    }
                    else
                    {
                        if (cbLock.Enabled)
                        {
                            cbLock.Enabled = false;
                            m_cbLockLastState = cbLock.Checked;
                            cbLock.Checked = false;
                        }
                    }
                    // A file puts its name in the box in both modes; a folder does so only in open
                    // mode, so a typed save name survives browsing.
                    tboxPath.Text = docItem.fileName;
                }
                else
                {
                    if (m_mode == Mode.OpenMode)
                    {
                        tboxPath.Text = item.Text;
                    }
                }
            }
            return;
        }

        private void CheckLocalFile(ref DocItemMetaInfo docItem)
        {
            if (docItem.CheckLocalFile())
            {
            }
        }

        /// <summary>
        /// Empty text is ignored. Enter finds the row whose name equals the text, ignoring case,
        /// and handles it as Open or Save would; in open mode a name with no row does nothing.
        /// </summary>
        private void tboxPath_KeyDown(object sender, KeyEventArgs e)
        {
            if (string.IsNullOrEmpty(tboxPath.Text))
            {
                return;
            }

            if (e.KeyCode == Keys.Return)
            {
                if (m_mode == Mode.OpenMode)
                {
                    ListViewItem item = null;
                    if (ItemCache.Count > 0)
                    {
                        item = listView1.FindItemWithText(tboxPath.Text, false, 0, false);
                    }
                    if (item != null)
                    {
                        DocItemMetaInfo docItem = (DocItemMetaInfo)item.Tag;
                        HandleOpen(docItem, cbLock.Checked ? DMSConnector.OpenMode.OPEN_READWRITE : DMSConnector.OpenMode.OPEN_READONLY);
                    }
                }
                else
                {
                    ListViewItem item = null;
                    if (ItemCache.Count > 0)
                    {
                        item = listView1.FindItemWithText(tboxPath.Text, false, 0, false);
                    }
                    DocItemMetaInfo? docItem = item != null ? (DocItemMetaInfo)item.Tag : (DocItemMetaInfo?)null;

                    HandleSave(tboxPath.Text, docItem);
                }
            }
        }

        /// <summary>
        /// Adds a placeholder folder row under the current folder with an empty object id, selects
        /// it and starts label editing. The folder itself is created in listView1_AfterLabelEdit,
        /// and label editing is turned on only for this.
        /// </summary>
        private void btnNewFolder_Click(object sender, EventArgs e)
        {
            if (m_isCurrFolderWritable)
            {
                ListViewItem item = new ListViewItem(JalnoTro.Resources.StringResources.strNewFolder);
                item.Tag = new DocItemMetaInfo(DocItemMetaInfo.ItemTypes.Folder, m_curFullPath, "", string.Empty);
                item.ImageIndex = ImgIdxFolder;
                ItemCache.Add(item);

                listView1.VirtualListSize = ItemCache.Count;
                listView1.Invalidate();

                listView1.LabelEdit = true;
                listView1.SelectedIndices.Clear();
                listView1.SelectedIndices.Add(ItemCache.Count - 1);
                listView1.EnsureVisible(ItemCache.Count - 1);
                item.BeginEdit();
            }
        }

        delegate void RemoveItemDelegate(ListViewItem item);
        /// <summary>
        /// Removes a row and shrinks the virtual list so its size matches ItemCache again.
        /// </summary>
        void RemoveItem(ListViewItem item)
        {
            ItemCache.Remove(item);
            listView1.VirtualListSize = ItemCache.Count;
            listView1.Invalidate();
        }

        /// <summary>
        /// An empty or null label, as a cancelled edit gives, leaves without creating anything.
        /// </summary>
        private void listView1_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Label))
            {
                return;
            }

            if ((e.Item < 0) && (e.Item >= ItemCache.Count))
            {
                return;
            }

            // If any row already has the name (ignoring case), OK restarts editing, Cancel removes
            // the placeholder, and the label is rejected.
            ListViewItem sameNameItem = listView1.FindItemWithText(e.Label, false, 0, false);
            if (sameNameItem != null)
            {
                if (DmsNetCommon.MUI_MessageBox.Show(JalnoTro.Resources.StringResources.strSameNameExists, DocumentumAPI.DocumentumAPIFull.m_ConnectorName, MessageBoxButtons.OKCancel, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1) == DialogResult.OK)
                {
                    ItemCache[e.Item].BeginEdit();
                }
                else
                {
                    // The new folder's row is removed. The removal is queued with BeginInvoke so the
                    // list is not changed inside its own label-edit notification.
                    listView1.BeginInvoke(new RemoveItemDelegate(RemoveItem), new object[]{ ItemCache[e.Item] });
                }
                e.CancelEdit = true;
            }
            else
            {
                DocItemMetaInfo docItem = (DocItemMetaInfo)ItemCache[e.Item].Tag;
                // On success the placeholder's stored path becomes parent + "/" + label, so
                // opening the row goes into the new folder; on failure the row is removed after a
                // message.
                if (m_API.CreateFolder(e.Label, docItem.parentFolder))
                {
                    docItem.parentFolder = docItem.parentFolder + "/" + e.Label;
                    // Write the changed copy back into Tag, because docItem is a copy of the
                    // value-type Tag and the new path would otherwise be lost.
                    ItemCache[e.Item].Tag = docItem;
                }
                else
                {
                    DmsNetCommon.MUI_MessageBox.Show(JalnoTro.Resources.StringResources.strFailedToCreateFolder, DocumentumAPI.DocumentumAPIFull.m_ConnectorName, MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                    listView1.BeginInvoke(new RemoveItemDelegate(RemoveItem), new object[] { ItemCache[e.Item] });
                }
                listView1.LabelEdit = false;
            }
        }

        /// <summary>
        /// Fills the row lazily just before it is handed to the ListView; indices past the cache
        /// are not answered.
        /// </summary>
        private void listView1_RetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
        {
            if (e.ItemIndex < ItemCache.Count)
            {
                FillCache(e.ItemIndex);
                e.Item = ItemCache[e.ItemIndex];
            }
        }

        /// <summary>
        /// Scans forward from StartIndex, by prefix or by whole name, ignoring case; when nothing
        /// matches, e.Index stays as the ListView set it.
        /// </summary>
        private void listView1_SearchForVirtualItem(object sender, SearchForVirtualItemEventArgs e)
        {
            for (int idx = e.StartIndex; idx < ItemCache.Count; ++idx)
            {
                if (e.IsPrefixSearch)
                {
                    if (ItemCache[idx].Text.StartsWith(e.Text, StringComparison.CurrentCultureIgnoreCase))
                    {
                        e.Index = idx;
                        break;
                    }
                }
                else if (string.Compare(ItemCache[idx].Text, e.Text, StringComparison.CurrentCultureIgnoreCase) == 0)
                {
                    e.Index = idx;
                    break;
                }
            }
        }

        /// <summary>
        /// Enter on a folder row opens it as a double-click does; on a file it runs btnOpen_Click.
        /// </summary>
        private void listView1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                if (listView1.SelectedIndices.Count > 0)
                {
                    ListViewItem item = ItemCache[listView1.SelectedIndices[0]];
                    if (item != null)
                    {
                        DocItemMetaInfo docItem = (DocItemMetaInfo)item.Tag;
                        if (docItem.itemType == DocItemMetaInfo.ItemTypes.Folder)
                        {
                            if (!OpenFolder(docItem.fullPath))
                                return;
                            int previousIdx = docItem.fullPath.LastIndexOf('/');
                            string name = docItem.fullPath.Substring(previousIdx + 1);
                            m_curFolder = m_curFolder + "/" + name;
                            txtBoxCurrentFolder.Text = m_curFolder;
                        }
                        else
                        {
                            btnOpen_Click(sender, e);
                        }
                    }
                }
            }
        }

        bool Resizing = false;
        /// <summary>
        /// Gives the first column whatever width the other columns leave. Example: client width 600
        /// and columns 200+60+80+120+100=560 give diff = 200 + 40 = 240, so column 0 becomes 240. A
        /// result below the designer width is raised to that width.
        /// </summary>
        private void listView1_SizeChanged(object sender, EventArgs e)
        {
            if (Resizing == false)   // this flag is used to prevent the recursive calls to this handler
            {
                Resizing = true;
                var listView1 = sender as ListView;
                if (listView1 != null)
                {
                    int WidthUsed = 0;
                    int diff;
                    
                    for (int i = 0; i < listView1.Columns.Count; i++)
                        WidthUsed += listView1.Columns[i].Width; // we need to get the sum of widths before resize
                    
                    diff = listView1.Columns[0].Width + (listView1.ClientRectangle.Width - WidthUsed);
                    if (diff != listView1.Columns[0].Width)
                    {
                        if (diff < m_column0DefaultWidth)
                        {
                            // we need to set the columns width here
                            listView1.Columns[0].Width = m_column0DefaultWidth;
                        }
                        else
                        {
                            listView1.Columns[0].Width = diff;
                        }
                    }
                }
            }
            Resizing = false;
        }
    }
}
