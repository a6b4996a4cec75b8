/*
 * Gives a species' foliage multiplier for a month: 1 unless the month is one of its dormant months
 * (never for a null species), otherwise its dormant factor clamped to 0–1.
 */
namespace RevitLandscapePlugin.Core.Seasonal;

using RevitLandscapePlugin.Core.Models;

public static class SeasonalFoliage
{
    public static bool IsDormant(PlantSpeciesData? species, int month) =>
        species?.DormantMonths != null && species.DormantMonths.Contains(month);

    public static double FoliageFactor(PlantSpeciesData? species, int month)
    {
        if (!IsDormant(species, month)) return 1.0;
        var f = species!.DormantFoliageFactor;
        return f < 0 ? 0.0 : f > 1 ? 1.0 : f;
    }
}
