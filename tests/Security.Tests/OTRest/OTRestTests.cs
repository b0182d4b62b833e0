/*
 * Tests run the OTREST client and Utils over HTTP against a local Server bound to a loopback port.
 * Each test instance writes its own users, nodes and version files into a new temp folder, starts
 * the Server on it and deletes both in Dispose, so tests share no state. Most tests sign in
 * through Init before calling node, reservation and download methods and check results or
 * ApiException error codes. root is the server address without the API path, used to test URL
 * checking and guessing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ContentServerRest;
using EC;
using Microsoft.Win32;
using OTRest.Client;
using Xunit;

namespace Security.Tests.OTRest
{
    /// <summary>
    /// The REST client against the Content Server stand-in on a free port: Admin (1000) and bob
    /// (1001); node 2000 has two versions, 2001 is reserved by bob.
    /// </summary>
    public class OTRestTests : IDisposable
    {
        private readonly string data = Path.Combine(Path.GetTempPath(), "cs-test-" + Guid.NewGuid().ToString("N"));
        private readonly Server server;
        private readonly string root;

        public OTRestTests()
        {
            Directory.CreateDirectory(Path.Combine(data, "versions", "2000"));
            File.WriteAllText(Path.Combine(data, "users.tsv"), "1000\tAdmin\tsecret\n1001\tbob\tpw\n");
            // The third column is the reserving user's ID, 0 meaning none: 2001 starts reserved by
            // bob.
            File.WriteAllText(Path.Combine(data, "nodes.tsv"), "2000\tplan.txt\t0\n2001\tbudget.txt\t1001\n");
            // Version files are named by number; a download with no version gets the highest one.
            File.WriteAllText(Path.Combine(data, "versions", "2000", "1"), "first");
            File.WriteAllText(Path.Combine(data, "versions", "2000", "2"), "second");
            server = new Server(data, FreePort());
            server.Start();
            // Requires BaseUrl to end in "/api/v1".
            root = server.BaseUrl.Substring(0, server.BaseUrl.Length - "/api/v1".Length);
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(data, true);
        }

        /// <summary>
        /// Port 0 lets the system pick a free port; stopping the listener releases it for the
        /// Server or, as in TestUrl, leaves it with nothing listening.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Signs in as "admin" although the user is named "Admin", so the name is matched without
        /// case.
        /// </summary>
        private OTREST SignedIn(string user = "admin", string password = "secret")
        {
            var api = new OTREST(server.BaseUrl, user, password);
            api.Init();
            return api;
        }

        [Fact]
        public void PingSignInAndCurrentUser()
        {
            var api = new OTREST(server.BaseUrl, "admin", "secret");
            // Ping succeeds before any sign-in.
            Assert.True(api.Ping());
            api.Init();
            Assert.Single(api.Config.DefaultHeader);
            // A second Init still leaves one default header, not two.
            api.Init();
            Assert.Single(api.Config.DefaultHeader);
            User user = api.GetCurrentUser();
            Assert.Equal((1000, "Admin"), (user.ID, user.Name));
        }

        [Fact]
        public void NodeNameAndReserver()
        {
            OTREST api = SignedIn();
            Assert.Equal("budget.txt", api.GetNodeName(2001));
            Assert.Equal(1001, api.GetReserver(2001));
            Assert.Equal(0, api.GetReserver(2000));
            Assert.Equal(404, Assert.Throws<ApiException>(() => api.GetNodeName(9999)).ErrorCode);
        }

        [Fact]
        public void CheckOutReservesAndCheckInReleases()
        {
            OTREST api = SignedIn();
            Assert.True(api.CheckOut(2000));
            // Checking out a node the same user already holds still returns true.
            Assert.True(api.CheckOut(2000));
            Assert.Equal(1000, SignedIn("bob", "pw").GetReserver(2000));
            api.CheckIn(2000);
            Assert.Equal(0, api.GetReserver(2000));
            // Checking in a node that is no longer reserved does not throw.
            api.CheckIn(2000);
            Assert.Equal(0, api.GetReserver(2000));
        }

        [Fact]
        public void NodeReservedByAnotherUserIsNotTaken()
        {
            OTREST api = SignedIn();
            // A node reserved by bob gives 400 on check-out and an error on check-in, and bob
            // keeps it.
            Assert.Equal(400, Assert.Throws<ApiException>(() => api.CheckOut(2001)).ErrorCode);
            Assert.Throws<ApiException>(() => api.CheckIn(2001));
            Assert.Equal(1001, api.GetReserver(2001));
        }

        [Fact]
        public void DownloadTakesLatestOrGivenVersion()
        {
            OTREST api = SignedIn();
            string file = Path.Combine(data, "out.txt");
            api.Download(2000, file);
            Assert.Equal("second", File.ReadAllText(file));
            api.DownloadVersion(2000, 1, file);
            Assert.Equal("first", File.ReadAllText(file));
            // Node 2000 has only versions 1 and 2.
            Assert.Throws<ApiException>(() => api.DownloadVersion(2000, 3, file));
        }

        [Fact]
        public void TestUrlTellsMissingApiFromWrongPassword()
        {
            Assert.Equal(Utils.URLTEST_RESULT.Success, Utils.TestUrl(server.BaseUrl, "admin", "secret"));
            Assert.Equal(Utils.URLTEST_RESULT.AuthenticationFailed, Utils.TestUrl(server.BaseUrl, "admin", "wrong"));
            // Both the server root and a port with nothing listening count as no REST API.
            Assert.Equal(Utils.URLTEST_RESULT.NoRestApi, Utils.TestUrl(root, "admin", "secret"));
            Assert.Equal(Utils.URLTEST_RESULT.NoRestApi, Utils.TestUrl("http://127.0.0.1:" + FreePort() + "/api/v1", "admin", "secret"));
        }

        [Fact]
        public void GuessedUrlIsWrittenBack()
        {
            // Spaces and the trailing slash are dropped and "/api/v1" is put on; the guessed
            // address goes back through ref.
            string url = " " + root + "/ ";
            Assert.Equal(Utils.URLTEST_RESULT.Success, Utils.TestAndGuessUrl(ref url, "admin", "secret"));
            Assert.Equal(server.BaseUrl, url);

            url = root + "/api";
            // The guessed address is written back even when the password is refused.
            Assert.Equal(Utils.URLTEST_RESULT.AuthenticationFailed, Utils.TestAndGuessUrl(ref url, "admin", "wrong"));
            Assert.Equal(server.BaseUrl, url);

            url = root + "/other";
            // When no guess finds the API, the address stays as given.
            Assert.Equal(Utils.URLTEST_RESULT.NoRestApi, Utils.TestAndGuessUrl(ref url, "admin", "secret"));
            Assert.Equal(root + "/other", url);
        }

        [Fact]
        public void InstallIsFoundInTheRegistry()
        {
            const string key = @"CLSID\{DB06789A-924B-4833-B100-5B5B8FA811CC}\InprocServer32";
            var log = new TraceSource("test");
            // The 32-bit class root view is used to create and delete the key; before it exists
            // the check fails.
            Assert.False(Utils.CheckInstall(log, 1));
            using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32).CreateSubKey(key))
                k.SetValue("", "ECSDK.dll");
            try
            {
                Assert.True(Utils.CheckInstall(log, 1));
            }
            finally
            {
                // Removes the whole CLSID key so later runs start without it, even when the assert
                // fails.
                RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32).DeleteSubKeyTree(@"CLSID\{DB06789A-924B-4833-B100-5B5B8FA811CC}");
            }
        }
    }
}
