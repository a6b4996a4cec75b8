/*
 * Turns a budget plan, its price list, an optional income model and an optional first-year monthly
 * cash breakdown into workbook sheets whose cells hold both the computed value and a spreadsheet
 * formula, so edits in the workbook recalculate. Sheets builds the Prices sheet first and records
 * each key's row, and every later unit-price cell points at that row; each sheet's total rows are
 * then referenced by later sheets (Income and Summary read the Establishment total row and the
 * Running costs year-total row). The final order is Summary, Prices, Establishment, Running costs,
 * then the optional Monthly and Income sheets. WriteXlsx hands that list to SimpleXlsx. The chart
 * methods draw stacked bar and line bitmaps with shared axis, scaling and number-formatting
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace RevitLandscapePlugin.Core.Budget
{
    using RevitLandscapePlugin.Core.Irrigation;

    /// <summary>Exports the agreement budget as an .xlsx workbook with real formulas,
    /// and as bar/line chart bitmaps.</summary>
    public static class BudgetExport
    {
        #region Workbook

        /// <param name="itemOfKey">Price key -> the price list item, so the Prices sheet is
        /// labelled with the same names as the estimates. The key only if it returns null.</param>
        public static List<XlsxSheet> Sheets(BudgetPlan plan, PriceList prices, IncomePlan income,
            MonthlyCash firstYear, Func<string, string> itemOfKey = null)
        {
            // Sheets are appended as they are built; Summary and Prices are inserted at the front
            // only at the end, because Summary needs row numbers computed while building the later
            // sheets.
            var sheets = new List<XlsxSheet>();

            // Every field used anywhere, with its row on the Prices sheet, and the item name
            // from the price list (the key only if the item is missing).
            var all = plan.Establishment.Concat(plan.Running).Where(l => l.NeedsPrice).ToList();
            // The selling-price key is always added, so the Income sheet's price cell can always
            // refer to a Prices row even when no cost line uses it. Keys differing only in case
            // become one row.
            var used = all.Select(l => l.PriceKey).Concat(new[] { "sale.kg" })
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var pricesSheet = new XlsxSheet("Prices",
                new[] { "Key", "Item", "Unit", "Unit price (" + plan.Currency + ")", "Status" });
            var priceRow = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in used)
            {
                // The first cost line with this key supplies the fallback item name and the unit
                // shown on the Prices sheet.
                var line = all.FirstOrDefault(l => string.Equals(l.PriceKey, key, StringComparison.OrdinalIgnoreCase));
                var p = prices.Get(key);
                var item = key == "sale.kg" ? "Selling price of the crop"
                    : (itemOfKey != null ? itemOfKey(key) : null) ?? line?.Item ?? key;
                pricesSheet.Rows.Add(new object[]
                {
                    key, item, key == "sale.kg" ? "kg" : line?.Unit,
                    new XlsxCell(p, p.HasValue ? XlsxStyle.Normal : XlsxStyle.ToFill), p.HasValue ? "filled" : "TO FILL"
                });
                // With one header row, the first key lands on row 2, so its reference is Prices!D2
                // (column D holds the unit price).
                priceRow[key] = pricesSheet.Rows.Count + 1;       // +1 for the header row
            }

            // Returns null for a null key or a key not on the Prices sheet (such as a line that
            // needs no price), and that null is passed as the cell's formula.
            string PriceRef(string key)
            {
                int r;
                return key != null && priceRow.TryGetValue(key, out r) ? "Prices!D" + r : null;
            }

            // Columns: A Category, B Item, C Qty, D Unit, E Unit price, F Total, G Year(s), H
            // Source, I Notes; the formulas below rely on these letters.
            var est = new XlsxSheet("Establishment", new[]
            {
                "Category", "Item", "Qty", "Unit", "Unit price (" + plan.Currency + ")",
                "Total (" + plan.Currency + ")", "Year(s)", "Source", "Notes"
            });
            // Rows.Count + 2 before adding gives the row about to be written: with no data rows
            // yet, that is row 2.
            int firstEst = 2;                                     // first data row (header row 1)
            foreach (var line in plan.Establishment.Where(l => l.Category != "Contingency"))
            {
                // The total formula multiplies Qty (C) by the unit price (E), which itself refers
                // to the Prices sheet, so a price entered there flows into every line's total.
                int row = est.Rows.Count + 2;
                est.Rows.Add(new object[]
                {
                    line.Category, line.Item, line.Qty, line.Unit,
                    new XlsxCell(line.UnitPrice, line.UnitPrice.HasValue ? XlsxStyle.Normal : XlsxStyle.ToFill,
                        PriceRef(line.PriceKey)),
                    new XlsxCell(line.Total, line.UnitPrice.HasValue ? XlsxStyle.Normal : XlsxStyle.ToFill,
                        $"C{row}*E{row}"),
                    line.Years,
                    new XlsxCell(BudgetLine.SourceLabel(line.Source),
                        line.Source == CostSource.ToFill ? XlsxStyle.ToFill
                        : line.Source == CostSource.Estimate ? XlsxStyle.Estimate : XlsxStyle.Normal),
                    line.Notes
                });
            }
            // If there are no non-contingency lines, lastEst is 1 and the subtotal sums F2:F1.
            int lastEst = est.Rows.Count + 1;               // the last item row
            int subRow = est.Rows.Count + 2;                // the subtotal row about to be added
            est.Rows.Add(new object[]
            {
                new XlsxCell("Subtotal", XlsxStyle.Total), null, null, null, null,
                new XlsxCell(plan.Establishment.Where(l => l.Category != "Contingency").Sum(l => l.Total ?? 0),
                    XlsxStyle.Total, $"SUM(F{firstEst}:F{lastEst})")
            });
            // The contingency line is excluded from the item rows and subtotal above and written
            // here as a percentage in column C instead.
            var contingency = plan.Establishment.FirstOrDefault(l => l.Category == "Contingency");
            // The percentage is an editable input (flagged as an estimate); the amount is a
            // formula, so changing the percentage changes any total that uses it.
            int cr = est.Rows.Count + 2;                    // the contingency row about to be added
            // Example: subtotal 10,000 in F12 and 10 in C13 gives F12*C13/100 = 1,000. A plan
            // without a contingency line gets 0%.
            est.Rows.Add(new object[]
            {
                "Contingency", "% of the subtotal (editable)", new XlsxCell(contingency?.Qty ?? 0, XlsxStyle.Estimate), "%",
                null, new XlsxCell(contingency?.Total ?? 0, XlsxStyle.Normal, $"F{subRow}*C{cr}/100"), "0", "ESTIMATE"
            });
            // Later sheets refer to this row's F cell as the establishment total.
            int totalRow = est.Rows.Count + 2;
            est.Rows.Add(new object[]
            {
                new XlsxCell("Establishment total", XlsxStyle.Total),
                null, null, null, null, new XlsxCell(plan.EstablishmentTotal, XlsxStyle.Total, $"F{subRow}+F{cr}")
            });
            sheets.Add(est);

            // ---- Running costs: Qty Y1..Yn, Cost Y1..Yn
            int n = plan.Years.Count;
            // Columns A to E are fixed, so the per-year quantities start at index 5 (F) and the
            // per-year costs at index 5 + n.
            var header = new List<string>
            {
                "Category", "Item", "Unit", "Unit price (" + plan.Currency + ")", "Source"
            };
            header.AddRange(plan.Years.Select(y => $"Qty Y{y.Year}"));
            header.AddRange(plan.Years.Select(y => $"Cost Y{y.Year}"));
            var run = new XlsxSheet("Running costs", header);
            // The same filtered list is used for the rows and for the cached subtotal values, so
            // the values match the summed rows.
            var rows = plan.Running.Where(l => l.Category != "Contingency").ToList();
            foreach (var line in rows)
            {
                // With three years, quantities sit in F, G, H and costs in I, J, K; year 1's cost
                // on row 2 is F2*D2. QtyByYear must hold at least n entries.
                int row = run.Rows.Count + 2;
                var cells = new List<object>
                {
                    line.Category, line.Item, line.Unit,
                    new XlsxCell(line.UnitPrice, line.UnitPrice.HasValue ? XlsxStyle.Normal : XlsxStyle.ToFill,
                        PriceRef(line.PriceKey)),
                    new XlsxCell(BudgetLine.SourceLabel(line.Source),
                        line.Source == CostSource.ToFill ? XlsxStyle.ToFill
                        : line.Source == CostSource.Estimate ? XlsxStyle.Estimate : XlsxStyle.Normal)
                };
                for (int i = 0; i < n; i++)
                    cells.Add(line.QtyByYear[i]);
                for (int i = 0; i < n; i++)
                    cells.Add(new XlsxCell(line.TotalInYear(i), line.UnitPrice.HasValue ? XlsxStyle.Normal : XlsxStyle.ToFill,
                        $"{AlphaCol(5 + i)}{row}*D{row}"));
                run.Rows.Add(cells.ToArray());
            }
            // The running-cost subtotal sums each cost column from row 2 to this row.
            int revLast = run.Rows.Count + 1;               // the last running-cost row
            int revSub = run.Rows.Count + 2;                // the subtotal row about to be added
            var totalsRow = new List<object>
            {
                new XlsxCell("Subtotal", XlsxStyle.Total), null, null, null, null
            };
            // The quantity columns are left empty so the totals line up under the cost columns.
            for (int i = 0; i < n; i++) totalsRow.Add(null);
            for (int i = 0; i < n; i++)
                totalsRow.Add(new XlsxCell(rows.Sum(l => l.TotalInYear(i) ?? 0), XlsxStyle.Total,
                    $"SUM({AlphaCol(5 + n + i)}2:{AlphaCol(5 + n + i)}{revLast})"));
            run.Rows.Add(totalsRow.ToArray());
            var runCont = plan.Running.FirstOrDefault(l => l.Category == "Contingency");
            int rcr = run.Rows.Count + 2;                   // the contingency row about to be added
            // The percentage goes in column D, the unit-price column, and each year's formula
            // anchors it as $D$ so every year uses the same cell.
            var cont = new List<object> { "Contingency", "% of the year (editable)", "%", new XlsxCell(runCont?.Qty ?? 0, XlsxStyle.Estimate), "ESTIMATE" };
            // The amount reads the percentage from this row, so editing the % changes the total.
            for (int i = 0; i < n; i++) cont.Add(null);
            for (int i = 0; i < n; i++)
                cont.Add(new XlsxCell(runCont?.TotalInYear(i) ?? 0, XlsxStyle.Normal,
                    $"{AlphaCol(5 + n + i)}{revSub}*$D${rcr}/100"));
            run.Rows.Add(cont.ToArray());
            // The Income and Summary sheets refer to this row's cost columns for each year's
            // total.
            int yearRow = run.Rows.Count + 2;
            var yearTotal = new List<object>
            {
                new XlsxCell("Year total", XlsxStyle.Total), null, null, null, null
            };
            for (int i = 0; i < n; i++) yearTotal.Add(null);
            // Each year total adds that column's subtotal and contingency cells, e.g.
            // I{revSub}+I{rcr} for the first year.
            for (int i = 0; i < n; i++)
                yearTotal.Add(new XlsxCell(plan.YearTotal(i), XlsxStyle.Total,
                    $"{AlphaCol(5 + n + i)}{revSub}+{AlphaCol(5 + n + i)}{rcr}"));
            run.Rows.Add(yearTotal.ToArray());
            sheets.Add(run);

            // ---- The first year by month (when there are prices and a plant date)
            if (firstYear != null)
            {
                // Invariant-culture abbreviations keep the headers independent of the machine's
                // language; Take(12) drops the thirteenth, empty entry in that array.
                var monthNames = CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedMonthNames;
                // Columns: A Category, B to M the twelve months, N the year sum.
                var months = new[] { "Category" }.Concat(monthNames.Take(12)).Concat(new[] { "Year" }).ToList();
                var monthly = new XlsxSheet($"Monthly Y{firstYear.Year}", months);
                // Categories are sorted by name so the sheet's row order is stable. Each value
                // array is expected to hold twelve months.
                foreach (var kv in firstYear.ByCategory.OrderBy(k => k.Key))
                {
                    int row = monthly.Rows.Count + 2;           // header is row 1
                    monthly.Rows.Add(new object[] { kv.Key }
                        .Concat(kv.Value.Select(v => (object)Math.Round(v, 2)))
                        .Concat(new object[] { new XlsxCell(kv.Value.Sum(), XlsxStyle.Normal, $"SUM(B{row}:M{row})") })
                        .ToArray());
                }
                // Captured before the Cash need row is added so the column sums stop at the last
                // category.
                int mLast = monthly.Rows.Count + 1;         // the last category row, before "Cash need"
                // Thirteen cells: indices 0 to 11 sum each month column (B to M), index 12 sums
                // the year column N.
                monthly.Rows.Add(new object[] { new XlsxCell("Cash need", XlsxStyle.Total) }
                    .Concat(Enumerable.Range(0, 13)
                        .Select(i => (object)new XlsxCell(
                            i < 12 ? firstYear.Total[i] : firstYear.Total.Sum(), XlsxStyle.Total,
                            $"SUM({AlphaCol(1 + i)}2:{AlphaCol(1 + i)}{mLast})")))
                    .ToArray());
                // Workers per day are plain rounded values with no formula.
                monthly.Rows.Add(new object[] { "Workers needed per day" }
                    .Concat(firstYear.WorkersPerDay.Select(v => (object)Math.Round(v, 1)))
                    .ToArray());
                // A warning row is added when some costs could not be placed in months for lack of
                // a price.
                if (firstYear.Incomplete)
                    monthly.Rows.Add(new object[] { new XlsxCell(
                        "Some costs have no price yet and are not in the months - see Prices.", XlsxStyle.ToFill) });
                sheets.Add(monthly);
            }

            // ---- Income (only when there is a yield model, i.e. there is something to estimate)
            if (income != null)
            {
                // The crop-sales column H is added only if some year has a crop revenue; revenue
                // then adds it to yield times price.
                bool useRevenue = income.Years.Any(y => y.CropRevenue.HasValue);
                var hdr = new List<string>
                {
                    "Year", "Cost (" + plan.Currency + ")", "Yield (kg)", "Price (" + plan.Currency + "/kg)",
                    "Revenue", "Net", "Cumulative net"
                };
                if (useRevenue) hdr.Add("Crop sales (" + plan.Currency + ")");
                var inc = new XlsxSheet("Income (estimate)", hdr);
                // Row 2 is year 0: the establishment cost from the Establishment sheet, no yield
                // or revenue, so net and cumulative net are both minus that cost.
                inc.Rows.Add(new object[]
                {
                    0, new XlsxCell(plan.EstablishmentTotal, XlsxStyle.Normal, $"Establishment!F{totalRow}"), 0.0, null, 0.0,
                    new XlsxCell(-plan.EstablishmentTotal, XlsxStyle.Normal, "E2-B2"),
                    new XlsxCell(-plan.EstablishmentTotal, XlsxStyle.Normal, "F2")
                });
                // Income year i reads the i-th cost column of the Running costs year-total row.
                for (int i = 0; i < income.Years.Count; i++)
                {
                    // The cumulative formula chains to the row above (G{row-1}), which is why year
                    // 0 on row 2 must come first.
                    int row = inc.Rows.Count + 2;       // header is row 1
                    var y = income.Years[i];
                    var cells = new List<object>
                    {
                        y.Year,
                        new XlsxCell(y.Cost, XlsxStyle.Normal, $"'Running costs'!{AlphaCol(5 + n + i)}{yearRow}"),
                        Math.Round(y.YieldKg),
                        new XlsxCell(prices.Get("sale.kg"), prices.Get("sale.kg").HasValue ? XlsxStyle.Normal : XlsxStyle.ToFill, PriceRef("sale.kg")),
                        new XlsxCell(y.Revenue, XlsxStyle.Normal,
                            useRevenue ? $"C{row}*D{row}+H{row}" : $"C{row}*D{row}"),
                        new XlsxCell(y.Net, XlsxStyle.Normal, $"E{row}-B{row}"),
                        new XlsxCell(y.Cumulative, XlsxStyle.Normal, $"G{row - 1}+F{row}")
                    };
                    if (useRevenue) cells.Add(y.CropRevenue ?? 0);
                    inc.Rows.Add(cells.ToArray());
                }
                inc.Rows.Add(new object[] { new XlsxCell(
                    "Estimate - depends on the yield model and the prices entered.", XlsxStyle.Estimate) });
                sheets.Add(inc);
            }

            // Two blank headers, so the Summary sheet is a plain label and value list.
            var summary = new XlsxSheet("Summary", new[] { "", "" });
            summary.Rows.Add(new object[] { "Completeness",
                new XlsxCell(plan.CompletenessText, plan.CompletenessPercent < 100 ? XlsxStyle.ToFill : XlsxStyle.Normal) });
            summary.Rows.Add(new object[] { "Establishment total (" + plan.Currency + ")",
                new XlsxCell(plan.EstablishmentTotal, XlsxStyle.Total, $"Establishment!F{totalRow}") });
            for (int i = 0; i < n; i++)
                summary.Rows.Add(new object[]
                {
                    $"Running costs year {plan.Years[i].Year}",
                    new XlsxCell(plan.YearTotal(i), XlsxStyle.Normal, $"'Running costs'!{AlphaCol(5 + n + i)}{yearRow}")
                });
            summary.Rows.Add(new object[] { "Yellow cells: prices to fill (Prices sheet). Amber: estimates to check." });

            // Summary goes first and Prices second, ahead of the sheets that were built after
            // Prices.
            sheets.Insert(0, summary);
            sheets.Insert(1, pricesSheet);
            return sheets;
        }

        /// <summary>
        /// Builds the sheets and writes them to a new file at path; File.Create replaces an
        /// existing file, and the stream is closed after writing.
        /// </summary>
        public static void WriteXlsx(string path, BudgetPlan plan, PriceList prices, IncomePlan income,
            MonthlyCash firstYear, Func<string, string> itemOfKey = null)
        {
            using (var stream = File.Create(path))
                SimpleXlsx.Write(stream, Sheets(plan, prices, income, firstYear, itemOfKey));
        }

        #endregion

        #region Charts (for the detail sheet view)

        /// <summary>
        /// Ten series colours; series beyond ten reuse them in order through the modulo.
        /// </summary>
        private static readonly Animation.Rgb[] Palette =
        {
            Animation.Rgb.Hex("#1e6fd9"), Animation.Rgb.Hex("#2e9e44"), Animation.Rgb.Hex("#e8710a"), Animation.Rgb.Hex("#c5221f"),
            Animation.Rgb.Hex("#8e24aa"), Animation.Rgb.Hex("#f2c94c"), Animation.Rgb.Hex("#00897b"), Animation.Rgb.Hex("#6d4c41"),
            Animation.Rgb.Hex("#546e7a"), Animation.Rgb.Hex("#d81b60")
        };

        /// <summary>A stacked bar chart: one bar per x, one colour per series. Used for the
        /// running costs by year and the cash need by month.</summary>
        public static Animation.RgbImage StackedBars(string title, IReadOnlyList<string> labels,
            IReadOnlyList<(string name, double[] values)> series, string units, int width = 1000, int height = 520)
        {
            // Plot area: left margin 80, top 50, plot width right and plot height bottom; at the
            // default 1000x520 that is 670 by 410 pixels, with a 230-pixel legend on the right.
            var img = new Animation.RgbImage(width, height, Animation.Rgb.White);
            img.Text(title, 14, 10, Animation.Rgb.Black, 2);
            int legendW = 230, left = 80, top = 50, right = width - left - legendW - 20, bottom = height - top - 60;
            // Negative values are clipped to zero, both for the scale and when drawing, so they
            // add no height. Each series must have at least one value per label.
            var totals = Enumerable.Range(0, labels.Count)
                .Select(i => series.Sum(s => Math.Max(0, s.values[i]))).ToList();
            // The 1e-9 floor keeps the logarithm in Nice defined when every total is zero or there
            // are no labels.
            double max = Nice(Math.Max(1e-9, totals.DefaultIfEmpty(0).Max()));
            Axes(img, left, top, right, bottom, max, units);

            // Bars share the plot width equally and are inset 15% on each side; with 670 pixels
            // and 12 labels each slot is 55 pixels.
            int barW = right / Math.Max(1, labels.Count);
            for (int x = 0; x < labels.Count; x++)
            {
                // Stacking starts at the baseline; each segment is drawn upward from y, then y
                // moves up by its rounded height.
                int y = top + bottom;
                for (int s = 0; s < series.Count; s++)
                {
                    double v = Math.Max(0, series[s].values[x]);
                    double h = bottom * v / max;
                    img.FillRect(left + x * barW + barW * 0.15, y - h,
                        left + (x + 1) * barW - barW * 0.15, y, Palette[s % Palette.Length]);
                    y -= (int)Math.Round(h);
                }
                // With more than 24 bars only every other label is drawn so the text does not
                // overlap.
                if (labels.Count <= 24 || x % 2 == 0)
                    img.Text(labels[x], left + x * barW + barW / 2 - Animation.BitmapFont.Measure(labels[x]) / 2, top + bottom + 8,
                        Animation.Rgb.Black, 1);
            }
            for (int s = 0; s < series.Count; s++)
            {
                // Legend entries are 20 pixels apart, with a 14-pixel swatch and a name trimmed to
                // fit the legend width.
                img.FillRect(width - legendW, top + s * 20, width - legendW + 14, top + s * 20 + 14, Palette[s % Palette.Length]);
                img.Text(Animation.PlanRenderer.Fit(series[s].name, legendW - 24, 1), width - legendW + 20, top + s * 20 + 4, Animation.Rgb.Black, 1);
            }
            return img;
        }

        /// <summary>A line chart over the x labels. Used for the yield model.</summary>
        public static Animation.RgbImage Line(string title, IReadOnlyList<string> labels,
            IReadOnlyList<double?> values, string units, int width = 1000, int height = 420)
        {
            var img = new Animation.RgbImage(width, height, Animation.Rgb.White);
            img.Text(title, 14, 10, Animation.Rgb.Black, 2);
            // At the default 1000x420 the plot is 880 pixels wide and 320 high.
            int left = 90, top = 50, right = width - left - 30, bottom = height - top - 50;
            var present = values.Where(v => v.HasValue).Select(v => v.Value).ToList();
            // With no values at all a message replaces the chart.
            if (present.Count == 0)
            {
                img.Text("No values yet - fill the prices (and the selling price).", left, top + bottom / 2,
                    Animation.Rgb.Hex("#c5221f"), 2);
                return img;
            }
            // The range always includes zero, so the zero line is drawn inside the plot; values 50
            // to 200 give a scale of 0 to 200.
            double lo = Math.Min(0, present.Min());
            double hi = Math.Max(0, present.Max());
            double span = Math.Max(1e-9, hi - lo);
            // Maps a value to a pixel row: lo lands on the bottom edge and hi on the top edge.
            Func<double, double> Y = v => top + bottom - (v - lo) / span * bottom;

            img.FillRect(left, top, left + 1, top + bottom, Animation.Rgb.Black);
            img.Line(left, Y(0), left + right, Y(0), Animation.Rgb.Hex("#9aa0a6"));
            img.Text(Fmt(hi) + " " + units, 6, (int)Y(hi) - 4, Animation.Rgb.Black, 1);
            img.Text(Fmt(lo) + " " + units, 6, (int)Y(lo) - 4, Animation.Rgb.Black, 1);

            // Points are spread so the first and last labels hit the plot edges; a single label
            // gives a step of the whole width, but only x = left is used.
            double step = right / Math.Max(1, labels.Count - 1.0);
            for (int i = 0; i < values.Count; i++)
            {
                // Missing values are skipped and no segment is drawn into or out of them, so the
                // line has gaps there.
                if (!values[i].HasValue) continue;
                double x = left + i * step;
                if (i > 0 && values[i - 1].HasValue)
                    img.Line(left + (i - 1) * step, Y(values[i - 1].Value), x, Y(values[i].Value),
                        Animation.Rgb.Hex("#1e6fd9"), 2.5);
                // Points at or above zero are green, below zero red.
                img.FillCircle(x, Y(values[i].Value), 3.5, values[i].Value >= 0 ? Animation.Rgb.Hex("#2e9e44") : Animation.Rgb.Hex("#c5221f"));
                img.Text(labels[i], (int)x - Animation.BitmapFont.Measure(labels[i]) / 2, top + bottom + 8, Animation.Rgb.Black, 1);
            }
            return img;
        }

        /// <summary>
        /// w and h are the plot width and height, not right and bottom coordinates.
        /// </summary>
        private static void Axes(Animation.RgbImage img, int left, int top, int w, int h, double max, string units)
        {
            img.FillRect(left, top, left + 1, top + h, Animation.Rgb.Black);
            img.FillRect(left, top + h, left + w, top + h + 1, Animation.Rgb.Black);
            // Five gridlines at 0, 1/4, 1/2, 3/4 and all of max, with labels right-aligned eight
            // pixels left of the axis.
            for (int g = 0; g <= 4; g++)
            {
                double gy = top + h - h * g / 4.0;
                img.Line(left, gy, left + w, gy, Animation.Rgb.Hex("#e0e0e0"));
                string label = Fmt(max * g / 4.0);
                img.Text(label, left - 8 - Animation.BitmapFont.Measure(label), (int)gy - 4, Animation.Rgb.Black, 1);
            }
            img.Text(units, 6, top - 20, Animation.Rgb.Black, 1);
        }

        /// <summary>
        /// Rounds a positive value up to 1, 2, 2.5, 5 or 10 times its power of ten; 3,700 becomes
        /// 5,000, and 1,000 stays 1,000.
        /// </summary>
        private static double Nice(double v)
        {
            double exp = Math.Pow(10, Math.Floor(Math.Log10(v)));
            foreach (var m in new[] { 1.0, 2, 2.5, 5, 10 })
                if (m * exp >= v) return m * exp;
            return 10 * exp;
        }

        /// <summary>
        /// Shortens axis labels: 2,400,000 gives "2.4M", 15,300 gives "15.3k", 950 gives "950";
        /// negatives use the same thresholds by absolute value.
        /// </summary>
        private static string Fmt(double v)
        {
            if (Math.Abs(v) >= 1e6) return (v / 1e6).ToString("0.#", CultureInfo.InvariantCulture) + "M";
            if (Math.Abs(v) >= 1e3) return (v / 1e3).ToString("0.#", CultureInfo.InvariantCulture) + "k";
            return v.ToString("0", CultureInfo.InvariantCulture);
        }

        #endregion

        /// <summary>
        /// Used to build the per-year column letters in the Running costs, Monthly and Income
        /// formulas.
        /// </summary>
        internal static string AlphaCol(int index)
        {
            // Column index -> letters (0 = A); reuses SimpleXlsx.Ref.
            return SimpleXlsx.Ref(index, 1).TrimEnd('1');
        }
    }
}
