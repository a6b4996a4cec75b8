using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Salinity
{
    /// <summary>
    /// A computed quantity together with its honesty metadata. Every field the UI shows must
    /// be able to say where it came from and how much to trust it.
    /// </summary>
    public sealed class SalinityValue
    {
        public SalinityValue()
        {
        }

        public double? Value { get; set; }
        public string? Confidence { get; set; }
        public List<string> Flags { get; } = new List<string>();

        public bool Has(string flag)
        {
            return Flags.Contains(flag);
        }

        public static SalinityValue Of(double? value, string? confidence = null, params string[] flags)
        {
            SalinityValue result = new SalinityValue { Value = value, Confidence = confidence };
            // Null entries in the flags array are dropped.
            result.Flags.AddRange(flags.Where(f => f != null));
            return result;
        }
    }

    /// <summary>Unit conversions between TDS, EC and osmotic potential.</summary>
    public static class SalinityUnits
    {
        public const double TdsHighAboveMgPerL = 3200.0;
        public const double TdsFactorLow = 640.0;
        public const double TdsFactorHigh = 800.0;
        public const double NaMgPerMeq = 23.0;
        public const double CaMgPerMeq = 20.04;
        public const double MgMgPerMeq = 12.15;
        public const double ClMgPerMeq = 35.45;

        /// <summary>TDS/640 normally; TDS/800 above 3200 mg/L.</summary>
        public static double EcFromTds(double tdsMgPerL)
        {
            // TDS at or below 3200 mg/L divides by 640, above it by 800, so the result steps down
            // at the switch: 3200 gives 5.0 dS/m, 3201 gives about 4.0.
            return tdsMgPerL <= TdsHighAboveMgPerL ? tdsMgPerL / TdsFactorLow : tdsMgPerL / TdsFactorHigh;
        }

        /// <summary>Low, central and high EC from the two conversion factors.</summary>
        public static (double Low, double Central, double High) EcRangeFromTds(double tdsMgPerL)
        {
            // Low always uses 800 and High always uses 640, so Low ≤ High for positive TDS and
            // Central equals one of the two; 1600 mg/L gives (2.0, 2.5, 2.5).
            return (tdsMgPerL / TdsFactorHigh, EcFromTds(tdsMgPerL), tdsMgPerL / TdsFactorLow);
        }

        public static SalinityValue EcFromTdsValue(double tdsMgPerL)
        {
            return SalinityValue.Of(EcFromTds(tdsMgPerL), "derived", "tds_estimate");
        }

        public static double TdsFromEc(double ecDsPerM)
        {
            // The branch tests the 640-based product, so EC up to 5.0 uses 640 and above it uses
            // 800; 6.0 dS/m gives 4800 mg/L.
            return ecDsPerM * TdsFactorLow <= TdsHighAboveMgPerL ? ecDsPerM * TdsFactorLow : ecDsPerM * TdsFactorHigh;
        }

        /// <summary>EC is dS/m which equals mmho/cm.</summary>
        public static double MilliSiemensPerCm(double ecDsPerM)
        {
            return ecDsPerM;
        }

        public static double MicroSiemensPerCm(double ecDsPerM)
        {
            return ecDsPerM * 1000.0;
        }

        public static double FromMicroSiemensPerCm(double us)
        {
            return us / 1000.0;
        }

        /// <summary>
        /// Corrects EC to 25 degC with an approximate 1.9% per degC factor.
        /// </summary>
        public static SalinityValue TemperatureCorrected(double ecAtT, double temperatureC)
        {
            // At 25 °C the value is unchanged; 2.0 dS/m read at 30 °C divides by 1.095 to give
            // about 1.83.
            return SalinityValue.Of(ecAtT / (1.0 + 0.019 * (temperatureC - 25.0)), "derived", "temperature_approximation");
        }

        public static double TotalIonsMeqPerL(double ecDsPerM)
        {
            return 10.0 * ecDsPerM;
        }

        public static double OsmoticPressureAtm(double ecDsPerM)
        {
            return 0.4 * ecDsPerM;
        }

        /// <summary>Osmotic potential at field capacity, in bar.</summary>
        public static double OsmoticPotentialFcBar(double ece)
        {
            // Negative ECe is clamped to zero because Math.Pow with a negative base and a
            // fractional exponent returns NaN; ECe 4 gives about −3.15 bar.
            return -0.725 * Math.Pow(Math.Max(0.0, ece), 1.06);
        }

        /// <summary>ECe = ECsw x theta / theta_sp.</summary>
        public static double EceFromSoilWater(double ecSw, double theta, double thetaSaturationPaste)
        {
            // A non-positive saturation-paste water content returns 0 instead of dividing.
            return thetaSaturationPaste <= 0.0 ? 0.0 : ecSw * theta / thetaSaturationPaste;
        }

        /// <summary>SAR = Na / sqrt((Ca + Mg) / 2), concentrations in meq/L.</summary>
        public static double? Sar(double? naMeq, double? caMeq, double? mgMeq)
        {
            // Any missing ion, or Ca + Mg not above zero, gives null rather than a division by
            // zero or a root of a negative; Na 10, Ca 3, Mg 5 gives 10 / √4 = 5.
            if (!naMeq.HasValue || !caMeq.HasValue || !mgMeq.HasValue || caMeq.Value + mgMeq.Value <= 0.0)
            {
                return null;
            }

            return naMeq.Value / Math.Sqrt((caMeq.Value + mgMeq.Value) / 2.0);
        }

        public static double? SarFromMgPerL(double? na, double? ca, double? mg)
        {
            // mg/L is divided by each ion's mg per meq; a missing ion stays null, so the SAR is
            // null.
            return Sar(
                na.HasValue ? na.Value / NaMgPerMeq : (double?)null,
                ca.HasValue ? ca.Value / CaMgPerMeq : (double?)null,
                mg.HasValue ? mg.Value / MgMgPerMeq : (double?)null);
        }
    }

    /// <summary>Yield response functions.</summary>
    public static class SalinityResponseFunctions
    {
        /// <summary>Threshold increase for gypsiferous soils, in dS/m.</summary>
        public const double GypsumThresholdBonus = 2.0;

        /// <summary>Maas–Hoffman piecewise-linear, returning 0..100.</summary>
        public static double MaasHoffman(double ece, double threshold, double slopePercent)
        {
            // Slope is percent yield lost per dS/m above threshold; threshold 2, slope 10, ECe 5
            // gives 70, and the result is clamped to 0..100.
            double relative = ece <= threshold ? 100.0 : 100.0 - slopePercent * (ece - threshold);
            return Math.Max(0.0, Math.Min(100.0, relative));
        }

        /// <summary>
        /// S = 100 / (1 + (EC/EC50)^p), returning 100 at or below zero EC.
        /// </summary>
        public static double Sigmoid(double ece, double ec50, double p)
        {
            // Zero or negative ECe returns 100 before Math.Pow, which would give NaN for a
            // negative ratio with a fractional p.
            if (ece <= 0.0)
            {
                return 100.0;
            }

            return 100.0 / (1.0 + Math.Pow(ece / ec50, p));
        }

        /// <summary>EC at which the Maas–Hoffman line reaches 50% relative yield.</summary>
        public static double LinearEc50(double threshold, double slopePercent)
        {
            // Threshold 2 and slope 10 give 7 dS/m.
            return threshold + 50.0 / slopePercent;
        }

        /// <summary>Least-squares (EC50, p) of the sigmoid against MaasHoffman over 201 sample ECs from
        /// EC=0 to ECmax=threshold+100/slopePercent. EC50 is the closed-form linear estimate (see
        /// LinearEc50); p is found by a bounded error minimisation over [0.5, 40] by golden-section
        /// search.</summary>
        public static (double Ec50, double P) FitSigmoid(double threshold, double slopePercent)
        {
            double ec50 = LinearEc50(threshold, slopePercent);
            // End is where the linear curve reaches zero yield; threshold 2 and slope 10 give 12
            // dS/m.
            double end = threshold + 100.0 / slopePercent;

            double Error(double p)
            {
                double error = 0.0;
                for (int i = 0; i <= 200; i++)
                {
                    // 201 evenly spaced samples, step end / 200, both ends included.
                    double ece = end * i / 200.0;
                    double delta = Sigmoid(ece, ec50, p) - MaasHoffman(ece, threshold, slopePercent);
                    error += delta * delta;
                }

                return error;
            }

            double low = 0.5;
            double high = 40.0;
            // Golden-section search assumes the error has a single minimum in p over [0.5, 40].
            double golden = (Math.Sqrt(5.0) - 1.0) / 2.0;
            double c = high - golden * (high - low);
            double d = low + golden * (high - low);
            // Each pass shrinks the bracket by about 0.618; after 80 passes its width is below
            // 1e-15. Both Error calls are repeated every pass.
            for (int iteration = 0; iteration < 80; iteration++)
            {
                if (Error(c) < Error(d))
                {
                    high = d;
                }
                else
                {
                    low = c;
                }

                c = high - golden * (high - low);
                d = low + golden * (high - low);
            }

            // p is the midpoint of the final bracket; EC50 is not fitted.
            return (ec50, (low + high) / 2.0);
        }

        /// <summary>
        /// FAO-56 salinity Ks, optionally reduced by the water-stress depletion form
        /// Ks = (TAW − Dr) / (TAW − RAW).
        /// </summary>
        public static SalinityValue Fao56Ks(double ece, double threshold, double slopePercent, double ky, double? taw = null, double? raw = null, double? depletion = null)
        {
            // Beyond the model range no Ks is given.
            if (slopePercent > 0.0 && ece >= threshold + 50.0 / slopePercent)
            {
                return SalinityValue.Of(null, null, "outside_model_range");
            }

            // A Ky of zero or less is treated as 1; threshold 2, slope 10, Ky 1, ECe 4 gives 0.8.
            double ksSalt = ece <= threshold ? 1.0 : 1.0 - slopePercent / (100.0 * (ky > 0.0 ? ky : 1.0)) * (ece - threshold);

            double ksFull = ksSalt;
            // Water stress applies only when depletion exceeds RAW and TAW exceeds RAW, which also
            // keeps the divisor positive; TAW 100, RAW 50, Dr 75 halves Ks.
            if (taw.HasValue && raw.HasValue && depletion.HasValue && depletion.Value > raw.Value && taw.Value > raw.Value)
            {
                ksFull = ksSalt * (taw.Value - depletion.Value) / (taw.Value - raw.Value);
            }

            // Depletion beyond TAW would give a negative product, so the result is clamped to
            // 0..1.
            return SalinityValue.Of(Math.Max(0.0, Math.Min(1.0, ksFull)));
        }

        /// <summary>
        /// Threshold capped at the stage limit, plus the gypsum bonus on gypsiferous soil.
        /// </summary>
        public static double AdjustedThreshold(double threshold, bool gypsiferous, double? stageLimit = null)
        {
            // The stage cap is applied before the gypsum bonus, so a gypsiferous result can exceed
            // the cap by 2; threshold 4, cap 3 gives 5.
            double limited = stageLimit.HasValue ? Math.Min(threshold, stageLimit.Value) : threshold;
            return gypsiferous ? limited + GypsumThresholdBonus : limited;
        }

        /// <summary>Depth-weighted root-zone EC. The quartered model weights by uptake 40/30/20/10;
        /// equal-thickness layers are the non-quartered fallback.</summary>
        public static double RootZoneEce(IReadOnlyList<double> quarters, bool uptakeWeighted = false)
        {
            // Null or empty input gives 0.
            if (quarters == null || quarters.Count == 0)
            {
                return 0.0;
            }

            // Weights apply only to exactly four values; any other count uses the plain mean even
            // when uptakeWeighted is set. For [8, 6, 4, 2], weighted gives 6.0 and the mean gives
            // 5.
            if (uptakeWeighted && quarters.Count == 4)
            {
                return 0.4 * quarters[0] + 0.3 * quarters[1] + 0.2 * quarters[2] + 0.1 * quarters[3];
            }

            return quarters.Average();
        }
    }
}
