/*
 * Builds a borderless settings page that the host drives by window handle. Each page registers
 * itself in a static list when it is built and leaves that list when it closes, so GetSheet can
 * map a handle from the host back to its page. CheckData tests the typed sign-in by starting a
 * session and throws a COMException when the session fails. UpdateData writes the four fields to
 * RENRILIODocumentumProperties without checking them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DmsNetCommon;
using DocumentumAPI;

namespace JalnoTro
{
    /// <summary>
    /// The connector's page in the host's settings: the saved sign-in (user, password, repository,
    /// domain).
    /// </summary>
    public class DocumentumDMSPropForm : Form
    {
        /// <summary>
        /// Shared by all pages: each page adds itself in its constructor and removes itself on
        /// FormClosed.
        /// </summary>
        private static readonly List<DocumentumDMSPropForm> sheets = new List<DocumentumDMSPropForm>();
        private readonly DocumentumAPIFull api;
        /// <summary>
        /// Unlike the sign-in dialog, this combo box keeps the default editable style, so a
        /// repository name that GetDocbaseNames did not return can still be typed.
        /// </summary>
        private readonly ComboBox repository = new ComboBox { Name = "repository" };
        private readonly TextBox user = new TextBox { Name = "user" };
        private readonly TextBox password = new TextBox { Name = "password", UseSystemPasswordChar = true };
        private readonly TextBox domain = new TextBox { Name = "domain" };

        public DocumentumDMSPropForm(DocumentumAPIFull api)
        {
            this.api = api;
            FormBorderStyle = FormBorderStyle.None;
            ClientSize = new System.Drawing.Size(320, 130);
            var fields = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            // Each tuple adds a label and then its field, filling the two columns row by row in
            // this order.
            foreach (var row in new (string, Control)[] { ("User name:", user), ("Password:", password), ("Repository:", repository), ("Domain:", domain) })
            {
                row.Item2.Width = 200;
                fields.Controls.Add(new Label { Text = row.Item1, AutoSize = true, Anchor = AnchorStyles.Left });
                fields.Controls.Add(row.Item2);
            }
            Controls.Add(fields);

            repository.Items.AddRange(api.GetDocbaseNames());
            RENRILIODocumentumProperties.LoadFromRegistry();
            user.Text = RENRILIODocumentumProperties.UserName;
            // Unlike the sign-in dialog, this page prefills the saved password.
            password.Text = RENRILIODocumentumProperties.Password;
            repository.Text = RENRILIODocumentumProperties.Repository;
            domain.Text = RENRILIODocumentumProperties.Domain;
            sheets.Add(this);
            FormClosed += (s, e) => sheets.Remove(this);
        }

        /// <summary>
        /// The page whose window handle the host passes.
        /// </summary>
        public static DocumentumDMSPropForm GetSheet(int hWnd)
        {
            // Pages whose handle is not yet created are skipped, because reading Handle would
            // create it. When no page matches, the result is null.
            return sheets.FirstOrDefault(f => f.IsHandleCreated && f.Handle.ToInt32() == hWnd);
        }

        /// <summary>
        /// Signs in with the page's data; when that fails, tells the user and fails toward the
        /// host, so that the sheet stays open and nothing is stored.
        /// </summary>
        public void CheckData()
        {
            // The repository is read from Text, not from a selected item, so a typed name is tried
            // exactly as entered.
            var auth = new AuthenticationStrings { docbase = repository.Text, user = user.Text, password = password.Text, domain = domain.Text };
            if (!api.StartSession(auth))
            {
                MUI_MessageBox.Show(Resources.StringResources.strLoginFailed, DocumentumAPIFull.m_ConnectorName,
                                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                // The message box is dismissed before this throw, which reaches the COM caller as
                // HRESULT EBC_OPERATION_FAILED.
                throw new COMException("Operation failed", HResults.EBC_OPERATION_FAILED);
            }
        }

        public void UpdateData()
        {
            RENRILIODocumentumProperties.UserName = user.Text;
            RENRILIODocumentumProperties.Password = password.Text;
            RENRILIODocumentumProperties.Repository = repository.Text;
            RENRILIODocumentumProperties.Domain = domain.Text;
            RENRILIODocumentumProperties.SaveToRegistry();
        }

        public void ShowHelp()
        {
            MUI_MessageBox.Show("User name, password, repository and domain of the Documentum sign-in.", DocumentumAPIFull.m_ConnectorName,
                                MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
        }
    }
}
