/*
 * Runs gdrive commands against one GoogleApiWrapper built with the current UI culture. serve,
 * browse, signin and special need no stored token. Every other command, unknown ones included,
 * first resolves a token file from GDRIVE_ACCOUNT or "*" and authenticates with it; token only
 * prints that file and stops before authentication. Download and upload are called directly as
 * DoWork handlers, so they run synchronously on this thread.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Google.Apis.Drive.v3.Data;
using File = Google.Apis.Drive.v3.Data.File;
using GoogleDrive.Core;

namespace Host
{
    /// <summary>
    /// gdrive commands: the Google Drive client's jobs. After 'signin', the commands sign in with
    /// the stored token of the account named by GDRIVE_ACCOUNT (a token file name pattern, default
    /// the first stored one).
    /// </summary>
    internal static class GoogleDriveCommands
    {
        public static int Run(string command, string[] a)
        {
            var drive = new GoogleApiWrapper(CultureInfo.CurrentUICulture);
            switch (command)
            {
                case "serve":
                    // The stand-in for Drive and Google's sign-in, until the process is killed.
                    var server = new Google.Apis.Drive.v3.Stub.DriveServer(Environment.GetEnvironmentVariable("GOOGLE_DRIVE_DIR"), int.Parse(a[0]));
                    server.Start();
                    Console.WriteLine("serving " + server.BaseUrl);
                    // Blocks this thread forever, so the return below is never reached while
                    // serving.
                    System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                    return 0;
                case "browse":
                    // Plays the browser: follows the authorize URL and its redirect to the loopback.
                    var request = (HttpWebRequest)WebRequest.Create(a[0]);
                    // HttpWebRequest follows redirects by default, so ResponseUri is the final
                    // address reached; a non-success status throws WebException instead of
                    // printing.
                    using (var response = (HttpWebResponse)request.GetResponse())
                        Console.WriteLine((int)response.StatusCode + " " + response.ResponseUri);
                    return 0;
                case "signin":
                    // GetAwaiter().GetResult() blocks on the sign-in and rethrows a failure
                    // unwrapped rather than as AggregateException; a null user returns 1 with no
                    // message.
                    UserInfo user = drive.AskUserToAuthenticate(null).GetAwaiter().GetResult();
                    if (user == null)
                        return 1;
                    Console.WriteLine("signed in as " + user.OwnerName + " <" + user.Email + ">, account " + user.LocalUserId);
                    return 0;
                case "special":
                    foreach (var folder in new[] { GoogleApiWrapper.SpecialFolder.VirtualRoot, GoogleApiWrapper.SpecialFolder.MyDrive,
                                                   GoogleApiWrapper.SpecialFolder.SharedWithMe, GoogleApiWrapper.SpecialFolder.Starred })
                        Console.WriteLine(folder.ID + "\t" + folder.Name + "\t" + GoogleApiWrapper.SpecialFolder.IsSpecialFolder(folder.ID));
                    return 0;
            }
            string token = GoogleApiWrapper.GetTokenFileName(Environment.GetEnvironmentVariable("GDRIVE_ACCOUNT") ?? "*");
            if (command == "token")
            {
                Console.WriteLine(token);
                return 0;
            }
            // Only the token's file name is passed, without its directory.
            drive.AuthAndWait(Path.GetFileName(token));
            switch (command)
            {
                case "root":
                    Console.WriteLine(drive.GetRootFolderId());
                    return 0;
                case "list":
                    // Defaults to the root folder; the query string leaves out trashed items.
                    foreach (File f in drive.GetChildItems(a.Length > 0 ? a[0] : "root", "", "trashed = false"))
                        Print(f);
                    return 0;
                case "search":
                    foreach (File f in drive.GetItems("", a[0]))
                        Print(f);
                    return 0;
                case "info":
                    File info = drive.GetFileInfo(a[0]);
                    Print(info);
                    // Null owners print as an empty list; the shortcut and folder checks are
                    // further calls, the folder one by id rather than on info.
                    Console.WriteLine("owners " + string.Join(", ", (info.Owners ?? new User[0]).Select(o => o.EmailAddress)) +
                                      (drive.IsShortcut(info) ? ", shortcut to " + drive.GetTargetId(a[0]) : "") +
                                      (drive.IsFolder(a[0]) ? ", folder" : ""));
                    return 0;
                case "download":
                    // Called with a null sender, so the download runs on this thread and the saved
                    // line prints only after it returns.
                    drive.DownloadFileProgress(null, new DoWorkEventArgs(new DownloadProgressData
                    {
                        FileId = a[0],
                        Destination = a[1],
                        UpdateProgress = p => Console.WriteLine("progress " + p + "%")
                    }));
                    Console.WriteLine("saved " + a[1]);
                    return 0;
                case "upload":
                case "update":
                    var work = new DoWorkEventArgs(new UploadProgressData
                    {
                        SourceFile = a[0],
                        DestinationFile = command == "update" ? drive.GetFileInfo(a[1], "name").Name : a.Length > 2 ? a[2] : Path.GetFileName(a[0]),
                        Parents = command == "upload" ? new[] { a[1] }.ToList() : null,
                        UploadModeCreate = command == "upload",
                        FileID = command == "update" ? a[1] : null,
                        UpdateProgress = p => Console.WriteLine("progress " + p + "%")
                    });
                    // The handler leaves its outcome in work.Result, printed next.
                    drive.UploadFileProgress(null, work);
                    Console.WriteLine(work.Result);
                    return 0;
                case "copy":
                    Console.WriteLine(drive.Copy(a[0], a[1], new[] { a[2] }.ToList()));
                    return 0;
                case "trash":
                case "delete":
                    drive.Delete(a[0], command == "trash" ? GoogleApiWrapper.DeleteMode.MoveToTrash : GoogleApiWrapper.DeleteMode.Permanently);
                    Console.WriteLine(command == "trash" ? "trashed" : "deleted");
                    return 0;
                case "can-download":
                    Console.WriteLine(drive.CanDownload(a[0], out var owners) + "\towners " + string.Join(", ", (owners ?? new User[0]).Select(o => o.EmailAddress)));
                    return 0;
                case "can-modify":
                    Console.WriteLine(drive.CanModifyContent(a[0], out _));
                    return 0;
            }
            Console.Error.WriteLine("unknown gdrive command: " + command);
            return 2;
        }

        private static void Print(File f)
        {
            // Trashed is a nullable bool, so == true prints trashed only when it is set and true.
            Console.WriteLine(string.Join("\t", f.Id, f.MimeType, f.Name, f.Size, f.Trashed == true ? "trashed" : ""));
        }
    }
}
