/*
 * Builds one self-contained HTML page from maintenance rows the caller has already computed,
 * writes it into the given directory and returns the file's path. Annual totals and the peak
 * monthly labor value come only from the month rows. The peak scales the monthly bars, and each
 * plant's bar colour comes from LerpColorHex. Every caller-supplied string is escaped through Html
 * before it enters the markup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// Pure string-builder for the Maintenance tab's standalone HTML report. No WPF, no WebView2
/// dependency - the caller gets back the file path and chooses how to show it (copy to clipboard,
/// Process.Start, etc.). Follows spec Section 12's live-derived model.
/// </summary>
public static class MaintenanceHtmlReportBuilder
{
    /// <summary>
    /// The schedule table indexes this directly with Month - 1, so each month row's Month must lie
    /// in 1..12.
    /// </summary>
    private static readonly string[] MonthNames =
    {
        "January","February","March","April","May","June",
        "July","August","September","October","November","December"
    };

    /// <summary>
    /// Writes maintenance-report.html into the given directory and returns its full path.
    /// Rows must already be computed (e.g. via the Maintenance tab's ComputeMaintenanceAsync).
    /// </summary>
    public static string Build(
        string outputDirectory,
        string reportTitle,
        DateTime generatedAt,
        IReadOnlyList<MaintenancePlantAnnualRow> plantRows,
        IReadOnlyList<MaintenanceMonthRow> monthRows,
        double fteAnnual = 0.0,
        double peakWorkers = 0.0,
        int peakWorkersMonth = 0,
        IReadOnlyDictionary<string, double>? annualMachineHoursByName = null)
    {
        // CreateDirectory does nothing when the directory already exists, and it creates missing
        // parent folders.
        Directory.CreateDirectory(outputDirectory);
        // The file name is fixed, so each call overwrites any earlier report in the same
        // directory.
        string filePath = Path.Combine(outputDirectory, "maintenance-report.html");

        // Annual totals are summed from the month rows rather than the plant rows, so the two
        // tables agree only if the caller's rows agree.
        double annualLabor = 0.0, annualMachinery = 0.0;
        foreach (var m in monthRows)
        {
            annualLabor += m.TotalHours;
            annualMachinery += m.TotalMachineryHours;
        }

        // The peak starts at zero, so empty or all-zero month rows leave it at 0, and the guard in
        // the month loop then draws empty bars.
        double peakLabor = 0.0;
        foreach (var m in monthRows)
            if (m.TotalHours > peakLabor) peakLabor = m.TotalHours;

        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html><head><meta charset=\"utf-8\">");
        sb.AppendLine($"<title>{Html(reportTitle)}</title>");
        sb.AppendLine("<style>");
        sb.AppendLine(@"
body { font-family: -apple-system, Segoe UI, Arial, sans-serif; margin: 24px; color: #222; background: #fafafa; }
h1 { margin-bottom: 4px; }
h2 { margin-top: 32px; }
.meta { color: #666; margin-bottom: 20px; }
table { border-collapse: collapse; width: 100%; background: #fff; }
th, td { border: 1px solid #ddd; padding: 6px 10px; text-align: left; vertical-align: top; }
th { background: #2c3e50; color: #fff; position: sticky; top: 0; }
tr:nth-child(even) { background: #f6f6f6; }
.bar-track { width: 160px; height: 16px; background: #e5e5e5; border-radius: 3px; overflow: hidden; }
.bar-fill { height: 100%; }
.month-bar-track { width: 100%; height: 12px; background: #e5e5e5; border-radius: 2px; overflow: hidden; margin-bottom: 4px; }
.month-bar-fill { height: 100%; background: #2c8fd6; }
.op-line { margin: 2px 0; }
.op-name { font-weight: 600; }
.op-plants { color: #666; }
.summary-box { background: #fff; border: 1px solid #ddd; border-radius: 6px; padding: 12px 16px; margin-bottom: 12px; display: inline-block; }
.no-work { color: #999; font-style: italic; }
");
        sb.AppendLine("</style></head><body>");

        sb.AppendLine($"<h1>{Html(reportTitle)}</h1>");
        sb.AppendLine($"<div class=\"meta\">Generated {generatedAt:yyyy-MM-dd HH:mm}<br/>" +
                      $"Derived directly from each species' own operations data (spec Section 9) - not manually entered.</div>");

        // The peak-crew month falls back to "-" for anything outside 1..12, including the default
        // 0.
        sb.AppendLine($"<div class=\"summary-box\"><strong>Estimated annual labor: {annualLabor:N1} hours/year</strong></div> " +
                      $"<div class=\"summary-box\"><strong>Estimated annual machinery: {annualMachinery:N1} hours/year</strong></div> " +
                      $"<div class=\"summary-box\"><strong>Annual FTE: {fteAnnual:0.##}</strong></div> " +
                      $"<div class=\"summary-box\"><strong>Peak crew: {peakWorkers:0.##} workers/day ({(peakWorkersMonth >= 1 && peakWorkersMonth <= 12 ? MonthNames[peakWorkersMonth - 1] : "-")})</strong></div>");

        // The pattern matches only a non-null dictionary with at least one entry. The joined text
        // is encoded as one string, so machine names are escaped too. Entries appear in the
        // dictionary's enumeration order.
        if (annualMachineHoursByName is { Count: > 0 })
        {
            sb.AppendLine("<div class=\"summary-box\"><strong>Machines: " +
                          Html(string.Join(", ", annualMachineHoursByName.Select(kv => $"{kv.Key} ({kv.Value:0.#} h/yr)"))) +
                          "</strong></div>");
        }

        sb.AppendLine("<h2>Per-plant annual labor (highest first)</h2>");
        sb.AppendLine("<table>");
        sb.AppendLine("<tr><th>Plant</th><th>Relative burden</th><th>Annual labor hours</th><th>Annual machinery hours</th></tr>");
        // Rows are written in the order given, so the "highest first" ordering in the heading
        // depends on the caller sorting them.
        foreach (var row in plantRows)
        {
            // For a burden of 0.5 this yields #7D6923, midway between the green and red endpoints.
            string colorHex = LerpColorHex(row.RelativeBurden);
            sb.AppendLine("<tr>");
            sb.AppendLine($"<td>{Html(row.PlantLabel)}</td>");
            // The width is not clamped here. A burden above 1 gives a width over 100%, but the
            // track's overflow:hidden clips the fill. A burden of 0.5 renders as width:50%.
            sb.AppendLine($"<td><div class=\"bar-track\"><div class=\"bar-fill\" style=\"width:{row.RelativeBurden * 100:0}%;background:{colorHex};\"></div></div></td>");
            sb.AppendLine($"<td><strong>{row.AnnualHours:0.#} h/year</strong></td>");
            sb.AppendLine($"<td>{row.AnnualMachineryHours:0.#} h/year</td>");
            sb.AppendLine("</tr>");
        }
        sb.AppendLine("</table>");

        sb.AppendLine("<h2>Full 12-month operations schedule</h2>");
        sb.AppendLine("<table>");
        sb.AppendLine("<tr><th>Month</th><th>Total labor hours</th><th>Machinery hours</th><th>Operations</th></tr>");
        foreach (var monthRow in monthRows)
        {
            // Each month's bar is relative to the busiest month: with a 200 h peak, a 50 h month
            // gets 25%.
            double monthPercent = peakLabor > 0 ? monthRow.TotalHours / peakLabor * 100 : 0;
            sb.AppendLine("<tr>");
            sb.AppendLine($"<td>{Html(MonthNames[monthRow.Month - 1])}</td>");
            sb.AppendLine("<td>");
            sb.AppendLine($"<div class=\"month-bar-track\"><div class=\"month-bar-fill\" style=\"width:{monthPercent:0}%;\"></div></div>");
            sb.AppendLine($"{monthRow.TotalHours:0.#} h");
            sb.AppendLine("</td>");
            sb.AppendLine($"<td>{monthRow.TotalMachineryHours:0.#} h</td>");
            sb.AppendLine("<td>");
            // A month with no operation groups gets a placeholder instead of an empty cell.
            if (monthRow.OperationGroups.Count == 0)
            {
                sb.AppendLine("<span class=\"no-work\">No scheduled operations</span>");
            }
            else
            {
                foreach (var group in monthRow.OperationGroups)
                {
                    // The machinery suffix is left out when the group has no machinery hours, e.g.
                    // "(3.5h labor) - ...".
                    string machineryPart = group.TotalMachineryHours > 0
                        ? $", {group.TotalMachineryHours:0.#}h machinery"
                        : "";
                    sb.AppendLine($"<div class=\"op-line\"><span class=\"op-name\">{Html(group.OperationName)}</span> " +
                                  $"({group.TotalHours:0.#}h labor{machineryPart}) - " +
                                  $"<span class=\"op-plants\">{Html(string.Join(", ", group.PlantLabels))}</span></div>");
                }
            }
            sb.AppendLine("</td>");
            sb.AppendLine("</tr>");
        }
        sb.AppendLine("</table>");

        sb.AppendLine("</body></html>");

        // Encoding.UTF8 writes a byte-order mark, and the page also declares utf-8 in its meta
        // tag.
        File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
        return filePath;
    }

    /// <summary>
    /// Linear interpolation from relaxed green (40,180,40) to relaxed red (210,30,30), baked per-row
    /// at export time (spec Section 12 item 4). Exposed for testing.
    /// </summary>
    public static string LerpColorHex(double relativeBurden)
    {
        // Clamping means any value below 0 gives pure green and any value above 1 gives pure red.
        double port = Math.Clamp(relativeBurden, 0.0, 1.0);
        // The int cast truncates, so 0 gives #28B428 and 1 gives #D21E1E.
        int R = (int)(40 + (210 - 40) * port);
        int G = (int)(180 + (30 - 180) * port);
        int B = (int)(40 + (30 - 40) * port);
        return $"#{R:X2}{G:X2}{B:X2}";
    }

    private static string Html(string? text)
    {
        // A null string becomes empty text rather than reaching the encoder.
        return WebUtility.HtmlEncode(text ?? string.Empty);
    }
}
