using System.Collections.Generic;
using System.Windows.Media;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// The ONE colour grammar for project maps — all ramps and the traffic-light palette live here so a
/// colour means the same thing everywhere. Red/amber/green is reserved for ACTION state
/// (conditions, suitability, remedy priority, reuse status).
/// </summary>
public static class MapPalette
{
    /// <summary>
    /// A short helper that keeps the ramp tables compact.
    /// </summary>
    private static Color C(byte r, byte g, byte b) => Color.FromRgb(r, g, b);

    /// <summary>Severity ramp for paired warm/dry vs cool/wet scenarios and the life-status split:
    /// pale yellow → red → dark maroon.</summary>
    public static readonly IReadOnlyList<Color> HeatScale = new[] { C(255, 243, 196), C(253, 209, 122), C(247, 161, 59), C(232, 113, 10), C(197, 34, 31), C(127, 29, 29) };

    /// <summary>Runoff / water-yield class ramp (mn02), one entry per percent 0–100: green &lt;1% =
    /// nearly all infiltrates, yellow ≤10%, orange ≤25%, red ≤50%, dark red over 50%.</summary>
    public static readonly IReadOnlyList<Color> YieldClassScale = BuildYieldClassScale();

    /// <summary>
    /// The scale has 101 entries so a whole percent indexes it directly. Only index 0 is green.
    /// Bounds are inclusive: 10 is yellow, 11 orange, 50 red, 51 dark red.
    /// </summary>
    private static IReadOnlyList<Color> BuildYieldClassScale()
    {
        var list = new List<Color>();
        for (var i = 0; i <= 100; i++)
        {
            list.Add(i < 1 ? C(46, 158, 68)       // <1%  green
                : i <= 10 ? C(232, 198, 0)        // ≤10% yellow
                : i <= 25 ? C(240, 127, 18)       // ≤25% orange
                : i <= 50 ? C(215, 38, 61)        // ≤50% red
                : C(127, 29, 29));                // >50% dark red
        }
        return list;
    }

    /// <summary>
    /// Matching trims whitespace and ignores case. Null, empty or unknown classes fall to neutral
    /// grey. Both "notcovered" and "not covered" map to critical.
    /// </summary>
    public static Color Class(string cls) => (cls ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "green" or "ok" or "suitable" or "covered" => Color.FromRgb(67, 160, 71),     // status-suitable
        "marginal" or "yellow" or "partly" or "tolerated" => Color.FromRgb(253, 216, 53),   // status-watch
        "stressed" or "orange" or "poorly" => Color.FromRgb(251, 140, 0),             // status-warning
        "red" or "unsuitable" or "notcovered" or "not covered" => Color.FromRgb(229, 57, 53), // status-critical
        _ => Color.FromRgb(158, 158, 158),                                            // status-neutral
    };

    /// <summary>Water: blue sequential (light = dry, deep = wet).</summary>
    public static readonly IReadOnlyList<Color> WaterScale = new[] { C(227, 239, 252), C(169, 205, 246), C(95, 163, 236), C(30, 111, 217), C(11, 79, 168) };

    /// <summary>Sun exposure: dark = shaded → bright sun.</summary>
    public static readonly IReadOnlyList<Color> SunScale = new[] { C(84, 91, 99), C(141, 143, 134), C(197, 179, 122), C(251, 192, 45) };

    /// <summary>Shade pressure: light = open field → deep shade (sequential, achromatic).</summary>
    public static readonly IReadOnlyList<Color> ShadeScale = new[] { C(250, 249, 244), C(218, 219, 216), C(160, 164, 168), C(104, 111, 119), C(48, 54, 62) };

    /// <summary>Categorical species hues, one per plant group (never red/amber/green).</summary>
    public static readonly IReadOnlyList<Color> Species = new[]
    {
        Color.FromRgb(139, 195, 74), Color.FromRgb(255, 179, 0), Color.FromRgb(38, 166, 154), Color.FromRgb(171, 71, 188),
        Color.FromRgb(255, 112, 67), Color.FromRgb(92, 107, 192), Color.FromRgb(212, 225, 87), Color.FromRgb(141, 110, 99),
    };
}
