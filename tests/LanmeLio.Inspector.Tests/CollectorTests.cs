/*
 * Feeds Collect text rows and checks the Inspection it builds. Each block in the rows is a
 * bracketed WMI namespace and class followed by Name = value lines. The helpers write one block
 * per record, so each test states only the rows its rule reads. Two rules are reached directly:
 * CleanName as a public method and SnapInches through Call by name.
 */
using System.Linq;
using Xunit;
using static LanmeLio.Inspector.Tests.Support;

namespace LanmeLio.Inspector.Tests
{
    /// <summary>The Collector's rules, each group through Collector.Collect() over its own rows.</summary>
    public class CollectorTests
    {
        /// <summary>
        /// Both blocks carry the same InstanceName, so the two capacities belong to one battery.
        /// The watt-hours read back are the capacities divided by 1000, so 50000 gives 50.0.
        /// </summary>
        static string Battery(string deviceName, long design, long full) =>
            "[root\\wmi BatteryStaticData]\nInstanceName = B0\nDeviceName = " + deviceName + "\nDesignedCapacity = " + design +
            "\n[root\\wmi BatteryFullChargedCapacity]\nInstanceName = B0\nFullChargedCapacity = " + full + "\n";

        static string PnP(string cls, string name, string id, string status = "OK") =>
            "[root\\cimv2 Win32_PnPEntity]\nPNPClass = " + cls + "\nName = " + name + "\nPNPDeviceID = " + id + "\nStatus = " + status + "\n";

        static string Licence(int status) =>
            "[root\\cimv2 SoftwareLicensingProduct]\nApplicationID = 55c92734-d682-4d71-983e-d6ec3f16059f\nPartialProductKey = XXXXX\nLicenseStatus = " + status + "\n";

        [Fact]
        public void BatteryHealthIsRoundedThenClampedUpTo130AndDroppedAbove()
        {
            // 130.04% rounds to 130.0, which is still believable: shown as 100.
            var b = Collect(Battery("L19M4PC0", 50000, 65020)).Battery;
            Assert.True(b.Present);
            // The ratio 65020 / 50000 is 130.04%, which rounds to 130.0 and is clamped to 100.
            // FullWh is 65020 / 1000, read back as 65.0.
            Assert.Equal(100, b.HealthPct);
            Assert.Equal((50.0, 65.0), (b.DesignWh.Value, b.FullWh.Value));
            // 130.1% is not: no health at all.
            Assert.Null(Collect(Battery("L19M4PC0", 50000, 65050)).Battery.HealthPct);
        }

        [Fact]
        public void BatteryNameIsKeptOnlyWhenItLooksLikeAPartNumber()
        {
            Assert.Equal("L19M4PC0", Collect(Battery("L19M4PC0", 50000, 40000)).Battery.PartNumber);
            // A generic name is dropped, which leaves PartNumber null.
            Assert.Null(Collect(Battery("Primary", 50000, 40000)).Battery.PartNumber);
        }

        [Fact]
        public void AUpsMakesNoLaptopAndCostsNothing()
        {
            // A desktop system row plus a battery row named as a UPS keeps the machine a desktop.
            // Evaluator.Run then turns the battery check into a Skip with no deduction.
            var x = Collect("[root\\cimv2 Win32_ComputerSystem]\nManufacturer = Dell Inc.\nModel = OptiPlex 7070\nPCSystemType = 1\n"
                + "[root\\cimv2 Win32_Battery]\nName = Back-UPS ES 700G FW:871.O4 .I USB FW:O4\nEstimatedChargeRemaining = 100\nBatteryStatus = 2\n");
            Assert.False(x.IsLaptop);
            var c = Evaluator.Run(x).Auto.Single(a => a.Id == "battery");
            Assert.Equal((CheckStatus.Skip, "No laptop battery. Windows reports a UPS (backup power unit).", 0), (c.Status, c.Detail, c.Deduction));
        }

        [Fact]
        public void CleanNameDropsTrademarksAndSpacing()
        {
            // Trademark marks are removed, runs of spaces are collapsed and spaces just inside
            // parentheses are trimmed. An input left empty after that gives null.
            Assert.Equal("Intel Wi-Fi 6 AX201 (160MHz)", Collector.CleanName("Intel(R) Wi-Fi 6 AX201 ( 160MHz )"));
            Assert.Equal("Realtek Audio", Collector.CleanName(" Realtek®   Audio™ (TM)"));
            Assert.Null(Collector.CleanName("   "));
            Assert.Null(Collector.CleanName("(R)(TM)"));
        }

