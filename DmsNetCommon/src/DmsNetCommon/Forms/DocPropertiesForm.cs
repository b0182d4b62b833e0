/*
 * Shows read-only document details. The caller sets FileName, Description and Properties before
 * showing the form, and each assignment to Properties rebuilds the two-column list. One Close
 * button serves as both accept and cancel button, so Enter, Escape and clicking it all end the
 * dialog with OK.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using DmsNetCommon.IconHelper;

namespace DmsNetCommon.Forms
{
    /// <summary>
    /// Shows a document's name, description and property list.
    /// </summary>
    public class DocPropertiesForm : Form
    {
        public enum LayoutTypes
        {
            WithoutOpenUri
        }

        private readonly TextBox fileName = new TextBox { ReadOnly = true, Dock = DockStyle.Top };
        private readonly TextBox description = new TextBox { ReadOnly = true, Multiline = true, Height = 60, Dock = DockStyle.Top };
        private readonly ListView properties = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill };
        private List<KeyValuePair<string, string>> propertyList = new List<KeyValuePair<string, string>>();

        public DocPropertiesForm(IconName icon)
        {
            Text = "Properties";
            ClientSize = new System.Drawing.Size(400, 360);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            properties.Columns.Add("Property", 150);
            properties.Columns.Add("Value", 230);
            var close = new Button { Text = "Close", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            AcceptButton = close;
            CancelButton = close;
            // Docked controls are laid out from the last added to the first. The button therefore
            // takes the bottom, the file name the top, the description sits below it, and the list
            // fills what remains.
            Controls.Add(properties);
            Controls.Add(description);
            Controls.Add(fileName);
            Controls.Add(close);
        }

        public LayoutTypes LayoutType { get; set; }

        public List<KeyValuePair<string, string>> Properties
        {
            get { return propertyList; }
            set
            {
                // The given list is stored without a copy, so the getter returns the caller's
                // list. Later changes to that list do not reach the shown rows until Properties is
                // set again.
                propertyList = value;
                properties.Items.Clear();
                foreach (var property in value)
                    properties.Items.Add(new ListViewItem(new[] { property.Key, property.Value }));
            }
        }

        public string FileName
        {
            get { return fileName.Text; }
            set { fileName.Text = value; }
        }

        public string Description
        {
            get { return description.Text; }
            set { description.Text = value; }
        }
    }
}
