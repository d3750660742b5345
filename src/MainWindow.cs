/*
 * Builds the driver report window and keeps it in step with one device snapshot at a time. Start,
 * run when the window is shown, on F5, from Refresh or after a demo toggle, collects a snapshot
 * (real or sample) through RunAsync and hands it to Render, which stores it with its derived
 * support target and last backup record and then refills the cards, which were built once in the
 * constructor, in display order. The fields snap, support, lastBackup and subtitle are shared by
 * rendering, export, backup and the header flash. While backupRunning is set, rescans, demo
 * toggles and second backups are refused. When a report path is given, the first render writes
 * that report and closes the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.DriverInspector {

    /// <summary>
    /// The driver report: stat cards, devices that need attention, suggestions,
    /// the driver list, a hardware ID lookup, the driver backup and a summary.
    /// </summary>
    internal sealed class MainWindow : AppWindow {

        private const string SitePath = "/apps/driver-inspector";

        /// <summary>
        /// Decides what the next scan uses. Start copies it into a local, so a toggle made while a
        /// scan is running does not change that scan.
        /// </summary>
        private bool demo;
        /// <summary>
        /// When not null, Render writes this report after the first render and then closes the
        /// window. A name ending in .csv gives CSV and any other name gives HTML.
        /// </summary>
        private readonly string reportPath;
        /// <summary>
        /// The snapshot last passed to Render. It stays null until the first scan finishes, which
        /// is why ExportReport, StartBackup and RenderBackup check it.
        /// </summary>
        private Snapshot snap;
        /// <summary>
        /// Reloaded on every render (a sample record for demo data) and replaced after a successful
        /// backup. It drives the backup card, the backup tip and OpenBackupFolder.
        /// </summary>
        private BackupRecord lastBackup;
        /// <summary>
        /// Replaced by SupportTarget.From on each render. Advice, the driver list, tips, the
        /// summary and both report writers read it.
        /// </summary>
        private SupportTarget support = new SupportTarget();
        /// <summary>
        /// The resting header text. Flash overwrites the header for a moment, and the flash timer
        /// puts this value back.
        /// </summary>
        private string subtitle = String.Empty;
        /// <summary>
        /// Set just before the backup starts running and cleared in BackupDone or the backup error
        /// handler. While it is set, scans, demo toggles and new backups return early, RenderBackup
        /// leaves the card's progress state alone, and queued progress updates are applied.
        /// </summary>
        private bool backupRunning;

        /// <summary>
        /// Used as a one-shot timer: its Tick stops it and restores the subtitle 2600 ms after the
        /// last Flash.
        /// </summary>
        private readonly System.Windows.Forms.Timer flashTimer;
        private readonly FlatButton demoButton;
        private readonly NoticeCard notice;
        private readonly StatCard statDevices;
        private readonly StatCard statProblems;
        private readonly StatCard statUnknown;
        private readonly StatCard statThird;           // third-party drivers
        private readonly ProblemsCard problems;        // devices that need attention
        private readonly ItemsCard allGood;
        private readonly ItemsCard tips;
        private readonly DriversCard drivers;
        private readonly LookupCard lookup;
        private readonly BackupCard backup;
        private readonly KeyValueCard summary;
        private readonly ToolsCard tools;

        /// <summary>
        /// Builds the header buttons and every card once. Later renders only replace the cards'
        /// data and choose which ones to show.
        /// </summary>
        public MainWindow(bool demo, string reportPath) : base(MarkStyle.Drivers) {
            this.demo = demo;
            this.reportPath = reportPath;
            InitialSize = new Size(1240, 860);
            PrivacyText = "Driver Inspector reads the device list and driver details from Windows on this PC. It shows and exports only hardware IDs (never device instance IDs, which can contain serial numbers) and sends nothing anywhere. Buttons open web pages in your browser only when you click them: lanmelio.com, or a web search for a hardware ID.";

            AddHeaderButton("Refresh", "\uE72C", ButtonKind.Secondary,
                "Scan the devices again (F5)", Start);
            AddHeaderButton("Export report", "\uE74E", ButtonKind.Secondary,
                "Save a device and driver report (HTML or CSV) — no serial numbers", ExportReport);
            // Kept in a field so ToggleDemo can change its label and glyph in place.
            this.demoButton = AddHeaderButton(demo ? "My PC" : "Show demo",
                demo ? "\uE7F8" : "\uE768", ButtonKind.Secondary,
                "Switch between sample data and this PC", ToggleDemo);
            AddStandardButtons(SitePath);

            this.flashTimer = new System.Windows.Forms.Timer();
            this.flashTimer.Interval = 2600;
            // Stopping inside Tick makes the timer fire once. Restoring the current subtitle, not
            // a fixed text, means a flash during a scan goes back to the latest state.
            this.flashTimer.Tick += (sender, e) => { flashTimer.Stop(); SetSubtitle(subtitle); };

            this.notice = new NoticeCard(T);
            this.statDevices = new StatCard(T, "Devices");
            this.statProblems = new StatCard(T, "Need attention");
            this.statUnknown = new StatCard(T, "Unknown devices");
            this.statThird = new StatCard(T, "Third-party drivers");

            this.problems = new ProblemsCard(T);
            this.problems.CopyText = CopyText;
            // Searches by the short ID when there is one and falls back to the primary ID.
            // SearchWeb ignores an empty result.
            this.problems.SearchId = d => SearchWeb(d.Id.ShortId ?? d.PrimaryId);
            this.problems.OpenDeviceManager = OpenDeviceManager;

            this.allGood = new ItemsCard(T, "Devices that need attention");
            this.tips = new ItemsCard(T, "Suggestions");

            this.drivers = new DriversCard(T);
            // Lets the driver list ask the window to lay out the cards again, for example after it
            // changes its own size.
            this.drivers.RelayoutRequest = Relayout;
            this.drivers.CopyId = d => CopyText(d.PrimaryId);
            this.drivers.SearchId = d => SearchWeb(d.Id.ShortId ?? d.PrimaryId);

            this.lookup = new LookupCard(T);
            this.lookup.RelayoutRequest = Relayout;
            this.lookup.CopyText = CopyText;
            this.lookup.SearchWeb = SearchWeb;

            this.backup = new BackupCard(T);
            // The backup card only raises these callbacks. All backup logic lives in this window.
            this.backup.BackupClicked = StartBackup;
            this.backup.OpenClicked = OpenBackupFolder;
            this.backup.RestoreClicked = OpenRestorePoint;

            this.summary = new KeyValueCard(T, "Driver summary");
            this.tools = new ToolsCard(T, this);
        }

        /// <summary>
        /// The first scan starts only once the window is visible, so the busy view appears instead
        /// of an empty window.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            Start();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            // Handling F5 here makes it work whichever control has focus. Returning true keeps the
            // key from going any further.
            if (keyData == Keys.F5) { Start(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ---- scanning

        private void Start() {
            // No rescan while a backup runs, so snap and the backup card's progress state stay as
            // they were when the backup started.
            if (backupRunning) return;
            subtitle = "Scanning devices…";
            SetSubtitle(subtitle);
            ShowBusy("Reading devices and drivers",
                "Asking Windows for the device list — this takes a second or two.");

            // The lambda captures this local rather than the field, so the data source is fixed
            // when the scan starts.
            bool sample = demo;
            // The first delegate produces the snapshot and Render receives it. A failure is logged
            // and shown with a Try again action that simply calls Start again.
            RunAsync(
                () => sample ? Demo.Build() : Scanner.Collect(),
                s => Render(s),
                error => {
                    KitProgram.LogError(error);
                    ShowMessage(Tone.Bad, "Could not read the device list", error.Message)
                        .AddAction("Try again", ButtonKind.Primary, "\uE72C", Start);
                });
        }

        private void ToggleDemo() {
            if (backupRunning) return;
            // Flipping the flag only picks the source for the next scan. Start is called below to
            // actually swap the data.
            demo = !demo;
            Header.Relabel(demoButton, demo ? "My PC" : "Show demo");
            demoButton.Glyph = demo ? "\uE7F8" : "\uE768";
            Header.LayoutButtons();
            Start();
        }

        private void Render(Snapshot s) {
            snap = s;
            support = SupportTarget.From(s);
            // A demo snapshot gets the sample backup record, so demo views never show or open a
            // real backup.
            lastBackup = s.Demo ? Demo.Backup() : BackupStore.Load();

            // With no devices there is nothing to count or list. The only way on is the sample
            // data, and ContentReady is still called so the message shows. A --report run still
            // writes its report, which lists no devices, and closes.
            if (s.Devices.Count == 0) {
                // The subtitle field is set too, so a later Flash restores this text and not an
                // older one.
                subtitle = "No devices found";
                SetSubtitle(subtitle);
                ShowMessage(Tone.Warn, "Windows returned no devices",
                    "Neither SetupAPI nor WMI listed any device. This can happen in restricted sandboxes. You can still explore the app with sample data.")
                    .AddAction("Show demo", ButtonKind.Primary, "\uE768", ToggleDemo);
                ContentReady();
                // A report run still writes its report here and then returns before any card is
                // built.
                if (reportPath != null) WriteReportAndClose();
                return;
            }

            // header subtitle
            string who = support.ShortName.Length > 0 ? support.ShortName
                       : (s.Machine != null ? s.Machine.DisplayName : "This PC");
            // Used for the subtitle and the problems card title. For example, 0 gives "no
            // problems", 1 gives "1 needs attention" and 3 gives "3 need attention".
            int attention = s.Attention.Count();
            subtitle = who + " · " + Fmt.Plural(s.Devices.Count, "device", "devices") + " · "
                     + (attention == 0 ? "no problems"
                                       : attention.ToString(CultureInfo.InvariantCulture) + " need" + (attention == 1 ? "s" : "") + " attention")
                     + (s.Demo ? " · demo" : String.Empty);
            SetSubtitle(subtitle);

            // The order in which cards are added here is the order ShowCards displays them.
            var cards = new List<CardBase>();
            // The virtual-machine notice applies only to real scans. In demo mode the demo notice
            // is shown instead, and at most one notice appears.
            bool virtualMachine = !s.Demo && s.Machine != null && s.Machine.IsVirtualMachine;

            if (s.Demo) {
                notice.Set(Tone.Info, "Demo data — a sample Acer Nitro 5 laptop with 168 devices: an unknown card reader, a Bluetooth adapter that stopped and a few old drivers. Nothing here comes from your PC.",
                    "Show my PC", ToggleDemo);
                cards.Add(notice);
            }
            else if (virtualMachine) {
                notice.Set(Tone.Info, "This PC looks like a virtual machine. Its devices are virtual, so driver problems are rare here — use Show demo to see how problems are explained.",
                    "Show demo", ToggleDemo);
                cards.Add(notice);
            }

            RenderStats(s);
            cards.Add(statDevices);
            cards.Add(statProblems);
            cards.Add(statUnknown);
            cards.Add(statThird);

            // Builds of 22000 and above count as Windows 11. The flag only feeds the advice text,
            // and a missing Machine counts as not Windows 11.
            bool win11 = s.Machine != null && s.Machine.OsBuild >= 22000;
            // An empty list switches to the all-good card, so exactly one of the problems card and
            // the all-good card is shown.
            List<ProblemEntry> entries = BuildProblems(s, win11);
            if (entries.Count > 0) {
                // The note uses the attention count, not entries.Count, because chipset devices
                // with the same problem are merged into one entry.
                problems.TitleNote = attention.ToString(CultureInfo.InvariantCulture) + " of "
                                   + Fmt.Plural(s.Devices.Count, "device", "devices");
                problems.Set(entries, 8);
                cards.Add(problems);
            } else {
                Item good = new Item(Tone.Good,
                    "All " + Fmt.Plural(s.Devices.Count, "device reports", "devices report")
                        + " that they are working properly",
                    "Device Manager shows no errors, missing drivers or disabled devices. Hardware IDs and driver details are in the list below.");
                // The demo action is offered only for real scans, since a demo view already shows
                // the sample problems.
                if (!s.Demo) good.WithAction("See a demo with problems", "\uE768", ToggleDemo);
                allGood.SetItems(new Item[] { good });
                cards.Add(allGood);
            }

            RenderTips();
            cards.Add(tips);

            drivers.SetData(s.Devices, s.Now, support);
            if (s.Demo) {
                // Selects one known row of the sample data so the demo opens with driver details
                // showing.
                drivers.Select(d => d.Name == "Realtek PCIe GbE Family Controller");
            }
            cards.Add(drivers);

            lookup.SetDevices(s.Devices);
            if (s.Demo) {
                lookup.Lookup(Demo.LookupExample);
            } else {
                // On a real scan the lookup is prefilled with the first attention device that has
                // an error and a short ID. Otherwise it is cleared, so it never shows an ID from
                // an earlier snapshot.
                DeviceRecord first = s.Attention.FirstOrDefault(d => d.HasError && d.Id.ShortId != null);
                if (first != null) lookup.Lookup(first.Id.ShortId);
                else lookup.Clear();
            }
            cards.Add(lookup);

            RenderBackup();
            cards.Add(backup);

            RenderSummary(s);
            cards.Add(summary);
            cards.Add(tools);

            ShowCards(cards.ToArray());
            ContentReady();

            // A report run writes the report only after the cards are shown, so snap and support
            // are already set.
            if (reportPath != null) WriteReportAndClose();
        }

        /// <summary>
        /// Write errors are only logged, never shown. The window closes either way, so an
        /// unattended report run always ends.
        /// </summary>
        private void WriteReportAndClose() {
            try {
                if (reportPath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) Report.WriteCsv(reportPath, snap);
                else Report.WriteHtml(reportPath, snap, support);
            }
            catch (Exception error) {
                KitProgram.LogError(error);
            }
            // BeginInvoke delays Close until the current call stack has returned, rather than
            // closing the form in the middle of Render.
            BeginInvoke(new MethodInvoker(Close));
        }

        /// <summary>
        /// Turns attention-needing devices into cards: chipset devices share one fix,
        /// so they collapse into one card each.
        /// </summary>
        private List<ProblemEntry> BuildProblems(Snapshot s, bool win11) {
            // Most severe tone first: Bad, then Warn, then Info. OrderByDescending is a stable
            // sort, so devices with equal rank keep their Attention order.
            List<DeviceRecord> ordered = s.Attention
                .OrderByDescending(d => Rank(Advice.ToneOf(d.Problem))).ToList();
            // Holds devices already placed in an entry, so a chipset device gathered into an
            // earlier group is not listed again.
            var used = new HashSet<DeviceRecord>();
            var result = new List<ProblemEntry>();
            foreach (DeviceRecord d in ordered) {
                if (used.Contains(d)) continue;
                var entry = new ProblemEntry();
                if (d.Kind == DevKind.Chipset) {
                    // Gathers every unused chipset device with the same problem code and the same
                    // vendor name, including d itself. For example, three chipset devices from one
                    // vendor with problem 28 become one entry, while a chipset device from another
                    // vendor starts its own entry.
                    entry.Devices.AddRange(ordered.Where(x => !used.Contains(x) && x.Kind == DevKind.Chipset
                        && x.Problem == d.Problem && x.Id.VendorName == d.Id.VendorName));
                } else {
                    entry.Devices.Add(d);
                }
                foreach (DeviceRecord x in entry.Devices) used.Add(x);
                // The advice comes from the first, highest-ranked device of the group and stands
                // for all of them.
                entry.Advice = Advice.For(d, support, s.IsLaptop, win11);
                if (entry.Devices.Count > 1) {
                    string what = d.Id.VendorName != null ? d.Id.VendorName + " " : String.Empty;
                    // Example: three grouped devices with problem 28 and vendor name V give "3 V
                    // chipset devices have no driver". Any other code gives "3 V chipset devices —
                    // " followed by its label in lower case.
                    entry.Title = entry.Devices.Count.ToString(CultureInfo.InvariantCulture) + " " + what + "chipset devices"
                                + (d.Problem == 28 ? " have no driver" : " — " + Advice.Label(d.Problem).ToLowerInvariant());
                    if (d.Problem == 28) entry.Advice.Meaning = "Windows has no driver for these parts of the chipset, so it can't use them. They are fine — one chipset driver package usually fixes all of them at once.";
                    // The steps are rewritten into the plural. Replace matches only these exact
                    // phrases, so a step worded differently stays singular.
                    for (int i = 0; i < entry.Advice.Steps.Count; i++)
                        entry.Advice.Steps[i] = entry.Advice.Steps[i]
                            .Replace("the hardware ID below and search the web for it", "the hardware IDs below and search the web for them")
                            .Replace("this device", "these devices");
                }
                result.Add(entry);
            }
            return result;
        }

        /// <summary>
        /// Maps a tone to a sort weight for BuildProblems. Any tone not listed, such as Neutral or
        /// Good, sorts last.
        /// </summary>
        private static int Rank(Tone t) {
            switch (t) {
                case Tone.Bad: return 3;
                case Tone.Warn: return 2;
                case Tone.Info: return 1;
                default: return 0;
            }
        }

        private void RenderStats(Snapshot s) {
            statDevices.Set(s.Devices.Count.ToString(CultureInfo.InvariantCulture), "present",
                "in " + Fmt.Plural(s.ClassCount, "device class", "device classes"), Tone.Neutral);

            // The disabled count is appended only when it is above zero. For example, 0 errors and
            // 2 disabled give "No device reports an error · 2 disabled" with a Good tone.
            int errors = s.ErrorCount, disabled = s.DisabledCount;
            statProblems.Set(errors.ToString(CultureInfo.InvariantCulture), errors == 1 ? "device" : "devices",
                (errors == 0 ? "No device reports an error" : "report an error in Device Manager")
                + (disabled > 0 ? " · " + disabled.ToString(CultureInfo.InvariantCulture) + " disabled" : String.Empty),
                errors > 0 ? Tone.Bad : Tone.Good);
            statProblems.ChipText = errors > 0 ? "Check" : "OK";

            int unknown = s.UnknownCount;
            statUnknown.Set(unknown.ToString(CultureInfo.InvariantCulture), null,
                unknown == 0 ? "Every device has a driver" : "no driver installed (code 28)",
                unknown > 0 ? Tone.Warn : Tone.Good);

            int old = s.OldCount;
            int unsigned = s.UnsignedCount;
            // Shows the third-party count with an age note and, when there are any, an unsigned
            // note. This card is always Neutral, even when old or unsigned drivers exist.
            statThird.Set(s.ThirdPartyCount.ToString(CultureInfo.InvariantCulture), "devices",
                (old > 0 ? old.ToString(CultureInfo.InvariantCulture) + " older than " + DeviceRecord.OldYears.ToString(CultureInfo.InvariantCulture) + " years"
                         : "None older than " + DeviceRecord.OldYears.ToString(CultureInfo.InvariantCulture) + " years")
                + (unsigned > 0 ? " · " + unsigned.ToString(CultureInfo.InvariantCulture) + " unsigned" : String.Empty),
                Tone.Neutral);
        }

        /// <summary>
        /// Reads snap rather than taking a parameter, so BackupDone can rebuild the tips after a
        /// backup without a new scan.
        /// </summary>
        private void RenderTips() {
            Snapshot s = snap;
            var items = new List<Item>();
            // Uses every device with an error, not the Attention list. Devices that are only
            // disabled do not trigger these tips.
            var failing = s.Devices.Where(d => d.HasError).ToList();

            var wifi = failing.Where(d => d.Kind == DevKind.Bluetooth || d.Kind == DevKind.Wifi).ToList();
            if (wifi.Count > 0) {
                // The title says Bluetooth only when every failing wireless device is Bluetooth.
                // Any failing Wi-Fi device makes it a Wi-Fi tip.
                bool bt = wifi.All(d => d.Kind == DevKind.Bluetooth);
                items.Add(new Item(Tone.Info, (bt ? "Bluetooth" : "Wi-Fi") + " still not working? A USB adapter is a quick workaround", "Try the steps above first — wireless problems are usually a driver issue. If the built-in card has failed, a small USB Wi-Fi 6 + Bluetooth adapter takes over in a minute.") {
                    Glyph = bt ? "\uE702" : "\uE701",
                }.WithAction("Find a USB adapter", "\uE7BF", () => OpenSite(SiteLinks.Go("wifi-adapter", SiteLinks.P("standard", "wifi6", "form", "usb")))));
            }

            // Replacement-part tips are offered only on laptops, because only their built-in parts
            // can be matched to a model.
            if (s.IsLaptop) {
                AddPartTip(items, failing, DevKind.Camera, "webcam", "Built-in camera",
                    "Find a replacement webcam", "\uE714");
                AddPartTip(items, failing, DevKind.Touchpad, "touchpad", "Touchpad",
                    "Find a replacement touchpad", "\uEFA5");
                AddPartTip(items, failing, DevKind.Keyboard, "keyboard", "Built-in keyboard",
                    "Find a replacement keyboard", "\uE765");
            }

            int old = s.OldCount;
            string query = support.Query;
            // The maker tip needs a problem or an old driver and also a support query, because its
            // button searches for that query.
            if (failing.Count > 0 || old > 0) {
                if (query != null) {
                    string text = "The safest source for chipset, card reader, audio and wireless drivers is " + support.Phrase + ".";
                    if (old > 0) text += " " + Fmt.Plural(old, "third-party driver is", "third-party drivers are")
                        + " older than " + DeviceRecord.OldYears.ToString(CultureInfo.InvariantCulture)
                        + " years — not a problem by itself, but newer versions may be listed there.";
                    items.Add(new Item(Tone.Info, "Drivers for your " + support.ShortName + (support.IsBoard ? " motherboard" : String.Empty), text) {
                        Glyph = "\uE896",
                    }.WithAction("Find the support page", "\uE774", () => SearchQuery(query)));
                }
            }
            if (failing.Count > 0) {
                items.Add(new Item(Tone.Info, "Check Windows Update for optional drivers",
                    "Windows Update often has the exact driver for a device with a problem. It is listed under Optional updates, not installed automatically.") {
                    Glyph = "\uE72C",
                }.WithAction("Open Windows Update", "\uE8E5", OpenWindowsUpdate));
            }

            int unknown = s.UnknownCount;
            // Wireless kinds are left out because they already have their own tip above. A device
            // counts as USB by its enumerator or its bus.
            bool usb = failing.Any(d => d.Kind != DevKind.Bluetooth && d.Kind != DevKind.Wifi
                && (String.Equals(d.Enumerator, "USB", StringComparison.OrdinalIgnoreCase) || d.Id.Bus == "USB"));
            if (unknown > 0 || usb) {
                // Example: a USB failure with 0 unknown devices gives the USB title. With 1
                // unknown device the title is singular, and with 3 it reads "drivers for 3 unknown
                // devices". An unknown count above 0 always wins over the USB title.
                string guideTitle = usb && unknown == 0 ? "USB device not recognized? Read the step-by-step guide"
                    : unknown == 1 ? "How to find the driver for an unknown device"
                    : "How to find drivers for " + unknown.ToString(CultureInfo.InvariantCulture) + " unknown devices";
                items.Add(new Item(Tone.Info, guideTitle,
                    "Our guide walks through Windows Update, the maker's support page, what a hardware ID tells you and the usual USB fixes.") {
                    Glyph = "\uE897",
                }.WithAction("Open the guide", "\uE774", () => OpenSite(SiteLinks.Go("guide", SiteLinks.P("topic", "driver-problems")))));
            }

            // Suggested when there is no backup record or the last one is more than 180 days old.
            // In demo mode the sample record decides.
            if (lastBackup == null || (DateTime.Now - lastBackup.When).TotalDays > 180) {
                items.Add(new Item(Tone.Info, "Back up your drivers before resetting Windows",
                    "A copy of the third-party drivers lets you reinstall them after a reset or clean install, even without internet.") {
                    Glyph = "\uE74E",
                }.WithAction("Back up now", "\uE74E", StartBackup));
            }

            if (s.IsLaptop && s.Machine != null && s.Machine.FriendlyModel != null) {
                MachineInfo m = s.Machine;
                items.Add(new Item(Tone.Neutral, "Parts for your " + (support.ShortName.Length > 0 ? support.ShortName : m.FriendlyModel),
                    "Batteries, chargers, keyboards, webcams and upgrades that fit this exact model.") {
                    Glyph = "\uE7BF",
                }.WithAction("Find parts", "\uE7BF", () => OpenSite(SiteLinks.Go("laptop", SiteLinks.Machine(m)))));
            }

            // Added only when no other tip applies, so the card is never empty.
            if (items.Count == 0) {
                items.Add(new Item(Tone.Good, "Nothing to do right now",
                    "No device problems, no old third-party drivers and a recent driver backup."));
            }
            tips.SetItems(items);
        }

        /// <summary>
        /// Offers a replacement part for a built-in device that still fails after its
        /// driver was reinstalled. External devices are almost always fixed by a fresh
        /// driver, so this only fires for parts that are built in.
        /// </summary>
        private void AddPartTip(List<Item> items, List<DeviceRecord> failing, DevKind kind,
                                string siteKind, string partName, string cta, string glyph) {
            // Picks the first failing device of this kind that passes BuiltIn. The link needs the
            // machine info, so nothing is added without it.
            DeviceRecord d = failing.FirstOrDefault(x => x.Kind == kind && BuiltIn(x));
            if (d == null || snap.Machine == null) return;
            MachineInfo m = snap.Machine;
            items.Add(new Item(Tone.Info, partName + " still not working?",
                "If a fresh driver doesn't bring it back, the part itself may have failed. Replacement parts that fit your " + (support.ShortName.Length > 0 ? support.ShortName : "laptop") + ".") { Glyph = glyph }
                .WithAction(cta, "\uE7BF", () => OpenSite(SiteLinks.Go(siteKind, SiteLinks.Machine(m)))));
        }

        /// <summary>
        /// Devices whose vendor ID is in this list count as external. Keyboards also count as
        /// external when they sit on USB. Every other device counts as built in.
        /// </summary>
        private static bool BuiltIn(DeviceRecord d) {
            string[] external = { "046D", "045E", "1532", "0FD9", "1038", "1B1C", "046A", "3434", "05AC" };
            if (d.Id.VendorId != null && external.Contains(d.Id.VendorId)) return false;
            return d.Kind != DevKind.Keyboard || (!String.Equals(d.Enumerator, "USB", StringComparison.OrdinalIgnoreCase)
                                                  && d.Id.Bus != "USB");
        }

        // ---- backup card

        private void RenderBackup() {
            // -1 means the package count is unknown, either because there is no snapshot yet or
            // because the snapshot reports a negative count. The text then names no number.
            int packages = snap == null ? -1 : snap.DriverPackages;
            backup.SetText("Saves a copy of " + (packages >= 0 ? "the " + Fmt.Plural(packages, "third-party driver package", "third-party driver packages") : "the third-party drivers")
                + " on this PC (graphics, Wi-Fi, audio, chipset…) to a folder. After a Windows reset, reinstall them from there: Device Manager › Update driver › Browse my computer.",
                "Uses pnputil, the driver tool built into Windows; if Windows wants permission it asks once. Before you change drivers, a restore point lets you undo everything.");
            // During a backup only the descriptive text is refreshed, so the progress state set by
            // BackupProgress stays in place.
            if (backupRunning) return;
            if (lastBackup != null) {
                // The invariant culture keeps the month abbreviation the same whatever the system
                // language is.
                backup.SetState(Tone.Good, "Last backup: " + lastBackup.When.ToString("d MMM yyyy, HH:mm", CultureInfo.InvariantCulture)
                    + " · " + Fmt.Plural(lastBackup.Packages, "package", "packages"),
                    BackupStore.Friendly(lastBackup.Folder), -1, false, true);
            } else {
                backup.SetState(Tone.Neutral, "No backup yet", "Tip: save it to a USB drive or a cloud folder, not only to this PC.", -1, false, false);
            }
        }

        private void RenderSummary(Snapshot s) {
            summary.Clear();
            MachineInfo m = s.Machine;
            // Uses the support name plus "(motherboard)" or "(laptop)" when there is a name,
            // otherwise the machine's display name, and null when neither exists.
            string describes = support.ShortName.Length > 0
                ? support.ShortName + (support.IsBoard ? " (motherboard)" : s.IsLaptop ? " (laptop)" : "")
                : (m != null ? m.DisplayName : null);
            summary.Add("PC", describes);
            if (m != null) {
                // Example: OsName "Microsoft Windows 11 Pro", display version "23H2" and build
                // 22631 give "Windows 11 Pro 23H2 (build 22631)". Without a display version, Trim
                // removes the trailing space.
                summary.Add("Windows", ((m.OsName ?? "Windows").Replace("Microsoft ", "") + " " + (m.OsDisplayVersion ?? "")).Trim() +
                    (m.OsBuild > 0 ? " (build " + m.OsBuild.ToString(CultureInfo.InvariantCulture) + ")" : String.Empty));
            }
            summary.Add("Devices", Fmt.Plural(s.Devices.Count, "device", "devices") + " in " + Fmt.Plural(s.ClassCount, "class", "classes"));
            summary.Add("Driver packages", s.DriverPackages >= 0 ? Fmt.Plural(s.DriverPackages, "third-party package", "third-party packages") + " in the driver store" : "Not available");
            // Without signer information an unsigned count of zero would wrongly read as all
            // signed, so the row says the value was not reported.
            if (s.HasSignerInfo) {
                int unsigned = s.UnsignedCount;
                summary.Add("Signatures", unsigned == 0 ? "All drivers are signed" : Fmt.Plural(unsigned, "unsigned driver", "unsigned drivers"), unsigned == 0 ? Tone.Good : Tone.Warn);
            } else {
                summary.Add("Signatures", "Not reported (Windows did not answer in time)");
            }
            DeviceRecord newest = s.Devices.Where(d => d.IsThirdParty && d.DriverDate.HasValue)
                .OrderByDescending(d => d.DriverDate.Value).FirstOrDefault();
            if (newest != null) summary.Add("Newest driver", newest.DisplayName + " · " + newest.DateText);
            // Only third-party drivers with a date are considered, and dates before the year 2000
            // are skipped when picking the oldest.
            DeviceRecord oldest = s.Devices.Where(d => d.IsThirdParty && d.DriverDate.HasValue && d.DriverDate.Value.Year >= 2000)
                .OrderBy(d => d.DriverDate.Value).FirstOrDefault();
            if (oldest != null) summary.Add("Oldest third-party driver", oldest.DisplayName + " · " + oldest.DateText, oldest.IsOld(s.Now) ? Tone.Gold : Tone.Neutral);
            summary.Add("Administrator", s.Elevated ? "Yes" : "No — not needed; the backup asks only if Windows requires it");
            // Under 10 seconds the time shows with one decimal, so 2.34 s reads "2.3 s". Longer
            // scans go through Fmt.Duration. "+ WMI" is added only when signer information came
            // back.
            summary.Add("Scan", (s.Elapsed.TotalSeconds < 10 ? s.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s" : Fmt.Duration(s.Elapsed))
                + " · " + (s.Source ?? "Windows") + (s.HasSignerInfo ? " + WMI" : String.Empty));
        }

        // ---- actions

        private void OpenSite(string url) {
            Links.Open(this, url);
        }

        /// <summary>
        /// Appends " driver" to the ID, so an ID X is searched as "X driver". An empty ID does
        /// nothing.
        /// </summary>
        private void SearchWeb(string id) {
            if (String.IsNullOrEmpty(id)) return;
            SearchQuery(id + " driver");
        }

        private void SearchQuery(string q) {
            if (String.IsNullOrEmpty(q)) return;
            // EscapeDataString encodes spaces, backslashes and ampersands, so the whole query
            // stays one URL parameter.
            Links.Open(this, "https://www.bing.com/search?q=" + Uri.EscapeDataString(q));
        }

        /// <summary>
        /// Clipboard.SetText throws ExternalException when another process holds the clipboard, and
        /// ThreadStateException when the calling thread is not STA. Both are shown as a flash
        /// instead of being raised.
        /// </summary>
        private void CopyText(string text) {
            if (String.IsNullOrEmpty(text)) return;
            try {
                Clipboard.SetText(text);
                Flash("Copied: " + text);
            }
            catch (ExternalException) {
                Flash("The clipboard is busy — try again");
            }
            catch (ThreadStateException) {
                Flash("The clipboard is not available");
            }
        }

        /// <summary>
        /// Stopping before starting restarts the full 2600 ms, so each new flash gets its whole
        /// display time.
        /// </summary>
        private void Flash(string text) {
            flashTimer.Stop();
            SetSubtitle(text);
            flashTimer.Start();
        }

        /// <summary>Opens a shell target and reports a failure quietly. Two failures are
        /// real, not edge cases: the user can cancel the UAC prompt (code 1223), and
        /// Windows can deny the call outright (InvalidOperationException) — and the
        /// MMC tools are exactly the ones that prompt.</summary>
        private void Shell(string file, string args, string failMessage) {
            try {
                var info = new ProcessStartInfo(file);
                if (args != null) info.Arguments = args;
                // Shell execution is what lets .msc files, ms-settings URIs and document paths
                // open with their registered handlers.
                info.UseShellExecute = true;
                // The process handle is released at once. The window never waits for the started
                // program.
                using (Process p = Process.Start(info)) { }
            }
            catch (Win32Exception ex) {
                if (ex.NativeErrorCode == 1223) return;                     // the UAC prompt was declined
                MessageBox.Show(this, failMessage + "\n\n" + ex.Message, AppInfo.ProductName,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (InvalidOperationException ex) {
                MessageBox.Show(this, failMessage + "\n\n" + ex.Message, AppInfo.ProductName,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void OpenDeviceManager() {
            Shell("devmgmt.msc", null, "Could not open Device Manager. Right-click the Start button and choose Device Manager.");
        }

        private void OpenWindowsUpdate() {
            Shell("ms-settings:windowsupdate-optionalupdates", null, "Could not open Windows Update. Open Settings and choose Windows Update.");
        }

        private void OpenRestorePoint() {
            Shell("SystemPropertiesProtection.exe", null, "Could not open System Protection. Search the Start menu for “Create a restore point”.");
        }

        private void OpenBackupFolder() {
            // Called only through the backup card, which offers Open when a record exists. The
            // null check covers the case where it has none.
            if (lastBackup == null) return;
            if (lastBackup.Demo) {
                MessageBox.Show(this, "This is demo data, so there is no real backup folder. Click “My PC” to back up the drivers of this computer.",
                    AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!Directory.Exists(lastBackup.Folder)) {
                MessageBox.Show(this, "The backup folder is not there any more:\n\n" + lastBackup.Folder +
                    "\n\nIt may have been moved, or it is on a drive that isn't connected.",
                    AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The path is quoted so a folder name with spaces reaches Explorer as one argument.
            Shell("explorer.exe", "\"" + lastBackup.Folder + "\"", "Could not open the folder.");
        }

        private void ExportReport() {
            // Only a rendered snapshot with devices can be exported.
            if (snap == null || snap.Devices.Count == 0) return;
            using (var dialog = new SaveFileDialog()) {
                dialog.Title = "Save the device and driver report";
                dialog.Filter = "Web page report (*.html)|*.html|Spreadsheet (*.csv)|*.csv";
                dialog.FileName = "Driver report "
                    + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    + (snap.Demo ? " (demo)" : String.Empty);
                dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                dialog.AddExtension = true;
                dialog.OverwritePrompt = true;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                string path = dialog.FileName;
                // CSV is chosen either by the second filter or by a typed .csv name, so typing the
                // extension works under the HTML filter too.
                bool csv = dialog.FilterIndex == 2 || path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);
                try {
                    if (csv) Report.WriteCsv(path, snap);
                    else Report.WriteHtml(path, snap, support);
                }
                catch (IOException error) {
                    MessageBox.Show(this, "Could not save the report.\n\n" + error.Message, AppInfo.ProductName,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                catch (UnauthorizedAccessException error) {
                    MessageBox.Show(this, "Could not save the report.\n\n" + error.Message, AppInfo.ProductName,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                DialogResult open = MessageBox.Show(this,
                    "Report saved:\n" + path + "\n\nIt lists hardware IDs and driver details, without serial numbers or personal names.\n\nOpen it now?",
                    AppInfo.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                // Opening goes through Shell, so the report opens in its default app and a failure
                // shows a message.
                if (open == DialogResult.Yes) Shell(path, null, "Could not open the report.");
            }
        }

        // ---- driver backup

        private void StartBackup() {
            // Refused while a backup runs or before the first scan. Demo data is turned away
            // below, so sample snapshots never reach pnputil.
            if (backupRunning || snap == null) return;
            if (snap.Demo) {
                MessageBox.Show(this, "This is demo data, so nothing is exported. Click “My PC” in the header to back up the drivers of this computer.",
                    AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string parent;
            using (var dialog = new FolderBrowserDialog()) {
                dialog.Description = "Where should the driver backup go? A new folder “Driver backup " + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "” is created inside the folder you pick. A USB drive is a good choice.";
                dialog.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                dialog.ShowNewFolderButton = true;
                if (dialog.ShowDialog(this) != DialogResult.OK || String.IsNullOrEmpty(dialog.SelectedPath)) return;
                parent = dialog.SelectedPath;
            }
            // The folder is created here, before the background work, so a location the user can't
            // write to is reported in a dialog before any state changes.
            string folder = DriverBackup.NewFolder(parent);
            try {
                Directory.CreateDirectory(folder);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is NotSupportedException || error is ArgumentException) {
                MessageBox.Show(this, "Can't create a folder there:\n\n" + error.Message + "\n\nPick a folder you can write to, such as Documents or a USB drive.",
                    AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The flag is set before RunAsync, so a second click or a rescan is refused while the
            // export starts.
            backupRunning = true;
            string friendly = BackupStore.Friendly(folder);
            backup.SetState(Tone.Info, "Preparing the backup…", "Saving to " + friendly, 0, true, false);
            // Copied to a local so the background work uses the value from the snapshot the backup
            // was started from.
            bool elevated = snap.Elevated;
            RunAsync(
                () => DriverBackup.Run(folder, elevated, (done, all, current) =>
                    BackupProgress(done, all, current, friendly)),
                r => BackupDone(r, friendly),
                error => {
                    // The flag is cleared first, so the app can scan and back up again after a
                    // failure.
                    backupRunning = false;
                    KitProgram.LogError(error);
                    backup.SetState(Tone.Bad, "Backup failed", error.Message, -1, false, lastBackup != null);
                    Relayout();
                }, true);
            Relayout();
        }

        private void BackupProgress(int done, int all, string current, string friendly) {
            try {
                // A closed window has no handle left to post updates to. BeginInvoke can still
                // throw if the handle disappears after this check, which the empty catch below
                // absorbs.
                if (IsDisposed || !IsHandleCreated) return;
                MethodInvoker update = () => {
                    // Updates still queued after the backup has ended are dropped, so they cannot
                    // overwrite the final state BackupDone has set.
                    if (!backupRunning) return;
                    // Example: done 2 of 10 with current X gives "Exporting 3 of 10: X" at a
                    // fraction of 0.2. Done 10 of 10 gives "Finishing…" at 1.0. An unknown total
                    // of 0 gives the generic line at 0.
                    string line = all > 0
                        ? (done >= all ? "Finishing…" : "Exporting " + (done + 1).ToString(CultureInfo.InvariantCulture) + " of " + all.ToString(CultureInfo.InvariantCulture) + (current != null ? ": " + current : "…"))
                        : "Exporting driver packages…";
                    backup.SetState(Tone.Info, line, "Saving to " + friendly,
                        all > 0 ? Math.Min(1.0, done / (double)all) : 0.0, true, false);
                };
                BeginInvoke(update);
            }
            catch (InvalidOperationException) {
            }
        }

        private void BackupDone(BackupResult r, string friendly) {
            // Cleared before any branch, so every outcome allows a new scan or backup.
            backupRunning = false;
            if (r.Cancelled) {
                backup.SetState(Tone.Neutral, "Backup cancelled",
                    "Windows asked for administrator permission and it wasn't given, so nothing was exported.",
                    -1, false, lastBackup != null);
            } else if (r.Exported == 0 && r.Error != null) {
                backup.SetState(Tone.Bad, "Backup failed", r.Error, -1, false, lastBackup != null);
            } else if (r.Exported == 0) {
                backup.SetState(Tone.Warn, "Nothing was exported",
                    r.Total == 0 ? "This PC has no third-party driver packages — Windows reinstalls its own drivers automatically."
                                 : "pnputil could not export the driver packages. Try again, or run the app as administrator.",
                    -1, false, lastBackup != null);
            } else {
                // Only a backup that exported at least one package is saved and becomes
                // lastBackup. A failed or empty attempt keeps the earlier record.
                var record = new BackupRecord { When = DateTime.Now, Packages = r.Exported, Folder = r.Folder };
                lastBackup = record;
                BackupStore.Save(record);

                // A partial export is still recorded, but the card turns to Warn and gives the
                // number of packages that failed.
                backup.SetState(r.Failed == 0 ? Tone.Good : Tone.Warn, "Backup complete — " + Fmt.Plural(r.Exported, "driver package", "driver packages")
                    + (r.Failed > 0 ? " (" + r.Failed.ToString(CultureInfo.InvariantCulture) + " could not be exported)" : String.Empty),
                    friendly, -1, false, true);
                // Rebuilding the tips removes the backup reminder now that a fresh record exists.
                if (snap != null) RenderTips();
            }
            Relayout();
        }

        protected override void Dispose(bool disposing) {
            // Only the timer is disposed here. The cards and buttons are left to the base class.
            if (disposing) flashTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
