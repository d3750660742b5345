/*
 * Builds a fixed, made-up device inventory and a sample backup record, so the inspector can show
 * its views without reading the real system. Build sets hard-coded run and machine details on a
 * Snapshot, then appends device records to that snapshot's own Devices list. Most records go
 * through three helpers: D sets a record's identity and ids, Ms stamps it with an inbox Microsoft
 * driver, and Drv stamps it with a third-party driver package. Local delegates that capture the
 * list add repeated families of records, a loop pads the list to 168 entries, and a final pass
 * runs every id array through IdDb.SanitizeAll. Backup returns a separate BackupRecord dated
 * today.
 */
namespace LanmeLio.DriverInspector
{
	using LanmeLio.Kit;
	using System;
	using System.Collections.Generic;
	using System.Globalization;

	/// <summary>
	/// Synthetic Acer Nitro 5 inventory for demo mode.
	/// </summary>
	static class Demo
	{
		/// <summary>
		/// Subsystem fragment spliced between the DEV_ and REV_ parts of several PCI hardware ids
		/// below, so those ids share one subsystem value; changing it changes all of them at once.
		/// </summary>
		const string Acer = "SUBSYS_14E61025";

		/// <summary>
		/// Matches the start of the Bluetooth record's hardware id built below, which extends it
		/// with &amp;REV_0002. Keep the two in step if either changes.
		/// </summary>
		public const string LookupExample = @"USB\VID_8087&PID_0026";

