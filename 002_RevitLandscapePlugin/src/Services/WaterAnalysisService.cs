using System.Collections.Generic;
using System.IO;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Light;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Water;
using RevitLandscapePlugin.TestScene;
using Math = System.Math;
namespace RevitLandscapePlugin.Services;

/// <summary>
/// Every call reads SceneState.Current and the imported climate schedule fresh; nothing is kept
/// between calls.
/// </summary>
public static class WaterAnalysisService
{
    /// <summary>Why the open-ground ("non-farmable") regions only carry grid cells at all: without them
    /// every map renders as the same field-sized square even when the user has drawn an L-shaped
    /// footprint (the field grid is its bounding box, so any non-rectangular site gets clipped).
    /// Uniform notes keep the map from printing one arbitrary per-region flavour.</summary>
    const string OpenGroundNote =
        " This region is bare ground outside the fields, so only the plants' own water use shows.";

    /// <summary>
    /// {stats} is literal text, not interpolation; the caption string carries it through unchanged.
    /// </summary>
    const string DemandCaption =
        "What it shows: the water the plants and ground cover use at each spot, in mm per week " +
        "(1 mm = 1 litre per m2), for the chosen week. Demand = reference evapotranspiration " +
        "(ET0) x crop coefficient (Kc). Kc blends the grass (or other ground cover) and the crown " +
        "standing over it, weighted by how much of the sun the crown intercepts. Open grass shows " +
        "ET0 x the grass Kc; a big crown with a high Kc raises demand, while a low-Kc shrub lowers " +
        "it because it shades the grass beneath.\n" +
        "Reading it: values are printed every metre; darker = more water needed. Circles are " +
        "crowns (dotted = root zone). Range on this map: {stats}.";

    const string UptakeCaption =
        "What it shows: where the water is actually pulled out of the soil. Each plant's water use " +
        "is drawn by its roots from the soil around it (most near the trunk, fading to the edge of " +
        "the root zone), plus the grass's own use. Where root zones overlap the draws add up, so " +
        "those spots dry out fastest.\n" +
        "Reading it: mm per week per m2, printed every metre; darker = more soil water removed - " +
        "the places to concentrate irrigation or mulch. Range on this map: {stats}.";

    /// <summary>Weekly water-need analysis for one week with the accumulated irrigation efficiency applied.
    /// <paramref name="analysisYearOffset"/> shifts plant AGE (conifer/evergreen phase + evergreen emergence)
    /// only - growth/life-stage nonlinearity was removed (handoff §Analysis as of a year). 0 = today.</summary>
    public static List<WaterNeedResult> AnalyzeWeek(double analysisYearOffset, int weekIndex, double irrigationEfficiency)
    {
        var scene = SceneState.Current;
        var library = scene.Library;
        // Weeks map to months and climate figures through this schedule, so week and month always
        // come from the same import.
        var schedule = ClimateService.RequireSchedule();   // A5: drives every analysis off imported data
        var month = schedule.GetMonthForWeek(weekIndex);
        var weeklyEt0Mm = schedule.GetWeeklyEt0Mm(weekIndex);
        var weeklyRainfallMm = schedule.GetWeeklyRainfallMm(weekIndex);
        // Honest internal structures: the spatial per-cell demand/uptake at grid resolution.
        var spatial = SpatialDemandService.ComputeOverrides(
            analysisYearOffset, month, weeklyEt0Mm, weeklyRainfallMm * 0.8);

        return WaterNeedAnalyzer.AnalyzeWeek(
            scene.Instances,
            library.Species,
            analysisYearOffset,
            month,
            weeklyEt0Mm,
            weeklyRainfallMm,
            irrigationEfficiency,
            EcResolver,
            0.8,
            RootAreaOverrides(scene.Instances),
            spatial.GrossEtcLitersByInstanceId,       // per-plant total demand = field-level figure
            spatial.NetIrrigationLitersByInstanceId,  // per-plant daily application = field-level figure
            RainCoveredInstanceIds(),
            EvaporativeFactors(),
            IrrigationService.EfficiencyByInstance,   // per-crop irrigation efficiency (fallback: the used-water slider)
            IrrigationService.LeachingByInstance);    // per-crop ECe leaching fraction (4C)
    }

