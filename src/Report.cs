/*
 * Exports a scan Snapshot as a CSV spreadsheet or as a standalone HTML page. Both exports walk the
 * devices through Sorted, so rows come grouped by class title and then by name. Both also describe
 * each device with SafeName and Status. The HTML page adds a summary line and one advice card for
 * each device in Snapshot.Attention, built with Advice.For and the SupportTarget passed in. Every
 * text value passes through Csv or H before it is written, and each writer replaces the file at
 * the given path in a single call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using LanmeLio.Kit;

namespace LanmeLio.DriverInspector
{
    internal static class Report
    {
        /// <summary>A friendlier name for a device that only has a protocol name.</summary>
        public static string SafeName(DeviceRecord d)
        {
            // Both keys are upper-cased with the invariant culture, so the checks below ignore
            // letter case. A null enumerator or class becomes empty and matches nothing.
            string enumr = (d.Enumerator ?? String.Empty).ToUpperInvariant();
            string cls   = (d.ClassName  ?? String.Empty).ToUpperInvariant();
            if (cls == "PRINTQUEUE") return "Print queue";
            if (cls == "WPD")        return "Portable device";
            // Enumerators that start with BTH but are longer, such as BTHENUM, get a generic
            // Bluetooth label. The vendor from the ID lookup is added when one is known. Plain BTH
            // and every other device keep DisplayName.
            if (enumr.StartsWith("BTH", StringComparison.Ordinal) && enumr != "BTH")
                return "Bluetooth device" + (d.Id.VendorName != null ? " (" + d.Id.VendorName + ")" : String.Empty);
            return d.DisplayName;
        }

        public static string Status(DeviceRecord d)
        {
            // Any other code is paired with its label. For example, problem 28 gives "Code 28 — "
            // followed by Advice.Label(28).
            if (d.Problem == 0) return "Working";
            return "Code " + d.Problem.ToString(CultureInfo.InvariantCulture)
                   + " — " + Advice.Label(d.Problem);
        }

        // ---------------------------------------------------------------
        // CSV ------------------------------------------------------------
        // ---------------------------------------------------------------

        public static void WriteCsv(string path, Snapshot s)
        {
            var sb = new StringBuilder();
            // There are sixteen header columns, and each row below lists its sixteen values in the
            // same order. A column added here must also be added there.
            sb.AppendLine(String.Join(",", new[] {
                "Class", "Device", "Manufacturer", "Status", "Problem code", "Driver provider", "Driver version",
                "Driver date", "Signature", "Signed by", "INF", "Original INF", "Hardware ID",
                "Compatible ID", "Vendor", "Device type"
            }.Select(Csv)));

            foreach (var d in Sorted(s)) {
                // Only the label is written to the CSV; the tone is ignored.
                Tone tone; string sig = d.SignatureLabel(out tone);
                // Null values, such as a missing driver date or an absent compatible ID, become
                // empty cells through Csv. The problem code is written even when it is 0.
                sb.AppendLine(String.Join(",", new[] {
                    d.GroupTitle, SafeName(d), d.Manufacturer, Status(d), d.Problem.ToString(CultureInfo.InvariantCulture),
                    d.DriverProvider, d.DriverVersion, d.DateText, sig, d.Signer,
                    d.InfName, d.InfOriginal, d.PrimaryId, d.CompatibleIds.FirstOrDefault(),
                    d.Id.VendorName, IdDb.KindLabel(d.Kind)
                }.Select(Csv)));
            }
            // The UTF-8 byte-order mark lets spreadsheet programs detect the encoding of non-ASCII
            // names. WriteAllText replaces any existing file.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        static IEnumerable<DeviceRecord> Sorted(Snapshot s)
        {
            // Devices are ordered case-insensitively by class title, then by name. The HTML table
            // relies on this order to keep each class together under its group row.
            return s.Devices.OrderBy(d => d.GroupTitle, StringComparer.OrdinalIgnoreCase)
                            .ThenBy(d => d.DisplayName, StringComparer.OrdinalIgnoreCase);
        }

        // ---------------------------------------------------------------
        // HTML -----------------------------------------------------------
        // ---------------------------------------------------------------

        public static void WriteHtml(string path, Snapshot s, SupportTarget support)
        {
            var sb = new StringBuilder();
            // The heading falls back from the support target's maker and model to the machine's
            // display name, and then to "This PC".
            string heading = support.ShortName.Length > 0 ? support.ShortName
                             : (s.Machine != null ? s.Machine.DisplayName : "This PC");

            // The style sheet is inlined so the saved page needs no other files.
            sb.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\">"
                      + "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
            sb.Append("<title>Driver report — ").Append(H(heading)).Append("</title><style>");
            sb.Append("body{font:14px/1.45 'Segoe UI',system-ui,sans-serif;color:#0c1220;background:#f6f7fb;margin:0;padding:28px}");
            sb.Append("main{max-width:1180px;margin:0 auto}h1{font-size:24px;margin:0 0 4px}h2{font-size:18px;margin:28px 0 10px}");
            sb.Append(".meta{color:#5b6579;margin:0 0 18px}.card{background:#fff;border:1px solid #e3e7ef;border-radius:12px;padding:16px 18px;margin:0 0 14px}");
            sb.Append("table{border-collapse:collapse;width:100%;background:#fff;border:1px solid #e3e7ef;border-radius:12px;overflow:hidden}");
            sb.Append("th,td{text-align:left;padding:7px 10px;border-bottom:1px solid #eef0f6;vertical-align:top}th{background:#f1f3f7;font-size:12px;color:#5b6579;text-transform:uppercase;letter-spacing:.03em}");
            sb.Append("tr.group td{background:#f6f7fb;font-weight:600}code{font:12px Consolas,monospace;word-break:break-all}.bad{color:#c53030;font-weight:600}");
            sb.Append(".warn{color:#b45309;font-weight:600}.muted{color:#5b6579}.old{color:#4338ca}ol{margin:6px 0 0 18px;padding:0}footer{color:#98a2b3;margin-top:26px;font-size:12px}");
            sb.Append("</style></head><body><main>");

            sb.Append("<h1>Driver report — ").Append(H(heading)).Append("</h1>");
            // For example, OsName "Microsoft Windows 11 Pro" with no display version and build
            // 22000 gives "Microsoft Windows 11 Pro (build 22000)". The Replace below then drops
            // "Microsoft ". A missing OsName falls back to "Windows", and a build of 0 or less is
            // left out.
            string os = s.Machine == null ? null
                : (s.Machine.OsName ?? "Windows")
                  + (s.Machine.OsDisplayVersion != null ? " " + s.Machine.OsDisplayVersion : "")
                  + (s.Machine.OsBuild > 0 ? " (build " + s.Machine.OsBuild.ToString(CultureInfo.InvariantCulture) + ")" : "");
            // The creation time is the current local time, not the snapshot's Now.
            sb.Append("<p class=\"meta\">Created ").Append(H(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)))
              .Append(" with ").Append(H(AppInfo.ProductName + " " + AppInfo.Version));
            if (os != null) sb.Append(" · ").Append(H(os.Replace("Microsoft ", "")));
            sb.Append(" · ").Append(s.Devices.Count.ToString(CultureInfo.InvariantCulture)).Append(" devices · ")
              .Append(s.Attention.Count().ToString(CultureInfo.InvariantCulture)).Append(" need attention");
            // A value of -1 means the package count is unknown, so that part is omitted.
            if (s.DriverPackages >= 0)
                sb.Append(" · ").Append(s.DriverPackages.ToString(CultureInfo.InvariantCulture)).Append(" third-party driver packages");
            sb.Append("<br>Hardware IDs only — no serial numbers, user or computer names are included.")
              .Append(s.Demo ? " <b>Demo data.</b>" : "").Append("</p>");

            // The list is built once because Attention re-runs its query each time it is
            // enumerated. It keeps that query's order, with disabled devices last.
            var attention = s.Attention.ToList();
            sb.Append("<h2>Devices that need attention</h2>");
            if (attention.Count == 0)
                sb.Append("<div class=\"card\">All devices report that they are working properly.</div>");
            // Builds from 22000 on count as Windows 11 when Advice.For chooses its steps.
            bool w11 = s.Machine != null && s.Machine.OsBuild >= 22000;
            foreach (var d in attention) {
                ProblemAdvice a = Advice.For(d, support, s.IsLaptop, w11);
                // The status gets the "bad" style only when the advice tone is Bad. Every other
                // tone uses "warn".
                sb.Append("<div class=\"card\"><b>").Append(H(SafeName(d))).Append("</b> — <span class=\"")
                  .Append(a.Tone == Tone.Bad ? "bad" : "warn").Append("\">")
                  .Append(H(Status(d))).Append("</span><br><span class=\"muted\">").Append(H(d.GroupTitle));
                if (d.Id.VendorText != null) sb.Append(" · ").Append(H(d.Id.VendorText));
                if (d.Id.DeviceName != null) sb.Append(" · ").Append(H(d.Id.DeviceName));
                sb.Append("</span><br>").Append(H(a.Meaning));
                sb.Append("<ol>");
                foreach (var step in a.Steps) sb.Append("<li>").Append(H(step)).Append("</li>");
                sb.Append("</ol>");
                if (d.PrimaryId != null) sb.Append("Hardware ID: <code>").Append(H(d.PrimaryId)).Append("</code>");
                sb.Append("</div>");
            }

            sb.Append("<h2>All devices and drivers</h2>")
              .Append("<table><thead><tr><th>Device</th><th>Status</th><th>Driver provider</th><th>Version</th><th>Date</th>")
              .Append("<th>Signature</th><th>Driver package</th><th>Hardware ID</th></tr></thead><tbody>");
            // This holds the current group title. A group row spanning all eight columns is
            // written whenever a device's title differs from the previous one.
            string cls = null;
            foreach (var d in Sorted(s)) {
                if (d.GroupTitle != cls) { cls = d.GroupTitle;
                    sb.Append("<tr class=\"group\"><td colspan=\"8\">").Append(H(cls)).Append("</td></tr>"); }
                Tone tone; string signature = d.SignatureLabel(out tone);
                sb.Append("<tr><td>").Append(H(SafeName(d)));
                if (!String.IsNullOrEmpty(d.Manufacturer)) sb.Append("<br><span class=\"muted\">").Append(H(d.Manufacturer)).Append("</span>");
                // Only errors get the "bad" style, so a disabled device (code 22) shows its status
                // in plain text. Devices without a driver show "No driver" as provider. The
                // old-driver mark uses s.Now, so it agrees with Snapshot.OldCount.
                sb.Append("</td><td").Append(d.HasError ? " class=\"bad\"" : "").Append(">").Append(H(Status(d))).Append("</td><td>")
                  .Append(H(d.HasDriver ? d.DriverProvider : "No driver")).Append("</td><td>").Append(H(d.DriverVersion))
                  .Append("</td><td").Append(d.IsOld(s.Now) ? " class=\"old\" title=\"Older than 6 years\"" : "").Append(">")
                  .Append(H(d.DateText)).Append("</td><td>").Append(H(signature)).Append("</td><td>")
                  .Append(H(d.PackageText)).Append("</td><td><code>").Append(H(d.PrimaryId)).Append("</code></td></tr>");
            }
            sb.Append("</tbody></table><footer>").Append(H(AppInfo.Banner))
              .Append(" — free driver finder and hardware ID lookup.</footer></main></body></html>");
            // No byte-order mark is written here; the meta charset tag declares the encoding
            // instead.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        // ---------------------------------------------------------------

        static string H(string s) { return s == null ? String.Empty : WebUtility.HtmlEncode(s); }

        static string Csv(string s)
        {
            // A null or empty value becomes an empty field.
            if (String.IsNullOrEmpty(s)) return String.Empty;
            // A leading =, +, - or @ gets an apostrophe, so spreadsheet programs show the text
            // instead of reading it as a formula.
            if ("=+-@".IndexOf(s[0]) >= 0) s = "'" + s;
            // Fields containing a comma, quote or line break are wrapped in quotes with inner
            // quotes doubled, so a"b,c becomes "a""b,c".
            if (s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }
    }
}
