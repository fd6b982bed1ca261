using LanmeLio.Kit;
using System;
using System.Collections.Generic;

namespace LanmeLio.Inspector
{
    /// <summary>
    /// The demo the notice promises: a used Lenovo ThinkPad T480s with a worn battery and one dead
    /// key. Some hands-on tests are done and the rest wait, so every state of the report shows.
    /// </summary>
    internal static class DemoData
    {
        public static Inspection Create()
        {
            var x = new Inspection
            {
                When = DateTime.Now,
                Demo = true,
                // As if run elevated, so the drive shows power-on hours and wear without the admin hint.
                IsAdmin = true,
                ReliabilityRead = true,
                LicenseStatus = 1,
                AcOnline = true,
                OsRevision = 4460,
                Motherboard = "Lenovo 20L7001UUS",
                Machine = new MachineInfo
                {
                    Maker = "Lenovo", Model = "20L7001UUS", FriendlyModel = "ThinkPad T480s",
                    Processor = "Intel Core i5-8350U CPU @ 1.70GHz", TotalRamBytes = 16L << 30,
                    OsCaption = "Microsoft Windows 11 Pro", OsBuild = 22631, IsLaptop = true, HasBattery = true,
                },
                // 41.3 of 57 Wh is 72.4%: in the Warn band, so the battery costs points and suggests a part.
                Battery = new BatteryInfo
                {
                    Present = true, HealthPct = 72.4, DesignWh = 57, FullWh = 41.3, Cycles = 412,
                    PartNumber = "01AV478", Maker = "SMP", Chemistry = "LiP",
                    State = "Charging", ChargePct = 86, Charging = true, OnAc = true,
                },
            };
            x.Disks.Add(new DiskInfo
            {
                Model = "SAMSUNG MZVLB512HAJQ-000L7", SizeBytes = 512110190592, Bus = "NVMe", Kind = "SSD",
                Health = "Healthy", IsBoot = true, PowerOnHours = 6843, WearPct = 7, TemperatureC = 38,
            });
            x.Displays.Add(new DisplayInfo { Width = 1920, Height = 1080, RefreshHz = 60, Primary = true, Internal = true, Inches = 14 });

            var dev = x.Devices;
            dev.Queried = true;
            dev.Wifi.Add("Intel Dual Band Wireless-AC 8265");
            dev.Bluetooth.Add("Intel Wireless Bluetooth");
            dev.Cameras.Add("Integrated Camera");
            dev.Microphones.Add("Microphone Array (Realtek High Definition Audio)");
            dev.Speakers.Add("Speakers (Realtek High Definition Audio)");

            x.Tests["keyboard"] = DeadKeyResult("S");
            x.Tests["screen"] = new TestResult(CheckStatus.Pass, "Looks fine", "No dead pixels, bright spots or light bleed seen.");
            x.Tests["speakers"] = new TestResult(CheckStatus.Pass, "Both sides", "The tone was heard clearly on the left and on the right.");
            x.Tests["touchpad"] = new TestResult(CheckStatus.Pass, "All checks passed", "Clicks, scrolling and all four corners worked.");
            return x;
        }

        /// <summary>
        /// A keyboard Fail shaped like KeyboardCard's: every detectable key pressed except one,
        /// which is marked dead, so the keyboard map shows.
        /// </summary>
        static TestResult DeadKeyResult(string name)
        {
            int dead = KeyboardLayout.IndexOf(name);
            var pressed = new HashSet<int>();
            for (int i = 0; i < KeyboardLayout.Keys.Count; i++)
            {
                if (i != dead && !KeyboardLayout.Keys[i].Undetectable) pressed.Add(i);
            }
            var r = new TestResult(CheckStatus.Fail, "1 key not working",
                "The " + name + " key did not respond. All other " + (KeyboardLayout.RequiredCount - 1) + " main keys work.");
            r.PressedKeys = pressed;
            r.DeadKeys = new List<int> { dead };
            return r;
        }
    }
}
