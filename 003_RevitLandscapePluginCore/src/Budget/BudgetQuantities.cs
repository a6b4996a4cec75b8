/*
 * Turns a plant list, optional site outlines and a maintenance schedule into the quantities a
 * budget is priced from, without keeping any state between calls. Establishment groups the new
 * plants, fills figures the catalogue lacks with defaults and flags each default, then measures
 * site area, perimeter and row length. Year adds the scheduled operations up by task and month,
 * spreads hand-pollination hours over receptive months, and copies water, fertiliser, yield and
 * plant counts into one YearQuantities.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Maintenance;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Pollination;

namespace RevitLandscapePlugin.Core.Budget
{
    /// <summary>The quantities a budget is priced from: the establishment of the planting
    /// (plant groups, site area, perimeter and row length) and the yearly operations.
    /// </summary>
    public static class BudgetQuantities
    {
        /// <summary>
        /// Default planting labour, hours per tree, by planting height band. It is used
        /// when the catalogue entry gives no figure: up to 1 m a quarter of an hour,
        /// up to 2.5 m half an hour, and above that an hour and a half.
        /// </summary>
        public static double DefaultPlantingHours(double heightM)
        {
            // Band edges are inclusive: 1.0 m gives 0.25 h, 2.5 m gives 0.5 h and 2.6 m gives 1.5
            // h.
            return heightM <= 1 ? 0.25 : heightM <= 2.5 ? 0.5 : 1.5;
        }

        /// <summary>The size label associated with a plant species.</summary>
        public static string SizeOf(PlantSpeciesData s)
        {
            // A null species, a null trunk or a height of zero or less falls back to the text
            // label; 1.5 m formats as "1.5 m".
            return s?.Trunk?.HeightAtPlantingM > 0
                ? s.Trunk.HeightAtPlantingM.ToString("0.##", CultureInfo.InvariantCulture) + " m"
                : "nursery size";
        }

        /// <summary>True when the associated species is classified as a tree.</summary>
        public static bool IsTree(PlantSpeciesData s)
        {
            string t = (s?.Type ?? string.Empty).ToLowerInvariant();
            // Matching is by lowercase substring, so "Fan Palm" counts as a tree; an empty or
            // missing type, including a null species, also counts as a tree.
            return t.Contains("tree") || t.Contains("palm") || t.Contains("conifer") || t.Length == 0;
        }

        /// <summary>Establishment quantities (planting, soil, site area, site perimeter).</summary>
        public static EstablishmentQuantities Establishment(System.Collections.Generic.IReadOnlyList<BudgetPlant> plants,
                                                            System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<PointXY>> siteOutlines)
        {
            var q = new EstablishmentQuantities();
            // Existing plants are only counted here; the grouping below leaves them out, along
            // with plants that have no species.
            q.ExistingPlants = plants.Count(p => p.Existing);
            // The key pairs species id with the hedge flag, so one species planted both as hedge
            // and free-standing yields two groups.
            foreach (var g in plants.Where(p => p.Species != null && !p.Existing).GroupBy(p => (p.Species.Id, p.Hedge)))
            {
                PlantSpeciesData s = g.First().Species;
                // A missing planting height is taken as 1 m, which drives both the catalogue
                // lookup and the 0.25 h default.
                double h = s.Trunk?.HeightAtPlantingM ?? 1.0;
                double? labour = CareData.ForHeight(s.Care?.PlantingHoursBySize, h);
                // The emitter count comes from the youngest age entry.
                double? emitters = s.Care?.EmittersByAge?.OrderBy(a => a.AgeYears).FirstOrDefault()?.Count;
                q.Plants.Add(new PlantGroup
                {
                    SpeciesId = s.Id,
                    Name = s.CommonName ?? s.Id,
                    Size = SizeOf(s),
                    Count = g.Count(),
                    Hedge = g.Key.Item2,
                    Tree = IsTree(s),
                    Pollinizer = PollinationAnalyzer.RoleOf(s).Role == PollinationRole.Source,
                    PlantingHours = labour ?? DefaultPlantingHours(h),
                    PlantingHoursDefault = !labour.HasValue,
                    Emitters = emitters ?? (IsTree(s) ? 2 : 1),
                    EmittersDefault = !emitters.HasValue,
                    MortalityYear1Percent = s.Care?.MortalityYear1Percent,
                    MortalityLaterPercent = s.Care?.MortalityLaterPercent,
                });
            }
            // A null outline list counts as none, and outlines with fewer than three points are
            // dropped.
            var outlines = (siteOutlines ?? new System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<PointXY>>()).Where(o => o.Count >= 3).ToList();
            if (outlines.Count > 0)
            {
                q.SiteAreaM2 = outlines.Sum(o => PolygonGeometry.AbsoluteArea(o));
                // The modulo closes each ring by joining the last vertex back to the first.
                q.PerimeterM = outlines.Sum(o => Enumerable.Range(0, o.Count).Sum(i => Dist(o[i], o[(i + 1) % o.Count])));
            }
            else if (plants.Count > 0)
            {
                // With no usable outline, the site is the bounding box of all plants padded by 10
                // m per axis: a spread of 20 by 5 m gives 30 × 15 = 450 m² and a 90 m perimeter.
                double w = plants.Max(p => p.X) - plants.Min(p => p.X) + 10;
                double h2 = plants.Max(p => p.Y) - plants.Min(p => p.Y) + 10;
                q.SiteAreaM2 = w * h2;
                q.PerimeterM = 2 * (w + h2);
                q.SiteAreaEstimated = q.PerimeterEstimated = true;
            }
            // Hedge plants are left out of the row measurement.
            q.RowLengthM = RowLength(plants.Where(p => !p.Hedge).ToList());
            return q;
        }

        /// <summary>Total row length in metres, measured along the detected grid.</summary>
        public static double RowLength(System.Collections.Generic.IReadOnlyList<BudgetPlant> plants)
        {
            if (plants.Count == 0) return 0;
            // A single plant has no grid to detect, so it is given a nominal 1 m.
            if (plants.Count == 1) return 1;
            PlantingGrid grid = PlantingGrid.Detect(plants.Select(p => new PollinationPlant { Id = p.Id, X = p.X, Y = p.Y }).ToList());
            // One run per occupied row: the span of its columns, counted inclusively,
            // times the tree spacing.
            return grid.Cells.GroupBy(c => c.Value.row).Sum(r =>
                (r.Max(c => c.Value.col) - r.Min(c => c.Value.col) + 1) * grid.TreeSpacingM);
        }

        /// <summary>Yearly operating quantities: labour and machinery by task and month,
        /// treatments, hand pollination, water, fertiliser, yield and plant counts.</summary>
        public static YearQuantities Year(int year, System.Collections.Generic.IReadOnlyList<BudgetPlant> plants,
                                          MaintenanceScheduleResult schedule,
                                          double waterM3, double[] waterByMonth,
                                          System.Collections.Generic.IDictionary<string, double> fertilizerKg,
                                          System.Collections.Generic.IEnumerable<int> fertilizerMonths,
                                          double yieldKg)
        {
            // A null monthly water array becomes twelve zeros.
            var q = new YearQuantities
            {
                Year = year,
                WaterM3 = waterM3,
                WaterM3ByMonth = waterByMonth ?? new double[12],
                YieldKg = yieldKg,
                Trees = plants.Count(p => IsTree(p.Species)),
            };
            foreach (ScheduledOperation op in schedule?.Operations ?? new System.Collections.Generic.List<ScheduledOperation>())
            {
                // Task names are lowercased, so "Pruning" and "pruning" add into one key, and
                // blank names fall under "other".
                string type = string.IsNullOrWhiteSpace(op.OperationName) ? "other" : op.OperationName.ToLowerInvariant();
                q.LaborHoursByTask.TryGetValue(type, out double h);
                q.LaborHoursByTask[type] = h + op.Hours;
                if (!q.LaborHoursByTaskAndMonth.TryGetValue(type, out double[] byMonth))
                    q.LaborHoursByTaskAndMonth[type] = byMonth = new double[12];
                // Months are 1 to 12 and index the arrays at month minus one.
                byMonth[op.Month - 1] += op.Hours;
                q.LaborHoursByMonth[op.Month - 1] += op.Hours;
                q.MachineHours += op.MachineryHours;
                q.MachineHoursByMonth[op.Month - 1] += op.MachineryHours;
            }
            // Treatments counts distinct months with a spray or protection operation, so two
            // sprays in March count once.
            var treatments = (schedule?.Operations ?? new System.Collections.Generic.List<ScheduledOperation>())
                .Where(o => (o.OperationName ?? string.Empty).IndexOf("spray", StringComparison.OrdinalIgnoreCase) >= 0
                         || (o.OperationName ?? string.Empty).IndexOf("protection", StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(o => o.Month).Distinct().OrderBy(m => m).ToList();
            q.Treatments = treatments.Count;
            q.TreatmentMonths = treatments;
            // A plant takes part once AgeAtStart + year is non-negative: an AgeAtStart of -2
            // contributes from year 2 on.
            foreach (var g in plants.Where(p => p.Species?.Care?.HandPollinationPasses > 0 && p.AgeAtStart + year >= 0).GroupBy(p => p.Species.Id))
            {
                PlantSpeciesData s = g.First().Species;
                // A quarter hour per pass per plant: 3 passes on 8 plants give 6 h.
                double hours = (s.Care.HandPollinationPasses ?? 0) * g.Count() * 0.25;
                List<int> monthsNeeded = PollinationAnalyzer.ReceptiveMonths(s, out _);
                // A species with no receptive months has its hours put in April.
                if (monthsNeeded.Count == 0) monthsNeeded = new List<int> { 4 };
                q.LaborHoursByTask.TryGetValue("hand pollination", out double prior);
                q.LaborHoursByTask["hand pollination"] = prior + hours;
                if (!q.LaborHoursByTaskAndMonth.TryGetValue("hand pollination", out double[] byMonth))
                    q.LaborHoursByTaskAndMonth["hand pollination"] = byMonth = new double[12];
                // Hours are split evenly over the months: 6 h over April and May adds 3 h to each.
                foreach (int m in monthsNeeded) { byMonth[m - 1] += hours / monthsNeeded.Count; q.LaborHoursByMonth[m - 1] += hours / monthsNeeded.Count; }
            }
            foreach (var kv in fertilizerKg ?? new System.Collections.Generic.Dictionary<string, double>()) q.FertilizerKg[kv.Key] = kv.Value;
            q.FertilizerMonths = (fertilizerMonths ?? Enumerable.Empty<int>()).ToList();
            // Plant counts keyed by species and planting size.
            foreach (var g in plants.Where(p => p.Species != null).GroupBy(p => "plant:" + p.Species.Id + ":" + SizeOf(p.Species)))
                q.PlantsByGroupKey[g.Key] = g.Count();
            return q;
        }

        private static double Dist(PointXY a, PointXY b)
        {
            // Straight-line distance in the plan, in the same units as the points.
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }
    }
}
