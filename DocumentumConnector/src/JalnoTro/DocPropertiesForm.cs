/*
 * Builds a read-only list of a document's properties in code. GetDocumentProperties fills a new
 * DocumentumDocument for the path. When that call reports success, the name, folder and format
 * become rows, followed by one row for each name in DocAttributeNames.
 */
using System.Windows.Forms;
using DocumentumAPI;

namespace JalnoTro
{
    /// <summary>
    /// Shows the properties of the document at a repository path.
    /// </summary>
    public class DocPropertiesForm : Form
    {
        public DocPropertiesForm(DocumentumAPIFull api, string path)
        {
            Text = DocumentumAPIFull.m_ConnectorName + " - " + path;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(420, 420);
            var list = new ListView { Name = "properties", Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
            list.Columns.Add("Property", 140);
            list.Columns.Add("Value", 260);
            var close = new Button { Text = "Close", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            Controls.Add(list);
            Controls.Add(close);
            AcceptButton = CancelButton = close;

            var document = new DocumentumDocument();
            // When this returns false the dialog still opens, showing column headers and no rows.
            if (api.GetDocumentProperties(path, ref document))
            {
                list.Items.Add(new ListViewItem(new[] { "name", document.DocName }));
                list.Items.Add(new ListViewItem(new[] { "folder", document.CabinetFolderPath }));
                list.Items.Add(new ListViewItem(new[] { "format", document.DocumentFormat }));
                // Rows follow the order of DocAttributeNames, and each value is read from
                // document.Attributes under that name.
                foreach (string name in DocumentumAPIFull.DocAttributeNames)
                    list.Items.Add(new ListViewItem(new[] { name, document.Attributes[name] }));
            }
        }
    }
}
