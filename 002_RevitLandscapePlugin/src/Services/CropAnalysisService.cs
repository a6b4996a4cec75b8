using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Crops;
using RevitLandscapePlugin.TestScene;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// Réponse par assiette au scénario climatique de l'utilisateur. « Décalage
/// +0 °C » = le climat lissé des 30 dernières années ; pour l'an prochain on
/// ajoute le glissement de la tendance de long terme (Tmoy des 10 dernières
/// années vs les 20 précédentes) — comme l'onglet Prévisions du tableau de
/// bord. Quatre scénarios = quatre situations possibles pour l'an prochain :
/// plutôt vert, moyenne locale, saison sèche, climat qui perce.
/// </summary>
public static class CropAnalysisService
{
    /// <summary>
    /// An explicit offset wins over the scene's; with neither, the current year is returned.
    /// </summary>
    public static int AnalysisYear(double? offset = null)
    {
        // Math.Round rounds halves to even, so an offset of 0.5 adds 0 years and 1.5 adds 2.
        var y = DateTime.Today.Year + Math.Round(offset ?? SceneState.Current?.CurrentAnalysisYearOffset ?? 0.0);
        return (int)y;
    }

    /// <summary>Cultures du pointeur avec besoin mensuel recalculé pour l'an
    /// du scénario (Kc × ET0 mensuel × surface). Liste vide si pas de site,
    /// de pointeur de culture ou de climat.</summary>
    public static List<CropFieldYear> Fields(double? offset = null)
    {
        var scene = SceneState.Current;
        var climate = scene?.ClimateDataset?.Monthly;
        // Fewer than 12 monthly climate rows gives an empty list, the same as a missing scene or
        // no crops.
        if (scene == null || scene.Crops.Count == 0 || climate == null || climate.Count < 12)
            return new List<CropFieldYear>();
        // Only a negative latitude marks the southern hemisphere; an unknown latitude counts as
        // northern.
        return CropSiteAnalysis.ForYear(scene.Crops,
            id => scene.Zones.FirstOrDefault(z => z.Id == id),
            climate.ToList(), AnalysisYear(offset),
            scene.SiteLatitude.GetValueOrDefault() < 0);
    }

    /// <summary>Total litres de la semaine donnée pour les parcelles
    /// climatisées à l'an du scénario (semaine numérotée de 1 à 52 comme
    /// dans le bilan hydrique).</summary>
    public static double LitersInWeek(IEnumerable<CropFieldYear>? fields, int week, double? offset = null)
    {
        var year = AnalysisYear(offset);
        // The week is shifted down by one and clamped to 0–51, so 0 and 1 both read the first week
        // and 60 reads the last. Null fields sum to 0.
        return (fields ?? System.Linq.Enumerable.Empty<CropFieldYear>())
            .Sum(f => f.LitersInWeek(Math.Max(0, Math.Min(51, week - 1)), year));
    }
}