    /// <summary>Ids of plants standing under a greenhouse (any) or a rain-covering shade structure. Pure
    /// scene geometry, no analysis needed: the underlying work is just "which plants are under a roof
    /// right now". Empty set (no roofs at all) is the common case and costs nothing.</summary>
    public static HashSet<int> RainCoveredInstanceIds()
    {
        var scene = SceneState.Current;
        var covered = new HashSet<int>();
        // Without greenhouses or shade structures nothing can be covered, so the per-plant scan is
        // skipped.
        if (scene.Greenhouses.Count == 0 && scene.ShadeStructures.Count == 0)
        {
            return covered;
        }
        foreach (var instance in scene.Instances)
        {
            // Any greenhouse keeps rain off. A shade structure does so only when CoveredFromRain
            // is set.
            bool underRoof = scene.Greenhouses.Any(g => g.Contains(instance.XMeters, instance.YMeters)) ||
                             scene.ShadeStructures.Any(s => s.CoveredFromRain && s.Contains(instance.XMeters, instance.YMeters));
            if (underRoof)
            {
                covered.Add(instance.Id);
            }
        }
        return covered;
    }

    /// <summary>Per-plant evaporative-demand factor (1.0 = open, lower under shade), reusing the exact
    /// slabs the shadow analysis builds so the maps agree (Spec v0.3 section 9; the seam the watering-test
    /// sim already uses). A greenhouse interior uses its own ET0 percentage. Empty when no structures/roofs.</summary>
    public static Dictionary<int, double> EvaporativeFactors()
    {
        var factors = new Dictionary<int, double>();
        var slabs = ShadowAnalysisService.BuildShadeSlabs();
        // No slabs means no shade anywhere, so every plant stays at 1.0 and the map stays empty.
        if (slabs.Count == 0)
        {
            return factors;
        }
        foreach (var instance in SceneState.Current.Instances)
        {
            double f = EvaporativeFactorAt(slabs, instance.XMeters, instance.YMeters);
            // Only reduced factors are stored, so an id missing from the dictionary means 1.0. The
            // 0.9999 cut-off also drops values that are 1.0 apart from rounding.
            if (f < 0.9999)
            {
                factors[instance.Id] = f;
            }
        }
        return factors;
    }

    /// <summary>Evaporative-demand factor (1.0 = open, lower under shade) at ANY point, not just a
    /// plant's - used for open-ground (non-farmable) regions too, which the per-instance factors target
    /// by definition never reach (2026-06-03, user-reported). <paramref name="x"/>/<paramref name="y"/>
    /// are region-local meters, same frame as <see cref="Core.Models.PlantInstanceDefinition"/> and
    /// <see cref="ShadeSlab"/>. Returns 1.0 (no reduction) when open, or a point outside every slab.
    /// A greenhouse cell takes precedence over any other structure.</summary>
    public static double EvaporativeFactorAt(System.Collections.Generic.IReadOnlyList<ShadeSlab> slabs, double x, double y)
    {
        var greenhouse = WindAnalysisService.GreenhouseAt(x, y);
        if (greenhouse is not null)
        {
            // The greenhouse replaces any slab factor and is floored at 0.1: InsideEt0Percent 60
            // gives 0.6, while 5 or 0 gives 0.1.
            return System.Math.Max(0.1, greenhouse.InsideEt0Percent / 100.0);
        }
        return ShadeSlab.EvaporativeDemandFactorAt(slabs, x, y);
    }

    static double EcResolver(PlantInstanceDefinition instance)
    {
        // No zone or no water data for the plant's zone resolves to an EC of 0.
        return SceneState.Current.GetZoneForInstance(instance)?.Water?.ElectricalConductivityDsPerM ?? 0;
    }

