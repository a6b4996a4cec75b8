using System;
using System.Linq;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Tolerance;

namespace RevitLandscapePlugin.Core.Salinity
{
    /// <summary>
    /// The published salinity relationships: each step of a check, the assembly of the crop
    /// from the plant record, and the irrigation step (section 15.2). Functions that calculate
    /// report the units they take and return.
    /// </summary>
    public static class SalinityChecks
    {
        // ================================================== crop stress (the check) ======

        /// <summary>The salt stress coefficient Ks_salt as a Maas-Hoffman straight line: 1 up to
        /// the threshold, then falling linearly to 0 at the response's full-stress salinity
        /// (EceFullStress).</summary>
        public static double KsSalt(double ece, SalinityResponse r)
        {
            if (ece <= r.EceThreshold) return 1.0;
            double zeroAt = r.EceFullStress;
            if (ece >= zeroAt) return 0.0;
            // This runs only when the threshold < ece < EceFullStress, so the denominator is
            // positive. Example: threshold 2, full stress 10, ece 6 give 0.5.
            return 1.0 - (ece - r.EceThreshold) / (zeroAt - r.EceThreshold);
        }

        /// <summary>The Maas-Hoffman relative yield at a root-zone salinity, returned as yield
        /// retention: 1 at/under the threshold, falling by SlopePercent per unit ECe above it,
        /// bounded to 0..1.</summary>
        public static double MaasHoffmanRelativeYield(double ece, SalinityResponse r)
        {
            // Example: threshold 2, slope 10 %, ece 5 give 1 − 10·3/100 = 0.7.
            return Math.Max(0.0, Math.Min(1.0, 1.0 - r.SlopePercent * Math.Max(0.0, ece - r.EceThreshold) / 100.0));
        }

        /// <summary>Mean root-zone soil salinity (ECe) from the irrigation ECw and the leaching
        /// fraction, FAO-29 style: the soil-water salinity at each quarter boundary is
        /// ECw/max(LF, 1 − (1 − LF)·cumulative share), the values are averaged and halved.
        /// The quarters default to the configured root distribution.</summary>
        public static double Fao29Ece(double ecw, double leachingFraction, double[] quarters = null)
        {
            quarters = quarters ?? SalinityDefaults.Default.RootDistribution.Quarters;
            // At the deepest boundary mp equals lf, so this 0.01 floor is what keeps ECw/max(LF,
            // mp) from dividing by zero there; values above 1 are cut to 1.
            double lf = Math.Max(0.01, Math.Min(1.0, leachingFraction));
            double[] icc = new double[quarters.Length + 1];
            // The surface value ECw is an extra point in the average, and with no quarters the
            // result is ECw/2.
            icc[0] = ecw;
            double cum = 0.0;
            for (int q = 0; q < quarters.Length; q++)
            {
                cum += quarters[q];
                // Dividing by the sum lets the quarter shares total any amount, not only 1.
                double mp = 1.0 - (1.0 - lf) * cum / quarters.Sum();
                icc[q + 1] = ecw / Math.Max(lf, mp);
            }
            // Halving turns soil-water salinity into ECe. Example: quarters 0.4/0.3/0.2/0.1, LF
            // 0.15, ECw 1 give points 1, 1.52, 2.47, 4.26, 6.67, mean 3.18, ECe 1.59.
            return icc.Average() / 2.0;
        }

        /// <summary>The Rhoades leaching requirement, LR = ECw/(5·ECe_tol − ECw): the fraction of
        /// irrigation water that must leach below the root zone so the mean root-zone salinity
        /// does not exceed the crop's tolerance. Clamps to 0..1; LR = 1 when ECw ≥ 5·ECe.</summary>
        public static double RhoadesLeachingRequirement(double ecw, double eceTolerated)
        {
            double denom = 5.0 * eceTolerated - ecw;
            // Example: ECw 1, ECe 2.5 give 1/11.5 ≈ 0.087.
            return denom <= 0.0 ? 1.0 : Math.Max(0.0, Math.Min(1.0, ecw / denom));
        }

