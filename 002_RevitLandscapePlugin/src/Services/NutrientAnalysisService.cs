using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Nutrient;
using RevitLandscapePlugin.Core.Tolerance;
using RevitLandscapePlugin.Core.Water;
using RevitLandscapePlugin.TestScene;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// Glue that runs the nutrient-need analysis
/// (<see cref="NutrientNeedAnalyzer"/>) against the live WPF scene.
/// <para>
/// Weekly applied water is taken from the water-need result of a week of
/// the analysis month: each plant's
/// <see cref="WaterNeedResult.AppliedWaterLiters"/> for that week is passed
/// as the applied-water input the nutrient analyzer needs. Per-plant root
/// areas from drawn area boundaries and the annual nitrogen applied are
/// threaded through from the same overrides the heat maps use.
/// </para>
/// </summary>
public static class NutrientAnalysisService
{
    /// <summary>
    /// Runs the full nutrient-need analysis for the current plan.
    /// </summary>
    public static NutrientAnalysisReport Analyze()
    {
        // Every input is read from SceneState.Current, so the analysis reflects the plan, year
        // offset and month at the moment of the call.
        var library = SceneState.Current.Library;
        double yearOffset = SceneState.Current.CurrentAnalysisYearOffset;
        int currentMonth = SceneState.Current.CurrentAnalysisMonth;

        IReadOnlyList<PlantInstanceDefinition> instances = SceneState.Current.Instances;

        // Per-plant root area taken from the drawn area boundary, for plants
        // that have one. Passed explicitly so the nutrient analyzer uses each
        // plant's own root zone.
        Dictionary<int, double> rootAreaOverridesSqM = instances
            .Where(i => SceneState.Current.TryGetAreaBoundary(i.Id, out _))
            .ToDictionary(i => i.Id, i =>
            {
                // The Where filter has already found a boundary for this id, so this second lookup
                // fills pts.
                SceneState.Current.TryGetAreaBoundary(i.Id, out var pts);
                return PolygonGeometry.AbsoluteArea(pts);
            });

        // Keyed by instance id. A plant missing from the water results is missing here too.
        Dictionary<int, double> appliedWaterLitersPerSqM = ComputeRepresentativeWeeklyAppliedWater(
            instances, library.Species, yearOffset, rootAreaOverridesSqM);

        // Only AnnualNitrogenAppliedKgByInstanceId is read from this result, so zero ET0 and
        // rainfall are passed.
        SpatialDemandService.SpatialOverrides spatial = SpatialDemandService.ComputeOverrides(
            yearOffset, currentMonth, et0Amount: 0, rainfallEffectiveAmount: 0);

        return NutrientNeedAnalyzer.Analyze(
            instances,
            library.Species,
            yearOffset,
            currentMonth,
            SceneState.Current.GetZoneForInstance,
            appliedWaterLitersPerSqM,
            rootAreaOverridesSqM,
            spatial.AnnualNitrogenAppliedKgByInstanceId);
    }

    /// <summary>
    /// Returns each plant's applied water for a week of the analysis month, keyed by instance id, for
    /// use as the nutrient analyzer's water input.
    /// </summary>
    private static Dictionary<int, double> ComputeRepresentativeWeeklyAppliedWater(
        IReadOnlyList<PlantInstanceDefinition> instances,
        IReadOnlyDictionary<string, PlantSpeciesData> species,
        double analysisYearOffset,
        Dictionary<int, double> rootAreaOverridesSqM)
    {
        // Returns before the climate schedule is fetched, so an empty plan never reaches
        // RequireSchedule.
        if (instances.Count == 0) return new Dictionary<int, double>();

        // A plant with no zone, or a zone without water data, counts as 0 dS/m.
        double EcResolver(PlantInstanceDefinition instance) =>
            SceneState.Current.GetZoneForInstance(instance)?.Water?.ElectricalConductivityDsPerM ?? 0;

        // A week of the analysis month - rainfall/ET0 come from this week's own
        // climate schedule entry.
        RegionalClimateSchedule schedule = ClimateService.RequireSchedule();
        // Today's week is used when it falls in the analysis month; otherwise the first week of the
        // analysis month. Month, ET0 and rainfall all follow from this week.
        int analysisMonth = SceneState.Current.CurrentAnalysisMonth;
        int weekOfYear = CurrentIsoWeek();
        if (schedule.GetMonthForWeek(weekOfYear) != analysisMonth)
            weekOfYear = Enumerable.Range(1, 52).FirstOrDefault(w => schedule.GetMonthForWeek(w) == analysisMonth, weekOfYear);
        int month = schedule.GetMonthForWeek(weekOfYear);
        double et0 = schedule.GetWeeklyEt0Mm(weekOfYear);
        double rainfall = schedule.GetWeeklyRainfallMm(weekOfYear);

        SpatialDemandService.SpatialOverrides spatial = SpatialDemandService.ComputeOverrides(
            analysisYearOffset, month, et0, rainfall * 0.8);

        IReadOnlyList<WaterNeedResult> waterResults = WaterNeedAnalyzer.AnalyzeWeek(
            instances,
            species,
            analysisYearOffset: analysisYearOffset,
            analysisMonth: month,
            weeklyEt0Mm: et0,
            weeklyRainfallMm: rainfall,
            irrigationEfficiency: 0.75,
            irrigationWaterEcResolver: EcResolver,
            effectiveRainfallFraction: 0.8,
            rootAreaOverridesSqM,
            spatialGrossEtcLitersOverrides: spatial.GrossEtcLitersByInstanceId,
            spatialNetIrrigationLitersOverrides: spatial.NetIrrigationLitersByInstanceId);

        // ToDictionary throws on a repeated InstanceId, so each plant must appear at most once in
        // the water results.
        return waterResults.ToDictionary(r => r.InstanceId, r => r.AppliedWaterLiters);
    }

