using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Irrigation;

namespace RevitLandscapePlugin.Core.Salinity
{
    /// <summary>Management: leaching fraction, LR, and reclamation.</summary>
    public static class SalinityLeaching
    {
        // Ayers & Westcot Table 5: LF -> ratio of average to applied water salinity.
        public static readonly double[] TableLf = { 0.05, 0.10, 0.15, 0.20, 0.25, 0.30, 0.40 };
        /// <summary>
        /// Pairs with TableLf by index; both arrays must keep the same length and TableLf must stay
        /// ascending for the interpolation.
        /// </summary>
        public static readonly double[] TableX = { 3.2, 2.1, 1.6, 1.3, 1.2, 1.0, 0.9 };

        /// <summary>Reclamation model's default leaching coefficients K.</summary>
        public const double ReclamationKIntermittent = 0.15;
        public const double ReclamationKPonding = 0.30;
        public const double ReclamationKBoron = 0.60;

        /// <summary>Drip is high frequency; sprinklers are high unless watered less often than every 3 days; others are low.</summary>
        public static IrrigationFrequency FrequencyOf(string? method, int? intervalDays = null)
        {
            // Spaces and hyphens become underscores, so "Micro Spray" reads as "micro_spray". The
            // drip-family test runs first, so that method is High whatever the interval. Null or
            // unmatched text is Low.
            string text = (method ?? string.Empty).Trim().ToLowerInvariant().Replace(' ', '_').Replace('-', '_');

            if (text.Contains("drip") || text.Contains("micro") || text.Contains("bubbler") || text.Contains("emitter"))
            {
                return IrrigationFrequency.High;
            }

            if (text.Contains("sprinkler") || text.Contains("spray") || text.Contains("rotor"))
            {
                // A sprinkler with no interval given counts as high frequency.
                return !intervalDays.HasValue || intervalDays.Value <= 3 ? IrrigationFrequency.High : IrrigationFrequency.Low;
            }

            return IrrigationFrequency.Low;
        }

        /// <summary>Ayers & Westcot 1985 Table 5 concentration factor, log-log interpolated.</summary>
        public static double ConcentrationFactor(double leachingFraction)
        {
            // LF is clamped to 0.05..0.40, so smaller values give 3.2 and larger ones 0.9.
            double lf = Math.Max(TableLf[0], Math.Min(TableLf[TableLf.Length - 1], leachingFraction));

            for (int i = 1; i < TableLf.Length; i++)
            {
                if (lf <= TableLf[i])
                {
                    double t = (lf - TableLf[i - 1]) / (TableLf[i] - TableLf[i - 1]);
                    // Interpolation is linear in log X; LF 0.125 lies midway between 2.1 and 1.6
                    // and gives √(2.1 × 1.6) ≈ 1.83.
                    return Math.Exp(Math.Log(TableX[i - 1]) + t * (Math.Log(TableX[i]) - Math.Log(TableX[i - 1])));
                }
            }

            return TableX[TableX.Length - 1];
        }

        /// <summary>FAO-56 Eq. 97: ECe = ECw (1 + LF) / (5 LF).</summary>
        public static double Fao56Ece(double ecw, double leachingFraction)
        {
            // LF is floored at 1e-6 to avoid division by zero; ECw 1, LF 0.15 gives 1.15 / 0.75 ≈
            // 1.53.
            return ecw * (1.0 + leachingFraction) / (5.0 * Math.Max(1e-6, leachingFraction));
        }

        /// <summary>Steady-state ECe: ECw x concentration factor at low frequency, the inverse of the
        /// NMSU high-frequency LR curve at high frequency.</summary>
        public static double SteadyStateEce(double ecw, double leachingFraction, IrrigationFrequency frequency)
        {
            // The high-frequency branch solves LF = 0.1794 / (ECe/ECw)^3.0417 for ECe, so LF
            // 0.1794 gives ECe equal to ECw.
            return frequency == IrrigationFrequency.High
                ? ecw * Math.Pow(0.1794 / Math.Max(1e-6, leachingFraction), 1.0 / 3.0417)
                : ConcentrationFactor(leachingFraction) * ecw;
        }

        /// <summary>
        /// ECe at which Maas–Hoffman gives the target yield. Target yield defaults to 100%,
        /// which returns the threshold.
        /// </summary>
        public static double TargetEce(double threshold, double slopePercent, double targetYieldPercent = 100.0)
        {
            // A slope of zero or less also returns the threshold. Threshold 2, slope 10, target 90
            // gives 3.
            if (targetYieldPercent >= 100.0 || slopePercent <= 0.0)
            {
                return threshold;
            }

            return threshold + (100.0 - targetYieldPercent) / slopePercent;
        }

