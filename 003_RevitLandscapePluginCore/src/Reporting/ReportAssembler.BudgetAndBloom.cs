/*
 * Builds two report sheets from the assembler's input: a budget sheet and a pollination bloom
 * calendar. The budget sheet gets key figures, a cost chart, a cumulative chart when there is
 * income, information notes, a table of costs by category and, on request, a table of every cost
 * line. A BudgetView holds the plan, year count and currency, and its probe list defines the money
 * columns. The same probe list builds the header, each category row and the total row, so their
 * cells line up. The bloom sheet turns each cultivar's shedding and receptive months into a
 * 12-month grid and rates each receiver–source pair by how much their months overlap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Budget;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Pollination;

namespace RevitLandscapePlugin.Core.Reporting
{
    public sealed partial class ReportAssembler
    {
        private void BuildBudget()
        {
            var sec = ReportText.Budget;
            var budget = _in.Budget;

            // This test catches both a missing budget and a budget without a plan; the section is
            // marked as not run and nothing else is written.
            if (budget?.Plan == null)
            {
                NotRun(sec);
                return;
            }

            var plan = budget.Plan;
            string cur = plan.Currency ?? string.Empty;
            int years = plan.Years.Count;
            // This is the index of the final running year. Math.Max keeps it at 0 when there are
            // no years. For example, with 10 years, last is 9 and the label reads "Running cost,
            // year 10".
            int last = Math.Max(0, years - 1);

            var lines = plan.Establishment.Concat(plan.Running).ToList();
            // This counts distinct price keys, so several lines waiting for the same price count
            // once. For example, keys A, A, B give 2. The total row further down counts the lines
            // themselves instead.
            int noPrice = plan.ToFill.Select(l => l.PriceKey).Distinct().Count();

            // Return figures are computed only when the plan's costs are known. The discount rate
            // falls back to 8.0 when Settings or its DiscountPercent is null. Otherwise the
            // investment is null and both related figures show "—".
            InvestmentSummary investment = InvestmentReturn.CostsKnown(plan)
                ? InvestmentReturn.From(plan, budget.Income, plan.Settings?.DiscountPercent ?? 8.0) : null;

            // Each tuple holds a value, a unit, a label and a status. Only the last one can be
            // flagged, as "problem", when any price is missing. The pattern `is double r` matches
            // only a non-null IRR.
            var stats = Stats(
                (Money(plan.EstablishmentTotal), cur, "Setup cost (year 0)", null),
                (years > 0 ? Money(plan.YearTotal(0)) : "—", cur, "Running cost, year 1", null),
                (years > 0 ? Money(plan.YearTotal(last)) : "—", cur, string.Format("Running cost, year {0}", last + 1), null),
                (budget.Income?.PaybackYear.HasValue == true ? budget.Income.PaybackYear.Value.ToString(CultureInfo.InvariantCulture) : "—", null, "Payback year", null),
                (investment != null ? Money(investment.Npv) : "—", cur, "Value today", null),
                (investment?.IrrPct is double r ? Num(r, "0.#") : "—", "%", "Yearly return", null),
                (Num(plan.CompletenessPercent, "0"), "%", "Prices entered", noPrice > 0 ? "problem" : null));

            // Columns for the run cost over time: setup, year 1, year 5 and the last year. Each
            // column reads only the lines of its own section.
            var view = new BudgetView { plan = plan, years = years, cur = cur, owner = this };
            // Each column pairs its heading with a function that maps a budget line to an amount,
            // or to null when the line has no amount for that column. Null amounts are dropped
            // before summing.
            var probe = new List<(string Name, Func<BudgetLine, double?> Value)>
            {
                ("Setup", view.EstablishmentTotal),
            };
            if (years > 0) probe.Add(("Year 1", view.FirstYearRunning));
            // The guard keeps year 5 within the year list and apart from the last year.
            if (years > 5) probe.Add(("Year 5", view.FifthYearRunning));
            // The final-year column is added only when there is more than one year, so it never
            // repeats Year 1. With 10 years the columns are Setup, Year 1, Year 5 and Year 10.
            // With 5 years they are Setup, Year 1 and Year 5.
            if (years > 1) probe.Add((string.Format("Year {0}", years), view.FinalYearRunning));
            view.probe = probe;

            var header = new List<Dictionary<string, object>> { Col("Category") };
            header.AddRange(probe.Select(p => Col(p.Name, true)));
            header.Add(Col("Lines without a price", true));

            // Lines with no category are grouped under "Other". Each row holds the category name,
            // one sum per probe column, and the count of that category's unpriced lines.
            var byCat = lines
                .GroupBy(l => l.Category ?? "Other")
                .Select(g =>
                {
                    var cells = new List<Dictionary<string, object>> { Cell(g.Key) };
                    foreach (var p in probe)
                        cells.Add(Cell(Group(g.Select(p.Value).Where(v => v.HasValue).Sum(v => v.Value))));
                    cells.Add(Cell(g.Count(l => !l.Priced).ToString(CultureInfo.InvariantCulture)));
                    return D(("cells", cells));
                })
                .ToList();

            var total = new List<Dictionary<string, object>> { Cell("Total") };
            foreach (var p in probe)
                total.Add(Cell(Group(lines.Select(p.Value).Where(v => v.HasValue).Sum(v => v.Value)), true));
            // This cell counts every line in ToFill, not distinct keys, so it can be larger than
            // the "Prices to enter" figure.
            total.Add(Cell(plan.ToFill.Count.ToString(CultureInfo.InvariantCulture), true));
            byCat.Add(D(("cells", total), ("isTotal", true)));

            // Charts: the cost of each year, then the cumulative cost against the cumulative income.
            var yearLabels = Enumerable.Range(0, years + 1).Select(i => i == 0 ? "0" : i.ToString(CultureInfo.InvariantCulture)).ToList();
            // Index 0 holds the setup cost and index y+1 holds running year y. For example, 3
            // years give four bars labelled 0, 1, 2 and 3.
            var cost = new double[years + 1];
            cost[0] = plan.EstablishmentTotal;
            for (int y = 0; y < years; y++) cost[y + 1] = plan.YearTotal(y);

            var charts = new List<Dictionary<string, object>>();
            charts.Add(D(
                ("title", "Cost per year"),
                ("unit", cur),
                ("svg", SvgCharts.Bars(yearLabels, cost, "#2e7d32", years > 16 ? 2 : 1)),
                ("key", new List<Dictionary<string, object>>
                {
                    D(("color", "#2e7d32"), ("label", "Setup (year 0) and running costs")),
                })));

            // The cumulative chart appears only when at least one income year has a revenue value.
            if (budget.Income != null && budget.Income.Years.Any(y => y.Revenue.HasValue))
            {
                var accCost = new double[years + 1];
                var accInc = new double[years + 1];
                accCost[0] = plan.EstablishmentTotal;          // establishment is paid before any income
                for (int y = 0; y < years; y++)
                {
                    accCost[y + 1] = accCost[y] + plan.YearTotal(y);
                    // Income years past the end of the income list add 0, so cumulative income
                    // stays flat. For example, setup 1000, costs 200 and 300, and revenue 0 and
                    // 500 give a cost series of 1000, 1200, 1500 and an income series of 0, 0,
                    // 500.
                    accInc[y + 1] = accInc[y] + (y < budget.Income.Years.Count ? (budget.Income.Years[y].Revenue ?? 0) : 0);
                }
                charts.Add(D(
                    ("title", "Cumulative cost and income"),
                    ("unit", cur),
                    ("svg", SvgCharts.Lines(yearLabels, new[] { accCost, accInc }, new[] { "#c5221f", "#2e7d32" })),
                    ("key", new List<Dictionary<string, object>>
                    {
                        D(("color", "#c5221f"), ("label", "Cumulative cost")),
                        D(("color", "#2e7d32"), ("label", "Cumulative income")),
                    })));
            }

            var sheet = Sheet(sec, "charts", true, "Key figures");
            sheet["stats"] = stats;
            sheet["charts"] = charts;
            sheet["noTable"] = true;

            var xb = new List<(string Kind, string Title, string Text)>();
            xb.Add(("info", "How the budget is built",
                "Quantities come from the model (plants, planting, emitters, water, fertilizer, labour hours by task, machine hours) for each year; prices come from your price list. Running costs change as the trees grow."));
            // This warning uses the distinct-key count from above.
            if (noPrice > 0)
                xb.Add(("warn", "Prices to enter", string.Format("{0} item(s) have no price: their lines are left out of the totals. Enter them in the Budget window.", noPrice)));
            if (budget.Income == null || !budget.Income.Years.Any(y => y.Revenue.HasValue))
                xb.Add(("info", "Income", "No sale price entered: income and payback are not computed."));
            // At most the first two budget notes are shown.
            foreach (var n in budget.Notes.Take(2)) xb.Add(("info", "Note", n));
            sheet["tableNotes"] = InfoBars(xb);

            TableSheets(sec, header, byCat, "Costs by category", "No cost", "The budget has no line.");

            // Without FullDetail the sheet ends at the category table.
            if (!budget.FullDetail) return;

            var detailHeader = new List<Dictionary<string, object>>
            {
                Col("Category"), Col("Item"), Col("Quantity", true), Col("Unit"),
                Col("Unit price" + (cur.Length > 0 ? " (" + cur + ")" : string.Empty), true),
                Col("Setup" + (cur.Length > 0 ? " (" + cur + ")" : string.Empty), true),
                Col("Year 1", true), Col(string.Format("Year {0}", years), true), Col("Source"),
            };
            // Establishment lines come first and are shaped by SetupRow, then running lines by
            // RecurringRow, to fill the nine detail columns.
            var detail = plan.Establishment.Select(view.SetupRow).Concat(plan.Running.Select(view.RecurringRow)).ToList();

            TableSheets(sec, detailHeader, detail, "Cost lines", "No cost line", "The budget has no line.", null);
        }
        private void BuildBloomCalendar()
        {
            var bl = _in.Bloom;
            // No sheet is created when there are no bars, or when every bar has neither shedding
            // nor receptive months.
            if (bl == null || bl.Bars.Count == 0 || bl.Bars.All(b => b.Shedding.Count == 0 && b.Receptive.Count == 0)) return;

            var sheet = Sheet(ReportText.Pollination, "bloom", true, "Bloom calendar");
            sheet["months"] = MonthNames.ToList();
            // Role strings other than male, female and pollinizer all show as "Other".
            sheet["bars"] = bl.Bars.Select(b => D(
                ("name", b.Name),
                ("role", b.Role == "male" ? "Male" : b.Role == "female" ? "Female" : b.Role == "pollinizer" ? "Pollinizer (sheds and receives)" : "Other"),
                ("plants", b.Plants),
                ("estimated", b.FromFlowering),
                ("cells", Enumerable.Range(1, 12).Select(m =>
                {
                    // Months run from 1 to 12. A month in both lists is marked "both", and a month
                    // in neither is marked "none".
                    bool s = b.Shedding.Contains(m), r = b.Receptive.Contains(m);
                    return D(("kind", s && r ? "both" : s ? "shed" : r ? "recept" : "none"));
                }).ToList())))
                .ToList();

            sheet["pairs"] = bl.Pairs.Select(p => D(
                ("receiver", p.ReceiverName),
                ("source", p.SourceName),
                ("months", p.OverlapMonths.Count > 0 ? string.Join(", ", p.OverlapMonths.Select(m => MonthNames[m - 1])) : "none"),
                ("status", !p.Known ? "nodata" : p.OverlapMonths.Count == 0 ? "problem" : p.Overlap < .5 ? "caution" : "ok"),
                ("label", !p.Known ? "Bloom months unknown"
                        : p.OverlapMonths.Count == 0 ? "No common month"
                        : p.Overlap < .5 ? "Partial overlap"
                        : "Overlap")))
                .ToList();

            sheet["explain"] = new[] {
                "Each row is a cultivar of the project: male or pollinizer shedding months, female or main-cultivar receptive months. A pollinizer only works if its shedding overlaps the receptive months of the trees it serves.",
                "Rows marked * take their months from the flowering period text of the plant library (no pollination months entered).",
            }.ToList();
        }
    }
}
