/*
 * Writes a shadow analysis to one self-contained HTML file named shadow-report.html in the given
 * directory and returns that file's path. Build emits a metadata header, a color legend and then
 * one table row per ShadowReportRow, in the order given. Each row's bar color comes from
 * LerpColorHex, the daylight window times go through FormatHour, and free text goes through Html
 * encoding. All members are static and share no state, so each call simply overwrites the previous
 * report in the same directory.
 */
using System.IO;
using System.Net;
using System.Text;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// One plant's results: SunFraction sets the bar's width and color, and the three boolean flags
/// choose the row outline and the status cell.
/// </summary>
public sealed class ShadowReportRow
{
    public string PlantLabel { get; set; }
    public double ReceivedSunHours { get; set; }
    public double ShadedHours { get; set; }
    public double RequiredSunHours { get; set; }
    public double SunFraction { get; set; } // received / daylight, 0..1
    public bool IsUnderShaded { get; set; }
    public bool IsOverExposed { get; set; }
    public string ShadedByLabels { get; set; }
    public double ReceivedDliMolPerM2Day { get; set; }
    public double RequiredDliMolPerM2Day { get; set; }
    public bool IsLightDeficientByDli { get; set; }
}

public static class ShadowHtmlReportBuilder
{
    public static string Build(
        string outputDirectory,
        string reportTitle,
        DateTime generatedAt,
        DateTime analysisDate,
        double analysisYearOffset,
        IReadOnlyList<ShadowReportRow> rows,
        (double firstHour, double lastHour) daylightWindow)
    {
        // CreateDirectory does nothing if the folder already exists, and it must run before
        // WriteAllText, which cannot create missing folders.
        Directory.CreateDirectory(outputDirectory);
        string outputPath = Path.Combine(outputDirectory, "shadow-report.html");

        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html><head><meta charset=\"utf-8\">");
        // The title is encoded so that characters such as < or & show as text instead of breaking
        // the markup.
        sb.AppendLine($"<title>{Html(reportTitle)}</title>");
        sb.AppendLine("<style>");
        sb.AppendLine(@"
body { font-family: -apple-system, Segoe UI, Arial, sans-serif; margin: 24px; color: #222; background: #fafafa; }
h1 { margin-bottom: 4px; }
.meta { color: #666; margin-bottom: 20px; }
table { border-collapse: collapse; width: 100%; background: #fff; }
th, td { border: 1px solid #ddd; padding: 8px 10px; text-align: left; vertical-align: middle; }
th { background: #2c3e50; color: #fff; position: sticky; top: 0; }
tr:nth-child(even) { background: #f6f6f6; }
tr.under-shaded { outline: 2px solid #d21e1e; }
.bar-track { width: 160px; height: 16px; background: #e5e5e5; border-radius: 3px; overflow: hidden; }
.bar-fill { height: 100%; }
.status-ok { color: #1e7d1e; font-weight: 600; }
.status-bad { color: #d21e1e; font-weight: 600; }
.shaded-by { color: #666; font-size: 0.9em; }
.legend { display: flex; align-items: center; gap: 8px; margin: 12px 0 20px 0; }
.legend-bar { width: 220px; height: 18px; border-radius: 3px; border: 1px solid #ccc;
  background: linear-gradient(to right, #D21E1E 0%, #D97A24 25%, #C9B22E 50%, #6FA82E 75%, #28B428 100%); }
.legend-labels { width: 220px; display: flex; justify-content: space-between; font-size: 11px; color: #666; }
");
        sb.AppendLine("</style></head><body>");
        sb.AppendLine($"<h1>{Html(reportTitle)}</h1>");
        // Numbers here use the current culture, so the decimal separator may be a comma; a year
        // offset of 10 shows as "+10", and 2.5 shows as "+2.5".
        sb.AppendLine(
            $"<div class=\"meta\">Generated {generatedAt:yyyy-MM-dd HH:mm} &middot; " +
            $"Date analyzed: {analysisDate:yyyy-MM-dd} &middot; Canopies grown to +{analysisYearOffset:0.#} years from now<br/>" +
            $"Daylight sampled {FormatHour(daylightWindow.firstHour)}-{FormatHour(daylightWindow.lastHour)} hourly "+
            $"(this date's actual sunrise/sunset at the project's latitude). Bar color matches the heat-map in the active Revit view: red = shaded all day, green = full sun all day. " +
            $"Daily Light Integral (DLI, mol/m&sup2;/day) is the more physiologically meaningful sibling metric - it also captures sun intensity, not just duration.</div>");

        sb.AppendLine("<div class=\"legend\"><div><div class=\"legend-bar\"></div>" +
                      "<div class=\"legend-labels\"><span>0% sun</span><span>25%</span><span>50%</span><span>75%</span><span>100% sun</span></div></div>" +
                      "<div style=\"color:#666;font-size:12px;max-width:320px;\">% of the sampled day this plant received direct sun (red = fully shaded all day, green = full sun all day). Matches the foliage color in the 3D view.</div></div>");

        sb.AppendLine("<table>");
        sb.AppendLine("<tr><th>Plant</th><th>Sun exposure</th><th>Sun hours</th><th>Shade hours</th><th>Required</th>"
                      + "<th>DLI received</th><th>DLI required</th><th>Status</th><th>Shaded by</th></tr>");
        foreach (var row in rows)
        {
            string colorHex = LerpColorHex(row.SunFraction);
            // The outline class is used for over-exposed rows as well as under-shaded ones, but a
            // row that only lacks DLI gets no outline.
            string trClass = (row.IsUnderShaded || row.IsOverExposed) ? " class=\"under-shaded\"" : "";
            sb.AppendLine($"<tr{trClass}>");
            sb.AppendLine($"<td>{Html(row.PlantLabel)}</td>");
            // The width is the raw fraction rounded to a whole percent, so 0.456 gives "46%",
            // while the color comes from a clamped copy of the same value.
            sb.AppendLine($"<td><div class=\"bar-track\"><div class=\"bar-fill\" style=\"width:{row.SunFraction * 100:0}%;background:{colorHex};\"></div></div></td>");
            sb.AppendLine($"<td>{row.ReceivedSunHours:0.#}h</td>");
            sb.AppendLine($"<td>{row.ShadedHours:0.#}h</td>");
            sb.AppendLine($"<td>{row.RequiredSunHours:0.#}h</td>");
            sb.AppendLine($"<td>{row.ReceivedDliMolPerM2Day:0.#} mol/m&sup2;/day</td>");
            sb.AppendLine($"<td>{row.RequiredDliMolPerM2Day:0.#} mol/m&sup2;/day</td>");
            // Over-exposure takes precedence, and a DLI shortfall alone is still labelled
            // UNDER-SHADED even when IsUnderShaded is false.
            string statusHtml = row.IsOverExposed
                ? "<td class=\"status-bad\">OVER-EXPOSED</td>"
                : ((row.IsUnderShaded || row.IsLightDeficientByDli) ? "<td class=\"status-bad\">UNDER-SHADED</td>" : "<td class=\"status-ok\">OK</td>");
            sb.AppendLine(statusHtml);
            sb.AppendLine($"<td class=\"shaded-by\">{Html(row.ShadedByLabels)}</td>");
            sb.AppendLine("</tr>");
        }
        sb.AppendLine("</table>");
        sb.AppendLine("</body></html>");

        // Encoding.UTF8 writes a byte-order mark, which agrees with the utf-8 meta tag in the
        // head.
        File.WriteAllText(outputPath, sb.ToString(), Encoding.UTF8);
        return outputPath;
    }

    // Lerp from red (0% sun) to green (100%), returned as a #RRGGBB string.
    public static string LerpColorHex(double sunFraction)
    {
        // Clamping keeps each channel between the two endpoints, and the int casts truncate. For
        // 0.5, r = 210 - 85 = 125, g = 30 + 75 = 105 and b = 35, which gives #7D6923. The
        // endpoints 0 and 1 give #D21E1E and #28B428, the same colors as the legend gradient.
        double clamped = sunFraction < 0d ? 0d : (sunFraction > 1d ? 1d : sunFraction);
        int r = (int)(210 + (40 - 210) * clamped);
        int g = (int)(30 + (180 - 30) * clamped);
        int b = (int)(30 + (40 - 30) * clamped);
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>
    /// Rounds to whole minutes before splitting, so 6.75 gives 405 minutes, shown as 06:45, and
    /// 19.999 rounds up to 20:00. The modulo wraps 24.0 to 00:00.
    /// </summary>
    private static string FormatHour(double decimalHour)
    {
        int totalMinutes = (int)Math.Round(decimalHour * 60);
        int hh = (totalMinutes / 60) % 24;
        int mm = totalMinutes % 60;
        return $"{hh:00}:{mm:00}";
    }

    /// <summary>
    /// A null label becomes an empty cell rather than an exception.
    /// </summary>
    private static string Html(string text) => WebUtility.HtmlEncode(text ?? string.Empty);
}
