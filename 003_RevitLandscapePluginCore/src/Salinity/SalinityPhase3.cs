/*
 * Runs a salinity prediction as an ensemble. SalinityEnsemble.Run copies a template input once per
 * run with fresh StochasticWeather, runs each copy through SalinityEngine.Run, and then reduces
 * every year across runs to P10/P50/P90 bands of root-zone ECe, yield, survival and physiological
 * age. The median member is also kept. CropGrowth turns a physiological age into a CropYear whose
 * Kcb is scaled by canopy cover. SalinityPrediction stores the yearly bands for later comparison.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Salinity
{
    /// <summary>
    /// Crop coefficients as a function of physiological age.
    /// </summary>
    public sealed class CropGrowth
    {
        /// <summary>Ground area one plant occupies, for canopy cover at small ages.</summary>
        public double GroundAreaPerPlantM2 { get; set; } = 6.0 * 6.0;

        public PlantSpeciesData? Species { get; set; }
        public double StartAge { get; set; }

        /// <summary>
        /// Negative ages are clamped to zero. A null d falls back to SalinityDefaults.Default,
        /// which is also passed on to CropFor.
        /// </summary>
        public CropYear At(double physiologicalAge, SalinityDefaults? d = null, SalinitySeed? seed = null)
        {
            d = d ?? SalinityDefaults.Default;
            GrowthState state = GrowthModel.Compute(Species, Math.Max(0.0, physiologicalAge));

            // Canopy fraction from the foliage disc, pi W^2 / 4, over the plant's ground area.
            double few = GroundAreaPerPlantM2 > 0.0 ? Math.Min(1.0, Math.PI * state.FoliageWidthM * state.FoliageWidthM / 4.0 / GroundAreaPerPlantM2) : 1.0;

            // Root depth is floored at 0.2 so that a very young plant still gets a usable root
            // zone.
            var year = SalinityChecks.CropFor(Species, Math.Max(0.2, state.RootDepthM), few, d, seed);
            double height = state.TrunkHeightM + state.FoliageHeightM;
            // Example: few = 0.25 and height = 1 give 0.25^(1/2) = 0.5, while 2 × few = 0.5, so
            // cover = 0.5. A taller plant takes a smaller root of few and so gets more cover.
            double cover = Math.Min(1.0, Math.Min(2.0 * few, Math.Pow(Math.Max(0.0, few), 1.0 / (1.0 + Math.Max(0.0, height)))));
            // Blends from KcMin at zero cover to the crop's Kcb at full cover. When Kcb is below
            // KcMin, the result stays at KcMin.
            year.Kcb = d.Growth.KcMin + cover * Math.Max(0.0, year.Kcb - d.Growth.KcMin);
            return year;
        }
    }

    /// <summary>A field soil test of ECe and ESP.</summary>
    public sealed class FieldMeasurement
    {
        /// <summary>
        /// Defaults to day 15 of the first month of year 1.
        /// </summary>
        public int Year { get; set; } = 1;
        public int Month { get; set; } = 1;
        public int DayOfMonth { get; set; } = 15;
        public double[]? LayerEce { get; set; }
        public double? RootZoneEce { get; set; }
        public double? Esp { get; set; }
    }

    /// <summary>Stochastic daily weather from monthly climate means.</summary>
    public static class StochasticWeather
    {
        /// <summary>
        /// Draws daily ET0 and rain from monthly means: rain scaled by lognormal annual and monthly
        /// factors and split into exponentially weighted events, ET0 jittered around its mean.
        /// Coefficients of variation come from SalinityDefaults. Deterministic per seed.
        /// </summary>
        public static DailyWeather Generate(IList<MonthlyClimate>? months, int years, int seed, SalinityDefaults? d = null)
        {
            d = d ?? SalinityDefaults.Default;
            SalinityDefaults.StochasticWeather w = d.Weather;
            // The single Random seeded here drives every draw, so the same seed, months and years
            // always reproduce the same series.
            Random rng = new Random(seed);

            // Box–Muller normal.
            double Normal()
            {
                // Using 1 − NextDouble keeps the log argument in (0, 1], which avoids log(0).
                return Math.Sqrt(-2.0 * Math.Log(1.0 - rng.NextDouble())) * Math.Cos(2.0 * Math.PI * rng.NextDouble());
            }

            // Lognormal with unit mean and the requested CV.
            double Lognormal(double cv)
            {
                if (cv <= 0.0)
                {
                    return 1.0;
                }

                // With sigma² = ln(1 + cv²) and a mean of −sigma²/2, the factor averages 1. For
                // example, cv = 0.3 gives sigma² ≈ 0.086.
                double sigma2 = Math.Log(1.0 + cv * cv);
                return Math.Exp(-sigma2 / 2.0 + Math.Sqrt(sigma2) * Normal());
            }

            // Each year is laid out as 365 consecutive daily slots indexed y*365 + day, with no
            // leap days.
            double[] et = new double[years * 365];
            double[] rain = new double[years * 365];

            for (int y = 0; y < years; y++)
            {
                // The year draws one rainfall scalar.
                double annualRainFactor = Lognormal(w.CvAnnualRain);
                int day = 0;
                for (int m = 1; m <= 12; m++)
                {
                    int days = DailyWeather.MonthDays[m - 1];
                    // A month missing from the climate list contributes zero ET0 and zero rain.
                    MonthlyClimate? climate = months?.FirstOrDefault(x => x.Month == m);
                    double meanEt = climate?.Et0MmPerDay ?? 0.0;

                    for (int i = 0; i < days; i++)
                    {
                        // Daily ET0 is the monthly mean jittered by CvEt0 × a normal draw, clamped
                        // so that a large negative draw cannot give negative ET0.
                        et[y * 365 + day + i] = Math.Max(0.0, meanEt * (1.0 + w.CvEt0 * Normal()));
                    }

                    double monthRain = (climate?.RainfallMm ?? 0.0) * annualRainFactor * Lognormal(w.CvMonthlyRain);
                    // Months with 0.5 mm of rain or less after scaling get no rain days.
                    if (monthRain > 0.5)
                    {
                        // A wet month is several events; scatter them and weight by exponential draws.
                        int events = Math.Max(1, Math.Min(days, (int)Math.Round(monthRain / Math.Max(1.0, w.MeanEventMm) * (0.7 + 0.6 * rng.NextDouble()))));
                        double[] weights = Enumerable.Range(0, events).Select(_ => -Math.Log(1.0 - rng.NextDouble())).ToArray();
                        double sum = weights.Sum();
                        for (int e = 0; e < events; e++)
                        {
                            // Offsets can repeat, so two events may land on the same day and add
                            // together. Because the weights are normalised by their sum, the month
                            // total is still monthRain.
                            int offset = rng.Next(days);
                            rain[y * 365 + day + offset] += monthRain * weights[e] / sum;
                        }
                    }

                    day += days;
                }
            }

            return new DailyWeather { Et0 = et, Rain = rain };
        }
    }

    public sealed class SalinityBand
    {
        public int Year { get; set; }
        public double P10 { get; set; }
        public double P50 { get; set; }
        public double P90 { get; set; }
    }

    public sealed class SalinityEnsembleResult
    {
        public int Runs { get; set; }
        public List<SalinityBand> Ece { get; } = new List<SalinityBand>();
        public List<SalinityBand> Yield { get; } = new List<SalinityBand>();
        public List<SalinityBand> Survival { get; } = new List<SalinityBand>();
        public List<SalinityBand> PhysiologicalAge { get; } = new List<SalinityBand>();
        public SalinityRun? Median { get; set; }
    }

    public static class SalinityEnsemble
    {
        public static SalinityEnsembleResult Run(SalinityRunInput template, IList<MonthlyClimate>? months, int years, int runs = 30, int seed = 1, SalinityDefaults? d = null)
        {
            d = d ?? SalinityDefaults.Default;
            var all = new List<SalinityRun>();
            // At least one run always happens, even if runs is zero or negative.
            for (int i = 0; i < Math.Max(1, runs); i++)
            {
                // Each member's seed is seed + i × 7919, so neighbouring base seeds give different
                // member weather.
                var input = template.CopyWith(StochasticWeather.Generate(months, years, seed + i * 7919, d));
                all.Add(SalinityEngine.Run(input, d));
            }

            SalinityEnsembleResult result = new SalinityEnsembleResult { Runs = all.Count };

            for (int y = 0; y < years; y++)
            {
                // Bands are built from zero-based year indices but labelled from Year 1.
                result.Ece.Add(Band(y + 1, all.Select(x => x.Years[y].EceRootZone)));
                result.Yield.Add(Band(y + 1, all.Select(x => x.Years[y].RelativeYield)));
                result.Survival.Add(Band(y + 1, all.Select(x => x.Years[y].Survival)));
                // A null physiological age is counted as 0 in its band.
                result.PhysiologicalAge.Add(Band(y + 1, all.Select(x => x.Years[y].PhysiologicalAge ?? 0.0)));
            }

            // The median run is the one whose ECe path has the smallest total absolute distance
            // from the yearly P50 curve. OrderBy is stable, so ties go to the earliest run.
            result.Median = all.OrderBy(x => x.Years.Select((yr, i) => Math.Abs(yr.EceRootZone - result.Ece[i].P50)).Sum()).First();
            return result;
        }

        public static SalinityBand Band(int year, IEnumerable<double> values)
        {
            // Values are sorted ascending before percentiles are read off.
            double[] sorted = values.OrderBy(x => x).ToArray();

            double P(double q)
            {
                if (sorted.Length == 0)
                {
                    return 0.0;
                }

                // Percentiles use linear interpolation between ranks. With 30 values, q = 0.1
                // gives position 2.9, so the result is sorted[2] + 0.9 × (sorted[3] − sorted[2]).
                // An empty set returns 0.
                double position = q * (sorted.Length - 1);
                int lower = (int)Math.Floor(position);
                int upper = Math.Min(sorted.Length - 1, lower + 1);
                return sorted[lower] + (sorted[upper] - sorted[lower]) * (position - lower);
            }

            return new SalinityBand { Year = year, P10 = P(0.1), P50 = P(0.5), P90 = P(0.9) };
        }
    }

    /// <summary>
    /// A saved prediction of yearly ECe bands for one zone, with the soil test and water
    /// it started from.
    /// </summary>
    public sealed class SalinityPrediction
    {
        /// <summary>
        /// The default Id is the first 12 hex characters of a new GUID.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 12);
        public string? MadeOn { get; set; }
        public string? Scenario { get; set; }
        public string? ZoneId { get; set; }
        public string? ZoneName { get; set; }
        public string? SoilTestDate { get; set; }
        public string? SoilTestLab { get; set; }
        public double? StartEce { get; set; }
        public double? WaterEc { get; set; }
        public List<SalinityBand> Years { get; set; } = new List<SalinityBand>();
    }
}
