using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Production
{
    /// <summary>
    /// Per-tree yield over age (kg/tree/year) from a species' production profile:
    /// first harvest, age of full production, productive lifespan, and annual decline
    /// after a decline-start age. Alternatives: measured age curve, legacy coarse curve.
    /// </summary>
    public sealed class YieldCurve
    {
        public double FirstHarvestAge { get; set; }
        public double FullProductionAge { get; set; }
        public double PeakKg { get; set; }
        /// <summary>
        /// double.MaxValue means the yield never declines.
        /// </summary>
        public double DeclineStartAge { get; set; }
        public double DeclineRate { get; set; }   // fraction per year after DeclineStartAge
        public bool ExponentialDecline { get; set; }
        public double LifespanYears { get; set; }
        public double AlternateBearing { get; set; }

        /// <summary>Alternate-bearing amplitude: the ON year x(1+a), the OFF year x(1-a) (exact two-year cycle). 0 = off.</summary>
        public double BearingA { get; set; }

        /// <summary>Age curve (age, fraction of peak); the yield is PeakKg times the curve.</summary>
        public List<double[]> AgeCurve { get; set; }

        /// <summary>
        /// When set, this curve takes precedence over AgeCurve and the profile shape in BaseKg.
        /// </summary>
        public List<AgeValue> Legacy { get; set; }

        /// <summary>Range multiplier of the legacy curve (1±pct):
        /// Min low, Typ nominal, Max high.</summary>
        public double LegacyScale { get; set; } = 1.0;

        /// <summary>
        /// Builds the curve for one range pick, or returns null for a null profile. Yield values
        /// use the pick itself. Timing, decline and bearing use the opposite end, so Min is
        /// pessimistic on both: a lower peak that also arrives later.
        /// </summary>
        public static YieldCurve From(ManagementProfile p, RangePick pick, string declineModel = null,
            double? densityPerHa = null, ProductionValue onOffRatio = null, ProductionModel model = null)
        {
            if (p == null) return null;
            model = model ?? ProductionModel.Default;
            double Pk(ProductionValue v, double fallback) => v?.Get(pick) ?? fallback;
            // Timing, decline and bearing values take the opposite end of the range.
            RangePick opposite = pick == RangePick.Min ? RangePick.Max : pick == RangePick.Max ? RangePick.Min : RangePick.Typ;
            double PkOpp(ProductionValue v, double fallback) => v?.Get(opposite) ?? fallback;
            // Added to every age. A negative value brings bearing forward.
            double shift = p.FirstHarvestShiftYears ?? 0;   // grafted trees come to bearing earlier
            // An explicit density is used only when it is positive. A density of 0 makes a
            // per-hectare peak unusable, and the peak becomes 0. Example: 20000 kg/ha at 400
            // trees/ha gives 50 kg/tree.
            double density = (densityPerHa.HasValue && densityPerHa.Value > 0)
                ? densityPerHa.Value : p.DensityTreesHa?.Get(RangePick.Typ) ?? 0;
            // Per-tree peak: given directly, or the per-hectare peak divided by the density.
            double peak = p.PeakYieldKgTree != null ? Pk(p.PeakYieldKgTree, 0)
                : p.PeakYieldKgHa != null && density > 0 ? Pk(p.PeakYieldKgHa, 0) / density
                : 0d;
            peak = Math.Max(0d, peak * (p.YieldMultiplier ?? 1d));   // scaled by the profile's yield multiplier

            double bearingA;
            // The profile value is clamped to 0..1 and then scaled. Example: 0.6 with amplitude
            // 0.5 gives a = 0.3, so the years alternate at 1.3x and 0.7x.
            if (p.AlternateBearing != null)
                bearingA = Math.Max(0, Math.Min(1, PkOpp(p.AlternateBearing, 0))) * model.AlternateBearingAmplitude;
            else if (onOffRatio != null)
            {
                // b = on/off ratio: x(1+a)/x(1-a) = b  ->  a=(b-1)/(b+1).
                double b = Math.Max(1, PkOpp(onOffRatio, 1));
                // Example: b = 3 gives a = 0.5, and 1.5 / 0.5 = 3. Because b >= 1, a stays within
                // 0..1.
                bearingA = (b - 1) / (b + 1);
            }
            else
                bearingA = 0;

            if (p.AgeCurve != null && p.AgeCurve.Count > 0)
            {
                // The age curve gives the shape; the peak gives the scale.
                var pts = p.AgeCurve.Where(q => q != null && q.Length >= 2)
                           .Select(q => new[] { q[0] + shift, Math.Max(0, q[1]) })
                           .OrderBy(q => q[0]).ToList();
                // Needs at least one valid point, since Max on an empty list throws.
                double top = pts.Max(q => q[1]);
                double[] first = pts.FirstOrDefault(q => q[1] > 0);
                // Within 2% of the top counts as full, so a nearly flat plateau counts from its
                // start.
                double[] full = pts.FirstOrDefault(q => q[1] >= top * 0.98);
                return new YieldCurve
                {
                    AgeCurve = pts,
                    PeakKg = peak,
                    FirstHarvestAge = first?[0] ?? double.MaxValue,
                    FullProductionAge = full?[0] ?? double.MaxValue,
                    // No decline start: the curve's own shape decides.
                    DeclineStartAge = p.DeclineStartAge != null ? Pk(p.DeclineStartAge, double.MaxValue) : double.MaxValue,
                    DeclineRate = Math.Max(0, PkOpp(p.DeclineRatePctYear, 0) / 100),
                    ExponentialDecline = string.Equals(declineModel, "exponential", StringComparison.OrdinalIgnoreCase),
                    LifespanYears = p.EconomicLifeYears ?? Pk(p.ProductiveLifespanYears, 0),
                    AlternateBearing = p.AlternateBearing != null ? PkOpp(p.AlternateBearing, 0) : 0d,
                    BearingA = bearingA
                };
            }

            // The defaults are a first harvest at 3 years and full production 5 years later. Full
            // production is forced at least one year past the first harvest, so the ramp always
            // has width.
            double firstH = Math.Max(0, PkOpp(p.FirstHarvestAge, 3) + shift);
            double full0 = Math.Max(firstH + 1, PkOpp(p.FullProductionAge, firstH + 5) + shift);
            double life = Pk(p.ProductiveLifespanYears, 0);
            // Precedence is an explicit start, then full production plus the plateau, then 70% of
            // the lifespan, then never. Example: a lifespan of 40 with full production at 8 gives
            // 28.
            double declineStart = p.DeclineStartAge != null ? Pk(p.DeclineStartAge, full0)
                : p.PlateauYears != null ? full0 + Pk(p.PlateauYears, 0)
                : life > 0 ? Math.Max(full0, life * 0.7)
                : double.MaxValue;

            return new YieldCurve
            {
                FirstHarvestAge = firstH,
                FullProductionAge = full0,
                PeakKg = peak,
                DeclineStartAge = Math.Max(full0, declineStart),
                DeclineRate = Math.Max(0, PkOpp(p.DeclineRatePctYear, 0) / 100),
                ExponentialDecline = string.Equals(declineModel, "exponential", StringComparison.OrdinalIgnoreCase),
                LifespanYears = p.EconomicLifeYears ?? life,
                AlternateBearing = Math.Max(0, Math.Min(1, PkOpp(p.AlternateBearing, 0))),
                BearingA = bearingA
            };
        }

        /// <summary>Legacy curve: the min/typ/max range is a ±pct envelope around the curve.</summary>
        public static YieldCurve FromLegacy(List<AgeValue> curve, RangePick pick, ProductionModel model)
        {
            // An empty curve gives null. The peak and the ages come from the unscaled values, with
            // 0 when no value is positive. Example: 25% gives a scale of 1.25 for Max and 0.75 for
            // Min.
            if (curve == null || curve.Count == 0) return null;
            var pts = curve.OrderBy(c => c.AgeYears).ToList();
            double pct = (model ?? ProductionModel.Default).LegacyCurveRangePct / 100d;
            double peak = pts.Max(c => c.Value);
            var firstP = pts.FirstOrDefault(c => c.Value > 0);
            var fullP = pts.FirstOrDefault(c => c.Value >= peak * 0.98);
            return new YieldCurve
            {
                Legacy = pts,
                LegacyScale = pick == RangePick.Max ? 1 + pct : pick == RangePick.Min ? 1 - pct : 1,
                PeakKg = peak,
                FirstHarvestAge = firstP?.AgeYears ?? 0,
                FullProductionAge = fullP?.AgeYears ?? 0,
                DeclineStartAge = double.MaxValue
            };
        }

        /// <summary>
        /// Yield before alternate bearing. The source order is Legacy, then AgeCurve, then the
        /// profile shape.
        /// </summary>
        public double BaseKg(double age, ProductionModel model)
        {
            model = model ?? ProductionModel.Default;
            if (Legacy != null)
            {
                // Interpolate holds the first value before the first age, unlike CurveFraction,
                // which returns 0 there.
                double v = ProductionModel.Interpolate(
                    Legacy.Select(c => new[] { c.AgeYears, c.Value }).ToList(), age);
                return Math.Max(0, v * LegacyScale);
            }
            if (AgeCurve != null)
            {
                if (PeakKg <= 0) return 0;
                double frac = CurveFraction(AgeCurve, age);
                // The decline multiplies on top of the curve's own shape and never goes below
                // DeclineFloorFraction.
                if (age > DeclineStartAge)
                {
                    double t = age - DeclineStartAge;
                    // Example: a rate of 0.05 after 4 years gives 0.8 linear and about 0.815
                    // exponential. Linear decline reaches the default 0.2 floor after 16 years.
                    double f = ExponentialDecline
                        ? Math.Pow(1 - Math.Min(1, DeclineRate), t)
                        : 1 - DeclineRate * t;
                    frac *= Math.Max(model.DeclineFloorFraction, f);
                }
                return Math.Max(0, PeakKg * frac);
            }
            if (PeakKg <= 0 || age < FirstHarvestAge) return 0;
            double curveV;
            if (age < FullProductionAge)
            {
                // Normalizes the age to 0..1 across the ramp. The guard avoids dividing by a zero
                // width.
                double x = (age - FirstHarvestAge) / Math.Max(1e-6, FullProductionAge - FirstHarvestAge);
                curveV = PeakKg * Ramp(x, model.RampSteepness, model.RampStartFraction);
            }
            else if (age <= DeclineStartAge) curveV = PeakKg;
            else
            {
                double t = age - DeclineStartAge;
                double f = ExponentialDecline
                    ? Math.Pow(1 - Math.Min(1, DeclineRate), t)
                    : 1 - DeclineRate * t;
                curveV = PeakKg * Math.Max(model.DeclineFloorFraction, f);
            }
            return curveV;
        }

        /// <summary>Linear interpolation from a normalized {age, value} curve; 0 before the first point, last value after the end.</summary>
        public static double CurveFraction(IReadOnlyList<double[]> curve, double age)
        {
            if (curve == null || curve.Count == 0) return 0;
            // Expects points sorted by age, as From builds them. Before the first point the result
            // is 0, except exactly at that point.
            if (age <= curve[0][0]) return Math.Abs(age - curve[0][0]) < 1e-9 ? curve[0][1] : 0;
            for (int i = 1; i < curve.Count; i++)
            {
                if (age <= curve[i][0])
                {
                    double t = (age - curve[i - 1][0]) / Math.Max(1e-9, curve[i][0] - curve[i - 1][0]);
                    return curve[i - 1][1] + t * (curve[i][1] - curve[i - 1][1]);
                }
            }
            return curve[curve.Count - 1][1];
        }

        /// <summary>0→1: a logistic growth curve stretched to the normalized range (steepness k, first-harvest fraction start).</summary>
        public static double Ramp(double x, double k, double start)
        {
            // The logistic is rescaled so that Ramp(0) = start and Ramp(1) = 1 exactly. Example: k
            // = 8 and x = 0.5 give 0.08 + 0.92 × 0.5 = 0.54.
            x = Math.Max(0, Math.Min(1, x));
            double Logistic(double t) { return 1 / (1 + Math.Exp(-k * (t - 0.5))); }
            double lo = Logistic(0), hi = Logistic(1);
            double frac = (Logistic(x) - lo) / Math.Max(1e-9, hi - lo);
            return start + (1 - start) * frac;
        }

        /// <summary>Alternate bearing: ON when calendarYear has the parity of onYear, OFF otherwise.</summary>
        public double BearingFactor(double age, int calendarYear, int onYear, ProductionModel model)
        {
            double a = BearingA;
            // No swing applies before the first harvest.
            if (a <= 0 || age < FirstHarvestAge) return 1;
            // (calendarYear - onYear) % 2 = 0 = ON
            int onDiff = ((calendarYear - onYear) % 2 + 2) % 2;
            // The two-year mean is exactly 1, so the total crop is unchanged.
            return onDiff == 0 ? 1 + a : 1 - a;
        }
    }
}
