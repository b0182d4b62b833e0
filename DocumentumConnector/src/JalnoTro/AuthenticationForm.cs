/*
 * Builds a sign-in dialog in code and shares one registry-backed store,
 * RENRILIODocumentumProperties, with the settings page. TryLogin reads that store and tries a
 * session without showing any UI. The dialog prefills repository, user and domain from the same
 * store. Its OK button writes all four fields back only after StartSession succeeds. The password
 * box is never prefilled, so a dialog sign-in always uses a typed password.
 */
using System;
using System.Windows.Forms;
using DmsNetCommon;
using DocumentumAPI;
using JalnoTro.Resources;

namespace JalnoTro
{
    /// <summary>
    /// Signs in to a docbase: silently with the saved settings, else through this dialog, which
    /// saves what signed in.
    /// </summary>
    public class AuthenticationForm : Form
    {
        private readonly DocumentumAPIFull api;
        /// <summary>
        /// DropDownList limits the choice to names that GetDocbaseNames returned, so SignIn sees
        /// either one of them or null.
        /// </summary>
        private readonly ComboBox docbase = new ComboBox { Name = "docbase", DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox user = new TextBox { Name = "user" };
        private readonly TextBox password = new TextBox { Name = "password", UseSystemPasswordChar = true };
        private readonly TextBox domain = new TextBox { Name = "domain" };

        public AuthenticationForm(DocumentumAPIFull api)
        {
            this.api = api;
            Text = DocumentumAPIFull.m_ConnectorName;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new System.Drawing.Size(320, 170);
            var fields = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            AddRow(fields, "Repository:", docbase);
            AddRow(fields, "User name:", user);
            AddRow(fields, "Password:", password);
            AddRow(fields, "Domain:", domain);
            var ok = new Button { Text = "OK" };
            // Only Cancel carries a DialogResult. OK closes the dialog only when SignIn sets
            // DialogResult, so a failed sign-in leaves the dialog open.
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 34 };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            Controls.Add(fields);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
            ok.Click += (s, e) => SignIn();

            docbase.Items.AddRange(api.GetDocbaseNames());
            RENRILIODocumentumProperties.LoadFromRegistry();
            // A saved name that is missing from the list, or null, leaves SelectedIndex at -1, and
            // the next line then falls back to the first docbase.
            docbase.SelectedItem = RENRILIODocumentumProperties.Repository;
            if (docbase.SelectedIndex < 0 && docbase.Items.Count > 0)
                docbase.SelectedIndex = 0;
            user.Text = RENRILIODocumentumProperties.UserName;
            domain.Text = RENRILIODocumentumProperties.Domain;
        }

        /// <summary>
        /// Each call adds two controls, and with ColumnCount 2 the label fills the first column and
        /// the field the second, so rows follow call order.
        /// </summary>
        private static void AddRow(TableLayoutPanel panel, string label, Control field)
        {
            field.Width = 200;
            panel.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            panel.Controls.Add(field);
        }

        /// <summary>
        /// Starts a session with the saved settings, when there are any.
        /// </summary>
        public bool TryLogin()
        {
            // Reloads first so that the latest save is seen. An empty user or repository returns
            // false without trying a session, and Credentials turns a null password into "".
            RENRILIODocumentumProperties.LoadFromRegistry();
            if (string.IsNullOrEmpty(RENRILIODocumentumProperties.UserName) || string.IsNullOrEmpty(RENRILIODocumentumProperties.Repository))
                return false;
            return api.StartSession(Credentials(RENRILIODocumentumProperties.Repository, RENRILIODocumentumProperties.UserName,
                                                RENRILIODocumentumProperties.Password, RENRILIODocumentumProperties.Domain));
        }

        private static AuthenticationStrings Credentials(string docbase, string user, string password, string domain)
        {
            return new AuthenticationStrings { docbase = docbase, user = user, password = password ?? "", domain = domain };
        }

        private void SignIn()
        {
            string repository = docbase.SelectedItem as string;
            // The repository is null when nothing is selected, for example when GetDocbaseNames
            // returned no names, and no session is attempted then.
            if (repository == null || !api.StartSession(Credentials(repository, user.Text, password.Text, domain.Text)))
            {
                MUI_MessageBox.Show(StringResources.strTheSystemCouldNotLogYouIn, DocumentumAPIFull.m_ConnectorName,
                                    MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                return;
            }
            // Reached only after StartSession succeeded, so the store keeps only credentials that
            // signed in.
            RENRILIODocumentumProperties.Repository = repository;
            RENRILIODocumentumProperties.UserName = user.Text;
            RENRILIODocumentumProperties.Password = password.Text;
            RENRILIODocumentumProperties.Domain = domain.Text;
            RENRILIODocumentumProperties.SaveToRegistry();
            DialogResult = DialogResult.OK;
        }
    }
}
