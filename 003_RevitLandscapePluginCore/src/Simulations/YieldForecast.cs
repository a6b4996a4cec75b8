/*
 * Estimates fruit yield per plant and season, starting from the potential yield on the species'
 * age curve. That potential is scaled by pollination, frost and water factors, then optionally
 * corrected per block from field-logged harvests. YieldFactors holds the linear coefficients, and
 * Run builds one TreeYield row per plant and season. The calibration step then rewrites
 * CalibrationFactor on rows that already exist, so it has to follow row building. ByBlock sums the
 * calibrated rows per block and season.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Simulations
{
    /// <summary>Linear response curves of the yield estimate; all editable, honest about being linear.</summary>
    public sealed class YieldFactors
    {
        /// <summary>Pollination factor = A + B * coverage index (clamped to 0..1).</summary>
        public double PollinationA { get; set; } = 0;
        public double PollinationB { get; set; } = 1;

        /// <summary>Frost factor loses this share at frost-resistance class 3 (linearly below).</summary>
        public double FrostLossAtClass3 { get; set; } = 0.5;

        /// <summary>Water factor loses this multiple of the share of months with water deficit.</summary>
        public double WaterSensitivity { get; set; } = 1.0;
    }

    /// <summary>
    /// One plant in one season; YieldKg is recomputed from the factors on each read, so a later
    /// change to CalibrationFactor changes it.
    /// </summary>
    public sealed class TreeYield
    {
        public int PlantId { get; set; }
        public string Label { get; set; }
        public string Block { get; set; }
        public double Season { get; set; }          // years from now
        public double PotentialKg { get; set; }      // ImpactData.YieldCurve by tree age
        public double PollinationFactor { get; set; } = 1;
        public double FrostFactor { get; set; } = 1;
        public double WaterFactor { get; set; } = 1;
        public double CalibrationFactor { get; set; } = 1;
        public double YieldKg => PotentialKg * PollinationFactor * FrostFactor * WaterFactor * CalibrationFactor;
    }

    public sealed class YieldResult
    {
        public SimulationMeta Meta { get; set; } = new SimulationMeta { Name = "Yield forecast", Mode = "estimate", Confidence = "low" };

        public List<TreeYield> Trees { get; set; } = new List<TreeYield>();

        /// <summary>block key -> (calibration factor, number of log records used).</summary>
        public Dictionary<string, (double factor, int records)> Calibration { get; set; } = new Dictionary<string, (double, int)>();

        /// <summary>
        /// Groups rows by block and season, ordered by season then block, and gives each group's
        /// calibrated total and row count.
        /// </summary>
        public IEnumerable<(string block, double season, double totalKg, int trees)> ByBlock()
            => from t in Trees
               group t by (t.Block, t.Season) into g
               orderby g.Key.Season, g.Key.Block
               select (g.Key.Block, g.Key.Season, g.Sum(t => t.YieldKg), g.Count());
    }

    public static class YieldForecast
    {
        /// <param name="coverageIndex">PlantId -> pollinator coverage index (0..1), from the pollination task.</param>
        /// <param name="frostClass">PlantId -> frost-resistance class.</param>
        /// <param name="waterDeficitShare">PlantId -> share of months with water deficit (0..1).</param>
        /// <param name="loggedYields">Field observations (type "yield"); used to calibrate the forecast.</param>
        /// <param name="firstSeasonYear">Calendar year of season 0 - for log data given as dates.</param>
        public static YieldResult Run(
            IReadOnlyList<SimPlant> plants,
            IReadOnlyList<double> seasons,
            Func<int, string> blockOf = null,
            IReadOnlyDictionary<int, double> coverageIndex = null,
            IReadOnlyDictionary<int, int> frostClass = null,
            IReadOnlyDictionary<int, double> waterDeficitShare = null,
            YieldFactors factors = null,
            IEnumerable<FieldEvent> loggedYields = null,
            int firstSeasonYear = 0)
        {
            factors = factors ?? new YieldFactors();
            var result = new YieldResult();

            foreach (var sim in plants)
            {
                var curve = sim.Species?.Impacts?.YieldCurve;
                // Plants without a yield curve are reported as missing and get no rows, so
                // calibration cannot reach them either.
                if (curve == null || curve.Count == 0)
                {
                    result.Meta.MissingField(sim.Name, "potential yield curve by age");
                    continue;
                }

                foreach (var season in seasons)
                {
                    double age = sim.AgeYears + season;
                    if (age < 0) continue;

                    // Block falls back to site when no block function is given or it returns null.
                    // An age that the curve gives no value for counts as 0 kg.
                    var ty = new TreeYield
                    {
                        PlantId = sim.Id,
                        Label = sim.Label,
                        Block = blockOf?.Invoke(sim.Id) ?? "site",
                        Season = season,
                        PotentialKg = ImpactData.Interpolate(curve, age) ?? 0
                    };

                    // Each factor stays 1 unless its dictionary holds this plant. With the default
                    // frost loss of 0.5, class 3 gives 0.5, class 1 about 0.83, and class 6 or
                    // higher 0 after clamping. A deficit share of 0.25 gives a water factor of
                    // 0.75.
                    if (coverageIndex != null && coverageIndex.TryGetValue(sim.Id, out var cov))
                        ty.PollinationFactor = Clamp01(factors.PollinationA + factors.PollinationB * cov);
                    if (frostClass != null && frostClass.TryGetValue(sim.Id, out var fc))
                        ty.FrostFactor = Clamp01(1.0 - factors.FrostLossAtClass3 * fc / 3.0);
                    if (waterDeficitShare != null && waterDeficitShare.TryGetValue(sim.Id, out var wd))
                        ty.WaterFactor = Clamp01(1.0 - factors.WaterSensitivity * wd);

                    result.Trees.Add(ty);
                }
            }

            // calibration: per-block factor = sum(actual kg) / sum(forecast kg) over log records
            var yieldRecords = (loggedYields ?? Enumerable.Empty<FieldEvent>())
                .Where(e => e.Type == "yield" && e.Value.HasValue && (e.Unit ?? "kg").StartsWith("kg", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Only records of type yield that have a value in kilograms count. A missing unit is
            // taken as kg, and units such as kg/tree also pass.
            if (yieldRecords.Count > 0)
            {
                var matched = new List<(string block, double actual, double forecast)>();
                foreach (var e in yieldRecords)
                {
                    int seasonYear;
                    // Season text is read up to the first slash, so a season spanning two years
                    // uses its first year. Records whose season is not an integer are dropped.
                    if (!int.TryParse((e.Season ?? string.Empty).Split('/')[0], out seasonYear)) continue;
                    // The logged year minus firstSeasonYear gives the season offset, matched
                    // within half a year. Calibration is still 1 here, so the comparison is
                    // against the uncalibrated forecast.
                    var ty = result.Trees.FirstOrDefault(t => t.PlantId == e.InstanceId && Math.Abs(t.Season - (seasonYear - firstSeasonYear)) < 0.5);
                    // Rows with no positive forecast are left out.
                    if (ty == null || ty.YieldKg <= 0) continue;
                    matched.Add((ty.Block, e.Value.Value, ty.YieldKg));
                }
                foreach (var g in matched.GroupBy(x => x.block))
                {
                    // Ratio of summed actual to summed forecast over the block: logs of 30 and 20
                    // kg against forecasts of 40 and 60 kg give 0.5.
                    double factor = g.Sum(x => x.actual) / Math.Max(1e-9, g.Sum(x => x.forecast));
                    result.Calibration[g.Key] = (factor, g.Count());
                    // The factor applies to every row of the block in every season, not only the
                    // logged ones. Blocks with no matched log keep a factor of 1.
                    foreach (var t in result.Trees.Where(t => t.Block == g.Key))
                        t.CalibrationFactor = factor;
                }
                if (result.Calibration.Count > 0)
                    result.Meta.Notes.Add("Calibrated with logged yields: " + string.Join(", ",
                        result.Calibration.Select(kv => $"{kv.Key} x {kv.Value.factor:0.00} ({kv.Value.records} trees)")));
            }

            result.Meta.Notes.Add("Estimate: potential yield x pollination x frost x water factors (linear default curves, editable). Calibrate with logged yields.");
            return result;
        }

        static double Clamp01(double v) => Math.Max(0, Math.Min(1, v));
    }
}
