using System;
using System.Linq;
using RevitLandscapePlugin.Core.Crops;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Project;

namespace WelroVia.Desktop;

/// <summary>Works out when each crop season runs, from its sowing window and the climate.</summary>
internal static class CropSeasons
{
    /// <summary>The date a season is read for: the chosen month and year in <see cref="WelroViaProject.CurrentAnalysisYearOffset"/> of today.</summary>
    public static DateTime AnalysisDate(WelroViaProject p)
    {
        // A month outside 1 to 12 falls back to today's month.
        int month = p.CurrentAnalysisMonth >= 1 && p.CurrentAnalysisMonth <= 12 ? p.CurrentAnalysisMonth : DateTime.Today.Month;
        // Day 15 reads the middle of the month. Math.Round rounds halves to even, so an offset of
        // 2.5 gives 2 and 3.5 gives 4.
        return new DateTime(DateTime.Today.Year + (int)Math.Round(p.CurrentAnalysisYearOffset), month, 15);
    }

    /// <summary>The season a field's crop is growing at that date, simulated from the project climate and the zone's soil and water salinity.</summary>
    public static CropSeasonResult? Of(WelroViaProject p, ProjectCrop field, DateTime date)
    {
        var crop = CropCatalog.Get(field.CropId);
        var monthly = p.ClimateDataset?.Monthly;
        // Fewer than 12 climate months gives no season at all.
        if (crop is null || monthly is null || monthly.Count < 12) return null;

        // Index 0 is January. A month missing from the dataset reads as 0 mm.
        double[] et0 = Enumerable.Range(1, 12).Select(m => monthly.FirstOrDefault(x => x.Month == m)?.Et0MmPerDay ?? 0).ToArray();
        double[] rain = Enumerable.Range(1, 12).Select(m => monthly.FirstOrDefault(x => x.Month == m)?.RainfallMm ?? 0).ToArray();

        var zone = p.Zones.FirstOrDefault(z => z.Id == field.ZoneId);
        var pts = field.Boundary.Select(b => new PointXY(b[0], b[1])).ToList();
        double area = PolygonGeometry.AbsoluteArea(pts);

        var input = new CropInput
        {
            Crop = crop,
            AreaM2 = area,
            SowingMonth = field.SowingMonth,
            SowingDay = field.SowingDay,
            RowSpacingM = field.RowSpacingM,
            InRowSpacingM = field.InRowSpacingM,
            Irrigation = field.Irrigation,
            YieldTPerHa = field.YieldTPerHa,
            SoilEce = zone?.Soil?.SalinityEceDsPerM,
            WaterEc = zone?.Water?.ElectricalConductivityDsPerM is > 0 ? zone.Water.ElectricalConductivityDsPerM : null,
            SouthernHemisphere = p.Site.Latitude is double lat && lat < 0,
        };

        // First simulate the season sown in the date's own year.
        var result = CropModel.Season(input, et0, rain, date.Year);
        // A winter crop that started the year before and is still running.
        if (crop.Kind != CropKind.Perennial && result.Sowing > date)
        {
            // Only the previous year's season replaces it, and only if its harvest still reaches
            // the date.
            var earlier = CropModel.Season(input, et0, rain, date.Year - 1);
            if (earlier.Harvest >= date) result = earlier;
        }
        return result;
    }
}
