using System;

namespace RevitLandscapePlugin.Core.Irrigation;

/// <summary>The single cycle-and-soak rule: if the application rate exceeds the soil's
/// infiltration, the application is split into cycles separated by soak gaps.</summary>
public static class CycleAndSoak
{
    /// <summary>Cycle count: ceil(R/I) if R > I else 1. Inputs in the same rate unit.</summary>
    public static int Cycles(double precipitationRateMmPerH, double infiltrationMmPerH)
    {
        // The negated comparisons also send NaN inputs and zero or negative infiltration to a
        // single cycle.
        if (!(precipitationRateMmPerH > infiltrationMmPerH) || !(infiltrationMmPerH > 0)) return 1;
        // The 1e-9 stops an exact multiple rounding up: 20 over 10 gives 2 cycles.
        return (int)Math.Ceiling(precipitationRateMmPerH / infiltrationMmPerH - 1e-9);
    }
}
