/*
 * xUnit creates a new BoxTests for each fact. Every test therefore starts from a fresh account
 * folder, named to the connector through BOX_ACCOUNT_DIR, that holds Reports/a.txt with the text
 * "first", and starts with ann signed in; Dispose deletes the folder. The static constructor runs
 * once, before any instance, and points the app-data folder at its own temp directory before
 * constructing a Connector. Which user signs in is set through the process-wide BOX_USER just
 * before each sign-in, and state such as collaborations is set up by editing the account's .box
 * files directly. ConnectionManager.Instance and UIManager.Instance are shared across tests, so
 * the tests that use the manager clear Connections first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BoxConnector;
using DmsNetCommon.Forms;
using DmsNetCommon.Forms.ContentPicker;
using DmsNetCommon.GenericTypes;
using Xunit;

namespace Security.Tests.Box
{
    /// <summary>
    /// The Box connector on a temporary account folder of the Box stand-in: ann owns the account,
    /// bob is a second user.
    /// </summary>
    public class BoxTests : IDisposable
    {
        /// <summary>
        /// A unique folder per instance keeps concurrent or leftover runs from sharing an account.
        /// </summary>
        private readonly string account = Path.Combine(Path.GetTempPath(), "box-test-" + Guid.NewGuid().ToString("N"));
        private readonly BoxConnection ann;

        static BoxTests()
        {
            // Set before the Connector is constructed, so anything written under the app-data
            // folder goes to a throwaway directory.
            Galtarix.PowerPDF.globals.globals.appdata_folder = Path.Combine(Path.GetTempPath(), "box-test-appdata-" + Guid.NewGuid().ToString("N"));
            new Connector();
        }

        public BoxTests()
        {
            Directory.CreateDirectory(Path.Combine(account, "Reports"));
            File.WriteAllText(Path.Combine(account, "Reports", "a.txt"), "first");
            // Set per instance, before SignIn, because the connection reads the account folder
            // from the environment.
            Environment.SetEnvironmentVariable("BOX_ACCOUNT_DIR", account);
            ann = SignIn("ann@example.com");
        }

        public void Dispose() => Directory.Delete(account, true);

        private static BoxConnection SignIn(string login)
        {
            // The login is chosen by BOX_USER, set just before the connection is created and
            // signed in, not by the code passed to Authenticate.
            Environment.SetEnvironmentVariable("BOX_USER", login);
            var c = new BoxConnection();
            Assert.True(c.Authenticate("any-code"));
            Assert.True(c.GetUserInfo());
            return c;
        }

        /// <summary>
        /// Looks the item up by name in ann's listing of the folder, where "0" is the root. Single
        /// throws when the name is missing or repeated, so a broken setup fails early.
        /// </summary>
        private string Id(string name, string folder = "0") => ann.GetFolderContent(folder).Values.Single(i => i.Name == name).Id;

        private string Temp(string text)
        {
            // Written one level above the account folder, so the source file never shows up in a
            // listing; Dispose does not remove it.
            string file = Path.Combine(account, "..", Guid.NewGuid().ToString("N"));
            File.WriteAllText(file, text);
            return file;
        }

        private static T AnswerOk<T>(Func<T> show) => Ui.Answer<Form, T>(show, f => f.Press("OK"));

        [Fact]
        public void SignInIsSavedAndRestored()
        {
            // An empty code fails sign-in. GetUserInfo on a connection that never signed in
            // returns false once its form is answered with OK.
            Assert.False(new BoxConnection().Authenticate(""));
            Assert.False(AnswerOk(() => new BoxConnection().GetUserInfo()));
            // Here the user name comes out as the part of the login before '@'.
            Assert.Equal(("ann", "ann@example.com"), (ann.UserName, ann.LogonEmail));

            var manager = ConnectionManager.Instance;
            // The shared manager is cleared so that the save holds ann alone, which makes her the
            // selected connection after loading.
            manager.Connections.Clear();
            manager.Connections[ann.UserId] = ann;
            manager.SaveConnections();
            manager.LoadConnections();

            IConnection restored = manager.Connections[manager.GetSelectedConnectionId()];
            // The restored connection is a new object that carries the saved access token and
            // lists the root without signing in again.
            Assert.NotSame(ann, restored);
            Assert.Equal(ann.AccessToken, restored.AccessToken);
            Assert.Equal("Reports", restored.GetFolderContent("0").Values.Single().Name);
            Assert.Equal("ann (ann@example.com)", manager.GetConnections()[ann.UserId]);
        }

        [Fact]
        public void ListingPagesPastOneHundredItemsWithVersionIds()
        {
            // 130 new files plus a.txt make 131, more than one page of 100, so the count only
            // comes out right if the listing follows the further pages.
            for (int i = 0; i < 130; i++)
                File.WriteAllText(Path.Combine(account, "Reports", "f" + i + ".txt"), "x");
            Dictionary<string, DMSItem> items = ann.GetFolderContent(Id("Reports"));

            Assert.Equal(131, items.Count);
            Assert.All(items.Values, i => Assert.False(string.IsNullOrEmpty(i.VersionId)));
            Assert.All(items.Values, i => Assert.Equal("ann", i.OwnedBy.Single().Name));
        }

        [Fact]
        public void LocksTellMineFromAnotherUsers()
        {
            string folder = Id("Reports"), doc = Id("a.txt", folder);
            BoxConnection bob = SignIn("bob@example.com");

            Assert.True(ann.LockDocument(doc));
            // The holder is null when the caller holds the lock itself, and ann's name when bob
            // asks.
            Assert.True(ann.IsDocumentLocked(doc, out string holder));
            Assert.Null(holder);
            Assert.False(bob.LockDocument(doc));
            Assert.True(bob.IsDocumentLocked(doc, out holder));
            Assert.Equal("ann", holder);

            DMSItem listed = bob.GetFolderContent(folder)[doc];
            Assert.Equal("ann", listed.LockedBy);
            // bob's listing carries the holder, and a tooltip that names both the document and the
            // holder.
            Assert.Equal("Document \"a.txt\" is locked by \"ann\".", listed.ToolTipText);

            Assert.False(bob.UnlockDocument(doc));
            Assert.True(ann.UnlockDocument(doc));
            Assert.False(bob.IsDocumentLocked(doc, out _));
            // Unlike the calls in MissingItemsAreReportedNotThrown, IsDocumentLocked lets an
            // unknown id surface as a WebException.
            Assert.Throws<System.Net.WebException>(() => ann.IsDocumentLocked("999", out _));
        }

        [Fact]
        public void NewVersionKeepsTheOldOneForDownloadAndDelete()
        {
            string folder = Id("Reports"), doc = Id("a.txt", folder);
            // The VersionId listed before the upload is the first version's id.
            string firstVersion = ann.GetFolderContent(folder)[doc].VersionId;

            DMSItem updated = ann.AddNewVersionToDoc(Temp("second"), doc, "a.txt");

            Assert.Equal("2", updated.VersionId);
            string current = ann.GetFolderContent(folder)[doc].VersionId;
            Assert.NotEqual(firstVersion, current);
            // Each version id downloads its own content, and an empty id gives the current
            // version.
            Assert.Equal("second", new StreamReader(ann.GetDocContent(doc, current)).ReadToEnd());
            Assert.Equal("first", new StreamReader(ann.GetDocContent(doc, firstVersion)).ReadToEnd());
            Assert.Equal("second", new StreamReader(ann.GetDocContent(doc, "")).ReadToEnd());
            // Deleting the old version works once; the second call finds nothing and returns
            // false.
            Assert.True(ann.DeleteDocVersion(doc, firstVersion));
            Assert.False(ann.DeleteDocVersion(doc, firstVersion));
        }

        [Fact]
        public void LargeUploadsGoInSessionWithProgress()
        {
            string big = Path.Combine(account, "..", "big-" + Guid.NewGuid().ToString("N"));
            // 20,971,521 bytes is 20 MiB (20 × 1,048,576) plus one, so the file is just over 20
            // MiB for both the new document and the new version.
            File.WriteAllBytes(big, new byte[20971521]);
            var progress = new List<int>();
            // Progress may be reported from another thread, so the list is locked on each add and
            // on the read below.
            ann.UpdateProgress = p => { lock (progress) progress.Add(p); };

            DMSItem uploaded = ann.AddNewDoc(big, "0", "big.bin");
            DMSItem version = ann.AddNewVersionToDoc(big, uploaded.Id, "big.bin");
            File.Delete(big);

            Assert.Equal(20971521L, uploaded.Size);
            Assert.Equal("2", version.VersionId);
            // Gives progress calls still in flight time to land before the list is read.
            System.Threading.Thread.Sleep(200);
            lock (progress)
                Assert.Contains(100, progress);
        }

        [Fact]
        public void UploadIsRefusedWhenTheNameIsTaken()
        {
            string folder = Id("Reports");
            // A.TXT collides with a.txt, so names are matched regardless of case; the 3 is the
            // size about to be uploaded.
            Assert.False(ann.PreflightCheck_NewDoc("A.TXT", folder, 3, out string message));
            Assert.Contains("A.TXT", message);
            // Uploading under the taken name returns null rather than throwing.
            Assert.Null(ann.AddNewDoc(Temp("x"), folder, "a.txt"));

            DMSItem added = ann.AddNewDoc(Temp("new"), folder, "b.txt");
            // "new" is 3 bytes, so Size is 3.
            Assert.Equal(("b.txt", folder, 3L), (added.Name, added.ParentId, added.Size));
            Assert.True(ann.DeleteDoc(added.Id));
            Assert.Null(ann.GetDocItemData(added.Id));
        }

        [Fact]
        public void MissingItemsAreReportedNotThrown()
        {
            // The unknown id 999 gives null, empty or false answers; GetDocContent also shows a
            // form that has to be answered with OK.
            Assert.Null(ann.GetDocItemData("999"));
            Assert.Empty(ann.GetFolderContent("999"));
            Assert.False(ann.CanDownloadDocument("999"));
            Assert.Null(AnswerOk(() => ann.GetDocContent("999", null)));
            // A document that can't be found counts as moved, with no current path.
            Assert.True(ann.WasDocumentMovedOrRenamed("999", new PathItemCollection("0", "Box", "/"), "a.txt", out var path, out _));
            Assert.Null(path);
        }

        [Fact]
        public void PermissionsFollowCollaborations()
        {
            string folder = Id("Reports"), doc = Id("a.txt", folder);
            BoxConnection bob = SignIn("bob@example.com");
            DMSUser[] owners = ann.GetDocItemData(doc).OwnedBy;
            // With no collaboration rows, both users may lock; the owners passed are ann's.
            Assert.True(ann.CanLockDocument(doc, owners));
            Assert.True(bob.CanLockDocument(doc, owners));

            // A row of document id, user id, role and status, tab-separated and
            // newline-terminated, makes bob an accepted viewer: he may download but not upload or
            // lock.
            File.AppendAllText(Path.Combine(account, ".box", "collaborations.tsv"), doc + "\t" + bob.UserId + "\tviewer\taccepted\n");
            Assert.True(bob.CanDownloadDocument(doc));
            Assert.False(bob.CanUploadToDocument(doc));
            Assert.False(bob.CanLockDocument(doc, owners));
            Assert.True(ann.CanUploadToDocument(doc));
            // CanUploadToFolder also returns the folder's name.
            Assert.True(ann.CanUploadToFolder(folder, out string name));
            Assert.Equal("Reports", name);
        }

        [Fact]
        public void PropertiesListLocationFirstThenFormattedValues()
        {
            string doc = Id("a.txt", Id("Reports"));
            List<KeyValuePair<string, string>> props = ann.GetDocProperties(doc, "Box/Reports");

            // Location is the path string passed in and comes first; "first" is 5 bytes, hence "5
            // bytes".
            Assert.Equal(new KeyValuePair<string, string>("Location", "Box/Reports"), props[0]);
            Assert.Contains(new KeyValuePair<string, string>("Size", "5 bytes"), props);
            Assert.Contains(new KeyValuePair<string, string>("Owner", "ann"), props);
        }

        [Fact]
        public void ChangesMovesAndRenamesAreDetected()
        {
            string folder = Id("Reports"), doc = Id("a.txt", folder);
            DateTime modified = ann.GetFolderContent(folder)[doc].ModifiedAt;
            // HasDocumentChanged is false at the listed ModifiedAt and true against a time 5
            // seconds earlier.
            Assert.False(ann.HasDocumentChanged(doc, modified));
            Assert.True(ann.HasDocumentChanged(doc, modified.AddSeconds(-5)));

            // The root is id 0, named Box, with / as separator; appending Reports gives
            // Box/Reports.
            var here = new PathItemCollection("0", "Box", "/");
            here.Append(new PathItem(folder, "Reports"));
            // With the same path and name, the document was not moved, and its current path and
            // name come back. A different name or the bare root path counts as moved.
            Assert.False(ann.WasDocumentMovedOrRenamed(doc, here, "a.txt", out var now, out string name));
            Assert.Equal(("Box/Reports", "a.txt"), (now.FullPathString, name));
            Assert.True(ann.WasDocumentMovedOrRenamed(doc, here, "old.txt", out _, out _));
            Assert.True(ann.WasDocumentMovedOrRenamed(doc, new PathItemCollection("0", "Box", "/"), "a.txt", out _, out _));
        }

        [Fact]
        public void PickerListsTheConnectionsFolders()
        {
            // Only ann is in the manager, so the picker shows her account alone.
            ConnectionManager.Instance.Connections.Clear();
            ConnectionManager.Instance.Connections[ann.UserId] = ann;
            var path = new PathItemCollection("0", "Box", "/");

            // Folders are listed in brackets. The first Open enters Reports and the second picks
            // a.txt, and path is updated by ref to the folder where picking ended.
            List<DMSItem> picked = Ui.Answer<ContentPickerWindow, List<DMSItem>>(() => UIManager.Instance.PickDocuments(false, ref path), w =>
            {
                var list = (ListView)w.Find("items");
                list.Select("[Reports]");
                w.Press("Open");
                list.Select("a.txt");
                w.Press("Open");
            });

            Assert.Equal("a.txt", picked.Single().Name);
            Assert.Equal("Box/Reports", path.FullPathString);
            // Save in the destination picker returns a new item named new.pdf in the folder path
            // now points to.
            DMSItem destination = Ui.Answer<ContentPickerWindow, DMSItem>(() => UIManager.Instance.PickNewDestination("new.pdf", ref path), w => w.Press("Save"));
            Assert.Equal(("new.pdf", Id("Reports")), (destination.Name, destination.ParentId));
        }

        [Fact]
        public void QuestionsAndPropertiesDialogAnswer()
        {
            // OK answers DoUpdateModifiedDoc with true, and Cancel answers DoEnableReadWrite with
            // false.
            Assert.True(AnswerOk(() => UIManager.Instance.DoUpdateModifiedDoc("a.txt")));
            Assert.False(Ui.Answer<Form, bool>(() => UIManager.Instance.DoEnableReadWrite("a.txt"), f => f.Press("Cancel")));

            var props = ann.GetDocProperties(Id("a.txt", Id("Reports")), "Box/Reports");
            string shownName = null;
            Ui.Answer<DocPropertiesForm, int>(() => { UIManager.Instance.ShowDocProperties(props); return 0; }, f =>
            {
                shownName = f.FileName;
                f.Press("Close");
            });
            // The form names the file although the properties list has no Name entry.
            Assert.Equal("a.txt", shownName);
            Assert.DoesNotContain(props, p => p.Key == "Name");
        }

        [Fact]
        public void LongProcessReportsProgressAndSurvivesFailure()
        {
            Ui.OnUiContext(() =>
            {
                var seen = new List<int>();
                // e.Argument is the ProgressData passed below, and its UpdateProgress targets the
                // progress window. The bar is therefore read through window.Invoke on the window's
                // own thread after each update, and seeing 0, 50 and 100 shows each update was
                // applied before the next.
                object result = UIManager.Instance.RunLongProcess("Box", "Working", (s, e) =>
                {
                    var data = (ProgressData)e.Argument;
                    var window = (Form)data.UpdateProgress.Target;
                    for (int p = 0; p <= 100; p += 50)
                    {
                        data.UpdateProgress(p);
                        seen.Add((int)window.Invoke(new Func<int>(() => window.Controls.OfType<ProgressBar>().Single().Value)));
                    }
                    e.Result = "done";
                }, new ProgressData(), indeterminate: false);
                Assert.Equal("done", result);
                Assert.Equal(new[] { 0, 50, 100 }, seen);

                Exception error = null;
                // A throwing worker gives a null result, and the exception reaches doCompleted as
                // e.Error.
                result = UIManager.Instance.RunLongProcess("Box", "Working", (s, e) => throw new IOException("disk"), null,
                                                           doCompleted: (s, e) => error = e.Error);
                Assert.Null(result);
                Assert.IsType<IOException>(error);
            });
        }

        [Fact]
        public void CancelledLongProcessEndsWithoutResult()
        {
            Ui.OnUiContext(() =>
            {
                var cancel = new System.Threading.ManualResetEventSlim();
                bool? cancelled = null;
                // The worker blocks until the cancel callback, the fourth argument, sets the
                // event, which pressing Cancel triggers. The worker then marks itself cancelled,
                // so the completed callback sees Cancelled and no result comes back.
                object result = Ui.Answer<ProgressWindow, object>(() => UIManager.Instance.RunLongProcess("Box", "Working", (s, e) =>
                {
                    cancel.Wait();
                    e.Cancel = true;
                }, null, (s, e) => cancel.Set(), (s, e) => cancelled = e.Cancelled), w => w.Press("Cancel"));
                Assert.Null(result);
                Assert.True(cancelled);
            });
        }
    }
}
