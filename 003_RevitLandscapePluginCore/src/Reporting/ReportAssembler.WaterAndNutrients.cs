/*
 * Turns the weekly water results and the nutrient report into sheet contexts for the report
 * templates. BuildWater folds each week's per-plant figures into yearly totals and single-week
 * peaks per instance. It then builds stat badges, map sheets, two SVG charts and a grouped plant
 * table, and opens extra table sheets when the rows exceed one page. BuildNutrients filters and
 * sorts the nutrient results, sums their nitrogen, builds maps and a grouped table, and passes the
 * last table sheet on to BuildMinerals. When its input is missing, each section is handed to
 * NotRun instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Nutrient;
using RevitLandscapePlugin.Core.Water;

namespace RevitLandscapePlugin.Core.Reporting
{
    /// <summary>
    /// Builds the template contexts from the analysis results. Everything here is pure data
    /// work; the markup is the templates' business.
    /// </summary>
    public sealed partial class ReportAssembler
    {
        // ============================================================================ water

        private void BuildWater()
        {
            var s = ReportText.Water;
            var year = _in.WaterYear;
            // A null or empty year ends the section here, which also keeps weekly.Max() below from
            // throwing on an empty sequence.
            if (year == null || year.Count == 0)
            {
                NotRun(s);
                return;
            }

            // annual holds each instance's summed litres over all weeks, and peak holds its
            // largest single week. For example, weeks of 10, 30 and 20 L give annual 60 and peak
            // 30.
            var annual = new Dictionary<int, double>();
            var peak = new Dictionary<int, double>();
            foreach (var w in year)
            {
                foreach (var r in w.PerInstance)
                {
                    annual[r.InstanceId] = (annual.TryGetValue(r.InstanceId, out var a) ? a : 0.0)
                        + r.AppliedWaterLiters;
                    peak[r.InstanceId] = Math.Max(peak.TryGetValue(r.InstanceId, out var p) ? p : 0.0,
                        r.AppliedWaterLiters);
                }
            }

            // weekly keeps the same order as year, so an index into it is also an index into year.
            var weekly = year.Select(w => w.SiteTotalAppliedWaterLiters).ToArray();
            // On a tie, IndexOf returns the first week that reaches the maximum. Its index is used
            // to read that week's own WeekIndex for the badge label.
            var wettest = Array.IndexOf(weekly, weekly.Max());
            var yearTotal = weekly.Sum();

            // Efficiency is stored as a fraction and shown as a whole percentage, so 0.85 becomes
            // "85". A blank climate name is shown as a dash.
            var stats = Stats(
                (Group(weekly.Max()), "L", $"Peak week (week {year[wettest].WeekIndex})", null),
                (Group(yearTotal), "L", "Applied over the year", null),
                (Num(_in.IrrigationEfficiency * 100, "0"), "%", "Irrigation efficiency", null),
                (string.IsNullOrWhiteSpace(_in.ClimateName) ? "—" : _in.ClimateName, null, "Climate data", null));

            var maps = new List<ReportImage>();
            maps.AddRange(PresentPrefix("water_demand_"));
            maps.AddRange(PresentPrefix("water_uptake_"));

            var explain = new List<string>
            {
                "Demand is reference evapotranspiration (ET0) times a crop coefficient (Kc). "
                    + "On a field, Kc blends the grass and the crowns above it by how much sun "
                    + "the crowns intercept.",
                "Uptake shows where the roots take the water from. Where root zones overlap the "
                    + "draws add up, so those spots dry out first.",
                "1 mm of water over 1 m² is 1 litre.",
            };
            var notes = new List<(string, string, string)>
            {
                ("info", "Plants inside a field",
                    "For plants standing in a turf field the water figure comes from the field's "
                    + "energy balance, not from the species' stated litres per week."),
            };
            // The climate summary goes first and takes the warn tone when any warning exists. Each
            // warning is then appended after the fixed field note.
            if (_in.Climate != null)
            {
                notes.Insert(0, (_in.Climate.Warnings.Count > 0 ? "warn" : "info",
                    "Climate data", _in.Climate.Describe()));
                foreach (var w in _in.Climate.Warnings) notes.Add(("warn", "Climate data warning", w));
            }

            // The badges sit above the first map rather than standing alone on their own sheet
            if (maps.Count > 0)
                MapSheets(s, maps, "Water maps", (p, _) => D(
                    ("stats", p == 0 ? stats : null),
                    ("notes", p == 0 ? InfoBars(notes) : null),
                    ("explain", explain)));

            // Only weeks whose WeekIndex % 4 == 1 (1, 5, 9, …) get an axis label. The rest get
            // empty strings, so the list still has one entry per bar.
            var weeks = year.Select(w => w.WeekIndex % 4 == 1 ? w.WeekIndex.ToString(CultureInfo.InvariantCulture) : "").ToList();
            var demand = SvgCharts.Bars(weeks, weekly, "#1e6fd9", 1);
            var climate = SvgCharts.Lines(weeks,
                new List<double[]>
                {
                    year.Select(w => w.Et0Mm).ToArray(),
                    year.Select(w => w.RainfallMm).ToArray(),
                },
                new[] { "#e8710a", "#0b4fa8" });

            // The chart sheet shows a preview of the table: 10 rows on A3 and 6 otherwise.
            int rowsPerSheet = _a3 ? 10 : 6;

            var charts = Sheet(s, "charts", true, "Water through the year");
            charts["stats"] = stats;
            charts["charts"] = new List<Dictionary<string, object>>
            {
                D(("title", "Water applied per week"), ("unit", "litres"), ("svg", demand),
                  ("key", new List<Dictionary<string, object>>
                      { D(("color", "#1e6fd9"), ("label", "Site total")) })),
                D(("title", "Evapotranspiration and rain"), ("unit", "mm per week"), ("svg", climate),
                  ("key", new List<Dictionary<string, object>>
                      { D(("color", "#e8710a"), ("label", "ET0")),
                        D(("color", "#0b4fa8"), ("label", "Rainfall")) })),
            };

            // DefaultIfEmpty keeps Max from throwing when no plant has a result. A zero maximum
            // then makes the share column show a dash rather than divide by zero.
            double maxAnnual = annual.Values.DefaultIfEmpty(0).Max();
            var cols = new List<Dictionary<string, object>>
            {
                Col("Plant"), Col("Applied over the year (L)", true),
                Col("Share of the highest (%)", true), Col("Peak week (L)", true),
            };
            // Only instances known to _byId are listed, largest yearly total first. Rows are
            // merged by species and age, and each cell shows the range across the group. The share
            // is relative to the top plant, so 300 L against a 600 L maximum gives 50.
            var body = GroupedRows(annual.Where(kv => _byId.ContainsKey(kv.Key))
                    .OrderByDescending(kv => kv.Value),
                kv => SpeciesOf(kv.Key) + "|" + AgeText(kv.Key),
                g => new List<Dictionary<string, object>>
                {
                    Cell(GroupName(g.Select(kv => kv.Key).ToList())),
                    Cell(Range(g.Select(kv => kv.Value), Group), true),
                    Cell(maxAnnual > 0 ? Range(g.Select(kv => kv.Value / maxAnnual * 100), v => Num(v, "0")) : "—", true),
                    Cell(Range(g.Select(kv => peak[kv.Key]), Group), true),
                });
            charts["columns"] = cols;
            // Only the first rowsPerSheet grouped rows appear under the charts.
            charts["rows"] = body.Take(rowsPerSheet).ToList();
            charts["emptyTitle"] = "No water results";
            charts["emptyText"] = "No plant has a water result.";

            // When the preview cannot hold all rows, the full table is also laid out on its own
            // sheets through TableSheets.
            if (body.Count > rowsPerSheet)
                NoteCombined(TableSheets(s, cols, body, "All plants", "No water results",
                    "No plant has a water result."));
        }

        // ============================================================================ nutrients

        private void BuildNutrients()
        {
            var s = ReportText.Nutrients;
            var report = _in.Nutrient;
            if (report == null)
            {
                NotRun(s);
                return;
            }

            // Results for instances missing from _byId are dropped before sorting by label,
            // ignoring case. The totals below count only the kept plants.
            var results = report.Results.Where(r => _byId.ContainsKey(r.InstanceId))
                .OrderBy(r => LabelOf(r.InstanceId), StringComparer.OrdinalIgnoreCase).ToList();
            double gross = results.Sum(r => r.GrossNitrogenGramsPerWeek);
            double net = results.Sum(r => r.NetNitrogenGramsPerWeek);

            var stats = Stats(
                (Group(gross), "g/wk", "Gross nitrogen need", null),
                (Group(net), "g/wk", "Net to apply", null),
                (results.Count.ToString(CultureInfo.InvariantCulture), null, "Plants rated", null));

            var maps = new List<ReportImage>();
            maps.AddRange(PresentPrefix("nitrogen_"));
            maps.AddRange(PresentPrefix("competition_"));

            // Each site advisory becomes a warning bar.
            var notes = report.SiteAdvisories
                .Select(a => ("warn", "Site advisory", a)).ToList();
            var explain = new List<string>
            {
                "Each plant's yearly nitrogen need comes from its species and canopy area, scaled "
                    + "by its age, and is spread over its root zone.",
                "Credits from the soil test and the irrigation water are subtracted to give the net "
                    + "amount to apply.",
                "Root competition counts how many root systems reach each spot (the ground layer "
                    + "counts as 1).",
            };
            // The advisories belong above the first map, on the sheet that carries the badges;
            // they are not put up on their own a second time.
            if (maps.Count > 0)
                MapSheets(s, maps, "Nutrient maps", (p, _) => D(
                    ("stats", p == 0 ? stats : null),
                    ("notes", p == 0 ? InfoBars(notes) : null),
                    ("explain", explain)));

            var cols = new List<Dictionary<string, object>>
            {
                Col("Plant"), Col("Canopy (m²)", true), Col("Gross N (g/wk)", true),
                Col("Soil credit (g/wk)", true), Col("Water credit (g/wk)", true),
                Col("Net N (g/wk)", true),
            };
            // The zone name is part of the grouping key, with null treated as empty. Plants of the
            // same species and age in different zones therefore stay on separate rows.
            var body = GroupedRows(results, r => SpeciesOf(r.InstanceId) + "|" + AgeText(r.InstanceId) + "|" + (r.ZoneName ?? ""),
                g => new List<Dictionary<string, object>>
                {
                    Cell(GroupName(g.Select(r => r.InstanceId).ToList())),
                    Cell(Range(g.Select(r => r.CanopyAreaM2), v => Num(v, "0.#")), true),
                    Cell(Range(g.Select(r => r.GrossNitrogenGramsPerWeek), v => Num(v, "0.#")), true),
                    Cell(Range(g.Select(r => r.SoilCreditGramsPerWeek), v => Num(v, "0.#")), true),
                    Cell(Range(g.Select(r => r.WaterCreditGramsPerWeek), v => Num(v, "0.#")), true),
                    Cell(Range(g.Select(r => r.NetNitrogenGramsPerWeek), v => Num(v, "0.#")), true),
                });

            // The advisories are written out once, not repeated beside every run of sheets
            var sheets = TableSheets(s, cols, body, "Per-plant nitrogen", "No nutrient results",
                "No plant has a nutrient result.");
            NoteCombined(sheets);
            // Without a map sheet to carry them, the advisories go on the first table sheet
            // instead. This happens only when there are advisories and at least one sheet exists.
            if (maps.Count == 0 && notes.Count > 0 && sheets.Count > 0)
                sheets[0]["notes"] = InfoBars(notes);

            // BuildMinerals receives the last nitrogen table sheet, or null when TableSheets
            // produced none.
            BuildMinerals(s, results, sheets.Count > 0 ? sheets[sheets.Count - 1] : null);
        }

        /// <summary>
        /// Pairs each mineral status with a badge tone and its label. Any status not listed here,
        /// including ones added to the enum later, falls through to the no-data badge.
        /// </summary>
        private static (string tone, string text) MineralBadge(MineralStatus status)
        {
            switch (status)
            {
                case MineralStatus.Adequate: return ("ok", "Adequate");
                case MineralStatus.Watch: return ("marginal", "Watch");
                case MineralStatus.LikelyShort: return ("problem", "Likely short");
                default: return ("nodata", "No data");
            }
        }
    }
}