        /// <summary>The leaching depth term from the equilibrium model (section 15.2), in mm:
        /// dl = k·zs·(ECe_now − ECe_eq)/(ECe_target − ECe_eq). Zero when the soil is already at
        /// or below the target; the target is floored above the equilibrium value so the
        /// denominator stays positive. k and zs are the leaching-depth knobs.</summary>
        public static double LeachingDepthMm(double k, double soilDepthMm, double eceNow,
            double eceTarget, double eceEquilibrium)
        {
            double target = Math.Max(eceTarget, eceEquilibrium * 1.1);
            // When the equilibrium value is zero or negative, scaling it by 1.1 cannot lift the
            // target above it, so a fixed 0.1 step keeps the denominator below positive.
            if (target <= eceEquilibrium) target = eceEquilibrium + 0.1;
            if (eceNow <= target) return 0.0;
            // The ratio is above 1 whenever this line runs, so the depth jumps from 0 to more than
            // k·zs once eceNow passes the target. Example: k 1, zs 500 mm, now 6, equilibrium 2,
            // target 4 gives 500·4/2 = 1000 mm.
            return k * soilDepthMm * (eceNow - eceEquilibrium) / (target - eceEquilibrium);
        }

        /// <summary>The applied water with a salinity allowance: ET/(1 − lr), growing with the
        /// leaching requirement and equal to ET at lr = 0.</summary>
        public static double AppliedWater(double et, double leachingRequirement)
        {
            // An lr of 1 or more gives ET·1e6 instead of a division by zero. Example: ET 5, lr 0.2
            // give 6.25.
            return et / Math.Max(1e-6, 1.0 - leachingRequirement);
        }

        /// <summary>Leaching fraction at low drainage frequency (NMSU-WQ-150, section 13.6):
        /// LF = 0.3086/(ECe/ECw)^1.702. The ratio ECe/ECw is dimensionless, so ECe and ECw are in
        /// the same units.</summary>
        public static double NmsuLeachingFractionLowFrequency(double ece, double ecw)
        {
            // The result is not bounded: at a ratio of 0.5 LF is about 1.0, and below that it
            // exceeds 1. Example: a ratio of 2 gives about 0.095.
            return 0.3086 / Math.Pow(ece / ecw, 1.702);
        }

        /// <summary>Leaching fraction at high drainage frequency (NMSU-WQ-150, section 13.6):
        /// LF = 0.1794/(ECe/ECw)^3.0417. The ratio ECe/ECw is dimensionless, so ECe and ECw are in
        /// the same units.</summary>
        public static double NmsuLeachingFractionHighFrequency(double ece, double ecw)
        {
            // Example: a ratio of 2 gives about 0.022. As with the low-frequency form, the result
            // is not bounded.
            return 0.1794 / Math.Pow(ece / ecw, 3.0417);
        }

        // ================================================== assembly ======================

