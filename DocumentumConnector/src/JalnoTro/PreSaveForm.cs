/*
 * Builds a save-choice dialog in code. Before it is shown, the caller configures it:
 * SetNextVersions fills in the version labels, and EnableUndoCheckOut, DisableSaveAs or
 * EnableOnlySaveAs change which radio buttons can be picked. GetSaveInfo then maps the checked
 * button to a DocItemSaveInfo whose save-as target is the document's own parent folder and file
 * name.
 */
using System.Windows.Forms;
using DocumentumAPI;

namespace JalnoTro
{
    /// <summary>
    /// Asks how an opened document is saved: as its next minor or major version, as a new
    /// document, or by undoing the check-out.
    /// </summary>
    public class PreSaveForm : Form
    {
        private readonly DocItemMetaInfo docInfo;
        /// <summary>
        /// Minor starts checked, so a dialog the user leaves unchanged saves the next minor
        /// version.
        /// </summary>
        private readonly RadioButton minor = new RadioButton { Name = "minor", Checked = true };
        private readonly RadioButton major = new RadioButton { Name = "major" };
        private readonly RadioButton saveAs = new RadioButton { Name = "saveAs", Text = "Save as a new document" };
        /// <summary>
        /// Undo starts disabled. Only EnableUndoCheckOut turns it on, and EnableOnlySaveAs turns it
        /// off again.
        /// </summary>
        private readonly RadioButton undo = new RadioButton { Name = "undo", Text = "Undo check-out", Enabled = false };
        /// <summary>
        /// Both stay null until SetNextVersions is called. GetSaveInfo copies them as they are, so
        /// without that call nextVersion is null.
        /// </summary>
        private string nextMajor;
        private string nextMinor;

        public PreSaveForm(DocumentumAPIFull api, DocItemMetaInfo docInfo, string fileType)
        {
            this.docInfo = docInfo;
            Text = DocumentumAPIFull.m_ConnectorName + " - " + docInfo.fileName;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new System.Drawing.Size(320, 170);
            var choices = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
            // All four buttons share one panel, so checking one of them unchecks the others.
            foreach (RadioButton choice in new[] { minor, major, saveAs, undo })
            {
                choice.Width = 300;
                choices.Controls.Add(choice);
            }
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 34 };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            Controls.Add(choices);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public void SetNextVersions(string nextMajorVersion, string nextMinorVersion)
        {
            nextMajor = nextMajorVersion;
            nextMinor = nextMinorVersion;
            major.Text = "Save as new major version (" + nextMajor + ")";
            minor.Text = "Save as new minor version (" + nextMinor + ")";
        }

        public void EnableUndoCheckOut()
        {
            undo.Enabled = true;
        }

        public void DisableSaveAs()
        {
            saveAs.Enabled = false;
        }

        /// <summary>
        /// Without write access only a new document can be saved.
        /// </summary>
        public void EnableOnlySaveAs()
        {
            minor.Enabled = major.Enabled = undo.Enabled = false;
            // Checking saveAs here unchecks the other buttons in the panel, so GetSaveInfo then
            // returns SaveAsNewDoc.
            saveAs.Enabled = saveAs.Checked = true;
        }

        public DocItemSaveInfo GetSaveInfo()
        {
            // The method is chosen by testing saveAs, then undo, then major, with minor as the
            // fallback. nextVersion depends only on major: with next versions 2.0 and 1.1, an undo
            // or save-as choice still carries 1.1.
            var info = new DocItemSaveInfo
            {
                saveMethod = saveAs.Checked ? DocItemSaveInfo.SaveMethod.SaveAsNewDoc
                           : undo.Checked ? DocItemSaveInfo.SaveMethod.UndoCheckout
                           : major.Checked ? DocItemSaveInfo.SaveMethod.SaveAsNextMajor
                           : DocItemSaveInfo.SaveMethod.SaveAsNextMinor,
                nextVersion = major.Checked ? nextMajor : nextMinor,
                saveAsServerPath = docInfo.parentFolder,
                saveAsServerFileName = docInfo.fileName
            };
            // versionLabel always equals nextVersion.
            info.versionLabel = info.nextVersion;
            return info;
        }
    }
}
