/*
 * Writes a standalone HTML page named water-report.html into the given folder and returns its full
 * path. Build first sums the weekly site totals to get the annual figure and finds the largest
 * week, which scales the weekly bars. It then writes a header with run metadata, a per-plant table
 * in the order the rows arrive, and a weekly table. Each plant bar takes both its width and its
 * colour from RelativeDemand, the colour through LerpColorHex. Caller-supplied strings are
 * HTML-encoded before insertion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// Builds a standalone HTML report for the irrigation schedule output:
/// annual site total, per-plant annual water use and the weekly site schedule.
/// </summary>
public static class WaterHtmlReportBuilder
{
    public static string Build(
        string outputDirectory,
        string reportTitle,
        DateTime generatedAt,
        double analysisYearOffset,
        string regionName,
        double irrigationEfficiency,
        IReadOnlyList<WaterPlantAnnualRow> plantRows,
        IReadOnlyList<WaterWeekRow> weekRows)
    {
        // Creates any missing parent folders and does nothing if the folder exists; the fixed file
        // name means each run overwrites the previous report.
        Directory.CreateDirectory(outputDirectory);
        var htmlPath = Path.Combine(outputDirectory, "water-report.html");

        // The annual site figure is just the sum of the weekly applied totals, so an empty week
        // list reports 0 liters/year.
        double siteAnnualLiters = 0d;
        foreach (var w in weekRows)
            siteAnnualLiters += w.SiteTotalAppliedLiters;

        // Starting at zero keeps the maximum non-negative; if no week exceeds zero it stays 0 and
        // the guard at the bar calculation sets every weekly bar to 0%.
        double maxWeekLiters = 0d;
        foreach (var w in weekRows)
            if (w.SiteTotalAppliedLiters > maxWeekLiters)
                maxWeekLiters = w.SiteTotalAppliedLiters;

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
th, td { border: 1px solid #ddd; padding: 6px 10px; text-align: left; vertical-align: middle; }
th { background: #2c3e50; color: #fff; position: sticky; top: 0; }
tr:nth-child(even) { background: #f6f6f6; }
.bar-track { width: 160px; height: 16px; background: #e5e5e5; border-radius: 3px; overflow: hidden; }
.bar-fill { height: 100%; }
.week-bar-track { width: 100%; height: 12px; background: #e5e5e5; border-radius: 2px; overflow: hidden; }
.week-bar-fill { height: 100%; background: #2c8fd6; }
.summary-box { background: #fff; border: 1px solid #ddd; border-radius: 6px; padding: 12px 16px; margin-bottom: 12px; display: inline-block; }
");
        sb.AppendLine("</style></head><body>");

        sb.AppendLine($"<h1>{Html(reportTitle)}</h1>");
        // The format 0.# shows at most one decimal, so an offset of 3.0 prints +3 and 2.5 prints
        // +2.5; an efficiency of 0.75 prints 75%.
        sb.AppendLine(
            $"<div class=\"meta\">Generated {generatedAt:yyyy-MM-dd HH:mm} &middot; Region: {Html(regionName)} " +
            $"&middot; Canopies grown to +{analysisYearOffset:0.#} years from now &middot; " +
            $"Irrigation efficiency: {irrigationEfficiency * 100.0:0}%<br/>" +
            "ETc = ET0 &times; plant coefficient &times; effective root area (root-to-root overlap reduces each plant's effective area - see project notes); netted against effective rainfall (80% of gross); divided by irrigation efficiency for the water that actually needs to be applied. Nutrient mapping not included - no nutrient data yet.</div>");

        sb.AppendLine($"<div class=\"summary-box\"><strong>Estimated annual site water use: {siteAnnualLiters:N0} liters/year</strong></div>");

        sb.AppendLine("<h2>Per-plant annual water use (highest first)</h2>");
        sb.AppendLine("<table>");
        sb.AppendLine("<tr><th>Plant</th><th>Relative demand</th><th>Annual applied water</th></tr>");
        foreach (var row in plantRows)
        {
            // A relative demand of 0.5 gives a 50% wide bar coloured #7D6923, midway between the
            // green and red ends.
            var colorHex = LerpColorHex(row.RelativeDemand);
            sb.AppendLine("<tr>");
            sb.AppendLine($"<td>{Html(row.PlantLabel)}</td>");
            sb.AppendLine($"<td><div class=\"bar-track\"><div class=\"bar-fill\" style=\"width:{row.RelativeDemand * 100.0:0}%;background:{colorHex};\"></div></div></td>");
            sb.AppendLine($"<td><strong>{row.AnnualAppliedLiters:N0} L/year</strong></td>");
            sb.AppendLine("</tr>");
        }
        sb.AppendLine("</table>");

        sb.AppendLine("<h2>Full 52-week site schedule</h2>");
        sb.AppendLine("<table>");
        sb.AppendLine("<tr><th>Week</th><th>ET0 (mm)</th><th>Rainfall (mm)</th><th>Site applied water</th><th></th></tr>");
        foreach (var w in weekRows)
        {
            // Bars are relative to the busiest week, e.g. 300 L against a 1200 L peak gives 25%.
            double barPct = maxWeekLiters > 0 ? w.SiteTotalAppliedLiters / maxWeekLiters * 100.0 : 0d;
            sb.AppendLine("<tr>");
            sb.AppendLine($"<td>{w.WeekIndex}</td>");
            sb.AppendLine($"<td>{w.Et0Mm:0.#}</td>");
            sb.AppendLine($"<td>{w.RainfallMm:0.#}</td>");
            sb.AppendLine($"<td>{w.SiteTotalAppliedLiters:N0} L</td>");
            sb.AppendLine($"<td><div class=\"week-bar-track\"><div class=\"week-bar-fill\" style=\"width:{barPct:0}%;\"></div></div></td>");
            sb.AppendLine("</tr>");
        }
        sb.AppendLine("</table>");

        sb.AppendLine("</body></html>");

        // Written as UTF-8 to match the charset declared in the page head; Encoding.UTF8 also
        // writes a byte order mark.
        File.WriteAllText(htmlPath, sb.ToString(), Encoding.UTF8);
        return htmlPath;
    }

    /// <summary>
    /// Maps a 0..1 relative demand from green to red,
    /// returned as a CSS hex string for an inline background style.
    /// </summary>
    public static string LerpColorHex(double relativeDemand)
    {
        // Clamps input to 0..1 so out-of-range demand still yields a valid colour.
        double t = relativeDemand < 0 ? 0 : relativeDemand > 1 ? 1 : relativeDemand;
        // Each channel is a linear blend from (40,180,40) at 0 to (210,30,30) at 1, truncated by
        // the int cast; t = 1 gives #D21E1E.
        int r = (int)(40 + (210 - 40) * t);
        int g = (int)(180 + (30 - 180) * t);
        int b = (int)(40 + (30 - 40) * t);
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>
    /// Null text becomes an empty string rather than reaching the encoder.
    /// </summary>
    private static string Html(string text) => WebUtility.HtmlEncode(text ?? string.Empty);
}