        /// <summary>The straight-line response (section 14.4.5). Source order: (1) an explicit
        /// threshold and slope from the resolved seed; (2) the plant library's salinity tolerance -
        /// its Maas-Hoffman threshold/slope, else a slope derived from the band between optimum
        /// max and tolerance max - with a seed threshold replacing the library's; (3) the rating
        /// class on its own (flagged); (4) no straight-line response (null).</summary>
        public static SalinityResponse ResponseFor(PlantSpeciesData species,
            ToleranceConversions cv = null, SalinityDefaults d = null, SalinitySeed seed = null)
        {
            if (species == null) return null;
            cv = cv ?? ToleranceConversions.LoadDefault();
            d = d ?? SalinityDefaults.Default;
            var local = (seed ?? SalinitySeed.Default).Resolve(species);
            // Ky is the water half and must come through whatever path wins the salt half.
            double ky = local.Ky ?? d.Yield.KyDefault;
            SalinityResponse r = null;

            // Explicit threshold and slope win over the tolerance band and rating.
            if (local.EceThreshold.HasValue && local.SlopePercent.HasValue)
            {
                r = new SalinityResponse { EceThreshold = local.EceThreshold.Value, SlopePercent = local.SlopePercent.Value, Source = local.Source };
            }
            else
            {
                var tol = ToleranceBootstrap.Effective(species, cv).SoilSalinity;
                if (tol != null)
                {
                    string lib = "Plant library tolerance (" + (tol.Source ?? "?") + (string.IsNullOrEmpty(tol.SourceRef) ? "" : ": " + tol.SourceRef) + ")";
                    if (tol.IsMaasHoffman && tol.Threshold.HasValue && tol.Slope.HasValue)
                    {
                        r = new SalinityResponse { EceThreshold = tol.Threshold.Value, SlopePercent = tol.Slope.Value, Source = lib };
                    }
                    else if (tol.OptMax.HasValue && tol.TolMax.HasValue && tol.TolMax.Value > tol.OptMax.Value)
                    {
                        // Yield falls from 100 % to the yellow minimum across the band. Example:
                        // OptMax 2, TolMax 6, YellowMinYield 70 give 30/4 = 7.5 % per unit.
                        r = new SalinityResponse
                        {
                            EceThreshold = tol.OptMax.Value,
                            SlopePercent = (100.0 - cv.MaasHoffman.YellowMinYield) / (tol.TolMax.Value - tol.OptMax.Value),
                            Source = lib + " - slope derived from the tolerance band"
                        };
                    }
                }

                // A seed threshold replaces the library's; the slope stays the library's.
                if (r != null && local.EceThreshold.HasValue)
                {
                    r.EceThreshold = local.EceThreshold.Value;
                    // The seed's source leads the label, and the library's follows after "slope:".
                    r.Source = local.Source + "; slope: " + r.Source;
                }
            }

            // (3) Rating class on its own; its result is flagged and labelled.
            if (r == null && !string.IsNullOrWhiteSpace(local.ToleranceClass) &&
                d.Rating?.Classes != null &&
                d.Rating.Classes.TryGetValue(local.ToleranceClass.Trim().ToUpperInvariant(), out double[] cls) &&
                cls.Length >= 2)
            {
                // cls[0] is the threshold and cls[1] the slope. Classes with fewer than two values
                // leave the response null.
                r = new SalinityResponse
                {
                    EceThreshold = cls[0],
                    SlopePercent = cls[1],
                    Source = local.ToleranceClass + " rating only - " + d.Rating.Source,
                    Confidence = "fromRating"
                };
            }

            // Ky, the rating and the other fields are applied only to a response that some path
            // produced.
            if (r == null) return null;

            r.Ky = ky;                                           // resolved once above
            r.Rating = local.ToleranceClass;
            r.Basis = local.Basis;
            // The rating path already set "fromRating", so the seed's confidence cannot replace
            // it.
            r.Confidence = r.Confidence ?? local.Confidence ?? "tableValue";
            r.SarMax = local.SarMax;
            r.RootstockExclusion = local.RootstockExclusion;
            // This is the smallest positive stage limit, and null when there are no stage limits
            // or none is positive.
            r.YoungStageMaxEce = local.StageLimits?.Where(s => s != null && s.MaxEce > 0).Select(s => (double?)s.MaxEce).Min();

            // A published 50 %-yield point wins for the sigmoid; otherwise it is fitted from the
            // straight line.
            if (local.Ec50.HasValue && local.SigmoidP.HasValue) { r.Ec50 = local.Ec50.Value; r.SigmoidP = local.SigmoidP.Value; }
            else if (r.SlopePercent > 0) { (r.Ec50, r.SigmoidP) = SalinityResponseFunctions.FitSigmoid(r.EceThreshold, r.SlopePercent); }

            // A vegetative-stage threshold for a young crop (else the establishment one).
            r.EceVegThreshold = local.EceVegThreshold ?? r.EceThreshold;
            // Each vegetative value falls back on its own, so a seed may supply only one.
            r.SlopeVegPercent = local.SlopeVegPercent ?? r.SlopePercent;
            r.FoliarClass = local.FoliarSensitivityClass;
            r.ClToleranceMeqPerL = local.ClToleranceMeqPerL;
            r.NaToleranceMeqPerL = local.NaToleranceMeqPerL;
            r.BoronThresholdMgPerL = local.BoronThresholdMgPerL;
            r.EspTolerancePercent = local.EspTolerancePercent;
            r.MortalityEce = local.MortalityEce;
            return r;
        }

        // ================================================== the crop year =================

        /// <summary>Assemble the crop year from a plant record: the mature basal Kcb (falling back to
        /// the mature crop coefficient, 0.7 when the record has none, less the configured offset and
        /// at least 0.1) and the depletion fraction p, governing the Ks_water the check folds with
        /// the salt stress.</summary>
        public static CropYear CropFor(PlantSpeciesData species, double rootDepthM, double canopyCover,
            SalinityDefaults d = null, SalinitySeed seed = null)
        {
            d = d ?? SalinityDefaults.Default;
            var local = (seed ?? SalinitySeed.Default).Resolve(species);
            // A missing plant record or a non-positive mature coefficient falls back to 0.7.
            double kc = species != null && species.CropCoefficientMature > 0 ? species.CropCoefficientMature : 0.7;
            // Example: Kc 0.7 with an offset of 0.15 gives Kcb 0.55. A seed Kcb skips both the
            // offset and the 0.1 floor.
            return new CropYear
            {
                RootDepthM = rootDepthM,
                CanopyCover = canopyCover,
                Kcb = local.KcbMature ?? Math.Max(0.1, kc - d.PlantTranspiration.KcbOffsetFromKc),
                DepletionFraction = local.DepletionFraction ?? d.PlantTranspiration.DepletionFractionP
            };
        }
    }
}
