using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DmsNetCommon.GenericTypes;
using DmsNetCommon.Security;

namespace BoxConnector
{
    /// <summary>
    /// The signed-in Box connections, by user id. They are kept in the host's application data
    /// folder (tokens protected for the current user) and restored when first used.
    /// </summary>
    public class ConnectionManager
    {
        private static readonly ConnectionManager instance = new ConnectionManager();

        private ConnectionManager()
        {
            LoadConnections();
        }

        public static ConnectionManager Instance
        {
            get { return instance; }
        }

        public Dictionary<string, IConnection> Connections { get; } = new Dictionary<string, IConnection>();

        public string SelectedConnectionId { get; set; }

        private static string ConnectionsFile
        {
            get { return Path.Combine(Galtarix.PowerPDF.globals.globals.appdata_folder, "BoxConnector", "connections.txt"); }
        }

        /// <summary>
        /// One line per connection: user id, access token, refresh token, user name, logon mail.
        /// </summary>
        public void SaveConnections()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConnectionsFile));
            File.WriteAllLines(ConnectionsFile, Connections.Values.Select(c => string.Join("\t",
                c.UserId, DataProtection.Protect(c.AccessToken), DataProtection.Protect(c.RefreshToken), c.UserName, c.LogonEmail)));
        }

        public void LoadConnections()
        {
            Connections.Clear();
            if (!File.Exists(ConnectionsFile))
                return;
            foreach (string[] f in File.ReadAllLines(ConnectionsFile).Select(l => l.Split('\t')).Where(f => f.Length == 5))
                Connections[f[0]] = new BoxConnection(DataProtection.Unprotect(f[1]), DataProtection.Unprotect(f[2]), f[0], f[3], f[4]);
        }

        public string GetSelectedConnectionId()
        {
            return SelectedConnectionId ?? Connections.Keys.FirstOrDefault();
        }

        /// <summary>
        /// The connections as the picker lists them: id, then "user name (logon mail)".
        /// </summary>
        public Dictionary<string, string> GetConnections()
        {
            return Connections.ToDictionary(c => c.Key, c => c.Value.UserName + " (" + c.Value.LogonEmail + ")");
        }

        public Dictionary<string, DMSItem> GetFolderContent(string connectionId, string folderId)
        {
            return Connections[connectionId].GetFolderContent(folderId);
        }
    }
}
