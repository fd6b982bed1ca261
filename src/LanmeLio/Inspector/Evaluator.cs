/*
 * Grades a Windows PC inspection. Run builds the automatic checks from the gathered facts in a
 * fixed order, then adds one check per hands-on test definition. It then derives the score,
 * verdict, caption and attention list from the statuses and deductions those checks carry. Each
 * check method fills one Check from its part of the Inspection. When something is worn, failing or
 * missing, the method also sets a part kind, query parameters and a label for finding a
 * replacement. The public helpers format charge state, drive kind, screen size and status labels.
 * KeyDef holds the position and identity of one keyboard key.
 */
using LanmeLio.Kit;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LanmeLio.Inspector
{
    /// <summary>
    /// Turns the raw observations into checks and a verdict. Pure logic: it reads the inspection
    /// and fills in every check's title, value, status, detail, deduction and part suggestion,
    /// so each view can render it without knowing what a battery or a disk means.
    ///
    /// The score is deliberately lenient. Almost every used laptop has some wear, so only serious
    /// problems (a failing disk, a dead or missing battery) cost real points.
    /// Hands-on tests that were not run stay "Not tested" and never count against the machine.
    /// </summary>
    static class Evaluator
    {
        /// <summary>
        /// Invariant culture keeps numbers such as 12.5 written with a dot whatever the user's
        /// regional settings are.
        /// </summary>
        static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>Run every check and return the evaluation.</summary>
        public static Evaluation Run(Inspection x)
        {
            var ev = new Evaluation();
            // A missing Machine becomes an empty MachineInfo so SiteLinks.Machine still gets an
            // object; the checks below still read x.Machine with null-conditionals and fall back
            // to zero.
            var machine = x.Machine ?? new MachineInfo();
            // Built once and passed to Memory, Battery, Disks and Power; those that store it on a
            // check copy it first, so keys such as "pn" or "interface" stay on their own check.
            var machinePlain = SiteLinks.Machine(machine);

            ev.Auto.Add(Activation(x));
            ev.Auto.Add(WindowsVersion(x));
            ev.Auto.Add(Memory(x, machinePlain));
            ev.Auto.Add(Battery(x, machinePlain));
            ev.Auto.AddRange(Disks(x, machinePlain));
            ev.Auto.Add(Display(x));
            var wifi = Device("wifi", "Wi-Fi", x.Devices.Wifi, x,
                "No Wi-Fi adapter found. The card or its driver may be missing.",
                "No Wi-Fi adapter. That is common for desktop PCs.", shareNames: true);
            // Device gives Warn only on a laptop with no adapter listed, so only that case gets a
            // USB Wi-Fi adapter suggestion.
            if (wifi.Status == CheckStatus.Warn) { wifi.PartKind = "wifi-adapter"; wifi.PartParams = SiteLinks.P("form", "usb"); wifi.PartLabel = "Find a USB Wi-Fi adapter"; }
            ev.Auto.Add(wifi);
            var bt = Device("bluetooth", "Bluetooth", x.Devices.Bluetooth, x,
                "No Bluetooth adapter found. Check whether this model should have one.",
                "No Bluetooth adapter found.", shareNames: true);
            // The driver problem only overrides a check that found an adapter; with none listed,
            // Device's missing-adapter result stands. It appends to the Pass detail and deducts
            // nothing.
            if (x.Devices.BluetoothProblem && x.Devices.Bluetooth.Count > 0)
            { bt.Status = CheckStatus.Warn; bt.Detail += " Windows reports a driver problem."; bt.Headline = "Bluetooth driver problem"; }
            ev.Auto.Add(bt);
            var cam = Device("camera", "Camera", x.Devices.Cameras, x,
                "No camera found. It may be switched off in the BIOS, covered by a privacy switch or broken.",
                "No camera connected.", shareNames: true);
            // The camera's part parameters come from a fresh SiteLinks.Machine call rather than
            // from the shared machinePlain dictionary.
            if (cam.Status == CheckStatus.Warn) { cam.PartKind = "webcam"; cam.PartParams = SiteLinks.Machine(machine); cam.PartLabel = "Find a replacement webcam"; }
            ev.Auto.Add(cam);
            ev.Auto.Add(Device("microphone", "Microphone", x.Devices.Microphones, x,
                "No microphone found. It may be turned off in Windows settings.", "No microphone connected.", shareNames: false));
            ev.Auto.Add(Device("speakers", "Speakers", x.Devices.Speakers, x,
                "No audio output found. The audio driver may be missing.", "No audio output found.", shareNames: false));
            ev.Auto.Add(Power(x, machinePlain));

            // Each test definition yields exactly one check, even if it was never run, so
            // TestsTotal below equals TestDef.All's count.
            foreach (var def in TestDef.All) ev.Tests.Add(TestCheck(def, x));

            // Example: not activated (10) plus battery at 70% health (round((90−70)×1.2) = 24)
            // gives 34 deducted and a score of 66. The clamp keeps the score within 0 to 100 when
            // deductions pass 100.
            int deducted = ev.All.Sum(c => c.Deduction);
            ev.Score = Math.Max(0, Math.Min(100, 100 - deducted));

            // Any Fail blocks the top verdict even at a high score: a lone activation failure
            // leaves 90 points but gives "Good so far" or "Good".
            bool anyFail = ev.All.Any(c => c.Status == CheckStatus.Fail);
            ev.TestsTotal = ev.Tests.Count;
            ev.TestsDone = ev.Tests.Count(t => t.Status != CheckStatus.NotRun);
            // A test counts as done once it has any status other than NotRun, including Skip.
            bool pending = ev.TestsDone < ev.TestsTotal;

            // The candid verdict. Hands-on tests still pending make it provisional.
            if (ev.Score >= 85 && !anyFail) { ev.Verdict = pending ? "Great so far" : "Great condition"; ev.Tone = Tone.Good; }
            else if (ev.Score >= 70)        { ev.Verdict = pending ? "Good so far" : "Good"; ev.Tone = Tone.Good; }
            else if (ev.Score >= 50)        { ev.Verdict = "Fair — check the issues"; ev.Tone = Tone.Warn; }
            else                            { ev.Verdict = "Problems found"; ev.Tone = Tone.Bad; }

            // Where the score went.
            var deductions = ev.All.Where(c => c.Deduction > 0).OrderByDescending(c => c.Deduction)
                .Select(c => "−" + c.Deduction + " " + (c.DeductionName ?? c.Title.ToLowerInvariant())).ToList();
            // Only the three largest deductions are named. Example: 35, 24, 10 and 5 give "−35
            // storage · −24 battery · −10 activation · …".
            string why = deductions.Count == 0 ? "Nothing deducted" : string.Join(" · ", deductions.Take(3)) + (deductions.Count > 3 ? " · …" : "");
            ev.Caption = pending
                ? why + "\n" + ev.TestsDone + " of " + ev.TestsTotal + " hands-on tests done"
                : why + "\nAll " + ev.TestsTotal + " hands-on tests done";

            // Tip checks such as the hard drive upgrade enter the list without deducting anything.
            // OrderBy and ThenBy are stable, so equal entries keep the order the checks were added
            // in.
            ev.Attention.AddRange(ev.All.Where(c => c.Deduction > 0 || c.Status == CheckStatus.Fail || c.Status == CheckStatus.Warn || c.Tip)
                .OrderByDescending(c => c.Deduction).ThenBy(c => c.Status == CheckStatus.Fail ? 0 : c.Status == CheckStatus.Warn ? 1 : 2));

            return ev;
        }

        // ----- automatic checks --------------------------------------------------------------

        static Check Activation(Inspection x)
        {
            var c = new Check("activation", "Windows activation");
            c.Glyph = "\uEA18"; // shield
            // Only 1 passes and null is unknown; every other value, including 0, fails with 10
            // points. 2 to 6 only pick the detail wording.
            switch (x.LicenseStatus)
            {
                case 1: c.Status = CheckStatus.Pass; c.Value = "Activated"; c.Detail = "Windows is activated with a valid license."; break;
                case null: c.Status = CheckStatus.Skip; c.Value = "Unknown"; c.Detail = "Windows did not report its activation state."; break;
                default:
                    c.Status = CheckStatus.Fail;
                    c.Value = "Not activated";
                    c.Detail =
                        x.LicenseStatus == 2 || x.LicenseStatus == 3 || x.LicenseStatus == 6 ? "Windows runs in a grace period and is not activated yet. Ask the seller for a valid license."
                        : x.LicenseStatus == 4 ? "Windows reports a non-genuine grace period. Ask the seller for a valid license."
                        : x.LicenseStatus == 5 ? "Windows is in notification mode: it is not activated. Ask the seller for a valid license."
                        : "Windows is not activated. Ask the seller for a valid license or a digital license linked to the device.";
                    c.Deduction = 10; c.DeductionName = "activation"; c.Headline = "Windows is not activated";
                    break;
            }
            return c;
        }

        static Check WindowsVersion(Inspection x)
        {
            var c = new Check("windows", "Windows version");
            // With no Machine the build is 0, which falls through to Info with "Unknown".
            int build = x.Machine?.OsBuild ?? 0;
            string os = x.OsText ?? "Windows";
            string detail = os + (x.BuildText != null ? " (build " + x.BuildText + ")" : "") + ".";
            // Example: build 22631 passes as Windows 11, 19045 warns as Windows 10 without a
            // deduction, and 9600 shows "Build 9600" as Info.
            if (build >= 22000)      { c.Status = CheckStatus.Pass; c.Value = "Windows 11"; c.Detail = detail; }
            else if (build >= 10240) { c.Status = CheckStatus.Warn; c.Value = "Windows 10"; c.Detail = detail + " Windows 10 no longer gets free security updates: check whether this " + (x.IsLaptop ? "laptop" : "PC") + " can run Windows 11."; c.Headline = "Windows 10 is out of support"; }
            else                     { c.Status = CheckStatus.Info; c.Value = build > 0 ? "Build " + build : "Unknown"; c.Detail = detail; }
            return c;
        }

        static Check Memory(Inspection x, Dictionary<string, string> machine)
        {
            var c = new Check("memory", "Memory");
            long bytes = x.Machine?.TotalRamBytes ?? 0;
            // An unknown size is skipped rather than judged, so it neither passes nor warns.
            if (bytes <= 0) { c.Status = CheckStatus.Skip; c.Value = "Unknown"; c.Detail = "Windows did not report the installed memory."; return c; }
            // Binary gibibytes: 17179869184 bytes is 16.0 and passes as plenty. 8 GiB passes as
            // enough, and 4 GiB warns and suggests RAM. Memory never deducts points.
            double gib = bytes / (1024.0 * 1024.0 * 1024.0);
            c.Value = Fmt.Memory(bytes);
            if (gib >= 15)      { c.Status = CheckStatus.Pass; c.Detail = "Plenty for everyday work and many apps at once."; }
            else if (gib >= 7.5){ c.Status = CheckStatus.Pass; c.Detail = "Enough for everyday work."; }
            else
            {
                c.Status = CheckStatus.Warn;
                c.Detail = c.Value + " is tight for Windows 10 and 11. Check whether the memory can be upgraded.";
                c.Headline = "Only " + c.Value + " of memory";
                c.PartKind = "ram"; c.PartParams = Copy(machine); c.PartLabel = "Find compatible RAM";
            }
            return c;
        }

        static Check Battery(Inspection x, Dictionary<string, string> machine)
        {
            var c = new Check("battery", "Battery");
            var b = x.Battery;
            // The battery link gets its own copy of the machine keys plus the part number and the
            // design capacity in Wh, when the battery reports them.
            var part = Copy(machine);
            if (b != null && !string.IsNullOrEmpty(b.PartNumber)) part["pn"] = b.PartNumber;
            if (b?.DesignWh != null) part["wh"] = SiteLinks.Num(Math.Round(b.DesignWh.Value));

            // A null Battery and one reported as not present are treated alike.
            if (b == null || !b.Present)
            {
                // A laptop with no battery runs only while plugged in, and stops when unplugged:
                // that is a real defect, not an "information".
                if (x.IsLaptop)
                {
                    c.Status = CheckStatus.Fail; c.Value = "Not found";
                    c.Detail = "No battery detected. This laptop only runs while plugged in: the battery may be dead or disconnected.";
                    c.Headline = "No battery detected"; c.Deduction = 25; c.DeductionName = "battery";
                    c.PartKind = "battery"; c.PartParams = part; c.PartLabel = "Find a replacement battery";
                }
                else { c.Status = CheckStatus.Skip; c.Value = "None"; c.Detail = b != null && b.IsUps ? "No laptop battery. Windows reports a UPS (backup power unit)." : "No battery. That is normal for a desktop PC."; }
                return c;
            }

            string charge = ChargeText(b);
            // Without a health figure the check stays Info and deducts nothing, though the charge
            // state is still shown.
            if (b.HealthPct == null)
            {
                c.Status = CheckStatus.Info;
                c.Value = "Unknown";
                c.Detail = "The battery does not report its capacity, so its health can't be measured." + (charge != null ? " " + charge + "." : "");
                return c;
            }

            double health = b.HealthPct.Value;
            c.Value = health.ToString("0", C) + "%";
            var parts = new List<string>();
            if (b.FullWh != null && b.DesignWh != null) parts.Add("Holds " + b.FullWh.Value.ToString("0.#", C) + " of " + b.DesignWh.Value.ToString("0.#", C) + " Wh it had when new");
            if (b.Cycles != null) parts.Add(Fmt.Plural(b.Cycles.Value, "charge cycle", "charge cycles"));
            if (charge != null) parts.Add(charge);

            // Deduction: lenient. Below 65% would mean a short runtime and a bad resale talking
            // point; worn-out batteries also get recommended for replacement so the buyer is told.
            if (health >= 90)      { c.Status = CheckStatus.Pass; c.Detail = "Like new."; }
            else if (health >= 80) { c.Status = CheckStatus.Pass; c.Detail = "Normal wear for a used laptop."; }
            else if (health >= 65) { c.Status = CheckStatus.Warn; c.Detail = "Worn: a full charge lasts about " + (100 - health).ToString("0", C) + "% less than when new."; }
            else                   { c.Status = CheckStatus.Fail; c.Detail = "Heavily worn: plan a replacement battery."; }
            c.Detail += " " + string.Join(" · ", parts) + ".";

            // Nothing below 90% health is free: 85% costs round(5×1.2) = 6, 70% costs 24, and
            // anything under about 60.8% hits the 35 cap. At exactly 90 the deduction is 0.
            int deduction = health >= 90 ? 0 : (int)Math.Round(Math.Min(35, (90 - health) * 1.2));
            // Old cells are bad cells: a modest extra deduction for heavy charge-cycle counts.
            if (b.Cycles != null && b.Cycles.Value > 800) { deduction += 3; c.Detail += " The cycle count is high: most laptop batteries are rated for 300–1000 cycles."; }
            c.Deduction = deduction;
            c.DeductionName = "battery";
            c.Headline = "Battery health " + c.Value;
            // The replacement link appears below 90% even when the status is still Pass (80–89%).
            if (health < 90) { c.PartKind = "battery"; c.PartParams = part; c.PartLabel = "Find a replacement battery"; }
            return c;
        }

        /// <summary>"Charging", "Charged to 62%", "On charger, not charging" … null when nothing known.</summary>
        public static string ChargeText(BatteryInfo b)
        {
            // No battery, or none present, yields null, so callers can skip the charge phrase
            // entirely.
            if (b == null || !b.Present) return null;
            string pct = b.ChargePct != null ? b.ChargePct.Value + "%" : null;
            // Charging wins over OnAc; an unknown OnAc with no charging leaves only the
            // percentage.
            string state = b.Charging ? "charging"
                : b.OnAc == true ? "on charger, not charging"
                : b.OnAc == false ? "on battery" : null;
            if (state == null) return pct != null ? "Charged to " + pct : null;
            // Capitalises the first letter. Example: on charger, not charging, at 80% gives "On
            // charger, not charging (80%)"; an unknown state at 62% gives "Charged to 62%".
            return char.ToUpperInvariant(state[0]) + state.Substring(1) + (pct != null ? " (" + pct + ")" : "");
        }

        static IEnumerable<Check> Disks(Inspection x, Dictionary<string, string> machine)
        {
            var list = new List<Check>();
            // With no drives listed, one Skip check is returned under the first internal id, so
            // Run still gets a storage entry.
            if (x.Disks.Count == 0)
            {
                var c = new Check("disk-1", "Storage"); c.Status = CheckStatus.Skip; c.Value = "Unknown";
                c.Detail = "Windows did not list any drives.";
                list.Add(c);
                return list;
            }
            int internalN = 0, externalN = 0;
            bool adminHintShown = false;
            foreach (var d in x.Disks)
            {
                // Internal and external drives are counted separately. Example: internal,
                // external, internal give disk-1 "Storage", disk-ext-1 "External drive" and disk-2
                // "Storage 2".
                var c = new Check(d.External ? "disk-ext-" + (++externalN) : "disk-" + (++internalN),
                    d.External ? "External drive" : internalN == 1 ? "Storage" : "Storage " + internalN);
                c.Value = d.SizeBytes > 0 ? Fmt.Bytes(d.SizeBytes) : "—";
                string kind = DiskKindText(d);
                var words = new List<string>();
                if (!string.IsNullOrEmpty(d.Model)) words.Add(d.Model);
                if (kind != null) words.Add(kind);
                if (d.Health != null) words.Add(d.Health == "Healthy" ? "healthy" : d.Health.ToLowerInvariant());
                string head = string.Join(" · ", words);
                var extra = new List<string>();
                // The headline facts a seller must know: how old the drive is and how worn.
                if (d.PowerOnHours != null) extra.Add("Powered on for " + d.PowerOnHours.Value.ToString("N0", C) + " hours (" + Fmt.Age(d.PowerOnHours.Value) + " in total)");
                if (d.WearPct != null) extra.Add("wear " + d.WearPct.Value + "%");
                if (d.TemperatureC != null && d.TemperatureC.Value > 0) extra.Add(Fmt.Celsius(d.TemperatureC.Value));
                c.Detail = head + (extra.Count > 0 ? ". " + string.Join(" · ", extra) : "") + ".";
                // The share text leaves out the model name and keeps the kind, health and age
                // facts.
                c.ShareDetail = (kind ?? "Drive") + (d.Health != null ? " · " + d.Health.ToLowerInvariant() : "") + (extra.Count > 0 ? " · " + string.Join(" · ", extra) : "");

                var part = Copy(machine);
                // Any bus other than NVMe is sent as "sata". "current" is the size in decimal
                // gigabytes, so 512110190592 bytes becomes 512.
                part["interface"] = d.Bus == "NVMe" ? "nvme" : "sata";
                if (d.Bus != "NVMe" && d.Kind == "HDD") part["form"] = "2.5in";
                if (d.SizeBytes > 0) part["current"] = ((long)Math.Round(d.SizeBytes / 1e9)).ToString(C);

                // The first matching branch wins. External drives are never judged; after them
                // come Unhealthy (35), Warning (15), wear of at least 90% (10) and then the hard
                // drive tip. A null WearPct compares false.
                if (d.External) { c.Status = CheckStatus.Info; c.Detail = head + ". External drive, not part of the laptop."; c.ShareDetail = "External drive"; }
                else if (d.Health == "Unhealthy") { c.Status = CheckStatus.Fail; c.Detail = "Windows reports this drive as failing: back up the data and plan a replacement. " + c.Detail; c.Headline = "Drive failing: " + (d.Model ?? c.Value); c.Deduction = 35; c.DeductionName = "storage"; }
                else if (d.Health == "Warning") { c.Status = CheckStatus.Warn; c.Detail = "Windows reports a warning for this drive. " + c.Detail; c.Headline = "Drive warning: " + (d.Model ?? c.Value); c.Deduction = 15; c.DeductionName = "storage"; }
                else if (d.WearPct >= 90) { c.Status = CheckStatus.Warn; c.Detail = "The SSD has used most of its rated write endurance. " + c.Detail; c.Headline = "SSD worn out (" + d.WearPct.Value + "%)"; c.Deduction = 10; c.DeductionName = "storage"; }
                else if (d.Kind == "HDD") { c.Status = CheckStatus.Info; c.Tip = true; c.Detail += " A hard drive is much slower than an SSD: an SSD upgrade makes the laptop feel new."; c.Headline = "Upgrade tip: replace the hard drive with an SSD"; c.PartKind = "ssd"; c.PartParams = part; c.PartLabel = "See SSDs that fit"; }
                else c.Status = d.Health == "Healthy" ? CheckStatus.Pass : CheckStatus.Info;

                // Any deduction turns the link into a replacement SSD search; this also replaces
                // the upgrade label when a failing drive is an HDD.
                if (c.Deduction > 0) { c.PartKind = "ssd"; c.PartParams = part; c.PartLabel = "Find a replacement SSD"; }
                // At most one drive shows the administrator hint: the first internal drive with no
                // power-on hours, and only outside admin and demo mode.
                if (!d.External && !x.IsAdmin && !x.Demo && !adminHintShown && d.PowerOnHours == null) { c.AdminHint = true; adminHintShown = true; }
                list.Add(c);
            }
            return list;
        }

        /// <summary>"NVMe SSD", "SATA hard drive (HDD)", "USB drive" … null when nothing known.</summary>
        public static string DiskKindText(DiskInfo d)
        {
            // Only "HDD" is reworded; any other Kind, or null, passes through as given.
            string kind = d.Kind == "HDD" ? "hard drive (HDD)" : d.Kind;
            if (d.Bus == "NVMe") return "NVMe " + (kind ?? "SSD");
            if (d.Bus == "SATA" || d.Bus == "ATA") return "SATA " + (kind ?? "drive");
            if (d.Bus == "USB") return "USB " + (kind ?? "drive");
            // Other buses wrap the bus in brackets, so Kind "SSD" on "SAS" gives "SSD (SAS)". When
            // only one is known it is used alone; when neither is, the result is null.
            return kind != null && d.Bus != null ? kind + " (" + d.Bus + ")" : (kind ?? d.Bus);
        }

        static Check Display(Inspection x)
        {
            var c = new Check("display", "Screen");
            var d = x.MainDisplay;
            // The main display is never graded: it is Info when known, Skip when not, and deducts
            // nothing either way.
            if (d == null) { c.Status = CheckStatus.Skip; c.Value = "Unknown"; c.Detail = "Windows did not report the display."; return c; }
            c.Status = CheckStatus.Info; // size and resolution are information, not judgement
            c.Value = d.Inches != null ? InchText(d.Inches.Value) : d.Width + " × " + d.Height;
            // A refresh rate of 0 or 1 is left out of the text.
            string res = d.Width + " × " + d.Height + (d.RefreshHz > 1 ? " at " + d.RefreshHz + " Hz" : "");
            // Uses the same rounding rule as InchText but adds "-inch" instead of the ″ mark: 15.6
            // gives "15.6-inch" and 13.97 gives "14-inch".
            string size = d.Inches != null ? d.Inches.Value.ToString(Math.Abs(d.Inches.Value - Math.Round(d.Inches.Value)) < 0.05 ? "0" : "0.0", C) + "-inch " : "";
            c.Detail = (d.Internal ? "Built-in " + size + "screen" : "External " + size + "monitor") + ", " + res + "."
                + (x.Displays.Count > 1 ? " " + x.Displays.Count + " displays are connected." : "")
                + " The screen test looks for dead pixels.";
            return c;
        }

        /// <summary>Inches for display: whole when close to a whole number, otherwise one decimal.</summary>
        public static string InchText(double inches) => inches.ToString(Math.Abs(inches - Math.Round(inches)) < 0.05 ? "0" : "0.0", C) + "″";

        static Check Device(string id, string title, List<string> names, Inspection x, string missingLaptop, string missingDesktop, bool shareNames)
        {
            var c = new Check(id, title);
            // If the device query did not run, every device check becomes Skip, whether or not the
            // lists happen to be empty.
            if (!x.Devices.Queried) { c.Status = CheckStatus.Skip; c.Value = "Unknown"; c.Detail = "Windows did not list the devices."; return c; }
            if (names.Count > 0)
            {
                c.Status = CheckStatus.Pass;
                c.Value = names.Count > 1 ? names.Count + " found" : "Found";
                // Names after the third are only counted. Example: five names give "A, B, C and 2
                // more."
                c.Detail = string.Join(", ", names.Take(3)) + (names.Count > 3 ? " and " + (names.Count - 3) + " more" : "") + ".";
                // When names are not to be shared, the share text keeps only the count, such as "2
                // devices found".
                if (!shareNames) c.ShareDetail = Fmt.Plural(names.Count, "device", "devices") + " found";
                return c;
            }
            // A laptop should have built-in audio and Wi-Fi: their absence usually means a missing
            // driver, worth saying so. On a desktop their absence is normal and it says just that.
            if (x.IsLaptop)
            { c.Status = CheckStatus.Warn; c.Value = "Not found"; c.Detail = missingLaptop; c.Headline = "No " + (id == "wifi" ? "Wi-Fi" : id == "speakers" ? "audio output" : title.ToLowerInvariant()) + " found"; }
            else { c.Status = CheckStatus.Info; c.Value = "None"; c.Detail = missingDesktop; }
            return c;
        }

        static Check Power(Inspection x, Dictionary<string, string> machine)
        {
            var c = new Check("power", "Charger");
            // Without a battery the charger cannot be judged. A laptop reads "Unknown" and a
            // desktop reads "Mains power".
            if (!x.HasBattery) { c.Status = CheckStatus.Skip; c.Value = x.IsLaptop ? "Unknown" : "Mains power"; c.Detail = x.IsLaptop ? "Without a battery Windows can't tell whether the charger works properly." : "Desktop power supply: nothing to check."; return c; }
            var b = x.Battery;
            // Windows' power supply status (authoritative) wins over the battery's own hint.
            bool? ac = x.AcOnline ?? b.OnAc;
            // A connected charger passes whether or not it is charging; running on battery is only
            // Info, and the hands-on charger test decides the rest.
            if (ac == true)
            {
                c.Status = CheckStatus.Pass; c.Value = "Connected";
                c.Detail = (b.Charging ? "The charger is connected and the battery is charging" : "The charger is connected; the battery is not charging right now") + (b.ChargePct != null ? " (" + b.ChargePct.Value + "%)." : ".");
            }
            else if (ac == false)
            {
                c.Status = CheckStatus.Info; c.Value = "Not connected";
                c.Detail = "Running on battery" + (b.ChargePct != null ? " (" + b.ChargePct.Value + "%)" : "") + ". Run the charger test below to check it.";
            }
            else { c.Status = CheckStatus.Skip; c.Value = "Unknown"; c.Detail = "Windows did not report the power source."; }
            return c;
        }

        // ----- hands-on tests ----------------------------------------------------------------

        static Check TestCheck(TestDef d, Inspection x)
        {
            var c = new Check("test-" + d.Id, d.Title);
            c.Glyph = d.Glyph;
            var r = x.Test(d.Id);
            // A test with no result stays NotRun with an empty value and shows its how-to text.
            // Run counts it as pending, and it deducts nothing.
            if (r == null) { c.Status = CheckStatus.NotRun; c.Value = ""; c.Detail = d.HowTo; return c; }
            c.Status = r.Status;
            // With no value of its own, the result shows the status label, such as "Problem" for
            // Fail.
            c.Value = r.Value ?? StatusLabel(r.Status);
            c.Detail = r.Detail;
            // Only a failed test costs its defined deduction; a Warn result shows but leaves the
            // score alone.
            if (r.Status == CheckStatus.Fail)
            {
                c.Deduction = d.Deduction;
                c.DeductionName = d.Title.ToLowerInvariant();
                c.Headline = d.Title + ": " + (r.Value ?? "problem");
                c.PartKind = d.PartKind;
                c.PartLabel = d.PartLabel;
                // USB hub links carry no machine keys. The screen test adds the size only when the
                // main display is built in and reports inches.
                c.PartParams = d.PartKind == "usb-hub" ? new Dictionary<string, string>() : SiteLinks.Machine(x.Machine);
                if (d.Id == "screen")
                {
                    var disp = x.MainDisplay;
                    if (disp != null && disp.Internal && disp.Inches != null) c.PartParams["inches"] = SiteLinks.Num(disp.Inches.Value);
                }
            }
            return c;
        }

        /// <summary>
        /// NotRun, and any status not listed here, reads "Not tested".
        /// </summary>
        public static string StatusLabel(CheckStatus s) => s switch
        {
            CheckStatus.Pass => "Pass",
            CheckStatus.Fail => "Problem",
            CheckStatus.Warn => "Check",
            CheckStatus.Skip => "Skipped",
            CheckStatus.Info => "Info",
            _ => "Not tested",
        };

        /// <summary>
        /// A shallow copy: keys added to the result do not change the caller's dictionary.
        /// </summary>
        static Dictionary<string, string> Copy(Dictionary<string, string> d) => new Dictionary<string, string>(d);
    }

    /// <summary>Where a key sits on the keyboard layout, in unit-key columns and rows. Pure data.</summary>
    internal sealed class KeyDef
    {
        /// <summary>
        /// Every value except Undetectable is fixed at construction, because the private setters
        /// keep the rest of the layout from changing later.
        /// </summary>
        public KeyDef(string label, string name, int scan, bool ext, double x, double y, double w, double h, bool required)
        { Label = label; Name = name; Scan = scan; Ext = ext; X = x; Y = y; W = w; H = h; Required = required; }
        public string Label { get; private set; }
        public string Name { get; private set; }
        public int Scan { get; private set; }
        public bool Ext { get; private set; }
        public double X { get; private set; }
        public double Y { get; private set; }
        public double W { get; private set; }
        public double H { get; private set; }
        public bool Required { get; private set; }
        /// <summary>Some keys never report to Windows (Fn and most brightness/volume keys): shown
        /// as "can't be detected", never counted as working or as broken.</summary>
        public bool Undetectable { get; set; }
    }
}
