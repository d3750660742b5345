/*
 * Turns a device's problem code into a short label, a tone and a ProblemAdvice that holds a
 * meaning sentence and an ordered list of steps. Label and ToneOf are standalone lookups. For
 * calls Label, then builds the reusable step sentences from the device kind, vendor, bus, support
 * target and Windows version. A switch on the code then picks the meaning, tone and which steps
 * appear in what order. Bluetooth and camera devices finally get a check placed first. The tones
 * For sets agree with ToneOf code by code, so a change to one grouping needs the same change in
 * the other.
 */
using System;
using System.Collections.Generic;
using LanmeLio.Kit;

namespace LanmeLio.DriverInspector
{
    /// <summary>
    /// Turns a device-manager problem code into a plain English meaning and a concrete
    /// list of things the reader can try, worded for someone who builds and repairs PCs
    /// rather than for a developer.
    /// </summary>
    internal static class Advice
    {
        /// <summary>The translation layer: CM problem code -> friendly name.</summary>
        public static string Label(int code)
        {
            // Several codes share one label, and any code not listed falls to the default text, so
            // code 99 becomes "Problem code 99".
            switch (code)
            {
                case 0: return "Working";
                case 1: return "Not configured";
                case 3: return "Driver failed";
                case 10: return "Can't start";
                case 12: return "Resource conflict";
                case 14: return "Restart needed";
                case 16: return "Resources unknown";
                case 18: return "Reinstall needed";
                case 19: return "Registry problem";
                case 21: return "Being removed";
                case 22: return "Disabled";
                case 24: return "Not working";
                case 28: return "No driver";
                case 29: return "Disabled in firmware";
                case 31: return "Driver won't load";
                case 32: return "Driver service disabled";
                case 33: case 34: case 35: case 36: return "Resource setup problem";
                case 37: return "Driver failed to start";
                case 38: return "Old driver still loaded";
                case 39: return "Driver missing or damaged";
                case 40: return "Driver settings damaged";
                case 41: return "Hardware not found";
                case 42: return "Duplicate device";
                case 43: return "Stopped after an error";
                case 44: return "Shut down by an app";
                case 45: return "Not connected";
                case 46: return "Windows is shutting down";
                case 47: return "Prepared for removal";
                case 48: return "Driver blocked";
                case 49: return "Registry too large";
                case 50: return "Settings not applied";
                case 51: return "Waiting for another device";
                case 52: return "Signature problem";
                case 53: return "Reserved for debugger";
                case 54: return "Resetting";
                case 56: return "Still setting up";
                // Invariant culture keeps the digits the same whatever the user's regional
                // settings.
                default: return "Problem code " + code.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Only 0 is Good. Every code not named here, unknown ones included, is Bad. The groups
        /// match the tones For assigns, so both must change together.
        /// </summary>
        public static Tone ToneOf(int code)
        {
            switch (code)
            {
                case 0: return Tone.Good;
                case 22: case 29: return Tone.Neutral;
                case 14: case 21: case 46: case 47: case 54: case 38: case 56: return Tone.Info;
                case 1: case 18: case 24: case 28: case 44: case 45: case 51: case 41: return Tone.Warn;
                default: return Tone.Bad;
            }
        }

        /// <summary>
        /// d, d.Id and support are dereferenced without checks and must not be null. The vendor
        /// name may be null and is tested wherever it is used. Steps come back in the order they
        /// should be tried.
        /// </summary>
        public static ProblemAdvice For(DeviceRecord d, SupportTarget support, bool isLaptop, bool win11)
        {
            int code = d.Problem;
            var a = new ProblemAdvice();
            a.Code = code;
            a.Label = Label(code);
            // Bad is the starting tone, and only cases that need another tone overwrite it, so the
            // default branch and the failure cases stay Bad.
            a.Tone = Tone.Bad;

            DevKind kind = d.Kind;
            IdInfo id = d.Id;
            string vendor = id.VendorName;
            // When there is no section hint the search text is the bare support phrase. For
            // example, a phrase "the maker's site" with hint "Network" gives "the maker's site
            // (look in the Network section)".
            string section_hint = IdDb.SupportSection(kind);
            string search = support.Phrase + (section_hint != null ? " (look in the " + section_hint + " section)" : "");
            // The enumerator comparison ignores case, but the Bus comparison is exact, so only
            // "USB" in capitals matches there.
            bool usb = string.Equals(d.Enumerator, "USB", StringComparison.OrdinalIgnoreCase) || id.Bus == "USB";

            // win11 only selects which Settings path is described. The closing sentence is the
            // same for both.
            string optional_updates = (win11
                ? "Open Settings › Windows Update › Advanced options › Optional updates"
                : "Open Settings › Update & Security › Windows Update › View optional updates")
                + " and install any driver offered for this device.";
            // Chipset devices get the chipset package wording and use the plain phrase without the
            // section hint. Bluetooth gets vendor-specific wording only when the vendor is known.
            // Everything else gets the generic download line.
            string get_driver = kind == DevKind.Chipset
                ? "Install the chipset drivers (Intel Chipset Device Software, Serial IO and Management Engine, or the AMD chipset package) from " + support.Phrase + "."
                : (kind == DevKind.Bluetooth && vendor != null
                    ? "Install the " + vendor + " Bluetooth driver from " + search + ". Wi-Fi and Bluetooth usually share one card, so pick the driver that matches your Wi-Fi card."
                    : "Download the driver from " + search + ".");
            // The vendor clause is added only when the ID lookup produced a vendor name.
            string find_id = "Nothing offered? Copy the hardware ID below and search the web for it"
                + (vendor != null ? " — the vendor is " + vendor + ", so that is whose driver you need." : ".");
            string reinstall = "In Device Manager, right-click the device › Uninstall device (leave “Attempt to remove the driver” unticked), then choose Action › Scan for hardware changes.";
            string restart = "Restart the PC (Restart, not Shut down — Fast Startup keeps drivers loaded).";
            string roll = "If it broke right after an update: Device Manager › Properties › Driver › Roll Back Driver.";

            switch (code)
            {
                // For the missing-driver codes, Windows Update is offered first, then the vendor
                // download, then a hardware-ID search as the last resort. Only the meaning differs
                // between the three codes.
                case 1:
                case 18:
                case 28:
                    a.Tone = Tone.Warn;
                    a.Meaning = code == 28
                        ? "Windows has no driver for this device, so it can't use it. The device itself is usually fine — it just needs its driver."
                        : (code == 1
                            ? "Windows could not set this device up, usually because its driver is missing or the wrong one."
                            : "Windows asks for the driver of this device to be installed again.");
                    a.Steps.Add(optional_updates);
                    a.Steps.Add(get_driver);
                    a.Steps.Add(find_id);
                    break;

                // Wi-Fi and Bluetooth get a full power-off reset in place of a restart. The
                // wording depends on isLaptop. A USB camera with this code ends up with six steps:
                // the camera check, restart, reinstall, driver, another port, and faulty hardware.
                case 43:
                    a.Meaning = "The device, or its driver, reported a failure, so Windows stopped it. This is often a driver or firmware glitch; sometimes the hardware is failing.";
                    if (kind == DevKind.Bluetooth || kind == DevKind.Wifi)
                    {
                        a.Steps.Add(isLaptop
                            ? "Shut down, unplug the charger and hold the power button for 15 seconds, then start again — this fully resets the wireless card."
                            : "Shut down, switch the PC off at the power supply for 30 seconds, then start again — this fully resets the wireless card.");
                    }
                    else a.Steps.Add(restart);
                    a.Steps.Add(reinstall);
                    a.Steps.Add(get_driver);
                    // The port advice is skipped for Bluetooth even when it is on USB.
                    if (usb && kind != DevKind.Bluetooth) a.Steps.Add("Unplug it and try another USB port and cable, without a hub.");
                    a.Steps.Add("If it keeps failing with a fresh driver, the hardware may be faulty.");
                    break;

                case 3:
                case 10:
                case 31:
                case 32:
                case 37:
                case 39:
                case 40:
                    // Codes 10, 32 and 3 each get their own sentence. Codes 31, 37, 39 and 40
                    // share the last one.
                    a.Meaning = code == 10
                        ? "Windows found a driver, but the device failed to start — usually an outdated or wrong driver, sometimes a hardware fault."
                        : (code == 32
                            ? "The driver's service is set to disabled, so the device can't start."
                            : (code == 3
                                ? "The driver may be damaged, or Windows ran low on memory while starting the device."
                                : "Windows can't load the driver for this device — the driver file may be missing, damaged or the wrong version."));
                    a.Steps.Add(restart);
                    a.Steps.Add(reinstall);
                    a.Steps.Add(get_driver);
                    a.Steps.Add(roll);
                    break;

                case 19:
                    a.Meaning = "The device's settings in the Windows registry are incomplete or damaged.";
                    a.Steps.Add(reinstall);
                    a.Steps.Add(get_driver);
                    a.Steps.Add("If that doesn't help, use System Restore to go back to a date when the device worked.");
                    break;

                // Disabled is Neutral, and a Neutral case gets no Bluetooth or camera check at the
                // end.
                case 22:
                    a.Tone = Tone.Neutral;
                    a.Meaning = "This device is turned off in Device Manager. That's fine if you don't need it.";
                    a.Steps.Add("To use it again: Device Manager › right-click the device › Enable device.");
                    break;

                // Turned off in firmware: the only steps point at the BIOS / UEFI, because Windows
                // can't change this itself.
                case 29:
                    a.Tone = Tone.Neutral;
                    a.Meaning = "The device is turned off in the BIOS / UEFI settings, so Windows can't use it.";
                    a.Steps.Add("Enter the BIOS / UEFI setup (usually F2 or Del right after power-on) and enable the device.");
                    a.Steps.Add("Or update the BIOS from " + support.Phrase + ".");
                    break;

                // These are transient states, so restart is the only step.
                case 14:
                case 21:
                case 38:
                case 46:
                case 47:
                case 54:
                case 56:
                    a.Tone = Tone.Info;
                    a.Meaning = "Windows needs a restart to finish setting this device up (or to reset it).";
                    a.Steps.Add(restart);
                    break;

                // Resource conflicts point at recently added hardware and the firmware, not at the
                // driver.
                case 12:
                case 16:
                case 33:
                case 34:
                case 35:
                case 36:
                    a.Meaning = "The device can't get the resources (memory range, interrupt) it needs — another device or the firmware is in the way.";
                    a.Steps.Add(restart);
                    a.Steps.Add("Remove hardware you added recently and check whether the problem goes away.");
                    a.Steps.Add("Update the BIOS / UEFI from " + support.Phrase + ".");
                    break;

                case 24:
                case 41:
                case 45:
                    a.Tone = Tone.Warn;
                    a.Meaning = "Windows can't find the hardware for this device, or it isn't connected properly.";
                    // Reconnecting is offered only for USB devices. Other devices start at the
                    // reinstall step.
                    if (usb) a.Steps.Add("Unplug it and connect it again, ideally to another USB port and cable.");
                    a.Steps.Add(reinstall);
                    a.Steps.Add(get_driver);
                    break;

                case 48:
                case 52:
                    a.Meaning = code == 48
                        ? "Windows blocked this driver because it is known to cause problems."
                        : "Windows can't verify the driver's digital signature, so it won't load it.";
                    // The signature cases keep the Bad tone and begin with the signed-driver
                    // download rather than with a restart.
                    a.Steps.Add("Install a newer, signed driver from " + search + ". Don't turn off driver signature checks.");
                    a.Steps.Add(optional_updates);
                    break;

                case 51:
                    a.Tone = Tone.Warn;
                    a.Meaning = "This device is waiting for another device to start first — often a chipset part without a driver.";
                    a.Steps.Add("Fix the other devices in this list first, especially chipset parts.");
                    a.Steps.Add(restart);
                    break;

                case 44:
                    a.Tone = Tone.Warn;
                    a.Meaning = "An app or service shut this device down.";
                    a.Steps.Add(restart);
                    break;

                // Codes matched by no case keep the Bad tone and get the generic restart,
                // reinstall, driver sequence.
                default:
                    a.Meaning = "Windows reports problem code " + code.ToString(System.Globalization.CultureInfo.InvariantCulture) + " for this device.";
                    a.Steps.Add(restart);
                    a.Steps.Add(reinstall);
                    a.Steps.Add(get_driver);
                    break;
            }

            // Insert at index 0 puts the quick check ahead of every other step. A device has one
            // kind, so at most one of the two checks is added.
            if (kind == DevKind.Bluetooth && code != 22 && code != 29)
                a.Steps.Insert(0, "Check that Airplane mode is off and Bluetooth is turned on in the Bluetooth settings.");
            if (kind == DevKind.Camera && code != 22 && code != 29)
                a.Steps.Insert(0, "Check the camera privacy shutter or camera key, and that the camera is allowed in the Windows privacy settings.");
            return a;
        }
    }

    /// <summary>What a problem code means for one device and what to try, in order.</summary>
    internal sealed class ProblemAdvice
    {
        /// <summary>
        /// Steps is created here and its setter is private, so callers can always Add to it without
        /// a null check.
        /// </summary>
        public ProblemAdvice() { Steps = new List<string>(); }

        public int Code { get; set; }
        public string Label { get; set; }
        public Tone Tone { get; set; }
        public string Meaning { get; set; }
        public List<string> Steps { get; private set; }
    }
}
