using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Production
{
    /// <summary>
    /// The production model's configurable shape: factors, curve shapes and defaults,
    /// loadable from JSON.
    /// </summary>
    public sealed class ProductionModel
    {
        /// <summary>
        /// Holds the loaded defaults once read. Every later call to Default returns this same
        /// instance, so any change made to it is seen by every caller that falls back to the
        /// defaults.
        /// </summary>
        private static ProductionModel _default;

        /// <summary>Whether dry-year effects also apply to irrigated plantings.</summary>
        [JsonPropertyName("dry_year_affects_irrigated")]
        public bool DryYearAffectsIrrigated { get; set; }

        /// <summary>The built-in defaults (embedded production-model.json); falls back to the coded defaults.</summary>
        public static ProductionModel Default
        {
            get
            {
                if (_default != null) return _default;
                const string resource = "production-model.json";
                using (Stream stream = typeof(ProductionModel).Assembly.GetManifestResourceStream(resource))
                {
                    // A missing resource caches the coded defaults, so the lookup is not tried
                    // again.
                    if (stream == null) return _default = new ProductionModel();
                    // A JSON null document also falls back to the coded defaults. Properties
                    // absent from the JSON keep their coded initial values.
                    using (var reader = new StreamReader(stream))
                        _default = JsonSerializer.Deserialize<ProductionModel>(reader.ReadToEnd()) ?? new ProductionModel();
                }
                return _default;
            }
        }

        /// <summary>Multiplier of one sensitivity factor; the level decides unless the factor overrides it.</summary>
        public double ToleranceFactor(string factorKey, string level)
        {
            // A null level is neutral.
            if (level == null) return 1d;
            // A per-factor ladder wins only when it has this exact level. Otherwise the general
            // ladder applies, and an unknown level gives 1. Keys match with the default,
            // case-sensitive comparer, so "Yellow" does not find "yellow".
            if (factorKey != null && ToleranceFactorOverrides != null
                && ToleranceFactorOverrides.TryGetValue(factorKey, out Dictionary<string, double> over)
                && over.TryGetValue(level, out double v))
                return v;
            return ToleranceLevelFactors != null && ToleranceLevelFactors.TryGetValue(level, out double g) ? g : 1d;
        }

        /// <summary>Low/medium/high management.</summary>
        public double ManagementFactor(string level)
        {
            // A null or unknown level gives 1, the same as "medium" in the coded defaults.
            return level != null && ManagementLevelFactors != null
                && ManagementLevelFactors.TryGetValue(level, out double v) ? v : 1d;
        }

        /// <summary>Piecewise-linear interpolation over X-sorted points.</summary>
        public static double Interpolate(IReadOnlyList<double[]> curve, double x)
        {
            // A missing or empty curve is a neutral multiplier.
            if (curve == null || curve.Count == 0) return 1d;
            // Points are sorted on every call, so their order in the JSON does not matter. Each
            // point needs at least two entries.
            var pts = curve.OrderBy(p => p[0]).ToList();
            // The curve is held flat outside its range: the first Y below the first X, and the
            // last Y past the last X. Example: the default water curve at 0.6 lies between (0.5,
            // 0.65) and (0.75, 0.9), so t = 0.4 and the result is 0.75.
            if (x <= pts[0][0]) return pts[0][1];
            for (int i = 1; i < pts.Count; i++)
            {
                if (x <= pts[i][0])
                {
                    // When two points share an X, the zero-width segment is never entered, so the
                    // curve steps there.
                    double t = (x - pts[i - 1][0]) / Math.Max(1e-9, pts[i][0] - pts[i - 1][0]);
                    return pts[i - 1][1] + t * (pts[i][1] - pts[i - 1][1]);
                }
            }
            return pts[pts.Count - 1][1];
        }

        /// <summary>
        /// Growth curve steepness: how fast the yield climbs from the first harvest to the plateau
        /// (logistic ramp).
        /// </summary>
        [JsonPropertyName("ramp_steepness")]
        public double RampSteepness { get; set; } = 8.0;
        /// <summary>The height of the first harvest. 0.08 = at the first harvest, 8% of the full yield.</summary>
        [JsonPropertyName("ramp_start_fraction")]
        public double RampStartFraction { get; set; } = 0.08;
        /// <summary>The lowest level after decline. 0.2 = yield falls to no less than 20% of the peak.</summary>
        [JsonPropertyName("decline_floor_fraction")]
        public double DeclineFloorFraction { get; set; } = 0.2;
        /// <summary>
        /// Alternate bearing strength per unit of the profile's alternate-bearing value.
        /// Exact two-year cycle, total crop is unchanged across the cycle. 0 = no effect.
        /// </summary>
        [JsonPropertyName("alternate_bearing_amplitude")]
        public double AlternateBearingAmplitude { get; set; } = 0.5;
        /// <summary>With grafted trees, the first harvest arrives this many years earlier.</summary>
        [JsonPropertyName("graft_head_start_years")]
        public double GraftHeadStartYears { get; set; } = 2.0;

        // --- Environmental-response curves ---
        // Every curve is {X, multiplier} points; factors below 1 cut the model's potential.
        // All are overridable per call.
        /// <summary>Multiplier per frost / heat / salt / nematode tolerance level.</summary>
        [JsonPropertyName("tolerance_level_factors")]
        public Dictionary<string, double> ToleranceLevelFactors { get; set; } = new Dictionary<string, double>
            { ["green"] = 1.0, ["yellow"] = 0.85, ["orange"] = 0.60, ["red"] = 0.20 };
        /// <summary>Optional ladder per factor (key like "toleranceCold", values green/yellow/orange/red); overrides the level ladder.</summary>
        [JsonPropertyName("tolerance_factor_overrides")]
        public Dictionary<string, Dictionary<string, double>> ToleranceFactorOverrides { get; set; }
            = new Dictionary<string, Dictionary<string, double>>();
        /// <summary>
        /// How much the worst tolerance factor of a combined service counts beside its average
        /// (one weak component constrains the service).
        /// </summary>
        [JsonPropertyName("combination_extra_weight")]
        public double CombinationExtraWeight { get; set; } = 0.25;
        /// <summary>Multiplier per management level (input intensity).</summary>
        [JsonPropertyName("management_level_factors")]
        public Dictionary<string, double> ManagementLevelFactors { get; set; }
            = new Dictionary<string, double> { ["low"] = 0.75, ["medium"] = 1.0, ["high"] = 1.10 };
        /// <summary>{annual supply / crop demand} -> multiplier.</summary>
        [JsonPropertyName("default_water_yield_curve")]
        public double[][] DefaultWaterYieldCurve { get; set; } = new[]
            { new[] { 0.0, 0.0 }, new[] { 0.25, 0.35 }, new[] { 0.5, 0.65 }, new[] { 0.75, 0.9 }, new[] { 1.0, 1.0 } };
        /// <summary>Sun vs the crop's need.</summary>
        [JsonPropertyName("sun_ratio_curve")]
        public double[][] SunRatioCurve { get; set; }
            = new[] { new[] { 0.0, 0.10 }, new[] { 0.5, 0.6 }, new[] { 0.8, 0.9 }, new[] { 1.0, 1.0 } };
        /// <summary>
        /// Competition overlap (fraction 0-1) -> loss multiplier.
        /// </summary>
        [JsonPropertyName("competition_overlap_curve")]
        public double[][] CompetitionOverlapCurve { get; set; }
            = new[] { new[] { 0.0, 1.0 }, new[] { 0.25, 0.9 }, new[] { 0.5, 0.7 }, new[] { 1.0, 0.4 } };
        /// <summary>Chill units (or hours) / the crop's need.</summary>
        [JsonPropertyName("chill_ratio_curve")]
        public double[][] ChillRatioCurve { get; set; }
            = new[] { new[] { 0.0, 0.10 }, new[] { 0.25, 0.30 }, new[] { 0.5, 0.6 }, new[] { 0.75, 0.85 }, new[] { 1.0, 1.0 } };
        /// <summary>Compatible pollinators as a share of the need.</summary>
        [JsonPropertyName("pollination_coverage_curve")]
        public double[][] PollinationCoverageCurve { get; set; }
            = new[] { new[] { 0.0, 0.10 }, new[] { 0.5, 0.6 }, new[] { 1.0, 1.0 } };

        [JsonPropertyName("rainfed_reference_supply")]
        public double RainfedReferenceSupply { get; set; } = 0.25;
        /// <summary>
        /// Upper limit of the water multiplier.
        /// </summary>
        [JsonPropertyName("water_factor_max")]
        public double WaterFactorMax { get; set; } = 1.25;
        /// <summary>Coverage by plants of the other sex -> multiplier.</summary>
        [JsonPropertyName("dioecious_coverage_curve")]
        public double[][] DioeciousCoverageCurve { get; set; }
            = new[] { new[] { 0.0, 0.0 }, new[] { 0.5, 0.6 }, new[] { 1.0, 1.0 } };

        /// <summary>
        /// Clamp on a record's calibration factor, so one skewed record cannot
        /// swing a whole species' numbers.
        /// </summary>
        [JsonPropertyName("calibration_min")]
        public double CalibrationMin { get; set; } = 0.30;
        /// <summary>
        /// The upper bound of the same clamp as CalibrationMin.
        /// </summary>
        [JsonPropertyName("calibration_max")]
        public double CalibrationMax { get; set; } = 2.0;

        /// <summary>Soil depth (m) at or below which rooting is restricted (only for species that are averse to it).</summary>
        [JsonPropertyName("shallow_soil_depth_m")]
        public double ShallowSoilDepthM { get; set; } = 0.8;

        /// <summary>Range (±%) of legacy coarse curves for the min/max picks.</summary>
        [JsonPropertyName("legacy_curve_range_pct")]
        public double LegacyCurveRangePct { get; set; } = 25;

        /// <summary>
        /// Past the species' age at maturity the apparent age keeps rising: trunk growth does not stop at
        /// diameterAtMaturity. Growth in cm per year after maturity.
        /// </summary>
        [JsonPropertyName("dbh_growth_after_maturity_cm_year")]
        public double DbhGrowthAfterMaturityCmYear { get; set; } = 0.5;
    }
}
