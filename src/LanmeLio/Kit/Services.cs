using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    public static class AppInfo
    {
        public const string DefaultSite = "https://lanmelio.com";

        /// <summary>
        /// The site every link and upload goes to. LANMELIO_SITE points runs and tests at a local
        /// stand-in; anything that is not an absolute http(s) address is ignored.
        /// </summary>
        public static string SiteBase
        {
            get
            {
                string s = Environment.GetEnvironmentVariable("LANMELIO_SITE");
                Uri uri;
                if (string.IsNullOrWhiteSpace(s)
                    || !Uri.TryCreate(s.Trim(), UriKind.Absolute, out uri)
                    || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    return DefaultSite;
                }
                return s.Trim().TrimEnd('/');
            }
        }
    }

    public static class KitProgram
    {
        private static readonly object logLock = new object();

        /// <summary>The value after the option, or null when it is absent or last.</summary>
        public static string Option(string[] args, string name)
        {
            if (args == null) { return null; }
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) { return args[i + 1]; }
            }
            return null;
        }

        /// <summary>
        /// Appends to errors.log under local application data (LanmeLio\Inspector for
        /// LanmeLio.Inspector.exe) and writes to stderr. Logging must never become the fault, so
        /// every failure here is swallowed.
        /// </summary>
        public static void LogError(Exception ex)
        {
            if (ex == null) { return; }
            string text;
            try { text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + ex + Environment.NewLine; }
            catch (Exception) { return; }
            try { Console.Error.Write(text); }
            catch (Exception) { }
            try
            {
                Assembly entry = Assembly.GetEntryAssembly();
                string app = entry == null ? "LanmeLio" : entry.GetName().Name;
                if (!app.StartsWith("LanmeLio", StringComparison.Ordinal)) { app = "LanmeLio." + app; }
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    app.Replace('.', Path.DirectorySeparatorChar));
                string path = Path.Combine(dir, "errors.log");
                lock (logLock)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(path, text, new UTF8Encoding(false));
                }
            }
            catch (Exception) { }
        }
    }

    public static class Links
    {
        /// <summary>Opens the default browser; where there is none, shows the link instead.</summary>
        public static void Open(IWin32Window owner, string url)
        {
            if (string.IsNullOrEmpty(url)) { return; }
            try
            {
                using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { }
                return;
            }
            catch (Win32Exception) { }
            catch (InvalidOperationException) { }
            MessageBox.Show(owner, "The web browser could not be opened. Open this link yourself:\r\n\r\n" + url,
                "Open link", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>An HTTP call that got no 2xx answer. StatusCode is 0 when nothing answered.</summary>
    public class HttpFailure : Exception
    {
        public HttpFailure(int statusCode, string message, Exception inner = null)
            : base(message, inner)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; private set; }
    }

    public static class Http
    {
        /// <summary>POSTs JSON and returns the body of a 2xx answer; anything else is an HttpFailure.</summary>
        public static string PostJson(string url, string json, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            byte[] body = new UTF8Encoding(false).GetBytes(json ?? "");
            try
            {
                req.ContentLength = body.Length;
                using (Stream s = req.GetRequestStream()) { s.Write(body, 0, body.Length); }
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    int code = (int)resp.StatusCode;
                    if (code < 200 || code > 299) { throw new HttpFailure(code, "The server answered " + code + "."); }
                    using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) { return reader.ReadToEnd(); }
                }
            }
            catch (WebException ex)
            {
                var resp = ex.Response as HttpWebResponse;
                if (resp != null)
                {
                    int code = (int)resp.StatusCode;
                    resp.Close();
                    throw new HttpFailure(code, "The server answered " + code + ".", ex);
                }
                throw new HttpFailure(0, ex.Message, ex);
            }
            catch (IOException ex)
            {
                // Reading the body can time out or break off after the headers arrived.
                throw new HttpFailure(0, "The connection broke off: " + ex.Message, ex);
            }
        }
    }

    public static class Json
    {
        /// <summary>Objects come back as Dictionary&lt;string, object&gt;, arrays as object[].</summary>
        public static object Parse(string text)
        {
            // The serializer reads an empty text as null; for an answer that is as bad as garbage.
            if (string.IsNullOrWhiteSpace(text)) { throw new FormatException("The text is empty, not JSON."); }
            try { return new JavaScriptSerializer().DeserializeObject(text); }
            catch (ArgumentException ex) { throw new FormatException("Not valid JSON: " + ex.Message, ex); }
            catch (InvalidOperationException ex) { throw new FormatException("Not valid JSON: " + ex.Message, ex); }
        }

        /// <summary>A string member of a JSON object, else null.</summary>
        public static string Str(object o, string key)
        {
            var d = o as IDictionary<string, object>;
            object v;
            return d != null && key != null && d.TryGetValue(key, out v) ? v as string : null;
        }
    }

    /// <summary>Display text. Invariant culture throughout: the report is the same everywhere.</summary>
    public static class Fmt
    {
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;
        private static readonly int[] RamSizes = { 1, 2, 3, 4, 6, 8, 12, 16, 20, 24, 32, 48, 64, 96, 128, 192, 256, 512 };
        private static readonly string[] Units = { "bytes", "KB", "MB", "GB", "TB", "PB" };

        /// <summary>
        /// Installed memory by its nominal size: firmware and graphics can keep back a little, so
        /// 7.9 GiB is sold and known as "8 GB". The 15/16 margin matches the Evaluator's tiers
        /// (7.5 and 15 GiB), so a machine never reads "8 GB" yet is judged short of 8.
        /// </summary>
        public static string Memory(long bytes)
        {
            double gib = bytes / 1073741824.0;
            if (gib < 0.95) { return Math.Round(bytes / 1048576.0).ToString(C) + " MB"; }
            foreach (int s in RamSizes)
            {
                if (gib >= s * 0.9375 && gib <= s * 1.01) { return s.ToString(C) + " GB"; }
            }
            return Math.Round(gib, gib < 10 ? 1 : 0).ToString("0.#", C) + " GB";
        }

        /// <summary>Drive sizes in decimal units, as printed on the box: "512 GB", "1.5 TB".</summary>
        public static string Bytes(long bytes)
        {
            double v = bytes;
            int u = 0;
            // 999.5 moves on early so that rounding never shows "1000 GB".
            while (u < Units.Length - 1 && Math.Abs(v) >= 999.5) { v /= 1000; u++; }
            return v.ToString(u == 0 || Math.Abs(v) >= 100 ? "0" : "0.#", C) + " " + Units[u];
        }

        public static string Age(long hours)
        {
            double days = hours / 24.0;
            if (hours < 48) { return "about " + Plural((int)Math.Max(0, hours), "hour", "hours"); }
            if (days < 14) { return "about " + Plural((int)Math.Round(days), "day", "days"); }
            if (days < 60) { return "about " + Plural((int)Math.Round(days / 7), "week", "weeks"); }
            int months = (int)Math.Round(days / 30.44);
            if (months < 12) { return "about " + Plural(months, "month", "months"); }
            return "about " + Plural((int)Math.Max(1, Math.Round(days / 365.25)), "year", "years");
        }

        public static string Celsius(int c)
        {
            return c.ToString(C) + " °C";
        }

        public static string Plural(int n, string one, string many)
        {
            return n.ToString(C) + " " + (n == 1 ? one : many);
        }
    }

    /// <summary>Links into the site's parts finder and guides.</summary>
    public static class SiteLinks
    {
        /// <summary>What the parts finder needs to know the machine; a new dictionary each call.</summary>
        public static Dictionary<string, string> Machine(MachineInfo m)
        {
            var p = new Dictionary<string, string>();
            if (m == null) { return p; }
            if (m.Maker != null) { p["maker"] = m.Maker; }
            if (m.Model != null) { p["model"] = m.Model; }
            if (m.FriendlyModel != null) { p["friendly"] = m.FriendlyModel; }
            return p;
        }

        /// <summary>P("topic", "x", "form", "usb"); pairs with a null value are left out.</summary>
        public static Dictionary<string, string> P(params string[] keyValues)
        {
            var p = new Dictionary<string, string>();
            for (int i = 0; keyValues != null && i + 1 < keyValues.Length; i += 2)
            {
                if (keyValues[i] != null && keyValues[i + 1] != null) { p[keyValues[i]] = keyValues[i + 1]; }
            }
            return p;
        }

        public static string Num(double d)
        {
            return d.ToString("0.##", CultureInfo.InvariantCulture);
        }

        public static string Go(string kind, Dictionary<string, string> p)
        {
            var sb = new StringBuilder(AppInfo.SiteBase).Append("/parts/").Append(Uri.EscapeDataString(kind ?? ""));
            char sep = '?';
            if (p != null)
            {
                foreach (KeyValuePair<string, string> kv in p)
                {
                    if (kv.Value == null) { continue; }
                    sb.Append(sep).Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value));
                    sep = '&';
                }
            }
            return sb.ToString();
        }
    }
}
