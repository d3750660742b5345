/*
 * Runs the real device scan against a text device file named by SETUPAPI_DEVICES. Each test gets
 * its own temp folder as working directory, where Write lays out INF files and a driver store. The
 * constructor and Dispose change and restore the working directory and the SETUPAPI_DEVICES and TZ
 * variables. These are process-wide, so they hold for everything running during a test. The report
 * test checks the CSV rows end to end, and the second test checks that a missing or empty file
 * yields nothing.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace LanmeLio.DriverInspector.Tests
{
    /// <summary>
    /// The device scan, run on a device file for the SetupAPI stand-in (stubs/setupapi.c), named by
    /// SETUPAPI_DEVICES, with a temp folder as the working (Windows) folder.
    /// </summary>
    public sealed class ScannerTests : IDisposable
    {
        /// <summary>
        /// The saved values are read when the instance is created, before the constructor moves the
        /// working directory.
        /// </summary>
        private readonly string oldDir = Directory.GetCurrentDirectory();
        private readonly string oldDevices = Environment.GetEnvironmentVariable("SETUPAPI_DEVICES");
        private readonly string oldTz = Environment.GetEnvironmentVariable("TZ");
        /// <summary>
        /// The GUID keeps each test instance in a folder of its own.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "di-scan-" + Guid.NewGuid().ToString("N"));

        public ScannerTests()
        {
            Directory.CreateDirectory(temp);
            Directory.SetCurrentDirectory(temp);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(oldDir);
            Environment.SetEnvironmentVariable("SETUPAPI_DEVICES", oldDevices);
            Environment.SetEnvironmentVariable("TZ", oldTz);
            // The delete is recursive, removing the whole INF and store tree.
            Directory.Delete(temp, true);
        }

        private string Write(string relative, string text)
        {
            string path = Path.Combine(temp, relative);
            // Creates the parent folders first, so nested store paths can be written in one call.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ReportListsExactlyTheDevicesOfTheFile()
        {
            // oem1.inf has a byte-identical copy in the store (beside one that differs); oem2.inf has none.
            Write("INF/oem1.inf", "[Version]\nDriverVer=12/05/2019,10.38.1205.2019\n");
            // This INF has no copy in the store, so its store INF column stays empty.
            Write("INF/oem2.inf", "[Version]\nDriverVer=02/29/2020,1.0\n");
            // This store INF differs in content and must not be matched.
            Write("System32/DriverStore/FileRepository/a.inf_amd64_1/other.inf", "[Version]\n");
            Write("System32/DriverStore/FileRepository/r.inf_amd64_2/rt640x64.inf", "[Version]\nDriverVer=12/05/2019,10.38.1205.2019\n");
            Environment.SetEnvironmentVariable("SETUPAPI_DEVICES", Write("devices.txt",
                "# test devices\n" +
                "DeviceDesc = PCI Device\nEnumerator = PCI\nProblem = 28\n" +
                "HardwareID = PCI\\VEN_10EC&DEV_5287&REV_01 PCI\\VEN_10EC&DEV_5287\nCompatibleIDs = PCI\\CC_FF00\n\n" +
                "DeviceDesc = Bluetooth Device\nProblem = 43\nDriver = Contoso | 1.0 | 2020-02-29 | oem2.inf\n\n" +
                "[Net {4d36e972-e325-11ce-bfc1-08002be10318} Network adapters]\n" +
                "DeviceDesc = Realtek PCIe GbE Family Controller\nFriendlyName = Realtek Gaming GbE\nMfg = Realtek\nProblem = 22\n" +
                "HardwareID = PCI\\VEN_10EC&DEV_8168&REV_15\nDriver = Realtek | 10.38.1205.2019 | 2019-12-05 | oem1.inf\n\n" +
                "[USB {36fc9e60-c465-11cf-8056-444553540000} Universal Serial Bus controllers]\n" +
                "DeviceDesc = USB Composite Device\nMfg = (Standard USB Host Controller)\n" +
                "HardwareID = USB\\VID_046D&PID_C52B&REV_2411   USB\\VID_046D&PID_C52B\nCompatibleIDs = USB\\DevClass_00 USB\\COMPOSITE\n" +
                "Driver = Microsoft | 10.0.22621.1 | 2006-06-21 | usb.inf\n"));
            // West of UTC, a driver date read as local time would fall on the day before.
            Environment.SetEnvironmentVariable("TZ", "America/Los_Angeles");
            string csv = Path.Combine(temp, "x.csv");

            // Exit code 0 means the report was written.
            Assert.Equal(0, ReportTests.RunProgram("--report \"" + csv + "\""));

            string[] lines = File.ReadAllLines(csv, Encoding.UTF8);
            // One header line plus the four devices in the file.
            Assert.Equal(5, lines.Length);
            // The friendly name is shown in place of DeviceDesc. The store INF column finds the
            // byte-identical copy by content, and only the first hardware ID is listed. The date
            // keeps the file's day despite the negative UTC offset.
            Assert.StartsWith("Network adapters,Realtek Gaming GbE,Realtek,Code 22 — Disabled,22,Realtek,10.38.1205.2019,2019-12-05,,,oem1.inf,rt640x64.inf,PCI\\VEN_10EC&DEV_8168&REV_15,,", lines[1]);
            // Devices before any class header fall under Other devices, and within a class rows
            // are ordered by name.
            Assert.StartsWith("Other devices,Bluetooth Device,,Code 43 — Stopped after an error,43,Contoso,1.0,2020-02-29,,,oem2.inf,,,,", lines[2]);
            Assert.StartsWith("Other devices,PCI Device,,Code 28 — No driver,28,,,,,,,,PCI\\VEN_10EC&DEV_5287&REV_01,PCI\\CC_FF00,", lines[3]);
            Assert.StartsWith("Universal Serial Bus controllers,USB Composite Device,(Standard USB Host Controller),Working,0,Microsoft,10.0.22621.1,2006-06-21,,,usb.inf,,USB\\VID_046D&PID_C52B&REV_2411,USB\\DevClass_00,", lines[4]);
        }

        [Fact]
        public void MissingOrEmptyDeviceFileGivesNoDevices()
        {
            Environment.SetEnvironmentVariable("SETUPAPI_DEVICES", Path.Combine(temp, "none.txt"));
            // A missing file is not an error; the scan just returns no devices.
            Assert.Empty(Scanner.Collect().Devices);
            Environment.SetEnvironmentVariable("SETUPAPI_DEVICES", Write("empty.txt", ""));
            Snapshot s = Scanner.Collect();
            Assert.Empty(s.Devices);
            // The fresh temp folder has no driver store, so the package count comes back as -1.
            Assert.Equal(-1, s.DriverPackages);
        }
    }
}
