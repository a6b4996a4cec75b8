/*
 * Computes the Universal Thermal Climate Index and names its stress band; the class holds no
 * state. Compute screens the inputs, turns relative humidity into vapour pressure through
 * SaturationHpa, and hands air temperature, wind, the radiant difference Tmrt − Ta and that
 * pressure to the private Polynomial. Polynomial returns Ta plus a fitted offset. StressCategory
 * maps any result, NaN included, to one of eleven labels. A caller can therefore chain Compute and
 * StressCategory directly, since an out-of-range input becomes NaN and then the "out of range"
 * label.
 */
namespace RevitLandscapePlugin.Core.Simulations;

using System;

/// <summary>
/// The Universal Thermal Climate Index, computed with its operational
/// polynomial approximation.
/// </summary>
public static class Utci
{
    /// <summary>UTCI in °C from Ta (°C), Tmrt (°C), wind at 10 m (m/s), RH (%).</summary>
    public static double Compute(double ta, double tmrt, double v10, double rh, bool limitInputs = true)
    {
        // With limitInputs on, any value outside these bounds gives NaN instead of a number: Ta
        // within −50..50 °C, Tmrt − Ta within −30..70 and wind within 0.5..17 m/s, with the bounds
        // themselves accepted. Relative humidity is never checked. Passing false skips the guard
        // and evaluates the polynomial whatever the inputs are.
        if (limitInputs &&
            (ta < -50 || ta > 50 || tmrt - ta < -30 || tmrt - ta > 70 || v10 < 0.5 || v10 > 17))
            return double.NaN;

        // Actual vapour pressure is the saturation pressure times rh/100, divided by 10 to go from
        // hPa to kPa, the unit Polynomial expects. With 23.4 hPa and rh 50 this gives 1.17 kPa.
        double pa = SaturationHpa(ta) * (rh / 100.0) / 10.0;   // vapour pressure, kPa
        return Polynomial(ta, v10, tmrt - ta, pa);
    }

    /// <summary>Saturation vapour pressure (hPa).</summary>
    public static double SaturationHpa(double ta)
    {
        // Seven coefficients for powers of the absolute temperature from t^-2 up to t^4; their
        // order must match the exponent i − 2 used in the loop below.
        double[] a = { -2836.5744, -6028.076559, 19.54263612, -0.02737830188,
                        1.6261698e-5, 7.0229056e-10, -1.8680009e-13 };
        // The fit works on kelvin, not Celsius.
        double t = ta + 273.15;
        // The exponent starts from a logarithmic term in kelvin, to which the power series is
        // added.
        double g = 2.7150305 * Math.Log(t);
        // Adds a[i]·t^(i−2), so i = 0 contributes a[0]/t² and i = 6 contributes a[6]·t⁴.
        for (int i = 0; i < a.Length; i++) g += a[i] * Math.Pow(t, i - 2);
        // exp(g) is the pressure in pascals; the factor 0.01 turns it into hPa, and Compute
        // divides by 10 again to get kPa.
        return Math.Exp(g) * 0.01;
    }

    /// <summary>
    /// Bands are half-open with the lower bound included: 26 exactly is moderate heat stress, 25.99
    /// is no thermal stress and 31.9 is still moderate heat stress. NaN is tested first because
    /// every comparison with NaN is false, so without that test it would fall through to extreme
    /// heat stress.
    /// </summary>
    public static string StressCategory(double utci) =>
        double.IsNaN(utci) ? "out of range" :
        utci < -40 ? "extreme cold stress" :
        utci < -27 ? "very strong cold stress" :
        utci < -13 ? "strong cold stress" :
        utci < 0 ? "moderate cold stress" :
        utci < 9 ? "slight cold stress" :
        utci < 26 ? "no thermal stress" :
        utci < 32 ? "moderate heat stress" :
        utci < 38 ? "strong heat stress" :
        utci < 46 ? "very strong heat stress" :
        "extreme heat stress";

