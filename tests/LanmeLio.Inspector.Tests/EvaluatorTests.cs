/*
 * Runs Evaluator.Run over Inspections built in memory and checks the score, the verdict and each
 * Check it derives. Laptop builds a machine that loses no points. Each test changes a few fields,
 * reruns the evaluator and compares deductions, statuses, part suggestions and the order of the
 * attention list. FailTests and PassAllTests fill x.Tests by id, so any test left absent counts as
 * not run.
 */
using System.Collections.Generic;
using System.Linq;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.Inspector.Tests
{
    public class EvaluatorTests
    {
        // A healthy Windows 11 laptop with every device and nothing deducted.
        static Inspection Laptop()
        {
            var x = new Inspection();
            // 16L << 30 is 16 GiB, or 17,179,869,184 bytes. IsLaptop and HasBattery together
            // select the laptop form of the battery and device rules.
            x.Machine = new MachineInfo { Maker = "Lenovo", Model = "20L7001UUS", OsBuild = 22631, TotalRamBytes = 16L << 30, IsLaptop = true, HasBattery = true };
            x.LicenseStatus = 1;
            x.IsAdmin = true;
            x.AcOnline = true;
            x.Battery = new BatteryInfo { Present = true, HealthPct = 95, DesignWh = 57, FullWh = 54, Cycles = 100 };
            x.Disks.Add(new DiskInfo { Model = "SSD", SizeBytes = 512000000000, Bus = "NVMe", Kind = "SSD", Health = "Healthy", PowerOnHours = 100 });
            x.Displays.Add(new DisplayInfo { Width = 1920, Height = 1080, Primary = true, Internal = true, Inches = 14 });
            x.Devices.Queried = true;
            x.Devices.Wifi.Add("Wi-Fi");
            x.Devices.Bluetooth.Add("BT");
            x.Devices.Cameras.Add("Camera");
            x.Devices.Microphones.Add("Mic");
            x.Devices.Speakers.Add("Speakers");
            return x;
        }

        /// <summary>
        /// Single fails the test if the id is missing from ev.All or appears twice.
        /// </summary>
        static Check Find(Evaluation ev, string id) => ev.All.Single(c => c.Id == id);

        static void FailTests(Inspection x, params string[] ids)
        {
            // Assigning by key replaces any earlier result for the same id.
            foreach (var id in ids) x.Tests[id] = new TestResult(CheckStatus.Fail, "Broken", "It failed.");
        }

        static void PassAllTests(Inspection x)
        {
            // Every defined test passes, so nothing is pending and NextTest is null.
            foreach (var d in TestDef.All) x.Tests[d.Id] = new TestResult(CheckStatus.Pass, null, "Fine.");
        }

        [Fact]
        public void ScoreIsClampedAndVerdictFollowsTheTiers()
        {
            var x = Laptop();
            PassAllTests(x);
            var ev = Evaluator.Run(x);
            Assert.Equal(100, ev.Score);
            Assert.Equal("Great condition", ev.Verdict);
            // The caption's second line counts finished tests; here all nine defined ones are
            // done.
            Assert.Equal("Nothing deducted\nAll 9 hands-on tests done", ev.Caption);
            Assert.Null(ev.NextTest);

            // Pending tests make the verdict provisional.
            x.Tests.Remove("fan");
            ev = Evaluator.Run(x);
            Assert.Equal("Great so far", ev.Verdict);
            Assert.Equal("fan", ev.NextTest);

            // A Fail keeps a high score out of the top tier.
            x.Tests["fan"] = new TestResult(CheckStatus.Fail, "Noisy fan", "Rattles.");
            ev = Evaluator.Run(x);
            // The fan's deduction still leaves the score at 85 or more, yet the Fail caps the
            // verdict at Good.
            Assert.True(ev.Score >= 85);
            Assert.Equal("Good", ev.Verdict);
            Assert.Equal(Tone.Good, ev.Tone);

            // Failing drive 35 + activation 10 = 45 off: Fair.
            x.Tests.Remove("fan");
            x.Disks[0].Health = "Unhealthy";
            x.LicenseStatus = 0;
            ev = Evaluator.Run(x);
            Assert.Equal(55, ev.Score);
            Assert.Equal(Tone.Warn, ev.Tone);

            // Far more than 100 points off still gives 0, not a negative score.
            x.Battery = null;
            // With the battery gone on a laptop and nine tests failed, the deductions add up to
            // far more than 100.
            FailTests(x, "keyboard", "screen", "speakers", "touchpad", "microphone", "webcam", "usb", "charger", "fan");
            ev = Evaluator.Run(x);
            Assert.Equal(0, ev.Score);
            Assert.Equal("Problems found", ev.Verdict);
            Assert.Equal(Tone.Bad, ev.Tone);
            // Only the three largest deductions are named.
            var why = ev.Caption.Split('\n')[0];
            // Splitting on '·' must give four parts, meaning three separators: three named
            // deductions, largest first, then the ellipsis.
            Assert.StartsWith("−35 storage · −25 battery · ", why);
            Assert.EndsWith(" · …", why);
            Assert.Equal(4, why.Split('·').Length);
        }

        /// <summary>
        /// Each row gives battery health %, cycle count, expected deduction and status. The rows
        /// follow round((90 − health) × 1.2): 80 gives 12 and 75 gives 18. At 60 the formula gives
        /// 36, but the row expects 35. 900 cycles raise the 18 at 75% to 21. The status stays Pass
        /// through 12, turns Warn at 18 and 21, and Fail at 35.
        /// </summary>
        [Theory]
        [InlineData(92, 100, 0, "Pass")]
        [InlineData(80, 100, 12, "Pass")]
        [InlineData(75, 100, 18, "Warn")]
        [InlineData(60, 100, 35, "Fail")]
        [InlineData(75, 900, 21, "Warn")]
        public void BatteryDeductionSteps(double health, int cycles, int deduction, string status)
        {
            var x = Laptop();
            x.Battery.HealthPct = health;
            x.Battery.Cycles = cycles;
            var c = Find(Evaluator.Run(x), "battery");
            Assert.Equal(deduction, c.Deduction);
            Assert.Equal(status, c.Status.ToString());
            // Below 90% the battery gets a part suggestion with its design capacity.
            Assert.Equal(health < 90 ? "battery" : null, c.PartKind);
            // 57 is the design capacity set in Laptop, passed as text.
            if (health < 90) Assert.Equal("57", c.PartParams["wh"]);
        }

        [Fact]
        public void MissingBatteryCostsOnlyOnALaptop()
        {
            var x = Laptop();
            // An empty BatteryInfo with HasBattery false is a laptop with no battery, which is a
            // 25-point Fail.
            x.Battery = new BatteryInfo();
            x.Machine.HasBattery = false;
            var c = Find(Evaluator.Run(x), "battery");
            Assert.Equal(CheckStatus.Fail, c.Status);
            Assert.Equal(25, c.Deduction);

            // Made a desktop with a UPS, the same battery check becomes a Skip costing nothing,
            // and its detail names the UPS.
            x.Machine.IsLaptop = false;
            x.Battery.IsUps = true;
            c = Find(Evaluator.Run(x), "battery");
            Assert.Equal(CheckStatus.Skip, c.Status);
            Assert.Equal(0, c.Deduction);
            Assert.Contains("UPS", c.Detail);
        }

        [Fact]
        public void DiskBranchesKeepTheirOrder()
        {
            var x = Laptop();
            // Without admin rights, the admin hint can appear.
            x.IsAdmin = false;
            x.Disks.Clear();
            // External: never deducts, whatever its health.
            x.Disks.Add(new DiskInfo { Model = "Stick", SizeBytes = 32000000000, Bus = "USB", External = true, Health = "Unhealthy" });
            // Unhealthy outranks worn.
            x.Disks.Add(new DiskInfo { Model = "A", SizeBytes = 256000000000, Bus = "NVMe", Kind = "SSD", Health = "Unhealthy", WearPct = 95 });
            // Warning outranks worn.
            x.Disks.Add(new DiskInfo { Model = "B", SizeBytes = 256000000000, Bus = "SATA", Kind = "SSD", Health = "Warning", WearPct = 95 });
            // Worn SSD.
            x.Disks.Add(new DiskInfo { Model = "C", SizeBytes = 256000000000, Bus = "SATA", Kind = "SSD", Health = "Healthy", WearPct = 90 });
            // Hard drive: an upgrade tip, no deduction.
            x.Disks.Add(new DiskInfo { Model = "D", SizeBytes = 1000000000000, Bus = "SATA", Kind = "HDD", Health = "Healthy" });
            var ev = Evaluator.Run(x);

            // External drives are numbered apart from internal ones, so the first internal drive
            // is still disk-1.
            var ext = Find(ev, "disk-ext-1");
            Assert.Equal(CheckStatus.Info, ext.Status);
            Assert.Equal(0, ext.Deduction);
            Assert.Equal("External drive", ext.Title);

            var a = Find(ev, "disk-1");
            // The interface param is the bus in lower case.
            Assert.Equal((CheckStatus.Fail, 35, "nvme"), (a.Status, a.Deduction, a.PartParams["interface"]));
            // The admin hint goes to the first internal drive without power-on hours only.
            Assert.True(a.AdminHint);
            var b = Find(ev, "disk-2");
            // Each drive is costed by its first matching branch: Unhealthy 35, Warning 15, worn
            // 10. The 95% wear on A and B adds nothing on top.
            Assert.Equal((CheckStatus.Warn, 15, "Storage 2"), (b.Status, b.Deduction, b.Title));
            Assert.False(b.AdminHint);
            var c = Find(ev, "disk-3");
            Assert.Equal((CheckStatus.Warn, 10), (c.Status, c.Deduction));
            Assert.Equal("SSD worn out (90%)", c.Headline);
            var d = Find(ev, "disk-4");
            Assert.Equal((CheckStatus.Info, 0, true), (d.Status, d.Deduction, d.Tip));
            Assert.Equal("See SSDs that fit", d.PartLabel);
            Assert.Equal("2.5in", d.PartParams["form"]);
            // 1000000000000 bytes is passed as 1000, the size in decimal gigabytes.
            Assert.Equal("1000", d.PartParams["current"]);
        }

        [Fact]
        public void DevicesDependOnTheKindOfMachine()
        {
            var x = Laptop();
            x.Devices.Wifi.Clear();
            x.Devices.Cameras.Clear();
            var ev = Evaluator.Run(x);
            var wifi = Find(ev, "wifi");
            // A laptop without Wi-Fi is a Warn that suggests a USB adapter.
            Assert.Equal(CheckStatus.Warn, wifi.Status);
            Assert.Equal("wifi-adapter", wifi.PartKind);
            Assert.Equal("usb", wifi.PartParams["form"]);
            Assert.Equal("No camera found", Find(ev, "camera").Headline);
            Assert.Equal("webcam", Find(ev, "camera").PartKind);

            x.Machine.IsLaptop = false;
            x.Machine.HasBattery = false;
            ev = Evaluator.Run(x);
            // A desktop without Wi-Fi is only Info, with no part suggested.
            Assert.Equal(CheckStatus.Info, Find(ev, "wifi").Status);
            Assert.Null(Find(ev, "wifi").PartKind);

            x.Devices.Queried = false;
            ev = Evaluator.Run(x);
            // When devices were never queried, the device checks are skipped rather than failed.
            Assert.Equal(CheckStatus.Skip, Find(ev, "speakers").Status);

            // Names beyond three are counted; microphones share only a count.
            x = Laptop();
            x.Devices.Microphones.AddRange(new[] { "B", "C", "D", "E" });
            var mic = Find(Evaluator.Run(x), "microphone");
            Assert.Equal("5 found", mic.Value);
            // With five names, the first three are listed and the other two counted, giving "Mic,
            // B, C and 2 more."
            Assert.Equal("Mic, B, C and 2 more.", mic.Detail);
            Assert.Equal("5 devices found", mic.ShareDetail);
        }

        [Fact]
        public void FailedTestDeductsAndSuggestsAPart()
        {
            var x = Laptop();
            FailTests(x, "screen", "usb");
            var ev = Evaluator.Run(x);
            var screen = Find(ev, "test-screen");
            var def = TestDef.All.Single(d => d.Id == "screen");
            // The failed test takes the deduction and part kind from its TestDef.
            Assert.Equal(def.Deduction, screen.Deduction);
            Assert.Equal(def.PartKind, screen.PartKind);
            // Screen parts are matched by the internal display's 14 inches and by the maker.
            Assert.Equal("14", screen.PartParams["inches"]);
            Assert.Equal("Lenovo", screen.PartParams["maker"]);
            // A USB hub fits any machine.
            Assert.Empty(Find(ev, "test-usb").PartParams);
            // A test that was not run never deducts.
            Assert.Equal((CheckStatus.NotRun, 0), (Find(ev, "test-fan").Status, Find(ev, "test-fan").Deduction));
        }

        [Fact]
        public void AttentionIsOrderedByPointsThenStatus()
        {
            var x = Laptop();
            x.Battery.HealthPct = 85;            // −6, still Pass
            x.Machine.OsBuild = 19045;           // Windows 10: Warn, no deduction
            x.Disks[0].Kind = "HDD"; x.Disks[0].Bus = "SATA";   // tip
            x.LicenseStatus = 5;                 // −10 Fail
            FailTests(x, "fan");
            var fan = TestDef.All.Single(d => d.Id == "fan");
            var ev = Evaluator.Run(x);
            var ids = ev.Attention.Select(c => c.Id).ToList();
            // The three deducting checks are sorted by points, largest first; the fan's points
            // come from its TestDef. The zero-point checks follow, with the Warn ahead of the Info
            // tip.
            var expected = new List<(string, int)> { ("activation", 10), ("test-fan", fan.Deduction), ("battery", 6) }
                .OrderByDescending(p => p.Item2).Select(p => p.Item1).ToList();
            expected.Add("windows");
            expected.Add("disk-1");
            Assert.Equal(expected, ids);
            // A LicenseStatus of 5 must give a detail that mentions notification mode.
            Assert.Contains("notification mode", Find(ev, "activation").Detail);
        }
    }
}
