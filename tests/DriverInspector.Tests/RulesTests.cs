/*
 * Tests the pure rules the inspection rests on, with no scan involved. Hardware ID strings are
 * parsed into bus, vendor, board, revision and match keys; device records built by Dev feed the
 * problem advice, origin, age and signature checks. A Snapshot is filled by hand to check the
 * attention order and counts, and to check how SupportTarget.From picks a laptop model, a
 * motherboard or only the maker.
 */
using System;
using System.Linq;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.DriverInspector.Tests
{
    /// <summary>The rules the jobs rest on: ID parsing and matching, advice, device and snapshot rules, the support target.</summary>
    public sealed class RulesTests
    {
        /// <summary>
        /// Builds a record with a single hardware ID and copies the class into its description. A
        /// version is set only when an INF name is given, so records without an INF look
        /// driverless.
        /// </summary>
        private static DeviceRecord Dev(string cls, string name, string id, int problem = 0, string provider = null, string inf = null, DateTime? date = null)
        {
            return new DeviceRecord { ClassName = cls, ClassDescription = cls, Name = name, HardwareIds = new[] { id }, Problem = problem,
                                      DriverProvider = provider, InfName = inf, DriverVersion = inf != null ? "1.0" : null, DriverDate = date };
        }

        [Fact]
        public void PciIdNamesVendorBoardAndRevision()
        {
            // Upper case comes back although the input is lower case. The revision is kept apart
            // from ShortId, and the board vendor is read from the subsystem part of the ID.
            IdInfo id = IdDb.Parse(@"pci\ven_10ec&dev_8168&subsys_14e61025&rev_15", new[] { @"PCI\VEN_10EC&CC_020000" });
            Assert.Equal("PCI", id.Bus);
            Assert.Equal("Realtek (PCI vendor 10EC)", id.VendorText);
            Assert.Equal("Acer", id.BoardVendorName);
            Assert.Equal("15", id.Revision);
            Assert.Equal(@"PCI\VEN_10EC&DEV_8168", id.ShortId);
            // MatchKey drops the bus prefix that ShortId keeps.
            Assert.Equal("VEN_10EC&DEV_8168", IdDb.MatchKey(id));
            // A codec writes the board vendor first.
            Assert.Equal("MSI", IdDb.Parse(@"HDAUDIO\FUNC_01&VEN_10DE&DEV_0097&SUBSYS_1462397D&REV_1001", null).BoardVendorName);
        }

        [Fact]
        public void UsbIdKeepsInterfaceAndReadsBluetoothClass()
        {
            // The interface part MI_00 stays in ShortId but not in MatchKey, while REV moves to
            // Revision. The class text comes from the compatible ID, not the hardware ID.
            IdInfo id = IdDb.Parse(@"USB\VID_8087&PID_0026&REV_0002&MI_00", new[] { @"USB\Class_E0&SubClass_01&Prot_01" });
            Assert.Equal(@"USB\VID_8087&PID_0026&MI_00", id.ShortId);
            Assert.Equal("Bluetooth radio", id.ClassText);
            Assert.Equal("0002", id.Revision);
            Assert.Equal("VID_8087&PID_0026", IdDb.MatchKey(id));
        }

        [Fact]
        public void BareIdsAreGuessedAndUnknownTextIsNotRecognized()
        {
            // The same bare hex pair shape resolves to USB in one case and PCI in the other, so
            // the guess depends on the numbers and not on the form alone.
            Assert.Equal(@"USB\VID_046D&PID_C52B", IdDb.Parse("046D:C52B", null).ShortId);
            Assert.Equal(@"PCI\VEN_8086&DEV_9BC4", IdDb.Parse("8086:9bc4", null).ShortId);
            Assert.Equal("ACPI", IdDb.Parse(@"ACPI\PNP0C0A", null).Bus);
            IdInfo junk = IdDb.Parse("hello world", null);
            // Unrecognized text yields no match key, so it can never be matched.
            Assert.False(junk.Recognized);
            Assert.Null(IdDb.MatchKey(junk));
        }

        [Fact]
        public void SanitizeDropsInstancePathsAndSerialRuns()
        {
            // The two spellings of one ID collapse to one entry, and the trailing serial segment
            // becomes an ellipsis. The '#' form, the blank and the null are all dropped.
            string[] ids = IdDb.SanitizeAll(new[] { @"USB\VID_0781&PID_5581\4C530001230915117313", @"usb\vid_0781&pid_5581\4c530001230915117313", "USB#VID_1", " ", null });
            Assert.Equal(new[] { @"USB\VID_0781&PID_5581\…" }, ids);
        }

        [Fact]
        public void AdviceFollowsTheProblemCodeAndTheDeviceKind()
        {
            var support = new SupportTarget { Maker = "Acer", Model = "Nitro 5" };
            // Code 28 with both flags set gives three steps at least. The third step names the
            // vendor taken from the PCI ID.
            ProblemAdvice none = Advice.For(Dev("Net", "Ethernet Controller", @"PCI\VEN_10EC&DEV_8168", 28), support, true, true);
            Assert.Equal(Tone.Warn, none.Tone);
            Assert.Equal("No driver", none.Label);
            Assert.StartsWith("Open Settings › Windows Update › Advanced options", none.Steps[0]);
            Assert.Contains("the vendor is Realtek", none.Steps[2]);

            ProblemAdvice bt = Advice.For(Dev("Bluetooth", "Intel Wireless Bluetooth", @"USB\VID_8087&PID_0026", 43), support, false, false);
            Assert.Equal(Tone.Bad, bt.Tone);
            Assert.StartsWith("Check that Airplane mode is off", bt.Steps[0]);
            Assert.Contains("switch the PC off at the power supply", bt.Steps[1]);
            // Although the ID is USB, the Bluetooth advice leaves out the USB port step.
            Assert.DoesNotContain(bt.Steps, s => s.Contains("another USB port"));

            ProblemAdvice off = Advice.For(Dev("Bluetooth", "Intel Wireless Bluetooth", @"USB\VID_8087&PID_0026", 22), support, false, false);
            // A disabled device (code 22) is neutral and gets one step only.
            Assert.Equal(Tone.Neutral, off.Tone);
            Assert.Single(off.Steps);

            // An unlisted code still gets a generic label and falls back to the bad tone.
            Assert.Equal("Problem code 77", Advice.Label(77));
            Assert.Equal(Tone.Bad, Advice.ToneOf(77));
        }

        [Fact]
        public void DriverOriginAgeAndSignatureRules()
        {
            var now = new DateTime(2026, 12, 15, 14, 30, 0);
            DeviceRecord oem = Dev("Net", "LAN", @"PCI\VEN_10EC&DEV_8168", provider: "Realtek", inf: "oem3.inf", date: new DateTime(2020, 12, 15));
            Assert.True(oem.IsThirdParty);
            // The age boundary sits at six years before the given time: exactly six years is not
            // old, and one day more is.
            Assert.False(oem.IsOld(now));
            oem.DriverDate = new DateTime(2020, 12, 14);
            Assert.True(oem.IsOld(now));
            // A Microsoft provider is never third party, even with an oem INF. Without a provider,
            // a non-oem INF is not third party either, but any other provider makes it so.
            Assert.False(Dev("Net", "LAN", "X", provider: "Microsoft", inf: "oem3.inf").IsThirdParty);
            Assert.False(Dev("Net", "LAN", "X", inf: "net.inf").IsThirdParty);
            Assert.True(Dev("Net", "LAN", "X", provider: "Intel", inf: "net.inf").IsThirdParty);

            DeviceRecord failing = Dev("Net", "LAN", "X", 10);
            // A problem code with no INF counts as unknown; once an INF name is set, the device no
            // longer does.
            Assert.True(failing.IsUnknown);
            failing.InfName = "oem3.inf";
            Assert.False(failing.IsUnknown);

            Tone tone;
            oem.Signed = false; oem.Signer = "Microsoft Windows Hardware Compatibility Publisher";
            // The Signed flag wins over the signer name, so a signer alone never yields WHQL.
            Assert.Equal("Unsigned", oem.SignatureLabel(out tone));
            oem.Signed = true;
            Assert.Equal("WHQL", oem.SignatureLabel(out tone));
            Assert.Equal(Tone.Good, tone);
        }

        [Fact]
        public void AttentionPutsErrorsBeforeDisabledDevices()
        {
            var s = new Snapshot();
            s.Devices.Add(Dev("A", "Alpha", "X", 22));
            s.Devices.Add(Dev("A", "Zulu", "X", 43));
            s.Devices.Add(Dev("A", "Beta", "X", 0));
            s.Devices.Add(Dev("A", "Mike", "X", 28));
            // Errors (28, 43) come before the disabled device (22), and problem 0 is left out
            // entirely.
            Assert.Equal(new[] { "Mike", "Zulu", "Alpha" }, s.Attention.Select(d => d.Name));
            Assert.Equal(2, s.ErrorCount);
            Assert.Equal(1, s.DisabledCount);
        }

        [Fact]
        public void SupportTargetNamesLaptopBoardOrMaker()
        {
            var laptop = new Snapshot { Machine = new MachineInfo { Manufacturer = "Acer", Model = "Acer Nitro 5 AN515-55", IsLaptop = true }, BoardProduct = "Octavia_CFS" };
            SupportTarget t = SupportTarget.From(laptop);
            // The maker's name is stripped from the front of the laptop model, while the query
            // keeps the full model text.
            Assert.Equal("Nitro 5 AN515-55", t.Model);
            Assert.Equal("Acer Nitro 5 AN515-55 drivers", t.Query);

            var desktop = new Snapshot { Machine = new MachineInfo { Manufacturer = "System manufacturer", Model = "System Product Name" },
                                         BoardMaker = "ASUSTeK COMPUTER INC.", BoardProduct = "PRIME B450M-A" };
            t = SupportTarget.From(desktop);
            // Placeholder system names send the target to the board. The board maker's long name
            // is shortened in the phrase.
            Assert.True(t.IsBoard);
            Assert.Equal("the ASUS support page for your PRIME B450M-A motherboard", t.Phrase);

            var blank = new Snapshot { Machine = new MachineInfo { Manufacturer = "Dell Inc.", Model = "To be filled by O.E.M." }, BoardProduct = "Default string" };
            t = SupportTarget.From(blank);
            // Placeholder model and board strings fall back to the maker alone, with the company
            // suffix trimmed.
            Assert.Equal("the Dell support page for your PC", t.Phrase);
            Assert.Null(new SupportTarget().Query);
        }
    }
}
