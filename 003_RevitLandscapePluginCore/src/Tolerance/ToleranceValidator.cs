/*
 * Collects readable problems in a tolerance block without throwing. Each numeric factor is checked
 * against a fixed plausible range and for the order of its levels. Class rating tables are checked
 * against their normalizers and a 0–3 scale. An empty list means nothing was found, which is also
 * the result for a null block. Checks run in a fixed order, so messages come out grouped by
 * factor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RevitLandscapePlugin.Core.Roots;

namespace RevitLandscapePlugin.Core.Tolerance
{
    /// <summary>
    /// Structural validation of a tolerance block — cheap form checks, deliberately
    /// no domain judgement.
    /// </summary>
    public static class ToleranceValidator
    {
        public static List<string> Validate(SpeciesTolerance tolerance)
        {
            var problems = new List<string>();
            if (tolerance == null) return problems;
            // Ranges are loose sanity limits; salinities have no upper limit, which Fmt prints as
            // "inf" in messages.
            CheckNumeric(problems, "soil_ph", tolerance.SoilPh, 0.0, 14.0);
            CheckNumeric(problems, "soil_salinity", tolerance.SoilSalinity, 0.0, double.PositiveInfinity);
            CheckNumeric(problems, "water_salinity", tolerance.WaterSalinity, 0.0, double.PositiveInfinity);
            CheckNumeric(problems, "light", tolerance.Light, 0.0, 100.0);
            CheckNumeric(problems, "temp_min", tolerance.TempMin, -100.0, 100.0);
            CheckNumeric(problems, "temp_max", tolerance.TempMax, -100.0, 100.0);
            CheckNumeric(problems, "humidity", tolerance.Humidity, 0.0, 100.0);
            CheckNumeric(problems, "soil_depth", tolerance.SoilDepth, 0.0, 100.0);
            CheckClassRatings(problems, "drainage", tolerance.Drainage,
                              SoilDrainage.Normalize);
            CheckClassRatings(problems, "compaction", tolerance.Compaction,
                              SoilCompaction.Normalize);
            // Soil type follows the same 0–3 rule as CheckClassRatings but uses its own normalizer
            // and message wording.
            if (tolerance.SoilType != null)
                foreach (var kv in tolerance.SoilType)
                {
                    if (SoilClasses.Normalize(kv.Key) == null)
                        problems.Add($"soil_type: unknown soil class '{kv.Key}'");
                    if (kv.Value < 0 || kv.Value > 3)
                        problems.Add($"soil_type: rating for '{kv.Key}' is {kv.Value}, must be 0-3");
                }
            return problems;
        }

        private static void CheckClassRatings(List<string> problems, string factor,
            Dictionary<string, int> table, Func<string, string> normalize)
        {
            if (table == null) return;
            foreach (var kv in table)
            {
                // A key fails when the factor's normalizer returns null for it; ratings are ints,
                // so only 0, 1, 2 and 3 pass.
                if (normalize(kv.Key) == null)
                    problems.Add($"{factor}: unknown class '{kv.Key}'");
                if (kv.Value < 0 || kv.Value > 3)
                    problems.Add($"{factor}: rating for '{kv.Key}' is {kv.Value}, must be 0-3");
            }
        }

        private static void CheckNumeric(List<string> problems, string factor,
            NumericTolerance block, double min, double max)
        {
            if (block == null) return;
            // A Maas-Hoffman block is checked only for threshold and slope; its level fields are
            // never range- or order-checked.
            if (block.IsMaasHoffman)
            {
                if (!block.Threshold.HasValue || !block.Slope.HasValue)
                    problems.Add($"{factor}: Maas-Hoffman model needs both threshold and slope");
                else
                {
                    if (block.Threshold.Value < 0) problems.Add($"{factor}: threshold must be >= 0");
                    if (block.Slope.Value <= 0) problems.Add($"{factor}: slope must be > 0");
                }
                return;
            }
            var levels = new[]
            {
                ("lethal_min", block.LethalMin), ("tol_min", block.TolMin),
                ("opt_min", block.OptMin), ("opt_max", block.OptMax),
                ("tol_max", block.TolMax), ("lethal_max", block.LethalMax)
            };
            // Each present level is range-checked and then compared with every later present
            // level, so gaps are bridged: with only tol_min 10 and opt_max 8 set, that pair still
            // fails.
            for (int i = 0; i < levels.Length; i++)
            {
                if (!levels[i].Item2.HasValue) continue;
                double v = levels[i].Item2.Value;
                if (v < min || v > max)
                    problems.Add($"{factor}: {levels[i].Item1} ({Fmt(v)}) is outside the plausible range {Fmt(min)}..{Fmt(max)}");
                for (int j = i + 1; j < levels.Length; j++)
                {
                    if (!levels[j].Item2.HasValue) continue;
                    // lethal_min < tol_min <= opt_min <= opt_max <= tol_max < lethal_max
                    bool strict = i == 0 || j == levels.Length - 1;
                    double w = levels[j].Item2.Value;
                    bool ok = strict ? v < w : v <= w;
                    if (!ok) problems.Add($"{factor}: {levels[i].Item1} ({Fmt(v)}) must be " +
                                          $"{(strict ? "<" : "<=")} {levels[j].Item1} ({Fmt(w)})");
                }
            }
        }

        /// <summary>
        /// Up to two decimals in invariant culture, so messages read the same in every locale: 0.5
        /// prints as "0.5" and 14 as "14".
        /// </summary>
        private static string Fmt(double v) => double.IsInfinity(v)
            ? (v > 0 ? "inf" : "-inf")
            : v.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