        /// <summary>
        /// FAO-56 Eq. 98, LR = ECw / (5 ECe − ECw). Flagged when ECw reaches 5 ECe, where it
        /// is undefined.
        /// </summary>
        public static SalinityValue RhoadesLr(double ecw, double eceTarget)
        {
            // At ECw ≥ 5 ECe the denominator is zero or negative. ECw 1 with target 2 gives 1/9 ≈
            // 0.11.
            if (ecw >= 5.0 * eceTarget)
            {
                return SalinityValue.Of(null, null, "water_too_saline");
            }

            return SalinityValue.Of(Math.Max(0.0, ecw / (5.0 * eceTarget - ecw)));
        }

        public static double NmsuLow(double eceTarget, double ecw)
        {
            // The ratio is infinite when ECw is zero; LeachingRequirement returns before calling
            // this. ECe/ECw = 2 gives about 0.095.
            return 0.3086 / Math.Pow(eceTarget / ecw, 1.702);
        }

        public static double NmsuHigh(double eceTarget, double ecw)
        {
            return 0.1794 / Math.Pow(eceTarget / ecw, 3.0417);
        }

        /// <summary>The LR that keeps the root-zone EC at target in steady state, given the water.</summary>
        public static SalinityValue LeachingRequirement(double ecw, double eceTarget, IrrigationFrequency frequency)
        {
            // The zero-water check comes first; with ECw and target both 0 the saline test below
            // would also fire.
            if (ecw <= 0.0)
            {
                return SalinityValue.Of(0.0);
            }

            if (ecw >= 5.0 * eceTarget)
            {
                return SalinityValue.Of(null, null, "water_too_saline");
            }

            double lr = frequency == IrrigationFrequency.High ? NmsuHigh(eceTarget, ecw) : NmsuLow(eceTarget, ecw);
            // The curve value is clamped to 0..1.
            return SalinityValue.Of(Math.Max(0.0, Math.Min(1.0, lr)));
        }

        /// <summary>Gross depth for one event given crop ET, distribution uniformity, and leaching requirement.</summary>
        public static double GrossDepth(double etc, double distributionUniformity, double leachingRequirement)
        {
            // Both divisors are floored at 1e-6; ETc 5 mm, DU 0.8, LR 0.1 gives about 6.94 mm. LR
            // 1 gives a very large depth.
            return etc / Math.Max(1e-6, distributionUniformity) / Math.Max(1e-6, 1.0 - leachingRequirement);
        }

        /// <summary>
        /// Water depth to reclaim a soil from the initial to the target ECe:
        /// soil depth x K / (ECe target / ECe initial), with K the leaching coefficient.
        /// Zero when the target is not positive or the soil is already at or below it.
        /// </summary>
        public static double ReclamationDepth(double soilDepth, double eceInitial, double eceTarget, double k = ReclamationKIntermittent)
        {
            // Equals depth × K × ECe initial / ECe target; 1 m of soil from 10 to 2 dS/m with K
            // 0.15 needs 0.75 m of water.
            return eceTarget <= 0.0 || eceInitial <= eceTarget ? 0.0 : soilDepth * k / (eceTarget / eceInitial);
        }
    }

