namespace LanmeLio.DriverInspector
{
    /// <summary>A driver's what-is-it identity, decoded from a pci/usb/acpi ID path.</summary>
    sealed class IdInfo
    {
        public string Bus { get; set; }          // pci | usb | acpi
        public string BusLabel { get; set; }     // PCI | USB | ACPI
        public string VendorId { get; set; }     // 4 hex | 4 hex | 7 chars
        public string VendorName { get; set; }   // bundled name | USB-IF name | null
        public string VendorSource { get; set; } // "PCI"/"USB" (bundled) or "USB-IF"
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }   // fixed PnP name from the device database
        public string ClassText { get; set; }    // "sound device" / "printer (port 1/2)"
        public string BoardVendorId { get; set; }   // PCI and codecs — subsystem (board) vendor, 4 hex
        public string BoardVendorName { get; set; } // PCI and codecs — bundled name, may be null
        public string Revision { get; set; }        // PCI only — rev byte as "0a", null if absent
        public string ShortId { get; set; }      // VVVV:DDDD | VID:PID | PNP0000
        /// <summary>
        /// Recognised means a vendor ID was decoded, not that it has a name, so an ID with a null
        /// VendorName still counts.
        /// </summary>
        public bool Recognized { get { return VendorId != null; } }

        /// <summary>"Intel Corporation (PCI 8086)" / "Unknown vendor (USB-IF 413C)" / null.</summary>
        public string VendorText
        {
            get
            {
                // No vendor ID gives no line at all, so callers must handle null.
                if (VendorId == null) return null;
                // Without a source the label reads "vendor", giving for example "Unknown vendor
                // (vendor 413C)".
                string src = VendorSource ?? "vendor";
                return VendorName != null
                    ? VendorName + " (" + src + " " + VendorId + ")"
                    : "Unknown vendor (" + src + " " + VendorId + ")";
            }
        }
    }
}
