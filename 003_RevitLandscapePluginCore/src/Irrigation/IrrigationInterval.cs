using System;

namespace RevitLandscapePlugin.Core.Irrigation;

/// <summary>
/// The per-plant watering interval: p adjustment → TAW → RAW = p·TAW → interval days with an
/// optional cap. Each step returns its intermediate so the writer can show the math.
/// </summary>
public static class IrrigationInterval
{
    /// <summary>Effective p: clamp(p_table + 0.04·(5 − ETc_daily_mm), p_min, p_max).</summary>
    public static double DepletionFraction(double pTable, double etcDailyMm, double pMin = 0.1, double pMax = 0.8)
    {
        // Example: pTable 0.5 with ETc 7 mm/day gives 0.5 + 0.04·(5 − 7) = 0.42 before clamping.
        double p = pTable + 0.04 * (5.0 - etcDailyMm);   // FAO-56 adjustment of p for daily ETc
        return Math.Max(pMin, Math.Min(pMax, p));
    }

    /// <summary>TAW = AWC × rooting depth (mm), AWC and depth in the plant's soil and root fields.</summary>
    public static double TotalAvailableWaterMm(double awcMmPerM, double rootDepthM) => awcMmPerM * rootDepthM;

    /// <summary>RAW = p × TAW (mm).</summary>
    public static double ReadilyAvailableWaterMm(double p, double tawMm) => p * tawMm;

    /// <summary>Interval (days) = floor(RAW / net daily), at least 1; null when the net daily is below the floor.</summary>
    public static int? Days(double rawMm, double netDailyMm, int? cap = null)
    {
        if (netDailyMm < 0.05) return null;                 // no useful daily need: interval undefined
        // A RAW below one day's need still yields 1 day. Example: RAW 12 mm at 5 mm/day gives
        // floor(2.4) = 2 days.
        int days = Math.Max(1, (int)Math.Floor(rawMm / netDailyMm));
        return cap.HasValue ? Math.Min(days, cap.Value) : days;
    }
}