    /// <summary>Toxicity, the infiltration hazard, and sodicity.</summary>
    public static class SalinityToxicity
    {
        public static RootstockExclusion ExclusionOf(string? text)
        {
            // Null or unrecognised text gives Medium.
            switch ((text ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "low":
                    return RootstockExclusion.Low;
                case "high":
                    return RootstockExclusion.High;
                default:
                    return RootstockExclusion.Medium;
            }
        }

        /// <summary>
        /// Infiltration hazard from the SAR band's EC bounds in SalinityDefaults.
        /// </summary>
        public static Restriction? Infiltration(double? sar, double ecw, SalinityDefaults? d = null)
        {
            if (!sar.HasValue)
            {
                return null;
            }

            SalinityDefaults.HazardBand band = (d ?? SalinityDefaults.Default).Infiltration.BandFor(sar.Value);

            // The "none" bound is tested before the "severe" bound, so None wins if the two
            // overlap.
            return ecw >= band.EcNoneAbove ? Restriction.None : ecw <= band.EcSevereBelow ? Restriction.Severe : Restriction.SlightToModerate;
        }

        /// <summary>Worst sodium, chloride or boron restriction for the irrigation method, shifted by rootstock.</summary>
        public static Restriction? IonClass(WaterQualityAssessment? water, bool overhead, RootstockExclusion rootstock = RootstockExclusion.Medium)
        {
            if (water == null)
            {
                return null;
            }

            // Overhead irrigation also counts surface sodium alongside the sprinkler values.
            Restriction?[] parameters = overhead
                ? new Restriction?[] { water.SodiumSprinkler, water.ChlorideSprinkler, water.Boron, water.SodiumSurface }
                : new Restriction?[] { water.SodiumSurface, water.ChlorideSurface, water.Boron };

            List<Restriction> usable = parameters.Where(p => p.HasValue).Select(p => p.Value).ToList();
            // With no assessed ion the result is null, not None.
            if (usable.Count == 0)
            {
                return null;
            }

            // Max picks the worst class by Restriction's ordering, None lowest and Severe highest.
            return Shift(usable.Max(), rootstock);
        }

        /// <summary>Rootstock shifts one class harsher at Low exclusion and one class milder at High; Medium is unchanged.</summary>
        public static Restriction Shift(Restriction r, RootstockExclusion rootstock)
        {
            // Steps rely on adjacent enum values; the guards keep the result inside None..Severe.
            if (rootstock == RootstockExclusion.Low && r < Restriction.Severe)
            {
                return r + 1;
            }

            if (rootstock == RootstockExclusion.High && r > Restriction.None)
            {
                return r - 1;
            }

            return r;
        }

        /// <summary>Soil SAR against the crop's maximum; above it is severe, above two thirds of it slight to moderate.</summary>
        public static Restriction? Sodicity(double? soilSar, double? sarMax)
        {
            if (!soilSar.HasValue || !sarMax.HasValue || sarMax.Value <= 0.0)
            {
                return null;
            }

            if (soilSar.Value > sarMax.Value)
            {
                return Restriction.Severe;
            }

            // With a maximum of 12: above 12 is severe, above 8 slight to moderate, otherwise
            // none.
            return soilSar.Value > sarMax.Value * 2.0 / 3.0 ? Restriction.SlightToModerate : Restriction.None;
        }

        /// <summary>True when the soil Ca:Na ratio is below 0.5.</summary>
        public static bool LowCalciumToSodium(double? caMeq, double? naMeq)
        {
            // Missing values or zero sodium give false.
            return caMeq.HasValue && naMeq.HasValue && naMeq.Value > 0.0 && caMeq.Value / naMeq.Value < 0.5;
        }

        /// <summary>
        /// After enough consecutive severe years the yearly class is raised to severe.
        /// </summary>
        public static Restriction RaiseAfterBuildUp(Restriction yearly, int consecutiveSevereYears, int yearsToRaise = 3)
        {
            // The rule only ever raises a class; an already severe year is unchanged.
            return consecutiveSevereYears >= yearsToRaise && yearly < Restriction.Severe ? Restriction.Severe : yearly;
        }
    }

    /// <summary>The result color is the worst non-green group, never a weighted compromise.</summary>
    public static class SalinityClassify
    {
        public static YieldClass Of(double? relativeYieldPercent)
        {
            if (!relativeYieldPercent.HasValue)
            {
                // A missing yield is NotViable, while a missing restriction below is Green.
                return YieldClass.NotViable;
            }

            double y = relativeYieldPercent.Value;
            // 99.95 rather than 100 keeps values that differ from 100 only by rounding Green.
            if (y >= 99.95)
            {
                return YieldClass.Green;
            }

            if (y >= 90.0)
            {
                return YieldClass.Yellow;
            }

            if (y >= 75.0)
            {
                return YieldClass.Orange;
            }

            return y >= 50.0 ? YieldClass.Red : YieldClass.NotViable;
        }

        public static YieldClass Of(Restriction? r)
        {
            if (r == null || r == Restriction.None)
            {
                return YieldClass.Green;
            }

            // Slight to moderate is orange; anything harsher is red.
            return r == Restriction.SlightToModerate ? YieldClass.Orange : YieldClass.Red;
        }

        /// <summary>The worst of the three axes and which one won, because the UI has to say.</summary>
        public static (YieldClass Class, string Axis) Worst(YieldClass salinity, Restriction? toxicity, Restriction? sodicity)
        {
            (YieldClass Class, string Axis) worst = (salinity, "salinity");
            YieldClass t = Of(toxicity);
            // The strict comparison lets ties keep the earlier axis, salinity first, then
            // toxicity.
            if (t > worst.Class)
            {
                worst = (t, "toxicity");
            }

            YieldClass s = Of(sodicity);
            if (s > worst.Class)
            {
                worst = (s, "sodicity");
            }

            return worst;
        }
    }
}
