// Stands in for two parts of Google Drive's request handling in the Drive v3 REST stand-in (DriveServer): the
// search query language of files.list "q" (the subset listed at the top of DriveServer.cs) and the "fields"
// selector that cuts a response down to the fields asked for.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Google.Apis.Drive.v3.Stub
{
    /// <summary>A "q" or "fields" value Drive would refuse (400).</summary>
    internal sealed class BadValueException : Exception
    {
        /// <summary>
        /// Turns a files.list "q" string into a predicate over items: the string is split into
        /// tokens, then parsed by recursive descent, with "or" binding loosest, then "and", then
        /// "not", then single terms. Each term becomes a delegate that looks up item facts when it
        /// runs. FieldMask parses a "fields" selector into a tree of nested masks, checks that tree
        /// against a fixed table of field names, and then prunes JSON responses to the selected
        /// fields. Any q or fields text that is refused raises BadValueException.
        /// </summary>
        public BadValueException(string message) : base(message)
        {
        }
    }

    /// <summary>Parses a Drive query into a test on items, evaluated against one snapshot.</summary>
    internal sealed class DriveQuery
    {
        private readonly List<string> tokens = new List<string>();
        private readonly Snapshot s;
        private int pos;

        private DriveQuery(string q, Snapshot s)
        {
            this.s = s;
            for (int i = 0; i < q.Length;)
            {
                char c = q[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '\'')
                {
                    // A string token keeps its leading quote so it can't be taken for a word.
                    var sb = new System.Text.StringBuilder("'");
                    for (i++; ; i++)
                    {
                        if (i >= q.Length)
                        {
                            throw new BadValueException("Unterminated string in query");
                        }
                        if (q[i] == '\\' && i + 1 < q.Length)
                        {
                            sb.Append(q[++i]);
                        }
                        else if (q[i] == '\'')
                        {
                            i++;
                            break;
                        }
                        else
                        {
                            sb.Append(q[i]);
                        }
                    }
                    tokens.Add(sb.ToString());
                }
                else if (c == '(' || c == ')' || c == '=')
                {
                    tokens.Add(c.ToString());
                    i++;
                }
                else if (c == '!' || c == '<' || c == '>')
                {
                    bool eq = i + 1 < q.Length && q[i + 1] == '=';
                    if (c == '!' && !eq)
                    {
                        throw new BadValueException("Unexpected '!' in query");
                    }
                    tokens.Add(eq ? c + "=" : c.ToString());
                    i += eq ? 2 : 1;
                }
                else if (char.IsLetterOrDigit(c) || c == '_')
                {
                    int start = i;
                    while (i < q.Length && (char.IsLetterOrDigit(q[i]) || q[i] == '_' || q[i] == '.' || q[i] == '-' || q[i] == ':'))
                    {
                        i++;
                    }
                    tokens.Add(q.Substring(start, i - start));
                }
                else
                {
                    throw new BadValueException("Unexpected '" + c + "' in query");
                }
            }
        }

        /// <summary>The test for q; an empty q lets everything through.</summary>
        public static Func<Item, bool> Parse(string q, Snapshot s)
        {
            if (string.IsNullOrWhiteSpace(q))
            {
                return item => true;
            }
            var parser = new DriveQuery(q, s);
            Func<Item, bool> test = parser.Or();
            if (parser.pos < parser.tokens.Count)
            {
                throw new BadValueException("Unexpected '" + parser.tokens[parser.pos] + "' in query");
            }
            return test;
        }

        private string Peek => pos < tokens.Count ? tokens[pos] : null;

        private bool IsWord(string word)
        {
            return Peek != null && string.Equals(Peek, word, StringComparison.OrdinalIgnoreCase);
        }

        private string Next(string what)
        {
            if (Peek == null)
            {
                throw new BadValueException("Query ends where " + what + " was expected");
            }
            return tokens[pos++];
        }

        private Func<Item, bool> Or()
        {
            Func<Item, bool> left = And();
            while (IsWord("or"))
            {
                pos++;
                Func<Item, bool> a = left, b = And();
                left = item => a(item) || b(item);
            }
            return left;
        }

        private Func<Item, bool> And()
        {
            Func<Item, bool> left = Not();
            while (IsWord("and"))
            {
                pos++;
                Func<Item, bool> a = left, b = Not();
                left = item => a(item) && b(item);
            }
            return left;
        }

        private Func<Item, bool> Not()
        {
            if (IsWord("not"))
            {
                pos++;
                Func<Item, bool> a = Not();
                return item => !a(item);
            }
            return Term();
        }

        private Func<Item, bool> Term()
        {
            string token = Next("a term");
            if (token == "(")
            {
                Func<Item, bool> inner = Or();
                if (Next("')'") != ")")
                {
                    throw new BadValueException("Missing ')' in query");
                }
                return inner;
            }
            if (token.StartsWith("'"))
            {
                string value = token.Substring(1);
                if (!string.Equals(Next("'in'"), "in", StringComparison.OrdinalIgnoreCase))
                {
                    throw new BadValueException("Expected 'in' after '" + value + "'");
                }
                return In(value, Next("a collection"));
            }
            string field = token;
            if (field == "sharedWithMe" && (Peek == null || Peek == ")" || IsWord("and") || IsWord("or")))
            {
                return item => item.SharedWithMe;
            }
            string op = Next("an operator");
            string operand = Next("a value");
            switch (field)
            {
                case "name":
                    return Text(op, operand, item => item.Name, ContainsWordPrefix);
                case "mimeType":
                    return Text(op, operand, item => s.MimeType(item), (a, b) => a.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0);
                case "trashed":
                    return Flag(op, operand, item => s.IsTrashed(item));
                case "starred":
                    return Flag(op, operand, item => s.Starred.Contains(item.Id));
                case "sharedWithMe":
                    return Flag(op, operand, item => item.SharedWithMe);
                case "modifiedTime":
                case "createdTime":
                    return Time(field, op, operand);
            }
            throw new BadValueException("Unsupported query term: " + field);
        }

        private Func<Item, bool> In(string value, string collection)
        {
            switch (collection)
            {
                case "parents":
                    Item parent = s.Find(value);
                    return item => parent != null && item.Parent == parent;
                case "owners":
                    return item => Snapshot.Same(s.Owner(item), value);
                case "writers":
                    return item => s.Role(item, value) == "owner" || s.Role(item, value) == "writer";
                case "readers":
                    return item => s.Role(item, value) != null;
            }
            throw new BadValueException("Unsupported collection: " + collection);
        }

        private static string Literal(string operand)
        {
            if (!operand.StartsWith("'"))
            {
                throw new BadValueException("Expected a quoted string, not " + operand);
            }
            return operand.Substring(1);
        }

        private static Func<Item, bool> Text(string op, string operand, Func<Item, string> get, Func<string, string, bool> contains)
        {
            string value = Literal(operand);
            switch (op)
            {
                case "=":
                    return item => get(item) == value;
                case "!=":
                    return item => get(item) != value;
                case "contains":
                    return item => contains(get(item), value);
            }
            throw new BadValueException("Operator " + op + " does not apply here");
        }

        /// <summary>Drive's "name contains": the value must start the name or a word of it (case ignored).</summary>
        private static bool ContainsWordPrefix(string name, string value)
        {
            for (int i = name.IndexOf(value, StringComparison.OrdinalIgnoreCase); i >= 0; i = name.IndexOf(value, i + 1, StringComparison.OrdinalIgnoreCase))
            {
                if (i == 0 || !char.IsLetterOrDigit(name[i - 1]))
                {
                    return true;
                }
            }
            return false;
        }

        private static Func<Item, bool> Flag(string op, string operand, Func<Item, bool> get)
        {
            bool value;
            if (string.Equals(operand, "true", StringComparison.OrdinalIgnoreCase))
            {
                value = true;
            }
            else if (string.Equals(operand, "false", StringComparison.OrdinalIgnoreCase))
            {
                value = false;
            }
            else
            {
                throw new BadValueException("Expected true or false, not " + operand);
            }
            switch (op)
            {
                case "=":
                    return item => get(item) == value;
                case "!=":
                    return item => get(item) != value;
            }
            throw new BadValueException("Operator " + op + " does not apply here");
        }

        private Func<Item, bool> Time(string field, string op, string operand)
        {
            if (!DateTime.TryParse(Literal(operand), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime value))
            {
                throw new BadValueException("Invalid time: " + operand);
            }
            Func<Item, DateTime> get = item => DateTime.Parse((string)s.Json(item)[field], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            switch (op)
            {
                case "=":
                    return item => get(item) == value;
                case "!=":
                    return item => get(item) != value;
                case "<":
                    return item => get(item) < value;
                case "<=":
                    return item => get(item) <= value;
                case ">":
                    return item => get(item) > value;
                case ">=":
                    return item => get(item) >= value;
            }
            throw new BadValueException("Operator " + op + " does not apply here");
        }
    }

    /// <summary>A "fields" selector: names with '/' paths and '(...)' sub-lists; '*' or no sub-list means all.</summary>
    internal sealed class FieldMask
    {
        private static readonly string[] FileFields =
        {
            "kind", "id", "name", "mimeType", "description", "parents", "trashed", "explicitlyTrashed", "starred", "shared",
            "ownedByMe", "copyRequiresWriterPermission", "size", "quotaBytesUsed", "version", "createdTime", "modifiedTime",
            // Drive fields the stand-in knows but does not keep: asked for, they are left out.
            "webViewLink", "webContentLink", "iconLink", "thumbnailLink", "hasThumbnail", "md5Checksum", "sha1Checksum",
            "sha256Checksum", "fileExtension", "fullFileExtension", "originalFilename", "headRevisionId", "viewedByMe",
            "viewedByMeTime", "sharedWithMeTime", "modifiedByMe", "modifiedByMeTime", "driveId",
            "teamDriveId", "spaces", "properties", "appProperties", "folderColorRgb", "isAppAuthorized", "writersCanShare",
            "viewersCanCopyContent", "permissionIds", "exportLinks", "resourceKey", "trashedTime", "trashingUser",
            "hasAugmentedPermissions", "thumbnailVersion", "imageMediaMetadata", "videoMediaMetadata", "labelInfo",
            "linkShareMetadata", "contentHints", "inheritedPermissionsDisabled"
        };

        /// <summary>Field name to the type of its value, for the fields that have sub-fields.</summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Schema = new Dictionary<string, Dictionary<string, string>>
        {
            ["fileList"] = new Dictionary<string, string> { ["kind"] = null, ["incompleteSearch"] = null, ["nextPageToken"] = null, ["files"] = "file" },
            ["file"] = FileFields.ToDictionary(f => f, f => (string)null)
                .Concat(new Dictionary<string, string>
                {
                    ["owners"] = "user", ["lastModifyingUser"] = "user", ["sharingUser"] = "user", ["permissions"] = "permission",
                    ["capabilities"] = "capabilities", ["shortcutDetails"] = "shortcutDetails", ["contentRestrictions"] = "contentRestriction"
                }).ToDictionary(p => p.Key, p => p.Value),
            ["user"] = new[] { "kind", "displayName", "emailAddress", "me", "permissionId", "photoLink" }.ToDictionary(f => f, f => (string)null),
            ["permission"] = new[] { "kind", "id", "type", "role", "emailAddress", "displayName", "domain", "allowFileDiscovery", "deleted",
                "expirationTime", "photoLink", "pendingOwner", "permissionDetails", "view" }.ToDictionary(f => f, f => (string)null),
            ["shortcutDetails"] = new[] { "targetId", "targetMimeType", "targetResourceKey" }.ToDictionary(f => f, f => (string)null),
            ["contentRestriction"] = new Dictionary<string, string> { ["readOnly"] = null, ["reason"] = null, ["type"] = null,
                ["restrictingUser"] = "user", ["restrictionTime"] = null, ["ownerRestricted"] = null, ["systemRestricted"] = null }
        };

        /// <summary>Null: everything below.</summary>
        private Dictionary<string, FieldMask> children = new Dictionary<string, FieldMask>();

        /// <summary>Parses and checks the selector against the type ("file" or "fileList").</summary>
        public static FieldMask Parse(string text, string type)
        {
            var mask = new FieldMask();
            int pos = 0;
            mask.ParseList(text, ref pos);
            if (pos < text.Length)
            {
                throw new BadValueException("Invalid field selection " + text);
            }
            mask.Check(type, "");
            return mask;
        }

        private void ParseList(string text, ref int pos)
        {
            while (true)
            {
                SkipSpaces(text, ref pos);
                var path = new List<string> { Name(text, ref pos) };
                while (pos < text.Length && text[pos] == '/')
                {
                    pos++;
                    path.Add(Name(text, ref pos));
                }
                SkipSpaces(text, ref pos);
                FieldMask sub = null;
                if (pos < text.Length && text[pos] == '(')
                {
                    pos++;
                    sub = new FieldMask();
                    sub.ParseList(text, ref pos);
                    if (pos >= text.Length || text[pos] != ')')
                    {
                        throw new BadValueException("Invalid field selection: missing ')'");
                    }
                    pos++;
                    SkipSpaces(text, ref pos);
                }
                Add(path, 0, sub);
                if (pos < text.Length && text[pos] == ',')
                {
                    pos++;
                    continue;
                }
                return;
            }
        }

        private void Add(List<string> path, int index, FieldMask sub)
        {
            if (children == null)
            {
                return;
            }
            if (path[index] == "*")
            {
                children = null;
                return;
            }
            bool last = index == path.Count - 1;
            if (!children.TryGetValue(path[index], out FieldMask child))
            {
                children[path[index]] = child = last ? sub ?? new FieldMask { children = null } : new FieldMask();
            }
            else if (last)
            {
                if (sub == null || sub.children == null)
                {
                    child.children = null;
                }
                else if (child.children != null)
                {
                    foreach (var pair in sub.children)
                    {
                        child.children[pair.Key] = pair.Value;
                    }
                }
                return;
            }
            if (!last)
            {
                child.Add(path, index + 1, sub);
            }
        }

        private void Check(string type, string prefix)
        {
            if (children == null)
            {
                return;
            }
            foreach (var pair in children)
            {
                string valueType = null;
                // For capabilities, any sub-field whose name starts with "can" passes here. Drive
                // checks the name against its actual capability fields and refuses one it does not
                // know.
                bool known = type == "capabilities" ? pair.Key.StartsWith("can")
                    : Schema.TryGetValue(type, out Dictionary<string, string> fields) && fields.TryGetValue(pair.Key, out valueType);
                // A field mapped to null counts as a leaf, so a sub-selection under it is refused
                // here. Examples are imageMediaMetadata(width) or contentHints/thumbnail, both of
                // which Drive accepts because those fields are objects with sub-fields.
                if (!known || valueType == null && pair.Value.children != null)
                {
                    throw new BadValueException("Invalid field selection " + prefix + pair.Key);
                }
                if (valueType != null)
                {
                    pair.Value.Check(valueType, prefix + pair.Key + "/");
                }
            }
        }

        private static void SkipSpaces(string text, ref int pos)
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos]))
            {
                pos++;
            }
        }

        private static string Name(string text, ref int pos)
        {
            int start = pos;
            while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_' || text[pos] == '*'))
            {
                pos++;
            }
            if (pos == start)
            {
                throw new BadValueException("Invalid field selection " + text);
            }
            return text.Substring(start, pos - start);
        }

        /// <summary>The token with only the selected fields (applied to each element of an array).</summary>
        public JToken Apply(JToken token)
        {
            if (children == null || token == null)
            {
                return token;
            }
            if (token is JArray array)
            {
                return new JArray(array.Select(Apply));
            }
            if (token is JObject obj)
            {
                var result = new JObject();
                foreach (var pair in children)
                {
                    if (obj.TryGetValue(pair.Key, out JToken value))
                    {
                        result[pair.Key] = pair.Value.Apply(value);
                    }
                }
                return result;
            }
            return token;
        }
    }
}
