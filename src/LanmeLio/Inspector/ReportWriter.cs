/*
 * Turns one Inspection and its Evaluation into three outputs: label/value rows for the machine, a
 * single HTML page, and a JSON text for upload. MachineRows is shared by the card and the page.
 * Html adds the score, the attention list and two check tables through Checks, and passes every
 * piece of text through E before it enters markup. Json builds a tree of Obj nodes and lists,
 * which Write walks recursively with Items for layout and Quote for strings. The class keeps no
 * state between calls; each method reads only its arguments and constants.
 */
using LanmeLio.Kit;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace LanmeLio.Inspector
{
    /// <summary>
    /// Writes what leaves the window: the rows of the "This laptop" card, the saved web page and
    /// the text that Share uploads. Each reads the evaluation, so all three agree with the screen.
    /// </summary>
    internal static class ReportWriter
    {
        /// <summary>
        /// Dates and numbers are formatted with the invariant culture so they do not follow the
        /// user's locale; a decimal comma in a double, for instance, would break the JSON.
        /// </summary>
        static readonly CultureInfo C = CultureInfo.InvariantCulture;
        const string AppName = "Used Laptop Inspector";

        /// <summary>
        /// Read from the assembly each time it is used, so the page footer and the upload carry the
        /// same version string.
        /// </summary>
        static string Version => typeof(ReportWriter).Assembly.GetName().Version.ToString();

        /// <summary>The facts about the machine, each only when known; Activation always.</summary>
        public static IEnumerable<KeyValuePair<string, string>> MachineRows(Inspection x)
        {
            // A missing Machine becomes an empty one so the rows below can read fields without
            // null checks; Row then drops whatever comes out empty.
            var m = x.Machine ?? new MachineInfo();
            var rows = new List<KeyValuePair<string, string>>();
            Row(rows, "Model", ModelText(m));
            Row(rows, "Processor", m.Processor);
            Row(rows, "Memory", m.TotalRamBytes > 0 ? Fmt.Memory(m.TotalRamBytes) : null);
            // With both texts known the value is "<OsText> (<BuildText>)"; with only the build it
            // is "Build <BuildText>"; with neither it is null and the row is skipped.
            Row(rows, "Windows", x.OsText != null ? x.OsText + (x.BuildText != null ? " (" + x.BuildText + ")" : "")
                : x.BuildText != null ? "Build " + x.BuildText : null);
            // Only 1 is activated, as in the Evaluator; MainWindow colors these exact words.
            Row(rows, "Activation", x.LicenseStatus == null ? "Unknown" : x.LicenseStatus == 1 ? "Activated" : "Not activated");
            Row(rows, "Motherboard", x.Motherboard);
            var b = x.Battery;
            // Maker, chemistry name and part number are joined with " · "; the demo battery "SMP",
            // "LiP", "01AV478" gives "SMP · Li-polymer · 01AV478", and a battery with all three
            // empty gets no row.
            if (b != null && b.Present) Row(rows, "Battery", Join(b.Maker, ChemistryText(b.Chemistry), b.PartNumber));
            return rows;
        }

        /// <summary>"Laptop report - ThinkPad T480s - 2026-12-16.html", safe on any Windows drive.</summary>
        public static string SuggestedFileName(Inspection x)
        {
            // FriendlyModel is preferred over DisplayName; with no machine the name is empty and
            // the model part is left out of the file name.
            string name = x.Machine?.FriendlyModel ?? x.Machine?.DisplayName ?? "";
            var sb = new StringBuilder();
            foreach (char ch in name)
            {
                // Control characters and the characters Windows forbids in file names are dropped
                // rather than replaced.
                if (ch >= ' ' && "\\/:*?\"<>|".IndexOf(ch) < 0) sb.Append(ch);
            }
            // Windows refuses names that end in a dot or a space.
            string safe = sb.ToString().Trim().TrimEnd('.', ' ');
            // With no usable name the result is "Laptop report - " followed directly by the date,
            // which uses the invariant culture so its digits and separators never vary.
            return "Laptop report - " + (safe.Length > 0 ? safe + " - " : "") + x.When.ToString("yyyy-MM-dd", C) + ".html";
        }

        // ----- web page -----

        // Kept short and inline: the page must open anywhere, offline, and print cleanly. Each
        // tone class sets --c, which borders and status words pick up.
        const string Css =
            "body{margin:0;background:#f3f4f7;color:#1d2130;font:15px/1.45 'Segoe UI',system-ui,sans-serif}" +
            "main{max-width:880px;margin:0 auto;padding:28px 20px}" +
            "h1{font-size:26px;margin:0}h2{font-size:17px;margin:26px 0 8px}" +
            ".sub,footer,.note{color:#5f6577}footer,.note{font-size:13px}footer{margin-top:28px}" +
            ".demo{background:#e7ecff;border-radius:8px;padding:10px 14px}" +
            ".good{--c:#17803d}.bad{--c:#c0262d}.warn{--c:#b35c00}.info{--c:#3d55c8}.neutral{--c:#7a8091}" +
            ".score,li{border-left:5px solid var(--c)}" +
            ".score{display:flex;gap:22px;align-items:center;background:#fff;border-radius:10px;padding:14px 20px;margin-top:18px}" +
            ".score h2{margin:0;color:var(--c)}.score p{margin:4px 0 0}.num{font-size:46px;font-weight:700;color:var(--c)}" +
            ".num small{font-size:17px;color:#5f6577}" +
            "table{width:100%;border-collapse:collapse;background:#fff;border-radius:10px}" +
            "th,td{text-align:left;vertical-align:top;padding:7px 12px;border-bottom:1px solid #e4e6ec}" +
            "th{width:28%;font-weight:600}td.s{width:90px;font-weight:600;color:var(--c)}" +
            "ul{list-style:none;padding:0;margin:0}li{background:#fff;border-radius:8px;padding:9px 14px;margin:6px 0}" +
            ".pts{float:right;font-weight:700;color:var(--c)}" +
            "@media print{body{background:#fff}main{padding:0}}";

        /// <summary>One self-contained page: no script, nothing loaded from elsewhere.</summary>
        public static string Html(Inspection x, Evaluation ev)
        {
            var h = new StringBuilder();
            // ModelText returns null when no display name is known, so the title falls back to
            // "Laptop" or "PC".
            string model = ModelText(x.Machine ?? new MachineInfo()) ?? (x.IsLaptop ? "Laptop" : "PC");
            h.Append("<!DOCTYPE html>\n<html lang=\"en\"><head><meta charset=\"utf-8\">\n")
             .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n")
             .Append("<title>").Append(E("Laptop report: " + model)).Append("</title>\n<style>").Append(Css).Append("</style></head>\n<body><main>\n")
             .Append("<h1>").Append(E(model)).Append("</h1>\n")
             .Append("<p class=\"sub\">").Append(E("Checked " + x.When.ToString("d MMMM yyyy, HH:mm", C) + " with " + AppName)).Append("</p>\n");
            if (x.Demo) h.Append("<p class=\"demo\">This is a demo report made from sample data. It does not describe a real laptop.</p>\n");

            // Each caption line is encoded on its own before being joined with <br>, so <br> is
            // the only markup the caption can add.
            h.Append("<section class=\"score ").Append(ToneClass(ev.Tone)).Append("\"><div class=\"num\">").Append(ev.Score)
             .Append("<small>/100</small></div><div><h2>").Append(E(ev.Verdict)).Append("</h2><p>")
             .Append(string.Join("<br>", (ev.Caption ?? "").Split('\n').Select(E))).Append("</p></div></section>\n");

            h.Append("<h2>").Append(x.IsLaptop ? "This laptop" : "This PC").Append("</h2>\n<table>\n");
            // Materialised so the battery state row can be appended after the shared rows.
            var rows = MachineRows(x).ToList();
            // The battery's own state is read but shown nowhere else.
            if (x.Battery != null && x.Battery.Present && !string.IsNullOrEmpty(x.Battery.State))
                rows.Add(new KeyValuePair<string, string>("Battery state", x.Battery.State));
            foreach (var r in rows) h.Append("<tr><th>").Append(E(r.Key)).Append("</th><td>").Append(E(r.Value)).Append("</td></tr>\n");
            h.Append("</table>\n");

            h.Append("<h2>What needs attention</h2>\n<ul>\n");
            foreach (var c in ev.Attention)
            {
                // The same tones as the window's list: tips are information whatever their status.
                string tone = c.Tip ? "info" : c.Status == CheckStatus.Fail ? "bad" : c.Status == CheckStatus.Warn ? "warn" : "info";
                h.Append("<li class=\"").Append(tone).Append("\">");
                // The deduction shows as a minus sign and the points; an item with both a
                // deduction and Tip set shows the points, not the Tip label.
                if (c.Deduction > 0) h.Append("<span class=\"pts\">−").Append(c.Deduction).Append("</span>");
                else if (c.Tip) h.Append("<span class=\"pts\">Tip</span>");
                // Without a headline the bold line falls back to "Title: Value".
                h.Append("<b>").Append(E(c.Headline ?? c.Title + ": " + c.Value)).Append("</b><br>").Append(E(c.Detail)).Append("</li>\n");
            }
            // Titles are lowercased because they are listed inside a sentence ("Not tested:
            // keyboard, screen.").
            var notRun = ev.Tests.Where(t => t.Status == CheckStatus.NotRun).Select(t => t.Title.ToLowerInvariant()).ToList();
            if (notRun.Count > 0)
                h.Append("<li class=\"neutral\"><b>").Append(E(Fmt.Plural(notRun.Count, "hands-on test", "hands-on tests") + " not done"))
                 .Append("</b><br>").Append(E("Not tested: " + string.Join(", ", notRun) + ". Problems found there would lower the score.")).Append("</li>\n");
            // The "No problems found" item appears only when nothing needs attention and every
            // hands-on test has been run.
            if (ev.Attention.Count == 0 && notRun.Count == 0)
                h.Append("<li class=\"good\"><b>No problems found</b><br>Everything that was checked works as it should.</li>\n");
            h.Append("</ul>\n");

            h.Append("<h2>Automatic checks</h2>\n");
            Checks(h, ev.Auto);
            // Power-on hours and wear need rights the app may not have had; say so rather than
            // let their absence look like a clean drive.
            if (!x.ReliabilityRead && x.Disks.Any(d => !d.External))
                h.Append("<p class=\"note\">").Append(E("Drive power-on hours and wear were not available" + (x.IsAdmin ? "." : ": run the app as administrator to include them."))).Append("</p>\n");
            h.Append("<h2>Hands-on tests</h2>\n");
            Checks(h, ev.Tests);

            h.Append("<footer>").Append(E("Made with " + AppName + " " + Version + " from lanmelio.com."))
             .Append("</footer>\n</main></body></html>\n");
            return h.ToString();
        }

        static void Checks(StringBuilder h, List<Check> checks)
        {
            h.Append("<table>\n");
            foreach (var c in checks)
            {
                // The status cell takes its colour class from the status's tone and its text from
                // Evaluator.StatusLabel, so page and window use the same words.
                h.Append("<tr><th>").Append(E(c.Title)).Append("</th><td class=\"s ").Append(ToneClass(Check.ToneOf(c.Status))).Append("\">")
                 .Append(E(Evaluator.StatusLabel(c.Status))).Append("</td><td>");
                if (!string.IsNullOrEmpty(c.Value)) h.Append("<b>").Append(E(c.Value)).Append("</b><br>");
                h.Append(E(c.Detail)).Append("</td></tr>\n");
            }
            h.Append("</table>\n");
        }

        /// <summary>
        /// Null becomes an empty string, so callers can pass missing values straight in.
        /// </summary>
        static string E(string s) => WebUtility.HtmlEncode(s ?? "");

        /// <summary>
        /// The lowercased enum name is used as the CSS class, so a tone is coloured only if its
        /// name matches one of the classes defined in Css.
        /// </summary>
        static string ToneClass(Tone t) => t.ToString().ToLowerInvariant();

        // ----- shared text -----

        /// <summary>
        /// The upload. Only what the share dialog promises: never a serial number, product key,
        /// user or computer name (MachineInfo and the Collector read none of them).
        /// </summary>
        public static string Json(Inspection x, Evaluation ev, bool readable)
        {
            var m = x.Machine ?? new MachineInfo();
            var root = new Obj
            {
                { "app", AppName }, { "version", Version }, { "date", x.When.ToString("yyyy-MM-dd'T'HH:mm:ssK", C) },
                { "demo", x.Demo ? (object)true : null },
                { "machine", new Obj
                    {
                        { "maker", m.Maker }, { "model", m.Model }, { "friendlyModel", m.FriendlyModel }, { "processor", m.Processor },
                        { "memoryBytes", m.TotalRamBytes > 0 ? (object)m.TotalRamBytes : null },
                        { "windows", x.OsText }, { "build", x.BuildText }, { "laptop", x.IsLaptop },
                    }
                },
                { "score", ev.Score }, { "verdict", ev.Verdict },
                // ShareDetail leaves out what should not travel, such as device names.
                { "checks", ev.All.Select(c => new Obj
                    {
                        { "id", c.Id }, { "title", c.Title }, { "status", c.Status.ToString() },
                        { "value", c.Value }, { "detail", c.ShareDetail ?? c.Detail },
                    }).ToList()
                },
            };
            var b = x.Battery;
            if (b != null && b.Present)
            {
                root.Add("battery", new Obj
                {
                    { "healthPct", b.HealthPct }, { "designWh", b.DesignWh }, { "fullWh", b.FullWh },
                    { "cycles", b.Cycles }, { "partNumber", b.PartNumber }, { "chemistry", b.Chemistry },
                });
            }
            // Drives are always written, as [] when there are none, because an empty list is not
            // null.
            root.Add("drives", x.Disks.Select(d => new Obj
            {
                { "model", d.Model }, { "sizeBytes", d.SizeBytes }, { "bus", d.Bus }, { "kind", d.Kind }, { "health", d.Health },
                { "powerOnHours", d.PowerOnHours }, { "wearPct", d.WearPct }, { "temperatureC", d.TemperatureC },
                { "external", d.External },
            }).ToList());

            var sb = new StringBuilder();
            // An empty indent selects the readable, multi-line form; null selects the compact
            // one-line form.
            Write(sb, root, readable ? "" : null);
            return sb.ToString();
        }

        /// <summary>A JSON object that keeps its keys in order and leaves out unknown (null) values.</summary>
        sealed class Obj : List<KeyValuePair<string, object>>
        {
            public void Add(string key, object value)
            {
                // Dropping nulls here means an unknown value leaves its key out instead of writing
                // null.
                if (value != null) Add(new KeyValuePair<string, object>(key, value));
            }
        }

        /// <summary>indent is null for the compact form, else the current line's indentation.</summary>
        static void Write(StringBuilder sb, object v, string indent)
        {
            // Case order matters: Obj before IList because Obj is a list; double before
            // IFormattable so NaN and infinity become null; Enum before IFormattable because an
            // enum is IFormattable and would otherwise be written unquoted.
            switch (v)
            {
                // Obj never holds null values, so this case is reached only for a null element
                // inside a list.
                case null: sb.Append("null"); break;
                case string s: Quote(sb, s); break;
                case bool f: sb.Append(f ? "true" : "false"); break;
                case Obj o:
                    Items(sb, '{', '}', o.Count, indent, (i, inner) =>
                    {
                        Quote(sb, o[i].Key);
                        sb.Append(indent == null ? ":" : ": ");
                        Write(sb, o[i].Value, inner);
                    });
                    break;
                case IList l: Items(sb, '[', ']', l.Count, indent, (i, inner) => Write(sb, l[i], inner)); break;
                // "R" keeps enough digits to read the same double back, e.g. 72.4 is written as
                // 72.4.
                case double d: sb.Append(double.IsNaN(d) || double.IsInfinity(d) ? "null" : d.ToString("R", C)); break;
                case Enum e: Quote(sb, e.ToString()); break;
                // Integers such as sizes, hours and counts land here; a nullable that is null
                // never arrives because Obj drops it.
                case IFormattable n: sb.Append(n.ToString(null, C)); break;
                default: Quote(sb, v.ToString()); break;
            }
        }

        /// <summary>
        /// A list of 1 and 2 comes out compact as [1,2]; with indent "" it comes out as "[", "
        /// 1,", "  2", "]" on four lines; an empty list stays [] with no line break in either form.
        /// </summary>
        static void Items(StringBuilder sb, char open, char close, int count, string indent, Action<int, string> item)
        {
            sb.Append(open);
            string inner = indent == null ? null : indent + "  ";
            for (int i = 0; i < count; i++)
            {
                if (i > 0) sb.Append(',');
                if (inner != null) sb.Append('\n').Append(inner);
                item(i, inner);
            }
            if (indent != null && count > 0) sb.Append('\n').Append(indent);
            sb.Append(close);
        }

        /// <summary>Everything outside printable ASCII becomes \uXXXX, so the upload is plain ASCII.</summary>
        static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char ch in s)
            {
                if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
                else if (ch < 0x20 || ch > 0x7E) sb.Append("\\u").Append(((int)ch).ToString("x4", C));
                else sb.Append(ch);
            }
            sb.Append('"');
        }

        // ----- helpers -----

        /// <summary>"Lenovo ThinkPad T480s (20L7001UUS)": maker, friendly name and the exact model.</summary>
        static string ModelText(MachineInfo m)
        {
            // Null here makes both callers fall back to their own wording.
            string name = m.DisplayName;
            if (name == null) return null;
            // The maker is prefixed only if the name does not already start with it, ignoring
            // case. For DisplayName "ThinkPad T480s", Maker "Lenovo", Model "20L7001UUS" and a
            // FriendlyModel set, the result is "Lenovo ThinkPad T480s (20L7001UUS)".
            if (!string.IsNullOrEmpty(m.Maker) && !name.StartsWith(m.Maker, StringComparison.OrdinalIgnoreCase)) name = m.Maker + " " + name;
            // The machine-type code is what a parts search needs, so it stays next to the name.
            if (m.FriendlyModel != null && !string.IsNullOrEmpty(m.Model) && name.IndexOf(m.Model, StringComparison.OrdinalIgnoreCase) < 0)
                name += " (" + m.Model + ")";
            return name;
        }

        /// <summary>Batteries report short codes such as "LION"; the common ones get their name.</summary>
        static string ChemistryText(string s)
        {
            // Matching ignores case and surrounding spaces; null and blank give null, and an
            // unknown code is returned trimmed in its original case.
            switch ((s ?? "").Trim().ToUpperInvariant())
            {
                case "": return null;
                case "LION": case "LI-ION": return "Li-ion";
                case "LIP": case "LIPO": return "Li-polymer";
                case "NIMH": return "NiMH";
                default: return s.Trim();
            }
        }

        static string Join(params string[] parts)
        {
            // Blank parts are skipped so no " · " is left dangling; if every part is blank the
            // result is null and Row leaves the row out.
            var known = parts.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            return known.Count > 0 ? string.Join(" · ", known) : null;
        }

        static void Row(List<KeyValuePair<string, string>> rows, string key, string value)
        {
            // Null and whitespace values add no row, which keeps each row to facts that are known;
            // Activation always has a value, so it always appears.
            if (!string.IsNullOrWhiteSpace(value)) rows.Add(new KeyValuePair<string, string>(key, value));
        }
    }
}