    /// <summary>
    /// Counts 7-day blocks from 1 January. Day 1 gives week 1 and day 8 gives week 2. Day 365 gives
    /// 53, which is clamped to 52, so the last days of the year fold into week 52.
    /// </summary>
    private static int CurrentIsoWeek()
    {
        int dayOfYear = System.DateTime.Now.DayOfYear;
        return System.Math.Clamp((dayOfYear - 1) / 7 + 1, 1, 52);
    }

    /// <summary>Selects one mineral's assessment by name, for the per-mineral
    /// heat map lookup tables. Null for an unrecognized mineral.</summary>
    public static MineralAssessment? MineralOf(NutrientNeedResult result, string mineral) => mineral switch
    {
        "phosphorus" => result.Phosphorus,
        "potassium" => result.Potassium,
        "iron" => result.Iron,
        _ => null
    };

    /// <summary>Maps a mineral's supply level onto the tolerance-level display
    /// scale so the nutrient map reads like the other maps.</summary>
    public static ToleranceLevel LevelOf(MineralStatus status) => status switch
    {
        MineralStatus.Optimal => ToleranceLevel.Green,
        MineralStatus.Sufficient => ToleranceLevel.Yellow,
        MineralStatus.Deficient => ToleranceLevel.Orange,
        _ => ToleranceLevel.NoData
    };

    /// <summary>
    /// Renders the nutrient report straight to a self-contained temp HTML
    /// file (a plain table with inline bars) and returns the resulting path
    /// for the caller to open.
    /// </summary>
    public static string ExportHtmlReport(NutrientAnalysisReport report)
    {
        // The indexer throws if a result's InstanceId is not among the current instances.
        // ToDictionary also throws on duplicate instance ids.
        var plantsById = SceneState.Current.Instances.ToDictionary(i => i.Id, i => i.Label);

        // Sorted highest net need first, to match the report's "highest first" table heading.
        var rows = report.Results
            .Select(r => new NutrientPlantRow
            {
                PlantLabel = plantsById[r.InstanceId],
                GrossNitrogenGramsPerWeek = r.GrossNitrogenGramsPerWeek,
                SoilCreditGramsPerWeek = r.SoilCreditGramsPerWeek,
                WaterCreditGramsPerWeek = r.WaterCreditGramsPerWeek,
                NetNitrogenGramsPerWeek = r.NetNitrogenGramsPerWeek,
                RelativeDemand = r.RelativeDemand
            })
            .OrderByDescending(r => r.NetNitrogenGramsPerWeek)
            .ToList();

        // The folder name is stamped to the second, so each export made in a different second gets
        // its own folder.
        string outputDirectory = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(), "RevitLandscapePlugin_NutrientReports", $"Report_{System.DateTime.Now:yyyyMMdd_HHmmss}");

