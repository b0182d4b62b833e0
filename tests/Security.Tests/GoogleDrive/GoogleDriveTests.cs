/*
 * Runs GoogleApiWrapper end to end against a local DriveServer that serves a temporary folder as
 * My Drive. The constructor builds that folder with content files and the tab-separated .drive
 * metadata files, starts the server on a free port and points the wrapper's endpoint environment
 * variables at it. Most tests call SignIn first, then exercise listing, shortcut, download,
 * upload, copy, delete or capability calls and check both the return values and the files on disk.
 * The environment variables and appdata folder are process-wide, so each test's constructor sets
 * them again, and Dispose stops the server and deletes the whole tree.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Google.Apis.Drive.v3.Stub;
using GoogleDrive.Core;
using Xunit;
using DriveFile = Google.Apis.Drive.v3.Data.File;

namespace Security.Tests.GoogleDrive
{
    /// <summary>
    /// The Google Drive client against the Drive and sign-in stand-in on a free port: My Drive holds
    /// Docs/a.txt and big.bin; a reader's file is shared with the user. The browser is played by
    /// the example host's 'gdrive browse'.
    /// </summary>
    public class GoogleDriveTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per test instance gives each test its own tree, so files written by one
        /// test never show up in another's listings.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "gdrive-test-" + Guid.NewGuid().ToString("N"));
        private readonly DriveServer server;
        private readonly GoogleApiWrapper drive = new GoogleApiWrapper(CultureInfo.InvariantCulture);

        public GoogleDriveTests()
        {
            string folder = Path.Combine(root, "drive");
            Directory.CreateDirectory(Path.Combine(folder, "Docs"));
            // The .drive folder holds the server's metadata and stays out of the root listing;
            // files under .drive/shared are what the server lists as shared with the user.
            Directory.CreateDirectory(Path.Combine(folder, ".drive"));
            Directory.CreateDirectory(Path.Combine(folder, ".drive", "shared"));
            File.WriteAllText(Path.Combine(folder, "Docs", "a.txt"), "hello");
            // 700000 bytes of a repeating 0 to 255 pattern is large enough for the download test
            // to see more than two progress reports and still compare byte for byte.
            File.WriteAllBytes(Path.Combine(folder, "big.bin"), Enumerable.Range(0, 700000).Select(i => (byte)i).ToArray());
            File.WriteAllText(Path.Combine(folder, ".drive", "shared", "theirs.txt"), "theirs");
            // Each line maps a Drive ID to a path relative to the drive folder; the tests address
            // files by these IDs (docs, a1, big, theirs).
            File.WriteAllText(Path.Combine(folder, ".drive", "ids"), "docs\tDocs\na1\tDocs/a.txt\nbig\tbig.bin\ntheirs\t.drive/shared/theirs.txt\n");
            // Declares shortcut cut with target a1, which the shortcut test resolves; it also
            // counts as one of the 1102 children of docs in the paging test.
            File.WriteAllText(Path.Combine(folder, ".drive", "shortcuts"), "cut\tlink to a\tdocs\ta1\n");
            // Port 0 lets the server take any free port; BaseUrl then holds the address actually
            // bound.
            server = new DriveServer(folder, 0);
            server.Start();
            string url = server.BaseUrl;
            // The wrapper takes its endpoints from these variables, so all Drive and sign-in
            // traffic goes to the local server.
            Environment.SetEnvironmentVariable("GOOGLE_DRIVE_URL", url);
            Environment.SetEnvironmentVariable("GOOGLE_AUTH_URL", url + "o/oauth2/v2/auth");
            Environment.SetEnvironmentVariable("GOOGLE_TOKEN_URL", url + "token");
            Environment.SetEnvironmentVariable("GOOGLE_USERINFO_URL", url + "oauth2/v3/userinfo");
            Environment.SetEnvironmentVariable("GOOGLE_USER", "ann@example.com");
            // Setting null removes the variable, so scopes set by
            // MissingDriveScopeIsNoGrantedAccess never leak into the next test.
            Environment.SetEnvironmentVariable("GOOGLE_GRANT_SCOPES", null);
            // %s is where the sign-in address goes when the wrapper launches the browser command.
            Environment.SetEnvironmentVariable("BROWSER", "mono " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Host.exe") + " gdrive browse %s");
            // Points the application data folder into the temporary tree, so anything written
            // there is deleted in Dispose.
            Galtarix.PowerPDF.globals.globals.appdata_folder = Path.Combine(root, "appdata");
        }

        public void Dispose()
        {
            server.Dispose();
            // Recursive delete also removes generated files such as the 1100 paging files and
            // downloaded outputs.
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Blocks on the sign-in task; a failure arrives wrapped in an AggregateException, not as
        /// the inner exception itself.
        /// </summary>
        private UserInfo SignIn() => drive.AskUserToAuthenticate(null).Result;

        private string Id(string name) => drive.GetItems("id, name", "name = '" + name + "'").Single().Id;

        [Fact]
        public void SignInInTheBrowserStoresTheTokenForTheNextSession()
        {
            // Signs in through the browser once; a second wrapper then reuses the stored token by
            // local user ID, and an unknown ID fails.
            UserInfo user = SignIn();
            Assert.Equal(("ann", "ann@example.com"), (user.OwnerName, user.Email));
            // The token file name ends with the local user ID, which is how AuthAndWait later
            // finds it.
            Assert.EndsWith(user.LocalUserId, GoogleApiWrapper.GetTokenFileName(user.LocalUserId));

            var next = new GoogleApiWrapper(CultureInfo.InvariantCulture);
            next.AuthAndWait(user.LocalUserId);
            // The same root folder ID shows the second wrapper reached the same account without
            // opening a browser.
            Assert.Equal(drive.GetRootFolderId(), next.GetRootFolderId());

            var failure = Assert.Throws<GoogleDriveCoreException>(() => next.AuthAndWait("nobody"));
            Assert.Equal(GoogleDriveCoreException.Types.Authentication, failure.Type);
            Assert.NotNull(failure.InnerException);
            // After a failed AuthAndWait the wrapper has no usable session, even though it had
            // signed in just before.
            Assert.Throws<GoogleDriveCoreException>(() => next.GetRootFolderId());

            // A token response without refresh_token and id_token, as on a repeated sign-in, keeps its other fields.
            var tcp = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            tcp.Start();
            string tokenUrl = "http://127.0.0.1:" + ((System.Net.IPEndPoint)tcp.LocalEndpoint).Port + "/token/";
            tcp.Stop();
            var listener = new System.Net.HttpListener();
            // HttpListener prefixes must end with a slash, hence the trailing slash in tokenUrl.
            listener.Prefixes.Add(tokenUrl);
            listener.Start();
            Environment.SetEnvironmentVariable("GOOGLE_TOKEN_URL", tokenUrl);
            // The exchange is started before GetContext, so the request is already pending when
            // the listener accepts it and answers by hand.
            Task<Dictionary<string, string>> exchange = GoogleRestApiWrapper.ExchangeAuthCodeToToken("code", null, "http://127.0.0.1/");
            System.Net.HttpListenerContext answer = listener.GetContext();
            byte[] body = System.Text.Encoding.UTF8.GetBytes("{\"access_token\":\"a\",\"token_type\":\"Bearer\",\"expires_in\":3599,\"scope\":\"s\"}");
            answer.Response.OutputStream.Write(body, 0, body.Length);
            answer.Response.Close();
            // Missing refresh_token and id_token come back as keys holding null; a missing key
            // would make the indexer throw KeyNotFoundException instead.
            Assert.Equal(("a", "s", null, null), (exchange.Result["AccessToken"], exchange.Result["Scope"], exchange.Result["RefreshToken"], exchange.Result["IdToken"]));
            listener.Stop();
        }

        [Fact]
        public async Task MissingDriveScopeIsNoGrantedAccess()
        {
            // The first grant has no Drive scope at all; the second has only the read-only Drive
            // scope, which is still refused as no granted access.
            foreach (string granted in new[] { "profile email", "profile email https://www.googleapis.com/auth/drive.readonly" })
            {
                Environment.SetEnvironmentVariable("GOOGLE_GRANT_SCOPES", granted);
                // ThrowsAsync awaits the task, so the typed exception surfaces unwrapped.
                var failure = await Assert.ThrowsAsync<GoogleDriveCoreException>(() => drive.AskUserToAuthenticate(null));
                Assert.Equal(GoogleDriveCoreException.Types.NoGrantedAccess, failure.Type);
            }
        }

        [Fact]
        public void StoredTokenPastItsLifetimeIsRenewedAtTheTokenServer()
        {
            UserInfo user = SignIn();
            // The client's token is stored per local user ID under DataStoreFolder; backdating
            // IssuedUtc two hours puts it past the lifetime of an access token (expires_in 3599
            // seconds, as in the response above).
            var stored = new global::GoogleDrive.Serializer.TokenSerializer(GoogleApiWrapper.DataStoreFolder, user.LocalUserId);
            var token = stored.Deserialize();
            token.IssuedUtc = DateTime.UtcNow.AddHours(-2);
            stored.Serialize(token);
            string tokens = Path.Combine(root, "drive", ".drive", "tokens");
            string old = DateTime.UtcNow.AddHours(-2).ToString("o");
            // Rows whose fourth field is access get their third field replaced with the same
            // two-hours-old time, so the server's record agrees with the backdated client token.
            File.WriteAllLines(tokens, File.ReadAllLines(tokens).Select(l => l.Split('\t')).Select(r => string.Join("\t", r[3] == "access" ? new[] { r[0], r[1], old, r[3], r[4] } : r)));

            var next = new GoogleApiWrapper(CultureInfo.InvariantCulture);
            next.AuthAndWait(user.LocalUserId);
            Assert.Contains("a.txt", next.GetChildItems("docs").Select(f => f.Name));
            // A new access row with a different issue time shows that listing made the wrapper
            // renew the token at the token endpoint.
            Assert.Contains(File.ReadAllLines(tokens), l => l.Split('\t')[3] == "access" && l.Split('\t')[2] != old);
        }

        [Fact]
        public void RedirectIsCheckedForErrorStateAndScope()
        {
            // VerifyRedirectQuery is private, so reflection calls it with the parsed query and the
            // expected state; ToString turns the returned enum into its name.
            MethodInfo verify = typeof(GoogleApiWrapper).GetMethod("VerifyRedirectQuery", BindingFlags.NonPublic | BindingFlags.Instance);
            string Check(string query, string state) => verify.Invoke(drive, new object[] { System.Web.HttpUtility.ParseQueryString(query), state }).ToString();
            string all = "&scope=" + Uri.EscapeDataString(GoogleApiWrapper.Scopes.ScopeRequiredStr);

            Assert.Equal("Ok", Check("code=c&state=s" + all, "s"));
            // State mismatch fails, a missing state fails when one is expected, an empty expected
            // state accepts an absent one, an error parameter fails despite a code, and a scope
            // without the Drive scope gives NoGrantedAccess.
            Assert.Equal("Failed", Check("code=c&state=x" + all, "s"));
            Assert.Equal("Failed", Check("code=c" + all, "s"));
            Assert.Equal("Ok", Check("code=c" + all, ""));
            Assert.Equal("Failed", Check("code=c&error=denied" + all, ""));
            Assert.Equal("NoGrantedAccess", Check("code=c&scope=profile+email", ""));
        }

        [Fact]
        public void ListingPagesPastOneThousandFiles()
        {
            SignIn();
            for (int i = 0; i < 1100; i++)
                File.WriteAllText(Path.Combine(root, "drive", "Docs", "f" + i + ".txt"), "x");

            // 1100 new files plus a.txt and the shortcut make 1102 children, more than one page of
            // a thousand, so the count only holds if later pages are fetched.
            Assert.Equal(1102, drive.GetChildItems("docs", "id, name", "trashed = false").Count);
            // The root holds only big.bin and Docs, since .drive is never listed; names are sorted
            // because the listing order is not checked.
            Assert.Equal(new[] { "big.bin", "Docs" }, drive.GetChildItems("root").Select(f => f.Name).OrderBy(n => n));
            Assert.Equal(new[] { "theirs.txt" }, drive.GetItems("id, name", "sharedWithMe").Select(f => f.Name));
            // A wrapper that never signed in returns an empty list instead of throwing.
            Assert.Empty(new GoogleApiWrapper(CultureInfo.InvariantCulture).GetItems());
        }

        [Fact]
        public void ShortcutsLeadToTheirTarget()
        {
            SignIn();
            Assert.True(drive.IsShortcut("cut"));
            Assert.Equal("a1", drive.GetTargetId("cut"));
            Assert.Equal("a.txt", drive.GetTargetFile("cut").Name);
            // Shortcut IDs are replaced by their targets and other IDs pass through, in input
            // order.
            Assert.Equal(new List<string> { "a1", "big" }, drive.GetTargetIdList(new List<string> { "cut", "big" }));
            Assert.False(drive.IsShortcut("a1"));
            Assert.True(drive.IsFolder("docs"));
            Assert.Equal(new List<string> { "a.txt", "Docs" }, drive.GetFileName(new[] { "a1", "docs" }));

            string target = Path.Combine(root, "out.txt");
            // Downloading a shortcut writes the target file's content, here a.txt.
            drive.DownloadFile("cut", target);
            Assert.Equal("hello", File.ReadAllText(target));
        }

        [Fact]
        public void DownloadReportsProgressAndRefusesFolders()
        {
            SignIn();
            var progress = new List<int>();
            string target = Path.Combine(root, "big.out");
            // DownloadFileProgress is a DoWork handler called directly with a null sender;
            // UpdateProgress receives the percentages, ending at 100.
            drive.DownloadFileProgress(null, new DoWorkEventArgs(new DownloadProgressData { FileId = "big", Destination = target, UpdateProgress = progress.Add }));

            Assert.Equal(File.ReadAllBytes(Path.Combine(root, "drive", "big.bin")), File.ReadAllBytes(target));
            Assert.Equal(100, progress.Last());
            Assert.True(progress.Count > 2);
            var refused = Assert.Throws<GoogleDriveCoreException>(() => drive.DownloadFile("docs", target));
            Assert.Equal(GoogleDriveCoreException.Types.Download, refused.Type);
            // A folder download fails with Download on the outside and NotSupportedFileType as the
            // inner cause.
            Assert.Equal(GoogleDriveCoreException.Types.NotSupportedFileType, ((GoogleDriveCoreException)refused.InnerException).Type);
            // IDs listed in the restricted file are refused by the server, so downloading theirs
            // then fails.
            File.WriteAllText(Path.Combine(root, "drive", ".drive", "restricted"), "theirs\n");
            Assert.Equal(GoogleDriveCoreException.Types.Download, Assert.Throws<GoogleDriveCoreException>(() => drive.DownloadFile("theirs", target)).Type);
        }

        [Fact]
        public void UploadCreatesAndUpdatesWithProgress()
        {
            SignIn();
            string source = Path.Combine(root, "new.txt");
            File.WriteAllText(source, "new");
            var progress = new List<int>();
            // Create mode places new.txt in docs; like any DoWork handler, UploadFileProgress
            // leaves its result, the new file ID, in work.Result.
            var work = new DoWorkEventArgs(new UploadProgressData
            {
                SourceFile = source, DestinationFile = "new.txt", Parents = new List<string> { "docs" }, UploadModeCreate = true, UpdateProgress = progress.Add
            });
            drive.UploadFileProgress(null, work);

            DriveFile created = drive.GetFileInfo((string)work.Result);
            Assert.Equal(("new.txt", "docs"), (created.Name, created.Parents.Single()));
            Assert.Equal(100, progress.Last());

            File.WriteAllText(source, "changed");
            // Update mode keeps ID a1 and overwrites the existing file on disk.
            Assert.Equal("a1", drive.UploadFile(source, "a.txt", null, GoogleApiWrapper.UploadMode.Update, "a1"));
            Assert.Equal("changed", File.ReadAllText(Path.Combine(root, "drive", "Docs", "a.txt")));
            // theirs is shared with the user, who may not change its content, so the update fails
            // with Upload.
            Assert.Equal(GoogleDriveCoreException.Types.Upload,
                         Assert.Throws<GoogleDriveCoreException>(() => drive.UploadFile(source, "x", null, GoogleApiWrapper.UploadMode.Update, "theirs")).Type);
        }

        [Fact]
        public void CopyMakesAnotherFile()
        {
            SignIn();
            // The copy lands in root as b.txt under a new ID while a1 stays in place.
            string copy = drive.Copy("a1", "b.txt", new List<string> { "root" });
            Assert.Equal("hello", File.ReadAllText(Path.Combine(root, "drive", "b.txt")));
            Assert.NotEqual("a1", copy);
        }

        [Fact]
        public void TrashKeepsTheFileDeleteRemovesIt()
        {
            SignIn();
            // Trash sets the trashed flag, hides the file from trashed = false listings and keeps
            // it on disk; permanent delete removes it, and a later delete fails with MetaData and
            // an inner cause.
            drive.Delete("a1", GoogleApiWrapper.DeleteMode.MoveToTrash);
            Assert.True(drive.GetFileInfo("a1", "trashed").Trashed);
            Assert.DoesNotContain(drive.GetChildItems("docs", "", "trashed = false"), f => f.Id == "a1");
            Assert.True(File.Exists(Path.Combine(root, "drive", "Docs", "a.txt")));

            drive.Delete("a1", GoogleApiWrapper.DeleteMode.Permanently);
            Assert.False(File.Exists(Path.Combine(root, "drive", "Docs", "a.txt")));
            var missing = Assert.Throws<GoogleDriveCoreException>(() => drive.Delete("a1", GoogleApiWrapper.DeleteMode.MoveToTrash));
            Assert.Equal(GoogleDriveCoreException.Types.MetaData, missing.Type);
            Assert.NotNull(missing.InnerException);
        }

        [Fact]
        public void CapabilitiesFollowTheRole()
        {
            SignIn();
            // The user's own file can be downloaded and changed; the shared file can be downloaded
            // but not changed, still returns its metadata through out, and loses download once
            // restricted.
            Assert.True(drive.CanDownload("a1", out var owners));
            Assert.Equal("ann@example.com", owners.Single().EmailAddress);
            Assert.True(drive.CanModifyContent("a1", out _));
            Assert.True(drive.CanDownload("theirs", out owners));
            Assert.Equal("owner@example.com", owners.Single().EmailAddress);
            Assert.False(drive.CanModifyContent("theirs", out DriveFile theirs));
            Assert.NotNull(theirs);
            File.WriteAllText(Path.Combine(root, "drive", ".drive", "restricted"), "theirs\n");
            Assert.False(drive.CanDownload("theirs", out _));
        }
    }
}
