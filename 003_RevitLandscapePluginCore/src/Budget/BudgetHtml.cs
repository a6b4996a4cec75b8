/*
 * Builds one self-contained HTML page as a string, styled for A4 landscape printing. Sections
 * follow a fixed order: a header with a completeness bar and notes, the establishment table, the
 * running-cost table with one column per plan year, an optional first-year monthly cash calendar,
 * an optional income table, and then the charts as images. Local helpers format money and
 * quantities with the invariant culture and HTML-encode text. Unpriced lines are highlighted and
 * show "TO FILL" or their quantity instead of a cost. A null firstYear or income skips that
 * section, and null notes or charts add nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace RevitLandscapePlugin.Core.Budget
{
    /// <summary>
    /// Printable HTML report for the budget and running costs (browser -> Save as PDF).
    /// Totals are shown in the currency of the plan.
    /// </summary>
    public static class BudgetHtml
    {
        public static string Build(BudgetPlan plan, IncomePlan income, MonthlyCash firstYear,
                                   IEnumerable<string> notes, IEnumerable<(string Title, string Uri)> charts,
                                   string projectName)
        {
            // Money is rounded to whole units with thousands separators, so 1234.6 becomes
            // "1,235". A null value shows an orange "TO FILL" marker.
            string M(double? v) => v.HasValue
                ? v.Value.ToString("#,##0", CultureInfo.InvariantCulture) : "<span class=fill>TO FILL</span>";

            // Quantities keep at most one decimal, so 7.5 shows as "7.5" and 12 as "12". A null
            // quantity gives an empty cell, not a "TO FILL" marker.
            string Q(double? v) => v.HasValue
                ? v.Value.ToString("#,##0.#", CultureInfo.InvariantCulture) : "";

            // All user text passes through here, so names, notes and categories cannot inject
            // markup; null becomes empty.
            string E(string s) => WebUtility.HtmlEncode(s ?? string.Empty);

            // A missing price takes precedence over an estimate, so an unpriced estimated line
            // gets the yellow tofill row rather than the orange est row.
            string Cls(BudgetLine l) =>
                !l.Priced ? " class=tofill" : (l.Source == CostSource.Estimate ? " class=est" : "");

            var cur = plan.Currency;
            var sb = new StringBuilder();
            sb.Append("<!doctype html><html><head><meta charset=utf-8><title>")
              .Append("Budget").Append("</title><style>")
              .Append("@page{size:A4 landscape;margin:12mm}body{font-family:Segoe UI,Arial,sans-serif;font-size:10.5px;color:#202124}")
              .Append("h1{font-size:20px;margin:0 0 4px}h2{font-size:14px;margin:18px 0 6px;border-bottom:1px solid #ccc}")
              .Append("table{border-collapse:collapse;width:100%}th,td{border:1px solid #ddd;padding:3px 5px;text-align:left}")
              .Append("td.n,th.n{text-align:right}tr.tofill td{background:#fff2cc}tr.est td{background:#fce4d6}tr.total td{font-weight:600;background:#eee}")
              .Append(".fill{color:#b06000;font-weight:600}.bar{height:10px;background:#eee;border-radius:5px;overflow:hidden;width:300px;display:inline-block;vertical-align:middle}")
              .Append(".bar div{height:10px;background:#2e9e44}img{max-width:100%;page-break-inside:avoid}.note{color:#5f6368}</style></head><body>");
            sb.Append("<h1>Budget and running costs - " + E(projectName) + "</h1>");
            // The completeness percentage, rounded to a whole number, sets the width of the green
            // bar.
            sb.Append($"<p><span class=bar><div style=\"width:{plan.CompletenessPercent:0}%\"></div></span> {E(plan.CompletenessText)}. Currency {E(cur)}. Quantities from the model; prices entered by the user (no price is shipped as a fact).</p>");
            foreach (var n in notes ?? Enumerable.Empty<string>())
                sb.Append("<p class=note>" + E(n) + "</p>");

            sb.Append("<h2>B1 Establishment (year 0)</h2><table><tr><th>Category</th><th>Item</th><th class=n>Qty</th><th>Unit</th><th class=n>Unit price</th><th class=n>Total</th><th>Source</th><th>Notes</th></tr>");
            foreach (var l in plan.Establishment)
            {
                // The unit-price cell stays blank for lines that need no price, while the total
                // cell shows "TO FILL" whenever Total is null.
                sb.Append("<tr" + Cls(l) + "><td>" + E(l.Category) + "</td><td>" + E(l.Item) + "</td><td class=n>" + Q(l.Qty) +
                          "</td><td>" + E(l.Unit) + "</td><td class=n>" + (l.NeedsPrice ? M(l.UnitPrice) : "") +
                          "</td><td class=n>" + M(l.Total) + "</td><td>" + BudgetLine.SourceLabel(l.Source) +
                          "</td><td>" + E(l.Notes) + "</td></tr>");
            }
            // colspan=5 spans the Category through Unit price columns, so the establishment total
            // lines up under the Total column.
            sb.Append("<tr class=total><td colspan=5>Establishment total (" + E(cur) + ")</td><td class=n>" + M(plan.EstablishmentTotal) + "</td><td colspan=2></td></tr></table>");

            sb.Append("<h2>B2 Yearly running costs</h2><table><tr><th>Category</th><th>Item</th><th>Unit</th><th class=n>Unit price</th>");
            foreach (var y in plan.Years) sb.Append($"<th class=n>{y.Year}</th>");
            sb.Append("</tr>");
            foreach (var l in plan.Running)
            {
                sb.Append("<tr" + Cls(l) + "><td>" + E(l.Category) + "</td><td>" + E(l.Item) + "</td><td>" + E(l.Unit) +
                          "</td><td class=n>" + (l.NeedsPrice ? M(l.UnitPrice) : "") + "</td>");
                // Each running line is read at every plan year index, so its per-year arrays must
                // have at least plan.Years.Count entries.
                for (int y = 0; y < plan.Years.Count; y++)
                {
                    var total = l.TotalInYear(y);
                    // When a year has no cost, the quantity is shown instead; for example,
                    // QtyByYear[y] = 120 with no unit price shows "120" in the cost column.
                    sb.Append("<td class=n>" + (total.HasValue ? M(total) : Q(l.QtyByYear == null ? (double?)null : l.QtyByYear[y])) + "</td>");
                }
                sb.Append("</tr>");
            }
            sb.Append("<tr class=total><td colspan=4>Year total (" + E(cur) + ")</td>");
            for (int y = 0; y < plan.Years.Count; y++) sb.Append("<td class=n>" + M(plan.YearTotal(y)) + "</td>");
            sb.Append("</tr></table><p class=note>Unpriced rows show their quantity instead of a cost and are not in the totals.</p>");

            if (firstYear != null)
            {
                // The invariant culture's abbreviated month list has 13 entries with an empty last
                // one, so Take(12) keeps just January to December.
                var monthNames = CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedMonthNames.Take(12).ToList();
                sb.Append($"<h2>B3 Monthly cash calendar, {firstYear.Year}</h2><table><tr><th>Category</th>");
                foreach (var m in monthNames) sb.Append("<th class=n>" + m + "</th>");
                sb.Append("</tr>");
                // Categories are listed alphabetically, and each category's array supplies one
                // cell per month.
                foreach (var kv in firstYear.ByCategory.OrderBy(k => k.Key))
                {
                    sb.Append("<tr><td>" + E(kv.Key) + "</td>");
                    foreach (var v in kv.Value) sb.Append("<td class=n>" + M(v) + "</td>");
                    sb.Append("</tr>");
                }
                sb.Append("<tr class=total><td>Cash need</td>");
                // HighestMonths holds month numbers counted from 1, hence m + 1; those months'
                // cash cells are tinted red.
                for (int m = 0; m < 12; m++)
                    sb.Append("<td class=n" + (firstYear.HighestMonths.Contains(m + 1) ? " style=\"background:#f8d7da\"" : "") + ">" + M(firstYear.Total[m]) + "</td>");
                sb.Append("</tr><tr><td>Workers per day</td>");
                foreach (var w in firstYear.WorkersPerDay) sb.Append($"<td class=n>{w:0.0}</td>");
                // PeakLabourMonth is also counted from 1, so 1 subtracted picks its abbreviation
                // from the zero-based month list.
                sb.Append(string.Format("</tr></table><p class=note>Peak: {0:0.0} workers per day in {1} ({2:0} h per worker-day). Red: the months with the highest cash need.</p>",
                              firstYear.PeakWorkersPerDay,
                              monthNames[firstYear.PeakLabourMonth - 1],
                              plan.Settings.HoursPerWorkerDay));
            }

            if (income != null)
            {
                sb.Append("<h2>B4 Income and profit (" + E(income.Label) + ")</h2><table><tr><th>Year</th><th class=n>Cost</th><th class=n>Yield kg</th><th class=n>Revenue</th><th class=n>Net</th><th class=n>Cumulative</th><th class=n>Cost per kg</th></tr>");
                foreach (var y in income.Years)
                    sb.Append($"<tr><td>{y.Year}</td><td class=n>{M(y.Cost)}</td><td class=n>{Q(y.YieldKg)}</td><td class=n>{M(y.Revenue)}</td><td class=n>{M(y.Net)}</td><td class=n>{M(y.Cumulative)}</td><td class=n>{(y.CostPerKg.HasValue ? y.CostPerKg.Value.ToString("0.00", CultureInfo.InvariantCulture) : "")}</td></tr>");
                // Revenue notes appear only when some year carries crop or animal revenue. A null
                // payback year prints an explanatory phrase in place of a year. Cost per tree
                // keeps up to two decimals, and cost per hectare is rounded to whole units.
                sb.Append(string.Format("</table><p>{0}{1}Payback year: {2}. Running cost per tree per year {3:#,##0.##} {4}, per hectare {5:#,##0} {6}.</p>",
                          income.Years.Any(y => y.CropRevenue.HasValue) ? "Revenue includes the sales of the crop fields. " : "",
                          income.Years.Any(y => y.AnimalRevenue.HasValue) ? "Revenue includes the animal sales (herd simulation, likely year). " : "",
                          income.PaybackYear.HasValue ? income.PaybackYear.ToString() : "not within the horizon / prices missing",
                          income.CostPerTreePerYear, E(cur), income.CostPerHectarePerYear, E(cur)));
            }

            // Each chart becomes a heading plus an image, with both the title and the URI
            // HTML-encoded.
            foreach (var (title, uri) in charts ?? Enumerable.Empty<(string, string)>())
                sb.Append("<h2>" + E(title) + "</h2><img src=\"" + E(uri) + "\">");
            sb.Append("</body></html>");
            return sb.ToString();
        }
    }
}