        return NutrientHtmlReportBuilder.Build(
            outputDirectory,
            "Landscape Nutrient (Nitrogen) Demand Map",
            System.DateTime.Now,
            rows,
            report.SiteAdvisories);
    }

    /// <summary>
    /// The leading space lets this note follow straight after a caption's closing sentence.
    /// </summary>
    private const string OpenGroundNote =
        " This region is bare ground outside the fields: only the plants' own nitrogen need and root zones show.";

    // Shown as each map's caption. The {stats} placeholder is substituted per
    // map with that map's own min-max range.
    private const string NitrogenCaption =
        "What it shows: the nitrogen to apply (kg N per m2 per year). Each plant's yearly nitrogen need - from its species and canopy size - is spread over its root zone; on grass, the share the lawn captures is added so the plant still gets its full dose.\n" +
        "Reading it: printed every metre; darker = more nitrogen per m2. A small plant concentrates its need in a small root zone, so it shows a hot spot, while a large tree spreads the same kind of need over a wide, pale area. Range on this map: {stats}.";

    private const string CompetitionCaption =
        "What it shows: how many root systems reach each spot (the grass layer counts as 1). Higher = more plants competing for the same soil water and nutrients.\n" +
        "Reading it: the number is printed every metre; darkest cells are where several root zones overlap. Range on this map: {stats}.";

    /// <summary>
    /// Renders each field's own nitrogen-to-apply map (kg N/sqm/yr) and
    /// root-competition map to a PNG and an SVG pair under a freshly created
    /// report directory, one per field/open-ground polygon.
    /// <para>
    /// Nitrogen-to-apply varies plant to plant, which prints as the caption's
    /// stated range and is visible directly on the map. The scale the shade
    /// is mapped across is shared across every field and open-ground map
    /// from the same run, computed up front from every cell's own value, so
    /// shades of different fields stay comparable.
    /// </para>
    /// </summary>
    public static List<string> ExportSpatialHeatMaps()
    {
        // Zero ET0 and rainfall are passed because only the per-region maps are used here.
        double yearOffset = SceneState.Current.CurrentAnalysisYearOffset;
        int currentMonth = SceneState.Current.CurrentAnalysisMonth;
        SpatialDemandService.SpatialOverrides spatial = SpatialDemandService.ComputeOverrides(
            yearOffset, currentMonth, et0Amount: 0, rainfallEffectiveAmount: 0);

        // Both scale maxima are taken over every region before any map is drawn, so each map of a
        // given type uses the same colour scale.
        double sharedMaxNitrogen = SharedMax(spatial, r => r.NitrogenMapE);
        double sharedMaxCompetition = SharedMax(spatial, r => r.CompetitionMapC);

        string outputDirectory = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(), "RevitLandscapePlugin_NutrientReports", $"SpatialHeatMap_{System.DateTime.Now:yyyyMMdd_HHmmss}");

        var paths = new List<string>();

        // fieldNumber keeps counting through the open-ground loop, so the scene ids "nitrogen_N"
        // and "competition_N" stay unique across both loops. Example: with 3 fields, the 2
        // open-ground regions get scene ids 4 and 5 but file names ground1 and ground2.
        int fieldNumber = 0;
        foreach ((_, RevitLandscapePlugin.Core.Spatial.SpatialDemandResult result,
            IReadOnlyList<RevitLandscapePlugin.Core.Spatial.SpatialPlant> sceneFieldPlants) in spatial.FieldResults)
        {
            fieldNumber++;
            List<SpatialHeatMapRenderer.Overlay> overlays = sceneFieldPlants.Select(p => new SpatialHeatMapRenderer.Overlay(
                p.XMeters, p.YMeters, p.CanopyRadiusMeters, p.RootRadiusMeters)).ToList();

            string nitrogenTitle = $"Nitrogen to Apply - field {fieldNumber} (kg N/sqm/yr)";
            string nitrogenPath = System.IO.Path.Combine(outputDirectory, $"field{fieldNumber}_nitrogen.png");
            SpatialHeatMapRenderer.RenderMap(result, result.NitrogenMapE, nitrogenTitle,
                "kg/sqm/yr", MapPalette.HeatScale, overlays, nitrogenPath,
                fixedMax: sharedMaxNitrogen, options: SpatialHeatMapRenderer.SceneOptions(
                    NitrogenCaption, null, $"nitrogen_{fieldNumber}"));
            paths.Add(nitrogenPath);
            // The SVG sits beside its PNG with the same base name.
            string nitrogenSvgPath = System.IO.Path.ChangeExtension(nitrogenPath, ".svg");
            SpatialHeatMapRenderer.RenderMapSvg(result, result.NitrogenMapE, nitrogenTitle,
                "kg/sqm/yr", MapPalette.HeatScale, overlays, nitrogenSvgPath,
                fixedMax: sharedMaxNitrogen, options: SpatialHeatMapRenderer.SceneOptions(
                    NitrogenCaption, null, $"nitrogen_{fieldNumber}"));
            paths.Add(nitrogenSvgPath);

            string competitionTitle = $"Root Competition - field {fieldNumber} (root systems reaching this cell)";
            string competitionPath = System.IO.Path.Combine(outputDirectory, $"field{fieldNumber}_competition.png");
            // Competition is a count of root systems, so it has no unit label.
            SpatialHeatMapRenderer.RenderMap(result, result.CompetitionMapC, competitionTitle,
                "", MapPalette.HeatScale, overlays, competitionPath,
                fixedMax: sharedMaxCompetition, options: SpatialHeatMapRenderer.SceneOptions(
                    CompetitionCaption, null, $"competition_{fieldNumber}"));
            paths.Add(competitionPath);
            string competitionSvgPath = System.IO.Path.ChangeExtension(competitionPath, ".svg");
            SpatialHeatMapRenderer.RenderMapSvg(result, result.CompetitionMapC, competitionTitle,
                "", MapPalette.HeatScale, overlays, competitionSvgPath,
                fixedMax: sharedMaxCompetition, options: SpatialHeatMapRenderer.SceneOptions(
                    CompetitionCaption, null, $"competition_{fieldNumber}"));
            paths.Add(competitionSvgPath);
        }

        int groundNumber = 0;
        foreach ((RevitLandscapePlugin.Core.Spatial.SpatialDemandResult result,
            IReadOnlyList<RevitLandscapePlugin.Core.Spatial.SpatialPlant> sceneGroundPlants) in spatial.OpenGroundResults)
        {
            fieldNumber++;
            groundNumber++;
            List<SpatialHeatMapRenderer.Overlay> overlays = sceneGroundPlants.Select(p => new SpatialHeatMapRenderer.Overlay(
                p.XMeters, p.YMeters, p.CanopyRadiusMeters, p.RootRadiusMeters)).ToList();

            string nitrogenTitle = $"Nitrogen to Apply - open ground {groundNumber} (kg N/sqm/yr)";
            string nitrogenPath = System.IO.Path.Combine(outputDirectory, $"ground{groundNumber}_nitrogen.png");
            // Open-ground captions add OpenGroundNote, but their shared scale and scene-id
            // numbering match the field maps.
            SpatialHeatMapRenderer.RenderMap(result, result.NitrogenMapE, nitrogenTitle,
                "kg/sqm/yr", MapPalette.HeatScale, overlays, nitrogenPath,
                fixedMax: sharedMaxNitrogen, options: SpatialHeatMapRenderer.SceneOptions(
                    NitrogenCaption + OpenGroundNote, null, $"nitrogen_{fieldNumber}"));
            paths.Add(nitrogenPath);
            string nitrogenSvgPath = System.IO.Path.ChangeExtension(nitrogenPath, ".svg");
            SpatialHeatMapRenderer.RenderMapSvg(result, result.NitrogenMapE, nitrogenTitle,
                "kg/sqm/yr", MapPalette.HeatScale, overlays, nitrogenSvgPath,
                fixedMax: sharedMaxNitrogen, options: SpatialHeatMapRenderer.SceneOptions(
                    NitrogenCaption + OpenGroundNote, null, $"nitrogen_{fieldNumber}"));
            paths.Add(nitrogenSvgPath);

            string competitionTitle = $"Root Competition - open ground {groundNumber} (root systems reaching this cell)";
            string competitionPath = System.IO.Path.Combine(outputDirectory, $"ground{groundNumber}_competition.png");
            SpatialHeatMapRenderer.RenderMap(result, result.CompetitionMapC, competitionTitle,
                "", MapPalette.HeatScale, overlays, competitionPath,
                fixedMax: sharedMaxCompetition, options: SpatialHeatMapRenderer.SceneOptions(
                    CompetitionCaption + OpenGroundNote, null, $"competition_{fieldNumber}"));
            paths.Add(competitionPath);
            string competitionSvgPath = System.IO.Path.ChangeExtension(competitionPath, ".svg");
            SpatialHeatMapRenderer.RenderMapSvg(result, result.CompetitionMapC, competitionTitle,
                "", MapPalette.HeatScale, overlays, competitionSvgPath,
                fixedMax: sharedMaxCompetition, options: SpatialHeatMapRenderer.SceneOptions(
                    CompetitionCaption + OpenGroundNote, null, $"competition_{fieldNumber}"));
            paths.Add(competitionSvgPath);
        }

        // Each region adds four paths in this order: nitrogen PNG, nitrogen SVG, competition PNG,
        // competition SVG.
        return paths;
    }

    /// <summary>The largest in-region cell value found across every field's
    /// and open-ground region's own map - the single scale maximum every
    /// per-field heat map of the same map type then shares. Floor 1 only as
    /// a division guard for an all-zero/absent map.</summary>
    private static double SharedMax(
        SpatialDemandService.SpatialOverrides spatial,
        Func<RevitLandscapePlugin.Core.Spatial.SpatialDemandResult, double[,]> map)
    {
        // Starting at 0 means negative cells never set the maximum.
        double max = 0;
        foreach (var result in spatial.FieldResults.Select(f => f.Result).Concat(spatial.OpenGroundResults.Select(o => o.Result)))
        {
            double[,] grid = map(result);
            for (int r = 0; r < result.Rows; r++)
                for (int c = 0; c < result.Cols; c++)
                    if (result.Mask[r, c] && grid[r, c] > max) max = grid[r, c];
        }
        // Example: if every in-region cell is 0, the scale becomes 1 instead of 0.
        return max > 0 ? max : 1;
    }
}
