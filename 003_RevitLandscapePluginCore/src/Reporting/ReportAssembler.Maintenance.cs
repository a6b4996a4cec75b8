/*
 * Builds the maintenance section of the report from the maintenance result in _in, or marks the
 * section as not run when there is no result. It derives headline figures from the monthly totals.
 * It groups operations by name into per-task monthly series, which feed a stacked bar chart and
 * then a table of the six heaviest tasks. It draws a crew-size line chart, with a second line when
 * a restricted-hours run was supplied. The maintenance intensity maps are added last, and only if
 * at least one of them is present.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Maintenance;

namespace RevitLandscapePlugin.Core.Reporting
{
    /// <summary>
    /// Turns the tallies into the dictionary the template renders from, plus the map images.
    /// </summary>
    public sealed partial class ReportAssembler
    {
        private void BuildMaintenance()
        {
            var def = ReportText.Maintenance;
            var sec = _in.Maintenance;
            // A missing section and a section without a Result are treated the same, so nothing
            // below needs to check for null again.
            if (sec?.Result == null)
            {
                NotRun(def);
                return;
            }
            var res = sec.Result;

            // IndexOf finds the first month holding the maximum, so a tie goes to the earlier
            // month. When every month is zero this gives 0, which is why the peak stat shows "—"
            // unless totalHours is above zero.
            int peak = Array.IndexOf(res.MonthlyTotalHours,
                                     res.MonthlyTotalHours.Max());
            double totalHours   = res.MonthlyTotalHours.Sum();
            double totalMachine = res.MonthlyTotalMachineryHours.Sum();

            var stats = Stats(
                (Group(totalHours),   "h",   "Worker-hours per year", null),
                (Group(totalMachine), "h",   "Machine-hours per year", null),
                (res.FteAnnual.ToString("0.00", CultureInfo.InvariantCulture), "FTE",
                                                "Average crew size", null),
                ((totalHours > 0) ? MonthNames[peak] : "—", null,
                                                "Peak month", null));

            // ---- workload by task per month, stacked ------------------------------------
            var opNames = res.Operations.GroupBy(o => o.OperationName)
                                        .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                                        .Select(g => g.Key)
                                        .ToList();
            // series[i] belongs to opNames[i], and colors[i] and byOp rely on this alignment, so
            // none of the three lists may be re-sorted on its own.
            var series = opNames.Select(name =>
            {
                // Indexed by Month - 1, so Month is 1-based. A Month of 0 or above 12
                // throws.
                var monthly = new double[12];
                foreach (var op in res.Operations.Where(o => o.OperationName == name))
                    monthly[op.Month - 1] += op.Hours;
                return monthly;
            }).ToList();
            var colors = opNames.Select(SvgCharts.ColorForCategory).ToList();
            // With no operations the colour list is empty, so one grey colour is passed in its
            // place.
            string bars = SvgCharts.StackedBars(MonthNames, series,
                colors.Count > 0 ? colors : new List<string> { "#5b6270" });

            // ---- crew size, overlaid when there is a restricted run ---------------------
            var workerSeries = new List<double[]> { res.WorkersNeededByMonth };
            var workerColors = new List<string>   { "#1e6fd9" };
            var workerLegend = new List<Dictionary<string, object>>
            {
                D(("color", "#1e6fd9"), ("label", sec.UnrestrictedLabel ?? "No outdoor-hours restriction")),
            };
            // The restricted line and its orange legend entry are added only when a restricted run
            // exists; otherwise the chart has a single blue line.
            if (sec.WorkersNeededRestricted != null)
            {
                workerSeries.Add(sec.WorkersNeededRestricted);
                workerColors.Add("#e8710a");
                workerLegend.Add(D(("color", "#e8710a"),
                                   ("label", sec.RestrictedLabel ?? "With outdoor-hours restriction")));
            }
            // This grey entry labels FteAnnual, which is also passed to the line chart below.
            workerLegend.Add(D(("color", "#858c97"), ("label",
                "Annual average " + res.FteAnnual.ToString("0.00", CultureInfo.InvariantCulture) + " FTE")));
            string lines = SvgCharts.Lines(MonthNames, workerSeries, workerColors,
                                           res.FteAnnual);

            var s = Sheet(def, "charts", true, "Workload through the year");
            s["stats"] = stats;
            s["charts"] = new List<Dictionary<string, object>>
            {
                D(("title",  "Monthly workload by task"),
                  ("unit",   "worker-hours per month"),
                  ("svg",    bars),
                  ("key",    opNames.Select((c, i) => D(("color", colors[i]),
                                                        ("label", Pretty(c)))).ToList())),
                D(("title",  "Crew size by month"),
                  ("unit",   "workers per working day"),
                  ("svg",    lines),
                  ("key",    workerLegend)),
            };

            s["columns"] = new List<Dictionary<string, object>>
            {
                Col("Task", false), Col("Months", false),
                Col("Worker-hours", true), Col("Machine-hours", true),
            };
            // Rows come from the same monthly series as the bars and are then limited to the six
            // largest by worker-hours. OrderByDescending keeps ties in the alphabetical order of
            // opNames.
            var byOp = opNames.Select((name, i) =>
            {
                var monthly    = series[i];
                // Machine-hours are summed over every month of the operation, not split by month
                // as worker-hours are.
                var machines   = res.Operations.Where(o => o.OperationName == name).Sum(o => o.MachineryHours);
                var months     = MonthRange(monthly);
                return (name: name, hours: monthly.Sum(), machine: machines, months: months);
            }).OrderByDescending(t => t.hours).Take(6).ToList();
            s["rows"] = byOp.Select(t => D(("cells", new List<Dictionary<string, object>>
            {
                Cell(Pretty(t.name), false),
                Cell(t.months, false),
                Cell(Num(t.hours,   "0.#"), true),
                Cell(Num(t.machine, "0.#"), true),
            }))).ToList();
            s["emptyTitle"] = "No maintenance tasks";
            s["emptyText"]  = "No species in the design has maintenance operations.";

            // ---- the maps ---------------------------------------------------------------
            var maps = Present("intensity_all", "intensity_tree");
            // With no intensity map present the sheet built above still stands; only the map
            // sheets are skipped.
            if (maps.Count == 0) return;
            var explain = new List<string>
            {
                "Intensity is worker-hours per m² per year over the tasks counted in each map, on a log scale from 0.01 to 10 because a tightly tended shrub and a mown lawn differ by orders of magnitude.",
                "Red = a lot of labour on a small area; pale = rarely touched.",
            };
            MapSheets(def, maps, "Where the effort goes",
                      (p, part) => D(("explain", explain)));
        }

        /// <summary>"lawn_mowing" → "Lawn mowing".</summary>
        private static string Pretty(string name)
        {
            // A null name becomes empty, and Trim drops spaces that came from leading or trailing
            // underscores: " hedge_trim_" gives "hedge trim" and then "Hedge trim".
            string spaced = (name ?? string.Empty).Replace('_', ' ').Trim();
            return spaced.Length == 0 ? spaced
                                      : char.ToUpperInvariant(spaced[0]) + spaced.Substring(1);
        }

        /// <summary>Consecutive months as "Jun–Sep" (single data month gets its name alone).</summary>
        private static string MonthRange(double[] monthlyHours)
        {
            var months = new List<string>();
            int i = 0;
            // Scans indices 0–11 and collapses each run of consecutive positive months into one
            // entry. For example, hours at indices 5, 6, 7 and 11 give
            // MonthNames[5]–MonthNames[7], MonthNames[11].
            while (i < 12)
            {
                // Zero and negative hours both count as a month without work.
                if (monthlyHours[i] <= 0) { i++; continue; }
                int j = i;
                while (j + 1 < 12 && monthlyHours[j + 1] > 0) j++;
                // Runs do not wrap past index 11, so work at indices 11 and 0 yields two separate
                // entries.
                months.Add(i == j ? MonthNames[i] : MonthNames[i] + "–" + MonthNames[j]);
                i = j + 1;
            }
            return months.Count == 0 ? "—" : string.Join(", ", months);
        }
    }
}
