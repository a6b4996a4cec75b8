using System.Globalization;

namespace RevitLandscapePlugin.UI.Controls;

/// <summary>Plant-type display labels: known type keys map to fixed labels; any other key is shown
/// title-cased with underscores as spaces. The stored key itself is unchanged.</summary>
public static class CzPlantType
{
    /// <summary>
    /// Key matching is case-sensitive. Null or empty gives an empty string. Other keys become, for
    /// example, "ground_cover" → "Ground Cover"; ToTitleCase leaves all-uppercase words as they
    /// are.
    /// </summary>
    public static string Format(string? rawType) => rawType switch
    {
        "tree" => "Tree",
        "small_tree" => "Small tree",
        "palm" => "Palm",
        "shrub" => "Shrub",
        "shrub_vine" => "Vine",
        "groundcover_climber" => "Climber",
        "groundcover_grass" => "Turf",
        "groundcover_shrub" => "Groundcover",
        _ => string.IsNullOrEmpty(rawType) ? string.Empty
            : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(rawType.Replace('_', ' '))
    };
}
