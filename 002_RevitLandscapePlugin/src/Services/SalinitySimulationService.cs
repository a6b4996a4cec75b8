using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Irrigation;
using RevitLandscapePlugin.Core.Salinity;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.TestScene;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// Salinity simulation glue between the SceneState (zones, plants, climate), the Irrigation
/// Design (per-plant method + per-zone design schedules) and the Core SalinitySite solver:
/// plant data shaping, the dispatch, ECe-map export and the water-quality auto-default.
/// </summary>
public static class SalinitySimulationService
{
    /// <summary>ECe map layer key.</summary>
    public const string EceMapKey = "salinity_ece";

    /// <summary>Yield-loss map layer key.</summary>
    public const string YieldMapKey = "salinity_yield";

    private static SalinitySiteRun? _lastRun;

    /// <summary>
    /// Last solved run. It reads null while it does not hold the scene's trees (one added or
    /// deleted since): the point plants of library species on both sides, area plants left out.
    /// </summary>
    public static SalinitySiteRun? LastRun
    {
        get
        {
            SceneState runtime = SceneState.Current;
            if (_lastRun is null || runtime?.Library is null) return _lastRun;
            var held = new HashSet<int>(_lastRun.Units.SelectMany(u => u.PlantIds)
                .Where(id => !runtime.AreaBoundariesByInstanceId.ContainsKey(id)));
            return held.SetEquals(runtime.Instances
                .Where(i => runtime.Library.Contains(i.SpeciesId) && !runtime.AreaBoundariesByInstanceId.ContainsKey(i.Id))
                .Select(i => i.Id)) ? _lastRun : null;
        }
        set => _lastRun = value;
    }

    /// <summary>
    /// Water-quality auto-default: when any zone defines its applied water (ECw and/or TDS),
    /// runs the default 20-year scenario with 10 runs. Returns null when climate data, the
    /// library or water data is missing. LastRun/LastScenarioA/B are set exactly like Run.
    /// </summary>
    public static SalinitySiteRun? RunDefaultIfWaterTested()
    {
        SceneState runtime = SceneState.Current;
        // Run dereferences the library without a check, so this guard must come first. A missing
        // monthly climate also returns null here, although Run itself would pass a null through.
        if (runtime?.ClimateDataset?.Monthly == null || runtime.Library is null)
            return null;
        // Only a positive ECw or TDS counts as tested water. Zero, negative or null values (null
        // TDS fails "is > 0") leave the auto-run off.
        bool hasWater = runtime.Zones.Any(z =>
            z?.Water != null && (z.Water.ElectricalConductivityDsPerM > 0
                                 || z.Water.TdsMgPerL is > 0));
        if (!hasWater)
            return null;
        SalinityScenario scenario = DefaultScenario();
        scenario.Runs = 10; // lightest run count keeps the auto-run responsive.
        return Run(scenario);
    }

    public static SalinityScenario? LastScenarioA { get; set; }

    public static SalinityScenario? LastScenarioB { get; set; }

    /// <summary>
    /// Current instances as SalinityPlant values: only plants whose species is in the current
    /// library; the last irrigation design's per-plant record decides Method/HydrozoneId.
    /// Ages advance by the analysis-year offset.
    /// </summary>
    public static List<SalinityPlant> Plants()
    {
        SceneState runtime = SceneState.Current;
        // Plant ids in the last design must be unique, because ToDictionary throws on a duplicate
        // key.
        Dictionary<int, PlantIrrigation> byPlant =
            IrrigationService.LastRun?.Design?.Plants?.ToDictionary(p => p.PlantId)
            ?? new Dictionary<int, PlantIrrigation>();
        return runtime.Instances
            .Where(i => runtime.Library != null && runtime.Library.Contains(i.SpeciesId))
            .Select(i =>
            {
                // Plants with no design record get a null Method and HydrozoneId, leaving the
                // choice to the solver.
                byPlant.TryGetValue(i.Id, out PlantIrrigation? planIr);
                // Age is the planted age shifted by the analysis offset and floored at 0. For
                // example, planted 2 years ago with offset -5 gives 0, and with offset 3 gives 5.
                return new SalinityPlant
                {
                    Id = i.Id,
                    SpeciesId = i.SpeciesId,
                    X = i.XMeters,
                    Y = i.YMeters,
                    AgeYears = Math.Max(0, i.PlantedYearsAgo + runtime.CurrentAnalysisYearOffset),
                    ZoneId = i.ZoneId,
                    Method = planIr?.Method,
                    HydrozoneId = planIr?.ZoneId
                };
            })
            .ToList();
    }

