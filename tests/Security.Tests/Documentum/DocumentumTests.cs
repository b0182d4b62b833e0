/*
 * Tests the Documentum connector DocumentumAPIFull as the host calls it through IDocumentumAPI.
 * Each test instance builds a temporary repository in which directories are folders and
 * tab-separated tables under .dfc describe users, subscriptions, types, attributes and value
 * assistance. The constructor points DFC_REPOSITORY_DIR there and stores ann's sign-in in the
 * registry; Dispose deletes the whole tree. Connector switches the checkout folder and stored
 * sign-in per user before signing in, since environment and registry values are process-wide and
 * each call replaces the last. Helpers drive the connector's dialogs by control name through
 * Ui.Answer, so tests chain picking, opening, saving and closing as a user would.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DMSConnector;
using DmsNetCommon;
using DocumentumAPI;
using JalnoTro;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests.Documentum
{
    /// <summary>
    /// The Documentum connector as the host calls it, on a repository folder of the DFC stand-in:
    /// docbase Main, users dmadmin (owner), ann and bob; /Projects/Plans/plan.pdf, /Projects/notes.txt,
    /// ann's own cabinet; ann subscribes to /Projects/Plans.
    /// </summary>
    public class DocumentumTests : IDisposable
    {
        /// <summary>
        /// A new folder for each instance keeps every test's repository and checkouts apart.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "dfc-test-" + Guid.NewGuid().ToString("N"));

        static DocumentumTests()
        {
            // Runs once for the type, before any instance builds its repository or creates a
            // connector.
            global::Documentum.Interop.DFC.DfcInstaller.Register();
        }

        public DocumentumTests()
        {
            // Directories under Main become repository folders and cabinets. The .dfc directory
            // holds the tables.
            string main = Path.Combine(root, "repository", "Main");
            Directory.CreateDirectory(Path.Combine(main, "Projects", "Plans"));
            Directory.CreateDirectory(Path.Combine(main, "ann"));
            Directory.CreateDirectory(Path.Combine(main, ".dfc"));
            File.WriteAllText(Path.Combine(main, "Projects", "Plans", "plan.pdf"), "%PDF plan");
            File.WriteAllText(Path.Combine(main, "Projects", "notes.txt"), "notes");
            // Each table's first line names its tab-separated columns. default_folder becomes the
            // user's home, which GetHomeDir returns as "/ann" for ann.
            Table(main, "users", "user_name\tpassword\tdefault_folder", "dmadmin\tdmadmin\t/Projects", "ann\tsecret\t/ann", "bob\tpw\t/Projects");
            Table(main, "subscriptions", "user_name\tobject_id", "ann\t/Projects/Plans");
            Table(main, "types", "type_name\tsuper_name", "contract\tdm_document");
            Table(main, "attributes", "type_name\tattr_name\tattr_type\tattr_length\tis_required",
                  "contract\tregion\tstring\t20\t1", "contract\tcountry\tstring\t20\t0");
            // country depends on region: DE is offered only when region is EU, and US only when
            // region is NA. The region row is shorter and leaves the dependency columns empty.
            Table(main, "value_assistance", "type_name\tattr_name\tvalue\tdisplay_value\tcomplete\tdepends_on\tdepends_value",
                  "contract\tregion\tEU\tEurope\t1", "contract\tcountry\tDE\tGermany\t1\tregion\tEU", "contract\tcountry\tUS\tUnited States\t1\tregion\tNA");
            Environment.SetEnvironmentVariable("DFC_REPOSITORY_DIR", Path.Combine(root, "repository"));
            // ann's checkout folder is the default here; Connector resets it for each user it
            // signs in.
            Environment.SetEnvironmentVariable("DFC_CHECKOUT_DIR", Path.Combine(root, "checkout-ann"));
            Save("ann", "secret");
        }

        /// <summary>
        /// Removes the repository, the checkout folders and any files a test wrote under root.
        /// </summary>
        public void Dispose() => Directory.Delete(root, true);

        private static void Table(string docbase, string name, params string[] lines) =>
            File.WriteAllLines(Path.Combine(docbase, ".dfc", name), lines);

        /// <summary>
        /// Writes a sign-in through the static properties into the registry, where Login picks it
        /// up. Each call replaces the previous values.
        /// </summary>
        private static void Save(string user, string password)
        {
            RENRILIODocumentumProperties.Repository = "Main";
            RENRILIODocumentumProperties.UserName = user;
            RENRILIODocumentumProperties.Password = password;
            RENRILIODocumentumProperties.Domain = "";
            RENRILIODocumentumProperties.SaveToRegistry();
        }

        /// <summary>
        /// The connector of a user, with that user's own checkout folder.
        /// </summary>
        private DocumentumAPIFull Connector(string user = "ann", string password = "secret")
        {
            // Each user gets a separate checkout folder, so local copies of different users never
            // share a path.
            Environment.SetEnvironmentVariable("DFC_CHECKOUT_DIR", Path.Combine(root, "checkout-" + user));
            Save(user, password);
            var api = new DocumentumAPIFull();
            // Init runs first, as the host does it. Login then signs in from the stored values
            // without needing any dialog input.
            api.Init(null, "en-US");
            Assert.True(api.Login());
            return api;
        }

        /// <summary>
        /// Pressing btnOpen enters the selected folder or confirms the dialog, depending on what is
        /// selected or typed.
        /// </summary>
        private static void Open(Form form) => ((Button)form.Find("btnOpen")).PerformClick();

        private static void Open(Form form, string name)
        {
            Select(form, name);
            Open(form);
        }

        private static void Select(Form form, string name)
        {
            var list = (ListView)form.Find("listView1");
            list.SelectedIndices.Clear();
            // Clears any selection, then selects the first item whose text equals name, with no
            // prefix match. A name that isn't listed gives null, and reading Index on it throws.
            list.SelectedIndices.Add(list.FindItemWithText(name, false, 0, false).Index);
        }

        /// <summary>
        /// Picks /Projects/Plans/plan.pdf in the file dialog, through ann's subscription or the
        /// cabinets.
        /// </summary>
        private static string PickPlan(IDocumentumAPI host, bool lockIt = true, bool subscribed = true) =>
            Ui.Answer<FileSelectForm, string[]>(() => { host.DocSelectFiles(SelectType.SELECT_DEFAULT, 0, out string[] ids); return ids; }, f =>
            {
                // The subscription list shows Plans directly, while the cabinet route must first
                // open Projects. Only ann subscribes, so other users take the cabinet route.
                if (subscribed)
                    ((Button)f.Find("btnSubscriptions")).PerformClick();
                else
                {
                    ((Button)f.Find("btnCabinets")).PerformClick();
                    Open(f, "Projects");
                }
                Open(f, "Plans");
                Select(f, "plan.pdf");
                ((CheckBox)f.Find("cbLock")).Checked = lockIt;
                Open(f);
            })[0];

        /// <summary>
        /// Fails the test when no document exists at path.
        /// </summary>
        private static DocumentumDocument Properties(DocumentumAPIFull api, string path)
        {
            var doc = new DocumentumDocument();
            Assert.True(api.GetDocumentProperties(path, ref doc));
            return doc;
        }

        [Fact]
        public void InitBuildsTheMenu()
        {
            var api = new DocumentumAPIFull();
            // Reports true here, once the static constructor has registered the library.
            Assert.True(api.CheckDFCInstalled());
            IDocumentumAPI host = api;
            host.Init(null, "en-US");
            host.MenuGetNumberOfItems(out int count, out string title);
            // Index 1 is the second of two items, SAVE. Index 2 is past the end and throws
            // ArgumentOutOfRangeException.
            host.MenuGetMenuItem(1, out int id, out string text, out _, out bool toolbar, out int cb, out _, out _, out bool withoutDoc);

            Assert.Equal((2, "RENRILIO Documentum"), (count, title));
            Assert.Equal((int)ItemId.SAVE, id);
            // SAVE is labelled "&Save", shows on the toolbar, calls back with CALLBACK_SAVE and
            // needs an open document.
            Assert.Equal(("&Save", true, (int)CallbackType.CALLBACK_SAVE, false), (text, toolbar, cb, withoutDoc));
            Assert.Throws<ArgumentOutOfRangeException>(() => host.MenuGetMenuItem(2, out _, out _, out _, out _, out _, out _, out _, out _));
            Assert.NotNull(host.PropertyPageHandler);
        }

        [Fact]
        public void SessionsCheckThePassword()
        {
            var api = new DocumentumAPIFull();
            Assert.Equal(new[] { "Main" }, api.GetDocbaseNames());
            // StartSession checks the password against the users table: ann's wrong password fails
            // and bob's right one signs bob in.
            Assert.False(api.StartSession(new AuthenticationStrings { docbase = "Main", user = "ann", password = "wrong", domain = "" }));
            Assert.True(api.StartSession(new AuthenticationStrings { docbase = "Main", user = "bob", password = "pw", domain = "" }));
            Assert.Equal("bob", api.CurrentRepositoryUser());

            // Passed by value (the connector is a MarshalByRefObject), the credentials keep the password.
            var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            var stream = new MemoryStream();
            formatter.Serialize(stream, new AuthenticationStrings { docbase = "Main", user = "ann", password = "secret", domain = "" });
            stream.Position = 0;
            // The deserialized copy still signs ann in and switches the current user from bob to
            // ann.
            Assert.True(api.StartSession((AuthenticationStrings)formatter.Deserialize(stream)));
            Assert.Equal("ann", api.CurrentRepositoryUser());

            // With a wrong stored password TryLogin fails. Login then shows AuthenticationForm,
            // where the typed user and password succeed.
            Save("ann", "wrong");
            Assert.False(new AuthenticationForm(api).TryLogin());
            bool signedIn = Ui.Answer<AuthenticationForm, bool>(api.Login, f =>
            {
                f.Find("user").Text = "ann";
                f.Find("password").Text = "secret";
                f.Press("OK");
            });
            Assert.True(signedIn);
            Assert.Equal("ann", api.CurrentRepositoryUser());
            // Reloading the registry shows that the password accepted in the dialog was written
            // back.
            RENRILIODocumentumProperties.LoadFromRegistry();
            Assert.Equal("secret", RENRILIODocumentumProperties.Password);
        }

        [Fact]
        public void ListingHelpersFilterAndOrder()
        {
            DocumentumAPIFull api = Connector();
            // Archive/2019 is added after sign-in and still shows below, so listings read the
            // directories each time.
            Directory.CreateDirectory(Path.Combine(root, "repository", "Main", "Projects", "Archive", "2019"));

            // ann comes before Projects, so cabinets are ordered without regard to case.
            Assert.Equal(new[] { "ann", "Projects" }, api.GetCabinets(CabType.CabTypeAll, "", 0).Select(c => c.Item1));
            // CabTypeUser keeps only the user's own cabinet.
            Assert.Equal(new[] { "ann" }, api.GetCabinets(CabType.CabTypeUser, "", 0).Select(c => c.Item1));
            // The filter "pro" still finds Projects, so filtering ignores case.
            Assert.Equal(new[] { "Projects" }, api.GetCabinets(CabType.CabTypeAll, "pro", 0).Select(c => c.Item1));
            Assert.Equal(new[] { "Archive", "Plans" }, api.GetFolderNames("/Projects", "", 0).Select(f => f.Item1));
            // "A%" keeps only the folder names that start with A.
            Assert.Equal(new[] { "Archive" }, api.GetFolderNames("/Projects", "A%", 1).Select(f => f.Item1));
            // Only direct subfolders count: Archive and Plans, not 2019.
            Assert.Equal(2, api.GetFolderCount("/Projects"));
            Assert.Equal(new[] { "2019" }, api.GetFolderNames("/Projects/Archive", "", 0).Select(f => f.Item1));
            Assert.True(api.IsValidPath("/Projects/Archive/2019"));
            Assert.False(api.DoesFolderExist("/Projects/Nothing"));
            Assert.Equal(new[] { "notes.txt" }, api.GetFileNames("/Projects", "", "", 0).Select(f => f.Item1));
            // No pdf shows in /Projects because plan.pdf sits one level down.
            Assert.Empty(api.GetFileNames("/Projects", "", "pdf", 0));
            Assert.Equal("/ann", api.GetHomeDir());
            Assert.Equal(new[] { "/Projects/Plans" }, api.GetSubscriptions());
            Assert.Equal(new[] { "ann" }, api.GetUserNames("a"));
            Assert.Contains("contract", api.GetDocTypes().Keys.Cast<string>());
            Assert.Equal(new[] { "pdf" }, api.GetDocumentFormats("PDF"));
            Assert.Equal(".txt", api.GetFileExtension("notes.txt", "/Projects"));
            // The folder path "/projects/plans" still finds plan.pdf, so the duplicate check
            // ignores case in the path.
            Assert.True(api.CheckForDuplicateDocumentName("plan.pdf", "/projects/plans"));
            // The duplicate check looks only in the given folder, not in folders below it.
            Assert.False(api.CheckForDuplicateDocumentName("plan.pdf", "/Projects"));
            Assert.True(api.DoesUserHaveWritePermission("/Projects"));
            // The new folder is visible to the next existence check.
            Assert.True(api.CreateFolder("New", "/Projects/Archive"));
            Assert.True(api.DoesFolderExist("/Projects/Archive/New"));
        }

        [Fact]
        public void AttributesCarryValueAssistanceByDependency()
        {
            DocumentumAPIFull api = Connector();
            Assert.Contains("region", api.EnumAttributes("contract"));
            AttributeInfo region = api.GetAttributeInfo("contract", "region");
            // region is a string of length 20, required and value-assisted, taken from its
            // attributes and value_assistance rows.
            Assert.Equal((AttributeTypes.String, 20, true, true), (region.Type, region.Length, region.Required, region.ValueAssisted));

            AttributeInfo country = api.GetAttributeInfo("contract", "country");
            // country lists region as a parent because its value rows depend on region.
            Assert.Contains("region", country.Parents);
            var depends = new ValAssistMap();
            depends.Add("region", "EU");
            // With region EU only the DE row applies, since US requires NA.
            Assert.True(api.GetValueAssistance("contract", "country", depends, ref country));
            Assert.Equal(("DE", "Germany"), (country.ValueList.Single().Name, country.ValueList.Single().DisplayName));
            Assert.True(country.SelOnly);
            // A NameSet copied from an empty one keeps a null DisplayName.
            Assert.Null(new NameSet(new NameSet()).DisplayName);
        }

        [Fact]
        public void ReadWriteOpenChecksOutAndCloseCancelsIt()
        {
            DocumentumAPIFull api = Connector();
            IDocumentumAPI host = api;
            string id = PickPlan(host);
            // With the lock box checked, a read-write open checks the document out into ann's
            // checkout folder.
            host.DocOpen(id, OpenMode.OPEN_READWRITE);

            string local = host.DocGetLocalFile(id);
            Assert.Equal(OpenMode.OPEN_READWRITE, host.DocGetOpenMode(id));
            Assert.Equal("%PDF plan", File.ReadAllText(local));
            Assert.Equal("plan.pdf", host.DocGetTitle(id));
            Assert.Equal("ann", Properties(api, "/Projects/Plans/plan.pdf").Attributes["checkedoutby"]);
            // A second read-write open of an id that is already open throws COMException.
            Assert.Throws<COMException>(() => host.DocOpen(id, OpenMode.OPEN_READWRITE));

            host.DocClose(id, DMSConnector.CloseReason.CLOSE_NORMAL);
            // A normal close deletes the local copy and releases the checkout, and the id can then
            // be opened read-only again.
            Assert.False(File.Exists(local));
            Assert.Equal("", Properties(api, "/Projects/Plans/plan.pdf").Attributes["checkedoutby"]);
            Assert.Equal(OpenMode.OPEN_NONE, host.DocGetOpenMode(id));
            host.DocOpen(id, OpenMode.OPEN_READONLY);
            Assert.Equal(("plan.pdf", OpenMode.OPEN_READONLY), (host.DocGetTitle(id), host.DocGetOpenMode(id)));
        }

        [Fact]
        public void OpenWithoutLockIsReadOnlyAndAnotherUsersLockForcesIt()
        {
            IDocumentumAPI reader = Connector();
            string id = PickPlan(reader, lockIt: false);
            // Without the lock, the read-write request is lowered to read-only.
            reader.DocOpen(id, OpenMode.OPEN_READWRITE);
            Assert.Equal(OpenMode.OPEN_READONLY, reader.DocGetOpenMode(id));
            reader.DocClose(id, DMSConnector.CloseReason.CLOSE_NORMAL);

            IDocumentumAPI bob = Connector("bob", "pw");
            bob.DocOpen(PickPlan(bob, subscribed: false), OpenMode.OPEN_READWRITE);
            // bob's pick gives the same id as ann's first pick, so ids stay the same across users.
            // bob's open is a real checkout.
            Assert.Equal(OpenMode.OPEN_READWRITE, bob.DocGetOpenMode(id));

            IDocumentumAPI ann = Connector();
            ann.DocOpen(PickPlan(ann), OpenMode.OPEN_READWRITE);
            // While bob holds the lock, ann's read-write open is forced to read-only, and
            // checkedoutby still names bob.
            Assert.Equal(OpenMode.OPEN_READONLY, ann.DocGetOpenMode(id));
            Assert.Equal("bob", Properties((DocumentumAPIFull)ann, "/Projects/Plans/plan.pdf").Attributes["checkedoutby"]);
        }

        /// <summary>
        /// choice names the radio button to check before OK in the dialog DocPrepareSave shows.
        /// more adds steps for later windows, such as the Save As file dialog. DocSave stores the
        /// local file and returns the document's id afterwards, which differs from the old one when
        /// a new version is made.
        /// </summary>
        private static string SaveAs(IDocumentumAPI host, string id, string choice, Action<Form> more = null, int menuItemId = (int)ItemId.SAVE)
        {
            var steps = new Action<Form>[] { f => { ((RadioButton)f.Find(choice)).Checked = true; f.Press("OK"); } };
            if (more != null)
                steps = steps.Append(more).ToArray();
            // DocPrepareSave's output isn't needed, so the lambda returns 0 to fit Ui.Answer.
            Ui.Answer<Form, int>(() => { host.DocPrepareSave(id, menuItemId, new string[0], out _); return 0; }, steps);
            host.DocSave(id, host.DocGetLocalFile(id), out string newId);
            return newId;
        }

        [Fact]
        public void CheckInMakesMajorAndMinorVersions()
        {
            DocumentumAPIFull api = Connector();
            IDocumentumAPI host = api;
            string id = PickPlan(host);
            host.DocOpen(id, OpenMode.OPEN_READWRITE);
            // The edit goes into the checked-out local file before check-in.
            File.WriteAllText(host.DocGetLocalFile(id), "%PDF minor");
            string minor = SaveAs(host, id, "minor");
            host.DocClose(id, DMSConnector.CloseReason.CLOSE_NORMAL);

            Assert.NotEqual(id, minor);
            DocumentumDocument doc = Properties(api, "/Projects/Plans/plan.pdf");
            // A minor check-in turns 1.0 into 1.1, gives a new id, releases the lock and replaces
            // the repository file.
            Assert.Equal((minor, "1.1,CURRENT", ""), (doc.DocumentID, doc.Attributes["version"], doc.Attributes["checkedoutby"]));
            Assert.Equal("%PDF minor", File.ReadAllText(Path.Combine(root, "repository", "Main", "Projects", "Plans", "plan.pdf")));

            id = PickPlan(host);
            host.DocOpen(id, OpenMode.OPEN_READWRITE);
            string major = SaveAs(host, id, "major");
            // A major check-in moves 1.1 to 2.0. The assert also reassigns id to the current
            // document id.
            Assert.Equal((major, "2.0,CURRENT"), (id = Properties(api, "/Projects/Plans/plan.pdf").DocumentID, Properties(api, "/Projects/Plans/plan.pdf").Attributes["version"]));
        }

        [Fact]
        public void UndoCheckOutOnCloseReleasesTheLockAndKeepsTheDocument()
        {
            DocumentumAPIFull api = Connector();
            IDocumentumAPI host = api;
            string id = PickPlan(host);
            host.DocOpen(id, OpenMode.OPEN_READWRITE);
            File.WriteAllText(host.DocGetLocalFile(id), "%PDF changed");
            // The undo choice with menu item 0 cancels the checkout: DocSave returns the same id,
            // and the edit never reaches the repository.
            Assert.Equal(id, SaveAs(host, id, "undo", menuItemId: 0));
            host.DocClose(id, DMSConnector.CloseReason.CLOSE_NORMAL);

            DocumentumDocument doc = Properties(api, "/Projects/Plans/plan.pdf");
            Assert.Equal((id, "1.0,CURRENT", ""), (doc.DocumentID, doc.Attributes["version"], doc.Attributes["checkedoutby"]));
            Assert.Equal("%PDF plan", File.ReadAllText(Path.Combine(root, "repository", "Main", "Projects", "Plans", "plan.pdf")));
        }

        [Fact]
        public void SaveAsStoresANewDocumentBesideTheOld()
        {
            DocumentumAPIFull api = Connector();
            IDocumentumAPI host = api;
            string id = PickPlan(host, lockIt: false);
            // A document opened read-only can still be saved as a new document.
            host.DocOpen(id, OpenMode.OPEN_READONLY);

            string copy = SaveAs(host, id, "saveAs", f =>
            {
                // Save As opens a file dialog; the name typed in tboxPath is confirmed with
                // btnOpen.
                f.Find("tboxPath").Text = "copy.pdf";
                ((Button)f.Find("btnOpen")).PerformClick();
            });

            Assert.Equal(copy, Properties(api, "/Projects/Plans/copy.pdf").DocumentID);
            // Both documents list, sorted by name.
            Assert.Equal(new[] { "copy.pdf", "plan.pdf" }, api.GetFileNames("/Projects/Plans", "", "pdf", 0).Select(f => f.Item1));
        }

        [Fact]
        public void AddNewRefusesAnExistingNameAndStoresUnderANewOne()
        {
            DocumentumAPIFull api = Connector();
            string source = Path.Combine(root, "memo.txt");
            File.WriteAllText(source, "memo");
            // This objects row gives /Projects/Plans world_permit 3; the dialog below relies on it
            // to disable saving there.
            Table(Path.Combine(root, "repository", "Main"), "objects", "path\tworld_permit", "/Projects/Plans\t3");
            // DocAddNew opens the file dialog, and two message boxes follow: the first is answered
            // with Cancel, the second with OK.
            string id = Ui.Answer<Form, string>(() => ((IDocumentumAPI)api).DocAddNew(source, "", new string[0]), f =>
            {
                ((Button)f.Find("btnCabinets")).PerformClick();
                Select(f, "Projects");
                // Typing a folder name into tboxPath and pressing btnOpen enters that folder.
                f.Find("tboxPath").Text = "Projects";
                Open(f);

                // Plans is read-only for ann: selecting a document there keeps Save off.
                f.Find("tboxPath").Text = "Plans";
                Open(f);
                Select(f, "plan.pdf");
                Assert.False(f.Find("btnOpen").Enabled);
                ((Button)f.Find("btnCabinets")).PerformClick();
                Select(f, "Projects");
                f.Find("tboxPath").Text = "Projects";
                Open(f);

                // A new folder named like Plans, then Cancel: the new row goes, Plans stays.
                var list = (ListView)f.Find("listView1");
                ((Button)f.Find("btnNewFolder")).PerformClick();
                // OnAfterLabelEdit is not public, so reflection raises the end of the label edit
                // on the last virtual row, the new folder.
                typeof(ListView).GetMethod("OnAfterLabelEdit", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(list, new object[] { new LabelEditEventArgs(list.VirtualListSize - 1, "Plans") });
                // Lets the list process the messages the edit queued before the asserts read it.
                Application.DoEvents();
                Assert.NotNull(list.FindItemWithText("Plans", false, 0, false));
                Assert.Null(list.FindItemWithText("New Folder", false, 0, false));
                ((ComboBox)f.Find("comboBox1")).SelectedIndex = 1;
                f.Find("tboxPath").Text = "notes.txt";
                // Storing under the existing name notes.txt is refused and answered with OK, and
                // notes.txt keeps its content. "memo" then stores as memo.txt, with the extension
                // taken from the source file.
                Open(f);
                f.Find("tboxPath").Text = "memo";
                Open(f);
            }, box => box.Press("Cancel"), box => box.Press("OK"));

            Assert.Equal(id, Properties(api, "/Projects/memo.txt").DocumentID);
            Assert.Equal("memo", File.ReadAllText(Path.Combine(root, "repository", "Main", "Projects", "memo.txt")));
            Assert.Equal("notes", File.ReadAllText(Path.Combine(root, "repository", "Main", "Projects", "notes.txt")));
        }

        [Fact]
        public void PropertiesDialogShowsTheDocumentsAttributes()
        {
            DocumentumAPIFull api = Connector();
            string[] shown = Ui.Answer<JalnoTro.DocPropertiesForm, string[]>(() => { api.ShowDocProperties("/Projects/notes.txt"); return null; }, f =>
            {
                // Maps each row's first column to its second, so attributes are read by name.
                var rows = ((ListView)f.Find("properties")).Items.Cast<ListViewItem>().ToDictionary(i => i.Text, i => i.SubItems[1].Text);
                // size 5 is the byte length of "notes".
                Assert.Equal(("notes.txt", "/Projects", "5", "dmadmin"), (rows["name"], rows["folder"], rows["size"], rows["owner"]));
                f.Press("Close");
            });
        }

        [Fact]
        public void PropertyPageInTheHostsSheetStoresACheckedSignIn()
        {
            // These arguments make the host show the connector's property page inside its own
            // sheet, and the call's return value, 0, is checked below.
            int shown = Ui.Answer<DocumentumDMSPropForm, int>(() => global::Host.Program.Main(new[] { "documentum", "page" }), form =>
            {
                // The page starts from ann's stored sign-in.
                Assert.Equal("ann", form.Find("user").Text);
                form.Find("user").Text = "bob";
                form.Find("password").Text = "pw";
                // OK belongs to the owning sheet, not to the page.
                form.Owner.Press("OK");
            });
            Assert.Equal(0, shown);
            RENRILIODocumentumProperties.LoadFromRegistry();
            Assert.Equal(("bob", "pw", "Main"), (RENRILIODocumentumProperties.UserName, RENRILIODocumentumProperties.Password, RENRILIODocumentumProperties.Repository));
            // The raw registry value differs from "pw", while LoadFromRegistry gives back the
            // plain password.
            Assert.NotEqual("pw", new RENRILIORegistry().Password);
            var next = new DocumentumAPIFull();
            next.Init(null, "en-US");
            // A fresh connector signs in as bob from the stored values.
            Assert.True(next.Login());
            Assert.Equal("bob", next.CurrentRepositoryUser());

            IPropertyPageHandler page = next.PropertyPageHandler;
            // Create returns the page's window handle as an int, which Control.FromHandle turns
            // back into the Form.
            int handle = page.Create(0);
            ((Form)Control.FromHandle(new IntPtr(handle))).Find("password").Text = "wrong";
            // With a wrong password, CheckData throws COMException after a message box that is
            // answered with OK.
            Ui.Answer<Form, int>(() => { Assert.Throws<COMException>(() => page.CheckData(handle)); return 0; }, box => box.Press("OK"));
        }
    }
}
