using System;
using System.Collections.Generic;
using System.Linq;
using WelroVia.Desktop.Cloud;

namespace WelroVia.Desktop.Manage;

/// <summary>
/// The farm window's reading of the satellite indices (the Crop health page): the farm's mean of
/// a month, the spread of those means, and a plain word for a value. The map's colour ramp and the
/// months themselves are Core's <see cref="RevitLandscapePlugin.Core.Management.CropHealthScale"/>.
/// </summary>
internal sealed class CropHealthScale
{
    /// <summary>
    /// Rough bands of each index, low to high, for a word beside the number. A word is a reading
    /// aid for comparing zones, not a diagnosis.
    /// </summary>
    private static readonly Dictionary<string, double[]> Bands = new(StringComparer.Ordinal)
    {
        ["ndvi"] = new[] { 0.2, 0.4, 0.6 },
        ["ndre"] = new[] { 0.15, 0.25, 0.35 },
        ["ndmi"] = new[] { 0.0, 0.2, 0.4 },
    };

    private static readonly string[] Words = { "Low", "Fair", "Good", "High" };

    /// <summary>The "yyyy-MM" months with a reading, sorted.</summary>
    public static List<string> Months(IEnumerable<string> dates) =>
        RevitLandscapePlugin.Core.Management.CropHealthScale.Months(dates);

    /// <summary>The mean over the zones with a clear image that month, or null when none has one.</summary>
    public static double? Mean(IEnumerable<CloudHealthZone> zones, string month, string index)
    {
        var values = zones.Select(z => z.At(month)?.Value(index)).Where(v => v != null).Select(v => v!.Value).ToList();
        return values.Count == 0 ? null : values.Average();
    }

    /// <summary>
    /// Lowest, highest, median (L) and the quartiles of the values, by linear interpolation
    /// between the sorted values. Every figure is NaN for an empty list.
    /// </summary>
    public static (double Min, double Max, double L, double Q1, double Q3) Summarise(IReadOnlyList<double> values)
    {
        var sorted = values.OrderBy(v => v).ToList();
        if (sorted.Count == 0) return (double.NaN, double.NaN, double.NaN, double.NaN, double.NaN);
        double At(double share)
        {
            // For 0.25 of five values: position 1, the second value.
            double position = share * (sorted.Count - 1);
            int below = (int)Math.Floor(position);
            int above = Math.Min(sorted.Count - 1, below + 1);
            return sorted[below] + (sorted[above] - sorted[below]) * (position - below);
        }
        return (sorted[0], sorted[^1], At(0.5), At(0.25), At(0.75));
    }

    /// <summary>The word for a value of an index; an unknown index reads on the NDVI bands.</summary>
    public string Word(double value, string index)
    {
        var bands = Bands.TryGetValue(index ?? string.Empty, out var b) ? b : Bands["ndvi"];
        int step = bands.Count(edge => value >= edge);
        return Words[step];
    }
}
