/*
 * Dispatches documentum commands onto one DocumentumAPIFull object, used directly and through its
 * IDocumentumAPI interface as a host would. install-dfc runs before any connector exists, while
 * menu, docbases and signin need no session. Every other command first calls Login, which relies
 * on the settings signin wrote to the registry. Edit and Page drive multi-step host cycles, and
 * Answer turns a boolean into an exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DMSConnector;
using DmsNetCommon;
using DocumentumAPI;
using JalnoTro;

namespace Host
{
    /// <summary>
    /// documentum commands: the host's calls into the Documentum connector, which it creates as
    /// it would by the ProgId. Commands after 'signin' sign in silently with the saved settings.
    /// </summary>
    internal static class DocumentumCommands
    {
        /// <summary>
        /// Returns 0 on success, 1 when the connector refuses, and 2 for an unknown command; a
        /// missing required argument throws IndexOutOfRangeException, which Main reports.
        /// </summary>
        public static int Run(string command, string[] a)
        {
            if (command == "install-dfc")
            {
                Documentum.Interop.DFC.DfcInstaller.Register();
                Console.WriteLine("DFC registered");
                return 0;
            }
            var api = new DocumentumAPIFull();
            // Init must run before any call below; the culture passed is fixed rather than taken
            // from the machine.
            api.Init(null, "en-US");
            IDocumentumAPI host = api;
            switch (command)
            {
                case "menu":
                    // Items are then fetched by index from 0 to count - 1; the big and small
                    // values each item returns are read but not printed.
                    host.MenuGetNumberOfItems(out int count, out string title);
                    Console.WriteLine(title);
                    for (int i = 0; i < count; i++)
                    {
                        host.MenuGetMenuItem(i, out int id, out string text, out string tip, out bool toolbar, out int cb,
                                             out int big, out int small, out bool withoutDoc);
                        Console.WriteLine(string.Join("\t", id, text, tip, toolbar, (CallbackType)cb, withoutDoc));
                    }
                    return 0;
                case "docbases":
                    Console.WriteLine(string.Join("\n", api.GetDocbaseNames()));
                    return 0;
                case "signin":
                    // Docbase, user and password are required in that order; domain defaults to an
                    // empty string when a fourth argument is absent.
                    var auth = new AuthenticationStrings { docbase = a[0], user = a[1], password = a[2], domain = a.Length > 3 ? a[3] : "" };
                    if (!api.StartSession(auth))
                    {
                        Console.Error.WriteLine("sign-in refused");
                        return 1;
                    }
                    // Saved through the connector's settings, as its page does, so the next
                    // commands sign in without a dialog.
                    RENRILIODocumentumProperties.Repository = auth.docbase;
                    RENRILIODocumentumProperties.UserName = auth.user;
                    RENRILIODocumentumProperties.Password = auth.password;
                    RENRILIODocumentumProperties.Domain = auth.domain;
                    // Reached only after StartSession succeeded, so a refused sign-in leaves the
                    // previously saved registry values as they were.
                    RENRILIODocumentumProperties.SaveToRegistry();
                    Console.WriteLine("signed in as " + api.CurrentRepositoryUser());
                    return 0;
            }
            // Every remaining command needs this login, so without saved settings even an unknown
            // command reports not signed in.
            if (!api.Login())
            {
                Console.Error.WriteLine("not signed in");
                return 1;
            }
            switch (command)
            {
                case "login":
                    Console.WriteLine(api.GetDocbaseName() + "\t" + api.CurrentRepositoryUser() + "\thome " + api.GetHomeDir());
                    return 0;
                case "cabinets":
                    // An optional first argument goes to GetCabinets as its second parameter,
                    // empty when absent; each tuple prints Item2 before Item1.
                    foreach (var c in api.GetCabinets(CabType.CabTypeAll, a.Length > 0 ? a[0] : "", 0))
                        Console.WriteLine(c.Item2 + "\t" + c.Item1);
                    return 0;
                case "folders":
                    Console.WriteLine(api.GetFolderCount(a[0]) + " folders");
                    foreach (var f in api.GetFolderNames(a[0], "", 0))
                        Console.WriteLine(f.Item2 + "\t" + f.Item1);
                    return 0;
                case "files":
                    foreach (var f in api.GetFileNames(a[0], "", a.Length > 1 ? a[1] : "", 0))
                        Console.WriteLine(f.Item2 + "\t" + f.Item1);
                    return 0;
                case "subscriptions":
                    Console.WriteLine(string.Join("\n", api.GetSubscriptions()));
                    return 0;
                case "users":
                    Console.WriteLine(string.Join("\n", api.GetUserNames(a.Length > 0 ? a[0] : "")));
                    return 0;
                case "types":
                    foreach (string type in api.GetDocTypes().Keys)
                        Console.WriteLine(type + ": " + string.Join(", ", api.EnumAttributes(type)));
                    return 0;
                case "attribute":
                    AttributeInfo info = api.GetAttributeInfo(a[0], a[1]);
                    // A null result gives exit code 1, and value assistance is not tried.
                    if (info == null)
                    {
                        Console.Error.WriteLine("no attribute " + a[1] + " of type " + a[0]);
                        return 1;
                    }
                    Console.WriteLine(string.Join("\t", info.Name, info.DisplayName, info.Type, info.Length, info.Repeating,
                                                  info.Required, info.ReadOnly, info.ValueAssisted, info.DefValue));
                    var depends = new ValAssistMap();
                    // Arguments after type and attribute are read as name/value pairs; with t attr
                    // k1 v1 k2, i = 2 adds k1 = v1, then at i = 4 the test 5 < 5 fails, so k2 is
                    // dropped.
                    for (int i = 2; i + 1 < a.Length; i += 2)
                        depends.Add(a[i], a[i + 1]);
                    // info goes by ref so the connector can fill its ValueList; values print only
                    // when this returns true, and the exit code is 0 either way.
                    if (api.GetValueAssistance(a[0], a[1], depends, ref info))
                        foreach (NameSet value in info.ValueList)
                            Console.WriteLine("  " + value.Name + "\t" + value.DisplayName);
                    return 0;
                case "info":
                    var doc = new DocumentumDocument();
                    if (!api.GetDocumentProperties(a[0], ref doc))
                        return 1;
                    Console.WriteLine(doc.DocumentID + "\t" + doc.DocumentFormat + "\t" + doc.DosExtension + "\tpermit " + doc.CurrentUserPermission);
                    foreach (var attribute in doc.Attributes)
                        Console.WriteLine(attribute.Key + ": " + attribute.Value);
                    return 0;
                case "mkdir":
                    return Answer(api.CreateFolder(a[0], a[1]));
                case "pick":
                    host.DocSelectFiles(SelectType.SELECT_DEFAULT, 0, out string[] picked);
                    Console.WriteLine(string.Join("\n", picked));
                    return 0;
                case "edit":
                    // ro and close are flags found anywhere among the arguments; without ro the
                    // document opens read-write.
                    return Edit(host, a.Contains("ro") ? OpenMode.OPEN_READONLY : OpenMode.OPEN_READWRITE, a.Contains("close"));
                case "add":
                    Console.WriteLine(host.DocAddNew(a[0], a.Length > 1 ? a[1] : "", new string[0]));
                    return 0;
                case "show-properties":
                    api.ShowDocProperties(a[0]);
                    return 0;
                case "page":
                    return Page(api);
            }
            Console.Error.WriteLine("unknown documentum command: " + command);
            return 2;
        }

        /// <summary>
        /// The host's cycle for one document: pick, open, change the local file, save (the
        /// connector asks how; with onClose, as the host's save on close: menu id 0), close.
        /// </summary>
        private static int Edit(IDocumentumAPI host, OpenMode mode, bool onClose)
        {
            // An empty selection throws IndexOutOfRangeException at ids[0], which Main reports as
            // a missing argument.
            host.DocSelectFiles(SelectType.SELECT_DEFAULT, 0, out string[] ids);
            string id = ids[0];
            host.DocOpen(id, mode);
            string local = host.DocGetLocalFile(id);
            Console.WriteLine("opened " + host.DocGetTitle(id) + " as " + host.DocGetOpenMode(id) + ": " + local);
            // Appends a round-trip timestamp so the local file's content differs on every run
            // before the connector is told it changed.
            File.AppendAllText(local, Environment.NewLine + "edited " + DateTime.Now.ToString("o"));
            host.DocModified(id);
            // DocModified comes before DocPrepareSave, and the target DocPrepareSave returns is
            // what DocSave writes to.
            host.DocPrepareSave(id, onClose ? 0 : (int)ItemId.SAVE, new string[0], out string target);
            host.DocSave(id, target, out string newId);
            Console.WriteLine("saved as " + newId);
            // Closed under the id it was opened with, not the newId the save returned.
            host.DocClose(id, DMSConnector.CloseReason.CLOSE_NORMAL);
            Console.WriteLine("closed");
            return 0;
        }

        /// <summary>
        /// The host's settings sheet around the connector's page: OK checks the page's data and,
        /// when the check doesn't fail, stores it and closes the sheet.
        /// </summary>
        private static int Page(DocumentumAPIFull api)
        {
            IPropertyPageHandler handler = api.PropertyPageHandler;
            var sheet = new Form { Text = "Settings", ClientSize = new System.Drawing.Size(340, 60) };
            int page = handler.Create(sheet.Handle.ToInt32());
            // Without user32 the page is not made a child of the sheet: it stays a window owned by it.
            var form = (Form)Control.FromHandle(new IntPtr(page));
            // The page is shown only once the sheet is on screen, placed at the sheet's left edge
            // just below it, with the sheet as owner.
            sheet.Shown += (s, e) =>
            {
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new System.Drawing.Point(sheet.Left, sheet.Bottom);
                form.Show(sheet);
            };
            sheet.FormClosed += (s, e) => form.Close();
            var ok = new Button { Text = "OK", Dock = DockStyle.Bottom };
            ok.Click += (s, e) =>
            {
                try
                {
                    // CheckData reports a failed check by throwing COMException; returning here
                    // keeps the sheet open and skips UpdateData, so nothing is stored.
                    handler.CheckData(page);
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    return;
                }
                handler.UpdateData(page);
                sheet.DialogResult = DialogResult.OK;
                sheet.Close();
            };
            sheet.Controls.Add(ok);
            Application.Run(sheet);
            // Only a passing OK sets DialogResult to OK; closing the sheet any other way returns 1
            // without reading the settings.
            if (sheet.DialogResult != DialogResult.OK)
                return 1;
            // Reads back the connector's registry home to show what was stored; the password is
            // not among the printed values.
            var settings = new RegistrySettings("RENRILIODocumentum.Connector").RegistryHome();
            Console.WriteLine(string.Join("\t", settings.GetValue("Repository"), settings.GetValue("UserName"), settings.GetValue("Domain")));
            return 0;
        }

        private static int Answer(bool answer)
        {
            Console.WriteLine(answer);
            return answer ? 0 : 1;
        }
    }
}
