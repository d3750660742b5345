/*
 * Keeps the last backup as three lines in a text file under local application data: a round-trip
 * timestamp, the package count and the folder path. Load returns null when the file is missing,
 * has fewer than three lines, fails to parse, or can't be read. Save writes the same three lines
 * in the same order and logs any I/O or access error instead of throwing. Friendly shortens a path
 * for display.
 */
using System;
using System.Globalization;
using System.IO;
using LanmeLio.Kit;

namespace LanmeLio.DriverInspector
{
    /// <summary>
    /// The date and place of the last backup this PC had, kept outside the backup
    /// folder itself so the record survives the folder being moved, renamed or
    /// copied to another drive.
    /// </summary>
    internal static class BackupStore
    {
        /// <summary>
        /// The path is rebuilt on each access and depends only on the user's local app data folder.
        /// </summary>
        private static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanmeLio", "DriverInspector", "last-backup.txt"); }
        }

        public static BackupRecord Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                string[] lines = File.ReadAllLines(FilePath);
                DateTime when;
                int n;
                // The "o" format written by Save, read with RoundtripKind, keeps the DateTime
                // kind. Lines past the third are ignored.
                if (lines.Length < 3 || !DateTime.TryParse(lines[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out when)
                    || !int.TryParse(lines[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return null;
                return new BackupRecord { When = when, Packages = n, Folder = lines[2] };
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        public static void Save(BackupRecord r)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // The line order must match what Load expects: time, count, folder.
                File.WriteAllLines(FilePath, new[] { r.When.ToString("o", CultureInfo.InvariantCulture), r.Packages.ToString(CultureInfo.InvariantCulture), r.Folder });
            }
            catch (IOException ex) { KitProgram.LogError(ex); }
            catch (UnauthorizedAccessException ex) { KitProgram.LogError(ex); }
        }

        /// <summary>
        /// For example, with Documents at C:\Users\me\Documents, the path
        /// C:\Users\me\Documents\Driver backup becomes "Documents\Driver backup". A path elsewhere
        /// under the profile loses only the profile prefix. The required trailing backslash stops a
        /// sibling folder that shares the prefix from matching, and a path equal to either folder
        /// is returned unchanged.
        /// </summary>
        public static string Friendly(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(docs) && path.StartsWith(docs + "\\", StringComparison.OrdinalIgnoreCase))
                return "Documents\\" + path.Substring(docs.Length + 1);
            if (!string.IsNullOrEmpty(profile) && path.StartsWith(profile + "\\", StringComparison.OrdinalIgnoreCase))
                return path.Substring(profile.Length + 1);
            return path;
        }
    }
}