    /// <summary>zoneId -> last Irrigation Design schedule for that zone (empty when no run).</summary>
    public static IDictionary<string, ZoneSchedule> DesignSchedules()
    {
        // Schedules without a ZoneId are dropped. When several share a zone, the first one listed
        // wins.
        Dictionary<string, ZoneSchedule>? map = IrrigationService.LastRun?.Design?.Schedules?
            .Where(s => s.ZoneId != null)
            .GroupBy(s => s.ZoneId!)
            .ToDictionary(g => g.Key, g => g.First());
        return map ?? new Dictionary<string, ZoneSchedule>();
    }

    /// <summary>
    /// Dispatch: live-scene inputs (zones, plants with their design method + hydrozone, the
    /// loaded library, monthly climate, the last design schedules, the UI language) go to the
    /// solver; an optional second scenario is run as the compare case. Sets LastRun and
    /// LastScenarioA/B.
    /// </summary>
    public static SalinitySiteRun Run(SalinityScenario scenario, SalinityScenario? scenarioB = null)
    {
        SceneState runtime = SceneState.Current;
        string language = UiSettingsService.GetLanguage();
        List<SiteZone> zones = runtime.Zones.ToList();
        List<SalinityPlant> plants = Plants();
        List<MonthlyClimate>? monthly = runtime.ClimateDataset?.Monthly;
        IDictionary<string, ZoneSchedule> schedules = DesignSchedules();

        // The library must be loaded before calling. StartYear rounds the fractional offset, so an
        // offset of 2.6 gives this year + 3.
        SalinitySiteRun run = SalinitySite.Run(
            scenario, zones, plants, runtime.Library!.Get, monthly, schedules, language);
        // Salinity projections start at the selected analysis year.
        run.StartYear = DateTime.Today.Year + (int)Math.Round(runtime.CurrentAnalysisYearOffset);
        if (scenarioB != null)
        {
            SalinitySite.RunCompare(run, scenarioB, zones, plants, runtime.Library!.Get, monthly,
                schedules, language);
            run.Compare!.StartYear = run.StartYear; // same selected year as run A
        }

        if (IrrigationService.LastRun is null)
        {
            run.Notes.Add("No Irrigation Design run for this project: every group uses the rule-based schedule and drip unless the scenario says otherwise.");
        }

        // The last run and scenarios are stored only after the solver returns. If it throws, the
        // previous values remain.
        LastRun = run;
        LastScenarioA = scenario;
        LastScenarioB = scenarioB;
        return run;
    }

    /// <summary>
    /// Default scenario for the salinity tab: uses the design program when a design run exists,
    /// horizon clamped to 1-30 years (default 20), 20 runs.
    /// </summary>
    public static SalinityScenario DefaultScenario(int years = 20) => new()
    {
        Name = "A",
        UseDesignProgram = IrrigationService.LastRun != null,
        Years = Math.Max(1, Math.Min(30, years)),
        Runs = 20
    };

    /// <summary>Selected-start-year offset in years: StartYear - current year.</summary>
    public static double OffsetOf(SalinitySiteRun? run)
        => run is null ? 0d : run.StartYear - DateTime.Today.Year;

    /// <summary>Exports the ECe (or yield-loss) map and returns the exporter's result.</summary>
    public static string ExportHeatMap(SalinitySiteRun run, int yearIndex, bool yieldLoss, string? outputDirectory = null,
        bool yearInTitle = true)
    {
        SceneState runtime = SceneState.Current;
        // Every instance is passed with its unshifted planted age, and the offset goes separately.
        // Species missing from the library resolve to null.
        IEnumerable<(int ID, double X, double Y, string Species, double YearsSincePlanting)> instances =
            runtime.Instances
                .Select(i => (i.Id, i.XMeters, i.YMeters, i.SpeciesId, i.PlantedYearsAgo));
        // Without a directory, each export writes to a new "Salinity" output folder.
        return SalinityMapExporter.Export(run, instances,
            id => runtime.Library?.Contains(id) == true ? runtime.Library.Get(id) : null,
            runtime.CurrentAnalysisYearOffset, yearIndex, yieldLoss,
            outputDirectory ?? WindAnalysisService.NewOutputDirectory("Salinity"),
            yearInTitle: yearInTitle);
    }
}
