/*
 * A console dispatcher for the Box connector. Run creates a Connector and handles signin before
 * any lookup, since signing in needs no existing connection. Every other command runs on the
 * connection ConnectionManager reports as selected, with its progress printed to the console.
 * Arguments are read by position from a, and a missing required one throws
 * IndexOutOfRangeException. Exit codes are 0 for success, 1 for a false answer, a null item or no
 * connection, and 2 for an unknown command.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using BoxConnector;
using DmsNetCommon.Forms;
using DmsNetCommon.GenericTypes;

namespace Host
{
    /// <summary>
    /// box commands: the Box connector's jobs, on the connection signed in last.
    /// </summary>
    internal static class BoxCommands
    {
        public static int Run(string command, string[] a)
        {
            new Connector();
            if (command == "signin")
                return SignIn(a[0]);

            var manager = ConnectionManager.Instance;
            string id = manager.GetSelectedConnectionId();
            // There is no selected connection until signin has saved one.
            if (id == null)
            {
                Console.Error.WriteLine("not signed in: run 'box signin <code>' first");
                return 1;
            }
            // The cast throws InvalidCastException if the stored connection is of another type.
            var c = (BoxConnection)manager.Connections[id];
            c.UpdateProgress = p => Console.WriteLine("progress " + p + "%");
            // The path starts at folder id "0", named Box. The moved command appends folders to
            // it, and the pick commands may replace it through ref.
            var path = new PathItemCollection("0", "Box", "/");
            switch (command)
            {
                case "list":
                    // a[0] is the folder id. Each item is printed as one tab-separated line with
                    // its modified time in round-trip format.
                    foreach (DMSItem i in c.GetFolderContent(a[0]).Values)
                        Console.WriteLine(string.Join("\t", i.Id, i.ItemType, i.Name, i.VersionId, i.Size, i.ModifiedAt.ToString("o"),
                                                      i.LockedBy, i.ToolTipText));
                    return 0;
                case "download":
                    // The optional a[2] selects a version. When the stream is null, the command
                    // returns 1 before the target file is created.
                    using (Stream s = c.GetDocContent(a[0], a.Length > 2 ? a[2] : null))
                    {
                        if (s == null)
                            return 1;
                        using (FileStream f = File.Create(a[1]))
                            s.CopyTo(f);
                    }
                    Console.WriteLine("saved " + a[1]);
                    return 0;
                case "upload":
                    // When no name is given in a[2], the local file's name is used.
                    return Print(c.AddNewDoc(a[0], a[1], a.Length > 2 ? a[2] : Path.GetFileName(a[0])));
                case "upload-version":
                    return Print(c.AddNewVersionToDoc(a[0], a[1], a[2]));
                case "info":
                    return Print(c.GetDocItemData(a[0]));
                case "properties":
                    foreach (var p in c.GetDocProperties(a[0], a.Length > 1 ? a[1] : ""))
                        Console.WriteLine(p.Key + ": " + p.Value);
                    return 0;
                case "is-locked":
                    bool locked = c.IsDocumentLocked(a[0], out string user);
                    // A null user is printed as "locked by me".
                    Console.WriteLine(locked ? "locked" + (user == null ? " by me" : " by " + user) : "not locked");
                    return 0;
                case "lock":
                    return Answer(c.LockDocument(a[0]));
                case "unlock":
                    return Answer(c.UnlockDocument(a[0]));
                case "can-download":
                    return Answer(c.CanDownloadDocument(a[0]));
                case "can-upload":
                    return Answer(c.CanUploadToDocument(a[0]));
                case "can-upload-folder":
                    bool can = c.CanUploadToFolder(a[0], out string folderName);
                    Console.WriteLine(folderName + ": " + can);
                    return 0;
                case "can-lock":
                    // The current owners are read first. A missing item or a null OwnedBy becomes
                    // an empty list.
                    return Answer(c.CanLockDocument(a[0], c.GetDocItemData(a[0])?.OwnedBy ?? new DMSUser[0]));
                case "changed":
                    // The time is converted to UTC; for example, 10:00+02:00 becomes 08:00 UTC.
                    return Answer(c.HasDocumentChanged(a[0], DateTimeOffset.Parse(a[1]).UtcDateTime));
                case "moved":
                    // a[1] is a path such as /A/B. Split gives "", "A" and "B", Skip(1) drops the
                    // empty first part, and each id is also used as its name.
                    foreach (string folderId in a[1].Split('/').Skip(1))
                        path.Append(new PathItem(folderId, folderId));
                    bool moved = c.WasDocumentMovedOrRenamed(a[0], path, a[2], out PathItemCollection now, out string name);
                    Console.WriteLine(moved + (now == null ? "" : "\t" + now.FullPathString + "\t" + name));
                    return 0;
                case "delete":
                    return Answer(c.DeleteDoc(a[0]));
                case "delete-version":
                    return Answer(c.DeleteDocVersion(a[0], a[1]));
                case "pick":
                    // a[0] equal to "multi" allows picking several documents. The folder is
                    // printed afterwards because the picker may change path.
                    foreach (DMSItem i in UIManager.Instance.PickDocuments(a.Length > 0 && a[0] == "multi", ref path))
                        Print(i);
                    Console.WriteLine("folder " + path.FullPathString);
                    return 0;
                case "pick-destination":
                    return Print(UIManager.Instance.PickNewDestination(a[0], ref path));
                case "pick-version":
                    // This command passes the selected connection's id, not a document id.
                    return Print(UIManager.Instance.PickNewVersionDestination(id, a[0], ref path));
                case "ask":
                    return Answer(UIManager.Instance.DoUpdateModifiedDoc(a[0]));
                case "show-properties":
                    UIManager.Instance.ShowDocProperties(c.GetDocProperties(a[0], a.Length > 1 ? a[1] : ""));
                    return 0;
                case "upload-with-progress":
                    var data = new ProgressData();
                    object result = UIManager.Instance.RunLongProcess("Box", "Uploading...", (s, e) =>
                    {
                        // Inside the worker, progress is redirected from the console to the
                        // dialog's ProgressData.
                        c.UpdateProgress = ((ProgressData)e.Argument).UpdateProgress;
                        e.Result = c.AddNewDoc(a[0], a[1], Path.GetFileName(a[0]));
                    }, data, indeterminate: false);
                    // A null or non-item result prints "none" and returns 1.
                    return Print(result as DMSItem);
            }
            // Any command not matched by the switch ends here.
            Console.Error.WriteLine("unknown box command: " + command);
            return 2;
        }

        private static int SignIn(string code)
        {
            var c = new BoxConnection();
            Console.WriteLine("authorize at " + c.GetAuthenticationUri());
            // Because of short-circuit evaluation, user info is fetched only after Authenticate
            // succeeds.
            if (!c.Authenticate(code) || !c.GetUserInfo())
            {
                Console.Error.WriteLine("sign-in failed");
                return 1;
            }
            // The connection signed in last comes first, so the next commands use it.
            var manager = ConnectionManager.Instance;
            // ToList takes a snapshot before Clear. Without it, the query would run after clearing
            // and re-add nothing. An older entry for the same user is left out so the new
            // connection replaces it.
            var others = manager.Connections.Where(p => p.Key != c.UserId).ToList();
            manager.Connections.Clear();
            manager.Connections[c.UserId] = c;
            foreach (var o in others)
                manager.Connections[o.Key] = o.Value;
            // The reordered connections are saved so that later runs find this one selected.
            manager.SaveConnections();
            Console.WriteLine("signed in as " + c.UserName + " (" + c.LogonEmail + "), id " + c.UserId);
            return 0;
        }

        private static int Print(DMSItem i)
        {
            if (i == null)
            {
                Console.WriteLine("none");
                return 1;
            }
            // The owner names are joined with commas, and a null OwnedBy prints an empty column.
            Console.WriteLine(string.Join("\t", i.Id, i.ItemType, i.Name, i.VersionId, i.ParentId, i.Size,
                                          string.Join(",", (i.OwnedBy ?? new DMSUser[0]).Select(o => o.Name))));
            return 0;
        }

        private static int Answer(bool answer)
        {
            Console.WriteLine(answer);
            // true maps to exit code 0 and false to exit code 1.
            return answer ? 0 : 1;
        }
    }
}
