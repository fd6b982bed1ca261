/*
 * Holds the data passed between reading a machine, judging it and showing the result. Inspection
 * keeps one run's readings (machine, battery, disks, displays, devices, OS details) plus hands-on
 * TestResults keyed by test id. It also derives display strings and a main display from them.
 * Evaluation holds the judged Checks: automatic and test lists, an attention list, a score and a
 * verdict. Check.ToneOf turns a status into a display tone. TestDef.All is the fixed catalog of
 * nine hands-on tests, using the same ids that DemoData stores in Inspection.Tests.
 */
using LanmeLio.Kit;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeLio.Inspector
{
    /// <summary>
    /// Everything one run observed: what the Collector read (or the demo made up) plus the results
    /// of the hands-on tests. Plain data; the Evaluator judges it.
    /// </summary>
    internal sealed class Inspection
    {
        /// <summary>
        /// Disks, Displays and Tests have private setters and are created here, so they are never
        /// null and callers fill them in place. Devices has a public setter and can be replaced.
        /// </summary>
        public Inspection()
        {
            Devices = new DeviceSet();
            Disks = new List<DiskInfo>();
            Displays = new List<DisplayInfo>();
            Tests = new Dictionary<string, TestResult>();
        }

        public DateTime When { get; set; }
        public bool Demo { get; set; }
        public bool IsAdmin { get; set; }
        public MachineInfo Machine { get; set; }
        public BatteryInfo Battery { get; set; }
        public DeviceSet Devices { get; set; }
        public List<DiskInfo> Disks { get; private set; }
        public List<DisplayInfo> Displays { get; private set; }
        public int? LicenseStatus { get; set; }
        public bool? AcOnline { get; set; }
        public int OsRevision { get; set; }
        public string Motherboard { get; set; }
        public bool ReliabilityRead { get; set; }
        /// <summary>Hands-on results keyed by the plain test id ("keyboard").</summary>
        public Dictionary<string, TestResult> Tests { get; private set; }

        /// <summary>
        /// A null or unknown id returns null instead of throwing, so callers can ask about a test
        /// that has not run.
        /// </summary>
        public TestResult Test(string id)
        {
            TestResult r;
            return id != null && Tests.TryGetValue(id, out r) ? r : null;
        }

        /// <summary>
        /// Reports false while Machine is unknown.
        /// </summary>
        public bool IsLaptop => Machine != null && Machine.IsLaptop;

        // Evaluator.Power reads Battery without a null check once this is true, so a missing
        // BatteryInfo always means no battery whatever Win32_Battery said.
        public bool HasBattery => Battery != null && (Battery.Present || (Machine != null && Machine.HasBattery));

        public string OsText
        {
            get
            {
                string s = Machine?.OsCaption?.Trim();
                if (string.IsNullOrEmpty(s)) return null;
                // The prefix test ignores case, and 10 is the length of "Microsoft ". So "
                // Microsoft Windows 11 Pro " becomes "Windows 11 Pro". A caption that is blank
                // after trimming gives null.
                if (s.StartsWith("Microsoft ", StringComparison.OrdinalIgnoreCase)) s = s.Substring(10).Trim();
                return s.Length == 0 ? null : s;
            }
        }

        public string BuildText
        {
            get
            {
                // Build 22631 with revision 4460 gives "22631.4460", and revision 0 gives "22631".
                // A missing Machine or a build of 0 or less gives null.
                int build = Machine?.OsBuild ?? 0;
                if (build <= 0) return null;
                return OsRevision > 0 ? build + "." + OsRevision : build.ToString();
            }
        }

        /// <summary>
        /// Prefers the built-in panel, then the primary display, then the first one listed. It is
        /// null when Displays is empty.
        /// </summary>
        public DisplayInfo MainDisplay =>
            Displays.FirstOrDefault(d => d.Internal) ?? Displays.FirstOrDefault(d => d.Primary) ?? Displays.FirstOrDefault();
    }

    /// <summary>
    /// Capacities are in Wh and health and charge in percent. The nullable fields are null when no
    /// value was read.
    /// </summary>
    internal sealed class BatteryInfo
    {
        public bool Present { get; set; }
        public bool IsUps { get; set; }
        public double? HealthPct { get; set; }
        public double? DesignWh { get; set; }
        public double? FullWh { get; set; }
        public int? Cycles { get; set; }
        public string PartNumber { get; set; }
        public string Maker { get; set; }
        public string Chemistry { get; set; }
        public string State { get; set; }
        public int? ChargePct { get; set; }
        public bool Charging { get; set; }
        public bool? OnAc { get; set; }
    }

    internal sealed class DiskInfo
    {
        public string Model { get; set; }
        public long SizeBytes { get; set; }
        public string Bus { get; set; }
        public string Kind { get; set; }
        public string Health { get; set; }
        public bool External { get; set; }
        public bool IsBoot { get; set; }
        /// <summary>
        /// Null means the value was not read.
        /// </summary>
        public long? PowerOnHours { get; set; }
        public int? WearPct { get; set; }
        public int? TemperatureC { get; set; }
    }

    internal sealed class DisplayInfo
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int RefreshHz { get; set; }
        public bool Primary { get; set; }
        public bool Internal { get; set; }
        public double? Inches { get; set; }
    }

    internal sealed class DeviceSet
    {
        public DeviceSet()
        {
            Wifi = new List<string>();
            Bluetooth = new List<string>();
            Cameras = new List<string>();
            Microphones = new List<string>();
            Speakers = new List<string>();
        }

        public bool Queried { get; set; }
        public bool BluetoothProblem { get; set; }
        /// <summary>
        /// Each list holds device names, one entry per device found.
        /// </summary>
        public List<string> Wifi { get; private set; }
        public List<string> Bluetooth { get; private set; }
        public List<string> Cameras { get; private set; }
        public List<string> Microphones { get; private set; }
        public List<string> Speakers { get; private set; }
    }

    /// <summary>
    /// Check.ToneOf maps Pass, Fail, Warn and Info to their own tones, and Skip and NotRun to
    /// Neutral. NotRun marks a test still waiting, which Evaluation.NextTest looks for.
    /// </summary>
    internal enum CheckStatus { Pass, Fail, Warn, Info, Skip, NotRun }

    internal sealed class Check
    {
        public Check(string id, string title)
        {
            Id = id;
            Title = title;
        }

        public string Id { get; private set; }
        public string Title { get; private set; }
        public string Glyph { get; set; }
        public CheckStatus Status { get; set; }
        public string Value { get; set; }
        public string Detail { get; set; }
        // Shared instead of Detail where Detail names devices.
        public string ShareDetail { get; set; }
        public string Headline { get; set; }
        public int Deduction { get; set; }
        public string DeductionName { get; set; }
        public bool Tip { get; set; }
        public bool AdminHint { get; set; }
        public string PartKind { get; set; }
        public string PartLabel { get; set; }
        public Dictionary<string, string> PartParams { get; set; }

        public static Tone ToneOf(CheckStatus s)
        {
            switch (s)
            {
                case CheckStatus.Pass: return Tone.Good;
                case CheckStatus.Fail: return Tone.Bad;
                case CheckStatus.Warn: return Tone.Warn;
                case CheckStatus.Info: return Tone.Info;
                default: return Tone.Neutral;   // Skip and NotRun judge nothing
            }
        }
    }

    internal sealed class Evaluation
    {
        public Evaluation()
        {
            Auto = new List<Check>();
            Tests = new List<Check>();
            Attention = new List<Check>();
        }

        public List<Check> Auto { get; private set; }
        public List<Check> Tests { get; private set; }
        public List<Check> Attention { get; private set; }
        /// <summary>
        /// Auto checks come before test checks. Attention is not included, so its entries are not
        /// counted twice.
        /// </summary>
        public IEnumerable<Check> All => Auto.Concat(Tests);
        public int Score { get; set; }
        public string Verdict { get; set; }
        public Tone Tone { get; set; }
        public string Caption { get; set; }
        public int TestsTotal { get; set; }
        public int TestsDone { get; set; }

        public string NextTest
        {
            get
            {
                var t = Tests.FirstOrDefault(c => c.Status == CheckStatus.NotRun);
                // Takes the first test check still NotRun and strips a "test-" prefix, so
                // "test-screen" yields "screen". Returns null when every test has a result.
                return t == null ? null : t.Id.StartsWith("test-", StringComparison.Ordinal) ? t.Id.Substring(5) : t.Id;
            }
        }
    }

    internal sealed class TestDef
    {
        /// <summary>
        /// The constructor is private, so the entries in All are the only instances.
        /// </summary>
        TestDef(string id, string title, string glyph, string howTo, int deduction, string partKind, string partLabel)
        {
            Id = id; Title = title; Glyph = glyph; HowTo = howTo;
            Deduction = deduction; PartKind = partKind; PartLabel = partLabel;
        }

        public string Id { get; private set; }
        public string Title { get; private set; }
        public string Glyph { get; private set; }
        public string HowTo { get; private set; }
        /// <summary>Points a Fail costs: 10–15 for a fault that needs a repair, 5 for a minor one.</summary>
        public int Deduction { get; private set; }
        public string PartKind { get; private set; }
        public string PartLabel { get; private set; }

        /// <summary>
        /// The tests keep this order, nine in total. PartKind equals the id for all but the USB
        /// entry, which points to "usb-hub".
        /// </summary>
        public static readonly IReadOnlyList<TestDef> All = new[]
        {
            new TestDef("keyboard", "Keyboard", "\uE765", "Press every key once to find keys that don't respond.", 10, "keyboard", "Find a replacement keyboard"),
            new TestDef("screen", "Screen", "\uE7F4", "Full-screen colors reveal dead pixels, bright spots and light bleed.", 15, "screen", "Find a replacement screen"),
            new TestDef("speakers", "Speakers", "\uE767", "A tone plays on the left speaker, then on the right.", 5, "speakers", "Find replacement speakers"),
            new TestDef("touchpad", "Touchpad", "\uE962", "Click, right-click, scroll and reach all four corners with the touchpad.", 10, "touchpad", "Find a replacement touchpad"),
            new TestDef("microphone", "Microphone", "\uE720", "Speak for a few seconds to check that the microphone hears you.", 5, "microphone", "Find a replacement microphone"),
            new TestDef("webcam", "Webcam", "\uE8B8", "Open the Camera app and check the picture.", 5, "webcam", "Find a replacement webcam"),
            new TestDef("usb", "USB ports", "\uE88E", "Plug a USB device into each port in turn.", 5, "usb-hub", "Find a USB hub"),
            new TestDef("charger", "Charger", "\uE945", "Unplug the charger and plug it back in to check that it charges.", 10, "charger", "Find a replacement charger"),
            new TestDef("fan", "Fan", "\uE9CA", "The processor is kept busy so the fan speeds up: listen for grinding or rattling.", 10, "fan", "Find a replacement fan"),
        };
    }

    /// <summary>
    /// Status, Value and Detail are fixed at construction. A keyboard result also sets PressedKeys
    /// and DeadKeys.
    /// </summary>
    internal sealed class TestResult
    {
        public TestResult(CheckStatus status, string value, string detail)
        {
            Status = status;
            Value = value;
            Detail = detail;
        }

        public CheckStatus Status { get; private set; }
        public string Value { get; private set; }
        public string Detail { get; private set; }
        /// <summary>KeyboardLayout indices; only a keyboard result sets these, so the map can show.</summary>
        public HashSet<int> PressedKeys { get; set; }
        public List<int> DeadKeys { get; set; }
    }
}
