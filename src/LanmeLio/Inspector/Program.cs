/*
 * Gathers a hardware and OS snapshot of the local Windows machine into one Inspection, reading
 * from WMI, the registry, Win32 display APIs and WinForms, and starts a WinForms window that
 * receives the demo flag and the raw arguments. Collect launches the slow probes (machine info,
 * activation, battery, devices) as background tasks, runs the disk, display, revision and
 * motherboard reads on the calling thread meanwhile, then waits on each task with its own timeout
 * and falls back to an empty object. The helpers below turn raw WMI codes and device strings into
 * short display values.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace LanmeLio.Inspector {
    internal static class Collector {
        /// <summary>
        /// WMI namespace shared by the physical-disk, disk and reliability-counter queries in
        /// ReadDisks.
        /// </summary>
        private const string StorageNs = @"root\Microsoft\Windows\Storage";

        /// <summary>
        /// Builds the Inspection in a fixed order: tasks first, then synchronous reads, then
        /// collecting task results. ReliabilityRead depends on Disks already being filled.
        /// </summary>
        public static Inspection Collect() {
            var r = new Inspection { When = System.DateTime.Now };

            // Start everything together: the WMI sweeps take seconds, not all-of-them.
            var tMachine = System.Threading.Tasks.Task.Run(() => LanmeLio.Kit.MachineInfo.Collect());
            var tActivation = System.Threading.Tasks.Task.Run(() => ReadActivation());
            var tBattery = System.Threading.Tasks.Task.Run(() => ReadBattery());
            var tDevices = System.Threading.Tasks.Task.Run(() => ReadDevices());

            // Elevation is checked before ReadDisks because the reliability-counter query is
            // skipped without it.
            r.IsAdmin = IsAdministrator();
            r.Disks.AddRange(ReadDisks(r.IsAdmin));
            // True when at least one disk yielded power-on hours or wear. A non-elevated run or a
            // fallback disk listing gives false.
            r.ReliabilityRead = r.Disks.Any(d => d.PowerOnHours.HasValue || d.WearPct.HasValue);
            r.Displays.AddRange(ReadDisplays());
            r.OsRevision = ReadRevision();
            r.Motherboard = ReadMotherboard();

            try {
                // PowerLineStatus values other than Online or Offline (such as Unknown) leave
                // AcOnline at its default.
                var ps = System.Windows.Forms.SystemInformation.PowerStatus;
                if (ps.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online) r.AcOnline = true;
                else if (ps.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Offline) r.AcOnline = false;
            } catch (System.Exception ex) { LanmeLio.Kit.KitProgram.LogError(ex); }

            // A task that times out or faults yields its fallback. An empty object is put in its
            // place so later code can read Machine, Battery and Devices without null checks, while
            // LicenseStatus may stay null.
            r.Machine = Get(tMachine, 60000, null) ?? new LanmeLio.Kit.MachineInfo();
            r.Battery = Get(tBattery, 45000, null) ?? new BatteryInfo();
            r.Devices = Get(tDevices, 30000, null) ?? new DeviceSet();
            r.LicenseStatus = Get(tActivation, 35000, (int?)null);

            // A scan that found a battery proves there is one, whatever the chassis says.
            if (r.Battery.Present && !r.Machine.HasBattery) r.Machine.HasBattery = true;
            // Only ever upgrades the chassis flags. A machine with no battery found keeps whatever
            // MachineInfo reported.
            if (r.Battery.Present && !r.Machine.IsLaptop) r.Machine.IsLaptop = true;

            return r;
        }

        /// <summary>
        /// Returns the task's result if it finishes within timeoutMs. Otherwise it returns
        /// fallback, and the task keeps running unobserved. A faulted task surfaces as
        /// AggregateException from Wait, whose inner exception is logged.
        /// </summary>
        private static T Get<T>(System.Threading.Tasks.Task<T> task, int timeoutMs, T fallback) {
            try { if (task.Wait(timeoutMs)) return task.Result; }
            catch (System.AggregateException ae) { LanmeLio.Kit.KitProgram.LogError(ae.InnerException ?? ae); }
            return fallback;
        }

        /// <summary>
        /// Returns false when the identity cannot be queried for security reasons rather than
        /// throwing.
        /// </summary>
        public static bool IsAdministrator() {
            try {
                using (var id = System.Security.Principal.WindowsIdentity.GetCurrent())
                    return new System.Security.Principal.WindowsPrincipal(id).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            } catch (System.Security.SecurityException) { return false; }
        }

        /// <summary>
        /// Returns 1 as soon as any product row reports status 1. Otherwise it returns the first
        /// non-null status seen, or null when the query returns no rows or no row has a status.
        /// Example: rows 0, 5, 1 give 1, and rows 5, 0 give 5.
        /// </summary>
        private static int? ReadActivation() {
            var rows = LanmeLio.Kit.Wmi.Query("root\\cimv2",
                "SELECT LicenseStatus FROM SoftwareLicensingProduct "
                + "WHERE ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f' "
                + "AND PartialProductKey IS NOT NULL",
                timeoutMs: 30000);
            int? best = null;
            foreach (var row in rows) {
                var v = LanmeLio.Kit.Wmi.Long(row, "LicenseStatus");
                if (v == 1) return 1;                 // one genuine licence is all we need to say
                if (best == null && v != null) best = (int)v.Value;
            }
            return best;
        }

        /// <summary>
        /// Returns the UBR registry value, or 0 when the key is missing, the value is absent or not
        /// a DWORD, or access is refused.
        /// </summary>
        private static int ReadRevision() {
            try {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion")) {
                    var v = key == null ? null : key.GetValue("UBR");
                    if (v is int) return (int)v;
                }
            } catch (System.Security.SecurityException) { } catch (System.UnauthorizedAccessException) { }
            return 0;
        }

        /// <summary>"ASUSTeK COMPUTER INC." + "GA403UV" -> "ASUSTeK GA403UV".</summary>
        private static string ReadMotherboard() {
            // Returns null whenever the board product is not usable. When the SKU already begins
            // with the vendor, or there is no vendor, the SKU alone is returned so the maker is
            // not printed twice.
            var bb = LanmeLio.Kit.Wmi.First("SELECT Manufacturer, Product FROM Win32_BaseBoard");
            var vendor = LanmeLio.Kit.MachineInfo.CleanMaker(LanmeLio.Kit.Wmi.Str(bb, "Manufacturer"));
            var sku = LanmeLio.Kit.MachineInfo.Useful(LanmeLio.Kit.Wmi.Str(bb, "Product"));

            if (sku == null) return null;
            if (vendor == null || sku.StartsWith(vendor, System.StringComparison.OrdinalIgnoreCase))
                return sku;
            return vendor + " " + sku;
        }

        /// <summary>
        /// Any failure in live collection returns an empty BatteryInfo with Present false, so
        /// Collect treats the machine as battery-less.
        /// </summary>
        private static BatteryInfo ReadBattery() {
            var info = new BatteryInfo();
            BatteryAnalyzer.BatteryData data;
            try { data = BatteryAnalyzer.LiveCollector.Collect(); }
            catch (System.Exception ex) { LanmeLio.Kit.KitProgram.LogError(ex); return info; }

            // Identifying fields are blanked on the collected data before it is handed to the
            // analyzer.
            data.ComputerName = null;
            foreach (var u in data.Units) u.SerialNumber = null;

            // A UPS is reported as IsUps with Present left false, so Collect does not upgrade the
            // chassis flags for it.
            if (data.Ups != null) { info.IsUps = true; return info; }
            if (!data.HasBatteryData) return info;

            var r = BatteryAnalyzer.Analyzer.Analyze(data, System.DateTime.Now);
            info.Present = true;
            info.HealthPct = r.HealthPercent == null ? (double?)null : System.Math.Round(r.HealthPercent.Value, 1);

            // Health outside (0, 130] is dropped, and (100, 130] is capped. Example: 104.3 becomes
            // 100, 135 becomes null, 0 becomes null.
            if (info.HealthPct.HasValue && (info.HealthPct.Value <= 0 || info.HealthPct.Value > 130))
                info.HealthPct = null;
            if (info.HealthPct.HasValue && info.HealthPct.Value > 100) info.HealthPct = 100;

            // The analyzer gives milliwatt-hours and these fields hold watt-hours at one decimal,
            // so 57000 mWh becomes 57.0.
            if (r.DesignMWh != null) info.DesignWh = System.Math.Round(r.DesignMWh.Value / 1000.0, 1);
            if (r.FullMWh != null) info.FullWh = System.Math.Round(r.FullMWh.Value / 1000.0, 1);
            info.Cycles = r.CycleCount;

            info.PartNumber = PartNumber(r.BatteryName);
            info.Maker = r.Manufacturer;

            if (r.Live != null) {
                info.ChargePct = r.Live.ChargePercent;
                info.Charging = r.Live.IsCharging;
                info.OnAc = r.Live.OnAc;
                info.State = r.Live.State;
            }
            // Chemistry is taken from the first unit only.
            if (data.Units.Count > 0) info.Chemistry = data.Units[0].Chemistry;
            return info;
        }

        /// <summary>
        /// Accepts the name as a part number only if it is 4 to 24 characters after trimming, holds
        /// at least one digit and one letter, starts with a letter or digit, and otherwise uses
        /// only letters, digits, hyphen, underscore or space. "A32-K55" passes, while "Battery" (no
        /// digit) and "-X1" (leading hyphen) return null.
        /// </summary>
        private static string PartNumber(string name) {
            if (string.IsNullOrWhiteSpace(name)) return null;
            var s = name.Trim();
            if (s.Length < 4 || s.Length > 24) return null;
            if (!s.Any(char.IsDigit) || !s.Any(char.IsLetter)) return null;
            return System.Text.RegularExpressions.Regex.IsMatch(s, @"^[A-Za-z0-9][A-Za-z0-9\-_ ]*$") ? s : null;
        }

        private static System.Collections.Generic.List<DiskInfo> ReadDisks(bool admin) {
            var list = new System.Collections.Generic.List<DiskInfo>();

            var rows = LanmeLio.Kit.Wmi.Query(StorageNs,
                "SELECT DeviceId, FriendlyName, Model, MediaType, BusType, Size, HealthStatus, "
                + "SpindleSpeed FROM MSFT_PhysicalDisk",
                timeoutMs: 15000);

            // An empty MSFT_PhysicalDisk result, for any reason, switches to the Win32_DiskDrive
            // branch.
            if (rows.Count > 0) {
                var bootNumbers = new System.Collections.Generic.HashSet<string>();
                foreach (var d in LanmeLio.Kit.Wmi.Query(StorageNs, "SELECT Number, IsBoot FROM MSFT_Disk", timeoutMs: 10000)) {
                    // Boot disks are stored as their invariant-culture disk number, for example
                    // "0". They are later matched against the physical disk's DeviceId string.
                    if (LanmeLio.Kit.Wmi.Bool(d, "IsBoot") == true) bootNumbers.Add(System.Convert.ToString(LanmeLio.Kit.Wmi.Long(d, "Number"),
                                                              System.Globalization.CultureInfo.InvariantCulture));
                }

                // Reliability counters are only readable in an elevated context.
                var rel = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, object>>();
                if (admin) {
                    foreach (var c in LanmeLio.Kit.Wmi.Query(StorageNs,
                        "SELECT DeviceId, Wear, Temperature, PowerOnHours "
                        + "FROM MSFT_StorageReliabilityCounter",
                        timeoutMs: 15000)) {
                        var key = LanmeLio.Kit.Wmi.Str(c, "DeviceId");
                        // A later counter row with the same DeviceId replaces an earlier one.
                        if (key != null) rel[key] = c;
                    }
                }

                foreach (var d in rows) {
                    var info = new DiskInfo();
                    info.Model = CleanName(LanmeLio.Kit.Wmi.Str(d, "Model")
                                           ?? LanmeLio.Kit.Wmi.Str(d, "FriendlyName"));
                    info.SizeBytes = LanmeLio.Kit.Wmi.Long(d, "Size") ?? 0;
                    // Disks with a missing or zero size are skipped entirely.
                    if (info.SizeBytes <= 0) continue;

                    long bus = LanmeLio.Kit.Wmi.Long(d, "BusType") ?? 0;
                    info.Bus = BusName(bus);
                    // External means bus codes 7, 12, 13 or 4, which BusName names USB, SD, MMC
                    // and 1394.
                    info.External = bus == 7 || bus == 12 || bus == 13 || bus == 4;

                    long media = LanmeLio.Kit.Wmi.Long(d, "MediaType") ?? 0;
                    long spindle = LanmeLio.Kit.Wmi.Long(d, "SpindleSpeed") ?? 0;
                    // NVMe bus or media code 4 gives SSD. Media code 3, or any real spindle speed
                    // other than 0xFFFFFFFF, gives HDD. Anything else leaves Kind unset.
                    if (bus == 17 || media == 4) info.Kind = "SSD";
                    else if (media == 3 || (spindle > 0 && spindle != 0xFFFFFFFF)) info.Kind = "HDD";

                    // A missing HealthStatus defaults to 5, which, like any code other than 0 to
                    // 2, maps to null.
                    long hs = LanmeLio.Kit.Wmi.Long(d, "HealthStatus") ?? 5;
                    info.Health = hs == 0 ? "Healthy" : hs == 1 ? "Warning" : hs == 2 ? "Unhealthy" : null;

                    string devId = LanmeLio.Kit.Wmi.Str(d, "DeviceId");
                    info.IsBoot = devId != null && bootNumbers.Contains(devId);

                    System.Collections.Generic.Dictionary<string, object> r;
                    if (devId != null && rel.TryGetValue(devId, out r)) {
                        var hours = LanmeLio.Kit.Wmi.Long(r, "PowerOnHours");
                        // Hours are kept only in 1 to 999,999, wear only in 0 to 255 on SSDs (then
                        // capped at 100), and temperature only in 5 to 125 °C. Values outside
                        // these ranges stay null.
                        if (hours.HasValue && hours.Value > 0 && hours.Value < 1000000) info.PowerOnHours = hours;
                        var wear = LanmeLio.Kit.Wmi.Long(r, "Wear");
                        if (wear.HasValue && wear.Value >= 0 && wear.Value <= 255 && info.Kind == "SSD")
                            info.WearPct = (int)System.Math.Min(100, wear.Value);
                        var t = LanmeLio.Kit.Wmi.Long(r, "Temperature");
                        if (t.HasValue && t.Value >= 5 && t.Value <= 125) info.TemperatureC = (int)t.Value;
                    }
                    list.Add(info);
                }
            } else {
                // Fallback for images that lack the Storage provider entirely.
                foreach (var d in LanmeLio.Kit.Wmi.Query(
                    "SELECT Model, Size, InterfaceType, MediaType, Status FROM Win32_DiskDrive")) {
                    var info = new DiskInfo();
                    // This branch never sets Kind, IsBoot or reliability fields, so
                    // ReliabilityRead ends up false.
                    info.Model = CleanName(LanmeLio.Kit.Wmi.Str(d, "Model"));
                    info.SizeBytes = LanmeLio.Kit.Wmi.Long(d, "Size") ?? 0;
                    if (info.SizeBytes <= 0) continue;
                    string iface = LanmeLio.Kit.Wmi.Str(d, "InterfaceType") ?? "";
                    // IDE is reported as SATA. Any other interface type leaves Bus null.
                    info.Bus = iface.Equals("USB", System.StringComparison.OrdinalIgnoreCase) ? "USB"
                             : iface.Equals("IDE", System.StringComparison.OrdinalIgnoreCase) ? "SATA" : null;
                    info.External = info.Bus == "USB"
                        || (LanmeLio.Kit.Wmi.Str(d, "MediaType") ?? "").IndexOf("External",
                            System.StringComparison.OrdinalIgnoreCase) >= 0;
                    string st = LanmeLio.Kit.Wmi.Str(d, "Status");
                    // OK maps to Healthy and "Pred Fail" to Unhealthy. Any other non-null status
                    // counts as Warning.
                    info.Health = st == null ? null
                        : st.Equals("OK", System.StringComparison.OrdinalIgnoreCase) ? "Healthy"
                        : st.Equals("Pred Fail", System.StringComparison.OrdinalIgnoreCase) ? "Unhealthy" : "Warning";
                    list.Add(info);
                }
            }

            // Internal disks come before external ones, and within each group boot disks come
            // first. OrderBy is stable, so WMI order is otherwise kept.
            return list.OrderBy(d => d.External ? 1 : 0).ThenBy(d => d.IsBoot ? 0 : 1).ToList();
        }

        /// <summary>
        /// Unlisted bus codes return null, leaving Bus empty. Both 0x0E and 0x0F are reported as
        /// Virtual.
        /// </summary>
        private static string BusName(long bus) {
            switch (bus) {
                case 0x01: return "SCSI";
                case 0x03: return "ATA";
                case 0x04: return "1394";
                case 0x07: return "USB";
                case 0x08: return "RAID";
                case 0x0A: return "SAS";
                case 0x0B: return "SATA";
                case 0x0C: return "SD";
                case 0x0D: return "MMC";
                case 0x0E: return "Virtual";
                case 0x0F: return "Virtual";
                case 0x11: return "NVMe";
                case 0x13: return "UFS";
                default: return null;
            }
        }

        /// <summary>
        /// Strips a trailing "_&lt;digits&gt;" and uppercases, so
        /// "DISPLAY\XYZ0001\5&amp;ab&amp;0&amp;UID256_0" becomes
        /// "DISPLAY\XYZ0001\5&amp;AB&amp;0&amp;UID256". This is the same form NormalizeInterface
        /// produces.
        /// </summary>
        private static string NormalizeMonitor(string instance) {
            if (string.IsNullOrEmpty(instance)) return null;
            return System.Text.RegularExpressions.Regex.Replace(instance.Trim(), @"_\d+$", "").ToUpperInvariant();
        }

        /// <summary>
        /// Drops a leading \\?\ and everything from "#{", then turns # into \ and uppercases.
        /// Example: "\\?\DISPLAY#XYZ0001#5&amp;ab&amp;0&amp;UID256#{…}" becomes
        /// "DISPLAY\XYZ0001\5&amp;AB&amp;0&amp;UID256", which matches the WMI key.
        /// </summary>
        private static string NormalizeInterface(string path) {
            if (string.IsNullOrEmpty(path)) return null;
            var s = path.Trim();
            if (s.StartsWith(@"\\?\", System.StringComparison.Ordinal)) s = s.Substring(4);
            int guid = s.IndexOf("#{", System.StringComparison.Ordinal);
            if (guid > 0) s = s.Substring(0, guid);
            return s.Replace('#', '\\').ToUpperInvariant();
        }

        private static System.Collections.Generic.List<DisplayInfo> ReadDisplays() {
            // Both lookups are keyed by the normalized monitor instance and are joined to GDI
            // monitors further down.
            var image = new System.Collections.Generic.Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase);
            var internalKeys = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var r in LanmeLio.Kit.Wmi.Query(@"root\wmi",
                "SELECT InstanceName, MaxHorizontalImageSize, MaxVerticalImageSize FROM WmiMonitorBasicDisplayParams",
                timeoutMs: 8000)) {
                var key = NormalizeMonitor(LanmeLio.Kit.Wmi.Str(r, "InstanceName"));
                long hw = LanmeLio.Kit.Wmi.Long(r, "MaxHorizontalImageSize") ?? 0;
                long vw = LanmeLio.Kit.Wmi.Long(r, "MaxVerticalImageSize") ?? 0;
                // Sizes are in centimetres. Zero values or sizes of 400×300 cm or more are skipped
                // as unusable.
                if (key == null || hw <= 0 || vw <= 0 || hw >= 400 || vw >= 300) continue;
                // Example: 31×17 cm gives √1250 ≈ 35.36 cm, about 13.92 in, which snaps to 13.9.
                image[key] = SnapInches(System.Math.Sqrt(hw * hw + vw * vw) / 2.54);
            }

            foreach (var r in LanmeLio.Kit.Wmi.Query(@"root\wmi",
                "SELECT InstanceName, VideoOutputTechnology FROM WmiMonitorConnectionParams",
                timeoutMs: 8000)) {
                var key = NormalizeMonitor(LanmeLio.Kit.Wmi.Str(r, "InstanceName"));
                // A missing technology becomes -2, which matches none of the internal tests.
                long tech = LanmeLio.Kit.Wmi.Long(r, "VideoOutputTechnology") ?? -2;
                if (key == null) continue;
                // 6 = LVDS, 11 = embedded DisplayPort, 13 = embedded UDI, and the internal flag 0x80000000.
                if (tech == 6 || tech == 11 || tech == 13 || (tech & 0x80000000) != 0 && tech > 0)
                    internalKeys.Add(key);
            }

            var list = new System.Collections.Generic.List<DisplayInfo>();
            try {
                // Walks at most 16 adapters and stops at the first index the API rejects. Bit 1 of
                // StateFlags is tested to skip entries without that flag.
                for (uint i = 0; i < 16; i++) {
                    var dd = new DisplayDevice();
                    dd.Cb = System.Runtime.InteropServices.Marshal.SizeOf(dd);
                    if (!NativeMethods.EnumDisplayDevices(null, i, ref dd, 0)) break;
                    if ((dd.StateFlags & 1) == 0) continue;

                    var mode = new DevMode();
                    mode.Size = (short)System.Runtime.InteropServices.Marshal.SizeOf(mode);
                    // Mode number -1 asks Windows for the current display settings.
                    if (!NativeMethods.EnumDisplaySettings(dd.DeviceName, -1, ref mode)) continue;

                    var di = new DisplayInfo();
                    di.Width = mode.PelsWidth;
                    di.Height = mode.PelsHeight;
                    di.RefreshHz = mode.DisplayFrequency;
                    di.Primary = (dd.StateFlags & 0x4) != 0;

                    var mon = new DisplayDevice();
                    mon.Cb = System.Runtime.InteropServices.Marshal.SizeOf(mon);
                    // Flag 1 asks for the monitor's device-interface path, which
                    // NormalizeInterface reduces to the WMI key form.
                    if (NativeMethods.EnumDisplayDevices(dd.DeviceName, 0, ref mon, 1)) {
                        var key = NormalizeInterface(mon.DeviceID);
                        double inches;
                        if (key != null && image.TryGetValue(key, out inches)) di.Inches = inches;
                        if (key != null && internalKeys.Contains(key)) di.Internal = true;
                    }

                    list.Add(di);
                }
            } catch (System.DllNotFoundException) {
            } catch (System.EntryPointNotFoundException) { }

            // With exactly one GDI display and one WMI size, the two are paired even when the keys
            // did not match. It is marked internal only if exactly one internal key exists.
            if (list.Count == 1 && image.Count == 1) {
                if (!list[0].Inches.HasValue) {
                    list[0].Inches = System.Linq.Enumerable.First(image.Values);
                    if (internalKeys.Count == 1) list[0].Internal = true;
                }
            }

            // When nothing was enumerated, WinForms screens supply resolution and primary flag
            // only, with no size, refresh rate or internal flag.
            if (list.Count == 0) {
                foreach (var s in System.Windows.Forms.Screen.AllScreens) {
                    var di = new DisplayInfo();
                    di.Width = s.Bounds.Width;
                    di.Height = s.Bounds.Height;
                    di.Primary = s.Primary;
                    list.Add(di);
                }
            }
            return list;
        }

        private static readonly double[] CommonSizes = { 10.1, 11.6, 12, 12.5, 13, 13.3, 13.5, 13.9, 14, 14.5, 15, 15.6, 16, 17, 17.3, 18, 19, 21.5, 23, 23.8, 24, 25, 27, 28, 31.5, 32, 34, 38, 43, 49 };

        /// <summary>
        /// Snaps to the closest common size strictly within 0.35 in, else keeps the raw value. Both
        /// results are rounded to one decimal. Example: 15.5 becomes 15.6, and 20.2 stays 20.2.
        /// </summary>
        private static double SnapInches(double raw) {
            double best = raw, gap = 0.35;
            foreach (double c in CommonSizes) {
                if (System.Math.Abs(c - raw) < gap) { gap = System.Math.Abs(c - raw); best = c; }
            }
            return System.Math.Round(best, 1);
        }

        private static DeviceSet ReadDevices() {
            var d = new DeviceSet();

            var rows = LanmeLio.Kit.Wmi.Query("root\\cimv2",
                "SELECT Name, PNPClass, PNPDeviceID, Status FROM Win32_PnPEntity "
                + "WHERE PNPClass='Bluetooth' OR PNPClass='Camera' OR PNPClass='Image' "
                + "OR PNPClass='AudioEndpoint' OR PNPClass='Net'",
                timeoutMs: 20000);
            // The device scan counts as done unless the query recorded an error and returned
            // nothing.
            d.Queried = LanmeLio.Kit.Wmi.LastError == null || rows.Count > 0;

            var wifiByName = new System.Collections.Generic.List<string>();
            foreach (var r in rows) {
                string cls = LanmeLio.Kit.Wmi.Str(r, "PNPClass") ?? "";
                string name = CleanName(LanmeLio.Kit.Wmi.Str(r, "Name"));
                string pnp = LanmeLio.Kit.Wmi.Str(r, "PNPDeviceID") ?? "";
                string status = LanmeLio.Kit.Wmi.Str(r, "Status") ?? "";
                // Rows whose name cleans to nothing are ignored in every class.
                if (string.IsNullOrEmpty(name)) continue;

                if (cls.Equals("Bluetooth", System.StringComparison.OrdinalIgnoreCase)) {
                    // Bluetooth-class entries whose PNP ID starts with BTH or SWD are skipped. Any
                    // remaining entry with a non-empty status other than OK sets BluetoothProblem.
                    if (!pnp.StartsWith("BTH", System.StringComparison.OrdinalIgnoreCase)
                        && !pnp.StartsWith("SWD", System.StringComparison.OrdinalIgnoreCase)) {
                        AddUnique(d.Bluetooth, name);
                        if (!status.Equals("OK", System.StringComparison.OrdinalIgnoreCase) && status.Length > 0)
                            d.BluetoothProblem = true;
                    }
                } else if (cls.Equals("Camera", System.StringComparison.OrdinalIgnoreCase)
                           || (cls.Equals("Image", System.StringComparison.OrdinalIgnoreCase)
                               && name.IndexOf("cam", System.StringComparison.OrdinalIgnoreCase) >= 0)) {
                    AddUnique(d.Cameras, name);
                } else if (cls.Equals("AudioEndpoint", System.StringComparison.OrdinalIgnoreCase)) {
                    // Audio endpoints whose ID contains "{0.0.1." are treated as microphones and
                    // "{0.0.0." as speakers. Other endpoints are dropped.
                    if (pnp.IndexOf("{0.0.1.", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        AddUnique(d.Microphones, name);
                    else if (pnp.IndexOf("{0.0.0.", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        AddUnique(d.Speakers, name);
                } else if (cls.Equals("Net", System.StringComparison.OrdinalIgnoreCase)) {
                    string lc = name.ToLowerInvariant();
                    // This name heuristic only feeds wifiByName, which is used later only if the
                    // adapter query finds nothing.
                    if ((lc.Contains("wi-fi") || lc.Contains("wifi") || lc.Contains("wireless")
                         || lc.Contains("wlan") || lc.Contains("802.11"))
                        && !lc.Contains("virtual") && !lc.Contains("direct")
                        && !lc.Contains("bluetooth"))
                        AddUnique(wifiByName, name);
                }
            }

            foreach (var n in LanmeLio.Kit.Wmi.Query(@"root\StandardCimv2",
                "SELECT InterfaceDescription, NdisPhysicalMedium, HardwareInterface "
                + "FROM MSFT_NetAdapter WHERE NdisPhysicalMedium = 9",
                timeoutMs: 15000)) {
                // Both true and unknown (null) HardwareInterface are accepted, and only an
                // explicit false is excluded.
                if (LanmeLio.Kit.Wmi.Bool(n, "HardwareInterface") != false) {
                    string nm = CleanName(LanmeLio.Kit.Wmi.Str(n, "InterfaceDescription"));
                    if (!string.IsNullOrEmpty(nm)) AddUnique(d.Wifi, nm);
                }
            }
            if (d.Wifi.Count == 0) d.Wifi.AddRange(wifiByName);

            // If no microphone endpoint was listed but at least one wave-in device exists, a
            // generic "Microphone" entry is added.
            if (d.Microphones.Count == 0 && NativeMethods.SafeWaveInCount() > 0)
                d.Microphones.Add("Microphone");

            // Non-IR cameras sort before IR ones. List.Sort is not stable, so order within each
            // group may change.
            d.Cameras.Sort((a, b) => IsIr(a).CompareTo(IsIr(b)));
            return d;
        }

        /// <summary>
        /// Example: "Integrated IR Camera" contains " ir " after lowercasing, so it returns true.
        /// "Irvine Cam" does not match.
        /// </summary>
        private static bool IsIr(string name) {
            string lc = name.ToLowerInvariant();
            return lc.Contains(" ir ") || lc.StartsWith("ir ") || lc.Contains("infrared");
        }

        /// <summary>
        /// Duplicates are detected case-insensitively, and the first spelling seen is kept.
        /// </summary>
        private static void AddUnique(System.Collections.Generic.List<string> list, string name) {
            if (!list.Any(s => s.Equals(name, System.StringComparison.OrdinalIgnoreCase))) list.Add(name);
        }

        /// <summary>
        /// Removes registered and trademark marks, collapses repeated spaces, and tightens spaces
        /// inside parentheses. "Realtek (R) Audio" becomes "Realtek Audio", and "Intel(R) Wi-Fi 6"
        /// becomes "Intel Wi-Fi 6". Blank input, or input that becomes blank, returns null.
        /// </summary>
        public static string CleanName(string s) {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Replace("(R)", "").Replace("(r)", "").Replace("®", "")
                 .Replace("(TM)", "").Replace("(tm)", "").Replace("™", "");
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            s = s.Replace("( ", "(").Replace(" )", ")").Trim();
            return s.Length == 0 ? null : s;
        }
    }

    internal static class Program {
        [System.STAThread]
        private static void Main(string[] args) {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            // An exception on the UI thread is logged and the window stays open.
            System.Windows.Forms.Application.ThreadException += (s, e) => LanmeLio.Kit.KitProgram.LogError(e.Exception);
            // Demo mode is on when any argument equals "--demo" exactly. The full argument array
            // is still passed to the window.
            bool demo = System.Array.IndexOf(args, "--demo") >= 0;
            System.Windows.Forms.Application.Run(new MainWindow(demo, args));
        }
    }
}
