using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.DriverInspector
{
    /// <summary>One device that Windows enumerated, plus the driver (if any) behind it.</summary>
    internal sealed class DeviceRecord
    {
        /// <summary>Drivers older than this are "old enough to check for a newer one".</summary>
        public const int OldYears = 6;

        /// <summary>
        /// Both ID arrays start empty so PrimaryId and Haystack can read Length and Concat them
        /// before any IDs are assigned.
        /// </summary>
        public DeviceRecord() { HardwareIds = new string[0]; CompatibleIds = new string[0]; }

        public string Name         { get; set; }
        public string Description  { get; set; }
        public string ClassName    { get; set; }
        public string ClassDescription { get; set; }   // "Sound, video and game controllers"
        public string Manufacturer { get; set; }
        public string Enumerator   { get; set; }        // bus: PCI, USB, ACPI, BTH, SWD...
        public string Service      { get; set; }

        public string[] HardwareIds  { get; set; }
        public string[] CompatibleIds{ get; set; }

        public int  Problem { get; set; }               // 0 = working; else a CM_PROB_* code
        public bool Hidden  { get; set; }               // phantom / not currently connected

        // --- driver, if one is installed -----------------------------------
        public string    DriverDesc     { get; set; }
        public string    DriverProvider { get; set; }
        public string    DriverVersion  { get; set; }
        public DateTime? DriverDate     { get; set; }
        public string    InfName        { get; set; }
        public string    InfOriginal    { get; set; }    // original inbox name
        public bool?     Signed         { get; set; }    // null = not checked
        public string    Signer         { get; set; }    // HCP = WHQL

        public bool HasDriver
        {
            // A device counts as having a driver when either the INF name or the version is known;
            // one alone is enough.
            get { return !String.IsNullOrEmpty(InfName) || !String.IsNullOrEmpty(DriverVersion); }
        }
        public bool IsMicrosoft
        {
            get { return DriverProvider != null
                         && DriverProvider.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase); }
        }
        public bool IsThirdParty
        {
            // Microsoft-provided drivers never count. An inbox INF counts only when it names a
            // non-Microsoft provider, so an inbox INF with no provider is left out.
            get { return HasDriver && !IsMicrosoft && (!IsInbox || !String.IsNullOrEmpty(DriverProvider)); }
        }
        public bool IsInbox
        {
            // Packages copied into the driver store get oem-prefixed INF names, so any other INF
            // name is treated as inbox. An empty INF name is never inbox.
            get { return !String.IsNullOrEmpty(InfName)
                         && !InfName.StartsWith("oem", StringComparison.OrdinalIgnoreCase); }
        }
        public bool IsDisabled { get { return Problem == 22; } }
        /// <summary>
        /// Disabled is kept apart from errors so the two can be counted and shown separately.
        /// NeedsAttention still covers both.
        /// </summary>
        public bool HasError   { get { return Problem != 0 && !IsDisabled; } }
        /// <summary>
        /// Code 28 counts as unknown even when driver details are recorded. Any other error counts
        /// only when no driver is known.
        /// </summary>
        public bool IsUnknown  { get { return Problem == 28
                                          || (HasError && !HasDriver); } }

        public bool NeedsAttention { get { return Problem != 0; } }

        public bool IsOld(DateTime now)
        {
            // Only third-party drivers dated from year 2000 on can be old. The cutoff compares days: a
            // driver dated exactly six years before today is not old, and one a day earlier is.
            return IsThirdParty && DriverDate.HasValue && DriverDate.Value.Year >= 2000
                   && DriverDate.Value.Date < now.Date.AddYears(-OldYears);
        }

        /// <summary>First hardware ID, else first compatible ID; null when there is none.</summary>
        public string PrimaryId
        {
            get { if (HardwareIds.Length > 0) return HardwareIds[0];
                  return CompatibleIds.Length > 0 ? CompatibleIds[0] : null; }
        }

        IdInfo id;
        /// <summary>
        /// Parsed once on first read, so IDs changed afterwards are not reflected.
        /// </summary>
        public IdInfo Id { get { return id ?? (id = IdDb.Parse(PrimaryId, CompatibleIds)); } }

        DevKind? kind;
        /// <summary>
        /// Cached after the first classification, like Id.
        /// </summary>
        public DevKind Kind { get { return kind ?? (kind = IdDb.Classify(this)).Value; } }

        public string GroupTitle
        {
            get { return String.IsNullOrEmpty(ClassDescription) ? "Other devices" : ClassDescription; }
        }
        public string DisplayName
        {
            get { if (!String.IsNullOrEmpty(Name))        return Name;
                  if (!String.IsNullOrEmpty(Description)) return Description;
                  return "Unknown device"; }
        }

        string haystack;
        public string Haystack
        {
            // Built once and upper-cased with the invariant culture, so searches should upper-case
            // the query the same way. Empty parts are skipped so no double spaces appear.
            get { return haystack ?? (haystack = String.Join(" ",
                new[] { DisplayName, Description, GroupTitle, ClassName, Manufacturer,
                        DriverProvider, DriverVersion, InfName, InfOriginal, Service,
                        Id.VendorName, Id.DeviceName }
                  .Concat(HardwareIds).Concat(CompatibleIds)
                  .Where(s => !String.IsNullOrEmpty(s))).ToUpperInvariant()); }
        }

        public string DateText
        {
            // Invariant ISO form, so exports read and sort the same on every locale.
            get { return DriverDate.HasValue ? DriverDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null; }
        }

        /// <summary>
        /// Order matters. An explicit unsigned result wins over any signer, the WHQL signer is
        /// checked before the Windows signer, and "Signed" is used only for other signers. With no
        /// driver the result is null with a neutral tone.
        /// </summary>
        public string SignatureLabel(out Tone tone)
        {
            tone = Tone.Neutral;
            if (!HasDriver) return null;
            if (Signed.HasValue && Signed.Value == false) { tone = Tone.Warn; return "Unsigned"; }
            string s = Signer ?? String.Empty;
            if (s.IndexOf("Hardware Compatibility Publisher", StringComparison.OrdinalIgnoreCase) >= 0)
            { tone = Tone.Good; return "WHQL"; }
            if (s.StartsWith("Microsoft Windows", StringComparison.OrdinalIgnoreCase))
            { tone = Tone.Neutral; return "Windows"; }
            if (Signed.HasValue && Signed.Value) { tone = Tone.Info; return "Signed"; }
            return null;
        }

        public string PackageText
        {
            get {
                if (String.IsNullOrEmpty(InfName)) return null;
                // The original name is shown only when it differs from the installed name,
                // ignoring case.
                if (!String.IsNullOrEmpty(InfOriginal)
                    && !InfOriginal.Equals(InfName, StringComparison.OrdinalIgnoreCase))
                    return InfName + " (" + InfOriginal + ")";
                return InfName;
            }
        }
    }

    /// <summary>Everything one scan produces.</summary>
    internal sealed class Snapshot
    {
        /// <summary>
        /// Now is taken once, so every old-driver check in one scan uses the same reference time.
        /// -1 means the package count is unknown.
        /// </summary>
        public Snapshot() { Devices = new List<DeviceRecord>(); Now = DateTime.Now; DriverPackages = -1; }

        public List<DeviceRecord> Devices { get; private set; }

        public MachineInfo Machine      { get; set; }
        public string BoardMaker        { get; set; }
        public string BoardProduct      { get; set; }
        public int    DriverPackages    { get; set; }   // -1 = unknown
        public bool   Elevated          { get; set; }
        public bool   Demo              { get; set; }
        public string Source            { get; set; }
        public bool   HasSignerInfo     { get; set; }
        public TimeSpan Elapsed         { get; set; }
        public DateTime Now             { get; set; }

        public IEnumerable<DeviceRecord> Attention
        {
            // Errors come before disabled devices, then devices are sorted by name.
            get { return Devices.Where(d => d.NeedsAttention)
                                .OrderBy(d => d.IsDisabled ? 1 : 0)
                                .ThenBy(d => d.DisplayName, StringComparer.OrdinalIgnoreCase); }
        }

        public int ErrorCount      { get { return Devices.Count(d => d.HasError); } }
        public int DisabledCount   { get { return Devices.Count(d => d.IsDisabled); } }
        public int UnknownCount    { get { return Devices.Count(d => d.IsUnknown); } }
        public int ThirdPartyCount { get { return Devices.Count(d => d.IsThirdParty); } }
        public int OldCount        { get { return Devices.Count(d => d.IsOld(Now)); } }
        /// <summary>
        /// Only drivers explicitly found unsigned count; unchecked ones (null) are not counted.
        /// </summary>
        public int UnsignedCount   { get { return Devices.Count(d => d.HasDriver && d.Signed.HasValue && !d.Signed.Value); } }
        /// <summary>
        /// All devices without a class description fall into the single "Other devices" group.
        /// </summary>
        public int ClassCount      { get { return Devices.Select(d => d.GroupTitle).Distinct(StringComparer.OrdinalIgnoreCase).Count(); } }

        public bool IsLaptop       { get { return Machine != null && Machine.IsLaptop; } }
    }

    /// <summary>A driver backup.</summary>
    internal sealed class BackupRecord
    {
        public DateTime When { get; set; }
        public int Packages { get; set; }
        public string Folder { get; set; }
        public bool Demo { get; set; }
    }

    /// <summary>Who we are fetching drivers for: the PC, or the motherboard.</summary>
    internal sealed class SupportTarget
    {
        public string Maker { get; set; }     // "Dell"
        public string Model { get; set; }     // "Inspiron 15 3510", or an OEM board
        public bool   IsBoard { get; set; }   // DIY build: the motherboard is the thing to name

        /// <summary>"the Dell support page for the Inspiron 15 3510".</summary>
        public string Phrase
        {
            get {
                if (!String.IsNullOrEmpty(Model)) {
                    // With a model but no maker this reads "the maker's support page for ...".
                    string m = Maker ?? "maker's";
                    return "the " + m + " support page for " + (IsBoard ? "your " + Model + " motherboard" : "the " + Model);
                }
                if (!String.IsNullOrEmpty(Maker)) return "the " + Maker + " support page for your PC";
                return "your PC maker's support page";
            }
        }

        /// <summary>Query for a search engine. Names the hardware, never the person.</summary>
        public string Query
        {
            // Null when neither maker nor model is known, so no empty search is offered.
            get { string w = ((Maker ?? String.Empty) + " " + (Model ?? String.Empty)).Trim();
                  return w.Length > 0 ? w + " drivers" : null; }
        }

        public string ShortName
        {
            get { return ((Maker ?? String.Empty) + " " + (Model ?? String.Empty)).Trim(); }
        }

        public static SupportTarget From(Snapshot s)
        {
            var t = new SupportTarget();
            MachineInfo m = s.Machine;
            string product = m == null ? null : m.FriendlyModel;
            string maker   = m == null ? null : m.Maker;

            // The PC model is preferred for laptops, or when no usable board is known. A leading
            // maker name is stripped, so maker "Maker" with product "Maker Model 5" gives model
            // "Model 5".
            if (product != null && (s.IsLaptop || MachineInfo.Useful(s.BoardProduct) == null)) {
                t.Maker = maker;
                t.Model = (maker != null && product.StartsWith(maker + " ", StringComparison.OrdinalIgnoreCase))
                          ? product.Substring(maker.Length + 1) : product;
                return t;
            }
            // Otherwise name the board, falling back to the system maker when the board maker is
            // unusable.
            string board = MachineInfo.Useful(s.BoardProduct);
            if (board != null) {
                t.Maker = MachineInfo.CleanMaker(s.BoardMaker) ?? maker;
                t.Model = board; t.IsBoard = true;
                return t;
            }
            // Nothing usable to name: only the maker is set, so Phrase uses its maker-only form.
            t.Maker = maker;
            return t;
        }
    }

    /// <summary>What a device is, as a buyer would name it; IdDb.Classify decides.</summary>
    internal enum DevKind
    {
        Other, Bluetooth, Wifi, Ethernet, CardReader, Camera, Touchpad, Fingerprint, Keyboard, Mouse,
        Battery, Monitor, Graphics, Audio, Sensor, Printer, Usb, Storage, Chipset, Software
    }

    /// <summary>The filter chips of the device list; All is the default.</summary>
    internal enum DriverFilter { All, Problems, ThirdParty, Microsoft, Old }
}
