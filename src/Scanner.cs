/*
 * Builds a Snapshot of the machine's devices and drivers. Collect lists present devices through
 * SetupAPI, or through WMI's Win32_PnPEntity when SetupAPI yields none, then adds machine facts,
 * original INF names from the driver package list and signer data from a background task. Each
 * device's published INF name is the key that joins it to both the package list and the signer
 * map. Reg and Prop read native properties in two calls: first the size, then a buffer of that
 * size. Every WMI query goes through Wmi, which swallows failures, so a missing class only leaves
 * its own fields empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using LanmeLio.Kit;
using Microsoft.Win32;

namespace LanmeLio.DriverInspector
{
    /// <summary>
    /// Reads every present device and its driver from Windows: SetupAPI, or WMI's Win32_PnPEntity
    /// when SetupAPI lists nothing. Device instance IDs are never kept (they can hold serial
    /// numbers).
    /// </summary>
    internal static class Scanner
    {
        // DEVPKEY_Device_ProblemCode is pid 3 of the first; the second holds DEVPKEY_Device_DriverDate
        // (2), DriverVersion (3), DriverInfPath (5) and DriverProvider (9).
        static readonly Guid DeviceKeys = new Guid("4340a6c5-93fa-4706-972c-7b648008a5a7");
        static readonly Guid DriverKeys = new Guid("a8b865dd-2e3d-4094-ad97-e593a70c75d6");
        /// <summary>
        /// Counted from the moment the device scan and package listing are done, not from when the
        /// signer task starts, so the query can get more than ten seconds in all.
        /// </summary>
        static readonly TimeSpan SignerWait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// The order of steps matters. The signer task starts first so that it overlaps the scan.
        /// Devices are read before Machine and the package map. The join loop runs last because it
        /// needs all three. Elapsed covers the whole run, including the signer wait.
        /// </summary>
        public static Snapshot Collect()
        {
            Stopwatch clock = Stopwatch.StartNew();
            // Win32_PnPSignedDriver often takes seconds, so it runs beside the scan and counts only
            // if it answers within SignerWait after the scan.
            Task<Dictionary<string, Tuple<bool?, string>>> signers = Task.Run(() => Signers());
            var s = new Snapshot { Source = "Windows SetupAPI" };
            FromSetupApi(s.Devices);
            // An invalid device set and an empty one both reach this branch; WMI then fills the
            // same list, and Source records which path was taken.
            if (s.Devices.Count == 0)
            {
                s.Source = "Windows WMI (SetupAPI listed no devices)";
                FromWmi(s.Devices);
            }
            s.Machine = Machine(s);

            // Maps a published name such as oem10.inf to the package's original INF name, compared
            // without regard to case. When two packages share a published name, the later one
            // wins. If the Windows INF folder is missing, the map stays empty and DriverPackages
            // keeps its default.
            var originals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF")))
            {
                List<DriverPackage> packages = DriverBackup.Packages();
                s.DriverPackages = packages.Count;
                foreach (DriverPackage p in packages) originals[p.Published] = p.Original;
            }
            // A task still running after SignerWait is not waited for any further, and a failed
            // query also returns null. Either way, HasSignerInfo is false and Signed and Signer
            // stay unset on every device.
            Dictionary<string, Tuple<bool?, string>> signed = signers.Wait(SignerWait) ? signers.Result : null;
            s.HasSignerInfo = signed != null;
            foreach (DeviceRecord d in s.Devices)
            {
                // IDs are sanitized for every device before the InfName check below, including
                // devices that have no driver.
                d.HardwareIds = IdDb.SanitizeAll(d.HardwareIds);
                d.CompatibleIds = IdDb.SanitizeAll(d.CompatibleIds);
                // FromWmi never sets InfName, so devices found through WMI skip both lookups.
                if (d.InfName == null) continue;
                string original;
                Tuple<bool?, string> sig;
                if (originals.TryGetValue(d.InfName, out original)) d.InfOriginal = original;
                if (signed != null && signed.TryGetValue(d.InfName, out sig)) { d.Signed = sig.Item1; d.Signer = sig.Item2; }
            }
            // Checks the current token for the Administrators role, so under UAC an unelevated
            // administrator gives false.
            using (WindowsIdentity me = WindowsIdentity.GetCurrent())
                s.Elevated = new WindowsPrincipal(me).IsInRole(WindowsBuiltInRole.Administrator);
            s.Elapsed = clock.Elapsed;
            return s;
        }

        /// <summary>The driver store path of a published package's .inf (oem12.inf), or null.</summary>
        public static string StoreLocation(string published)
        {
            // The path is built under the INF directory of the Windows folder. The 1024-character
            // buffer sets a limit: any failure of the call, including a longer result, gives null.
            string inf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", published);
            var path = new StringBuilder(1024);
            int size;
            return DevNative.SetupGetInfDriverStoreLocationW(inf, IntPtr.Zero, null, path, path.Capacity, out size)
                ? path.ToString() : null;
        }

        /// <summary>
        /// Opens one device information set holding every present device of every class and appends
        /// one DeviceRecord per device. The using block releases the set.
        /// </summary>
        static void FromSetupApi(List<DeviceRecord> list)
        {
            using (DevInfoHandle set = DevNative.SetupDiGetClassDevsW(IntPtr.Zero, null, IntPtr.Zero,
                       DevNative.DIGCF_PRESENT | DevNative.DIGCF_ALLCLASSES))
            {
                // An invalid set leaves the list untouched, which Collect treats as no devices.
                if (set.IsInvalid) return;
                // SetupDiEnumDeviceInfo fills this struct only when cbSize equals its size. The
                // same struct is reused for every index.
                var data = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA)) };
                // Enumeration ends at the first index the call rejects, which is one past the last
                // device.
                for (int i = 0; DevNative.SetupDiEnumDeviceInfo(set, i, ref data); i++)
                {
                    // The problem code is read as a 32-bit int and the date as a 64-bit FILETIME.
                    // When either property is missing, Problem is 0 and DriverDate is null.
                    byte[] problem = Prop(set, data, DeviceKeys, 3), date = Prop(set, data, DriverKeys, 2);
                    // The description also serves as Name when the device has no friendly name.
                    string desc = Text(Reg(set, data, DevNative.SPDRP_DEVICEDESC));
                    list.Add(new DeviceRecord
                    {
                        Name = Text(Reg(set, data, DevNative.SPDRP_FRIENDLYNAME)) ?? desc,
                        Description = desc,
                        ClassName = Text(Reg(set, data, DevNative.SPDRP_CLASS)),
                        ClassDescription = ClassDescription(data.ClassGuid),
                        Manufacturer = Text(Reg(set, data, DevNative.SPDRP_MFG)),
                        Enumerator = Text(Reg(set, data, DevNative.SPDRP_ENUMERATOR_NAME)),
                        Service = Text(Reg(set, data, DevNative.SPDRP_SERVICE)),
                        HardwareIds = Strings(Reg(set, data, DevNative.SPDRP_HARDWAREID)),
                        CompatibleIds = Strings(Reg(set, data, DevNative.SPDRP_COMPATIBLEIDS)),
                        Problem = problem == null ? 0 : BitConverter.ToInt32(problem, 0),
                        DriverProvider = Text(Prop(set, data, DriverKeys, 9)),
                        DriverVersion = Text(Prop(set, data, DriverKeys, 3)),
                        // A FILETIME at midnight UTC of the INF's DriverVer date.
                        DriverDate = date == null ? (DateTime?)null : DateTime.FromFileTimeUtc(BitConverter.ToInt64(date, 0)).Date,
                        InfName = Text(Prop(set, data, DriverKeys, 5)),
                    });
                }
            }
        }

        /// <summary>
        /// Fills the same fields as FromSetupApi except the driver ones, which this query does not
        /// ask for, so DriverProvider, DriverVersion, DriverDate and InfName stay null.
        /// </summary>
        static void FromWmi(List<DeviceRecord> list)
        {
            Wmi("SELECT Name, Description, PNPClass, ClassGuid, Manufacturer, Service, HardwareID, CompatibleID, "
                + "ConfigManagerErrorCode, PNPDeviceID FROM Win32_PnPEntity", o =>
            {
                // Only the enumerator is taken from the instance ID, the part before the first '\'.
                string id = o["PNPDeviceID"] as string ?? String.Empty;
                // ClassGuid arrives as text. A missing or unparsable value gives no class
                // description.
                Guid g;
                // "USB\VID_8087&PID_0026\5&1" gives the enumerator "USB". An ID with no backslash,
                // or one that starts with a backslash, gives null. Convert.ToInt32 turns a missing
                // error code into 0.
                list.Add(new DeviceRecord
                {
                    Name = Str(o, "Name"),
                    Description = Str(o, "Description"),
                    ClassName = Str(o, "PNPClass"),
                    ClassDescription = Guid.TryParse(o["ClassGuid"] as string, out g) ? ClassDescription(g) : null,
                    Manufacturer = Str(o, "Manufacturer"),
                    Enumerator = id.IndexOf('\\') > 0 ? id.Substring(0, id.IndexOf('\\')) : null,
                    Service = Str(o, "Service"),
                    HardwareIds = o["HardwareID"] as string[],
                    CompatibleIds = o["CompatibleID"] as string[],
                    Problem = Convert.ToInt32(o["ConfigManagerErrorCode"]),
                });
            });
        }

        /// <summary>Signature of each driver package by INF name; null when WMI failed.</summary>
        static Dictionary<string, Tuple<bool?, string>> Signers()
        {
            // When several drivers report the same INF, the last row returned wins. Rows with an
            // empty INF name are skipped.
            var map = new Dictionary<string, Tuple<bool?, string>>(StringComparer.OrdinalIgnoreCase);
            // The map is returned only when the whole query succeeds. A query that fails part way
            // gives null, even though some rows were already added.
            return Wmi("SELECT InfName, IsSigned, Signer FROM Win32_PnPSignedDriver", o =>
            {
                string inf = Str(o, "InfName");
                if (!String.IsNullOrEmpty(inf)) map[inf] = Tuple.Create(o["IsSigned"] as bool?, Str(o, "Signer"));
            }) ? map : null;
        }

        /// <summary>
        /// Fills MachineInfo from the registry and five independent WMI queries, and a failed query
        /// leaves only its own fields at their defaults. It also writes the board maker and product
        /// straight onto the snapshot.
        /// </summary>
        static MachineInfo Machine(Snapshot s)
        {
            var m = new MachineInfo
            {
                Is64BitOs = Environment.Is64BitOperatingSystem,
                OsDisplayVersion = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion", null) as string,
            };
            Wmi("SELECT Manufacturer, Model, SystemFamily, SystemSKUNumber, PCSystemType, TotalPhysicalMemory FROM Win32_ComputerSystem", o =>
            {
                m.Manufacturer = Str(o, "Manufacturer");
                m.Model = Str(o, "Model");
                m.Family = Str(o, "SystemFamily");
                m.ProductCode = Str(o, "SystemSKUNumber");
                m.IsLaptop = Convert.ToInt32(o["PCSystemType"]) == 2;   // 2 = mobile
                // A missing value becomes 0 through Convert.ToInt64.
                m.TotalRamBytes = Convert.ToInt64(o["TotalPhysicalMemory"]);
            });
            Wmi("SELECT Caption, Version, BuildNumber FROM Win32_OperatingSystem", o =>
            {
                m.OsName = Str(o, "Caption");
                m.OsVersion = Str(o, "Version");
                int build;
                if (int.TryParse(Str(o, "BuildNumber"), out build)) m.OsBuild = build;
            });
            // The query returns one row per processor. The first name is kept, and cores and
            // threads are summed, so two rows of 8 cores give CpuCores 16.
            Wmi("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor", o =>
            {
                m.CpuName = m.CpuName ?? Str(o, "Name");
                m.CpuCores += Convert.ToInt32(o["NumberOfCores"]);
                m.CpuThreads += Convert.ToInt32(o["NumberOfLogicalProcessors"]);
            });
            // Any row at all means a battery. No rows, or a failed query, leaves HasBattery false.
            Wmi("SELECT Name FROM Win32_Battery", o => m.HasBattery = true);
            // If several boards are returned, the last one's values remain.
            Wmi("SELECT Manufacturer, Product FROM Win32_BaseBoard", o =>
            {
                s.BoardMaker = Str(o, "Manufacturer");
                s.BoardProduct = Str(o, "Product");
            });
            return m;
        }

        /// <summary>
        /// Runs one WMI query; false when it failed. WMI fails in many ways (service stopped, access
        /// denied, a class or property this Windows lacks, not implemented under Mono), and a failed
        /// query leaves empty only what it would have filled.
        /// </summary>
        static bool Wmi(string query, Action<ManagementBaseObject> each)
        {
            // Every exception is caught, including those thrown by the callback. A bad row
            // therefore ends the query with false after the earlier rows were already handled.
            try
            {
                using (var searcher = new ManagementObjectSearcher(query))
                using (ManagementObjectCollection found = searcher.Get())
                    foreach (ManagementBaseObject o in found) using (o) each(o);
                return true;
            }
            catch (Exception) { return false; }
        }

        static string Str(ManagementBaseObject o, string name)
        {
            // Non-string values such as numbers give null rather than their text, and strings are
            // trimmed.
            return (o[name] as string)?.Trim();
        }

        /// <summary>
        /// The strings of a REG_MULTI_SZ buffer (UTF-16, each ended by a NUL, the list by an empty
        /// string); a REG_SZ buffer gives its one string. Null gives none.
        /// </summary>
        static string[] Strings(byte[] buffer)
        {
            if (buffer == null) return new string[0];
            // Decodes the buffer as UTF-16, splits it on NUL and stops at the first empty piece,
            // so "A\0B\0\0" gives A and B.
            return Encoding.Unicode.GetString(buffer).Split('\0').TakeWhile(x => x.Length > 0).ToArray();
        }

        static string Text(byte[] buffer)
        {
            // Gives the first string, or null for a null or empty buffer.
            return Strings(buffer).FirstOrDefault();
        }

        static string ClassDescription(Guid cls)
        {
            // A description longer than 256 characters makes the call fail, which gives null.
            var text = new StringBuilder(256);
            int size;
            return DevNative.SetupDiGetClassDescriptionW(ref cls, text, text.Capacity, out size) ? text.ToString() : null;
        }

        /// <summary>A device registry property (SPDRP_*), or null when the device has none.</summary>
        static byte[] Reg(DevInfoHandle set, SP_DEVINFO_DATA data, int property)
        {
            int type, size;
            // This first call passes no buffer and only asks for the size. Any result other than
            // failing with ERROR_INSUFFICIENT_BUFFER means there is nothing to read.
            if (DevNative.SetupDiGetDeviceRegistryPropertyW(set, ref data, property, out type, null, 0, out size)
                || Marshal.GetLastWin32Error() != DevNative.ERROR_INSUFFICIENT_BUFFER) return null;
            var buffer = new byte[size];
            return DevNative.SetupDiGetDeviceRegistryPropertyW(set, ref data, property, out type, buffer, size, out size) ? buffer : null;
        }

        /// <summary>A device property (DEVPKEY), or null when the device has none.</summary>
        static byte[] Prop(DevInfoHandle set, SP_DEVINFO_DATA data, Guid fmtid, int pid)
        {
            // This is the same size-then-read pattern as Reg, but the property is addressed by
            // format GUID and property ID rather than by an SPDRP code.
            var key = new DEVPROPKEY { fmtid = fmtid, pid = pid };
            int type, size;
            if (DevNative.SetupDiGetDevicePropertyW(set, ref data, ref key, out type, null, 0, out size, 0)
                || Marshal.GetLastWin32Error() != DevNative.ERROR_INSUFFICIENT_BUFFER) return null;
            var buffer = new byte[size];
            return DevNative.SetupDiGetDevicePropertyW(set, ref data, ref key, out type, buffer, size, out size, 0) ? buffer : null;
        }
    }
}