    static Dictionary<int, double> RootAreaOverrides(IReadOnlyList<PlantInstanceDefinition> instances)
    {
        // Only plants with a drawn area boundary get an override; the others are left to the
        // analyzer. AbsoluteArea makes the polygon's winding direction irrelevant. Duplicate ids
        // throw in ToDictionary.
        return instances
            .Where(i => SceneState.Current.TryGetAreaBoundary(i.Id, out _))
            .ToDictionary(
                i => i.Id,
                i =>
                {
                    SceneState.Current.TryGetAreaBoundary(i.Id, out var area);
                    return PolygonGeometry.AbsoluteArea(area);
                });
    }

    /// <summary>Full-year weekly water need + the climate zone used. <paramref name="analysisYearOffset"/>
    /// shifts plant AGE (conifer/evergreen phase, evergreen emergence) - not growth.</summary>
    public static (List<WeeklyWaterNeedResult> Weeks, string ClimateRegionName) ComputeFullYear(double analysisYearOffset, double irrigationEfficiency)
    {
        var scene = SceneState.Current;
        var library = scene.Library;
        var year = analysisYearOffset;
        var climate = ClimateService.RequireSchedule();   // A5
        var instances = scene.Instances;
        // Memoize the spatial pass per week: AnalyzeFullYear queries demand and application per week,
        // and the spatial solve is the expensive part - compute it once per week (2026-06-02).
        var spatialByWeek = new Dictionary<int, SpatialDemandService.SpatialOverrides>();
        // Both per-week delegates passed to AnalyzeFullYear call this, so ComputeOverrides runs at
        // most once per week index. The cache lives only for this call.
        SpatialDemandService.SpatialOverrides SpatialFor(int week)
        {
            if (!spatialByWeek.TryGetValue(week, out var s))
            {
                int m = climate.GetMonthForWeek(week);
                double et0 = climate.GetWeeklyEt0Mm(week);
                double rain = climate.GetWeeklyRainfallMm(week);
                s = SpatialDemandService.ComputeOverrides(year, m, et0, rain * 0.8);
                spatialByWeek[week] = s;
            }
            return s;
        }
        var results = WaterNeedAnalyzer.AnalyzeFullYear(
            instances,
            library.Species,
            year,
            climate,
            irrigationEfficiency,
            EcResolver,
            0.8,
            RootAreaOverrides(instances),
            week => SpatialFor(week).GrossEtcLitersByInstanceId,       // per-plant total demand = field-level
            week => SpatialFor(week).NetIrrigationLitersByInstanceId,  // per-plant application = field-level
            RainCoveredInstanceIds(),
            EvaporativeFactors(),
            IrrigationService.EfficiencyByInstance,   // per-crop irrigation efficiency (fallback: the used-water slider)
            IrrigationService.LeachingByInstance);    // per-crop ECe leaching fraction (4C)
        // 4-crop rotation (M3): annotate each week with what the farmer actually sowed (estimate-overlay-only).
        var fieldYears = CropAnalysisService.Fields(year);
        // With no fields this year, CropAppliedLiters keeps whatever the analyzer set.
        if (fieldYears.Count > 0)
        {
            foreach (var wk in results)
            {
                wk.CropAppliedLiters = CropAnalysisService.LitersInWeek(fieldYears, wk.WeekIndex, year);
            }
        }
        return (results, climate.RegionName);
    }

