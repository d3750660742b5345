using System;
using System.Linq;

namespace LanmeLio.Kit
{
    /// <summary>What the PC is, as its firmware (SMBIOS) and Windows describe it. Names hardware, never the person.</summary>
    public sealed class MachineInfo
    {
        public string Manufacturer     { get; set; }   // SMBIOS system maker, e.g. "ASUSTeK COMPUTER INC."
        public string Model            { get; set; }   // SMBIOS product name
        public string Family           { get; set; }
        public string ProductCode      { get; set; }
        public bool   IsLaptop         { get; set; }
        public bool   HasBattery       { get; set; }
        public string OsName           { get; set; }
        public string OsVersion        { get; set; }
        public int    OsBuild          { get; set; }
        public string OsDisplayVersion { get; set; }
        public bool   Is64BitOs        { get; set; }
        public string CpuName          { get; set; }
        public int    CpuCores         { get; set; }
        public int    CpuThreads       { get; set; }
        public long   TotalRamBytes    { get; set; }

        /// <summary>Short maker name: "ASUS", "Dell", "Acer"; null when unknown.</summary>
        public string Maker { get { return CleanMaker(Manufacturer); } }

        /// <summary>The model as a buyer knows it: the product name, else the family.</summary>
        public string FriendlyModel { get { return Useful(Model) ?? Useful(Family); } }

        /// <summary>"Acer Nitro 5 AN515-55", or "This PC" when the firmware names nothing.</summary>
        public string DisplayName
        {
            get
            {
                string maker = Maker, model = FriendlyModel;
                if (model == null) return maker ?? "This PC";
                if (maker == null || model.StartsWith(maker + " ", StringComparison.OrdinalIgnoreCase)) return model;
                return maker + " " + model;
            }
        }

        public bool IsVirtualMachine
        {
            get
            {
                string s = ((Manufacturer ?? "") + " " + (Model ?? "") + " " + (Family ?? "")).ToUpperInvariant();
                return new[] { "VMWARE", "VIRTUALBOX", "INNOTEK", "QEMU", "KVM", "XEN", "PARALLELS", "VIRTUAL MACHINE", "BOCHS" }
                    .Any(v => s.Contains(v));
            }
        }

        static readonly string[] Placeholders = {
            "To be filled by O.E.M.", "Default string", "System Product Name", "System manufacturer",
            "System Version", "Not Applicable", "Not Specified", "None", "N/A", "O.E.M.", "OEM",
            "Undefined", "Unknown", "Type1ProductConfigId", "x.x", "0", "123456789"
        };

        /// <summary>The text, trimmed, or null when it is blank or a firmware placeholder.</summary>
        public static string Useful(string s)
        {
            if (s == null) return null;
            s = s.Trim();
            if (s.Length == 0 || Placeholders.Any(p => s.Equals(p, StringComparison.OrdinalIgnoreCase))) return null;
            return s;
        }

        static readonly string[][] Makers = {
            new[] { "ASUSTEK", "ASUS" }, new[] { "ASUS", "ASUS" }, new[] { "HEWLETT", "HP" }, new[] { "HP", "HP" },
            new[] { "DELL", "Dell" }, new[] { "LENOVO", "Lenovo" }, new[] { "ACER", "Acer" },
            new[] { "MICRO-STAR", "MSI" }, new[] { "MSI", "MSI" }, new[] { "GIGABYTE", "Gigabyte" },
            new[] { "ASROCK", "ASRock" }, new[] { "MICROSOFT", "Microsoft" }, new[] { "SAMSUNG", "Samsung" },
            new[] { "TOSHIBA", "Toshiba" }, new[] { "DYNABOOK", "Dynabook" }, new[] { "FUJITSU", "Fujitsu" },
            new[] { "APPLE", "Apple" }, new[] { "RAZER", "Razer" }, new[] { "HUAWEI", "Huawei" },
            new[] { "XIAOMI", "Xiaomi" }, new[] { "MEDION", "Medion" }, new[] { "BIOSTAR", "Biostar" },
        };

        static readonly string[] Suffixes = {
            " COMPUTER INC.", " COMPUTER INC", " INC.", " INC", " CORPORATION", " CORP.", " CO., LTD.", " CO.,LTD.",
            " CO., LTD", " LTD.", " LTD", " GMBH", " LIMITED", " TECHNOLOGY", " INTERNATIONAL"
        };

        /// <summary>"ASUSTeK COMPUTER INC." gives "ASUS"; unknown makers lose their company suffix.</summary>
        public static string CleanMaker(string s)
        {
            s = Useful(s);
            if (s == null) return null;
            string up = s.ToUpperInvariant();
            foreach (string[] m in Makers)
                if (up == m[0] || up.StartsWith(m[0] + " ", StringComparison.Ordinal)
                    || up.StartsWith(m[0] + "-", StringComparison.Ordinal) || up.StartsWith(m[0] + ",", StringComparison.Ordinal))
                    return m[1];
            bool cut = true;
            while (cut)
            {
                cut = false;
                foreach (string x in Suffixes)
                    if (s.Length > x.Length && s.ToUpperInvariant().EndsWith(x, StringComparison.Ordinal))
                    { s = s.Substring(0, s.Length - x.Length).TrimEnd(' ', ','); cut = true; }
            }
            return Useful(s);
        }
    }
}
