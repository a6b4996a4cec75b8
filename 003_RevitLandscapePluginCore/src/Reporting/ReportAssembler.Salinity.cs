/*
 * Builds the salinity section of the report from the simulation run held in _in. It drops empty
 * units, derives headline figures from the final simulated year, and adds every alert of severity
 * 2 or more to the shared _issues list. It then emits sheets for the charts, the optional map
 * images and a per-group table. BuildSalinity drives the flow and ends by calling
 * SalinityParameters and then SalinityLevers. SalinityParameters computes leaching needs per
 * species and water salinity, using ConfidenceText and ShortSource to shorten labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Salinity;

namespace RevitLandscapePlugin.Core.Reporting
{
    public sealed partial class ReportAssembler
    {
        private void BuildSalinity()
        {
            var run = _in.Salinity;
            // A null run and a run whose units are all empty both end up as an empty list.
            var units = run?.Simulated.Where(u => !u.IsEmpty).ToList() ?? new List<SalinityUnit>();

            // With no units the section is marked as not run and nothing else is built, which also
            // keeps the First() and Min() calls below off empty sequences.
            if (units.Count == 0)
            {
                NotRun(ReportText.Salinity);
                return;
            }

            // Index of the final year, so 10 simulated years give index 9; the Ece, Yield and
            // Survival arrays are read at this index.
            int last = run!.Scenario.Years - 1;
            int total = units.Sum(u => u.PlantIds.Count);
            // Picks the unit with the highest median ECe in the final year; on a tie the stable
            // sort keeps the earlier unit.
            var worst = units.OrderByDescending(u => u.Result.Ece[last].P50).First();
            double worstYield = units.Min(u => u.Result.Yield[last].P50);
            // Counts trees rather than units: a unit with any alert of severity 2 or more adds all
            // its plant ids, so flagged units of 3 and 5 trees give 8.
            int flagged = units.Where(u => u.Alerts.Any(a => a.Severity >= 2)).Sum(u => u.PlantIds.Count);

            // Each tuple is value, unit, caption and status; a stat turns "problem" when the worst
            // median ECe is above that unit's threshold, when the lowest yield is under 90 %, or
            // when any tree is flagged.
            var stats = Stats(
                (Plural(total, "tree"), null, $"Simulated over {run.Scenario.Years} years", null),
                (Num(worst.Result.Ece[last].P50, "0.#"), "dS/m",
                    $"Highest root-zone ECe, year {run.Scenario.Years}",
                    worst.Result.Ece[last].P50 > worst.Response.EceThreshold ? "problem" : null),
                (Num(worstYield * 100, "0"), "%",
                    $"Lowest relative yield, year {run.Scenario.Years}",
                    worstYield < 0.9 ? "problem" : null),
                (flagged.ToString(CultureInfo.InvariantCulture), null,
                    "Trees with an alert", flagged > 0 ? "problem" : null));

            foreach (var u in units)
            {
                // One issue per alert: severity 3 or more becomes a red "problem" with priority
                // 16, and severity 2 becomes an orange "caution" with priority 40.
                foreach (var alert in u.Alerts.Where(a => a.Severity >= 2))
                {
                    // Only ids found in _byId are kept, so the issue lists just the plants present
                    // in that lookup.
                    var ids = u.PlantIds.Where(_byId.ContainsKey).ToList();
                    _issues.Add(new Issue
                    {
                        Priority = alert.Severity >= 3 ? 16 : 40,
                        Plant = GroupName(ids),
                        Species = u.SpeciesName,
                        Ids = ids,
                        Status = alert.Severity >= 3 ? "problem" : "caution",
                        Label = $"Salinity: {alert.Key}",
                        Why = alert.Text,
                        Todo = SalinityTodo(alert.Key),
                        Mark = alert.Severity >= 3 ? "#c5221f" : "#e8710a",
                    });
                }
            }

            // Axis labels run from StartYear, so StartYear 2025 with 3 years gives "2025", "2026",
            // "2027".
            var years = Enumerable.Range(0, run.Scenario.Years)
                .Select(y => (run.StartYear + y).ToString(CultureInfo.InvariantCulture)).ToList();

            // Charts show the groups with the most trees, capped at the palette length so each
            // line gets its own colour; shown[0] is the largest group, and its threshold is drawn
            // as the reference line.
            var shown = units.OrderByDescending(u => u.PlantIds.Count).Take(SalinityColors.Length).ToList();
            var colors = SalinityColors.Take(shown.Count).ToList();
            // Legend entry i pairs colour i with unit i, matching the order of the series passed
            // to the charts.
            var key = shown.Select((u, i) => D(
                ("color", colors[i]),
                ("label", u.SpeciesName + (string.IsNullOrEmpty(u.VarietyName) ? string.Empty : " - " + u.VarietyName))))
                .ToList();

            // The first two charts are always ECe and yield; yield is scaled from a fraction to
            // percent.
            var results = new List<Dictionary<string, object?>>
            {
                D(
                    ("title", "Root-zone salinity (ECe), median rainfall"),
                    ("unit", "dS/m"),
                    ("svg", SvgCharts.Lines(years,
                        shown.Select(u => u.Result.Ece.Select(b => b.P50).ToArray()).ToList(),
                        colors, shown[0].Response.EceThreshold)),
                    ("key", key)),
                D(
                    ("title", "Relative yield (salt x water x ions)"),
                    ("unit", "%"),
                    ("svg", SvgCharts.Lines(years,
                        shown.Select(u => u.Result.Yield.Select(b => b.P50 * 100).ToArray()).ToList(),
                        colors)),
                    ("key", key)),
            };

            // A comparison chart is added only when the other run has a unit with the same
            // species, variety and water ECw as shown[0]; a missing water value counts as 0 on
            // both sides.
            if (run.Compare != null)
            {
                var second = run.Compare.Simulated.FirstOrDefault(u =>
                    string.Equals(u.SpeciesId, shown[0].SpeciesId, StringComparison.Ordinal)
                    && string.Equals(u.VarietyName, shown[0].VarietyName, StringComparison.Ordinal)
                    && ((u.Input.Water?.EcwDsPerM ?? 0) == (shown[0].Input.Water?.EcwDsPerM ?? 0)));
                if (second != null)
                {
                    // Two series, this scenario in blue and the compared one in orange, drawn
                    // against the largest group's threshold.
                    results.Add(D(
                        ("title", $"Scenario {run.Scenario.Name} vs {run.Compare.Scenario.Name} - {shown[0].Name}"),
                        ("unit", "dS/m"),
                        ("svg", SvgCharts.Lines(years,
                            new List<double[]>
                            {
                                shown[0].Result.Ece.Select(b => b.P50).ToArray(),
                                second.Result.Ece.Select(b => b.P50).ToArray(),
                            },
                            new List<string> { "#1565c0", "#ef6c00" },
                            shown[0].Response.EceThreshold)),
                        ("key", new List<Dictionary<string, object?>>
                        {
                            D(("color", "#1565c0"), ("label", ScenarioText(run.Scenario))),
                            D(("color", "#ef6c00"), ("label", ScenarioText(run.Compare.Scenario))),
                        })));
                }
            }

            var section = ReportText.Salinity;
            var sheet = Sheet(section, "charts", true, "Root-zone salinity and yield over the years");
            sheet["stats"] = stats;
            // Only the two fixed charts go on the main sheet; the comparison chart, if any, gets
            // its own sheet below.
            sheet["charts"] = results.Take(2).ToList();
            sheet["noTable"] = true;
            sheet["tableNotes"] = InfoBars(new List<(string, string, string)>
            {
                ("warn", "Scenario estimates",
                    "Calibrate with measured soil EC every season (enter it in the Salinity Simulation window). Salt tolerance data for mature trees in the field are limited and cultivar-dependent; reference values tagged \"needs review\" are estimates."),
                ("info", "How it was run",
                    $"Scenario {ScenarioText(run.Scenario)}; {Plural(run.Scenario.Runs, "rainfall year")} drawn around the climate normals (the lines are the median; the table gives the 10-90 % range)."),
            });

            // More than two results exist only when the comparison chart was added.
            if (results.Count > 2)
            {
                var second = Sheet(section, "charts", true, "Scenario comparison");
                second["charts"] = results.Skip(2).ToList();
                second["noTable"] = true;
            }

            // Map sheets are built only for images that are present, two images per sheet.
            var imgs = Present("salinity_ece", "salinity_yield");
            if (imgs.Count > 0)
            {
                MapSheets(section, imgs, "Where the salt builds up", (n, part) =>
                {
                    // The first map sheet keeps the plain title and later ones are numbered.
                    var s = Sheet(section, "map", false, n == 1 ? "Where the salt builds up" : $"Where the salt builds up ({n})");
                    if (part.Count > 0) s["image"] = MapDict(part[0]);
                    if (part.Count > 1) s["image2"] = MapDict(part[1]);
                    return s;
                });
            }

            var cols = new List<Dictionary<string, object?>>
            {
                Col("Group", false), Col("Trees", true), Col("Irrigation", false),
                Col("Water ECw (dS/m)", true), Col($"ECe year {run.Scenario.Years} (dS/m)", true),
                Col($"Yield year {run.Scenario.Years}", true), Col("Survival", true),
                Col("ECe above threshold from", false), Col("Main alert", false),
            };
            var rows = new List<Dictionary<string, object?>>();
            // Rows run from the highest final-year median ECe down, so the worst group heads the
            // table just as it sets the headline stat.
            foreach (var u in units.OrderByDescending(u => u.Result.Ece[last].P50))
            {
                var band = u.Result.Ece[last];
                // First year whose median reaches the threshold (>=, where the headline stat uses
                // >); Year is treated as 1-based, so Year 1 with StartYear 2025 shows 2025, and no
                // such year shows an "ok" badge reading "never".
                var first = u.Result.Ece.FirstOrDefault(b => b.P50 >= u.Response.EceThreshold);
                var alert = u.Alerts.OrderByDescending(a => a.Severity).FirstOrDefault();
                // Above full stress is "problem", above the threshold "caution", otherwise "ok";
                // this status colours the threshold-year badge.
                string status = band.P50 > u.Response.EceFullStress ? "problem" : band.P50 > u.Response.EceThreshold ? "caution" : "ok";
                // With more than one run the ECe cell adds the 10-90 % band, e.g. "4.2 (3.1-5.6)";
                // a single run shows the median alone.
                rows.Add(D(("cells", new List<Dictionary<string, object?>>
                {
                    Cell(u.Name, false),
                    Cell(u.PlantIds.Count(_byId.ContainsKey).ToString(CultureInfo.InvariantCulture), true),
                    Cell(u.Method + ", " + u.ScheduleSource, false),
                    Cell(Num(u.Input.Water?.EcwDsPerM ?? 0, "0.#"), true),
                    Cell(u.Result.Runs > 1 ? $"{Num(band.P50, "0.#")} ({Num(band.P10, "0.#")}-{Num(band.P90, "0.#")})" : Num(band.P50, "0.#"), true),
                    Cell(Num(u.Result.Yield[last].P50 * 100, "0") + " %", true),
                    Cell(Num(u.Result.Survival[last].P50 * 100, "0") + " %", true),
                    first != null ? Badge(status, (run.StartYear + first.Year - 1).ToString(CultureInfo.InvariantCulture)) : Badge("ok", "never"),
                    Cell(alert?.Text ?? string.Empty, false),
                })));
            }
            // The two trailing strings give the title and message used when there are no rows.
            var tables = TableSheets(section, cols, rows, "Per group results", "No groups", "No group could be simulated.", null, 0);
            NoteCombined(tables);

            SalinityParameters(section, units);
            SalinityLevers(section, units, run);
        }

        /// <summary>
        /// Builds one table of the salt-tolerance parameters and leaching needs, one row per
        /// species and water ECw pair among the given units.
        /// </summary>
        private void SalinityParameters(ReportText.SectionDef section, List<SalinityUnit> units)
        {
            var cols = new List<Dictionary<string, object?>>
            {
                Col("Group", false), Col("Threshold a (dS/m)", true), Col("Slope b (%/dS/m)", true),
                Col("Rating, basis", false), Col("Confidence", false),
                Col("Leaching need, drip", true), Col("Leaching need, surface", true), Col("Rhoades bound", true),
                Col("Steady ECe at LF 15 %, drip / surface", true), Col("Source", false),
            };
            var rows = new List<Dictionary<string, object?>>();
            // Units sharing a species and water ECw collapse into one row, and the first unit of
            // each group supplies the response data, so varieties of one species are not listed
            // apart.
            foreach (var unit in units.GroupBy(x => (x.SpeciesId, x.Input?.Water?.EcwDsPerM)).Select(g => g.First()))
            {
                var response = unit.Response;
                double water = unit.Input?.Water?.EcwDsPerM ?? 0;
                // High irrigation frequency feeds the drip column and low frequency the surface
                // column, matching the column order.
                var low = SalinityLeaching.LeachingRequirement(water, response.EceThreshold, IrrigationFrequency.High);
                var high = SalinityLeaching.LeachingRequirement(water, response.EceThreshold, IrrigationFrequency.Low);
                // The Rhoades bound is computed only for saline water; with ECw 0 it is reported
                // as 0.
                var rh = water > 0 ? SalinityLeaching.RhoadesLr(water, response.EceThreshold) : SalinityValue.Of(0d);
                // Steady-state root-zone ECe at a fixed 15 % leaching fraction, once for each
                // irrigation frequency.
                double ssLow = SalinityLeaching.SteadyStateEce(water, 0.15, IrrigationFrequency.High);
                double ssHigh = SalinityLeaching.SteadyStateEce(water, 0.15, IrrigationFrequency.Low);

                // Known basis codes get readable text and unknown codes pass through; an empty
                // basis becomes null and is dropped from the joined rating cell.
                string? basis = string.IsNullOrEmpty(response.Basis) ? null
                    : response.Basis == "fruitYield" ? "fruit yield" : response.Basis == "shootGrowth" ? "shoot growth (proxy)" : response.Basis;
                rows.Add(D(("cells", new List<Dictionary<string, object?>>
                {
                    Cell(unit.SpeciesName + (water > 0 ? " · ECw " + Num(water, "0.#") : string.Empty), false),
                    Cell(Num(response.EceThreshold, "0.#"), true),
                    Cell(Num(response.SlopePercent, "0.#"), true),
                    Cell(string.Join(", ", new[] { response.Rating, basis }.Where(x => !string.IsNullOrEmpty(x))), false),
                    Badge(response.Confidence == "fromRating" || response.Confidence == "derived" ? "caution" : "ok", ConfidenceText(response.Confidence)),
                    Cell(Lr(low), true), Cell(Lr(high), true), Cell(Lr(rh), true),
                    Cell($"{Num(ssLow, "0.#")} / {Num(ssHigh, "0.#")}", true),
                    Cell(ShortSource(response.Source), false),
                })));
            }

            // A value without a number means no leaching fraction meets the need and shows "too
            // saline"; otherwise a fraction of 0.25 shows as "25 %".
            string Lr(SalinityValue v)
            {
                if (!v.Value.HasValue) return "too saline";
                return Num(v.Value.Value * 100, "0") + " %";
            }

            var sheets = TableSheets(section, cols, rows, "Species salinity data and leaching by method", "No groups", "No group could be simulated.");
            // The notes go only on the first table sheet.
            if (sheets.Count > 0)
            {
                sheets[0]["tableNotes"] = InfoBars(new List<(string, string, string)>
                {
                    ("info", "Steady state is a conservative bound",
                        "The leaching need uses the NMSU regressions (drip and micro-sprinkler keep the root zone close to the water's salinity and need less than surface irrigation). Steady-state guidelines overestimate the need (Letey et al.); the multi-year simulation above is the expected value."),
                    ("info", "Model",
                        "WelroVia salinity 2.0 (spec v2, 2026-11-03). FAO-29 / FAO-56 / Maas & Grattan (1999) tables; every threshold and slope keeps its source and confidence."),
                });
            }
        }

        /// <summary>
        /// Any unrecognised confidence code falls back to "table".
        /// </summary>
        private static string ConfidenceText(string c)
        {
            return c switch
            {
                "fieldMeasured" => "field",
                "labMeasured" => "lab",
                "derived" => "derived",
                "fromRating" => "from rating",
                _ => "table",
            };
        }

        private static string ShortSource(string source)
        {
            if (string.IsNullOrEmpty(source)) return string.Empty;
            // Known long phrases are shortened first, then anything over 90 characters is cut to
            // 87 plus "...", giving exactly 90.
            string s = source.Replace("WelroVia reference seed, needs review", "seed")
                .Replace("Plant library salinity block", "library");
            return s.Length > 90 ? s.Substring(0, 87) + "..." : s;
        }
    }
}