    /// <summary>Writes the full-year report to the temp folder and returns the path.</summary>
    public static string ExportHtmlReport(double analysisYearOffset, double irrigationEfficiency)
    {
        var scene = SceneState.Current;
        var library = scene.Library;
        var climate = ClimateService.RequireSchedule();
        var instances = scene.Instances;
        // The per-plant totals and week rows below come from the same full-year run, so both
        // tables agree.
        var (weeks, _) = ComputeFullYear(analysisYearOffset, irrigationEfficiency);

        var labelById = instances.ToDictionary(i => i.Id, i => i.Label);
        // Every scene instance starts at 0 L so plants that never receive water still get a row.
        // Per-week results must carry only ids of scene instances, or the indexer below throws.
        // Duplicate instance ids make ToDictionary throw.
        var annualByInstance = instances.ToDictionary(i => i.Id, _ => 0.0);
        foreach (var week in weeks)
        {
            foreach (var result in week.PerInstance)
            {
                annualByInstance[result.InstanceId] += result.AppliedWaterLiters;
            }
        }

        // Max throws on an empty sequence, hence the guard for a scene with no plants.
        double maxAnnual = annualByInstance.Count > 0 ? annualByInstance.Values.Max() : 0.0;
        var plantRows = annualByInstance
            .Select(kv => new WaterPlantAnnualRow
            {
                PlantLabel = labelById[kv.Key],
                AnnualAppliedLiters = kv.Value,
                RelativeDemand = maxAnnual > 0 ? kv.Value / maxAnnual : 0,
            })
            .OrderByDescending(r => r.AnnualAppliedLiters)
            .ToList();

        var weekRows = weeks
            .Select(w => new WaterWeekRow
            {
                WeekIndex = w.WeekIndex,
                Et0Mm = w.Et0Mm,
                RainfallMm = w.RainfallMm,
                SiteTotalAppliedLiters = w.SiteTotalAppliedWaterLiters,
            })
            .ToList();

        var baseDir = Path.Combine(Path.GetTempPath(), "RevitLandscapePlugin_WaterReports");
        // The folder name has one-second resolution, so two exports in the same second write into
        // the same folder.
        var folder = Path.Combine(baseDir, $"Report_{System.DateTime.Now:yyyyMMdd_HHmmss}");
        return WaterHtmlReportBuilder.Build(
            folder,
            "Landscape Water Needs Report - Annual Schedule",
            System.DateTime.Now,
            analysisYearOffset,
            climate.RegionName,
            irrigationEfficiency,
            plantRows,
            weekRows);
    }

