/*
 * Lets the user browse a DMS through two caller callbacks, one listing connections as id/text
 * pairs and one returning a folder's items by connection id and folder id. The user picks files to
 * open or a place to save. The caller's path collection is shared and edited in place: entering a
 * folder appends to it, Up and a connection change cut it back, and every listing reads its last
 * item. The Open/Save button, Enter, and activating a row all go through Choose, which either
 * enters a folder or sets SelectedItems and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DmsNetCommon.GenericTypes;
using DmsNetCommon.IconHelper;

namespace DmsNetCommon.Forms.ContentPicker
{
    /// <summary>
    /// The Open/Save picker of the connectors. It lists the connections and the content of the
    /// current folder through the caller's callbacks, moves down into folders and up again
    /// (changing the caller's path collection in place), and returns the chosen files, or in save
    /// mode the chosen destination: an existing file, or a new item named as typed in the current
    /// folder.
    /// </summary>
    public class ContentPickerWindow : Form
    {
        private readonly bool saveMode;
        private readonly bool foldersOnly;
        /// <summary>
        /// This is the caller's own collection, so after the dialog it holds the last folder
        /// listed.
        /// </summary>
        private readonly PathItemCollection currentPath;
        private readonly Func<string, string, Dictionary<string, DMSItem>> getFolderContent;
        private readonly ComboBox connections = new ComboBox { Name = "connections", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
        private readonly Label pathLabel = new Label { Name = "path", Dock = DockStyle.Top };
        private readonly ListView items = new ListView { Name = "items", View = View.Details, FullRowSelect = true, HideSelection = false, Dock = DockStyle.Fill, ShowItemToolTips = true };
        private readonly TextBox nameBox = new TextBox { Name = "name", Dock = DockStyle.Bottom };

        public ContentPickerWindow(string connectorName, IconName icon, bool saveMode, string connectionId,
                                   ref PathItemCollection currentPath, string itemName, bool multiSelect, bool foldersOnly,
                                   Func<Dictionary<string, string>> getConnections,
                                   Func<string, string, Dictionary<string, DMSItem>> getFolderContent)
        {
            this.saveMode = saveMode;
            this.foldersOnly = foldersOnly;
            this.currentPath = currentPath;
            this.getFolderContent = getFolderContent;

            Text = connectorName;
            ClientSize = new System.Drawing.Size(520, 400);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            items.MultiSelect = multiSelect;
            items.Columns.Add("Name", 260);
            items.Columns.Add("Modified", 130);
            items.Columns.Add("Size", 100);
            nameBox.Text = itemName;
            nameBox.Visible = saveMode;

            var up = new Button { Name = "up", Text = "Up", Dock = DockStyle.Top };
            var ok = new Button { Name = "ok", Text = saveMode ? "Save" : "Open", Dock = DockStyle.Bottom };
            var cancel = new Button { Name = "cancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.Add(items);
            Controls.Add(pathLabel);
            Controls.Add(up);
            Controls.Add(connections);
            Controls.Add(nameBox);
            Controls.Add(ok);
            Controls.Add(cancel);

            foreach (var connection in getConnections())
                connections.Items.Add(connection);
            // Each entry is a KeyValuePair of id and display text. The combo box shows the Value,
            // and CurrentConnection casts the entry back to read the Key.
            connections.DisplayMember = "Value";
            // The selection is set before the handler below is attached, and
            // SelectionChangeCommitted is raised only by user changes, so this line lists nothing.
            // The Load handler does the first listing.
            CurrentConnection = connectionId;

            // Switching connection keeps only the first path item and lists it for the new
            // connection.
            connections.SelectionChangeCommitted += (s, e) => GoToFolder(1);
            // For example, a path of 3 items keeps 2. At the root the depth is 0, which GoToFolder
            // raises to 1, so the root is simply listed again.
            up.Click += (s, e) => GoToFolder(this.currentPath.Items.Count - 1);
            items.ItemActivate += (s, e) => Choose();
            items.SelectedIndexChanged += (s, e) =>
            {
                var file = SelectedListItems().FirstOrDefault(i => i.ItemType == DMSItem.Type.FILE);
                // Selecting a file in save mode copies its name into the name box, so Save targets
                // that file. With several rows selected, the first file is used.
                if (saveMode && file != null)
                    nameBox.Text = file.Name;
            };
            ok.Click += (s, e) => Choose();
            Load += (s, e) => ListFolder();
        }

        public IntPtr OwnerHandle { get; set; }

        /// <summary>
        /// The id of the selected connection.
        /// </summary>
        public string CurrentConnection
        {
            get { return connections.SelectedItem == null ? null : ((KeyValuePair<string, string>)connections.SelectedItem).Key; }
            set
            {
                // An unknown or null id matches nothing, so FirstOrDefault yields a pair with a
                // null key, which is not in the list and leaves the index at -1.
                connections.SelectedItem = connections.Items.Cast<KeyValuePair<string, string>>().FirstOrDefault(c => c.Key == value);
                // In that case the first connection is chosen. With no connections the getter
                // returns null, and ListFolder then shows an empty list.
                if (connections.SelectedIndex < 0 && connections.Items.Count > 0)
                    connections.SelectedIndex = 0;
            }
        }

        public string CurrentDocName
        {
            get { return nameBox.Text; }
            set { nameBox.Text = value; }
        }

        public List<DMSItem> SelectedItems { get; private set; } = new List<DMSItem>();

        public new bool? ShowDialog()
        {
            // Returns true only for OK, so Cancel or closing the window gives false and never
            // null.
            DialogResult result = OwnerHandle != IntPtr.Zero ? ShowDialog(new WindowWrapper(OwnerHandle)) : base.ShowDialog();
            return result == DialogResult.OK;
        }

        private IEnumerable<DMSItem> SelectedListItems()
        {
            return items.SelectedItems.Cast<ListViewItem>().Select(i => (DMSItem)i.Tag);
        }

        /// <summary>
        /// Keeps the first <paramref name="depth"/> folders of the path (at least the root) and
        /// lists the last of them.
        /// </summary>
        private void GoToFolder(int depth)
        {
            int keep = Math.Max(depth, 1);
            // For example, with 4 items and depth 2, RemoveRange(2, 2) leaves the root and its
            // first subfolder.
            currentPath.Items.RemoveRange(keep, currentPath.Items.Count - keep);
            ListFolder();
        }

        private void ListFolder()
        {
            pathLabel.Text = currentPath.FullPathString;
            items.Items.Clear();
            if (CurrentConnection == null)
                return;
            // Folders come first because false sorts before true, then items are ordered by name,
            // ignoring case in the current culture. With foldersOnly set, files are dropped.
            var content = getFolderContent(CurrentConnection, currentPath.Items[currentPath.Items.Count - 1].FolderId).Values
                .Where(i => !foldersOnly || i.ItemType == DMSItem.Type.FOLDER)
                .OrderBy(i => i.ItemType == DMSItem.Type.FILE).ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase);
            foreach (DMSItem item in content)
            {
                bool isFile = item.ItemType == DMSItem.Type.FILE;
                // Folders are shown in brackets with no size. A file with no size shows 0 bytes.
                // The Tag keeps the DMSItem for SelectedListItems and Choose.
                var row = new ListViewItem(new[] { isFile ? item.Name : "[" + item.Name + "]",
                                                   DMSItem.GetFormattedDateTime(item.ModifiedAt),
                                                   isFile ? new DisplayFormat.Size((ulong)item.Size.GetValueOrDefault()).ComplexFormat : "" })
                {
                    Tag = item,
                    ToolTipText = item.ToolTipText
                };
                items.Items.Add(row);
            }
        }

        /// <summary>
        /// A single selected folder is entered; otherwise the selected files (open mode) or the
        /// destination named in the name box (save mode) are taken and the dialog ends.
        /// </summary>
        private void Choose()
        {
            var selected = SelectedListItems().ToList();
            // Exactly one selected folder is entered even in save mode, and the dialog stays open.
            if (selected.Count == 1 && selected[0].ItemType == DMSItem.Type.FOLDER)
            {
                currentPath.Append(new PathItem(selected[0].Id, selected[0].Name));
                ListFolder();
                return;
            }
            if (saveMode)
            {
                string name = nameBox.Text.Trim();
                // A blank or all-space name does nothing.
                if (name.Length == 0)
                    return;
                // The match is made only against rows currently listed, so with foldersOnly set no
                // file can match and a new item is always made.
                var existing = items.Items.Cast<ListViewItem>().Select(i => (DMSItem)i.Tag)
                    .FirstOrDefault(i => i.ItemType == DMSItem.Type.FILE && string.Equals(i.Name, name, StringComparison.CurrentCultureIgnoreCase));
                // A new item has an empty Id and version, the current folder as parent, and the
                // current UTC time.
                SelectedItems = new List<DMSItem> { existing ?? new DMSItem("", name, "", currentPath.Items[currentPath.Items.Count - 1].FolderId,
                                                                            DMSItem.Type.FILE, null, DateTime.UtcNow, "", null, null, null) };
            }
            else
            {
                SelectedItems = selected.Where(i => i.ItemType == DMSItem.Type.FILE).ToList();
                // If no files remain, for example when only several folders were selected, the
                // dialog stays open.
                if (SelectedItems.Count == 0)
                    return;
            }
            // Setting DialogResult ends the modal dialog.
            DialogResult = DialogResult.OK;
        }
    }
}
