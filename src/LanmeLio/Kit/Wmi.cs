using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Runtime.CompilerServices;

namespace LanmeLio.Kit
{
    /// <summary>
    /// WMI as plain rows. A query never throws: whatever goes wrong (no WMI, Mono's unimplemented
    /// System.Management, a missing provider, access denied) gives an empty list and LastError.
    /// </summary>
    public static class Wmi
    {
        // Per thread: the Collector queries from several tasks at once and each reads the error
        // of its own last query.
        [ThreadStatic]
        private static Exception lastError;

        /// <summary>Why this thread's last query failed; null when it worked.</summary>
        public static Exception LastError
        {
            get { return lastError; }
        }

        public static List<Dictionary<string, object>> Query(string wql)
        {
            return Query(@"root\cimv2", wql);
        }

        public static List<Dictionary<string, object>> Query(string ns, string wql, int timeoutMs = 20000)
        {
            var list = new List<Dictionary<string, object>>();
            try
            {
                Run(ns, wql, timeoutMs, list);
                lastError = null;
            }
            catch (Exception ex)
            {
                // Half a result would read as "these are all the devices", so keep none.
                list.Clear();
                lastError = ex;
            }
            return list;
        }

        public static Dictionary<string, object> First(string wql)
        {
            var rows = Query(wql);
            return rows.Count > 0 ? rows[0] : null;
        }

        // Kept out of line so that a System.Management that cannot load fails inside Query's try,
        // when this method is compiled, rather than in the caller.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Run(string ns, string wql, int timeoutMs, List<Dictionary<string, object>> list)
        {
            var options = new EnumerationOptions();
            options.Timeout = TimeSpan.FromMilliseconds(timeoutMs);
            using (var searcher = new ManagementObjectSearcher(ns, wql, options))
            using (var results = searcher.Get())
            {
                foreach (ManagementBaseObject mo in results)
                {
                    using (mo)
                    {
                        var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        foreach (PropertyData p in mo.Properties) { row[p.Name] = p.Value; }
                        list.Add(row);
                    }
                }
            }
        }

        private static object Get(Dictionary<string, object> row, string name)
        {
            object v;
            return row != null && name != null && row.TryGetValue(name, out v) ? v : null;
        }

        /// <summary>Text of a property; numbers in invariant form, arrays as null.</summary>
        public static string Str(Dictionary<string, object> row, string name)
        {
            object v = Get(row, name);
            if (v == null || v is Array) { return null; }
            return v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>Any integer type or integer text. Anything else is null.</summary>
        public static long? Long(Dictionary<string, object> row, string name)
        {
            object v = Get(row, name);
            switch (Convert.GetTypeCode(v))
            {
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                    return Convert.ToInt64(v, CultureInfo.InvariantCulture);
                case TypeCode.UInt64:
                    ulong u = (ulong)v;
                    return u <= long.MaxValue ? (long)u : (long?)null;
                case TypeCode.String:
                    long n;
                    return long.TryParse(((string)v).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : (long?)null;
                default:
                    return null;
            }
        }

        /// <summary>A boolean; anything else is null.</summary>
        public static bool? Bool(Dictionary<string, object> row, string name)
        {
            object v = Get(row, name);
            return v is bool ? (bool)v : (bool?)null;
        }
    }
}