    /// <summary>
    /// Exports a soil-water-demand heat map for every field AND every open-ground ("non-farmable")
    /// region, the latter sharing each field's main grid - those cells come back zero/masked from
    /// <see cref="SpatialDemandService.ComputeOverrides"/>, so without this half of the result the
    /// heat maps were silently field-only regardless of what was drawn (2026-06-03 user-reported).
    /// The sampled plants (field-local, region-local) drive the per-region overlay. Numbering stays
    /// continuous across both sets. Returns the written paths.
    /// <paramref name="analysisYearOffset"/> shifts plant AGE only (conifer phase / evergreen emergence), not growth.
    /// </summary>
    public static List<string> ExportSpatialHeatMaps(double analysisYearOffset, int weekIndex)
    {
        var schedule = ClimateService.RequireSchedule();
        var month = schedule.GetMonthForWeek(weekIndex);
        var weeklyEt0Mm = schedule.GetWeeklyEt0Mm(weekIndex);
        var weeklyRainfallMm = schedule.GetWeeklyRainfallMm(weekIndex);
        var spatial = SpatialDemandService.ComputeOverrides(
            analysisYearOffset, month, weeklyEt0Mm, weeklyRainfallMm * 0.8);

        // Demand and uptake each get one maximum across every field and open-ground region, so the
        // same colour means the same mm/week in every exported file. The two maps keep separate
        // maxima because uptake adds the grass's own use on top.
        double sharedMax = SharedMax(
            spatial,
            r => r.DemandMapA);
        double sharedUptakeMax = SharedMax(
            spatial,
            r => r.UptakeMapB);

        var folder = Path.Combine(Path.GetTempPath(), "RevitLandscapePlugin_WaterReports",
            $"SpatialHeatMap_{System.DateTime.Now:yyyyMMdd_HHmmss}");
        // Four paths per region, in field-then-open-ground order: demand PNG, demand SVG, uptake
        // PNG, uptake SVG.
        var paths = new List<string>();
        int fieldIndex = 0;

        // Region numbering follows the order of FieldResults, then OpenGroundResults.
        foreach (var (_, result, samples) in spatial.FieldResults)
        {
            fieldIndex++;
            var overlays = samples
                .Select(p => new SpatialHeatMapRenderer.Overlay(p.XMeters, p.YMeters, p.CanopyRadiusMeters, p.RootRadiusMeters))
                .ToList();

            var demandTitle = $"Water Demand - field {fieldIndex} (week {weekIndex}, mm/week)";
            var demandPath = System.IO.Path.Combine(folder, $"field{fieldIndex}_water_demand.png");
            // The map title and file name both carry the week index, so maps exported for
            // different weeks can be told apart.
            SpatialHeatMapRenderer.RenderMap(result, result.DemandMapA, demandTitle,
                "mm/wk", MapPalette.WaterScale, overlays, demandPath, fixedMax: sharedMax, options: SpatialHeatMapRenderer.SceneOptions(DemandCaption + StructureNote(), null, $"water_demand_{fieldIndex}"));
            paths.Add(demandPath);
            // The SVG takes the PNG's path with only the extension changed, so the pair sit side
            // by side.
            var demandSvgPath = System.IO.Path.ChangeExtension(demandPath, ".svg");
            SpatialHeatMapRenderer.RenderMapSvg(result, result.DemandMapA, demandTitle,
                "mm/wk", MapPalette.WaterScale, overlays, demandSvgPath, fixedMax: sharedMax, options: SpatialHeatMapRenderer.SceneOptions(DemandCaption + StructureNote(), null, $"water_demand_{fieldIndex}"));
            paths.Add(demandSvgPath);

            var uptakeTitle = $"Water Uptake (soil depletion) - field {fieldIndex} (week {weekIndex}, mm/week)";
            var uptakePath = System.IO.Path.Combine(folder, $"field{fieldIndex}_water_uptake.png");
            SpatialHeatMapRenderer.RenderMap(result, result.UptakeMapB, uptakeTitle,
                "mm/wk", MapPalette.WaterScale, overlays, uptakePath, fixedMax: sharedUptakeMax, options: SpatialHeatMapRenderer.SceneOptions(UptakeCaption + StructureNote(), null, $"water_uptake_{fieldIndex}"));
            paths.Add(uptakePath);
            var uptakeSvgPath = System.IO.Path.ChangeExtension(uptakePath, ".svg");
            SpatialHeatMapRenderer.RenderMapSvg(result, result.UptakeMapB, uptakeTitle,
                "mm/wk", MapPalette.WaterScale, overlays, uptakeSvgPath, fixedMax: sharedUptakeMax, options: SpatialHeatMapRenderer.SceneOptions(UptakeCaption + StructureNote(), null, $"water_uptake_{fieldIndex}"));
            paths.Add(uptakeSvgPath);
        }

        int groundIndex = 0;
        foreach (var (result, samples) in spatial.OpenGroundResults)
        {
            // fieldIndex keeps counting through the open-ground regions so their water_demand_{n}
            // and water_uptake_{n} scene keys never repeat a field's key. File names and titles
            // use groundIndex, which restarts at 1.
            fieldIndex++;
            groundIndex++;
            var overlays = samples
                .Select(p => new SpatialHeatMapRenderer.Overlay(p.XMeters, p.YMeters, p.CanopyRadiusMeters, p.RootRadiusMeters))
                .ToList();

            var demandTitle = $"Water Demand - open ground {groundIndex} (week {weekIndex}, mm/week)";
            var demandPath = System.IO.Path.Combine(folder, $"ground{groundIndex}_water_demand.png");
            SpatialHeatMapRenderer.RenderMap(result, result.DemandMapA, demandTitle,
                "mm/wk", MapPalette.WaterScale, overlays, demandPath, fixedMax: sharedMax, options: SpatialHeatMapRenderer.SceneOptions(DemandCaption + OpenGroundNote + StructureNote(), null, $"water_demand_{fieldIndex}"));
            paths.Add(demandPath);
            var demandSvgPath = System.IO.Path.ChangeExtension(demandPath, ".svg");
            SpatialHeatMapRenderer.RenderMapSvg(result, result.DemandMapA, demandTitle,
                "mm/wk", MapPalette.WaterScale, overlays, demandSvgPath, fixedMax: sharedMax, options: SpatialHeatMapRenderer.SceneOptions(DemandCaption + OpenGroundNote + StructureNote(), null, $"water_demand_{fieldIndex}"));
            paths.Add(demandSvgPath);

            var uptakeTitle = $"Water Uptake (soil depletion) - open ground {groundIndex} (week {weekIndex}, mm/week)";
            var uptakePath = System.IO.Path.Combine(folder, $"ground{groundIndex}_water_uptake.png");
            SpatialHeatMapRenderer.RenderMap(result, result.UptakeMapB, uptakeTitle,
                "mm/wk", MapPalette.WaterScale, overlays, uptakePath, fixedMax: sharedUptakeMax, options: SpatialHeatMapRenderer.SceneOptions(UptakeCaption + OpenGroundNote + StructureNote(), null, $"water_uptake_{fieldIndex}"));
            paths.Add(uptakePath);
            var uptakeSvgPath = System.IO.Path.ChangeExtension(uptakePath, ".svg");
            SpatialHeatMapRenderer.RenderMapSvg(result, result.UptakeMapB, uptakeTitle,
                "mm/wk", MapPalette.WaterScale, overlays, uptakeSvgPath, fixedMax: sharedUptakeMax, options: SpatialHeatMapRenderer.SceneOptions(UptakeCaption + OpenGroundNote + StructureNote(), null, $"water_uptake_{fieldIndex}"));
            paths.Add(uptakeSvgPath);
        }

        return paths;
    }

