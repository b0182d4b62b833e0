/*
 * Tests for shared connector helpers: path collections, size text, PKCE values, text protection,
 * menu building and the content picker dialog. Loader gives MenuItemList predictable texts and
 * bitmaps, and returns no bitmap for names containing "missing" so the empty-icon case can be
 * checked. The picker tests give ContentPickerWindow a connection list and the Content callback,
 * which serves a two-level tree by folder id. They then drive the window through Ui.Answer with
 * selections and button presses, and check what the dialog returns and how it leaves the path
 * passed by ref.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using DMSConnector;
using DmsNetCommon;
using DmsNetCommon.DisplayFormat;
using DmsNetCommon.Forms.ContentPicker;
using DmsNetCommon.GenericTypes;
using DmsNetCommon.IconHelper;
using DmsNetCommon.Security;
using Xunit;

namespace Security.Tests.DmsNetCommonTests
{
    public class CommonTests
    {
        [Fact]
        public void PathItemCollectionComparesFolderIdsAndJoinsNames()
        {
            // a and b both hold folder 7 under root 0 but use different names, while c keeps a's
            // names with folder 8. The asserts show that equality and hash codes follow the ids,
            // and that FullPathString joins the display names with the separator.
            var a = new PathItemCollection("0", "All Files", "/");
            a.Append(new PathItem("7", "Reports"));
            var b = new PathItemCollection("0", "Root", "/");
            b.Append(new PathItem("7", "Renamed"));
            var c = new PathItemCollection("0", "All Files", "/");
            c.Append(new PathItem("8", "Reports"));

            Assert.Equal("All Files/Reports", a.FullPathString);
            Assert.True(a.Equals(b));
            Assert.Equal(a.GetHashCode(), b.GetHashCode());
            Assert.False(a.Equals(c));
            // A collection holding only the root differs from a, which adds folder 7.
            Assert.False(a.Equals(new PathItemCollection("0", "All Files", "/")));
        }

        [Fact]
        public void SizeShowsLargestUnitAndExactBytes()
        {
            // Below 1024 only the byte count shows. 1536 is 1.5 × 1024, so it becomes "1.5 KB"
            // with the exact count in parentheses, using thousands separators. 3 × 1024 × 1024
            // shows as "3 MB" with no decimal place.
            Assert.Equal("512 bytes", new DmsNetCommon.DisplayFormat.Size(512).ComplexFormat);
            Assert.Equal("1.5 KB (1,536 bytes)", new DmsNetCommon.DisplayFormat.Size(1536).ComplexFormat);
            Assert.Equal("3 MB (3,145,728 bytes)", new DmsNetCommon.DisplayFormat.Size(3 * 1024 * 1024).ComplexFormat);
        }

        [Fact]
        public void PkceChallengeIsSha256OfVerifier()
        {
            // The outputs start empty and are filled through ref.
            string verifier = "", challenge = "", method = "", state = "";
            PKCE.GetValuesForPKCE(ref verifier, ref challenge, ref method);
            PKCE.GetValueForAuthState(ref state);

            // The challenge must be SHA-256 over the ASCII bytes of the verifier, in Base64 with
            // '=' padding removed and '+' and '/' mapped to '-' and '_'.
            byte[] hash = SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(verifier));
            Assert.Equal("S256", method);
            Assert.True(verifier.Length >= 43);
            Assert.Equal(Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_'), challenge);
            // None of the three values may contain '+', '/' or '=', so each can go into a URL
            // unescaped.
            Assert.DoesNotMatch("[+/=]", verifier + challenge + state);
            Assert.NotEmpty(state);
        }

        [Fact]
        public void ProtectedTextUnprotectsToTheOriginal()
        {
            // Protect must change the text and Unprotect must restore it. Null passes through
            // Protect as null, and an empty string through Unprotect as empty.
            string secret = DataProtection.Protect("pa$$word");
            Assert.NotEqual("pa$$word", secret);
            Assert.Equal("pa$$word", DataProtection.Unprotect(secret));
            Assert.Null(DataProtection.Protect(null));
            Assert.Equal("", DataProtection.Unprotect(""));
        }

        /// <summary>
        /// Texts are "text of " plus the resource name. Bitmaps are 16×16, or null when the name
        /// contains "missing".
        /// </summary>
        private class Loader : IResourceLoader
        {
            public string GetString(string resName) => "text of " + resName;
            public Bitmap GetBitmap(string resName) => resName.Contains("missing") ? null : new Bitmap(16, 16);
        }

        [Fact]
        public void MenuItemListTakesTextsAndIconsFromLoader()
        {
            // OPEN has real icon names and works without a document. SAVE's first three icon names
            // contain "missing", so its big icons get no bitmap, and SAVE needs a document.
            var definitions = new[]
            {
                new MenuItemDefinition(ItemId.OPEN, "btnOpen", "openFrom", true, CallbackType.CALLBACK_OPEN,
                                       "o32", "o32", "o32", "o16", "o16", "o16", true),
                new MenuItemDefinition(ItemId.SAVE, "btnSave", "saveTo", false, CallbackType.CALLBACK_SAVE,
                                       "missing", "missing", "missing", "s16", "s16", "s16", false),
            };
            MenuItemList items = MenuItemList.Create(definitions, new Loader());

            Assert.Equal(2, items.Count);
            Assert.Equal((int)ItemId.SAVE, items[1].menuItemId);
            // text is read through the loader from the second argument and tooltip from the third.
            Assert.Equal("text of btnOpen", items[0].text);
            Assert.Equal("text of saveTo", items[1].tooltip);
            Assert.Equal(CallbackType.CALLBACK_SAVE, items[1].cbType);
            Assert.NotEqual(IntPtr.Zero, items[0].hIconBig);
            // When the loader returns a null bitmap, the big icon handle stays IntPtr.Zero rather
            // than the build failing.
            Assert.Equal(IntPtr.Zero, items[1].hIconBig);
            Assert.True(items[0].enabledWithoutDoc && !items[1].enabledWithoutDoc);
        }

        /// <summary>
        /// Only id, name and type vary between items; every other argument is fixed.
        /// </summary>
        private static DMSItem Item(string id, string name, DMSItem.Type type) =>
            new DMSItem(id, name, "v" + id, "", type, 10, DateTime.UtcNow, "me", null, null, null);

        /// <summary>
        /// A tree for the picker: root 0 holds folder 1 and a.txt; folder 1 holds b.txt.
        /// </summary>
        private static Dictionary<string, DMSItem> Content(string connection, string folderId)
        {
            // Folder "0" holds Sub and a.txt, and any other id holds b.txt, so every folder except
            // the root shows the same single file.
            var content = folderId == "0"
                ? new[] { Item("1", "Sub", DMSItem.Type.FOLDER), Item("2", "a.txt", DMSItem.Type.FILE) }
                : new[] { Item("3", "b.txt", DMSItem.Type.FILE) };
            // Keyed by Id, which is the shape the picker's content callback returns.
            return content.ToDictionary(i => i.Id);
        }

        [Fact]
        public void PickerMovesDownAndUpAndReturnsChosenFile()
        {
            var path = new PathItemCollection("0", "All Files", "/");
            // The picker opens on connection c2, at the root of path.
            var picker = new ContentPickerWindow("Box", IconName.icoPerspTiff, false, "c2", ref path, "", false, false,
                () => new Dictionary<string, string> { { "c1", "first" }, { "c2", "second" } }, Content);
            var seen = new List<string>();

            bool? result = Ui.Answer<ContentPickerWindow, bool?>(picker.ShowDialog, w =>
            {
                var list = (ListView)w.Find("items");
                // Folders are listed in brackets, so the root shows "[Sub]" and "a.txt".
                seen.AddRange(list.Items.Cast<ListViewItem>().Select(i => i.Text));
                list.Select("[Sub]");
                // Open on a selected folder enters it instead of closing the dialog. The list then
                // shows b.txt, and the path box shows the joined path.
                w.Press("Open");
                seen.AddRange(list.Items.Cast<ListViewItem>().Select(i => i.Text));
                seen.Add(w.Find("path").Text);
                // Up goes back to the root, and Open on a file there closes the dialog with true.
                w.Press("Up");
                list.Select("a.txt");
                w.Press("Open");
            });

            Assert.True(result);
            Assert.Equal("c2", picker.CurrentConnection);
            Assert.Equal(new[] { "[Sub]", "a.txt", "b.txt", "All Files/Sub" }, seen);
            Assert.Equal("2", picker.SelectedItems.Single().Id);
            // After going down and back up, path holds only the root again.
            Assert.Single(path.Items);
        }

        [Fact]
        public void SavePickerReturnsNewItemInCurrentFolderOrExistingFile()
        {
            var path = new PathItemCollection("0", "All Files", "/");
            // Save mode, with "new.pdf" as the default name.
            var picker = new ContentPickerWindow("Box", IconName.icoPerspTiff, true, "c1", ref path, "new.pdf", false, false,
                () => new Dictionary<string, string> { { "c1", "first" } }, Content);
            bool? result = Ui.Answer<ContentPickerWindow, bool?>(picker.ShowDialog, w =>
            {
                ((ListView)w.Find("items")).Select("[Sub]");
                // The first Save, on a selected folder, enters Sub. The second stores into the
                // current folder and yields a new item with an empty id, the typed name and parent
                // "1".
                w.Press("Save");
                w.Press("Save");
            });
            Assert.True(result);
            DMSItem chosen = picker.SelectedItems.Single();
            Assert.Equal(("", "new.pdf", "1"), (chosen.Id, chosen.Name, chosen.ParentId));
            // path now ends at Sub, so the next picker opens there.
            Assert.Equal("All Files/Sub", path.FullPathString);

            // "B.TXT" matches the existing b.txt regardless of case, so Save returns item "3"
            // instead of a new one.
            picker = new ContentPickerWindow("Box", IconName.icoPerspTiff, true, "c1", ref path, "B.TXT", false, false,
                () => new Dictionary<string, string> { { "c1", "first" } }, Content);
            Assert.True(Ui.Answer<ContentPickerWindow, bool?>(picker.ShowDialog, w => w.Press("Save")));
            Assert.Equal("3", picker.SelectedItems.Single().Id);

            picker = new ContentPickerWindow("Box", IconName.icoPerspTiff, true, "c1", ref path, "x", false, false,
                () => new Dictionary<string, string> { { "c1", "first" } }, Content);
            // Cancel makes the dialog return false.
            Assert.False(Ui.Answer<ContentPickerWindow, bool?>(picker.ShowDialog, w => w.Press("Cancel")));
        }
    }
}
