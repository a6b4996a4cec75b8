/*
 * Writes one self-contained HTML page with inline CSS and no external files, named
 * timeline-report.html, into the given folder, and returns its full path. The page has a header
 * (title, generation time, year offset, month name), then two summary boxes (row count and
 * past-lifespan count), then one table row per input row in the order given. Past-lifespan rows
 * are outlined in red and marked with a red status. Every caller-supplied string is HTML-encoded,
 * so characters such as < or & in labels appear as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace RevitLandscapePlugin.Services;

/// <summary>Generates a standalone HTML report for timeline / past-lifespan analysis.</summary>
public static class TimelineHtmlReportBuilder
{
    public static string Build(
        string outputDirectory,
        string reportTitle,
        DateTime generatedAt,
        double analysisYearOffset,
        int month,
        string monthName,
        IReadOnlyList<TimelineReportRow> rows)
    {
        // CreateDirectory does nothing when the folder already exists. An existing report at the
        // same path is replaced by the write at the end.
        Directory.CreateDirectory(outputDirectory);
        string htmlPath = Path.Combine(outputDirectory, "timeline-report.html");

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
th, td { border: 1px solid #ddd; padding: 8px 10px; text-align: left; vertical-align: middle; }
th { background: #2c3e50; color: #fff; position: sticky; top: 0; }
tr:nth-child(even) { background: #f6f6f6; }
tr.past-lifespan { outline: 2px solid #d21e1e; }
.status-bad { color: #d21e1e; font-weight: 600; }
.status-ok { color: #1e7d1e; font-weight: 600; }
.summary-box { background: #fff; border: 1px solid #ddd; border-radius: 6px; padding: 12px 16px; margin-bottom: 16px; display: inline-block; margin-right: 12px; }
");
        sb.AppendLine("</style></head><body>");
        sb.AppendLine($"<h1>{Html(reportTitle)}</h1>");
        // The "0.#" format keeps at most one decimal: an offset of 10 shows as "10" and 2.46 shows
        // as "2.5". The "+" is literal text, not a sign format.
        sb.AppendLine($"<div class=\"meta\">Generated {generatedAt:yyyy-MM-dd HH:mm} &middot; " +
                      $"Analysis year: +{analysisYearOffset:0.#} years from now &middot; " +
                      $"Preview month: {Html(monthName)}</div>");

        // Both counts come from the same rows that the table lists, so the summary boxes always
        // match the table.
        int pastCount = rows.Count(r => r.IsPastLifespan);
        sb.AppendLine($"<div class=\"summary-box\"><strong>{rows.Count}</strong> tracked plant(s)</div>");
        sb.AppendLine($"<div class=\"summary-box\"><strong>{pastCount}</strong> past expected lifespan</div>");

        sb.AppendLine("<table>");
        sb.AppendLine("<tr><th>Plant</th><th>Species</th><th>Age (years)</th><th>Status</th></tr>");
        foreach (var r in rows)
        {
            // The class attribute carries its own leading space, so rows with no flag render as a
            // plain <tr>.
            string rowClass = r.IsPastLifespan ? " class=\"past-lifespan\"" : "";
            sb.AppendLine($"<tr{rowClass}>");
            sb.AppendLine($"<td>{Html(r.PlantLabel)}</td>");
            sb.AppendLine($"<td>{Html(r.SpeciesCommonName)}</td>");
            // Age uses the same "0.#" format: 3.04 shows as "3" and 12.76 as "12.8". It is a
            // number, so it is not HTML-encoded.
            sb.AppendLine($"<td>{r.AgeYears:0.#}</td>");
            sb.AppendLine(r.IsPastLifespan
                ? "<td class=\"status-bad\">PAST EXPECTED LIFESPAN</td>"
                : "<td class=\"status-ok\">OK</td>");
            sb.AppendLine("</tr>");
        }
        sb.AppendLine("</table>");
        sb.AppendLine("</body></html>");

        // Encoding.UTF8 also writes a UTF-8 byte-order mark, which agrees with the meta charset
        // declared in the head.
        File.WriteAllText(htmlPath, sb.ToString(), Encoding.UTF8);
        return htmlPath;
    }

    /// <summary>
    /// A null string becomes empty, so a missing label or name renders as an empty cell.
    /// </summary>
    private static string Html(string text) => WebUtility.HtmlEncode(text ?? string.Empty);
}