    static string StructureNote()
    {
        // The slabs are rebuilt on every call, which happens for each of the four files per
        // region.
        int n = ShadowAnalysisService.BuildShadeSlabs().Count;
        // An empty note adds no text to the caption. {0.75:P0} is formatted with the current
        // culture, so the percent sign's spacing can differ.
        return n == 0 ? "" : $" {n} shade structure/greenhouse roof(s) counted (dashed outline): under one, " +
            $"evaporative demand is reduced by its shaded share of the radiation-driven part of ET0 " +
            $"(assumed {0.75:P0}).";
    }

    static double SharedMax(
        SpatialDemandService.SpatialOverrides spatial,
        System.Func<RevitLandscapePlugin.Core.Spatial.SpatialDemandResult, double[,]> map)
    {
        double sharedMax = 0;
        foreach (var (_, result, _) in spatial.FieldResults)
        {
            var values = map(result);
            for (int r = 0; r < result.Rows; r++)
            {
                for (int c = 0; c < result.Cols; c++)
                {
                    // Only cells whose Mask is true can set the scale; values in masked-out cells
                    // are ignored even if they are larger.
                    if (result.Mask[r, c] && values[r, c] > sharedMax)
                    {
                        sharedMax = values[r, c];
                    }
                }
            }
        }
        foreach (var (result, _) in spatial.OpenGroundResults)
        {
            var values = map(result);
            for (int r = 0; r < result.Rows; r++)
            {
                for (int c = 0; c < result.Cols; c++)
                {
                    if (result.Mask[r, c] && values[r, c] > sharedMax)
                    {
                        sharedMax = values[r, c];
                    }
                }
            }
        }
        // Falls back to 1 when there are no regions or every counted cell is zero or below, so the
        // renderer always receives a positive scale maximum.
        return sharedMax > 0 ? sharedMax : 1;
    }
}

public sealed class WaterPlantAnnualRow
{
    public string PlantLabel { get; set; }
    public double AnnualAppliedLiters { get; set; }
    public double RelativeDemand { get; set; }
}

public sealed class WaterWeekRow
{
    public int WeekIndex { get; set; }
    public double Et0Mm { get; set; }
    public double RainfallMm { get; set; }
    public double SiteTotalAppliedLiters { get; set; }
}