    // UTCI = Ta + polynomial(Ta, V, Tmrt−Ta, Pa), kPa input.
    private static double Polynomial(double tdb, double v, double d, double pa)
    {
        // Sums Ta, a constant and products of powers of Ta, wind, the radiant difference d and the
        // vapour pressure pa in kPa, up to sixth-degree terms such as tdb^6, d^6 and pa^6. The
        // inputs must arrive in these units, which is why Compute converts humidity first. The
        // coefficients are positional, so changing any single term shifts every result. No range
        // check happens here, so unguarded calls rely on the check in Compute.
        return tdb + 6.07562052e-1 + -2.27712343e-2 * tdb + 8.06470249e-4 * tdb * tdb + -1.54271372e-4 * tdb * tdb * tdb + -3.24651735e-6 * tdb * tdb * tdb * tdb + 7.32602852e-8 * tdb * tdb * tdb * tdb * tdb + 1.35959073e-9 * tdb * tdb * tdb * tdb * tdb * tdb + -2.25836520 * v + 8.80326035e-2 * tdb * v + 2.16844454e-3 * tdb * tdb * v + -1.53347087e-5 * tdb * tdb * tdb * v + -5.72983704e-7 * tdb * tdb * tdb * tdb * v + -2.55090145e-9 * tdb * tdb * tdb * tdb * tdb * v + -7.51269505e-1 * v * v + -4.08350271e-3 * tdb * v * v + -5.21670675e-5 * tdb * tdb * v * v + 1.94544667e-6 * tdb * tdb * tdb * v * v + 1.14099531e-8 * tdb * tdb * tdb * tdb * v * v + 1.58137256e-1 * v * v * v + -6.57263143e-5 * tdb * v * v * v + 2.22697524e-7 * tdb * tdb * v * v * v + -4.16117031e-8 * tdb * tdb * tdb * v * v * v + -1.27762753e-2 * v * v * v * v + 9.66891875e-6 * tdb * v * v * v * v + 2.52785852e-9 * tdb * tdb * v * v * v * v + 4.56306672e-4 * v * v * v * v * v + -1.74202546e-7 * tdb * v * v * v * v * v + -5.91491269e-6 * v * v * v * v * v * v + 3.98374029e-1 * d + 1.83945314e-4 * tdb * d + -1.73754510e-4 * tdb * tdb * d + -7.60781159e-7 * tdb * tdb * tdb * d + 3.77830287e-8 * tdb * tdb * tdb * tdb * d + 5.43079673e-10 * tdb * tdb * tdb * tdb * tdb * d + -2.00518269e-2 * v * d + 8.92859837e-4 * tdb * v * d + 3.45433048e-6 * tdb * tdb * v * d + -3.77925774e-7 * tdb * tdb * tdb * v * d + -1.69699377e-9 * tdb * tdb * tdb * tdb * v * d + 1.69992415e-4 * v * v * d + -4.99204314e-5 * tdb * v * v * d + 2.47417178e-7 * tdb * tdb * v * v * d + 1.07596466e-8 * tdb * tdb * tdb * v * v * d + 8.49242932e-5 * v * v * v * d + 1.35191328e-6 * tdb * v * v * v * d + -6.21531254e-9 * tdb * tdb * v * v * v * d + -4.99410301e-6 * v * v * v * v * d + -1.89489258e-8 * tdb * v * v * v * v * d + 8.15300114e-8 * v * v * v * v * v * d + 7.55043090e-4 * d * d + -5.65095215e-5 * tdb * d * d + -4.52166564e-7 * tdb * tdb * d * d + 2.46688878e-8 * tdb * tdb * tdb * d * d + 2.42674348e-10 * tdb * tdb * tdb * tdb * d * d + 1.54547250e-4 * v * d * d + 5.24110970e-6 * tdb * v * d * d + -8.75874982e-8 * tdb * tdb * v * d * d + -1.50743064e-9 * tdb * tdb * tdb * v * d * d + -1.56236307e-5 * v * v * d * d + -1.33895614e-7 * tdb * v * v * d * d + 2.49709824e-9 * tdb * tdb * v * v * d * d + 6.51711721e-7 * v * v * v * d * d + 1.94960053e-9 * tdb * v * v * v * d * d + -1.00361113e-8 * v * v * v * v * d * d + -1.21206673e-5 * d * d * d + -2.18203660e-7 * tdb * d * d * d + 7.51269482e-9 * tdb * tdb * d * d * d + 9.79063848e-11 * tdb * tdb * tdb * d * d * d + 1.25006734e-6 * v * d * d * d + -1.81584736e-9 * tdb * v * d * d * d + -3.52197671e-10 * tdb * tdb * v * d * d * d + -3.36514630e-8 * v * v * d * d * d + 1.35908359e-10 * tdb * v * v * d * d * d + 4.17032620e-10 * v * v * v * d * d * d + -1.30369025e-9 * d * d * d * d + 4.13908461e-10 * tdb * d * d * d * d + 9.22652254e-12 * tdb * tdb * d * d * d * d + -5.08220384e-9 * v * d * d * d * d + -2.24730961e-11 * tdb * v * d * d * d * d + 1.17139133e-10 * v * v * d * d * d * d + 6.62154879e-10 * d * d * d * d * d + 4.03863260e-13 * tdb * d * d * d * d * d + 1.95087203e-12 * v * d * d * d * d * d + -4.73602469e-12 * d * d * d * d * d * d + 5.12733497 * pa + -3.12788561e-1 * tdb * pa + -1.96701861e-2 * tdb * tdb * pa + 9.99690870e-4 * tdb * tdb * tdb * pa + 9.51738512e-6 * tdb * tdb * tdb * tdb * pa + -4.66426341e-7 * tdb * tdb * tdb * tdb * tdb * pa + 5.48050612e-1 * v * pa + -3.30552823e-3 * tdb * v * pa + -1.64119440e-3 * tdb * tdb * v * pa + -5.16670694e-6 * tdb * tdb * tdb * v * pa + 9.52692432e-7 * tdb * tdb * tdb * tdb * v * pa + -4.29223622e-2 * v * v * pa + 5.00845667e-3 * tdb * v * v * pa + 1.00601257e-6 * tdb * tdb * v * v * pa + -1.81748644e-6 * tdb * tdb * tdb * v * v * pa + -1.25813502e-3 * v * v * v * pa + -1.79330391e-4 * tdb * v * v * v * pa + 2.34994441e-6 * tdb * tdb * v * v * v * pa + 1.29735808e-4 * v * v * v * v * pa + 1.29064870e-6 * tdb * v * v * v * v * pa + -2.28558686e-6 * v * v * v * v * v * pa + -3.69476348e-2 * d * pa + 1.62325322e-3 * tdb * d * pa + -3.14279680e-5 * tdb * tdb * d * pa + 2.59835559e-6 * tdb * tdb * tdb * d * pa + -4.77136523e-8 * tdb * tdb * tdb * tdb * d * pa + 8.64203390e-3 * v * d * pa + -6.87405181e-4 * tdb * v * d * pa + -9.13863872e-6 * tdb * tdb * v * d * pa + 5.15916806e-7 * tdb * tdb * tdb * v * d * pa + -3.59217476e-5 * v * v * d * pa + 3.28696511e-5 * tdb * v * v * d * pa + -7.10542454e-7 * tdb * tdb * v * v * d * pa + -1.24382300e-5 * v * v * v * d * pa + -7.38584400e-9 * tdb * v * v * v * d * pa + 2.20609296e-7 * v * v * v * v * d * pa + -7.32469180e-4 * d * d * pa + -1.87381964e-5 * tdb * d * d * pa + 4.80925239e-6 * tdb * tdb * d * d * pa + -8.75492040e-8 * tdb * tdb * tdb * d * d * pa + 2.77862930e-5 * v * d * d * pa + -5.06004592e-6 * tdb * v * d * d * pa + 1.14325367e-7 * tdb * tdb * v * d * d * pa + 2.53016723e-6 * v * v * d * d * pa + -1.72857035e-8 * tdb * v * v * d * d * pa + -3.95079398e-8 * v * v * v * d * d * pa + -3.59413173e-7 * d * d * d * pa + 7.04388046e-7 * tdb * d * d * d * pa + -1.89309167e-8 * tdb * tdb * d * d * d * pa + -4.79768731e-7 * v * d * d * d * pa + 7.96079978e-9 * tdb * v * d * d * d * pa + 1.62897058e-9 * v * v * d * d * d * pa + 3.94367674e-8 * d * d * d * d * pa + -1.18566247e-9 * tdb * d * d * d * d * pa + 3.34678041e-10 * v * d * d * d * d * pa + -1.15606447e-10 * d * d * d * d * d * pa + -2.80626406 * pa * pa + 5.48712484e-1 * tdb * pa * pa + -3.99428410e-3 * tdb * tdb * pa * pa + -9.54009191e-4 * tdb * tdb * tdb * pa * pa + 1.93090978e-5 * tdb * tdb * tdb * tdb * pa * pa + -3.08806365e-1 * v * pa * pa + 1.16952364e-2 * tdb * v * pa * pa + 4.95271903e-4 * tdb * tdb * v * pa * pa + -1.90710882e-5 * tdb * tdb * tdb * v * pa * pa + 2.10787756e-3 * v * v * pa * pa + -6.98445738e-4 * tdb * v * v * pa * pa + 2.30109073e-5 * tdb * tdb * v * v * pa * pa + 4.17856590e-4 * v * v * v * pa * pa + -1.27043871e-5 * tdb * v * v * v * pa * pa + -3.04620472e-6 * v * v * v * v * pa * pa + 5.14507424e-2 * d * pa * pa + -4.32510997e-3 * tdb * d * pa * pa + 8.99281156e-5 * tdb * tdb * d * pa * pa + -7.14663943e-7 * tdb * tdb * tdb * d * pa * pa + -2.66016305e-4 * v * d * pa * pa + 2.63789586e-4 * tdb * v * d * pa * pa + -7.01199003e-6 * tdb * tdb * v * d * pa * pa + -1.06823306e-4 * v * v * d * pa * pa + 3.61341136e-6 * tdb * v * v * d * pa * pa + 2.29748967e-7 * v * v * v * d * pa * pa + 3.04788893e-4 * d * d * pa * pa + -6.42070836e-5 * tdb * d * d * pa * pa + 1.16257971e-6 * tdb * tdb * d * d * pa * pa + 7.68023384e-6 * v * d * d * pa * pa + -5.47446896e-7 * tdb * v * d * d * pa * pa + -3.59937910e-8 * v * v * d * d * pa * pa + -4.36497725e-6 * d * d * d * pa * pa + 1.68737969e-7 * tdb * d * d * d * pa * pa + 2.67489271e-8 * v * d * d * d * pa * pa + 3.23926897e-9 * d * d * d * d * pa * pa + -3.53874123e-2 * pa * pa * pa + -2.21201190e-1 * tdb * pa * pa * pa + 1.55126038e-2 * tdb * tdb * pa * pa * pa + -2.63917279e-4 * tdb * tdb * tdb * pa * pa * pa + 4.53433455e-2 * v * pa * pa * pa + -4.32943862e-3 * tdb * v * pa * pa * pa + 1.45389826e-4 * tdb * tdb * v * pa * pa * pa + 2.17508610e-4 * v * v * pa * pa * pa + -6.66724702e-5 * tdb * v * v * pa * pa * pa + 3.33217140e-5 * v * v * v * pa * pa * pa + -2.26921615e-3 * d * pa * pa * pa + 3.80261982e-4 * tdb * d * pa * pa * pa + -5.45314314e-9 * tdb * tdb * d * pa * pa * pa + -7.96355448e-4 * v * d * pa * pa * pa + 2.53458034e-5 * tdb * v * d * pa * pa * pa + -6.31223658e-6 * v * v * d * pa * pa * pa + 3.02122035e-4 * d * d * pa * pa * pa + -4.77403547e-6 * tdb * d * d * pa * pa * pa + 1.73825715e-6 * v * d * d * pa * pa * pa + -4.09087898e-7 * d * d * d * pa * pa * pa + 6.14155345e-1 * pa * pa * pa * pa + -6.16755931e-2 * tdb * pa * pa * pa * pa + 1.33374846e-3 * tdb * tdb * pa * pa * pa * pa + 3.55375387e-3 * v * pa * pa * pa * pa + -5.13027851e-4 * tdb * v * pa * pa * pa * pa + 1.02449757e-4 * v * v * pa * pa * pa * pa + -1.48526421e-3 * d * pa * pa * pa * pa + -4.11469183e-5 * tdb * d * pa * pa * pa * pa + -6.80434415e-6 * v * d * pa * pa * pa * pa + -9.77675906e-6 * d * d * pa * pa * pa * pa + 8.82773108e-2 * pa * pa * pa * pa * pa + -3.01859306e-3 * tdb * pa * pa * pa * pa * pa + 1.04452989e-3 * v * pa * pa * pa * pa * pa + 2.47090539e-4 * d * pa * pa * pa * pa * pa + 1.48348065e-3 * pa * pa * pa * pa * pa * pa;
    }
}
