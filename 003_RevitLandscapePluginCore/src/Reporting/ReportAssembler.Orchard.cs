/*
 * Builds the orchard section of the report when the Orchard flag is set. It takes the row blocks
 * that hold at least one in-scope plant and collects per-instance results from the inputs: applied
 * water, net nitrogen, maintenance hours, sun hours and salinity. From these it makes per-hectare
 * headline stats and one table row per block, with a dash wherever a result is missing. The rows
 * go to TableSheets, and the first sheet gets the headline stats and three notes placed ahead of
 * any notes it already has. CanopyClosure fills the crown-closure column by stepping a growth
 * model year by year.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HandlebarsDotNet;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Maintenance;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Nutrient;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Core.Solar;
using RevitLandscapePlugin.Core.Water;

namespace RevitLandscapePlugin.Core.Reporting
{
    public sealed partial class ReportAssembler
    {
        private void BuildOrchard()
        {
            if (!Orchard) return;
            EnsureRows();
            var design = ReportText.Design;
            var inScope = new HashSet<int>(Plants.Select(p => p.Id));
            // A block stays if any of its trees is in scope. Its full area still counts, but
            // out-of-scope trees are left out of counts and sums.
            var blocks = _rowBlocks.Where(b => b.Ids.Any(inScope.Contains)).ToList();
            if (blocks.Count == 0) return;

            // Values are summed over every water-year entry and stay in litres. The later /1000
            // and 0.001 scale turn them into m³.
            var waterM3 = new Dictionary<int, double>();
            if (_in.WaterYear != null)
                foreach (var w in _in.WaterYear)
                    foreach (var d in w.PerInstance)
                        waterM3[d.InstanceId] = waterM3.TryGetValue(d.InstanceId, out var s)
                            ? s + d.AppliedWaterLiters : d.AppliedWaterLiters;
            // Weekly grams become kilograms per year, e.g. 100 g/week × 52 / 1000 = 5.2 kg.
            var nKgYear = _in.Nutrient?.Results.ToDictionary(r => r.InstanceId,
                r => r.NetNitrogenGramsPerWeek * 52.0 / 1000.0) ?? new Dictionary<int, double>();
            var hours = _in.Maintenance?.Result?.AnnualHoursByInstance ?? new Dictionary<int, double>();
            // When an instance has several shadow results, only the first is used.
            var sun = _in.Shadow?.Results
                ?.GroupBy(r => r.InstanceId)
                .ToDictionary(g => g.Key, g => g.First().ReceivedSunHours) ?? new Dictionary<int, double>();
            // Checks every id in the block, in scope or not, so that a dash is shown only when no
            // tree has a value.
            bool Has(RowBlock b, IDictionary<int, double> values) => b.Ids.Any(values.ContainsKey);
            // Sums the in-scope values, multiplies by scale and divides by the block's hectares.
            // For example, 2000 m² is 0.2 ha, and 30,000 L × 0.001 = 30 m³, giving 150 m³/ha. A
            // zero-area block gives 0.
            double PerHectare(RowBlock b, IDictionary<int, double> values, double scale)
            {
                double ha = b.AreaM2 / 10000.0;
                double sum = b.Ids.Where(inScope.Contains).Sum(i => values.TryGetValue(i, out var v) ? v : 0.0) * scale;
                return ha > 0 ? sum / ha : 0.0;
            }

            double totalHa = blocks.Sum(b => b.AreaM2) / 10000.0;
            int totalTrees = blocks.Sum(b => b.Ids.Count(inScope.Contains));
            // Headline figures are null when there is no area or no data, and then show a dash
            // with no unit.
            double? waterHa = totalHa > 0 && waterM3.Count > 0 ? waterM3.Where(kv => inScope.Contains(kv.Key)).Sum(kv => kv.Value) / 1000.0 / totalHa : (double?)null;
            double? hoursHa = totalHa > 0 && hours.Count > 0 ? hours.Where(kv => inScope.Contains(kv.Key)).Sum(kv => kv.Value) / totalHa : (double?)null;
            var headline = Stats(
                (Num(totalHa), "ha", "Planted area (blocks)", null),
                (Num(totalHa > 0 ? totalTrees / totalHa : 0.0, "0"), "trees/ha", "Density", null),
                (waterHa is { } wh ? Group(wh) : "—", waterHa is not null ? "m³/ha/yr" : null, "Irrigation water", null),
                (hoursHa is { } hh ? Num(hh, "0") : "—", hoursHa is not null ? "h/ha/yr" : null, "Work", null));
            var columns = new List<Dictionary<string, object>>
            {
                Col("Block"), Col("Trees", right: true), Col("Area (ha)", right: true), Col("Spacing (m)", right: true),
                Col("Rows"), Col("Crowns close"), Col("Water (m³/ha/yr)", right: true), Col("N (kg/ha/yr)", right: true),
                Col("Work (h/ha/yr)", right: true), Col("Sun (h/day)", right: true), Col("Root-zone ECe", right: true)
            };
            var rows = new List<Dictionary<string, object>>();
            foreach (var block in blocks)
            {
                // This list is never empty, because every kept block has an in-scope tree. The
                // first tree's context supplies the species for crown closure.
                var ids = block.Ids.Where(inScope.Contains).ToList();
                var site = _contextById[ids[0]];
                var sunHours = ids.Where(sun.ContainsKey).Select(i => sun[i]).ToList();
                // Takes the median (P50) of the last ECe entry for each salinity unit that touches
                // the block, and averages them below.
                var ece = _in.Salinity?.Simulated.Where(u => u.PlantIds.Any(ids.Contains))
                    .Select(u => u.Result.Ece[u.Result.Ece.Count - 1].P50).ToList();
                rows.Add(D(("cells", new List<Dictionary<string, object>>
                {
                    Cell($"S{block.Index} · {block.Name}"),
                    Cell(ids.Count.ToString(CultureInfo.InvariantCulture), right: true),
                    Cell(block.AreaM2 > 0 && block.AreaM2 < 50 ? "<0.01" : Num(block.AreaM2 / 10000.0), right: true),
                    Cell(block.RowSpacingM > 0 ? Num(block.RowSpacingM, "0.#") + " x " + Num(block.InRowSpacingM, "0.#") : Num(block.InRowSpacingM, "0.#"), right: true),
                    Cell($"{block.Rows} · {block.RowDirection}"),
                    Cell(CanopyClosure(site.SpeciesId, block, ids.Average(i => _contextById[i].AgeAt(_in.YearOffset)))),
                    Cell(Has(block, waterM3) ? Group(PerHectare(block, waterM3, 0.001)) : "—", right: true),
                    Cell(Has(block, nKgYear) ? Num(PerHectare(block, nKgYear, 1.0), "0") : "—", right: true),
                    Cell(Has(block, hours) ? Num(PerHectare(block, hours, 1.0), "0") : "—", right: true),
                    Cell(sunHours.Count > 0 ? Num(sunHours.Average(), "0.#") : "—", right: true),
                    Cell(ece is { Count: > 0 } ? Num(ece.Average(), "0.#") + " dS/m" : "—", right: true)
                })));
            }
            var sheets = TableSheets(design, columns, rows, "Orchard blocks and results per hectare",
                "No blocks", "No trees to group.", null, 8);
            // With no sheet there is nowhere to put the headline stats or notes.
            if (sheets.Count == 0) return;
            sheets[0]["tableStats"] = headline;
            var notes = new List<(string, string, string)>
            {
                ("info", "Blocks and tree numbers", "A block is one species in one soil zone. Trees are numbered by block (S), row (R) and position in the row (T): row 1 is the southern (or western) row, tree 1 the western (or southern) end. S2 · R12-T05 is the 5th tree of the 12th row of block 2."),
                ("info", "Crowns close", "The age at which mature crowns meet along the row (a hedgerow) and across the rows (the alley closes) with the library growth curve; plan pruning or wider spacing before then."),
                ("info", "Row direction", "N-S rows share the sun evenly between both sides of the row; E-W rows leave their north side in shade for much of the year.")
            };
            // These notes go before any notes the sheet already has.
            if (sheets[0].ContainsKey("tableNotes") && sheets[0]["tableNotes"] is List<Dictionary<string, object>> first)
                first.InsertRange(0, InfoBars(notes));
            else sheets[0]["tableNotes"] = InfoBars(notes);
        }

        /// <summary>
        /// Steps through ages 0 to 60 and stops once both closures are found. Closure is the first
        /// age whose foliage width reaches the spacing. An age at or below ageNow reads "already",
        /// and one never reached reads "never". For example, with in-row closure at age 7,
        /// across-row closure at age 12 and ageNow 9.5, the result is "in row: already; across: age
        /// 12".
        /// </summary>
        private string CanopyClosure(string speciesId, RowBlock bag, double ageNow)
        {
            string When(int? age) => age is { } a
                ? (a <= ageNow ? "already" : $"age {age}")
                : "never";
            // If there is no library or the species is unknown, the cell shows a dash.
            var species = _in.Library?.Contains(speciesId) == true ? _in.Library.Get(speciesId) : null;
            if (species == null) return "—";
            int? inRow = null, across = null;
            for (int age = 0; age <= 60 && (inRow is null || across is null); age++)
            {
                double width = GrowthModel.Compute(species, age).FoliageWidthM;
                if (inRow is null && width >= bag.InRowSpacingM) inRow = age;
                // Across-row closure is checked only when the block has a row spacing.
                if (across is null && bag.RowSpacingM > 0 && width >= bag.RowSpacingM) across = age;
            }
            return "in row: " + When(inRow) + (bag.RowSpacingM > 0 ? "; across: " + When(across) : "");
        }
    }
}