		/// <summary>
		/// Creates a new Snapshot on every call, and stamps Now from the clock each time; every
		/// other value is a literal. All records end up in s.Devices, in the order they are added.
		/// </summary>
		public static Snapshot Build()
		{
			Snapshot s = new Snapshot();
			s.Demo = true;
			s.Source = "Windows SetupAPI";
			s.HasSignerInfo = true;
			// Hard-coded to 47, the same package count that Backup reports; nothing ties the two
			// values together, so edit both.
			s.DriverPackages = 47;
			s.Elevated = false;
			// A fixed elapsed time, because no real scan runs in demo mode.
			s.Elapsed = TimeSpan.FromMilliseconds(640);
			// Local time at the moment Build runs, so this value differs between calls while the
			// inventory does not.
			s.Now = DateTime.Now;

			MachineInfo m = new MachineInfo();
			m.Manufacturer = "Acer";
			m.Model = "Nitro 5 AN515-55";
			m.Family = "Nitro 5";
			m.ProductCode = "AN515-55";
			m.IsLaptop = true;
			m.HasBattery = true;
			m.OsName = "Microsoft Windows 11 Home";
			m.OsVersion = "10.0.22631";
			m.OsBuild = 22631;
			m.OsDisplayVersion = "23H2";
			m.Is64BitOs = true;
			m.CpuName = "Intel Core i5-10300H @ 2.50GHz";
			m.CpuCores = 4;
			m.CpuThreads = 8;
			// The L suffix makes the product a long: 16 × 1024³ = 17,179,869,184, which would not
			// fit in int (max 2,147,483,647).
			m.TotalRamBytes = 16L * 1024 * 1024 * 1024;
			s.Machine = m;

			// An alias for the snapshot's list, not a copy; every Add below, including those
			// inside the delegates, writes straight into s.Devices.
			List<DeviceRecord> d = s.Devices;

			// Audio -----------------------------------------------------------------
			d.Add(Ms(D("AudioEndpoint", "Audio inputs and outputs", "Speakers (Realtek(R) Audio)",
				"Microsoft", "SWD", "MMDEVAPI\\AudioEndpoints"), "audioendpoint.inf"));
			// Several records may share a hardware id, as these audio endpoints do; they are told
			// apart only by name.
			d.Add(Ms(D("AudioEndpoint", "Audio inputs and outputs", "Microphone Array (Realtek(R) Audio)",
				"Microsoft", "SWD", "MMDEVAPI\\AudioEndpoints"), "audioendpoint.inf"));
			d.Add(Ms(D("AudioEndpoint", "Audio inputs and outputs", "Headphones (Realtek(R) Audio)",
				"Microsoft", "SWD", "MMDEVAPI\\AudioEndpoints"), "audioendpoint.inf"));

			// Ms stamps driver fields on the record that D returns and hands the same instance
			// back, so D and Ms nest inside one Add.
			d.Add(Ms(D("Battery", "Batteries", "Microsoft AC Adapter", "Microsoft",
				"ACPI", "ACPI\\ACPI0003"), "cmbatt.inf"));
			d.Add(Ms(D("Battery", "Batteries", "Microsoft ACPI-Compliant Control Method Battery", "Microsoft",
				"ACPI", "ACPI\\PNP0C0A"), "cmbatt.inf"));

			// Bluetooth -------------------------------------------------------------
			DeviceRecord btEnum = Drv(D("Bluetooth", "Bluetooth", "Intel(R) Wireless Bluetooth(R)", "Intel Corporation",
				"USB", @"USB\VID_8087&PID_0026&REV_0002",
				@"USB\Class_E0&SubClass_01&Prot_01", @"USB\Class_E0&SubClass_01", @"USB\Class_E0"),
				"Intel Corporation", "22.150.0.6", "2022-08-03", "oem31.inf", "ibtusb.inf");
			// The record is held in a variable so Problem and Service can be set afterwards,
			// because neither D nor Drv sets them. Apart from the raw PCI Device record further
			// down, this is the only record given a Problem value.
			btEnum.Problem = 43;
			btEnum.Service = "BTHUSB";
			d.Add(btEnum);
			// When D gets no compatible ids, params passes an empty array, so CompatibleIds is
			// empty rather than null.
			d.Add(Ms(D("Bluetooth", "Bluetooth", "Microsoft Bluetooth Enumerator", "Microsoft", "BTH",
				@"BTH\MS_BTHBRB"), "bth.inf"));
			d.Add(Ms(D("Bluetooth", "Bluetooth", "Microsoft Bluetooth LE Enumerator", "Microsoft", "BTH",
				@"BTH\MS_BTHLE"), "bth.inf"));

			d.Add(Ms(D("Camera", "Cameras", "HD User Facing", "Microsoft",
				"USB", @"USB\VID_04F2&PID_B6D9&REV_9002&MI_00",
				@"USB\Class_0E&SubClass_03&Prot_00"), "usbvideo.inf"));

			d.Add(Ms(D("Computer", "Computer", "ACPI x64-based PC", "(Standard computers)",
				"ROOT", "acpiapic"), "hal.inf"));

			d.Add(Ms(D("DiskDrive", "Disk drives", "WDC PC SN530 SDBPNPZ-512G-1014", "(Standard disk drives)",
				"SCSI", @"SCSI\DiskNVMe____WDC_PC_SN530_SDB", @"SCSI\RAW"), "disk.inf"));

			// Display ----------------------------------------------------------------
			d.Add(Drv(D("Display", "Display adapters", "Intel(R) UHD Graphics", "Intel Corporation",
				"PCI", @"PCI\VEN_8086&DEV_9BC4&" + Acer + @"&REV_05", @"PCI\VEN_8086&CC_030000"),
				"Intel Corporation", "31.0.101.2125", "2023-06-14", "oem52.inf", "iigd_dch.inf"));
			// Drv parses the date string exactly as yyyy-MM-dd; a typo such as "2024-3-15" makes
			// ParseExact throw and aborts the whole Build.
			d.Add(Drv(D("Display", "Display adapters", "NVIDIA GeForce GTX 1650 Ti", "NVIDIA",
				"PCI", @"PCI\VEN_10DE&DEV_1F95&" + Acer + @"&REV_A1", @"PCI\VEN_10DE&CC_030200"),
				"NVIDIA", "31.0.15.5222", "2024-03-15", "oem61.inf", "nvami.inf"));

			d.Add(Drv(D("Firmware", "Firmware", "System Firmware", "Acer",
				"UEFI", @"UEFI\RES_{A6E0A3C4-1B2F-4C1D-9E37-2F5B6D3E8A10}&REV_10C"),
				"Acer", "1.12.0.0", "2021-03-08", "oem12.inf", "nitro5fw.inf"));

			// Shared prefix ending in &, so the interface suffixes appended below (MI_00,
			// MI_01&Col01 and so on) join it directly.
			string hid = @"HID\VID_046D&PID_C52B&REV_1211&";
			d.Add(Ms(D("HIDClass", "Human Interface Devices", "HID-compliant consumer control device", "Microsoft",
				"HID", hid + "MI_01&Col02", "HID_DEVICE_UP:000C_U:0001"), "hidserv.inf"));
			// A second consumer control record with the same name but a different hardware id, so
			// duplicate names are expected in the list.
			d.Add(Ms(D("HIDClass", "Human Interface Devices", "HID-compliant consumer control device", "Microsoft",
				"HID", @"HID\ConvertedDevice&Col02", "HID_DEVICE_UP:000C_U:0001"), "hidserv.inf"));
			d.Add(Ms(D("HIDClass", "Human Interface Devices", "HID-compliant system controller", "(Standard system devices)",
				"HID", hid + "MI_01&Col03"), "input.inf"));
			d.Add(Ms(D("HIDClass", "Human Interface Devices", "HID-compliant vendor-defined device", "(Standard system devices)",
				"HID", hid + "MI_02&Col01"), "input.inf"));
			d.Add(Ms(D("HIDClass", "Human Interface Devices", "HID-compliant vendor-defined device", "(Standard system devices)",
				"HID", @"HID\VEN_ELAN&DEV_0504&Col03"), "input.inf"));
			d.Add(Ms(D("HIDClass", "Human Interface Devices", "HID-compliant touch pad", "Microsoft",
				"HID", @"HID\VEN_ELAN&DEV_0504&Col02"), "input.inf"));
			d.Add(Ms(D("HIDClass", "Human Interface Devices", "I2C HID Device", "Microsoft",
				"ACPI", @"ACPI\ELAN0504", @"ACPI\PNP0C50"), "hidi2c.inf"));
			d.Add(Drv(D("HIDClass", "Human Interface Devices", "Intel(R) HID Event Filter", "Intel(R) Corporation",
				"ACPI", @"ACPI\INT33D5"), "Intel Corporation", "2.2.1.384", "2021-05-20", "oem27.inf", "hidinterrupt.inf"));
			d.Add(Ms(D("HIDClass", "Human Interface Devices", "Portable Device Control device", "(Standard system devices)",
				"HID", @"HID\ConvertedDevice&Col03"), "input.inf"));
			d.Add(Ms(D("HIDClass", "Human Interface Devices", "USB Input Device", "(Standard system devices)",
				"USB", @"USB\VID_046D&PID_C52B&REV_1211&MI_00", @"USB\Class_03&SubClass_01&Prot_01"), "input.inf"));
			d.Add(Ms(D("HIDClass", "Human Interface Devices", "USB Input Device", "(Standard system devices)",
				"USB", @"USB\VID_046D&PID_C52B&REV_1211&MI_01", @"USB\Class_03&SubClass_01&Prot_02"), "input.inf"));
			d.Add(Ms(D("HIDClass", "Human Interface Devices", "USB Input Device", "(Standard system devices)",
				"USB", @"USB\VID_046D&PID_C52B&REV_1211&MI_02", @"USB\Class_03&SubClass_00&Prot_00"), "input.inf"));

			d.Add(Ms(D("hdc", "IDE ATA/ATAPI controllers", "Standard SATA AHCI Controller", "Standard SATA AHCI Controller",
				"PCI", @"PCI\VEN_8086&DEV_06D3&" + Acer + @"&REV_00", @"PCI\CC_010601"), "mshdc.inf"));

			// Ms always sets InfName to the given inf and leaves InfOriginal unset; only Drv fills
			// InfOriginal.
			d.Add(Ms(D("Keyboard", "Keyboards", "Standard PS/2 Keyboard", "(Standard keyboards)", "ACPI", @"ACPI\PNP0303"), "keyboard.inf"));
			d.Add(Ms(D("Keyboard", "Keyboards", "HID Keyboard Device", "(Standard keyboards)", "HID", hid + "MI_00"), "keyboard.inf"));
			d.Add(Ms(D("Keyboard", "Keyboards", "HID Keyboard Device", "(Standard keyboards)", "HID", @"HID\ConvertedDevice&Col01"), "keyboard.inf"));

			d.Add(Ms(D("Mouse", "Mice and other pointing devices", "HID-compliant mouse", "Microsoft", "HID", hid + "MI_01&Col01"), "msmouse.inf"));
			d.Add(Ms(D("Mouse", "Mice and other pointing devices", "HID-compliant mouse", "Microsoft", "HID", @"HID\VEN_ELAN&DEV_0504&Col01"), "msmouse.inf"));

			d.Add(Ms(D("Monitor", "Monitors", "Generic PnP Monitor", "(Standard monitor types)", "DISPLAY", @"MONITOR\CMN1521"), "monitor.inf"));

			// Network ---------------------------------------------------------------
			d.Add(Drv(D("Net", "Network adapters", "Intel(R) Wi-Fi 6 AX201 160MHz", "Intel Corporation",
				"PCI", @"PCI\VEN_8086&DEV_06F0&SUBSYS_00748086&REV_00", @"PCI\VEN_8086&CC_028000"),
				"Intel", "22.200.0.6", "2023-01-24", "oem33.inf", "netwtw08.inf"));
			d.Add(Drv(D("Net", "Network adapters", "Realtek PCIe GbE Family Controller", "Realtek",
				"PCI", @"PCI\VEN_10EC&DEV_8168&" + Acer + @"&REV_15", @"PCI\VEN_10EC&CC_020000"),
				"Realtek", "10.38.1205.2019", "2019-12-05", "oem18.inf", "rt640x64.inf"));
			// wan and wanBind are parallel arrays: index i of one pairs with index i of the other.
			// Reordering or resizing one without the other mismatches names and ids.
			string[] wan = { "IKEv2", "IP", "IPv6", "L2TP", "Network Monitor", "PPPOE", "PPTP", "SSTP" };
			string[] wanBind = { "ms_agilevpnminiport", "ms_ndiswanip", "ms_ndiswanipv6", "ms_l2tpminiport",
				"ms_ndiswanbh", "ms_pppoeminiport", "ms_pptpminiport", "ms_sstpminiport" };
			for (int i = 0; i < wan.Length; i++)
			{
				// The INF is chosen by position: i = 0 (IKEv2) gets netavpna.inf, i = 7 (SSTP)
				// gets netsstpa.inf, and indexes 1 through 6 get netrasa.inf. Inserting an entry
				// moves these choices.
				d.Add(Ms(D("Net", "Network adapters", "WAN Miniport (" + wan[i] + ")", "Microsoft",
					"SWD", wanBind[i]), i == 0 ? "netavpna.inf" : i == 7 ? "netsstpa.inf" : "netrasa.inf"));
			}
			// Both Wi-Fi Direct adapters carry the same hardware id and differ only by name.
			d.Add(Ms(D("Net", "Network adapters", "Microsoft Wi-Fi Direct Virtual Adapter", "Microsoft",
				"{5D624F94-8850-40C3-A3FA-A4FD2080BAF3}", @"{5d624f94-8850-40c3-a3fa-a4fd2080baf3}\vwifimp_wfd"), "netvwifimp.inf"));
			d.Add(Ms(D("Net", "Network adapters", "Microsoft Wi-Fi Direct Virtual Adapter #2", "Microsoft",
				"{5D624F94-8850-40C3-A3FA-A4FD2080BAF3}", @"{5d624f94-8850-40c3-a3fa-a4fd2080baf3}\vwifimp_wfd"), "netvwifimp.inf"));
			d.Add(Ms(D("Net", "Network adapters", "Microsoft Kernel Debug Network Adapter", "Microsoft",
				"ROOT", @"root\kdnic"), "kdnic.inf"));

			// Built without D, Ms or Drv, so it has no class, manufacturer or driver fields, and
			// it carries several hardware ids where D would give one. It also has a Problem value
			// and, unlike every other record, no InfName.
			d.Add(new DeviceRecord
			{
				Name = "PCI Device",
				Description = "PCI Device",
				Enumerator = "PCI",
				Problem = 28,
				HardwareIds = new string[]
				{
					@"PCI\VEN_10EC&DEV_5287&SUBSYS_14E61025&REV_01",
					@"PCI\VEN_10EC&DEV_5287&SUBSYS_14E61025",
					@"PCI\VEN_10EC&DEV_5287&CC_FF0000",
					@"PCI\VEN_10EC&DEV_5287&CC_FF00",
				},
				CompatibleIds = new string[]
				{
					@"PCI\VEN_10EC&DEV_5287&REV_01",
					@"PCI\VEN_10EC&DEV_5287",
					@"PCI\VEN_10EC&CC_FF0000",
					@"PCI\VEN_10EC&CC_FF00",
					@"PCI\VEN_10EC",
					@"PCI\CC_FF0000",
					@"PCI\CC_FF00",
				},
			});

			// Printers --------------------------------------------------------------
			d.Add(Ms(D("PrintQueue", "Print queues", "Root Print Queue", "Microsoft", "SWD", @"PRINTENUM\PrintQueues"), "printqueue.inf"));
			// The three local queues share one hardware id.
			d.Add(Ms(D("PrintQueue", "Print queues", "Fax", "Microsoft", "SWD", @"PRINTENUM\LocalPrintQueue"), "printqueue.inf"));
			d.Add(Ms(D("PrintQueue", "Print queues", "Microsoft Print to PDF", "Microsoft", "SWD", @"PRINTENUM\LocalPrintQueue"), "printqueue.inf"));
			d.Add(Ms(D("PrintQueue", "Print queues", "Microsoft XPS Document Writer", "Microsoft", "SWD", @"PRINTENUM\LocalPrintQueue"), "printqueue.inf"));

			// CPU -------------------------------------------------------------------
			for (int i = 0; i < 8; i++)
			{
				// Eight identical processor records, a count that matches the CpuThreads value set
				// above; the loop bound and that field are separate literals.
				d.Add(Ms(D("Processor", "Processors", "Intel(R) Core(TM) i5-10300H CPU @ 2.50GHz", "Intel",
					"ACPI", @"ACPI\GenuineIntel_-_Intel64_Family_6_Model_165", @"ACPI\GenuineIntel"), "cpu.inf"));
			}

			// The manufacturer string here is passed through unchanged, as every D argument is.
			d.Add(Ms(D("SecurityDevices", "Security devices", "Trusted Platform Module 2.0", "(Standard)", "ACPI", @"ACPI\MSFT0101"), "tpm.inf"));

			// A Drv record gets both the oem-numbered InfName and, as InfOriginal, the package INF
			// it came from.
			d.Add(Drv(D("SoftwareComponent", "Software components", "Intel(R) Management Engine WMI Provider", "Intel",
				"SWC", @"SWC\VEN_8086&AID_0001&SUBSYS_00"), "Intel", "2229.3.2.0", "2022-07-12", "oem41.inf", "mewmiprov.inf"));
			d.Add(Drv(D("SoftwareComponent", "Software components", "Intel(R) Dynamic Application Loader Host Interface", "Intel",
				"SWC", @"SWC\VEN_8086&AID_0002&SUBSYS_00"), "Intel", "1.42.2022.704", "2022-07-04", "oem42.inf", "dal.inf"));
			d.Add(Drv(D("SoftwareComponent", "Software components", "Realtek Audio Effects Component", "Realtek",
				"SWC", @"SWC\VEN_10EC&AID_0001&SUBSYS_14E61025"), "Realtek Semiconductor Corp.", "11.0.6000.252", "2021-09-03", "oem45.inf", "realtekapo.inf"));
			d.Add(Drv(D("SoftwareComponent", "Software components", "Realtek Hardware Support Application", "Realtek",
				"SWC", @"SWC\VEN_10EC&HID_0001"), "Realtek Semiconductor Corp.", "11.0.6000.252", "2021-09-03", "oem46.inf", "realtekhsa.inf"));

			// These software devices all use the SWD enumerator with single-segment ids and no
			// compatible ids.
			d.Add(Ms(D("SoftwareDevice", "Software devices", "Microsoft Radio Device Enumeration Bus", "Microsoft", "SWD", @"SWD\RADIO"), "rdvgwdm.inf"));
			d.Add(Ms(D("SoftwareDevice", "Software devices", "Microsoft RRAS Root Enumerator", "Microsoft", "SWD", @"SWD\MSRRAS"), "c_swdevice.inf"));
			d.Add(Ms(D("SoftwareDevice", "Software devices", "Microsoft Device Association Root Enumerator", "Microsoft", "SWD", @"SWD\DAFUPnPProvider"), "c_swdevice.inf"));
			d.Add(Ms(D("SoftwareDevice", "Software devices", "Generic software device", "Microsoft", "SWD", @"SWD\GenericRaw"), "c_swdevice.inf"));

			// The driver provider given to Drv can differ from the device manufacturer, as Realtek
			// and Realtek Semiconductor Corp. do here.
			d.Add(Drv(D("MEDIA", "Sound, video and game controllers", "Realtek(R) Audio", "Realtek",
				"HDAUDIO", @"HDAUDIO\FUNC_01&VEN_10EC&DEV_0256&SUBSYS_10251468&REV_1000"),
				"Realtek Semiconductor Corp.", "6.0.9239.1", "2021-09-03", "oem44.inf", "hdxacer.inf"));
			d.Add(Drv(D("MEDIA", "Sound, video and game controllers", "NVIDIA High Definition Audio", "NVIDIA",
				"HDAUDIO", @"HDAUDIO\FUNC_01&VEN_10DE&DEV_0093&SUBSYS_10251468&REV_1001"),
				"NVIDIA Corporation", "1.3.40.14", "2023-05-02", "oem60.inf", "nvhda.inf"));
			d.Add(Drv(D("MEDIA", "Sound, video and game controllers", "Intel(R) Display Audio", "Intel(R) Corporation",
				"INTELAUDIO", @"INTELAUDIO\FUNC_01&VEN_8086&DEV_280B&SUBSYS_80860101&REV_1000"),
				"Intel(R) Corporation", "10.27.0.12", "2021-12-06", "oem50.inf", "intcdaud.inf"));

			// Storage controller with a class-code compatible id; the Spaces controller below has
			// none.
			d.Add(Ms(D("SCSIAdapter", "Storage controllers", "Standard NVM Express Controller", "Standard NVM Express Controller",
				"PCI", @"PCI\VEN_15B7&DEV_5008&SUBSYS_500815B7&REV_01", @"PCI\CC_010802"), "stornvme.inf"));
			d.Add(Ms(D("SCSIAdapter", "Storage controllers", "Microsoft Storage Spaces Controller", "Microsoft",
				"ROOT", @"Root\Spaceport"), "spaceport.inf"));

			// Three identical volume records; nothing but list position tells them apart.
			for (int i = 0; i < 3; i++)
			{
				// As with every record here, D copies name into both Name and Description.
				d.Add(Ms(D("Volume", "Storage volumes", "Volume", "Microsoft",
					"STORAGE", @"STORAGE\Volume"), "volume.inf"));
			}

			// USB controllers -------------------------------------------------------
			d.Add(Ms(D("USB", "Universal Serial Bus controllers", "Intel(R) USB 3.1 eXtensible Host Controller - 1.10 (Microsoft)", "Generic USB xHCI Host Controller",
				"PCI", @"PCI\VEN_8086&DEV_06ED&" + Acer + @"&REV_00", @"PCI\CC_0C0330"), "usbxhci.inf"));
			// The root hub id is written without underscores after VID and PID.
			d.Add(Ms(D("USB", "Universal Serial Bus controllers", "USB Root Hub (USB 3.0)", "(Generic USB Hub)",
				"USB", @"USB\ROOT_HUB30&VID8086&PID06ED&REV0000"), "usbhub3.inf"));
			d.Add(Ms(D("USB", "Universal Serial Bus controllers", "USB Composite Device", "(Standard USB Host Controller)",
				"USB", @"USB\VID_046D&PID_C52B&REV_1211", @"USB\COMPOSITE"), "usb.inf"));
			d.Add(Ms(D("USB", "Universal Serial Bus controllers", "USB Composite Device", "(Standard USB Host Controller)",
				"USB", @"USB\VID_04F2&PID_B6D9&REV_9002", @"USB\COMPOSITE"), "usb.inf"));

			// Two ids given to D: the first becomes the only hardware id and the rest become
			// compatible ids.
			d.Add(Ms(D("UCM", "USB Connector Managers", "UCM-UCSI ACPI Device", "(Standard USB Connector Managers)",
				"ACPI", @"ACPI\USBC000", @"ACPI\PNP0CA0"), "ucmucsiacpiclient.inf"));

			// System devices ---------------------------------------------------------
			Action<string, string> ms = delegate(string name, string id)
			{
				d.Add(Ms(D("System", "System devices", name, "(Standard system devices)", "ACPI", id), "machine.inf"));
			};
			ms("ACPI Fixed Feature Button", @"ACPI\FixedButton");
			ms("ACPI Lid", @"ACPI\PNP0C0D");
			ms("ACPI Power Button", @"ACPI\PNP0C0C");
			ms("ACPI Sleep Button", @"ACPI\PNP0C0E");
			ms("ACPI Thermal Zone", @"ACPI\ThermalZone");
			ms("ACPI Processor Aggregator", @"ACPI\ACPI000C");
			ms("ACPI Wake Alarm", @"ACPI\ACPI000E");
			ms("Direct memory access controller", @"ACPI\PNP0200");
			ms("High precision event timer", @"ACPI\PNP0103");
			ms("Microsoft ACPI-Compliant Embedded Controller", @"ACPI\PNP0C09");
			ms("Microsoft Windows Management Interface for ACPI", @"ACPI\PNP0C14");
			// Repeated on purpose: each call adds another record, so the list holds three
			// identical entries of this kind.
			ms("Microsoft Windows Management Interface for ACPI", @"ACPI\PNP0C14");
			ms("Microsoft Windows Management Interface for ACPI", @"ACPI\PNP0C14");
			ms("Numeric data processor", @"ACPI\PNP0C04");
			ms("PCI Express Root Complex", @"ACPI\PNP0A08");
			ms("Programmable interrupt controller", @"ACPI\PNP0000");
			ms("System CMOS/real time clock", @"ACPI\PNP0B00");
			ms("System timer", @"ACPI\PNP0100");
			// Six identical motherboard resource records, added before the padding loop adds more
			// of the same kind.
			for (int i = 0; i < 6; i++) ms("Motherboard resources", @"ACPI\PNP0C02");

			// The same pattern as ms but with the ROOT enumerator; it also captures d.
			Action<string, string> root = delegate(string name, string id)
			{
				d.Add(Ms(D("System", "System devices", name, "(Standard system devices)", "ROOT", id), "machine.inf"));
			};
			root("Charge Arbitration Driver", @"ROOT\CAD");
			root("Composite Bus Enumerator", @"ROOT\CompositeBus");
			root("Microsoft Basic Display Driver", @"ROOT\BasicDisplay");
			root("Microsoft Basic Render Driver", @"ROOT\BasicRender");
			root("Microsoft Hyper-V Virtualization Infrastructure Driver", @"ROOT\VID");
			root("Microsoft System Management BIOS Driver", @"ROOT\mssmbios");
			root("Microsoft Virtual Drive Enumerator", @"ROOT\vdrvroot");
			root("NDIS Virtual Network Adapter Enumerator", @"ROOT\NdisVirtualBus");
			root("Plug and Play Software Device Enumerator", @"ROOT\SWENUM");
			root("Remote Desktop Device Redirector Bus", @"ROOT\RDPBUS");
			root("UMBus Root Bus Enumerator", @"ROOT\umbus");
			root("Volume Manager", @"ROOT\volmgr");
			// Records that differ from the ms and root patterns in enumerator or INF are added
			// directly.
			d.Add(Ms(D("System", "System devices", "Microsoft ACPI-Compliant System", "(Standard system devices)", "ACPI_HAL", @"ACPI_HAL\PNP0C08"), "acpi.inf"));
			d.Add(Ms(D("System", "System devices", "Microsoft UEFI-Compliant System", "(Standard system devices)", "ROOT", @"ACPI_HAL\UEFI"), "uefi.inf"));
			d.Add(Ms(D("System", "System devices", "Intel(R) Power Engine Plug-in", "Intel", "ACPI", @"ACPI\INT33A1"), "intelpep.inf"));
			// The two HD Audio controllers differ only in the vendor and device parts of their
			// hardware ids.
			d.Add(Ms(D("System", "System devices", "High Definition Audio Controller", "Microsoft",
				"PCI", @"PCI\VEN_8086&DEV_06C8&" + Acer + @"&REV_00", @"PCI\CC_0403"), "hdaudbus.inf"));
			d.Add(Ms(D("System", "System devices", "High Definition Audio Controller", "Microsoft",
				"PCI", @"PCI\VEN_10DE&DEV_10FA&" + Acer + @"&REV_A1", @"PCI\CC_0403"), "hdaudbus.inf"));

			// Builds one Intel PCI chipset record from a device id and class code. For example,
			// dev "06A3" and cc "0C0500" give the hardware id
			// PCI\VEN_8086&DEV_06A3&SUBSYS_14E61025&REV_00 and the compatible id
			// PCI\VEN_8086&CC_0C0500.
			Func<string, string, string, string, string, string, DeviceRecord> chip = delegate(
				string name, string dev, string cc, string ver, string date, string inf)
			{
				DeviceRecord r = D("System", "System devices", name, "INTEL", "PCI",
					@"PCI\VEN_8086&DEV_" + dev + @"&" + Acer + @"&REV_00",
					@"PCI\VEN_8086&CC_" + cc);
				// InfOriginal comes from an exact string match on inf: oem7.inf maps to
				// cometlakepch-hsystem.inf, oem6.inf maps to cometlakesystem.inf, and any other
				// inf leaves it null.
				return Drv(r, "INTEL", ver, date, inf,
					inf == "oem7.inf" ? "cometlakepch-hsystem.inf" :
					inf == "oem6.inf" ? "cometlakesystem.inf" : null);
			};
			// These twelve records share one driver version and date and use oem7.inf or oem6.inf,
			// so all of them get a non-null InfOriginal.
			d.Add(chip("Intel(R) SMBus - 06A3", "06A3", "0C0500", "10.1.18243.8188", "1968-07-18", "oem7.inf"));
			d.Add(chip("Intel(R) SPI (flash) Controller - 06A4", "06A4", "0C8000", "10.1.18243.8188", "1968-07-18", "oem7.inf"));
			d.Add(chip("Intel(R) LPC Controller (HM470) - 068D", "068D", "060100", "10.1.18243.8188", "1968-07-18", "oem7.inf"));
			d.Add(chip("Intel(R) Thermal Subsystem - 06F9", "06F9", "118000", "10.1.18243.8188", "1968-07-18", "oem7.inf"));
			d.Add(chip("Intel(R) Shared SRAM - 06EF", "06EF", "050000", "10.1.18243.8188", "1968-07-18", "oem7.inf"));
			d.Add(chip("Intel(R) PCI Express Root Port #1 - 06B8", "06B8", "060400", "10.1.18243.8188", "1968-07-18", "oem7.inf"));
			d.Add(chip("Intel(R) PCI Express Root Port #5 - 06BC", "06BC", "060400", "10.1.18243.8188", "1968-07-18", "oem7.inf"));
			d.Add(chip("Intel(R) PCI Express Root Port #9 - 06B0", "06B0", "060400", "10.1.18243.8188", "1968-07-18", "oem7.inf"));
			d.Add(chip("Intel(R) PCI Express Root Port #13 - 06B4", "06B4", "060400", "10.1.18243.8188", "1968-07-18", "oem7.inf"));
			d.Add(chip("Intel(R) PCI Express Root Port #14 - 06B5", "06B5", "060400", "10.1.18243.8188", "1968-07-18", "oem7.inf"));
			d.Add(chip("Intel(R) Xeon(R) E3 - 1200/1500 v5/6th Gen Intel(R) Core(TM) PCIe Controller (x16) - 1901", "1901", "060400", "10.1.18243.8188", "1968-07-18", "oem6.inf"));
			d.Add(chip("Intel(R) Host Bridge/DRAM Registers - 9B54", "9B54", "060000", "10.1.18243.8188", "1968-07-18", "oem6.inf"));
			// Any inf other than oem7.inf or oem6.inf, as from here on, leaves the record with a
			// null InfOriginal.
			d.Add(chip("Intel(R) Management Engine Interface #1", "06E0", "078000", "2229.3.2.0", "2022-07-12", "oem39.inf"));
			d.Add(chip("Intel(R) Serial IO I2C Host Controller - 06E8", "06E8", "0C8000", "30.100.1915.1", "2019-04-11", "oem24.inf"));
			d.Add(chip("Intel(R) Serial IO I2C Host Controller - 06E9", "06E9", "0C8000", "30.100.1915.1", "2019-04-11", "oem24.inf"));
			d.Add(chip("Intel(R) GNA Scoring Accelerator module", "1911", "088000", "2.0.0.1097", "2021-02-18", "oem29.inf"));
			d.Add(chip("Intel(R) Dynamic Tuning Processor Participant", "1903", "118000", "8.7.10600.20700", "2021-05-18", "oem28.inf"));

			// Each call yields a new record with the same driver version, date and INF pair; only
			// the name and ACPI id vary.
			Func<string, string, DeviceRecord> acpi = delegate(string name, string id)
			{
				return Drv(D("System", "System devices", name, "Intel", "ACPI", id),
					"Intel", "8.7.10600.20700", "2021-05-18", "oem28.inf", "dptf_acpi.inf");
			};
			d.Add(acpi("Intel(R) Dynamic Tuning Manager", @"ACPI\INT3400"));
			d.Add(acpi("Intel(R) Dynamic Tuning Generic Participant", @"ACPI\INT3403"));
			// Two more identical participants; duplicates are kept as separate records.
			d.Add(acpi("Intel(R) Dynamic Tuning Generic Participant", @"ACPI\INT3403"));
			d.Add(acpi("Intel(R) Dynamic Tuning Generic Participant", @"ACPI\INT3403"));
			// Added with Drv directly because its driver package differs from the acpi delegate's.
			d.Add(Drv(D("System", "System devices", "Intel(R) Serial IO GPIO Host Controller - INT3450", "Intel Corporation",
				"ACPI", @"ACPI\INT3450"), "Intel Corporation", "30.100.2104.1", "2021-03-15", "oem25.inf", "ialpss2_gpio2_cnl.inf"));
			d.Add(Drv(D("System", "System devices", "Acer Airplane Mode Controller", "Acer Incorporated",
				"ACPI", @"ACPI\ACRD0001"), "Acer Incorporated", "1.0.0.9", "2018-06-20", "oem22.inf", "airplanemode.inf"));

			// Alternates the padding ids; it is post-incremented on each pass.
			int extra = 1;
			// Pads the list until it holds 168 records; if it already holds 168 or more, nothing
			// is added. On the first pass extra is 1, and 1 % 2 = 1 gives the plain id. On the
			// second pass 2 % 2 = 0 appends " REI_REG", and the two forms alternate from then on.
			while (d.Count < 168)
			{
				ms("Motherboard resources", @"ACPI\PNP0C02" + (extra++ % 2 == 0 ? " REI_REG" : ""));
			}

			// Runs after padding, so every record, including the raw PCI Device one and the
			// padding records, has its id arrays replaced by IdDb.SanitizeAll's result before the
			// snapshot is returned.
			foreach (DeviceRecord r in d)
			{
				r.HardwareIds = IdDb.SanitizeAll(r.HardwareIds);
				r.CompatibleIds = IdDb.SanitizeAll(r.CompatibleIds);
			}
			return s;
		}

