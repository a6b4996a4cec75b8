/*
 * Builds a self-contained HTML page that lists plant collision pairs, writes it under a fixed file
 * name in the given folder, and returns the file's path. Build first makes sure the folder exists.
 * It then assembles the whole document in one StringBuilder: a head with inline CSS, a title and a
 * meta line, then either a single sentence for an empty list or a table with one row per
 * PlantCollisionRow. Rows appear in the order the caller passes them, with no sorting here. All
 * free text goes through Html before it enters the markup, while numbers are formatted directly.
 */
using System.IO;
using System.Net;
using System.Text;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// Plain data for one table row. Build reads every property, and none of them is checked here.
/// </summary>
public sealed class PlantCollisionRow
{
    public string PlantALabel { get; set; }
    public string PlantBLabel { get; set; }
    /// <summary>"Root" or "Foliage".</summary>
    public string? CollisionType { get; set; }
    public bool CollidesNow { get; set; }
    /// <summary>
    /// Only shown when CollidesNow is false, where it produces the "Predicted starting" status. A
    /// value of 3 renders as "+3 years".
    /// </summary>
    public double? FirstCollisionYearOffset { get; set; }
    public double DistanceMeters { get; set; }
    /// <summary>
    /// Shared root volume as a percentage of the smaller root volume.
    /// Null for Foliage rows.
    /// </summary>
    public double? RootOverlapPercent { get; set; }
    /// <summary>Display label for the overlap rating on Root rows.</summary>
    public string? RootRating { get; set; }
}

public static class PlantCollisionHtmlReportBuilder
{
    public static string Build(
        string outputDirectory,
        string reportTitle,
        DateTime generatedAt,
        double analysisYearOffset,
        IReadOnlyList<PlantCollisionRow> rows)
    {
        // CreateDirectory does nothing if the folder already exists. Without it, WriteAllText
        // would throw for a missing folder.
        Directory.CreateDirectory(outputDirectory);
        // The file name is fixed, so a second Build into the same folder overwrites the first
        // report.
        var reportPath = Path.Combine(outputDirectory, "plant-collision-report.html");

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
tr.colliding-now { outline: 2px solid #d21e1e; }
.status-bad { color: #d21e1e; font-weight: 600; }
.status-pending { color: #b5860a; font-weight: 600; }
.type-root { color: #dc1e1e; font-weight: 600; }
.type-foliage { color: #d28c00; font-weight: 600; }
");
        sb.AppendLine("</style></head><body>");

        sb.AppendLine($"<h1>{Html(reportTitle)}</h1>");
        // The "0.#" format keeps at most one decimal: an offset of 10 shows "+10" and 7.5 shows
        // "+7.5". Interpolation uses the current culture for the decimal separator.
        sb.AppendLine(
            $"<div class=\"meta\">Generated {generatedAt:yyyy-MM-dd HH:mm} &middot; Canopies grown to +{analysisYearOffset:0.#} years from now<br/>" +
            "Root overlaps are highlighted in the active Revit view by how much of the smaller root volume is shared (yellow / orange / red); foliage collisions are orange. \"Pending\" means the pair doesn't collide yet at this analysis year but is predicted to within the 40-year horizon.</div>");

        if (rows.Count == 0)
        {
            sb.AppendLine("<p>No root or foliage collisions detected within the 40-year horizon.</p>");
        }
        else
        {
            sb.AppendLine("<table>");
            sb.AppendLine("<tr><th>Plant A</th><th>Plant B</th><th>Type</th><th>Distance (m)</th><th>Root overlap</th><th>Status</th></tr>");

            foreach (var r in rows)
            {
                // Rows that collide now get the colliding-now class, which the CSS draws with a
                // red outline.
                var rowClass = r.CollidesNow ? " class=\"colliding-now\"" : "";
                // The match ignores case, and anything other than "Root" gets the foliage style,
                // including null or unexpected values.
                var typeClass = string.Equals(r.CollisionType, "Root", StringComparison.OrdinalIgnoreCase)
                    ? "type-root"
                    : "type-foliage";

                string status;
                // CollidesNow takes precedence over FirstCollisionYearOffset, so a row with both
                // shows "COLLIDING now". A row with neither falls to the plain "None within 40
                // years" text.
                if (r.CollidesNow)
                    status = "<span class=\"status-bad\">COLLIDING now</span>";
                else if (r.FirstCollisionYearOffset.HasValue)
                    status = $"<span class=\"status-pending\">Predicted starting +{r.FirstCollisionYearOffset.Value:0.#} years</span>";
                else
                    status = "None within 40 years";

                sb.AppendLine($"<tr{rowClass}>");
                sb.AppendLine($"<td>{Html(r.PlantALabel)}</td>");
                sb.AppendLine($"<td>{Html(r.PlantBLabel)}</td>");
                sb.AppendLine($"<td class=\"{typeClass}\">{Html(r.CollisionType)}</td>");
                // Distance keeps up to two decimals (2.5 shows "2.5", 3 shows "3"). It is not
                // encoded because it is numeric.
                sb.AppendLine($"<td>{r.DistanceMeters:0.##}</td>");
                // The overlap cell is filled only when a percent is present. A null RootRating
                // still yields text such as "62.5 % - " with an empty label after the dash.
                sb.AppendLine(r.RootOverlapPercent.HasValue
                    ? $"<td>{r.RootOverlapPercent.Value:0.#} % - {Html(r.RootRating)}</td>"
                    : "<td>-</td>");
                sb.AppendLine($"<td>{status}</td>");
                sb.AppendLine("</tr>");
            }

            sb.AppendLine("</table>");
        }

        sb.AppendLine("</body></html>");

        // Encoding.UTF8 writes a byte-order mark, and the content agrees with the meta charset
        // declared in the head.
        File.WriteAllText(reportPath, sb.ToString(), Encoding.UTF8);
        return reportPath;
    }

    /// <summary>
    /// HTML-encodes text for element content and maps null to an empty string, so null labels
    /// render as empty cells.
    /// </summary>
    private static string Html(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);
}
