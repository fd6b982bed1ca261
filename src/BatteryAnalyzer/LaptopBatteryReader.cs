using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace BatteryAnalyzer
{
    /// <summary>
    /// One battery as reported. A null field means the value was not available.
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

        public bool HasAnyValue
        {
            get
            {
                // Chemistry and DesignVoltageMV are not checked, so a unit with only those set
                // counts as empty.
                return !string.IsNullOrEmpty(Id) || !string.IsNullOrEmpty(Manufacturer)
                    || !string.IsNullOrEmpty(SerialNumber) || DesignCapacityMWh != null
                    || FullChargeCapacityMWh != null || CycleCount != null;
            }
        }
    }

    /// <summary>
    /// One history period. Both capacities are always present, but the cycle count may be missing.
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
    /// Charge and power state at one moment. A null means it was not reported.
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
    /// The lists are created here and have private setters, so they are never null. Callers add to
    /// them.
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

        public bool HasBatteryData
        {
            // True if there is at least one unit, a health override, or a live charge percentage.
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
