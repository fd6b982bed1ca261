// Stand-in for the WMI service behind System.Management: answers WQL queries from the plain rows
// file named by LANMELIO_WMI_ROWS (format: see the top of stubs/sample-laptop.txt).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal class Wql
    {
        private class Instance
        {
            public string Ns, Class;
            public List<PropertyData> Props = new List<PropertyData>();
        }

        // Namespaces every Windows 10/11 machine has, even when the file lists nothing in them.
        private static readonly string[] StandardNs =
            { @"root\cimv2", @"root\wmi", @"root\StandardCimv2", @"root\Microsoft\Windows\Storage" };

        // A token is a 'string', a name or number, or an operator.
        private static readonly Regex Token = new Regex(@"\G\s*('[^']*'|-?\w+|[=,])\s*");

        private readonly List<string> tokens = new List<string>();
        private int pos;

        private Wql(string query)
        {
            int at = 0;
            for (Match m; at < query.Length && (m = Token.Match(query, at)).Success; at += m.Length)
                tokens.Add(m.Groups[1].Value);
            if (at < query.Length) throw Bad();
        }

        internal static List<ManagementBaseObject> Run(string ns, string query)
        {
            var all = Load();
            if (!StandardNs.Concat(all.Select(i => i.Ns)).Any(n => Same(n, ns)))
                throw new ManagementException("Invalid namespace");

            // SELECT a, b FROM Class [WHERE condition]
            var q = new Wql(query);
            q.Expect("SELECT");
            var columns = new List<string> { q.Name() };
            while (q.Accept(",")) columns.Add(q.Name());
            q.Expect("FROM");
            string cls = q.Name();
            var where = q.Accept("WHERE") ? q.Or() : i => true;
            if (q.pos < q.tokens.Count) throw Bad();

            // A selected property the instance lacks comes back with a null value.
            return all.Where(i => Same(i.Ns, ns) && Same(i.Class, cls) && where(i))
                .Select(i => new ManagementBaseObject(columns.Select(c => Find(i, c) ?? new PropertyData(c, null)).ToList()))
                .ToList();
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        private static PropertyData Find(Instance i, string name) => i.Props.Find(p => Same(p.Name, name));
        private static ManagementException Bad() => new ManagementException("Invalid query");

        // Read on every query, so a test can change the file between queries.
        private static List<Instance> Load()
        {
            var list = new List<Instance>();
            string path = Environment.GetEnvironmentVariable("LANMELIO_WMI_ROWS");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return list;

            int n = 0;
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                n++;
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int eq = line.IndexOf('=');
                var head = line.StartsWith("[") && line.EndsWith("]")
                    ? line.Trim('[', ']').Split((char[])null, StringSplitOptions.RemoveEmptyEntries) : null;
                if (head?.Length == 2)
                    list.Add(new Instance { Ns = head[0], Class = head[1] });
                else if (head == null && eq > 0 && list.Count > 0)
                    list[list.Count - 1].Props.Add(new PropertyData(line.Substring(0, eq).Trim(), Parse(line.Substring(eq + 1).Trim())));
                else
                    throw new ManagementException("Rows file line " + n + ": want [namespace Class] or Name = value");
            }
            return list;
        }

        // Nothing is null, "quoted" is a string as it is, whole numbers are long, True/False bool,
        // the rest strings.
        private static object Parse(string s)
        {
            if (s.Length == 0) return null;
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"') return s.Substring(1, s.Length - 2);
            if (long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long n)) return n;
            return bool.TryParse(s, out bool b) ? b : (object)s;
        }

        private bool Accept(string t) => pos < tokens.Count && Same(tokens[pos], t) && ++pos > 0;

        private void Expect(string t)
        {
            if (!Accept(t)) throw Bad();
        }

        private string Name() => pos < tokens.Count && Regex.IsMatch(tokens[pos], @"^[A-Za-z_]\w*$") ? tokens[pos++] : throw Bad();

        // OR binds looser than AND, as in SQL.
        private Func<Instance, bool> Or()
        {
            var any = new List<Func<Instance, bool>> { And() };
            while (Accept("OR")) any.Add(And());
            return i => any.Any(f => f(i));
        }

        private Func<Instance, bool> And()
        {
            var all = new List<Func<Instance, bool>> { Term() };
            while (Accept("AND")) all.Add(Term());
            return i => all.All(f => f(i));
        }

        // Name IS NOT NULL | Name = literal
        private Func<Instance, bool> Term()
        {
            string prop = Name();
            if (Accept("IS"))
            {
                Expect("NOT");
                Expect("NULL");
                return i => Find(i, prop)?.Value != null;
            }
            Expect("=");
            // A literal is a 'quoted' string or a whole number.
            string t = pos < tokens.Count ? tokens[pos++] : throw Bad();
            object lit = t[0] == '\'' ? (object)t.Substring(1, t.Length - 2)
                : long.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long n) ? n : throw Bad();
            return i => Find(i, prop)?.Value is object v && Equal(v, lit);
        }

        // Numbers compare as numbers, everything else as text, ignoring case.
        private static bool Equal(object value, object lit)
        {
            if (value is long x && lit is long y) return x == y;
            return Same(Convert.ToString(value, CultureInfo.InvariantCulture), Convert.ToString(lit, CultureInfo.InvariantCulture));
        }
    }
}
