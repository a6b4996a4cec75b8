using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Tolerance
{
    /// <summary>
    /// The day/night swing check against the species' <c>thermal_shock</c> limit: every
    /// month whose swing (site data, else the swing estimated from the means) exceeds the
    /// limit, with the excess and whether the swing falls in a flowering / fruit-set month.
    /// </summary>
    public sealed class ThermalShockAssessment
    {
        /// <summary>The effective swing limit, °C.</summary>
        public double LimitC { get; set; }
        /// <summary>The limit came from the app's class values, not the library.</summary>
        public bool LimitFromClass { get; set; }
        /// <summary>At least one month's swing was estimated from the monthly means.</summary>
        public bool SwingFromMeans { get; set; }
        public List<ThermalShockMonth> Months { get; } = new List<ThermalShockMonth>();
        /// <summary>
        /// A month exactly at the limit has zero excess and is not listed; only a strictly positive
        /// excess counts.
        /// </summary>
        public IEnumerable<ThermalShockMonth> OverLimit => Months.Where(m => m.ExcessC > 0);
    }

    /// <summary>
    /// Thermal shock: how big the day/night temperature swing gets, mapped against what the
    /// species tolerates, with an extra step of severity when the swing falls in a month with a
    /// sensitive phenology phase. The tolerated level is either per-species
    /// (<c>thermal_shock</c>) or a class value chosen in the app for species without one.
    /// </summary>
    public static class ThermalShock
    {
        static readonly string[] MonthNames = { "Jan", "Feb", "Mar", "Apr", "May", "Jun",
                                                "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
        public const double YoungYears = 3.0;                 // "young plant" = below three years

        /// <summary>
        /// Months sensitive to a swing, from the species' own phenology, with the stage
        /// label. Flowering months = receptive and shedding months (else the flowering period),
        /// the month after each = fruit set; flowering wins over fruit set. A young plant is
        /// sensitive every month.
        /// </summary>
        public static Dictionary<int, string> SensitiveMonths(PlantSpeciesData species, double ageYears)
        {
            var months = new Dictionary<int, string>();
            var shock = species?.Tolerance?.ThermalShock;
            // Without a thermal_shock entry no month is sensitive, even for a young plant.
            if (shock == null)
                return months;
            var flowering = new List<int>();
            var p = species.Pollination;
            if (p?.ReceptiveMonths != null)
                flowering.AddRange(p.ReceptiveMonths);
            if (p?.SheddingMonths != null)
                flowering.AddRange(p.SheddingMonths);
            // The flowering period text is read only when the pollination lists give no months at
            // all.
            if (flowering.Count == 0)
                flowering.AddRange(MonthText.Parse(species.FloweringPeriod));
            flowering = flowering.Distinct().ToList();
            // The order of these three blocks sets precedence. Young fills every month first,
            // fruit set then overwrites, and flowering overwrites last. So a month that is both a
            // flowering month and the month after another flowering month stays "flowering".
            if (shock.IsSensitive("young") && ageYears < YoungYears)
                for (int m = 1; m <= 12; m++)
                    months[m] = "young";
            if (shock.IsSensitive("fruit_set"))
                foreach (int f in flowering)
                    months[(f % 12) + 1] = "fruit_set";
            if (shock.IsSensitive("flowering"))
                foreach (int f in flowering)
                    months[f] = "flowering";
            return months;
        }

        /// <summary>
        /// Every month with a swing value (°C), with its excess over the limit, the severity and
        /// the sensitive stage. Null when no limit or no swing data are available. A null swing
        /// value in an otherwise populated array means that month has no data and is skipped.
        /// </summary>
        public static ThermalShockAssessment Assess(
            ThermalShockTolerance shock,
            IReadOnlyList<double?> swingByMonth,
            bool swingFromMeans,
            IReadOnlyDictionary<int, string> sensitive)
        {
            double? limit = shock?.EffectiveLimitC;
            // Assessment needs a limit and at least one month with a value. Otherwise it returns
            // null rather than an empty assessment.
            if (limit == null || swingByMonth == null || swingByMonth.All(v => v == null))
                return null;
            var assessment = new ThermalShockAssessment
            {
                LimitC = limit.Value,
                LimitFromClass = shock.LimitFromClass,
                SwingFromMeans = swingFromMeans,
            };
            // A shorter array covers only its own months. Values past the twelfth are ignored.
            for (int month = 1; month <= 12 && month <= swingByMonth.Count; month++)
            {
                double? swingValue = swingByMonth[month - 1];
                if (!swingValue.HasValue) continue;
                double swing = swingValue.Value;
                double excess = swing - limit.Value;
                string stage = null;
                // With no sensitivity map, or a month absent from it, the stage stays null and no
                // extra step applies.
                sensitive?.TryGetValue(month, out stage);
                // Excess bands: 0 or below is Optimal, up to 3 °C is Tolerable, up to 6 °C is
                // Poor, and anything above is Lethal. With a 10 °C limit, a 14 °C swing has an
                // excess of 4 and is Poor.
                ToleranceLevel level = excess <= 0   ? ToleranceLevel.Green
                                     : excess <= 3   ? ToleranceLevel.Yellow
                                     : excess <= 6   ? ToleranceLevel.Orange
                                     :                 ToleranceLevel.Red;
                // Only an over-limit month in a sensitive stage moves up one step, and never past
                // Lethal. The 14 °C example above in a flowering month becomes Lethal. Adding 1
                // assumes the levels are consecutive enum values in this order.
                if (excess > 0 && stage != null && level < ToleranceLevel.Red)
                    level += 1;
                assessment.Months.Add(new ThermalShockMonth
                {
                    Month = month,
                    SwingC = swing,
                    ExcessC = excess,
                    Stage = stage,
                    Level = level,
                });
            }
            return assessment;
        }

        public static string StageName(string stage) => stage == "flowering" ? "flowering"
            : stage == "fruit_set" ? "fruit set"
            : stage == "young" ? "young plant" : stage;

        /// <summary>
        /// Month numbers outside 1-12 are clamped, so they display as Jan or Dec.
        /// </summary>
        public static string MonthName(int month)
            => MonthNames[Math.Max(1, Math.Min(12, month)) - 1];

        /// <summary>
        /// Worst level first, then the largest excess. The invariant culture keeps a decimal point,
        /// as in "Jul +4.5 (flowering)".
        /// </summary>
        public static string OverText(ThermalShockAssessment a) => string.Join(", ",
            a.OverLimit.OrderByDescending(m => m.Level).ThenByDescending(m => m.ExcessC)
                .Select(m => MonthName(m.Month) + " +" + m.ExcessC.ToString("0.#", CultureInfo.InvariantCulture)
                    + (m.Stage != null ? " (" + StageName(m.Stage) + ")" : "")));
    }

    /// <summary>Day/night swing test against the species' thermal-shock tolerance.</summary>
    public sealed class ThermalShockFactor : IToleranceFactor
    {
        public string Key => "thermal_shock";
        public string DisplayName => "Thermal shock";
        public string Unit => "°C";

        public ToleranceFactorResult Evaluate(SpeciesTolerance species, SiteConditions site, ToleranceConversions conversions)
        {
            var t = species?.ThermalShock;
            if (t?.EffectiveLimitC == null)
                return new ToleranceFactorResult(ToleranceLevel.NoData,
                    "No thermal shock tolerance in the library", false, false);
            if (site?.MonthlySwingC == null || site.MonthlySwingC.All(v => v == null))
                return new ToleranceFactorResult(ToleranceLevel.NoData,
                    "No day/night temperature data for the site", false, false);
            ThermalShockAssessment a = ThermalShock.Assess(t, site.MonthlySwingC, site.SwingFromMeans, site.SensitiveMonths);
            // The overall level is the worst month.
            ToleranceLevel level = a.Months.Count > 0 ? a.Months.Max(m => m.Level) : ToleranceLevel.NoData;
            string limitText = a.LimitC.ToString("0.#", CultureInfo.InvariantCulture) + " °C"
                + (a.LimitFromClass ? " (from its class)" : "");
            string msg;
            if (level == ToleranceLevel.Green)
            {
                // Optimal can only come from a non-empty month list, so Max has input here.
                double maxSwing = a.Months.Max(m => m.SwingC);
                msg = "Day/night swing up to " + maxSwing.ToString("0.#", CultureInfo.InvariantCulture)
                    + " degC, within the tolerated " + limitText;
            }
            else
                msg = "Day/night swing over the tolerated " + limitText + ": "
                    + ThermalShock.OverText(a);
            if (a.SwingFromMeans)
                msg += " (mean daily swing: no daily data, the extremes may be larger)";
            // The result is marked estimated if the limit came from a class, the swing from means,
            // or the library entry itself is only estimated.
            bool estimated = a.LimitFromClass || a.SwingFromMeans
                || string.Equals(t.Confidence, "estimated", StringComparison.OrdinalIgnoreCase);
            return new ToleranceFactorResult(level, msg, estimated, false) { Detail = a };
        }
    }
}
