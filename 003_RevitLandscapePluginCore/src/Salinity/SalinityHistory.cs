/*
 * Record turns a salinity site run into one stored prediction per zone. It groups the simulated
 * units by zone and averages their yearly ECe bands, weighting each unit by its plant count. It
 * also attaches the zone's current soil test and water EC, then replaces any prediction from the
 * same day and scenario. At interpolates a stored prediction at a fractional year, with the soil
 * test as year 0. Checks pairs each later soil test that carries an ec_ds_m value with the
 * interpolated band from the newest prediction made at least 90 days before it. Predictions live
 * in project.SalinityPredictions, which Record creates when it is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Project;

namespace RevitLandscapePlugin.Core.Salinity
{
    /// <summary>Make and keep the predictions in the project — every time the model looks at the farm it adds what it saw to the file — and test them against the soil tests the grower entered since, zone by zone.</summary>
    public static class SalinityHistory
    {
        public static int Record(WelroViaProject project, SalinitySiteRun run, DateTime madeOn)
        {
            // A null run saves nothing and does not create the prediction list.
            if (run == null) return 0;
            // MadeOn keeps the value from ManagementDates.Of. Checks parses it back with
            // ManagementDates.Parse and orders predictions by it as ordinal text.
            var day = ManagementDates.Of(madeOn);
            var store = project.SalinityPredictions ?? (project.SalinityPredictions = new List<SalinityPrediction>());
            int saved = 0;
            // Units without a zone id are dropped; the rest are grouped so that each zone yields
            // at most one prediction.
            foreach (var zone in run.Simulated.Where(u => u.ZoneId != null).GroupBy(u => u.ZoneId))
            {
                // A zone whose units have no ECe series is skipped and not counted.
                var units = zone.Where(u => u.Result?.Ece != null && u.Result.Ece.Count > 0).ToList();
                if (units.Count == 0) continue;
                // The shortest series sets the horizon, so every unit has a band for each stored
                // year: series of 5 and 3 years give 3 years.
                int years = units.Min(u => u.Result.Ece.Count);
                var p = new SalinityPrediction
                {
                    MadeOn = day, Scenario = run.Scenario?.Name,
                    ZoneId = zone.Key, ZoneName = units[0].ZoneName,
                };
                for (int y = 0; y < years; y++)
                {
                    // The plant-count weights are each at least 1, so the divisor is never zero.
                    // Example: P50 of 2.0 with 3 plants and 4.0 with no plants gives (6 + 4) / 4 =
                    // 2.5.
                    double Weighted(Func<SalinityBand, double> f) => units.Sum(u => f(u.Result.Ece[y]) * Units(u)) / units.Sum(Units);
                    p.Years.Add(new SalinityBand
                    {
                        Year = y + 1,
                        P10 = Math.Round(Weighted(b => b.P10), 2),
                        P50 = Math.Round(Weighted(b => b.P50), 2),
                        P90 = Math.Round(Weighted(b => b.P90), 2),
                    });
                }
                // If the zone is not found in the project, the soil and water fields stay null.
                var src = project.Zones.FirstOrDefault(q => q.Id == zone.Key);
                p.StartEce = src?.Soil?.SalinityEceDsPerM;
                p.SoilTestDate = src?.Soil?.TestDate;
                p.SoilTestLab = src?.Soil?.TestLab;
                // A water EC of zero or below is stored as null.
                p.WaterEc = src?.Water?.ElectricalConductivityDsPerM > 0 ? src.Water.ElectricalConductivityDsPerM : (double?)null;
                // Recording again for the same zone, day and scenario replaces the earlier entry;
                // other days and scenarios are kept.
                store.RemoveAll(q => q.ZoneId == p.ZoneId && q.MadeOn == p.MadeOn && q.Scenario == p.Scenario);
                store.Add(p);
                saved++;
            }
            return saved;
        }

        /// <summary>The prediction for a year — year 0 is the soil test itself.</summary>
        public static (double P10, double P50, double P90)? At(SalinityPrediction p, double yearsAfter)
        {
            // yearsAfter equal to Years.Count is allowed and returns the last year. Anything
            // beyond that, negative, or an empty series returns null.
            if (p.Years.Count == 0 || yearsAfter < 0 || yearsAfter > p.Years.Count) return null;
            (double, double, double) Y(int i) => i == 0
                ? (p.StartEce ?? p.Years[0].P10, p.StartEce ?? p.Years[0].P50, p.StartEce ?? p.Years[0].P90)
                : (p.Years[i - 1].P10, p.Years[i - 1].P50, p.Years[i - 1].P90);
            // hi is clamped, so at yearsAfter = Count both ends are the last year. Without
            // StartEce, year 0 copies year 1, which makes the first year flat.
            int lo = (int)Math.Floor(yearsAfter), hi = Math.Min(p.Years.Count, lo + 1);
            double f = yearsAfter - lo;
            var a = Y(lo); var b = Y(hi);
            // Example: StartEce 1.0, year-1 P50 2.0, yearsAfter 0.5 gives P50 1.5.
            return (a.Item1 + (b.Item1 - a.Item1) * f, a.Item2 + (b.Item2 - a.Item2) * f, a.Item3 + (b.Item3 - a.Item3) * f);
        }

        /// <summary>Every soil test entered since a prediction was made, against what was predicted for that date.</summary>
        public static List<SalinityCheck> Checks(WelroViaProject project)
        {
            var list = new List<SalinityCheck>();
            var predictions = project.SalinityPredictions ?? new List<SalinityPrediction>();
            // Only soil tests with an ec_ds_m value count, excluding entries whose text is "Zone
            // settings". Missing management data gives an empty list.
            foreach (var m in project.Management?.Measurements?.Where(
                          m => m.Kind == "soil_test" && m.Text != "Zone settings" && m.Value("ec_ds_m") != null).ToList() ?? new List<FarmMeasurement>())
            {
                // Tests with an unparseable date are skipped.
                var day = ManagementDates.Parse(m.Date);
                if (day == null) continue;
                foreach (var zone in SoilWaterTests.ZonesOf(project, m))
                {
                    // Only predictions made at least 90 days before the test qualify. Those whose
                    // MadeOn does not parse are excluded, and the newest by ordinal MadeOn wins.
                    var p = predictions.Where(p => p.ZoneId == zone.Id
                                                   && ManagementDates.Parse(p.MadeOn) is DateTime made
                                                   && (day.Value - made).TotalDays >= 90)
                                       .OrderByDescending(p => p.MadeOn, StringComparer.Ordinal).FirstOrDefault();
                    if (p == null) continue;
                    // Example: 730.5 days after the prediction gives 2.0 years.
                    double years = (day.Value - ManagementDates.Parse(p.MadeOn).Value).TotalDays / 365.25;
                    var band = At(p, years);
                    // A test beyond the prediction's horizon gets no check.
                    if (band == null) continue;
                    list.Add(new SalinityCheck
                    {
                        Zone = zone, Prediction = p, Test = m, YearsAfter = years,
                        Measured = m.Value("ec_ds_m").Value,
                        P10 = band.Value.P10, P50 = band.Value.P50, P90 = band.Value.P90,
                    });
                }
            }
            // The result is ordered by the test's date text, compared ordinally.
            return list.OrderBy(c => c.Test.Date, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// A unit with no plants still weighs as one.
        /// </summary>
        internal static double Units(SalinityUnit u) => Math.Max(1, u.PlantIds.Count);
    }
}