        [Fact]
        public void ScreenSizeSnapsToTheNearestCommonSize()
        {
            // SnapInches is called by name with no instance.
            double Snap(double raw) => (double)Call(null, typeof(Collector), "SnapInches", raw);
            Assert.Equal(15.6, Snap(15.5));
            // Both 13.9 and 14 are within reach; the nearer wins.
            Assert.Equal(14, Snap(13.96));
            // Nothing within 0.35: the raw size, to one decimal.
            Assert.Equal(20.2, Snap(20.23));
        }

        [Fact]
        public void DevicesAreSortedByClassAndId()
        {
            var d = Collect(
                PnP("Bluetooth", "Intel(R) Wireless Bluetooth(R)", "USB\\VID_8087&PID_0A2B\\5", "Error")
                + PnP("Bluetooth", "Phone", "BTHENUM\\{0000}_LOCALMFG\\7")
                + PnP("Bluetooth", "Bluetooth LE Enumerator", "SWD\\BTHLE\\1")
                + PnP("Camera", "Integrated IR Camera", "USB\\VID_04F2&PID_B605\\1")
                + PnP("Image", "USB2.0 HD UVC WebCam", "USB\\VID_0BDA\\1")
                + PnP("Image", "Canon LiDE 300", "USB\\VID_04A9\\1")
                + PnP("AudioEndpoint", "Microphone Array (Realtek(R) Audio)", "SWD\\MMDEVAPI\\{0.0.1.00000000}.{6A1E}")
                + PnP("AudioEndpoint", "Speakers (Realtek(R) Audio)", "SWD\\MMDEVAPI\\{0.0.0.00000000}.{1B2C}")
                + PnP("Net", "Intel(R) Wi-Fi 6 AX201 160MHz", "PCI\\VEN_8086\\1")
                + PnP("Net", "Microsoft Wi-Fi Direct Virtual Adapter", "ROOT\\NET\\0000")
                + "[root\\StandardCimv2 MSFT_NetAdapter]\nInterfaceDescription = Killer(R) Wireless-AC 1550\nNdisPhysicalMedium = 9\nHardwareInterface = True\n"
                + "[root\\StandardCimv2 MSFT_NetAdapter]\nInterfaceDescription = Hosted Wireless Adapter\nNdisPhysicalMedium = 9\nHardwareInterface = False\n").Devices;
            Assert.True(d.Queried);
            // Bluetooth keeps only the adapter, not the paired device or the enumerator, and the
            // adapter's Error status sets BluetoothProblem. Cameras come from both the Camera and
            // Image classes but leave out the scanner, in the order pinned here.
            Assert.Equal(new[] { "Intel Wireless Bluetooth" }, d.Bluetooth);
            Assert.True(d.BluetoothProblem);
            Assert.Equal(new[] { "USB2.0 HD UVC WebCam", "Integrated IR Camera" }, d.Cameras);
            Assert.Equal(new[] { "Microphone Array (Realtek Audio)" }, d.Microphones);
            Assert.Equal(new[] { "Speakers (Realtek Audio)" }, d.Speakers);
            // The adapter query wins over names; without it, names decide.
            Assert.Equal(new[] { "Killer Wireless-AC 1550" }, d.Wifi);
            // With no adapter rows, the PnP names decide, and the virtual Wi-Fi Direct adapter is
            // still left out.
            d = Collect(PnP("Net", "Intel(R) Wi-Fi 6 AX201 160MHz", "PCI\\VEN_8086\\1")
                + PnP("Net", "Microsoft Wi-Fi Direct Virtual Adapter", "ROOT\\NET\\0000")).Devices;
            Assert.Equal(new[] { "Intel Wi-Fi 6 AX201 160MHz" }, d.Wifi);
        }

        [Fact]
        public void ActivationTakesALicensedProductOverAnEarlierOne()
        {
            // The licensed row wins even though it comes second. With no rows at all, the status
            // is null, not 0.
            Assert.Equal(1, Collect(Licence(0) + Licence(1)).LicenseStatus);
            Assert.Null(Collect("").LicenseStatus);
        }
    }
}
