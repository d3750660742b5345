/*
 * Turns Windows hardware-ID strings into buyer-readable vendor, device and class descriptions
 * using small tables built in memory. Parse tries the known ID shapes in a fixed order (Bluetooth,
 * PCI or HD Audio, USB or HID, ACPI, monitor, a bare vendor:device pair, and finally just the
 * enumerator) and fills an IdInfo from the first shape that matches. Classify then combines a
 * DeviceRecord's class name, display text, raw IDs and parsed IdInfo to choose a DevKind, which
 * KindLabel and SupportSection turn into phrases. Sanitize and SanitizeAll shorten IDs for display
 * by eliding long hex runs and dropping instance paths, and MatchKey rebuilds a compact key from a
 * parsed IdInfo.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LanmeLio.DriverInspector {

    /// <summary>
    /// Small offline lookup tables.  These are deliberately small: the point
    /// is to turn a cryptic ID into something a buyer recognises ("Realtek",
    /// "Broadcom", "Bluetooth company"), never to be a complete database.
    /// </summary>
    internal static class IdDb {
        /// <summary>
        /// Builds a lookup from a "key=value|key=value" string: entries are split on '|' and each
        /// entry is split at its first '='.
        /// </summary>
        static Dictionary<string, string> Table(string s) {
            // Keys compare case-insensitively, so a lowercase query such as "10ec" still finds the
            // "10EC=Realtek" entry.
            var d = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string kv in s.Split('|')) {
                // Only the first '=' splits, so a key such as "PCI:10EC:8168" keeps its colons and
                // a value may itself contain '='.
                int i = kv.IndexOf('=');
                // An entry with no '=' (index -1) or with an empty key (index 0) is skipped; a
                // repeated key overwrites the earlier value because the indexer is used rather
                // than Add.
                if (i > 0) d[kv.Substring(0, i).Trim()] = kv.Substring(i + 1).Trim();
            }
            // The dictionaries are filled once here and the code below only reads them.
            return d;
        }
        /// <summary>
        /// A null key or a key not in the table both yield null, so callers can chain lookups with
        /// ?? fallbacks.
        /// </summary>
        static string Get(Dictionary<string, string> d, string key) { string v; return (key != null && d.TryGetValue(key, out v)) ? v : null; }

        // PCI/PCIe vendor IDs.
        static readonly Dictionary<string, string> Pci = Table(
            "1000=Broadcom (LSI)|1002=AMD|1013=Cirrus Logic|1022=AMD|1025=Acer|1028=Dell|102B=Matrox|1033=NEC|"
          + "1039=SiS|103C=HP|1043=ASUS|104A=STMicroelectronics|104C=Texas Instruments|104D=Sony|106B=Apple|"
          + "1071=Mitac|1077=QLogic|1093=National Instruments|1095=Silicon Image|10B7=3Com|10CF=Fujitsu|"
          + "10DE=NVIDIA|10EC=Realtek|10EE=Xilinx|1102=Creative Labs|1106=VIA Technologies|111D=IDT|"
          + "1131=NXP|1166=Broadcom|1179=Toshiba|1180=Ricoh|11AB=Marvell|11D4=Analog Devices|1217=O2 Micro|"
          + "1234=QEMU|126F=Silicon Motion|1274=Ensoniq|1283=ITE|12D8=Pericom|1344=Micron|13F6=C-Media|"
          + "13FE=Advantech|1414=Microsoft|1425=Chelsio|144D=Samsung|1458=Gigabyte|1462=MSI|14C3=MediaTek|"
          + "14E4=Broadcom|14F1=Conexant|152D=Quanta|1558=Clevo|15AD=VMware|15B3=Mellanox|15B7=SanDisk (Western Digital)|"
          + "168C=Qualcomm Atheros|1734=Fujitsu|17A0=Genesys Logic|17AA=Lenovo|17CB=Qualcomm|1814=Ralink (MediaTek)|"
          + "1854=LG Electronics|1912=Renesas|1924=Solarflare|1969=Qualcomm Atheros|197B=JMicron|1987=Phison|"
          + "19A2=Emulex|19E5=Huawei|1A03=ASPEED|1A56=Killer Networking|1AB8=Parallels|1AE0=Google|"
          + "1AF4=Red Hat (VirtIO)|1B21=ASMedia|1B36=Red Hat (QEMU)|1B4B=Marvell|1B6F=Etron|1B73=Fresco Logic|"
          + "1B96=Western Digital|1BB1=Seagate|1C58=HGST (Western Digital)|1C5C=SK hynix|1CC1=ADATA|"
          + "1D0F=Amazon|1D17=Zhaoxin|1D6A=Aquantia|1D72=Xiaomi|1D94=Hygon|1D97=Lexar (Longsys)|1E0F=KIOXIA|"
          + "1E49=YMTC|1E4B=MAXIO|2646=Kingston|5333=S3 Graphics|5853=Xen|8086=Intel|8087=Intel|80EE=VirtualBox (Oracle)|"
          + "8384=SigmaTel (IDT)|9005=Adaptec");

        // USB vendor IDs.
        static readonly Dictionary<string, string> Usb = Table(
            "03EB=Microchip (Atmel)|03F0=HP|0403=FTDI|0408=Quanta|0409=NEC|0411=Buffalo|0424=Microchip (SMSC)|"
          + "043D=Lexmark|0451=Texas Instruments|0458=Genius (KYE)|045E=Microsoft|046A=Cherry|046D=Logitech|"
          + "0471=Philips|047F=Poly (Plantronics)|0480=Toshiba|0482=Kyocera|0483=STMicroelectronics|0489=Foxconn|"
          + "048D=ITE|0499=Yamaha|04A9=Canon|04B4=Infineon (Cypress)|04B8=Epson|04CA=Lite-On|04D9=Holtek|"
          + "04DA=Panasonic|04E8=Samsung|04F2=Chicony|04F3=Elan|04F9=Brother|0502=Acer|050D=Belkin|054C=Sony|"
          + "057E=Nintendo|0582=Roland|058F=Alcor Micro|059F=LaCie|05AC=Apple|05E3=Genesys Logic|062A=MosArt|"
          + "067B=Prolific|06CB=Synaptics|0738=Mad Catz|0781=SanDisk|0846=NETGEAR|08BB=Texas Instruments|"
          + "08FF=AuthenTec|090C=Silicon Motion|091E=Garmin|0930=Toshiba|0951=Kingston|0A12=Qualcomm (CSR)|"
          + "0A5C=Broadcom|0B05=ASUS|0B0E=Jabra|0B95=ASIX|0BB4=HTC|0BC2=Seagate|0BDA=Realtek|0C45=Microdia (Sonix)|"
          + "0CF3=Qualcomm Atheros|0D62=Darfon|0D8C=C-Media|0DB0=MSI|0E0F=VMware|0E6F=PDP|0E8D=MediaTek|"
          + "0F0D=Hori|0FCE=Sony Mobile|0FD9=Elgato|1004=LG Electronics|1038=SteelSeries|1050=Yubico|"
          + "1058=Western Digital|10C4=Silicon Labs|1199=Sierra Wireless|1235=Focusrite|12D1=Huawei|"
          + "138A=Synaptics (Validity)|1395=EPOS / Sennheiser|13B1=Linksys|13D3=AzureWave|13FE=Phison|"
          + "148F=Ralink (MediaTek)|152D=JMicron|1462=MSI|1532=Razer|1546=u-blox|174F=Syntek|17E9=DisplayLink|"
          + "17EF=Lenovo|18A5=Verbatim|18D1=Google|1915=Nordic Semiconductor|1A2C=China Resource Semico|"
          + "1A40=Terminus Technology|1A86=QinHeng (WCH)|1B1C=Corsair|1BCF=Sunplus Innovation|1C4F=SiGma Micro|"
          + "1C7A=EgisTec|1D6B=Linux Foundation|1E71=NZXT|1E7D=ROCCAT|2001=D-Link|2040=Hauppauge|"
          + "2109=VIA Labs|22B8=Motorola|2341=Arduino|2357=TP-Link|24AE=Rapoo|2516=Cooler Master|"
          + "2717=Xiaomi|27C6=Goodix|28DE=Valve|2DC8=8BitDo|2E8A=Raspberry Pi|30C9=Luxvisions|3434=Keychron|"
          + "413C=Dell|5986=Acer (Bison)|7392=Edimax|8086=Intel|8087=Intel|80EE=VirtualBox (Oracle)|8564=Transcend");

        // ACPI _HID prefix -> maker.  The first three letters of an ACPI HID
        // name the registered company.
        static readonly Dictionary<string, string> Acpi = Table(
            "INT=Intel|INTC=Intel|PNP=Standard (Microsoft)|ACPI=Standard ACPI|AMDI=AMD|AMD=AMD|ELAN=Elan|ETD=Elan|"
          + "SYNA=Synaptics|SYN=Synaptics|MSFT=Microsoft|MSHW=Microsoft Surface|ATK=ASUS|ASUS=ASUS|LEN=Lenovo|"
          + "IDEA=Lenovo|HPQ=HP|DELL=Dell|NVDA=NVIDIA|QCOM=Qualcomm|BCM=Broadcom|BRCM=Broadcom|ALPS=Alps|"
          + "WCOM=Wacom|GDIX=Goodix|SMO=STMicroelectronics|STM=STMicroelectronics|TOS=Toshiba|SNY=Sony|"
          + "SAM=Samsung|FUJ=Fujitsu|IFX=Infineon|NXP=NXP|ATML=Microchip (Atmel)|ACR=Acer|ACER=Acer|MSI=MSI");

        // Monitor maker codes --- the first three letters of the EDID PnP ID.
        static readonly Dictionary<string, string> Monitors = Table(
            "ACI=ASUS|AUS=ASUS|ACR=Acer|AOC=AOC|APP=Apple|AUO=AU Optronics|BNQ=BenQ|BOE=BOE|CMN=Innolux|"
          + "CSO=CSOT|DEL=Dell|ENC=EIZO|GBT=Gigabyte|GSM=LG|HPN=HP|HWP=HP|IVM=iiyama|IVO=InfoVision|"
          + "LEN=Lenovo|LGD=LG Display|LPL=LG Display|MSI=MSI|NEC=NEC|PHL=Philips|SAM=Samsung|SDC=Samsung Display|"
          + "SHP=Sharp|SNY=Sony|VSC=ViewSonic|XMI=Xiaomi|MEI=Panasonic|HSD=HannStar|TMX=Tianma|NCP=Panda|"
          + "HKC=HKC|KTC=KTC");

        // Bluetooth SIG company identifiers (a different ID space from USB).
        static readonly Dictionary<string, string> BluetoothSig = Table(
            "0002=Intel|0006=Microsoft|000A=Qualcomm (CSR)|000D=Texas Instruments|000F=Broadcom|001D=Qualcomm|"
          + "0046=MediaTek|004C=Apple|0057=Harman|005D=Realtek|0075=Samsung|0087=Garmin|009E=Bose|"
          + "00E0=Google|012D=Sony|0171=Amazon");

        // A handful of device names, keyed bus:vendor:device.
        static readonly Dictionary<string, string> Devices = Table(
            "PCI:10EC:5287=RTL8411B PCI Express card reader|PCI:10EC:5229=RTS5229 PCI Express card reader|"
          + "PCI:10EC:522A=RTS522A PCI Express card reader|PCI:10EC:525A=RTS525A PCI Express card reader|"
          + "PCI:10EC:5249=RTS5249 PCI Express card reader|PCI:10EC:8168=RTL8111/8168 Gigabit Ethernet|"
          + "PCI:10EC:8136=RTL810x Fast Ethernet|PCI:10EC:8125=RTL8125 2.5 Gigabit Ethernet|"
          + "PCI:10EC:B822=RTL8822BE Wi-Fi|PCI:10EC:C821=RTL8821CE Wi-Fi|PCI:10EC:C822=RTL8822CE Wi-Fi|"
          + "PCI:10EC:B852=RTL8852BE Wi-Fi 6|PCI:8086:2723=Wi-Fi 6 AX200|PCI:8086:2725=Wi-Fi 6E AX210|"
          + "PCI:8086:24FD=Wireless 8265|PCI:8086:095A=Wireless 7265|PCI:8086:A370=Wireless-AC 9560|"
          + "PCI:8086:9DF0=Wireless-AC 9560|PCI:8086:06F0=Wi-Fi 6 AX201|PCI:8086:A0F0=Wi-Fi 6 AX201|"
          + "PCI:8086:15B8=Ethernet I219-V|PCI:8086:15BB=Ethernet I219-LM|PCI:8086:1539=I211 Gigabit Ethernet|"
          + "PCI:8086:15F3=Ethernet I225-V|PCI:168C:003E=QCA6174 Wi-Fi|PCI:168C:0042=QCA9377 Wi-Fi|"
          + "PCI:14E4:43A0=BCM4360 Wi-Fi|PCI:1B21:1242=ASM1142 USB 3.1 controller|"
          + "PCI:1B21:2142=ASM2142 USB 3.1 controller|PCI:1912:0014=uPD720201 USB 3.0 controller|"
          + "PCI:1912:0015=uPD720202 USB 3.0 controller|USB:8087:0026=AX201 Bluetooth|USB:8087:0029=AX200 Bluetooth|"
          + "USB:8087:0032=AX210 Bluetooth|USB:8087:0033=AX211 Bluetooth|USB:8087:0025=Wireless-AC 9260 Bluetooth|"
          + "USB:8087:0AAA=Wireless-AC 9560 Bluetooth|USB:8087:0A2B=Wireless 8265 Bluetooth|USB:8087:0A2A=Wireless 7265 Bluetooth|"
          + "USB:046D:C52B=Unifying receiver|USB:046D:C548=Bolt receiver|USB:046D:C534=Nano receiver|"
          + "USB:0BDA:8153=RTL8153 USB Gigabit Ethernet|USB:0BDA:8152=RTL8152 USB Fast Ethernet|"
          + "USB:0B95:1790=AX88179 USB 3.0 Gigabit Ethernet|USB:1A86:7523=CH340 USB serial adapter|"
          + "USB:067B:2303=PL2303 USB serial adapter|USB:0403:6001=FT232 USB serial adapter|"
          + "USB:10C4:EA60=CP210x USB serial adapter|USB:05AC:12A8=iPhone|USB:05E3:0610=USB 2.0 hub|"
          + "USB:0000:0002=Device descriptor request failed");

        /// <summary>
        /// Keyed by the whole ACPI ID (vendor letters plus four hex digits, e.g. "PNP0C0A"),
        /// matching the vendor + device key built in the ACPI branch of Parse.
        /// </summary>
        static readonly Dictionary<string, string> AcpiDevices = Table(
            "PNP0C0A=Battery|ACPI0003=AC adapter|PNP0C0D=Lid switch|PNP0C0C=Power button|PNP0C0E=Sleep button|"
          + "PNP0C14=ACPI WMI interface|PNP0C09=Embedded controller|PNP0A08=PCI Express root complex|"
          + "PNP0103=High precision event timer|PNP0B00=Real-time clock|PNP0100=System timer|"
          + "PNP0000=Interrupt controller|PNP0C04=Numeric data processor|PNP0303=PS/2 keyboard|"
          + "PNP0F13=PS/2 mouse|PNP0C50=HID over I2C device|MSFT0101=TPM 2.0 security chip|"
          + "ACPI000E=Time and alarm device|ACPI0010=Processor container|PNP0C02=Motherboard resources|"
          + "INT33A1=Intel Power Engine Plug-in|INT3400=Intel Dynamic Platform and Thermal Framework|"
          + "INT33D5=Intel HID event filter|INT34BB=Intel Serial IO GPIO controller|INT34C5=Intel Serial IO GPIO controller|"
          + "INT34C6=Intel Serial IO GPIO controller|INT3450=Intel Serial IO GPIO controller|INT3455=Intel Serial IO GPIO controller");

        // PCI class/subclass -> the buyer-facing phrase.
        static readonly Dictionary<string, string> PciClasses = Table(
            "0101=IDE controller|0104=RAID controller|0106=SATA controller|0107=SAS controller|0108=NVMe SSD controller|"
          + "0180=Storage controller|0200=Ethernet controller|0280=Network controller (usually Wi-Fi)|0300=Graphics controller|"
          + "0302=3D graphics controller|0380=Display controller|0400=Video device|0401=Audio device|"
          + "0403=High Definition Audio controller|0480=Multimedia controller|0500=RAM controller|0580=Memory controller|"
          + "0600=Host bridge (chipset)|0601=ISA / LPC bridge (chipset)|0604=PCI bridge|0680=Bridge|0700=Serial port|"
          + "0780=Communication controller (often Intel Management Engine)|0805=SD card host controller|"
          + "0880=System peripheral (chipset)|0C00=FireWire controller|0C03=USB controller|"
          + "0C05=SMBus controller (chipset)|0C80=Serial bus controller (often Intel Serial IO)|0D11=Bluetooth controller|"
          + "0D80=Wireless controller|1080=Encryption controller|1180=Signal processing controller (often thermal management)|"
          + "1200=Processing accelerator|FF00=Vendor-specific device");

        /// <summary>
        /// Keyed by the two-digit PCI base class only; Parse uses it when the four-digit
        /// class+subclass key is missing from PciClasses, so "CC_0290" still reads as "Network
        /// controller".
        /// </summary>
        static readonly Dictionary<string, string> PciBase = Table(
            "00=Unclassified device|01=Storage controller|02=Network controller|03=Display controller|04=Multimedia controller|"
          + "05=Memory controller|06=Bridge (chipset)|07=Communication controller|08=System peripheral|09=Input device|"
          + "0A=Docking station|0B=Processor|0C=Serial bus controller|0D=Wireless controller|0E=Intelligent controller|"
          + "0F=Satellite controller|10=Encryption controller|11=Signal processing controller|12=Processing accelerator|"
          + "13=Instrumentation|FF=Vendor-specific device");

        /// <summary>
        /// Keyed by the two-digit USB class code taken from a "\CLASS_xx" compatible ID; Bluetooth
        /// radios are recognised separately in Parse before this table is consulted.
        /// </summary>
        static readonly Dictionary<string, string> UsbClasses = Table(
            "01=Audio|02=Communications (modem / network)|03=Human interface device (keyboard, mouse, controller)|"
          + "05=Physical interface|06=Imaging (camera / scanner)|07=Printer|08=Mass storage|09=USB hub|"
          + "0A=Communications data|0B=Smart card reader|0D=Content security|0E=Video (webcam)|0F=Personal healthcare|"
          + "10=Audio / video|11=Billboard (USB-C alternate mode)|12=USB-C bridge|DC=Diagnostic device|"
          + "E0=Wireless controller|EF=Miscellaneous|FE=Application-specific (firmware update)|FF=Vendor-specific");

        /// <summary>
        /// Matches a run of at least 12 hex digits that does not begin inside a longer hex run and
        /// is not preceded by '-' or '{', so the hyphen-separated groups of a braced GUID are not
        /// matched while long serial or instance numbers are.
        /// </summary>
        static readonly Regex HexRun = new Regex(@"(?<![0-9A-Fa-f\-{])[0-9A-Fa-f]{12,}(?![0-9A-Fa-f])",
            RegexOptions.Compiled);

        // ------------------------------------------------------------------
        // Public API
        // ------------------------------------------------------------------

        public static string PciVendor(string id) { return Get(Pci, id); }
        /// <summary>
        /// Both vendor helpers return null for a null or unknown ID; the ID is the bare four hex
        /// digits, without any VEN_ or VID_ prefix.
        /// </summary>
        public static string UsbVendor(string id) { return Get(Usb, id); }

        /// <summary>
        /// Produces a display form of an ID, or null when it is blank or looks like an instance
        /// path.
        /// </summary>
        public static string Sanitize(string id) {
            if (string.IsNullOrWhiteSpace(id)) return null;
            var t = id.Trim();
            // Any ID containing '#' is dropped entirely instead of shortened.
            if (t.IndexOf('#') >= 0) return null;            // a mangled instance path
            // Each long hex run becomes a single ellipsis, e.g.
            // "USB\VID_046D&PID_C52B\1A2B3C4D5E6F" becomes "USB\VID_046D&PID_C52B\…" while
            // "VID_046D" stays intact because it is only four digits.
            return HexRun.Replace(t, "…");
        }

        /// <summary>
        /// Sanitizes every ID, discards the null or empty results and removes case-insensitive
        /// duplicates.
        /// </summary>
        public static string[] SanitizeAll(IEnumerable<string> ids) {
            // A null sequence yields an empty array, never null.
            if (ids == null) return new string[0];
            return ids.Select(Sanitize).Where(s => !string.IsNullOrEmpty(s)).Distinct(System.StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Recognises one hardware ID and returns a filled IdInfo; compatible IDs are consulted
        /// only for class codes (CC_ and CLASS_ entries), never for vendor or device numbers.
        /// </summary>
        public static IdInfo Parse(string raw, IEnumerable<string> compatible) {
            // Blank input returns this IdInfo with nothing set, and so does an unrecognised ID
            // that has no enumerator.
            var r = new IdInfo();
            if (string.IsNullOrWhiteSpace(raw)) return r;
            // Surrounding quotes and spaces are stripped and everything is uppercased, which lets
            // every pattern below use uppercase hex classes only.
            string id = raw.Trim().Trim('"', '\'', ' ').ToUpperInvariant();
            // The ID and all compatible IDs are joined with spaces into one searchable string for
            // the class-code patterns.
            string text = id + " " + string.Join(" ", (compatible ?? new string[0]).Select(c => c.ToUpperInvariant()));
            int bs = id.IndexOf('\\');
            // The enumerator is the text before the first backslash, e.g. "PCI" for
            // "PCI\VEN_10EC&DEV_8168"; it stays null when there is no backslash or the ID starts
            // with one.
            string enumerator = bs > 0 ? id.Substring(0, bs) : null;

            // Each branch assigns m inside its condition, so the groups read in a branch always
            // come from the pattern that just succeeded.
            Match m;

            // ---- Bluetooth SIG (BTHENUM\{UUID}_VID&0002025D_PID&...) -----
            if ((m = Regex.Match(id, @"VID&0{1,3}([12])([0-9A-F]{4})_PID&([0-9A-F]{4})")).Success) {
                // The digit after the leading zeros picks the ID space: "VID&0001005D_PID&1234"
                // gives group 1 "1", so vendor 005D is looked up as a Bluetooth company (Realtek),
                // while a "2" sends the same four digits to the USB vendor table.
                bool isSig = m.Groups[1].Value == "1";
                r.Bus = "BTH";
                // Only an enumerator starting with "HID" marks the device as a Bluetooth input
                // device.
                r.BusLabel = enumerator != null && enumerator.StartsWith("HID", System.StringComparison.Ordinal)
                    ? "Bluetooth input device" : "Bluetooth device";
                r.VendorId = m.Groups[2].Value;
                r.VendorSource = isSig ? "Bluetooth company" : "USB vendor";
                r.VendorName = isSig ? Get(BluetoothSig, r.VendorId) : Get(Usb, r.VendorId);
                r.DeviceId = m.Groups[3].Value;
                // The short ID is just the matched VID/PID fragment, not the whole Bluetooth path.
                r.ShortId = m.Value;
                // Returning here keeps the later VEN_/DEV_ and VID_ patterns from reinterpreting a
                // Bluetooth ID.
                return r;
            }

            // ---- HD Audio codec (HDAUDIO\FUNC_01&VEN_10EC&DEV_1220) -------
            if (enumerator != "ACPI" && (m = Regex.Match(id, @"VEN_([0-9A-F]{4})&DEV_([0-9A-F]{4})")).Success) {
                // ACPI IDs are excluded so that an ACPI "VEN_&DEV_" form reaches the ACPI branch;
                // an ID counts as an HD Audio codec when its enumerator is HDAUDIO or INTELAUDIO
                // or it contains "FUNC_0", and every other VEN_/DEV_ ID is treated as PCI.
                bool hdaudio = enumerator == "HDAUDIO" || enumerator == "INTELAUDIO" || id.Contains("FUNC_0");
                r.Bus = hdaudio ? "HDAUDIO" : "PCI";
                r.BusLabel = hdaudio ? "HD Audio codec" : "PCI device";
                r.VendorId = m.Groups[1].Value;
                r.VendorSource = hdaudio ? "codec vendor" : "PCI vendor";
                // Codec vendors are looked up in the PCI vendor table as well, since both use the
                // same four-digit vendor numbers.
                r.VendorName = Get(Pci, r.VendorId);
                r.DeviceId = m.Groups[2].Value;
                // The curated device names are only keyed for PCI, so codecs never get a
                // DeviceName.
                if (!hdaudio) r.DeviceName = Get(Devices, "PCI:" + r.VendorId + ":" + r.DeviceId);
                // subsystem = the laptop maker's own badge
                var sub = Regex.Match(id, @"SUBSYS_([0-9A-F]{4})([0-9A-F]{4})");
                // PCI writes SUBSYS_ssssvvvv: the last four digits name the board maker, so
                // SUBSYS_380917AA gives 17AA. A codec writes SUBSYS_vvvvssss: SUBSYS_17AA2215 gives
                // 17AA. It is recorded only when it is non-zero and differs from the chip vendor.
                string board = sub.Groups[hdaudio ? 1 : 2].Value;
                // With SUBSYS absent, board is empty and the Success check stops it; "0000" or a
                // value equal to the chip vendor adds nothing and is ignored.
                if (sub.Success && board != "0000" && board != r.VendorId) {
                    r.BoardVendorId = board;
                    r.BoardVendorName = Get(Pci, r.BoardVendorId);
                }
                // REV_ accepts two to four hex digits, so "REV_15" yields "15".
                var rev = Regex.Match(id, @"REV_([0-9A-F]{2,4})");
                if (rev.Success) r.Revision = rev.Groups[1].Value;
                if (hdaudio) {
                    var func = Regex.Match(id, @"FUNC_([0-9A-F]{2})");
                    // Function 02 is reported as a modem codec and any other function, or no FUNC_
                    // at all, as an audio codec.
                    r.ClassText = func.Success && func.Groups[1].Value == "02"
                        ? "Modem codec" : "Audio codec (speakers, headphones, microphone)";
                    // A codec short ID keeps its enumerator (HDAUDIO when none) and the FUNC_ part
                    // when present, but drops SUBSYS and REV.
                    r.ShortId = (enumerator ?? "HDAUDIO") + "\\" + (func.Success ? "FUNC_" + func.Groups[1].Value + "&" : "")
                        + "VEN_" + r.VendorId + "&DEV_" + r.DeviceId;
                } else {
                    // The PCI short ID keeps only vendor and device, so cards differing only by
                    // subsystem or revision share it.
                    r.ShortId = "PCI\\VEN_" + r.VendorId + "&DEV_" + r.DeviceId;
                    // The class code is searched in the combined text because it usually appears
                    // in a compatible ID such as "PCI\CC_020000"; the first two byte pairs give
                    // "0200", read as "Ethernet controller".
                    var cc = Regex.Match(text, @"CC_([0-9A-F]{2})([0-9A-F]{2})");
                    // When the class+subclass pair is unknown, the base class alone is tried, and
                    // ClassText stays null if neither table knows it.
                    if (cc.Success) r.ClassText = Get(PciClasses, cc.Groups[1].Value + cc.Groups[2].Value)
                                               ?? Get(PciBase, cc.Groups[1].Value);
                }
                return r;
            }

            // ---- USB / HID (USB\VID_046D&PID_C52B&MI_00) -----------------
            if ((m = Regex.Match(id, @"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})")).Success) {
                // USB and HID IDs share the VID_&PID_ form; only an enumerator of exactly "HID"
                // makes it a HID device.
                bool hid = enumerator == "HID";
                r.Bus = hid ? "HID" : "USB";
                r.BusLabel = hid ? "USB input device (HID)" : "USB device";
                r.VendorId = m.Groups[1].Value;
                r.VendorSource = "USB vendor";
                r.VendorName = Get(Usb, r.VendorId);
                r.DeviceId = m.Groups[2].Value;
                // The device-name key has the form "USB:vendor:device", e.g. "USB:046D:C52B" gives
                // "Unifying receiver".
                r.DeviceName = Get(Devices, "USB:" + r.VendorId + ":" + r.DeviceId);
                // Unlike the PCI branch, a USB revision must be exactly four hex digits.
                var rev = Regex.Match(id, @"REV_([0-9A-F]{4})"); if (rev.Success) r.Revision = rev.Groups[1].Value;
                // The MI_ interface number is kept in the short ID so the separate functions of
                // one composite device stay distinguishable.
                var mi = Regex.Match(id, @"MI_([0-9A-F]{2})");
                r.ShortId = (hid ? "HID" : "USB") + "\\VID_" + r.VendorId + "&PID_" + r.DeviceId
                    + (mi.Success ? "&MI_" + mi.Groups[1].Value : "");
                // The leading backslash means only a standalone compatible ID such as
                // "USB\CLASS_E0&SUBCLASS_01&PROT_01" matches; subclass and protocol are optional
                // groups 3 and 5.
                var cls = Regex.Match(text, @"\\CLASS_([0-9A-F]{2})(&SUBCLASS_([0-9A-F]{2}))?(&PROT_([0-9A-F]{2}))?");
                if (cls.Success) {
                    string cc = cls.Groups[1].Value;
                    // Class E0 with subclass 01 and protocol 01 is reported as a Bluetooth radio;
                    // any other class code goes through the USB class table.
                    r.ClassText = cc == "E0" && cls.Groups[3].Value == "01" && cls.Groups[5].Value == "01"
                        ? "Bluetooth radio" : Get(UsbClasses, cc);
                } else if (hid) r.ClassText = "Human interface device (keyboard, mouse, controller)";
                // When no class entry is found, a HID device still receives the generic
                // input-device text, while a plain USB device keeps ClassText null.
                return r;
            }

            // ---- ACPI (ACPI\PNP0C0A, ACPI\VEN_INTC&DEV_1055, *PNP0303) ----
            if ((m = Regex.Match(id, @"^(?:ACPI\\)?VEN_([A-Z]{3,4})&DEV_([0-9A-F]{4})")).Success
                || (m = Regex.Match(id, @"^(?:ACPI\\|\*)([A-Z]{3,4}?)([0-9A-F]{4})$")).Success
                || (enumerator == "ACPI" && (m = Regex.Match(id, @"^ACPI\\([A-Z]{3,4})([0-9A-F]{4})")).Success)) {
                // Three ACPI shapes are tried in order: "VEN_xxxx&DEV_hhhh" with an optional
                // "ACPI\" prefix; "ACPI\" or "*" followed by three or four letters and exactly
                // four hex digits to the end, with the shortest letter run tried first (so
                // "*PNP0303" gives PNP/0303 and "ACPI\ACPI0003" gives ACPI/0003); and, for the
                // ACPI enumerator only, a longer tail after the first four hex digits.
                r.Bus = "ACPI";
                r.BusLabel = "ACPI (motherboard / firmware) device";
                string vendor = m.Groups[1].Value, device = m.Groups[2].Value;
                // A four-letter capture may really be a three-letter vendor
                // followed by a hex digit of the device number; fall back to
                // the three-letter vendor when only that one is known.
                string vName = Get(Acpi, vendor);
                // For example "ACPI\ETDA1234" captures ETDA/1234; ETDA is unknown but ETD is Elan,
                // so the vendor becomes ETD and the device A1234.
                if (vName == null && vendor.Length == 4) {
                    var shortName = Get(Acpi, vendor.Substring(0, 3));
                    // vendor and device are rewritten together so vendor + device still spells the
                    // original characters for the device table and short ID.
                    if (shortName != null) { vName = shortName; device = vendor.Substring(3) + device; vendor = vendor.Substring(0, 3); }
                }
                r.VendorId = vendor;
                r.VendorSource = "ACPI vendor";
                r.VendorName = vName;
                r.DeviceId = device;
                // The device name is keyed by the full ACPI ID, e.g. PNP + 0C0A gives "Battery".
                r.DeviceName = Get(AcpiDevices, vendor + device);
                r.ShortId = "ACPI\\" + vendor + device;
                return r;
            }

            // ---- Monitor / display hardware (MONITOR\ACI27C4) -------------
            if (enumerator == "MONITOR" || enumerator == "DISPLAY") {
                // A MONITOR or DISPLAY ID needs a backslash, three letters and four hex digits,
                // e.g. "MONITOR\ACI27C4" gives ACI (ASUS) and 27C4; without such a match it falls
                // through to the later branches.
                if ((m = Regex.Match(id, @"\\([A-Z]{3})([0-9A-F]{4})")).Success) {
                    r.Bus = "MONITOR"; r.BusLabel = "Monitor / built-in screen";
                    r.VendorId = m.Groups[1].Value; r.VendorSource = "display maker";
                    r.VendorName = Get(Monitors, r.VendorId);
                    r.DeviceId = m.Groups[2].Value;
                    r.ClassText = "Display panel";
                    // The short ID always uses the MONITOR prefix, even when the enumerator was
                    // DISPLAY.
                    r.ShortId = "MONITOR\\" + r.VendorId + r.DeviceId;
                    return r;
                }
            }

            // ---- Task Manager style "1022:15E9" (we must guess the bus) ---
            if ((m = Regex.Match(id, @"^([0-9A-F]{4})\s*[:&\s]\s*([0-9A-F]{4})$")).Success) {
                // A bare pair of four-digit hex numbers separated by ':', '&' or whitespace
                // carries no bus, so it must be guessed.
                string v = m.Groups[1].Value, d = m.Groups[2].Value;
                // PCI is chosen when the PCI table knows the vendor or the USB table does not:
                // "1022:15E9" is PCI (AMD), "046D:C52B" is USB (Logitech), and a vendor unknown to
                // both defaults to PCI.
                bool pci = Get(Pci, v) != null || Get(Usb, v) == null;
                r.Bus = pci ? "PCI" : "USB"; r.BusLabel = pci ? "PCI device (guessed)" : "USB device (guessed)";
                r.VendorId = v; r.VendorSource = pci ? "PCI vendor" : "USB vendor";
                r.VendorName = pci ? Get(Pci, v) : Get(Usb, v);
                r.DeviceId = d; r.DeviceName = Get(Devices, (pci ? "PCI:" : "USB:") + v + ":" + d);
                // The short ID is rewritten into the full PCI or USB form so it reads like a real
                // hardware ID.
                r.ShortId = pci ? "PCI\\VEN_" + v + "&DEV_" + d : "USB\\VID_" + v + "&PID_" + d;
                return r;
            }

            // ---- anything else: at least name the bus ---------------------
            if (enumerator != null) {
                // Only the bus is known here; vendor and device fields stay unset.
                r.Bus = enumerator;
                r.BusLabel = BusName(enumerator);
                // The short ID comes from the original raw string, so it keeps its case, and it is
                // null when the raw ID contains '#'.
                r.ShortId = Sanitize(raw.Trim());
            }
            // An ID without a backslash that matched nothing returns the empty IdInfo.
            return r;
        }

        /// <summary>Map a bus/enumerator name to a plain phrase.</summary>
        public static string BusName(string bus) {
            // The comparison is case-insensitive; a null bus becomes "" and falls to the default
            // branch.
            switch ((bus ?? "").ToUpperInvariant()) {
                case "PCI": return "PCI device";
                case "USB": return "USB device";
                case "HID": return "Input device (HID)";
                case "ACPI": return "ACPI (motherboard / firmware) device";
                case "HDAUDIO": case "INTELAUDIO": return "HD Audio device";
                case "ROOT": return "Software device created by Windows or a driver";
                case "SWD": return "Software device";
                case "USBSTOR": return "USB storage";
                case "SCSI": return "Storage device";
                case "STORAGE": return "Storage volume";
                case "BTHENUM": case "BTHLE": case "BTHLEDEVICE": return "Bluetooth device";
                case "DISPLAY": case "MONITOR": return "Monitor";
                case "UMB": return "User-mode bus device";
                // An unknown bus name is returned unchanged, and a null input returns null.
                default: return bus;
            }
        }

        // ------------------------------------------------------------------
        // Device kind classification
        // ------------------------------------------------------------------
        public static DevKind Classify(DeviceRecord d) {
            // Classifies by trying rules in a fixed order where the first match wins, so rule
            // order decides ambiguous devices, e.g. a device that reads as both Bluetooth and
            // Wi-Fi ends up as Bluetooth.
            string cls = (d.ClassName ?? "").ToLowerInvariant();
            string text = (d.DisplayName + " " + (d.Description ?? "")).ToLowerInvariant();
            // All hardware and compatible IDs are joined and uppercased so substring checks such
            // as "CC_0280" work regardless of which ID carries the class code.
            string ids = string.Join(" ", d.HardwareIds.Concat(d.CompatibleIds)).ToUpperInvariant();
            IdInfo id = d.Id;
            // The curated DeviceName from Parse is the most specific hint and is checked alongside
            // the Windows class.
            string dev = (id.DeviceName ?? "").ToLowerInvariant();
            // Virtual adapters, miniports and enumerators mention Bluetooth or wireless without
            // being the radio, so this flag turns Bluetooth matches into Software and blocks the
            // Wi-Fi and Ethernet rules.
            bool virtualish = text.Contains("miniport") || text.Contains("virtual") || text.Contains("wi-fi direct")
                || text.Contains("enumerator") || text.Contains("kernel debug");

            // Bluetooth
            if (cls == "bluetooth" || ids.Contains(@"\CLASS_E0&SUBCLASS_01&PROT_01") || ids.Contains("CC_0D11")
                || dev.Contains("bluetooth") || (text.Contains("bluetooth") && !virtualish && cls != "net"))
                return virtualish ? DevKind.Software : DevKind.Bluetooth;
            // Wi-Fi
            if (!virtualish && (dev.Contains("wi-fi") || dev.Contains("wireless")
                || ((cls == "net" || cls.Length == 0) && (ids.Contains("CC_0280")
                    || text.Contains("wi-fi") || text.Contains("wifi") || text.Contains("wireless")
                    || text.Contains("wlan") || text.Contains("802.11")))))
                return DevKind.Wifi;
            // Ethernet
            if (!virtualish && (dev.Contains("ethernet")
                || ((cls == "net" || cls.Length == 0) && (ids.Contains("CC_0200")
                    || text.Contains("ethernet") || text.Contains("gbe") || text.Contains("lan")))))
                return DevKind.Ethernet;
            // Card reader
            if (text.Contains("card reader") || text.Contains("cardreader") || text.Contains("sd host")
                || dev.Contains("card reader") || ids.Contains("CC_0805"))
                return DevKind.CardReader;
            // Camera
            if (cls == "camera" || ids.Contains(@"\CLASS_0E") || ((cls == "image" || cls.Length == 0)
                && (text.Contains("camera") || text.Contains("webcam"))))
                return DevKind.Camera;
            // Touchpad
            if (text.Contains("touchpad") || text.Contains("touch pad") || text.Contains("trackpad"))
                return DevKind.Touchpad;
            // Fingerprint
            if (text.Contains("fingerprint") || cls == "biometric") return DevKind.Fingerprint;
            // Keyboard / mouse
            if (cls == "keyboard") return DevKind.Keyboard;
            // Keyboard and mouse are decided by the Windows class alone; a touchpad was already
            // caught by its text above.
            if (cls == "mouse") return DevKind.Mouse;
            // Battery / power
            if (cls == "battery") return DevKind.Battery;
            // Monitor / display
            if (cls == "monitor") return DevKind.Monitor;
            // Graphics
            if (cls == "display" || Regex.IsMatch(ids, @"CC_03[0-9A-F]{2}")) return DevKind.Graphics;
            // Audio
            if (cls == "media" || cls == "audioendpoint" || ids.Contains("CC_0403") || ids.Contains("CC_0401")
                || ids.StartsWith("HDAUDIO", System.StringComparison.Ordinal)) return DevKind.Audio;
            // Sensor / IoT
            if (cls == "sensor") return DevKind.Sensor;
            // Printer
            if (cls == "printqueue" || cls == "printer") return DevKind.Printer;
            // USB controllers / hubs
            if (cls == "usb" || ids.Contains("CC_0C03")) return DevKind.Usb;
            // Storage
            if (cls == "diskdrive" || cls == "scsiadapter" || cls == "hdc" || cls == "volume" || Regex.IsMatch(ids, @"CC_01[0-9A-F]{2}"))
                return DevKind.Storage;

            // Chipset: PCI bridges, SMBus, serial IO, power/thermal, Intel ME
            bool chipVendor = id.VendorId == "8086" || id.VendorId == "1022" || id.VendorId == "INT" || id.VendorId == "INTC" || id.VendorId == "AMDI";
            // Intel or AMD parts (PCI 8086/1022, ACPI INT/INTC/AMDI) count as chipset when their
            // class code is bridge, memory or one of the listed peripheral classes, when they are
            // ACPI devices, or when their Windows class is "system" or empty.
            if (chipVendor && (Regex.IsMatch(ids, @"CC_(06|05|0880|0C05|0C80|0780|1180|0C04)")
                || id.Bus == "ACPI" || cls == "system" || cls.Length == 0))
                return DevKind.Chipset;

            // Software / root-enumerated
            if (cls == "softwaredevice" || cls == "softwarecomponent" || (d.Enumerator ?? "").Equals("SWD", System.StringComparison.OrdinalIgnoreCase)
                || (d.Enumerator ?? "").Equals("ROOT", System.StringComparison.OrdinalIgnoreCase))
                return DevKind.Software;

            // unknown hardware on USB bus
            if ((d.Enumerator ?? "").Equals("USB", System.StringComparison.OrdinalIgnoreCase)) return DevKind.Usb;

            // Anything not caught above, including non-USB devices of unlisted classes, ends up as
            // Other.
            return DevKind.Other;
        }

        /// <summary>
        /// Turns a device kind into a short label; Other has no label and yields null.
        /// </summary>
        public static string KindLabel(DevKind k) {
            switch (k) {
                case DevKind.Bluetooth: return "Bluetooth adapter";
                case DevKind.Wifi: return "Wi-Fi adapter";
                case DevKind.Ethernet: return "Ethernet adapter";
                case DevKind.Camera: return "Camera";
                case DevKind.Touchpad: return "Touchpad";
                case DevKind.Keyboard: return "Keyboard";
                case DevKind.Mouse: return "Mouse / pointing device";
                case DevKind.Audio: return "Audio";
                case DevKind.Graphics: return "Graphics";
                case DevKind.CardReader: return "Card reader";
                case DevKind.Chipset: return "Chipset component";
                case DevKind.Usb: return "USB";
                case DevKind.Storage: return "Storage";
                case DevKind.Fingerprint: return "Fingerprint reader";
                case DevKind.Sensor: return "Sensor";
                case DevKind.Monitor: return "Monitor";
                case DevKind.Battery: return "Battery / power";
                case DevKind.Printer: return "Printer";
                case DevKind.Software: return "Software device";
                // Null signals that no label applies, so callers must handle it.
                default: return null;
            }
        }

        /// <summary>The support-page section that normally covers this device kind.</summary>
        public static string SupportSection(DevKind k) {
            // Only kinds that drivers usually cover have a section; keyboard, mouse, storage,
            // monitor, battery, printer, software and other return null.
            switch (k) {
                case DevKind.Bluetooth: return "Bluetooth";
                case DevKind.Wifi: return "Wireless LAN / Wi-Fi";
                case DevKind.Ethernet: return "LAN";
                case DevKind.Camera: return "Camera";
                case DevKind.Touchpad: return "Touchpad";
                case DevKind.Audio: return "Audio";
                case DevKind.Graphics: return "Graphics / VGA";
                case DevKind.CardReader: return "Card reader";
                case DevKind.Chipset: return "Chipset";
                case DevKind.Usb: return "Chipset or USB";
                case DevKind.Fingerprint: return "Fingerprint";
                case DevKind.Sensor: return "Chipset or Sensors";
                // USB and Sensor name two possible sections because such drivers can appear under
                // either.
                default: return null;
            }
        }

        /// <summary>"VEN_10EC&amp;DEV_8168" style match key for a parsed ID.</summary>
        public static string MatchKey(IdInfo id) {
            // A key needs both vendor and device IDs, so a result from the bus-only fallback,
            // which sets neither, always gets null.
            if (id == null || id.VendorId == null || id.DeviceId == null) return null;
            switch (id.Bus) {
                // HD Audio shares the PCI form, so a codec key looks like "VEN_10EC&DEV_0256"
                // without FUNC_ or SUBSYS.
                case "PCI": case "HDAUDIO": return "VEN_" + id.VendorId + "&DEV_" + id.DeviceId;
                case "USB": case "HID": return "VID_" + id.VendorId + "&PID_" + id.DeviceId;
                // For Bluetooth the key is "005D_PID&1234", which appears verbatim inside
                // "VID&0001005D_PID&1234" whichever ID space was used.
                case "BTH": return id.VendorId + "_PID&" + id.DeviceId;
                // After the ACPI three-letter fallback, vendor + device still spells the original
                // letters and digits, so "ETD" + "A1234" again gives "ETDA1234".
                case "ACPI": return id.VendorId + id.DeviceId;
                // The leading backslash makes the monitor key match the start of a monitor model
                // code, e.g. "\ACI27C4" inside "MONITOR\ACI27C4".
                case "MONITOR": return "\\" + id.VendorId + id.DeviceId;
                default: return null;
            }
        }

        /// <summary>Format a 16-bit vendor/device number as four uppercase hex digits.</summary>
        public static string Hex4(int v) { return v.ToString("X4", System.Globalization.CultureInfo.InvariantCulture); }
    }
}
