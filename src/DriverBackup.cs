using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LanmeLio.DriverInspector
{
    /// <summary>
    /// Original and StoreFolder stay null when Scanner.StoreLocation finds no store entry for the
    /// published name.
    /// </summary>
    internal sealed class DriverPackage
    {
        /// <summary>The name it has on this PC, e.g. oem12.inf.</summary>
        public string Published { get; set; }
        /// <summary>Its real name, e.g. e1d65x64.inf — null if it can't be tied back to one.</summary>
        public string Original { get; set; }
        /// <summary>The folder it sits in under Windows\System32\DriverStore\FileRepository.</summary>
        public string StoreFolder { get; set; }
    }

    internal sealed class BackupResult
    {
        public int Total { get; set; }
        public int Exported { get; set; }
        public int Failed { get; set; }
        public bool Cancelled { get; set; }
        public bool UsedElevation { get; set; }
        public string Folder { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// Windows itself can put every driver package it has in one folder via
    /// "pnputil /export-driver *". This only wraps that, and makes sure the export
    /// happened at all: on a normal install pnputil refuses without administrator
    /// rights, so an elevated run is started when the first exports are refused.
    /// </summary>
    internal static class DriverBackup
    {
        public static string PnputilPath()
        {
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // A 32-bit process is redirected to SysWOW64 on a 64-bit install, so
            // Sysnative is used there to reach the real System32\pnputil.exe.
            string sys = Environment.Is64BitProcess || !Environment.Is64BitOperatingSystem
                ? Path.Combine(win, "System32")
                : Path.Combine(win, "Sysnative");
            return Path.Combine(sys, "pnputil.exe");
        }

        public static List<DriverPackage> Packages()
        {
            var list = new List<DriverPackage>();
            string[] files;
            try
            {
                // Only the published oemN.inf names are listed, so packages without one are not
                // backed up.
                files = Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF"), "oem*.inf");
            }
            catch (IOException) { return list; }
            catch (UnauthorizedAccessException) { return list; }
            foreach (string f in files)
            {
                var p = new DriverPackage { Published = Path.GetFileName(f) };
                string store = Scanner.StoreLocation(p.Published);
                if (store != null)
                {
                    p.Original = Path.GetFileName(store);
                    // This takes the name of the folder that holds the store .inf, not the full
                    // path.
                    p.StoreFolder = Path.GetFileName(Path.GetDirectoryName(store));
                }
                list.Add(p);
            }
            // Sorting by number puts oem2.inf before oem10.inf, which a plain string sort would
            // not.
            return list.OrderBy(p => Number(p.Published)).ToList();
        }

        private static int Number(string published)
        {
            Match m = Regex.Match(published ?? string.Empty, @"\d+");
            int n;
            // Names with no digits, or digits too large for an int, sort last.
            return m.Success && int.TryParse(m.Value, out n) ? n : int.MaxValue;
        }

        public static string NewFolder(string parent)
        {
            // The name uses the local date. On a clash, " (2)" up to " (999)" is tried; past that,
            // the last candidate is returned even if it exists.
            string name = "Driver backup " + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string path = Path.Combine(parent, name);
            for (int n = 2; (Directory.Exists(path) || File.Exists(path)) && n < 1000; n++)
                path = Path.Combine(parent, name + " (" + n.ToString(CultureInfo.InvariantCulture) + ")");
            return path;
        }

        /// <summary>
        /// Exports every package pnputil knows about. <paramref name="progress"/>
        /// reports (done, total, message); when elevation was needed there is no
        /// per-package message, only a running count of exported folders.
        /// </summary>
        public static BackupResult Run(string folder, bool elevated, Action<int, int, string> progress)
        {
            var r = new BackupResult { Folder = folder };
            List<DriverPackage> packages = Packages();
            r.Total = packages.Count;

            Directory.CreateDirectory(folder);
            string tool = PnputilPath();
            if (!File.Exists(tool))
            {
                r.Error = "pnputil.exe was not found in Windows.";
                return r;
            }

            // One package per call, so a single package Windows refuses to export
            // costs just that package rather than the whole backup.
            for (int i = 0; i < packages.Count; i++)
            {
                DriverPackage p = packages[i];
                progress(i, packages.Count, p.Original ?? p.Published);
                // Each package gets its own subfolder, named after its store folder or else its
                // published name, with invalid file-name characters replaced by '_'.
                string dest = Path.Combine(folder, SafeFolder(p.StoreFolder ?? p.Published));
                Directory.CreateDirectory(dest);
                int code = RunHidden(tool, "/export-driver " + p.Published + " " + Quote(dest));
                // Exit code 0 alone is not counted as success: at least one .inf must have landed
                // in the folder.
                if (code == 0 && HasFiles(dest)) r.Exported++;
                else
                {
                    // This removes the folder only if it is still empty, so a failed package
                    // leaves nothing behind.
                    TryDeleteEmpty(dest);
                    r.Failed++;
                    // When the first two packages both fail, this run lacks the rights
                    // to export, so the whole export is retried elevated. With a single
                    // package, its failure alone decides.
                    if (!elevated && r.Exported == 0 && (i == 1 || packages.Count == 1))
                    {
                        // Failed is reset because the elevated run recounts everything from the
                        // folder contents. Exported is already 0 here.
                        r.Failed = 0;
                        return RunElevated(tool, folder, r, progress);
                    }
                }
            }
            progress(packages.Count, packages.Count, null);
            return r;
        }

        /// <summary>
        /// "runas" needs UseShellExecute, so output can't be redirected. Progress and the final
        /// counts come from counting what appears in the folder.
        /// </summary>
        private static BackupResult RunElevated(string tool, string folder, BackupResult r, Action<int, int, string> progress)
        {
            r.UsedElevation = true;
            var psi = new ProcessStartInfo(tool, "/export-driver * " + Quote(folder))
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            Process p;
            try { p = Process.Start(psi); }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // 1223 = the administrator prompt was cancelled.
                if (ex.NativeErrorCode == 1223) r.Cancelled = true;
                else r.Error = ex.Message;
                return r;
            }
            if (p == null) { r.Error = "pnputil did not start."; return r; }
            using (p)
            {
                while (!p.WaitForExit(500))
                    progress(Math.Min(r.Total, CountPackages(folder)), r.Total, null);
            }
            r.Exported = CountPackages(folder);
            // For example, Total 40 with 37 exported folders gives 3 failed; the Max keeps it from
            // going negative if more folders appear than were listed.
            r.Failed = Math.Max(0, r.Total - r.Exported);
            progress(r.Total, r.Total, null);
            return r;
        }

        private static int RunHidden(string tool, string args)
        {
            var psi = new ProcessStartInfo(tool, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            };
            try
            {
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return -1;
                    // Draining stdout before WaitForExit keeps a full output pipe from blocking
                    // the child while this process waits on it.
                    p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch (System.ComponentModel.Win32Exception) { return -1; }
            catch (InvalidOperationException) { return -1; }
        }

        public static int CountPackages(string folder)
        {
            try
            {
                if (!Directory.Exists(folder)) return 0;
                // Subfolders that hold an .inf are counted first. If there are none, loose .inf
                // files in the folder itself are counted instead.
                int n = Directory.GetDirectories(folder).Count(HasFiles);
                return n > 0 ? n : Directory.GetFiles(folder, "*.inf").Length;
            }
            catch (IOException) { return 0; }
            catch (UnauthorizedAccessException) { return 0; }
        }

        private static bool HasFiles(string dir)
        {
            try { return Directory.EnumerateFiles(dir, "*.inf").Any(); }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        private static void TryDeleteEmpty(string dir)
        {
            try { if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static string SafeFolder(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }

        private static string Quote(string path)
        {
            // A trailing backslash before the closing quote would be read as an escaped quote on
            // the command line. For example, C:\B\ becomes "C:\B".
            return "\"" + path.TrimEnd('\\') + "\"";
        }
    }
}
