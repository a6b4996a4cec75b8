using System;
using RevitLandscapePlugin.Core.Crops;
using RevitLandscapePlugin.Core.Project;

namespace WelroVia.Desktop.Project;

/// <summary>The words a crop field is summed up in: its crop and the dates of its season.</summary>
public static class CropFieldModel
{
    /// <summary>
    /// "Wheat field: wheat, 1 Nov -> 30 Jun" for a seasonal crop, "all year" for a perennial;
    /// without a catalogue crop or a season (no climate yet) the dates are left out.
    /// </summary>
    public static string Summary(ProjectCrop field, CropProfile? crop, CropSeasonResult? season)
    {
        var name = field.Name ?? crop?.Name ?? field.CropId ?? "Crop field";
        if (crop == null) return name + ": crop not in the catalogue";
        if (crop.Kind == CropKind.Perennial) return $"{name}: {crop.Name}, all year";
        if (season == null) return $"{name}: {crop.Name}, no season (climate data needed)";
        return $"{name}: {crop.Name}, {season.Sowing:d MMM yyyy} -> {season.Harvest:d MMM yyyy}";
    }
}
