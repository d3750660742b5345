using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>Who this program is; set once at start by Program.Main.</summary>
    public static class AppInfo
    {
        public static string ProductName { get; private set; }
        public static string Id          { get; private set; }
        public static string Version     { get; private set; }

        /// <summary>"LanmeLio Driver Inspector 1.0 · lanmelio.com", for footers of saved files.</summary>
        public static string Banner { get { return ProductName + " " + Version + " · lanmelio.com"; } }

        public static void Init(string productName, string id, string version)
        {
            ProductName = productName;
            Id = id;
            Version = version;
        }
    }

    /// <summary>The start of every kit program: command line, the message loop and the error log.</summary>
    public static class KitProgram
    {
        public static int Run(string[] args, Func<string[], Form> create)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (Form window = create(args ?? new string[0])) Application.Run(window);
            return 0;
        }

        public static bool HasFlag(string[] args, string flag)
        {
            return args.Any(a => String.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The value after the option, or null when the option or its value is missing.</summary>
        public static string Option(string[] args, string name)
        {
            for (int i = 0; i < args.Length - 1; i++)
                if (String.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        /// <summary>Appends the error to the program's log under LocalAppData; never throws.</summary>
        public static void LogError(Exception error)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanmeLio", AppInfo.Id ?? "app");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "error.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + AppInfo.Version + Environment.NewLine
                    + error + Environment.NewLine + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }

    public static class Fmt
    {
        /// <summary>"1 device", "3 devices" — invariant digits.</summary>
        public static string Plural(int n, string one, string many)
        {
            return n.ToString(CultureInfo.InvariantCulture) + " " + (n == 1 ? one : many);
        }

        /// <summary>"45 s", "2 min 5 s", "1 h 12 min".</summary>
        public static string Duration(TimeSpan t)
        {
            if (t.TotalHours >= 1) return ((int)t.TotalHours).ToString(CultureInfo.InvariantCulture) + " h " + t.Minutes.ToString(CultureInfo.InvariantCulture) + " min";
            if (t.TotalMinutes >= 1) return ((int)t.TotalMinutes).ToString(CultureInfo.InvariantCulture) + " min " + t.Seconds.ToString(CultureInfo.InvariantCulture) + " s";
            return ((int)Math.Round(t.TotalSeconds)).ToString(CultureInfo.InvariantCulture) + " s";
        }
    }

    public static class Links
    {
        /// <summary>Opens the address in the browser; when no browser answers, tells the user the address.</summary>
        public static void Open(IWin32Window owner, string url)
        {
            try
            {
                using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })) { }
            }
            catch (Exception error) when (error is Win32Exception || error is InvalidOperationException || error is FileNotFoundException)
            {
                MessageBox.Show(owner, "Could not open the browser. The address is:\n\n" + url, AppInfo.ProductName,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }

    /// <summary>Addresses on lanmelio.com. Pairs name hardware only, never the person.</summary>
    public static class SiteLinks
    {
        public const string Site = "https://lanmelio.com";

        public static string Go(string kind, IEnumerable<KeyValuePair<string, string>> pairs)
        {
            string query = String.Join("&", pairs.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
            return Site + "/go/" + Uri.EscapeDataString(kind) + (query.Length > 0 ? "?" + query : String.Empty);
        }

        /// <summary>P("k1", "v1", "k2", "v2") — pairs with an empty value are left out.</summary>
        public static List<KeyValuePair<string, string>> P(params string[] keysAndValues)
        {
            var list = new List<KeyValuePair<string, string>>();
            for (int i = 0; i + 1 < keysAndValues.Length; i += 2)
                if (!String.IsNullOrEmpty(keysAndValues[i + 1]))
                    list.Add(new KeyValuePair<string, string>(keysAndValues[i], keysAndValues[i + 1]));
            return list;
        }

        public static List<KeyValuePair<string, string>> Machine(MachineInfo m)
        {
            return m == null ? P() : P("maker", m.Maker, "model", m.FriendlyModel);
        }
    }
}