		/// <summary>A sample earlier backup for demo mode.</summary>
		public static BackupRecord Backup()
		{
			// A new record on each call, set to 10:42 today in local time. The folder name uses
			// the invariant culture, so today's date always appears as yyyy-MM-dd, for example
			// "Documents\Driver backup 2024-05-01". Packages repeats the 47 that Build hard-codes
			// for DriverPackages.
			return new BackupRecord()
			{
				When = DateTime.Today.AddHours(10).AddMinutes(42),
				Packages = 47,
				Folder = "Documents\\Driver backup " + DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
				Demo = true,
			};
		}

		/// <summary>
		/// Creates a bare record with one hardware id and any given compatible ids, leaving every
		/// driver field unset until Ms or Drv fills it. The ?? fallback matters only if a caller
		/// passes null explicitly.
		/// </summary>
		static DeviceRecord D(string cls, string classDesc, string name, string mfg,
			string enumerator, string hardwareId, params string[] compatible)
		{
			return new DeviceRecord
			{
				ClassName = cls, ClassDescription = classDesc,
				Name = name, Description = name, Manufacturer = mfg,
				Enumerator = enumerator,
				HardwareIds = new string[] { hardwareId },
				CompatibleIds = compatible ?? new string[0],
			};
		}

		/// <summary>
		/// Overwrites the driver fields with one fixed inbox version, a fixed 2006-06-21 date and
		/// the Microsoft Windows signer; only the INF name varies. It changes the same instance in
		/// place and returns it so it can be nested.
		/// </summary>
		static DeviceRecord Ms(DeviceRecord d, string inf)
		{
			d.DriverProvider = "Microsoft";
			d.DriverVersion = "10.0.22621.2506";
			d.DriverDate = new DateTime(2006, 6, 21);
			d.InfName = inf;
			d.Signed = true;
			d.Signer = "Microsoft Windows";
			return d;
		}

		/// <summary>
		/// Same in-place pattern as Ms, but the caller supplies provider, version, date and INF
		/// names, and the signer is the hardware compatibility publisher. original may be null, as
		/// chip passes for most infs. date must be in exact yyyy-MM-dd form or ParseExact throws a
		/// FormatException.
		/// </summary>
		static DeviceRecord Drv(DeviceRecord d, string provider, string version, string date, string inf, string original)
		{
			d.DriverProvider = provider;
			d.DriverVersion = version;
			d.DriverDate = DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
			d.InfName = inf;
			d.InfOriginal = original;
			d.Signed = true;
			d.Signer = "Microsoft Windows Hardware Compatibility Publisher";
			return d;
		}
	}
}
