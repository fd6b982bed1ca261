using System;
using System.Linq;

namespace BatteryAnalyzer
{
    /// <summary>What the battery data adds up to. A null field means it could not be worked out.</summary>
    internal sealed class AnalysisResult
    {
        public double? HealthPercent { get; set; }
        public long? DesignMWh { get; set; }
        public long? FullMWh { get; set; }
        public int? CycleCount { get; set; }
        public string BatteryName { get; set; }
        public string Manufacturer { get; set; }
        public LiveSummary Live { get; set; }
    }

    internal sealed class LiveSummary
    {
        public int? ChargePercent { get; set; }
        public bool IsCharging { get; set; }
        public bool? OnAc { get; set; }
        /// <summary>"Charging", "Discharging", "Full", "Idle", or null when nothing is known.</summary>
        public string State { get; set; }
    }

    internal static class Analyzer
    {
        public static AnalysisResult Analyze(BatteryData data, DateTime now)
        {
            var r = new AnalysisResult();
            // Health is taken over the batteries that report both capacities, so a second
            // battery with one value missing does not skew it.
            var both = data.Units.Where(u => u.DesignCapacityMWh > 0 && u.FullChargeCapacityMWh > 0).ToList();
            if (both.Count > 0)
            {
                r.DesignMWh = both.Sum(u => u.DesignCapacityMWh.Value);
                r.FullMWh = both.Sum(u => u.FullChargeCapacityMWh.Value);
            }
            r.HealthPercent = data.HealthPercentOverride
                ?? (r.DesignMWh > 0 ? 100.0 * r.FullMWh / r.DesignMWh : null);
            r.CycleCount = data.Units.Max(u => u.CycleCount);
            if (data.Units.Count > 0)
            {
                r.BatteryName = data.Units[0].Id;
                r.Manufacturer = data.Units[0].Manufacturer;
            }

            LiveState live = data.Live;
            if (live != null)
            {
                string state = null;
                if (live.Charging == true) state = "Charging";
                else if (live.Discharging == true || live.PowerOnline == false) state = "Discharging";
                else if (live.PowerOnline == true) state = live.ChargePercent >= 95 ? "Full" : "Idle";
                r.Live = new LiveSummary
                {
                    ChargePercent = live.ChargePercent,
                    IsCharging = live.Charging == true,
                    OnAc = live.PowerOnline,
                    State = state,
                };
            }
            return r;
        }
    }
}
