/*
 * End-to-end tests of report output. Two tests run the built program in demo mode and check the
 * HTML and CSV files it writes. A third calls Report.WriteCsv directly to check how cells are
 * quoted. Each test instance works in its own temporary folder, which Dispose deletes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

// Some tests move the working folder or set environment variables, so none run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeLio.DriverInspector.Tests
{
    /// <summary>The report job, run as a user runs it: the built program with --demo --report.</summary>
    public sealed class ReportTests : IDisposable
    {
        private readonly string temp = Path.Combine(Path.GetTempPath(), "di-report-" + Guid.NewGuid().ToString("N"));

        public ReportTests() { Directory.CreateDirectory(temp); }

        public void Dispose() { Directory.Delete(temp, true); }

        /// <summary>Runs DriverInspector.exe (under Mono where the tests run on it) and returns its exit code.</summary>
        internal static int RunProgram(string args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DriverInspector.exe");
            // Only the Mono runtime defines Mono.Runtime. When it is present, the program is
            // started through mono, with the quoted exe path as the first argument.
            bool mono = Type.GetType("Mono.Runtime") != null;
            var psi = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + args) { UseShellExecute = false };
            using (Process p = Process.Start(psi))
            {
                // Waits two minutes at most, so a program that never exits fails the test rather
                // than hanging it.
                Assert.True(p.WaitForExit(120000), "the program did not close after writing the report");
                return p.ExitCode;
            }
        }

        [Fact]
        public void DemoReportAsHtml()
        {
            string path = Path.Combine(temp, "out.html");
            // The two report tests differ only in the file extension, which selects HTML here and
            // CSV below.
            Assert.Equal(0, RunProgram("--demo --report \"" + path + "\""));
            string html = WebUtility.HtmlDecode(File.ReadAllText(path));
            Assert.Contains("<h1>Driver report — Acer Nitro 5 AN515-55</h1>", html);
            Assert.Contains("168 devices · 2 need attention", html);
            Assert.Contains("Code 43 — Stopped after an error", html);
            Assert.Contains("Code 28 — No driver", html);
            Assert.Contains("<code>USB\\VID_8087&PID_0026&REV_0002</code>", html);
            // Splitting on the markup that ends each row gives one more piece than there are rows,
            // so 169 pieces means 168 device rows, matching the summary line.
            Assert.Equal(168, html.Split(new[] { "</code></td></tr>" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void DemoReportAsCsv()
        {
            string path = Path.Combine(temp, "out.csv");
            Assert.Equal(0, RunProgram("--demo --report \"" + path + "\""));
            byte[] bytes = File.ReadAllBytes(path);
            // The file must begin with the UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3).ToArray());
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            Assert.StartsWith("Class,Device,Manufacturer,Status,Problem code,", lines[0]);
            // One header line plus the 168 device rows.
            Assert.Equal(169, lines.Length);
            Assert.Contains(lines, l => l.StartsWith("Bluetooth,Intel(R) Wireless Bluetooth(R),Intel Corporation,Code 43 — Stopped after an error,43,"));
        }

        [Fact]
        public void CsvCellsAreQuotedAndFormulasDefused()
        {
            var s = new Snapshot();
            // A name starting with =, a class description containing a comma and a manufacturer
            // starting with - cover quoting and formula defusing.
            s.Devices.Add(new DeviceRecord { Name = "=HYPERLINK(\"x\")", ClassDescription = "Ports, COM & LPT", Manufacturer = "-5", HardwareIds = new[] { "ACPI\\PNP0501" } });
            string path = Path.Combine(temp, "cells.csv");
            Report.WriteCsv(path, s);
            string row = File.ReadAllLines(path)[1];
            // Cells with a comma or quote are wrapped in quotes, with inner quotes doubled. Cells
            // starting with = or - get a leading apostrophe. Columns run class, name and
            // manufacturer, then status Working for problem 0.
            Assert.StartsWith("\"Ports, COM & LPT\",\"'=HYPERLINK(\"\"x\"\")\",'-5,Working,0,", row);
        }
    }
}
