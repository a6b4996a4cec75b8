namespace RevitLandscapePlugin.Services;

/// <summary>The kinds of simulation the add-in runs.</summary>
public enum SimKind
{
    /// <summary>
    /// The values are explicit, so reordering members keeps them, and a new kind needs its own
    /// number.
    /// </summary>
    Allergy = 0,
    Sightlines = 1,
    Benefits = 2,
    Frost = 3,
    HeatComfort = 4,
    Litter = 5,
    Fire = 6,
    Yield = 7,
}
