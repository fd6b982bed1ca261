using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LanmeLio.Kit
{
    /// <summary>
    /// What the machine is: maker, model, processor, memory and Windows. It deliberately reads no
    /// serial number, product key, user or computer name, so none can end up in a report.
    /// </summary>
    public class MachineInfo
    {
        public string Maker { get; set; }
        public string Model { get; set; }
        /// <summary>The name people know, where the maker keeps it apart from Model (Lenovo).</summary>
        public string FriendlyModel { get; set; }
        public string Processor { get; set; }
        public long TotalRamBytes { get; set; }
        public string OsCaption { get; set; }
        public int OsBuild { get; set; }
        public bool IsLaptop { get; set; }
        public bool HasBattery { get; set; }
        public bool IsVirtualMachine { get; set; }

        /// <summary>"ThinkPad T480s", "Dell Latitude 7490"; null when nothing is known.</summary>
        public string DisplayName
        {
            get
            {
                if (FriendlyModel != null) { return FriendlyModel; }
                if (Maker == null || Model == null) { return Model ?? Maker; }
                // HP and others repeat the maker in the model: "HP EliteBook 840 G5".
                return Model.StartsWith(Maker, StringComparison.OrdinalIgnoreCase) ? Model : Maker + " " + Model;
            }
        }

        public static MachineInfo Collect()
        {
            var m = new MachineInfo();

            var cs = Wmi.First("SELECT Manufacturer, Model, PCSystemType FROM Win32_ComputerSystem");
            var csp = Wmi.First("SELECT Vendor, Name, Version FROM Win32_ComputerSystemProduct");
            string rawMaker = Wmi.Str(cs, "Manufacturer") ?? Wmi.Str(csp, "Vendor");
            m.Maker = CleanMaker(Wmi.Str(cs, "Manufacturer")) ?? CleanMaker(Wmi.Str(csp, "Vendor"));
            m.Model = Useful(Wmi.Str(cs, "Model")) ?? Useful(Wmi.Str(csp, "Name"));
            // Lenovo's Model is a machine type such as 20L8S02D00; the product Version holds the
            // name on the lid.
            if (m.Maker == "Lenovo")
            {
                string version = Useful(Wmi.Str(csp, "Version"));
                if (version != null && !string.Equals(version, m.Model, StringComparison.OrdinalIgnoreCase)) { m.FriendlyModel = version; }
            }

            var cpu = Wmi.First("SELECT Name FROM Win32_Processor");
            string cpuName = Useful(Wmi.Str(cpu, "Name"));
            m.Processor = cpuName == null ? null : Regex.Replace(cpuName, @"\s+", " ");

            long ram = 0;
            foreach (var row in Wmi.Query("SELECT Capacity FROM Win32_PhysicalMemory"))
            {
                long? c = Wmi.Long(row, "Capacity");
                if (c > 0) { ram += c.Value; }
            }
            m.TotalRamBytes = ram;

            var os = Wmi.First("SELECT Caption, BuildNumber FROM Win32_OperatingSystem");
            m.OsCaption = Useful(Wmi.Str(os, "Caption"));
            m.OsBuild = (int)Math.Max(0, Math.Min(int.MaxValue, Wmi.Long(os, "BuildNumber") ?? 0));

            long type = Wmi.Long(cs, "PCSystemType") ?? 0;
            // 2 = mobile, 8 = slate. HasBattery is left to the battery scan, which tells a UPS from
            // a laptop battery; a battery it finds settles it for chassis that report something else.
            m.IsLaptop = type == 2 || type == 8;
            m.IsVirtualMachine = VmPattern.IsMatch((rawMaker ?? "") + " | " + (Wmi.Str(cs, "Model") ?? "") + " | " + (Wmi.Str(csp, "Name") ?? ""));
            return m;
        }

        private static readonly Regex VmPattern = new Regex(
            @"vmware|virtualbox|innotek|virtual machine|\bkvm\b|qemu|\bxen\b|hvm domu|parallels|hyper-v|bochs|bhyve|openstack|google compute engine|amazon ec2",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Known makers by how their firmware spells the name.
        private static readonly string[,] Makers =
        {
            { "ASUSTeK", "ASUSTeK" }, { "ASUS", "ASUS" }, { "LENOVO", "Lenovo" }, { "Dell", "Dell" },
            { "Hewlett-Packard", "HP" }, { "HP", "HP" }, { "Acer", "Acer" }, { "Microsoft", "Microsoft" },
            { "Micro-Star", "MSI" }, { "MSI", "MSI" }, { "SAMSUNG", "Samsung" }, { "TOSHIBA", "Toshiba" },
            { "Dynabook", "Dynabook" }, { "FUJITSU", "Fujitsu" }, { "Panasonic", "Panasonic" }, { "Sony", "Sony" },
            { "Apple", "Apple" }, { "HUAWEI", "Huawei" }, { "Xiaomi", "Xiaomi" }, { "LG Electronics", "LG" },
            { "GIGABYTE", "Gigabyte" }, { "Razer", "Razer" }, { "Google", "Google" }, { "Framework", "Framework" },
        };

        private static readonly Regex CompanySuffix = new Regex(
            @"[\s,]+(inc\.?|incorporated|corporation|corp\.?|co\.?,?\s*ltd\.?|ltd\.?|limited|gmbh|llc)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>"Dell Inc." -> "Dell", "LENOVO" -> "Lenovo"; null for blanks and placeholders.</summary>
        public static string CleanMaker(string raw)
        {
            string s = Useful(raw);
            if (s == null) { return null; }
            for (int i = 0; i < Makers.GetLength(0); i++)
            {
                string key = Makers[i, 0];
                // A whole word only, so "HPE" or "Dellwood" are not taken for HP or Dell.
                if (s.StartsWith(key, StringComparison.OrdinalIgnoreCase)
                    && (s.Length == key.Length || !char.IsLetterOrDigit(s[key.Length])))
                {
                    return Makers[i, 1];
                }
            }
            string prev;
            do
            {
                prev = s;
                s = CompanySuffix.Replace(s, "").Trim();
            }
            while (s != prev && s.Length > 0);
            return s.Length > 0 ? s : Useful(raw);
        }

        private static readonly HashSet<string> Placeholders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "To be filled by O.E.M.", "To be filled by OEM", "O.E.M.", "OEM", "System Product Name",
            "System manufacturer", "System Version", "Default string", "Not Applicable", "Not Specified",
            "None", "N/A", "Unknown", "Undefined", "Invalid", "0", "x.x", "-",
        };

        /// <summary>The trimmed text, or null for blanks and firmware placeholders.</summary>
        public static string Useful(string s)
        {
            if (s == null) { return null; }
            s = s.Trim();
            return s.Length == 0 || Placeholders.Contains(s) ? null : s;
        }
    }
}
