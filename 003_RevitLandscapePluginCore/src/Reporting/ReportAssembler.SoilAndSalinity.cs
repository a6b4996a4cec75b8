/*
 * Builds the site-data section of the report, the salinity row of the status summary and a table
 * of simulated salinity remedies. Each soil row is a dictionary of display cells made by Value. A
 * cell is flagged with the worst tolerance level that the zone's plants carry on that soil factor.
 * SalinityLevers reruns SalinityEngine on altered copies of each large group's input. It keeps the
 * changes that raise final-year yield or lower final-year root-zone ECe. BuildSiteData puts small
 * inputs on one sheet and splits larger ones across sheets sized by the _a3 flag, reading all data
 * from the shared _in input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Core.Tolerance;
using RevitLandscapePlugin.Core.Salinity;

namespace RevitLandscapePlugin.Core.Reporting
{
    public sealed partial class ReportAssembler
    {
        /// <summary>
        /// A null value stays null, so Value renders it as "Not provided" rather than as an empty
        /// string; e.g. 1.234 with "0.0#" gives "1.23" in every culture.
        /// </summary>
        private static string N(double? v, string format) =>
            v == null ? null : ((double)v).ToString(format, CultureInfo.InvariantCulture);
        /// <summary>
        /// Zero or a negative number counts as never entered and becomes null, so a blank
        /// organic-matter field reads "Not provided" instead of "0".
        /// </summary>
        private static double? Entered(double v) => v > 0 ? (double?)v : null;
        /// <summary>
        /// Maps a tolerance level to the status word used on a cell; any other level, including
        /// NoData, gives null and leaves the cell unflagged.
        /// </summary>
        private static string FlagOf(ToleranceLevel level)
        {
            switch (level)
            {
                case ToleranceLevel.Red: return "problem";
                case ToleranceLevel.Orange: return "caution";
                case ToleranceLevel.Yellow: return "marginal";
                default: return null;
            }
        }

        /// <summary>
        /// A cell value; a missing entry is flagged as missing and reads "Not provided".
        /// </summary>
        /// <summary>level is another name for status.</summary>
        private static Dictionary<string, object> Value(string text, string unit = null,
                                                        string status = null, string note = null, string level = null) =>
            text == null ? D(("missing", true), ("text", NotProvided))
                         : D(("text", text), ("unit", unit), ("status", status ?? level), ("note", note));

        /// <summary>The worst (highest) level any of a group's plants carries on a factor.</summary>
        private ToleranceLevel WorstLevel(string factor, Func<ReportToleranceRow, bool> which)
        {
            var rows = _in.Tolerance?.Rows;
            // Without a tolerance analysis there is nothing to compare, so the result is NoData.
            if (rows == null) return ToleranceLevel.NoData;
            var worst = ToleranceLevel.NoData;
            foreach (var row in rows.Where(which))
            {
                var level = row.Result.LevelOf(factor);
                // NoData rows are ignored, the first real level replaces NoData, and later levels
                // win only if their enum integer is larger, so the enum's declaration order
                // defines severity.
                if (level != ToleranceLevel.NoData && (worst == ToleranceLevel.NoData || (int)level > (int)worst))
                    worst = level;
            }
            // Still NoData when no row matches the filter or none carries a level for this factor.
            return worst;
        }

        /// <summary>
        /// One soil row per site zone: its name, plant count, thumbnail and the soil values as cells.
        /// </summary>
        private Dictionary<string, object> SoilRow(ReportSiteZone zone)
        {
            var soil = zone.Soil;
            // A compaction class takes precedence over bulk density; the density is shown, with
            // its g/cm³ unit, only when no class is recorded.
            var compaction = soil?.Compaction != null ? Cap(soil.Compaction) : null;
            var bulk = soil?.BulkDensityGPerCm3;
            // A soil value is flagged by the worst level of the zone's own plants on its factor.
            var tolerance = new ZoneToleranceView { zone = zone, owner = this };
            // Every flagged soil cell asks the same per-zone view, keyed by the tolerance factor
            // name.
            string SoilFlag(string factor) => tolerance.ZoneFlag(factor);
            // Cells come in a fixed order: soil class, pH, salinity, organic matter, drainage,
            // usable depth, compaction, available water, infiltration, then N/P/K. Organic matter,
            // available water, infiltration and N/P/K never carry a flag. The salinity cell adds a
            // gypsiferous note when any layer is gypsum soil. The N/P/K cell appears only if at
            // least one of the three is above zero, e.g. N 20, P 0, K 150 are joined as "20 / 0 /
            // 150".
            return D(
                ("name", zone.Name),
                ("plants", Plural(zone.PlantIds.Count, "plant")),
                ("svg", Thumbnail(zone)),
                ("cells", new List<Dictionary<string, object>>
                {
                    Value(soil?.SoilClass != null
                              ? RevitLandscapePlugin.Core.Tolerance.SoilClasses.DisplayName(soil.SoilClass) : null, null, SoilFlag("soil_type")),
                    Value(soil != null ? N(soil.PH, "0.0") : null, null, SoilFlag("soil_ph")),
                    Value(N(soil?.SalinityEceDsPerM, "0.0#"), "dS/m", SoilFlag("soil_salinity"),
                          soil?.Layers != null && soil.Layers.Any(l => l.IsGypsumSoil) ? "gypsiferous: thresholds + 2 dS/m" : null),
                    Value(N(Entered(soil?.OrganicMatterPercent ?? 0), "0.#"), "%"),
                    Value(soil?.Drainage != null ? Cap(soil.Drainage) : null, null, SoilFlag("drainage")),
                    Value(N(soil?.UsableDepthM, "0.0#"), "m", SoilFlag("soil_depth")),
                    Value(compaction ?? N(bulk, "0.00"), compaction == null && bulk != null ? "g/cm³" : null, SoilFlag("compaction")),
                    Value(N(soil?.AwcMmPerM, "0"), "mm/m"),
                    Value(N(soil?.InfiltrationMmPerH, "0.#"), "mm/h"),
                    Value(soil != null && (soil.NitrogenPpm > 0 || soil.PhosphorusPpm > 0 || soil.PotassiumPpm > 0)
                                      ? Num(soil.NitrogenPpm, "0") + " / " + Num(soil.PhosphorusPpm, "0") + " / " + Num(soil.PotassiumPpm, "0") : null, "ppm")
                }));
        }

        /// <summary>
        /// Upper-cases the first letter and turns underscores after it into spaces, e.g.
        /// "poorly_drained" becomes "Poorly drained"; null and empty strings are returned
        /// unchanged.
        /// </summary>
        private static string Cap(string key) =>
            string.IsNullOrEmpty(key) ? key : key[0].ToString().ToUpperInvariant() + key.Substring(1).Replace('_', ' ');

        private static string ScenarioText(SalinityScenario s)
        {
            // The name with its colon is the first part and is kept apart from the comma-separated
            // details when joined below.
            var parts = new List<string> { s.Name + ":" };
            parts.Add(s.UseDesignProgram
                          ? "irrigation design program"
                          : "rule-based, leaching fraction " + Num(s.TargetLeachingFraction * 100, "0") + " %");
            if (!string.IsNullOrEmpty(s.Method)) parts.Add(s.Method);
            if (s.BlendShare > 0) parts.Add(Num(s.BlendShare * 100, "0") + " % blended with "
                                            + Num(s.BlendWaterEc, "0.#") + " dS/m water");
            // The month is clamped to 1..12 and placed in a fixed year only to obtain its English
            // name, e.g. 10 gives "October" and 0 gives "January".
            if (s.Leaching) parts.Add("leaching irrigation each "
                                      + new DateTime(2001, Math.Max(1, Math.Min(12, s.LeachingMonth)), 1).ToString("MMMM", CultureInfo.InvariantCulture));
            if (s.GypsumTonsPerHa > 0)
                parts.Add(string.Format(CultureInfo.InvariantCulture, "gypsum {0} t/ha every {1} y",
                    Num(s.GypsumTonsPerHa, "0.#"), s.GypsumEveryYears));
            // Yields "Name: detail, detail, ...", e.g. "Base: rule-based, leaching fraction 15 %,
            // gypsum 5 t/ha every 3 y".
            return string.Join(" ", parts.Take(1)) + " " + string.Join(", ", parts.Skip(1));
        }

        /// <summary>
        /// Remedies for the largest groups that lose yield to salt: each lever is simulated on the
        /// group's own input, compared in the last year and ranked by the yield it keeps.
        /// </summary>
        private void SalinityLevers(ReportText.SectionDef section, List<SalinityUnit> units, SalinitySiteRun run)
        {
            var rows = new List<(double Delta, Dictionary<string, object> Row)>();
            // Only groups that have simulation input are considered, and only the four with the
            // most plants.
            foreach (var unit in units.Where(x => x.Input != null)
                                      .OrderByDescending(x => x.PlantIds.Count).Take(4))
            {
                var last = LastYear(unit.Input);
                // A group already at full yield (0.999 or more) whose final root-zone ECe is
                // within its threshold has nothing to gain and is skipped.
                if (Yield(last) >= 0.999 && last.EceRootZone <= unit.Response.EceThreshold) continue;
                // Each lever starts from i.CopyWith(i.Weather) and changes one setting, so levers
                // are judged one at a time against the same baseline.
                var levers = new List<(string, Func<SalinityRunInput, SalinityRunInput>)>
                {
                    ("Raise the leaching fraction to 30 %", i =>
                    {
                        var copy = i.CopyWith(i.Weather);
                        copy.Irrigation = new IrrigationSchedule
                            { Mode = IrrigationMode.RuleBased, TargetLeachingFraction = 0.30, Months = i.Irrigation?.Months };
                        return copy;
                    }),
                    ("A leaching irrigation each October", i =>
                    {
                        var copy = i.CopyWith(i.Weather);
                        // Uses the existing schedule's CloneWithLeaching; if that throws, the try
                        // below drops the lever.
                        copy.Irrigation = i.Irrigation.CloneWithLeaching(new LeachingIrrigation { Month = 10 });
                        return copy;
                    }),
                    ("Blend 30 % of 0.5 dS/m water", i =>
                    {
                        var copy = i.CopyWith(i.Weather);
                        copy.Water = IrrigationWater.Blend(i.Water, new IrrigationWater { EcwDsPerM = 0.5 }, 0.30);
                        return copy;
                    }),
                    ("Gypsum 5 t/ha every 3 years", i =>
                    {
                        var copy = i.CopyWith(i.Weather);
                        // Years 0, 3, …, 27 become applications in years 1, 4, …, 28, which is ten
                        // applications over a fixed 30-year span.
                        copy.Gypsum = Enumerable.Range(0, 30).Where(y => y % 3 == 0)
                                                .Select(y => new GypsumApplication { Year = y + 1, TonsPerHa = 5 }).ToList();
                        return copy;
                    })
                };
                // Switching to drip is offered first, and only when the group does not already use
                // drip (case-insensitive match).
                if (!string.Equals(unit.Method, "drip", StringComparison.OrdinalIgnoreCase))
                    levers.Insert(0, ("Switch to drip", i =>
                    {
                        var copy = i.CopyWith(i.Weather);
                        copy.Method = "drip";
                        return copy;
                    }));
                foreach (var (name, change) in levers)
                {
                    SalinityYear after;
                    // A lever whose simulation throws is left out of the table instead of stopping
                    // the report.
                    try { after = LastYear(change(unit.Input)); }
                    catch { continue; }
                    var delta = Yield(after) - Yield(last);
                    // A lever is listed if it keeps more than half a yield point or lowers final
                    // ECe by more than 0.05 dS/m. For example, yield 0.80 → 0.83 gives delta 0.03,
                    // shown as "+3 pts" with a caution badge; only gains of 0.1 or more get "ok".
                    if (delta <= 0.005 && after.EceRootZone >= last.EceRootZone - 0.05) continue;
                    rows.Add((delta, D(("cells", new List<Dictionary<string, object>>
                    {
                        Cell(name), Cell(unit.Name),
                        Cell(Num(last.EceRootZone, "0.#") + " → " + Num(after.EceRootZone, "0.#"), true),
                        Cell(Num(Yield(last) * 100, "0") + " → " + Num(Yield(after) * 100, "0") + " %", true),
                        Badge(delta >= 0.1 ? "ok" : "caution", (delta >= 0 ? "+" : "") + Num(delta * 100, "0") + " pts")
                    }))));
                }
            }
            // Without any useful lever no sheet is added to the section.
            if (rows.Count == 0) return;
            var columns = new List<Dictionary<string, object>>
            {
                Col("Lever"), Col("Group"), Col(string.Format(CultureInfo.InvariantCulture,
                    "Root-zone ECe, year {0} (dS/m)", run.Scenario.Years), numeric: true), Col("Yield kept from salt", numeric: true),
                Col("Effect")
            };
            // Rows from all groups are ranked together by yield gain, largest first.
            var built = TableSheets(section, columns,
                rows.OrderByDescending(r => r.Delta).Select(r => r.Row).ToList(),
                "Levers ranked by their effect", "No levers");
            // The explanatory note is attached only to the first sheet of the table.
            if (built.Count > 0)
                built[0]["tableNotes"] = InfoBars(new List<(string, string, string)>
                {
                    ("info", "Computed, not generic",
                     "Each lever was simulated on the group's soil, water and climate (normal rainfall) and compared with "
                     + "its scenario in the last year. Combine levers in the Salinity Simulation window to check them together.")
                });

            // Reruns a copy with daily recording off and returns only the final simulated year,
            // which is the year every comparison here uses.
            SalinityYear LastYear(SalinityRunInput input)
            {
                var copy = input.CopyWith(input.Weather);
                copy.RecordDaily = false;
                return SalinityEngine.Run(copy, null).Years.Last();
            }

            // Combined yield kept from salt is the product of both factors, e.g. 0.9 × 0.8 = 0.72,
            // shown as 72 %.
            double Yield(SalinityYear y) => y.RelativeYieldSalt * y.RelativeYieldIon;
        }

        /// <summary>What to do about a salinity finding, by its key.</summary>
        private static string SalinityTodo(string key)
        {
            // The three threshold and leaching keys share one piece of advice; an unknown key gets
            // the generic EC-meter advice.
            switch (key)
            {
                case "approaching":
                case "above":
                case "leaching":
                    return "Add a leaching irrigation before the rains, raise the leaching fraction, or blend with fresher water "
                           + "(compare scenarios in Analyze > Salinity Simulation).";
                case "sodic":
                    return "Apply gypsum and keep the soil surface covered; check infiltration after the first rains.";
                case "foliar":
                    return "Irrigate at night or under the canopy, or switch to drip.";
                case "mortality":
                    return "Leach now, replant with a more tolerant species or cultivar, and check the root zone EC on site.";
                case "growth":
                    return "Expect later first harvests; leach and blend to let the trees catch up.";
                default:
                    return "Check the root zone with an EC meter and adjust the irrigation.";
            }
        }

        /// <summary>The salinity row of the status summary.</summary>
        private Dictionary<string, object> SalinityStatus()
        {
            var run = _in.Salinity;
            if (run == null) return StatusRow("Salinity",
                ReportText.Salinity.Key, "notrun", "Not run",
                "Run Analyze > Salinity Simulation (needs climate data and a water test), then the full report again.");
            var simulated = run.Simulated.ToList();
            // With no simulated group, the message is the first group's skip reason, then the
            // first run note, then a fixed fallback.
            if (simulated.Count == 0)
                return StatusRow("Salinity", ReportText.Salinity.Key,
                    "nodata", "No data", run.Units.Select(u => u.Skipped).FirstOrDefault(s => s != null)
                        ?? run.Notes.FirstOrDefault() ?? "Nothing to simulate.");
            // Index of the final simulated year in the per-year Ece series.
            int last = run.Scenario.Years - 1;
            // A group counts as a problem only when its final-year P50 is strictly above its
            // threshold; the message sums plant IDs across those groups to count trees.
            var over = simulated.Where(u => u.Result.Ece[last].P50 > u.Response.EceThreshold).ToList();
            if (over.Count > 0)
                return StatusRow("Salinity", ReportText.Salinity.Key, "problem", "Problem",
                    string.Format(CultureInfo.InvariantCulture, "{0} above their salinity threshold by year {1}.",
                        Plural(over.Sum(u => u.PlantIds.Count), "tree"), run.Scenario.Years));
            // Reached only when no group is over, so this counts groups at 80 % of their threshold
            // or more, e.g. 3.2 dS/m or more against a 4 dS/m threshold.
            int approaching = simulated.Count(u => u.Result.Ece[last].P50 >= 0.8 * u.Response.EceThreshold);
            if (approaching > 0) return StatusRow("Salinity", ReportText.Salinity.Key,
                "attention", "Attention", Plural(approaching, "group") + " approaching the threshold.");
            return StatusRow("Salinity", ReportText.Salinity.Key,
                "ok", "OK", string.Format(CultureInfo.InvariantCulture,
                    "Root zone stays below every threshold for {0} years.", run.Scenario.Years));
        }

        /// <summary>
        /// A3 sheets hold more rows: 6 soil and 9 water instead of 4 and 6.
        /// </summary>
        private int SoilRowsPerSheet => _a3 ? 6 : 4;
        private int WaterRowsPerSheet => _a3 ? 9 : 6;

        /// <summary>
        /// The site data section: soil rows, irrigation water rows and climate. With at most two
        /// rows of each they share one sheet; otherwise soil and water run on their own sheets.
        /// </summary>
        private void BuildSiteData()
        {
            var section = ReportText.SiteData;
            // A missing zone list is treated as empty, so the section still builds and can mark
            // itself as having no zones.
            var zones = _in.SiteZones ?? new List<ReportSiteZone>();
            var soilRows = zones.Select(SoilRow).ToList();
            var waterRows = WaterRows(zones);
            var climate = ClimateItems();
            var legend = "Coloured values are outside what the plants of the zone tolerate (the worst plant, "
                         + "from the Tolerance analysis). Water ions the plant data has no tolerance for (SAR, chloride, "
                         + "boron, bicarbonate, nitrate, pH) are compared with the FAO-29 irrigation water guidelines. "
                         + "TDS is estimated from EC (640 mg/L per dS/m up to 5 dS/m, 800 above, FAO-48); an EC worked out "
                         + "from TDS alone is shown as a range - measure EC directly. The SAR cell notes the FAO-29 "
                         + "infiltration hazard (SAR with ECw).";

            // With two or fewer soil rows and two or fewer water rows, everything goes on a single
            // sheet, and noZones lets the sheet show its empty state.
            if (soilRows.Count <= 2 && waterRows.Count <= 2)
            {
                var s = Sheet(section, "sitedata", wide: true, heading: "Soil, water and climate");
                s["soil"] = soilRows;
                s["water"] = waterRows;
                s["climate"] = climate;
                s["climateChart"] = SwingChart();
                s["legend"] = legend;
                s["noZones"] = zones.Count == 0;
                return;
            }
            // Larger inputs are split into chunks; climate data and its chart appear only on the
            // first soil sheet, while every sheet repeats the legend.
            var soilSheets = Chunk(soilRows, SoilRowsPerSheet);
            for (int i = 0; i < soilSheets.Count; i++)
            {
                var s = Sheet(section, "sitedata", wide: true,
                    heading: i == 0 ? "Soil" : "Soil · continued");
                s["soil"] = soilSheets[i];
                if (i == 0) { s["climate"] = climate; s["climateChart"] = SwingChart(); }
                s["legend"] = legend;
            }
            var waterSheets = Chunk(waterRows, WaterRowsPerSheet);
            for (int i = 0; i < waterSheets.Count; i++)
            {
                var s = Sheet(section, "sitedata", wide: true,
                    heading: i == 0 ? "Irrigation water" : "Irrigation water · continued");
                s["water"] = waterSheets[i];
                // Marks a water sheet whose chunk holds no rows, so the sheet can show that state
                // instead of an empty table.
                s["waterEmpty"] = waterSheets[i].Count == 0;
                s["legend"] = legend;
            }
        }
    }
}
