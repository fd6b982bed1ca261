/*
 * Gathers a live battery reading from WMI into a BatteryData record. LiveCollector.Collect runs
 * five queries and returns early with only UpsInfo filled when Win32_Battery reports a device with
 * no laptop battery behind it in root\wmi. Otherwise it merges the per-instance capacity rows into
 * BatteryUnit entries. ReadStatus folds every BatteryStatus row into one LiveState. The first
 * Win32_Battery row then adds the charge percent, run time and status code. Helper methods turn
 * driver sentinel values into null, so every nullable field means "unknown" rather than zero.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace BatteryAnalyzer
{
    /// <summary>
    /// Static facts for one battery; null means the driver gave no usable value after the
    /// Positive/Text filtering in Collect.
    /// </summary>
    internal sealed class BatteryUnit
    {
        public string Id { get; set; }
        public string Manufacturer { get; set; }
        public string SerialNumber { get; set; }
        public string Chemistry { get; set; }
        public long? DesignCapacityMWh { get; set; }
        public long? FullChargeCapacityMWh { get; set; }
        public int? CycleCount { get; set; }
        public long? DesignVoltageMV { get; set; }

        /// <summary>
        /// Chemistry and DesignVoltageMV are not checked, so Collect drops a unit that has only
        /// those two.
        /// </summary>
        public bool HasAnyValue
        {
            get
            {
                return !string.IsNullOrEmpty(Id) || !string.IsNullOrEmpty(Manufacturer)
                    || !string.IsNullOrEmpty(SerialNumber) || DesignCapacityMWh != null
                    || FullChargeCapacityMWh != null || CycleCount != null;
            }
        }
    }

    /// <summary>
    /// Capacities here are non-nullable; Collect leaves History empty.
    /// </summary>
    internal sealed class HistoryEntry
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public long DesignCapacityMWh { get; set; }
        public long FullChargeCapacityMWh { get; set; }
        public int? CycleCount { get; set; }
    }

    /// <summary>
    /// Charge percent and run time come from Win32_Battery; the flags, rates, remaining capacity
    /// and voltage come from ReadStatus, which sets IsSnapshot.
    /// </summary>
    internal sealed class LiveState
    {
        public int? ChargePercent { get; set; }
        public bool? PowerOnline { get; set; }
        public bool? Charging { get; set; }
        public bool? Discharging { get; set; }
        public bool? Critical { get; set; }
        public long? ChargeRateMW { get; set; }
        public long? DischargeRateMW { get; set; }
        public long? RemainingCapacityMWh { get; set; }
        public long? VoltageMV { get; set; }
        public int? WindowsRunTimeMinutes { get; set; }
        public int? Win32BatteryStatus { get; set; }
        public bool IsSnapshot { get; set; }
        public bool IsSimulated { get; set; }
    }

    internal sealed class UpsInfo
    {
        public string Name { get; set; }
        public int? ChargePercent { get; set; }
        public bool? OnMains { get; set; }
        public int? RunTimeMinutes { get; set; }
    }

    /// <summary>
    /// The constructor creates all four lists and their setters are private, so they are never null
    /// for callers.
    /// </summary>
    internal sealed class BatteryData
    {
        public BatteryData()
        {
            Units = new List<BatteryUnit>();
            History = new List<HistoryEntry>();
            Sources = new List<string>();
            Notes = new List<string>();
        }

        public string Mode { get; set; }
        public string Format { get; set; }
        public string SourcePath { get; set; }
        public DateTime? ReportTime { get; set; }
        public string ComputerName { get; set; }
        public string SystemManufacturer { get; set; }
        public string SystemProduct { get; set; }
        public string LaptopFriendlyName { get; set; }
        public List<BatteryUnit> Units { get; private set; }
        public List<HistoryEntry> History { get; private set; }
        public LiveState Live { get; set; }
        public double? HealthPercentOverride { get; set; }
        public string Condition { get; set; }
        public List<string> Sources { get; private set; }
        public List<string> Notes { get; private set; }
        public bool Recovered { get; set; }
        public string ParseDetails { get; set; }
        public UpsInfo Ups { get; set; }

        /// <summary>
        /// On the UPS path Units is empty and Live stays null, so this is false unless
        /// HealthPercentOverride is set elsewhere.
        /// </summary>
        public bool HasBatteryData
        {
            get { return Units.Count > 0 || HealthPercentOverride != null || (Live != null && Live.ChargePercent != null); }
        }
    }

    internal sealed class LiveSample
    {
        public bool Found { get; set; }
        public LiveState State { get; set; }
        public long? FullMWh { get; set; }
        public List<string> Notes { get; set; }
    }
}

namespace BatteryAnalyzer
{
    using System.Linq;
    using LanmeLio.Kit;

    /// <summary>
    /// Reads the batteries as they are now from WMI. The root\wmi classes give the capacities
    /// and the charge state per battery (matched by InstanceName); Win32_Battery adds Windows'
    /// own charge estimate and tells a UPS from a laptop battery. Nothing found gives an empty
    /// result, never an exception.
    /// </summary>
    internal static class LiveCollector
    {
        const string RootWmi = @"root\wmi";
        /// <summary>
        /// Each of the five queries gets this many milliseconds.
        /// </summary>
        const int TimeoutMs = 8000;
        // EstimatedRunTime reads this (about 136 years) while on mains: the time is unknown.
        const long UnknownRunTime = 71582788;

        public static BatteryData Collect()
        {
            // A fresh record per call; nothing is cached between calls.
            var data = new BatteryData { Mode = "live" };
            var stat = Wmi.Query(RootWmi, "SELECT InstanceName, DeviceName, ManufactureName, SerialNumber, Chemistry, DesignedCapacity FROM BatteryStaticData", TimeoutMs);
            var full = Wmi.Query(RootWmi, "SELECT InstanceName, FullChargedCapacity FROM BatteryFullChargedCapacity", TimeoutMs);
            var cycles = Wmi.Query(RootWmi, "SELECT InstanceName, CycleCount FROM BatteryCycleCount", TimeoutMs);
            var status = Wmi.Query(RootWmi, "SELECT InstanceName, PowerOnline, Charging, Discharging, Critical, ChargeRate, DischargeRate, RemainingCapacity, Voltage FROM BatteryStatus", TimeoutMs);
            var win = Wmi.Query(@"root\cimv2", "SELECT Name, EstimatedChargeRemaining, BatteryStatus, EstimatedRunTime, DesignVoltage FROM Win32_Battery", TimeoutMs);
            // Sources names only the providers that returned rows, so an empty result has no
            // sources.
            if (stat.Count + full.Count + cycles.Count + status.Count > 0) data.Sources.Add(@"WMI root\wmi");
            if (win.Count > 0) data.Sources.Add("Win32_Battery");

            // A UPS on USB shows up in Win32_Battery too, but has no laptop battery behind it in
            // root\wmi.
            if (win.Count > 0 && stat.Count == 0 && (status.Count == 0
                || win.Any(r => (Wmi.Str(r, "Name") ?? "").IndexOf("UPS", StringComparison.OrdinalIgnoreCase) >= 0)))
            {
                // Only the first Win32_Battery row is described, and only when root\wmi has no
                // static data and either no status or a name containing "UPS".
                var w = win[0];
                data.Ups = new UpsInfo
                {
                    Name = Text(Wmi.Str(w, "Name")),
                    ChargePercent = Percent(Wmi.Long(w, "EstimatedChargeRemaining")),
                    OnMains = OnMains(Wmi.Long(w, "BatteryStatus")),
                    RunTimeMinutes = RunTime(Wmi.Long(w, "EstimatedRunTime")),
                };
                data.Notes.Add("The battery Windows reports is a UPS, not a laptop battery.");
                // Returning here leaves Units empty and Live null.
                return data;
            }

            // Every instance any capacity class names, so a battery without static data still
            // counts.
            var names = stat.Concat(full).Concat(cycles).Select(r => Wmi.Str(r, "InstanceName") ?? "")
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The index i also picks the Win32_Battery row for the design voltage, so the order of
            // names matters.
            for (int i = 0; i < names.Count; i++)
            {
                // Row gives null when this instance has no static-data row; then the unit has only
                // the capacity or cycle values.
                var s = Row(stat, names[i]);
                var unit = new BatteryUnit
                {
                    Id = Text(Wmi.Str(s, "DeviceName")),
                    Manufacturer = Text(Wmi.Str(s, "ManufactureName")),
                    SerialNumber = Text(Wmi.Str(s, "SerialNumber")),
                    Chemistry = Chemistry(s),
                    DesignCapacityMWh = Positive(Wmi.Long(s, "DesignedCapacity")),
                    FullChargeCapacityMWh = Positive(Wmi.Long(Row(full, names[i]), "FullChargedCapacity")),
                    CycleCount = (int?)Positive(Wmi.Long(Row(cycles, names[i]), "CycleCount")),
                    // Win32_Battery has no InstanceName; its rows come in the same device order.
                    DesignVoltageMV = i < win.Count ? Positive(Wmi.Long(win[i], "DesignVoltage")) : null,
                };
                // An instance whose values were all filtered out adds no unit.
                if (unit.HasAnyValue) data.Units.Add(unit);
            }

            // Null unless some unit has a full capacity; units without one count as 0, so 45000
            // and null give 45000.
            long? fullTotal = data.Units.Any(u => u.FullChargeCapacityMWh != null)
                ? data.Units.Sum(u => u.FullChargeCapacityMWh ?? 0) : (long?)null;
            LiveSample sample = ReadStatus(status, fullTotal);
            LiveState live = sample.State;
            data.Notes.AddRange(sample.Notes);

            var first = win.Count > 0 ? win[0] : null;
            live.ChargePercent = Percent(Wmi.Long(first, "EstimatedChargeRemaining"));
            // Fallback when Windows gives no percent: remaining 30000 of 45000 mWh gives 66.7,
            // rounded to 67, and the cap keeps it at 100 if remaining exceeds full. A null FullMWh
            // fails the > 0 test.
            if (live.ChargePercent == null && live.RemainingCapacityMWh != null && sample.FullMWh > 0)
                live.ChargePercent = (int)Math.Min(100, Math.Round(100.0 * live.RemainingCapacityMWh.Value / sample.FullMWh.Value));
            live.WindowsRunTimeMinutes = RunTime(Wmi.Long(first, "EstimatedRunTime"));
            long? code = Wmi.Long(first, "BatteryStatus");
            live.Win32BatteryStatus = (int?)code;
            // Only used when no BatteryStatus row exists, so root\wmi values win.
            if (!sample.Found && code != null)
            {
                // Without root\wmi, Win32_Battery's status code still tells mains from battery.
                live.Charging = code >= 6 && code <= 9;
                // An unknown code makes OnMains null, and null == false is false, so Discharging
                // is false while PowerOnline stays null.
                live.Discharging = OnMains(code) == false;
                live.PowerOnline = OnMains(code);
            }
            // With no status rows and no Win32_Battery row, Live stays null rather than an
            // all-null state.
            if (sample.Found || first != null) data.Live = live;
            return data;
        }

        // The charge state summed over all batteries: any battery on mains or charging counts.
        static LiveSample ReadStatus(List<Dictionary<string, object>> rows, long? fullMWh)
        {
            // Every field starts null, so a flag or total stays null until some row reports it.
            var sample = new LiveSample
            {
                State = new LiveState { IsSnapshot = true },
                FullMWh = fullMWh,
                Notes = new List<string>(),
            };
            LiveState st = sample.State;
            foreach (var r in rows)
            {
                sample.Found = true;
                // Or lets any true win, so one battery on mains makes PowerOnline true; false only
                // when none is true and one is false.
                st.PowerOnline = Or(st.PowerOnline, Wmi.Bool(r, "PowerOnline"));
                st.Charging = Or(st.Charging, Wmi.Bool(r, "Charging"));
                st.Discharging = Or(st.Discharging, Wmi.Bool(r, "Discharging"));
                st.Critical = Or(st.Critical, Wmi.Bool(r, "Critical"));
                // Rates and remaining capacity are summed over batteries, skipping unknown
                // readings: 12000 and null give 12000.
                st.ChargeRateMW = Add(st.ChargeRateMW, Measured(Wmi.Long(r, "ChargeRate")));
                st.DischargeRateMW = Add(st.DischargeRateMW, Measured(Wmi.Long(r, "DischargeRate")));
                st.RemainingCapacityMWh = Add(st.RemainingCapacityMWh, Measured(Wmi.Long(r, "RemainingCapacity")));
                // Voltage is not summed; the first battery reporting one is kept.
                st.VoltageMV = st.VoltageMV ?? Measured(Wmi.Long(r, "Voltage"));
            }
            if (!sample.Found) sample.Notes.Add("WMI reports no battery status.");
            return sample;
        }

        static Dictionary<string, object> Row(List<Dictionary<string, object>> rows, string instance)
        {
            // Case-insensitive match; a row with no InstanceName matches "", which is the name
            // Collect uses for it. Null when nothing matches.
            return rows.FirstOrDefault(r => string.Equals(Wmi.Str(r, "InstanceName") ?? "", instance, StringComparison.OrdinalIgnoreCase));
        }

        // A number is a four-character code stored low byte first: 0x4E4F494C reads "LION".
        static string Chemistry(Dictionary<string, object> row)
        {
            object v = null;
            if (row != null) row.TryGetValue("Chemistry", out v);
            // Text values are only trimmed; a missing value gives null.
            if (v == null || v is string) return Text(v as string);
            long n = Wmi.Long(row, "Chemistry") ?? 0;
            var chars = new char[4];
            for (int i = 0; i < 4; i++) chars[i] = (char)((n >> (8 * i)) & 0xFF);
            // Zero bytes and spaces are trimmed, so padding in an unused high byte leaves a
            // shorter code, and all zeros gives null.
            return Text(new string(chars).Trim('\0', ' '));
        }

        static string Text(string s)
        {
            // Whitespace-only and null both give null, so callers test one case.
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        // Drivers report 0 for unknown capacities and counts, and all ones for unknown values.
        static long? Positive(long? v)
        {
            // Keeps 1 to 0xFFFFFFFE; null fails both comparisons and stays null.
            return v > 0 && v < 0xFFFFFFFF ? v : null;
        }

        // Rates are signed (some drivers report discharge as negative); 0x80000000 is unknown.
        static long? Measured(long? v)
        {
            // Accepts values above int.MinValue and below 0x80000000, then drops the sign: -15000
            // becomes 15000.
            if (v == null || v <= int.MinValue || v >= 0x80000000) return null;
            return Math.Abs(v.Value);
        }

        static int? Percent(long? v)
        {
            // Anything outside 0 to 100, or null, is unknown.
            return v >= 0 && v <= 100 ? (int?)v : null;
        }

        static int? RunTime(long? v)
        {
            // 0, the unknown value and anything larger give null.
            return v > 0 && v < UnknownRunTime ? (int?)v : null;
        }

        // Win32_Battery.BatteryStatus: 1 discharging, 4 low, 5 critical; 2 on mains, 3 full,
        // 6 to 9 charging.
        static bool? OnMains(long? code)
        {
            if (code == 1 || code == 4 || code == 5) return false;
            if (code == 2 || code == 3 || code >= 6 && code <= 9) return true;
            // Any other code, such as 10 or 11, and null give unknown.
            return null;
        }

        static bool? Or(bool? a, bool? b)
        {
            // Or(false, null) is false, Or(null, true) is true, Or(null, null) is null.
            return a == true || b == true ? true : a ?? b;
        }

        static long? Add(long? a, long? b)
        {
            // Add(null, 5) is 5, Add(7, null) is 7 and Add(null, null) is null, so a total appears
            // only once a value is seen.
            return b == null ? a : (a ?? 0) + b;
        }
    }
}
