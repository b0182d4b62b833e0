// Stand-in for an OpenText Content Server REST API v1 server: reading and writing the data folder
// (layout described at the top of Server.cs). Every call reads the files again, so edits show up at once.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ContentServerRest
{
    internal sealed class UserRecord
    {
        public int Id;
        public string Name;
        public string Password;
    }

    internal sealed class NodeRecord
    {
        public int Id;
        public string Name;
        public int ReservedUserId;
    }

    internal sealed class DataStore
    {
        private readonly string _folder;
        private readonly object _nodesLock = new object();

        public DataStore(string folder)
        {
            _folder = folder;
        }

        public List<UserRecord> ReadUsers()
        {
            var users = new List<UserRecord>();
            foreach (string[] fields in ReadTable("users.tsv"))
            {
                if (fields.Length >= 2 && int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                {
                    users.Add(new UserRecord { Id = id, Name = fields[1], Password = fields.Length > 2 ? fields[2] : "" });
                }
            }
            return users;
        }

        public UserRecord FindUser(int id)
        {
            return ReadUsers().FirstOrDefault(u => u.Id == id);
        }

        public NodeRecord FindNode(int id)
        {
            lock (_nodesLock)
            {
                foreach (string[] fields in ReadTable("nodes.tsv"))
                {
                    NodeRecord node = ParseNode(fields);
                    if (node != null && node.Id == id)
                    {
                        return node;
                    }
                }
                return null;
            }
        }

        /// <summary>Runs decide on the node's current record and, when it returns a user id, writes that
        /// reservation back to nodes.tsv; all under one lock so two requests cannot both win.</summary>
        public void UpdateReservation(int id, Func<NodeRecord, int?> decide)
        {
            lock (_nodesLock)
            {
                string path = Path.Combine(_folder, "nodes.tsv");
                string[] lines = File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8) : new string[0];
                for (int i = 0; i < lines.Length; i++)
                {
                    NodeRecord node = ParseNode(lines[i].Split('\t'));
                    if (node == null || node.Id != id)
                    {
                        continue;
                    }
                    int? newUser = decide(node);
                    if (newUser.HasValue && newUser.Value != node.ReservedUserId)
                    {
                        lines[i] = node.Id.ToString(CultureInfo.InvariantCulture) + "\t" + node.Name + "\t"
                            + newUser.Value.ToString(CultureInfo.InvariantCulture);
                        File.WriteAllLines(path, lines, new UTF8Encoding(false));
                    }
                    return;
                }
                decide(null);
            }
        }

        /// <summary>The content of version n, or of the highest version when n is null; null when missing.</summary>
        public byte[] ReadVersion(int nodeId, int? n)
        {
            string dir = Path.Combine(_folder, "versions", nodeId.ToString(CultureInfo.InvariantCulture));
            if (!Directory.Exists(dir))
            {
                return null;
            }
            int number = 0;
            foreach (string file in Directory.GetFiles(dir))
            {
                if (int.TryParse(Path.GetFileName(file), NumberStyles.None, CultureInfo.InvariantCulture, out int v) && v > 0
                    && (n.HasValue ? v == n.Value : v > number))
                {
                    number = v;
                }
            }
            return number > 0 ? File.ReadAllBytes(Path.Combine(dir, number.ToString(CultureInfo.InvariantCulture))) : null;
        }

        private static NodeRecord ParseNode(string[] fields)
        {
            if (fields.Length < 2 || !int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
            {
                return null;
            }
            int reserved = 0;
            if (fields.Length > 2)
            {
                int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out reserved);
            }
            return new NodeRecord { Id = id, Name = fields[1], ReservedUserId = reserved };
        }

        private IEnumerable<string[]> ReadTable(string name)
        {
            string path = Path.Combine(_folder, name);
            if (!File.Exists(path))
            {
                return new string[0][];
            }
            return File.ReadAllLines(path, Encoding.UTF8)
                .Where(line => line.Trim().Length > 0)
                .Select(line => line.TrimEnd('\r').Split('\t'))
                .ToList();
        }
    }
}
