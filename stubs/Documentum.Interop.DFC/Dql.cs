// Stand-in for DFC (Documentum Foundation Classes) and its repository: the DQL subset the connector
// sends (tokenizer, recursive-descent parser, evaluator over rows built from the docbase tables),
// IDfQuery and IDfCollection.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Documentum.Interop.DFC
{
    public class DfQuery : IDfQuery
    {
        private string dql = "";

        public void setDQL(string dqlStatement) => dql = dqlStatement ?? "";

        /// <summary>
        /// The queryType argument is ignored and the DQL is evaluated in-process by Dql against
        /// this stub's docbase, whereas DFC passes it to the Content Server, where the query type
        /// selects how the query is run. A session that is not this stub's DfSession gets
        /// DM_QUERY_E_NO_SESSION.
        /// </summary>
        public IDfCollection execute(IDfSession session, int queryType)
        {
            var s = session as DfSession ?? throw new DfException("DM_QUERY_E_NO_SESSION", "execute needs a session of this stand-in.");
            return new DfCollection(s.Run(db => new Dql(db, s.UserName).Run(dql)));
        }
    }

    /// <summary>Query result rows; a row is readable after next() returned true.</summary>
    public class DfCollection : DfTypedObject, IDfCollection
    {
        private readonly List<List<Col>> rows;
        private int index = -1;

        internal DfCollection(List<List<Col>> rows) => this.rows = rows;

        internal override Col C(string name)
        {
            if (index < 0 || index >= rows.Count)
                throw new DfException("DM_API_E_NO_ROW", "Call next() before reading a collection row.");
            return base.C(name);
        }

        public bool next()
        {
            if (index < rows.Count)
                index++;
            Cols = index < rows.Count ? rows[index] : new List<Col>();
            return index < rows.Count;
        }

        public void close()
        {
            index = rows.Count;
            Cols = new List<Col>();
        }
    }

    /// <summary>
    /// Only a subset of DQL is accepted: one SELECT with FROM, WHERE, ORDER BY and ENABLE. Other
    /// statements fail Expect("SELECT") with DM_QUERY_E_SYNTAX. GROUP BY, HAVING and UNION are left
    /// unconsumed after ParseQuery, so Run throws "unexpected" for them. The Content Server accepts
    /// all of these.
    /// </summary>
    internal sealed class Dql
    {
        // ---- syntax tree: Kind is lit (Text, Type), attr (Qual, Text), user, call (Op = UPPER/LOWER, L),
        // AND/OR/NOT (L, R), cmp (Op, L, R), like (L, Re), in (L, Sub or List), null (L), folder (Text,
        // Neg = DESCEND), type (Text), any (L); Neg negates like/in/null ----
        private sealed class Node
        {
            public string Kind, Op, Text, Qual;
            public int Type;
            public bool Neg;
            public Node L, R;
            public Regex Re;
            public Query Sub;
            public List<Node> List;
        }

        private sealed class Item
        {
            public Node E;
            public bool Count;
            public string Alias;
        }

        private sealed class Query
        {
            public bool Distinct, Star;
            public List<Item> Items = new List<Item>();
            public List<string[]> From = new List<string[]>();
            public Node Where;
            public List<KeyValuePair<Node, bool>> Order = new List<KeyValuePair<Node, bool>>();
            public int Top;
        }

        // one bound source of a row: its alias, type/table name, columns and (for sysobjects) stored row
        private sealed class Bound
        {
            public string Alias, Source;
            public List<Col> Cols;
            public Rec Sys;
        }

        private const int S = (int)tagDfValueTypes.DF_STRING, I = (int)tagDfValueTypes.DF_INTEGER, B = (int)tagDfValueTypes.DF_BOOLEAN, D = (int)tagDfValueTypes.DF_ID, F = (int)tagDfValueTypes.DF_DOUBLE;

        private readonly Docbase db;
        private readonly string user;
        private List<string> toks;
        private int pos;
        private int anyIndex = -1;
        private readonly Dictionary<Query, HashSet<string>> subResults = new Dictionary<Query, HashSet<string>>();

        public Dql(Docbase db, string user)
        {
            this.db = db;
            this.user = user;
        }

        public List<List<Col>> Run(string text)
        {
            toks = Tokenize(text);
            pos = 0;
            var q = ParseQuery();
            if (Peek() == ";")
                pos++;
            if (pos < toks.Count)
                throw Error("unexpected '" + toks[pos] + "'");
            return Execute(q);
        }

        private DfException Error(string what) => new DfException("DM_QUERY_E_SYNTAX", "DQL syntax error: " + what + ".");

        // ---- tokenizer: words, "quoted identifiers" and 'strings' (both kept with their opening quote,
        // doubled quotes unescaped), numbers and symbols ----
        private static readonly Regex Token = new Regex(@"\s+|'(?:[^']|'')*'|""(?:[^""]|"""")*""|\d+(?:\.\d+)?|[\p{L}_$][\p{L}\p{N}_$]*|<>|!=|<=|>=|.", RegexOptions.Singleline);

        private List<string> Tokenize(string s)
        {
            var list = new List<string>();
            foreach (Match m in Token.Matches(s))
            {
                string t = m.Value;
                if (t.Trim().Length == 0)
                    continue;
                if (t[0] == '\'' || t[0] == '"')
                {
                    if (t.Length < 2 || t[t.Length - 1] != t[0])
                        throw Error("unterminated quote");
                    t = t[0] + t.Substring(1, t.Length - 2).Replace(new string(t[0], 2), t[0].ToString());
                }
                list.Add(t);
            }
            return list;
        }

        private string Peek(int ahead = 0)
        {
            return pos + ahead < toks.Count ? toks[pos + ahead] : "";
        }

        private bool Is(string word, int ahead = 0)
        {
            return Peek(ahead).Equals(word, StringComparison.OrdinalIgnoreCase);
        }

        private bool Accept(string word)
        {
            if (Is(word))
            {
                pos++;
                return true;
            }
            return false;
        }

        private void Expect(string word)
        {
            if (!Accept(word))
                throw Error("expected '" + word + "' but found '" + Peek() + "'");
        }

        private string Ident()
        {
            string t = Peek();
            if (t.StartsWith("\""))
            {
                pos++;
                return t.Substring(1);
            }
            if (t.Length == 0 || !(char.IsLetter(t[0]) || t[0] == '_'))
                throw Error("expected a name but found '" + t + "'");
            pos++;
            return t;
        }

        private string StringLit()
        {
            string t = Peek();
            if (!t.StartsWith("'"))
                throw Error("expected a quoted string but found '" + t + "'");
            pos++;
            return t.Substring(1);
        }

        private static readonly string[] Reserved = { "WHERE", "ORDER", "ENABLE", "AND", "OR", "NOT", "FROM", "AS", "GROUP", "UNION" };

        // ---- parser ----
        private Query ParseQuery()
        {
            var q = new Query();
            Expect("SELECT");
            q.Distinct = Accept("DISTINCT");
            do
            {
                if (Accept("*"))
                {
                    q.Star = true;
                    continue;
                }
                var item = new Item();
                // COUNT(*) is the only aggregate recognised. COUNT(attr) fails at Expect("*").
                // MAX, MIN, SUM and AVG parse as a plain attribute name, and the following "("
                // then breaks the select list, whereas DQL supports all of them.
                if (Is("COUNT") && Peek(1) == "(")
                {
                    pos += 2;
                    Expect("*");
                    Expect(")");
                    item.Count = true;
                }
                else
                    item.E = Value();
                if (Accept("AS"))
                    item.Alias = Ident();
                q.Items.Add(item);
            }
            while (Accept(","));
            Expect("FROM");
            do
            {
                string name = Ident();
                string all = "";
                if (Peek() == "(" && Is("ALL", 1))
                {
                    pos += 2;
                    Expect(")");
                    all = "ALL";
                }
                string alias = name;
                if (Peek().Length > 0 && (char.IsLetter(Peek()[0]) || Peek()[0] == '"') && !Reserved.Any(r => Is(r)))
                    alias = Ident();
                q.From.Add(new[] { name, alias, all });
            }
            while (Accept(","));
            if (Accept("WHERE"))
                q.Where = Or();
            if (Accept("ORDER"))
            {
                Expect("BY");
                do
                {
                    var e = Value();
                    bool desc = Accept("DESC");
                    if (!desc)
                        Accept("ASC");
                    q.Order.Add(new KeyValuePair<Node, bool>(e, desc));
                }
                while (Accept(","));
            }
            // Only RETURN_TOP has an effect. Any other hint is passed over, together with at most
            // one following token. Hints that change how the server runs the query therefore do
            // nothing here.
            if (Accept("ENABLE"))
            {
                Expect("(");
                do
                {
                    string hint = Ident();
                    if (hint.Equals("RETURN_TOP", StringComparison.OrdinalIgnoreCase))
                    {
                        q.Top = int.Parse(Peek(), CultureInfo.InvariantCulture);
                        pos++;
                    }
                    else if (Peek() != "," && Peek() != ")")
                        pos++;
                }
                while (Accept(","));
                Expect(")");
            }
            return q;
        }

        private Node Or()
        {
            var l = And();
            while (Accept("OR"))
                l = new Node { Kind = "OR", L = l, R = And() };
            return l;
        }

        private Node And()
        {
            var l = Not();
            while (Accept("AND"))
                l = new Node { Kind = "AND", L = l, R = Not() };
            return l;
        }

        private Node Not()
        {
            if (Accept("NOT"))
                return new Node { Kind = "NOT", L = Not() };
            if (Accept("ANY"))
                return new Node { Kind = "any", L = Peek() == "(" ? Group() : Predicate() };
            if (Peek() == "(")
                return Group();
            // Only the path form FOLDER('/path') is parsed. An ID(...) argument fails in
            // StringLit, although DQL accepts a folder id there as well.
            if (Is("FOLDER") && Peek(1) == "(")
            {
                pos += 2;
                var n = new Node { Kind = "folder", Text = StringLit() };
                if (Accept(","))
                {
                    Expect("DESCEND");
                    n.Neg = true;
                }
                Expect(")");
                return n;
            }
            if (Is("TYPE") && Peek(1) == "(")
            {
                pos += 2;
                var n = new Node { Kind = "type", Text = Ident() };
                Expect(")");
                return n;
            }
            return Predicate();
        }

        private Node Group()
        {
            Expect("(");
            var n = Or();
            Expect(")");
            return n;
        }

        private Node Predicate()
        {
            var l = Value();
            bool neg = false;
            if (Accept("IS"))
            {
                neg = Accept("NOT");
                Expect("NULL");
                return new Node { Kind = "null", L = l, Neg = neg };
            }
            if (Is("NOT") && (Is("LIKE", 1) || Is("IN", 1)))
            {
                pos++;
                neg = true;
            }
            if (Accept("LIKE"))
            {
                string pattern = StringLit();
                char? esc = null;
                if (Accept("ESCAPE"))
                    esc = StringLit().FirstOrDefault();
                return new Node { Kind = "like", L = l, Re = LikeRegex(pattern, esc), Neg = neg };
            }
            if (Accept("IN"))
            {
                var n = new Node { Kind = "in", L = l, Neg = neg };
                Expect("(");
                if (Is("SELECT"))
                    n.Sub = ParseQuery();
                else
                {
                    n.List = new List<Node>();
                    do
                    {
                        n.List.Add(Value());
                    }
                    while (Accept(","));
                }
                Expect(")");
                return n;
            }
            string op = Peek();
            if (!new[] { "=", "<>", "!=", "<", ">", "<=", ">=" }.Contains(op))
                throw Error("expected a comparison after '" + Peek(-1) + "' but found '" + op + "'");
            pos++;
            return new Node { Kind = "cmp", Op = op == "!=" ? "<>" : op, L = l, R = Value() };
        }

        private static Regex LikeRegex(string pattern, char? esc)
        {
            var sb = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (esc != null && c == esc && i + 1 < pattern.Length)
                    sb.Append(Regex.Escape(pattern[++i].ToString()));
                else
                    sb.Append(c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString()));
            }
            return new Regex(sb.Append("$").ToString(), RegexOptions.Singleline);
        }

        private Node Value()
        {
            string t = Peek();
            if (t.StartsWith("'"))
            {
                pos++;
                return new Node { Kind = "lit", Text = t.Substring(1), Type = S };
            }
            if (t.Length > 0 && (char.IsDigit(t[0]) || (t == "-" && Peek(1).Length > 0 && char.IsDigit(Peek(1)[0]))))
            {
                string num = t == "-" ? "-" + toks[++pos] : t;
                pos++;
                return new Node { Kind = "lit", Text = num, Type = num.Contains(".") ? F : I };
            }
            if (Is("TRUE") || Is("FALSE"))
            {
                pos++;
                return new Node { Kind = "lit", Text = Is("TRUE", -1) ? "1" : "0", Type = B };
            }
            if (Is("USER"))
            {
                pos++;
                return new Node { Kind = "user" };
            }
            // UPPER and LOWER are the only functions. Others such as ID, DATE or SUBSTR are read
            // as a plain attribute name, and the "(" after it then gives a syntax error.
            if ((Is("UPPER") || Is("LOWER")) && Peek(1) == "(")
            {
                string fn = Ident().ToUpperInvariant();
                Expect("(");
                var arg = Value();
                Expect(")");
                return new Node { Kind = "call", Op = fn, L = arg };
            }
            string name = Ident();
            if (Accept("."))
                return new Node { Kind = "attr", Qual = name, Text = Ident() };
            return new Node { Kind = "attr", Text = name };
        }

        // ---- evaluation ----
        private List<List<Col>> Execute(Query q)
        {
            var sources = q.From.Select(f => Rows(f[0], f[1], f[2] == "ALL")).ToList();
            var matched = new List<Bound[]>();
            Product(q, sources, 0, new Bound[sources.Count], matched);
            foreach (var o in q.Order.AsEnumerable().Reverse())
            {
                var keyed = matched.Select(r => new KeyValuePair<Bound[], Col>(r, OrderKey(q, o.Key, r))).ToList();
                var sorted = o.Value ? keyed.OrderByDescending(k => k.Value, ColComparer.Instance) : keyed.OrderBy(k => k.Value, ColComparer.Instance);
                matched = sorted.Select(k => k.Key).ToList();
            }
            var result = new List<List<Col>>();
            // Once any item is COUNT(*), every other select item is dropped. The result is a
            // single row that holds only the number of matched rows, with no grouping.
            if (q.Items.Any(i => i.Count))
            {
                var item = q.Items.First(i => i.Count);
                result.Add(new List<Col> { new Col((item.Alias ?? "count").ToLowerInvariant(), I, false, new[] { matched.Count.ToString(CultureInfo.InvariantCulture) }) });
                return result;
            }
            foreach (var r in matched)
            {
                var row = q.Star ? r[0].Cols.ToList() : new List<Col>();
                row.AddRange(q.Items.Select(i => Project(i, r)));
                if (!q.Distinct || !result.Any(x => Same(x, row)))
                    result.Add(row);
                if (q.Top > 0 && result.Count >= q.Top)
                    break;
            }
            return result;
        }

        private static bool Same(List<Col> a, List<Col> b) => a.Count == b.Count && a.Zip(b, (x, y) => x.Values.SequenceEqual(y.Values)).All(v => v);

        private void Product(Query q, List<List<Bound>> sources, int level, Bound[] row, List<Bound[]> matched)
        {
            if (level == sources.Count)
            {
                if (q.Where == null || Test(q.Where, row))
                    matched.Add((Bound[])row.Clone());
                return;
            }
            foreach (var b in sources[level])
            {
                row[level] = b;
                Product(q, sources, level + 1, row, matched);
            }
        }

        private Col Project(Item item, Bound[] row)
        {
            var c = Eval(item.E, row);
            string name = item.Alias ?? (item.E.Kind == "attr" ? item.E.Text : c.Name);
            return new Col(name.ToLowerInvariant(), c.Type, c.Rep, c.Values);
        }

        private Col OrderKey(Query q, Node e, Bound[] row)
        {
            var alias = e.Kind == "attr" && e.Qual == null ? q.Items.FirstOrDefault(i => i.Alias != null && i.Alias.Equals(e.Text, StringComparison.OrdinalIgnoreCase)) : null;
            return Eval(alias != null ? alias.E : e, row);
        }

        private Col Eval(Node n, Bound[] row)
        {
            switch (n.Kind)
            {
                case "lit":
                    return new Col("", n.Type, false, new[] { n.Text });
                case "user":
                    return new Col("user", S, false, new[] { user });
                case "call":
                    var v = Eval(n.L, row);
                    return new Col(n.Op.ToLowerInvariant() + "(" + v.Name + ")", S, v.Rep, v.Values.Select(x => n.Op == "UPPER" ? x.ToUpperInvariant() : x.ToLowerInvariant()));
                case "attr":
                    var col = Lookup(n, row);
                    if (anyIndex >= 0 && col.Rep)
                        return new Col(col.Name, col.Type, false, anyIndex < col.Values.Count ? new[] { col.Values[anyIndex] } : new string[0]);
                    return col;
                default:
                    throw Error("a condition where a value belongs");
            }
        }

        private Col Lookup(Node a, Bound[] row)
        {
            foreach (var b in row)
            {
                if (a.Qual != null && !a.Qual.Equals(b.Alias, StringComparison.OrdinalIgnoreCase) && !a.Qual.Equals(b.Source, StringComparison.OrdinalIgnoreCase))
                    continue;
                var c = b.Cols.FirstOrDefault(x => x.Name.Equals(a.Text, StringComparison.OrdinalIgnoreCase));
                if (c != null)
                    return c;
            }
            throw new DfException("DM_QUERY_E_NOT_ATTRIBUTE", "'" + (a.Qual != null ? a.Qual + "." : "") + a.Text + "' is not an attribute of " + string.Join(", ", row.Select(b => b.Source)) + ".");
        }

        private bool Test(Node n, Bound[] row)
        {
            switch (n.Kind)
            {
                case "NOT":
                    return !Test(n.L, row);
                case "AND":
                    return Test(n.L, row) && Test(n.R, row);
                case "OR":
                    return Test(n.L, row) || Test(n.R, row);
                case "cmp":
                    var lv = Eval(n.L, row);
                    var rv = Eval(n.R, row);
                    if (lv.Values.Count == 0 || rv.Values.Count == 0)
                        return false;
                    int cmp = Compare(lv.Values[0], lv.Type, rv.Values[0], rv.Type);
                    return n.Op == "=" ? cmp == 0 : n.Op == "<>" ? cmp != 0 : n.Op == "<" ? cmp < 0 : n.Op == ">" ? cmp > 0 : n.Op == "<=" ? cmp <= 0 : cmp >= 0;
                case "like":
                    var kv = Eval(n.L, row).Values;
                    return kv.Count > 0 && n.Re.IsMatch(kv[0]) != n.Neg;
                case "in":
                    var iv = Eval(n.L, row);
                    if (iv.Values.Count == 0)
                        return false;
                    var set = n.Sub != null ? SubResult(n.Sub) : new HashSet<string>(n.List.SelectMany(x => Eval(x, row).Values));
                    return (set.Contains(iv.Values[0]) || set.Any(x => Compare(x, S, iv.Values[0], iv.Type) == 0)) != n.Neg;
                case "null":
                    var zv = Eval(n.L, row).Values;
                    return (zv.Count == 0 || zv[0].Length == 0) != n.Neg;
                case "folder":
                case "type":
                    var sys = row.FirstOrDefault(b => b.Sys != null)?.Sys ?? throw Error(n.Kind.ToUpperInvariant() + " needs a sysobject type in FROM");
                    if (n.Kind == "type")
                        return db.IsTypeOf(sys["r_object_type"], n.Text);
                    // Membership is decided from the parent of the row's single "path" value. A
                    // repository object can be linked into several folders, whose ids are kept in
                    // the repeating i_folder_id, so in DFC it can match more than one FOLDER
                    // condition, while here it matches only one.
                    string folder = Docbase.NormPath(n.Text), parent = Docbase.Parent(sys["path"]);
                    return parent.Equals(folder, StringComparison.OrdinalIgnoreCase) || (n.Neg && parent.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase));
                case "any":
                    int count = AttrsIn(n.L).Select(a => Lookup(a, row)).Where(c => c.Rep).Select(c => c.Values.Count).DefaultIfEmpty(0).Max();
                    bool found = false;
                    for (anyIndex = 0; anyIndex < count && !found; anyIndex++)
                        found = Test(n.L, row);
                    anyIndex = -1;
                    return found;
                default:
                    throw Error("a value where a condition belongs");
            }
        }

        private static IEnumerable<Node> AttrsIn(Node n)
        {
            if (n == null)
                return new Node[0];
            return n.Kind == "attr" ? new[] { n } : AttrsIn(n.L).Concat(AttrsIn(n.R));
        }

        private HashSet<string> SubResult(Query q)
        {
            if (!subResults.TryGetValue(q, out var set))
            {
                set = new HashSet<string>(Execute(q).SelectMany(r => r.Count > 0 ? r[0].Values : new List<string>()));
                subResults[q] = set;
            }
            return set;
        }

        private static bool Numeric(int type) => type == I || type == B || type == F;

        private static double? Number(string s)
        {
            string t = s.Trim().ToLowerInvariant();
            if (t == "t" || t == "true")
                return 1;
            if (t == "f" || t == "false")
                return 0;
            return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : (double?)null;
        }

        /// <summary>Numbers (integer, double, boolean on either side) compare numerically, ids
        /// case-insensitively, everything else ordinally (case-sensitive, as DQL).</summary>
        internal static int Compare(string a, int ta, string b, int tb)
        {
            if (Numeric(ta) || Numeric(tb))
            {
                var x = Number(a);
                var y = Number(b);
                if (x != null && y != null)
                    return x.Value.CompareTo(y.Value);
            }
            if (ta == D || tb == D)
                return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
            return string.CompareOrdinal(a, b);
        }

        private sealed class ColComparer : IComparer<Col>
        {
            public static readonly ColComparer Instance = new ColComparer();

            public int Compare(Col x, Col y)
            {
                string a = x.Values.FirstOrDefault() ?? "", b = y.Values.FirstOrDefault() ?? "";
                if (Numeric(x.Type) && Number(a) != null && Number(b) != null)
                    return Number(a).Value.CompareTo(Number(b).Value);
                int c = string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : string.CompareOrdinal(a, b);
            }
        }

        // ---- sources: sysobject types (CURRENT versions, or all with "(ALL)", that the user may browse;
        // subtypes included) and
        // the tables dm_user, dm_format, dm_relation, dmi_type_info, dmi_dd_attr_info ----
        private List<Bound> Rows(string source, string alias, bool allVersions)
        {
            Func<IEnumerable<Col>, Bound> bind = cols => new Bound { Alias = alias, Source = source, Cols = cols.ToList() };
            if (db.Types.ContainsKey(source))
            {
                return db.Objects.Where(o => (allVersions || Docbase.IsCurrent(o)) && db.IsTypeOf(o["r_object_type"], source) && db.Permit(o, user) >= Docbase.PermitBrowse)
                    .Select(o => new Bound { Alias = alias, Source = source, Cols = DfSysObject.RowOf(db, o), Sys = o }).ToList();
            }
            // Besides sysobject types, only the tables listed here can be queried; any other name
            // throws DM_QUERY_E_REG_TABLE_QUAL. dm_user rows leave out the stored "password"
            // entry. Columns beyond the named ones come from whatever keys the record holds and
            // are typed as strings.
            switch (source.ToLowerInvariant())
            {
                case "dm_user":
                    return db.Users.Select(u => bind(Cols(u, new[] { "r_object_id", "user_name", "user_login_name", "user_address", "default_folder", "r_is_group", "user_privileges" },
                        new[] { D, S, S, S, S, B, I }, "password"))).ToList();
                case "dm_format":
                    return db.Formats.Select(f => bind(Cols(f, new[] { "r_object_id", "name", "dos_extension", "description" }, new[] { D, S, S, S }))).ToList();
                case "dm_relation":
                    // dm_relation has rows only for subscriptions, each derived on every query
                    // from the subscriptions table with relation_name dm_subscription. A
                    // repository's dm_relation holds stored relation objects of every
                    // relation_name.
                    return Subscriptions().Select(r => bind(Cols(r, new[] { "r_object_id", "relation_name", "parent_id", "child_id" }, new[] { D, S, D, D }))).ToList();
                case "dmi_type_info":
                    return db.Types.Keys.OrderBy(t => t, StringComparer.Ordinal).Select(t => bind(new[]
                    {
                        new Col("r_type_name", S, false, new[] { t }), new Col("r_supertype", S, true, db.Chain(t))
                    })).ToList();
                case "dmi_dd_attr_info":
                    return db.Types.Keys.OrderBy(t => t, StringComparer.Ordinal).SelectMany(t => db.AllAttrs(t).Select(a => bind(new[]
                    {
                        new Col("type_name", S, false, new[] { t }), new Col("attr_name", S, false, new[] { a.Name }),
                        new Col("label_text", S, false, new[] { a.Label ?? a.Name }), new Col("is_required", B, false, new[] { a.Required ? "1" : "0" }),
                        new Col("not_null", B, false, new[] { a.NotNull ? "1" : "0" }), new Col("read_only", B, false, new[] { a.ReadOnly ? "1" : "0" }),
                        new Col("is_hidden", B, false, new[] { a.Hidden ? "1" : "0" })
                    }))).ToList();
                default:
                    throw new DfException("DM_QUERY_E_REG_TABLE_QUAL", "'" + source + "' is not a type or registered table of this stand-in.");
            }
        }

        private static IEnumerable<Col> Cols(Rec r, string[] names, int[] types, params string[] skip)
        {
            var cols = names.Select((n, i) => new Col(n, types[i], false, r.All(n))).ToList();
            cols.AddRange(r.A.Where(kv => !names.Contains(kv.Key, StringComparer.OrdinalIgnoreCase) && !skip.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))
                .Select(kv => new Col(kv.Key, S, kv.Value.Count > 1, kv.Value)));
            return cols;
        }

        /// <summary>dm_relation rows of relation_name dm_subscription from the subscriptions table
        /// (user_name, object_id: an object id or a repository path).</summary>
        private IEnumerable<Rec> Subscriptions()
        {
            foreach (var s in db.Subscriptions)
            {
                var u = db.User(s["user_name"]);
                var o = DfId.Looks(s["object_id"]) ? db.ById(s["object_id"]) : db.ByPath(s["object_id"]);
                if (u == null || o == null)
                    continue;
                var r = new Rec();
                // The relation id is derived from the user name and the object id, not stored. An
                // entry whose user or object cannot be found is skipped by the check above, so no
                // row appears for it.
                r["r_object_id"] = db.DerivedId("37", u["user_name"] + "->" + o["r_object_id"]);
                r["relation_name"] = "dm_subscription";
                r["parent_id"] = o["r_object_id"];
                r["child_id"] = u["r_object_id"];
                yield return r;
            }
        }
    }
}
