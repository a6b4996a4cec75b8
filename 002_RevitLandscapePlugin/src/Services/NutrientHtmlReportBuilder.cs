/*
 * Writes a nutrient-need report as one HTML file with its CSS inline. Build creates the output
 * folder and sums every row's net nitrogen for a headline total. It then writes the optional
 * advisories and a table with one row per NutrientPlantRow, in the order given. Each row's bar
 * width and colour come from RelativeDemand, the colour through LerpColorHex. Caller text passes
 * through Html so it shows as text, and Build returns the file's path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace RevitLandscapePlugin.Services;

/// <summary>One row of the nutrient-need report.</summary>
public sealed class NutrientPlantRow
{
    /// <summary>
    /// Required in practice: the null! initializer only quiets the nullable check, and Build reads
    /// this for every row.
    /// </summary>
    public string PlantLabel { get; set; } = null!;
    public double GrossNitrogenGramsPerWeek { get; set; }
    public double SoilCreditGramsPerWeek { get; set; }
    public double WaterCreditGramsPerWeek { get; set; }
    public double NetNitrogenGramsPerWeek { get; set; }
    /// <summary>
    /// Read as a 0..1 fraction: it sets the bar width as a percentage and picks the bar colour.
    /// </summary>
    public double RelativeDemand { get; set; }
}

/// <summary>
/// Builds the nutrient-need report (per-plant gross/credit/net nitrogen
/// demand) as a plain, self-contained HTML file with inline bars, enough to
/// view and print the report without any browser capture.
/// </summary>
public static class NutrientHtmlReportBuilder
{
    /// <summary>Writes nutrient-report.html under
    /// <paramref name="outputDirectory"/>. Returns the HTML file's path.</summary>
    public static string Build(
        string outputDirectory,
        string reportTitle,
        DateTime generatedAt,
        IReadOnlyList<NutrientPlantRow> rows,
        IReadOnlyList<string> siteAdvisories)
    {
        // CreateDirectory does nothing if the folder already exists, so a repeated directory is
        // accepted. WriteAllText then overwrites any earlier nutrient-report.html there.
        Directory.CreateDirectory(outputDirectory);
        string htmlPath = Path.Combine(outputDirectory, "nutrient-report.html");

        // An empty row list leaves the total at 0, so the summary box prints 0.0.
        double totalNetNitrogen = 0;
        foreach (var row in rows) totalNetNitrogen += row.NetNitrogenGramsPerWeek;

        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html><head><meta charset=\"utf-8\">");
        sb.AppendLine($"<title>{Html(reportTitle)}</title>");
        sb.AppendLine("<style>");
        sb.AppendLine(@"
body { font-family: -apple-system, Segoe UI, Arial, sans-serif; margin: 24px; color: #222; background: #fafafa; }
h1 { margin-bottom: 4px; }
.meta { color: #666; margin-bottom: 20px; }
table { border-collapse: collapse; width: 100%; background: #fff; }
th, td { border: 1px solid #ddd; padding: 6px 10px; text-align: left; vertical-align: top; }
th { background: #2c3e50; color: #fff; position: sticky; top: 0; }
tr:nth-child(even) { background: #f6f6f6; }
.bar-track { width: 160px; height: 16px; background: #e5e5e5; border-radius: 3px; overflow: hidden; }
.bar-fill { height: 100%; }
.summary-box { background: #fff; border: 1px solid #ddd; border-radius: 6px; padding: 12px 16px; margin-bottom: 12px; display: inline-block; }
.advisory { background: #fff8e1; border: 1px solid #f0c674; border-radius: 6px; padding: 10px 14px; margin-bottom: 8px; }
");
        sb.AppendLine("</style></head><body>");

        sb.AppendLine($"<h1>{Html(reportTitle)}</h1>");
        sb.AppendLine(
            $"<div class=\"meta\">Generated {generatedAt:yyyy-MM-dd HH:mm}<br/>" +
            "Per-plant nitrogen target from the real ANSI A300 (Part 2)-2018 " +
            "fertilization-rate standard, applied to each plant's own canopy " +
            "(\"root zone\") area and age, netted against the site's " +
            "soil test and irrigation water nitrate credit where entered " +
            "(see NutrientNeedAnalyzer's doc comment for the full method).</div>");

        // N1 gives one decimal with group separators in the current culture; for example, 1234.56
        // prints as 1,234.6 under en-US.
        sb.AppendLine($"<div class=\"summary-box\"><strong>Estimated site-wide fertilizer demand: {totalNetNitrogen:N1} g nitrogen/week</strong></div>");

        // With a null or empty advisory list, the Advisories heading is left out entirely.
        if (siteAdvisories is not null && siteAdvisories.Count > 0)
        {
            sb.AppendLine("<h2>Advisories</h2>");
            foreach (var advisory in siteAdvisories)
                sb.AppendLine($"<div class=\"advisory\">{Html(advisory)}</div>");
        }

        sb.AppendLine("<h2>Per-plant nutrient demand (highest first)</h2>");
        sb.AppendLine("<table>");
        sb.AppendLine("<tr><th>Plant</th><th>Relative demand</th><th>Gross target (g N/wk)</th><th>Soil credit</th><th>Water credit</th><th>Net fertilizer need</th></tr>");

        // Rows are written in the order received, so the "highest first" heading depends on the
        // caller sorting by net nitrogen.
        foreach (var row in rows)
        {
            string fillColor = LerpColorHex(row.RelativeDemand);
            sb.AppendLine("<tr>");
            sb.AppendLine($"<td>{Html(row.PlantLabel)}</td>");
            // The width is not clamped here. A RelativeDemand of 0.5 prints width:50%, and
            // anything above 1 exceeds the track but is clipped by its overflow:hidden.
            sb.AppendLine($"<td><div class=\"bar-track\"><div class=\"bar-fill\" style=\"width:{row.RelativeDemand * 100:0}%;background:{fillColor};\"></div></div></td>");
            sb.AppendLine($"<td>{row.GrossNitrogenGramsPerWeek:0.##} g/week</td>");
            // The minus sign is literal text marking the credit as a deduction from the gross
            // target.
            sb.AppendLine($"<td>-{row.SoilCreditGramsPerWeek:0.##} g/week</td>");
            sb.AppendLine($"<td>-{row.WaterCreditGramsPerWeek:0.##} g/week</td>");
            sb.AppendLine($"<td><strong>{row.NetNitrogenGramsPerWeek:0.##} g/week</strong></td>");
            sb.AppendLine("</tr>");
        }

        sb.AppendLine("</table>");
        sb.AppendLine("</body></html>");

        File.WriteAllText(htmlPath, sb.ToString(), Encoding.UTF8);

        return htmlPath;
    }

    /// <summary>Green (low) -> red (high) gradient for a standalone UI bar,
    /// with the relative demand clamped to 0..1.</summary>
    public static string LerpColorHex(double relativeDemand)
    {
        // The value is clamped before interpolating, so out-of-range inputs give the end colours.
        double f = relativeDemand < 0 ? 0 : (relativeDemand > 1 ? 1 : relativeDemand);
        // f=0 gives #28B428 and f=1 gives #D21E1E. f=0.5 gives r=125, g=105, b=35, which is
        // #7D6923.
        int r = (int)(40 + 170 * f);
        int g = (int)(180 + -150 * f);
        int b = (int)(40 + -10 * f);
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>
    /// A null becomes an empty string, and characters such as &lt; and &amp; are encoded so they
    /// print literally.
    /// </summary>
    private static string Html(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);
}
