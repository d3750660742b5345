/*
 * Tests DriverBackup and BackupStore against a prepared Windows folder tree copied into a fresh
 * temporary folder. The constructor copies the tree, makes its pnputil.exe runnable and sets the
 * copy as the working folder. Dispose restores the working folder and XDG_DATA_HOME, then deletes
 * the temporary tree. These are process-wide changes, so the tests depend on the assembly-wide
 * switch that stops them running in parallel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace LanmeLio.DriverInspector.Tests
{
    /// <summary>
    /// The driver backup, run on a copy of the stand-in Windows folder (stubs/windows) as the
    /// working folder: under Mono the Windows folder is "", so INF\ and System32\pnputil.exe are
    /// looked up relative to it.
    /// </summary>
    public sealed class BackupTests : IDisposable
    {
        /// <summary>
        /// Saved so that Dispose can put it back.
        /// </summary>
        private readonly string oldDir = Directory.GetCurrentDirectory();
        /// <summary>
        /// Dispose restores this value; a null here is restored as unset.
        /// </summary>
        private readonly string oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        /// <summary>
        /// The name is unique per test instance, so no two tests share files.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "di-backup-" + Guid.NewGuid().ToString("N"));
        private readonly string win;

        public BackupTests()
        {
            // Walks up from the build output folder until it reaches a folder that contains stubs.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root);
            win = Path.Combine(temp, "windows");
            Copy(Path.Combine(root, "stubs", "windows"), win);
            // File.Copy may drop the run bit that the stand-in pnputil.exe needs.
            var chmod = new ProcessStartInfo("chmod", "+x \"" + Path.Combine(win, "System32", "pnputil.exe") + "\"") { UseShellExecute = false };
            // Waits for chmod to finish, so the run bit is set before any test starts pnputil.
            using (Process p = Process.Start(chmod)) p.WaitForExit();
            Directory.SetCurrentDirectory(win);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(oldDir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData);
            // An IOException here is ignored, so a locked leftover file does not fail the test;
            // other exceptions still propagate.
            try { Directory.Delete(temp, true); } catch (IOException) { }
        }

        /// <summary>
        /// Copies files first, then recurses into each subfolder. The target starts empty, so
        /// File.Copy never meets an existing file.
        /// </summary>
        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
        }

        [Fact]
        public void BackupExportsEveryPackageAndItsRecordIsKept()
        {
            string folder = DriverBackup.NewFolder(temp);
            var seen = new List<string>();
            // The progress callback receives done, all and the current package name. Only non-null
            // names are recorded, so seen holds the export order.
            BackupResult r = DriverBackup.Run(folder, false, (done, all, current) => { if (current != null) seen.Add(current); });

            Assert.Null(r.Error);
            Assert.False(r.UsedElevation);
            Assert.Equal(4, r.Exported);
            Assert.Equal(0, r.Failed);
            // Export follows the published numbers oem2, oem5, oem10 and oem14, which is the order
            // the next test checks.
            Assert.Equal(new[] { "rt640x64.inf", "ibtusb.inf", "nvhda.inf", "syntp.inf" }, seen);
            // Each package goes into a folder named after its driver store folder. Inside it, the
            // INF is byte-for-byte the published oem10.inf under its original name.
            string package = Path.Combine(folder, "nvhda.inf_amd64_a41c7e2d9b3f6058");
            Assert.Equal(File.ReadAllBytes(Path.Combine(win, "INF", "oem10.inf")), File.ReadAllBytes(Path.Combine(package, "nvhda.inf")));
            Assert.True(File.Exists(Path.Combine(package, "nvhda.cat")));

            // Under Mono, LocalApplicationData follows XDG_DATA_HOME, so the user's own record is
            // left alone.
            string data = Path.Combine(temp, "data");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            // A local time with whole seconds, which must come back with the same ticks after
            // saving and loading.
            var when = new DateTime(2026, 12, 15, 10, 30, 5, DateTimeKind.Local);
            BackupStore.Save(new BackupRecord { When = when, Packages = r.Exported, Folder = folder });
            Assert.True(File.Exists(Path.Combine(data, "LanmeLio", "DriverInspector", "last-backup.txt")));
            BackupRecord back = BackupStore.Load();
            Assert.Equal(when, back.When);
            Assert.Equal(4, back.Packages);
            Assert.Equal(folder, back.Folder);
        }

        [Fact]
        public void PackagesAreOrderedByNumberAndTiedToTheirStoreFolders()
        {
            List<DriverPackage> list = DriverBackup.Packages();
            // Sorting by number puts oem10 after oem5, which a plain string sort would not.
            Assert.Equal(new[] { "oem2.inf", "oem5.inf", "oem10.inf", "oem14.inf" }, list.Select(p => p.Published));
            // list[3] is oem14.inf; its store folder and original INF name come from the copied
            // tree.
            Assert.Equal("syntp.inf_amd64_5b2e8f1c7d4a9063", list[3].StoreFolder);
            Assert.Equal("syntp.inf", list[3].Original);
        }

        [Fact]
        public void NewFolderSkipsNamesAlreadyTaken()
        {
            string first = DriverBackup.NewFolder(temp);
            Assert.Equal("Driver backup " + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Path.GetFileName(first));
            Directory.CreateDirectory(first);
            string second = DriverBackup.NewFolder(temp);
            // A taken directory name gets the suffix " (2)". Below, a plain file named " (2)" also
            // counts as taken, which gives " (3)".
            Assert.Equal(first + " (2)", second);
            File.WriteAllText(second, "a file by that name");
            Assert.Equal(first + " (3)", DriverBackup.NewFolder(temp));
        }

        [Fact]
        public void CountsSubfoldersWithAnInfElseLooseInfFiles()
        {
            string folder = Path.Combine(temp, "count");
            // A folder that does not exist counts as 0 rather than throwing.
            Assert.Equal(0, DriverBackup.CountPackages(folder));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "loose1.inf"), "");
            File.WriteAllText(Path.Combine(folder, "loose2.inf"), "");
            // With no subfolders, the loose .inf files are counted, which gives 2.
            Assert.Equal(2, DriverBackup.CountPackages(folder));
            Directory.CreateDirectory(Path.Combine(folder, "a"));
            File.WriteAllText(Path.Combine(folder, "a", "a.inf"), "");
            Directory.CreateDirectory(Path.Combine(folder, "b"));
            File.WriteAllText(Path.Combine(folder, "b", "b.cat"), "");
            Directory.CreateDirectory(Path.Combine(folder, "c"));
            // Once subfolders exist, only those holding an .inf count. Folder a counts; b, with
            // only a .cat, and the empty c do not. The loose files are no longer counted either,
            // which gives 1.
            Assert.Equal(1, DriverBackup.CountPackages(folder));
        }

        [Fact]
        public void APackageTheToolRefusesIsCountedAsFailed()
        {
            // Published, but with no copy in the driver store, so pnputil can't export it.
            File.WriteAllText(Path.Combine(win, "INF", "oem20.inf"), "[Version]\r\nClass=Media\r\n");
            string folder = DriverBackup.NewFolder(temp);
            BackupResult r = DriverBackup.Run(folder, false, (done, all, current) => { });

            // The extra INF raises Total to 5 but fails to export, and no folder is left behind
            // for it. CountPackages still sees the 4 packages that did export.
            Assert.Equal(5, r.Total);
            Assert.Equal(4, r.Exported);
            Assert.Equal(1, r.Failed);
            Assert.False(Directory.Exists(Path.Combine(folder, "oem20.inf")));
            Assert.Equal(4, DriverBackup.CountPackages(folder));
        }
    }
}
