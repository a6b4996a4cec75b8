using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Irrigation;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Wind;
using RevitLandscapePlugin.Core.Maintenance;
using RevitLandscapePlugin.Core.Simulations;
using RevitLandscapePlugin.Core.Budget;
using RevitLandscapePlugin.Core.Production;

namespace RevitLandscapePlugin.TestScene;

/// <summary>WelroViaProject → SceneState (the scene engine's own shape). No Revit types.</summary>
public static class SceneProject
{
    /// <summary>
    /// Builds a fresh scene from a saved project. A non-null useMeasured overrides the project's
    /// UseMeasuredData setting. When neither is true, the overlay stays null and the predictive
    /// model is used. Species ids missing from the library reach the overlay as null.
    /// </summary>
    public static SceneState ToScene(WelroViaProject p, PlantLibrary library,
        bool? useMeasured = null)
    {
        // Measured data (Fase J), computed as of today.
        MeasuredOverlay? meas = null;
        // Explicit override wins; else the persisted setting.
        if (useMeasured ?? (p.Management?.Settings?.UseMeasuredData == true))
            meas = MeasuredData.Build(p, id => library.Contains(id) ? library.Get(id) : null,
                DateTime.Today);

        // Each point array is read as [x, y]. Extra entries are ignored, and an array shorter than
        // two throws. A null list gives null.
        static List<PointXY>? Pts(IEnumerable<double[]>? pts)
            => pts?.Select(y => new PointXY(y[0], y[1])).ToList();

        // Without a site, TrueNorthRad is 0 and latitude and longitude stay null, which sends
        // Site() to the resolver. A missing WidenRoots counts as true.
        var s = new SceneState
        {
            Library = library,
            CurrentAnalysisYearOffset = p.CurrentAnalysisYearOffset,
            WidenRootsWhenLimited = p.WidenRoots ?? true,
            ClimateDataset = p.ClimateDataset,
            WindClimate = p.WindClimate,
            WindbreakSpeciesId = p.WindbreakSpeciesId,
            HeatRestriction = p.HeatRestriction,
            SiteLatitude = p.Site?.Latitude,
            SiteLongitude = p.Site?.Longitude,
            TrueNorthRad = p.Site?.TrueNorthRad ?? 0,
            Measured = meas
        };
        // Months outside 1..12, such as an unset 0, keep the default month taken from the clock
        // when the scene was made.
        if (p.CurrentAnalysisMonth >= 1 && p.CurrentAnalysisMonth <= 12)
            s.CurrentAnalysisMonth = p.CurrentAnalysisMonth;
        // Here and below, a null section keeps the scene's own default, so after ToScene none of
        // these is null.
        if (p.Climate != null) s.Climate = p.Climate;
        // A zero or negative distance keeps the 50 km default.
        if (p.ClimateMaxDistanceKm > 0) s.ClimateMaxDistanceKm = p.ClimateMaxDistanceKm;
        if (p.Irrigation != null) s.Irrigation = p.Irrigation;
        // Field data and simulation inputs are plain data — carried whole.
        if (p.FieldData != null) s.FieldData = p.FieldData;
        if (p.SimulationInputs != null) s.SimulationInputs = p.SimulationInputs;
        if (p.Budget != null) s.Budget = p.Budget;
        if (p.Production != null) s.Production = p.Production;
        // The project's dictionary is used as is, so its own key comparer applies instead of the
        // case-insensitive default.
        if (p.LibraryPins != null) s.LibraryPins = p.LibraryPins;

        foreach (var z in p.Zones)
        {
            // A boundary needs at least three points; with fewer the zone has none. Measured
            // overrides are applied after soil, water and boundary are set, so they take
            // precedence.
            var overrides = new SiteZone(z.Id, z.Name) { Soil = z.Soil, Water = z.Water,
                Boundary = z.Boundary is { Count: >= 3 } b ? Pts(b) : null };
            meas?.Apply(overrides);   // folds in measured overrides (no-op otherwise)
            s.Zones.Add(overrides);
        }

        // Plants marked "remove" are left out entirely. The status comparison is exact and
        // case-sensitive.
        foreach (var pl in p.Plants.Where(x => x.Status != "remove"))
        {
            // Existing plants are still added to Instances; this set only marks them.
            if (pl.Status == "existing") s.ExistingPlantIds.Add(pl.Id);
            // The overlay's age is used whenever it yields one; otherwise the planted age.
            s.Instances.Add(new PlantInstanceDefinition(pl.Id, pl.Label, pl.SpeciesId,
                pl.XMeters, pl.YMeters, meas?.Age(pl) ?? pl.PlantedYearsAgo, pl.ZMeters)
            { ZoneId = pl.ZoneId, HedgeId = pl.HedgeId, HedgeIndex = pl.HedgeIndex });
            // An area plant's boundary.
            if (pl.AreaBoundary is { Count: >= 3 } ab)
                s.RegisterAreaBoundary(pl.Id, Pts(ab)!);
        }

        foreach (var h in p.Hedges)
            s.Hedges.Add(new HedgeDefinition(h.Id, h.Label, h.X0Meters, h.Y0Meters,
                h.X1Meters, h.Y1Meters, h.HeightMeters, h.WidthMeters, h.ZMeters));

        // A null path becomes an empty list. Fit is stored as a number and cast to the enum. Each
        // plant record is [instanceId, x, y], and the id is truncated to int.
        foreach (var row in p.HedgeRows)
            s.HedgeRows.Add(new Core.Models.HedgeRowDefinition
            {
                HedgeId = row.HedgeId, Name = row.Name, Path = Pts(row.Path) ?? new(),
                SpeciesId = row.SpeciesId, AgeAtPlantingYears = row.AgeAtPlantingYears,
                SpacingMeters = row.SpacingMeters,
                Rows = row.Rows, RowSpacingMeters = row.RowSpacingMeters, Staggered = row.Staggered,
                StartOffsetMeters = row.StartOffsetMeters, EndOffsetMeters = row.EndOffsetMeters,
                Fit = (HedgeFitMode)row.Fit, ZMeters = row.ZMeters,
                Plants = (row.Plants ?? new()).Select(r =>
                    new HedgePlantRecord { InstanceId = (int)r[0], X = r[1], Y = r[2] }).ToList()
            });

        // Greenhouses, only with a real 3-point closed layout.
        foreach (var g in p.Greenhouses.Where(g => g.Footprint is { Count: >= 3 }))
            s.Greenhouses.Add(new GreenhouseDef(g.Id, g.Name, Pts(g.Footprint)!)
            {
                HeightMeters = g.HeightMeters, ZMeters = g.ZMeters,
                TempMinSetpointC = g.TempMinSetpointC,
                TempMaxSetpointC = g.TempMaxSetpointC,
                HumidityMinPercent = g.HumidityMinPercent,
                HumidityMaxPercent = g.HumidityMaxPercent,
                GlazingTransmittance = g.GlazingTransmittance,
                InternalShadingPercent = g.InternalShadingPercent,
                InsideEt0Percent = g.InsideEt0Percent ?? 70,
                InsideAirSpeedMs = g.InsideAirSpeedMs ?? 0.5,
                PollinationMode = g.PollinationMode
            });

        // Loose structures, only with a real 3-point closed layout.
        foreach (var sh in p.ShadeStructures.Where(s => s.Footprint is { Count: >= 3 }))
            s.ShadeStructures.Add(new ShadeStructureDef(sh.Id, sh.Name, Pts(sh.Footprint)!)
            {
                HeightMeters = sh.HeightMeters,
                ZMeters = sh.ZMeters,
                ShadingPercent = sh.ShadingPercent,
                Type = sh.Type,
                CoveredFromRain = sh.CoveredFromRain
            });

        // Crops has no setter, so the project's entries are appended.
        if (p.Crops != null)
            s.Crops.AddRange(p.Crops);

        return s;
    }
}

/// <summary>Everything the calculations need, without the Revit API.</summary>
public class SceneState
{
    /// <summary>The current scene.</summary>
    public static SceneState? Current { get; set; }

    // Site position (degrees + radians): settable here; unset falls back to SiteResolver.
    public double? SiteLatitude
    {
        get; set;
    }
    public double? SiteLongitude
    {
        get; set;
    }
    public double TrueNorthRad
    {
        get; set;
    }

    /// <summary>Fallback site feed, used when no site position is set on the scene.</summary>
    public static Func<(double Latitude, double Longitude, double TrueNorthRad)?>? SiteResolver
    {
        get; set;
    }

    /// <summary>
    /// Scene coordinates are used only when both latitude and longitude are set. Otherwise the
    /// whole tuple, true north included, comes from SiteResolver, and the result is null if no
    /// resolver is set.
    /// </summary>
    public (double Latitude, double Longitude, double TrueNorthRad)? Site()
        => (SiteLatitude is double lat && SiteLongitude is double lon)
            ? (lat, lon, TrueNorthRad) : SiteResolver?.Invoke();

    /// <summary>Measured overlay (Fase J). Null = the predictive model.</summary>
    public MeasuredOverlay? Measured { get; set; }

    /// <summary>A plant's real age: its modelled age minus its measured shift.</summary>
    public double RealAgeAt(PlantInstanceDefinition i, double offset)
        => i.AgeAt(offset) - (Measured?.ShiftOf(i.Id) ?? 0);

    /// <summary>
    /// Must be assigned before use; ToScene always sets it.
    /// </summary>
    public PlantLibrary Library { get; set; } = null!;
    public double CurrentAnalysisYearOffset { get; set; }
    public List<PlantInstanceDefinition> Instances { get; } = new();
    // Map an area plant's id to its closed layout.
    public Dictionary<int, List<PointXY>> AreaBoundariesByInstanceId { get; } = new();
    // Optimistic root widen when the available area comes up short.
    public bool WidenRootsWhenLimited { get; set; } = true;
    public ClimateDataset? ClimateDataset { get; set; }
    // Wind climate + windbreak species.
    public WindClimate? WindClimate { get; set; }
    public string? WindbreakSpeciesId { get; set; }
    // Heat restriction for extra waterings.
    public HeatRestriction? HeatRestriction { get; set; }
    /// <summary>
    /// Local month at construction. ToScene overwrites it only with a valid 1..12 project month.
    /// </summary>
    public int CurrentAnalysisMonth { get; set; } = DateTime.Now.Month;
    public List<SiteZone> Zones { get; } = new();
    public List<HedgeDefinition> Hedges { get; } = new();
    public ProjectClimate Climate { get; set; } = new();
    /// <summary>
    /// Kept when the project gives no positive distance.
    /// </summary>
    public double ClimateMaxDistanceKm { get; set; } = 50;
    public IrrigationSettings Irrigation { get; set; } = IrrigationSettings.CreateDefault();
    public ProjectFieldData FieldData { get; set; } = new();
    /// <summary>Instance ids of plants already in the ground.</summary>
    public HashSet<int> ExistingPlantIds { get; } = new();
    public SimulationInputs SimulationInputs { get; set; } = new();
    /// <summary>Project budget.</summary>
    public ProjectBudgetData Budget { get; set; } = new();
    /// <summary>Production & sales assumptions.</summary>
    public ProjectProductionData Production { get; set; } = new();
    /// <summary>Library pin overrides (project data).</summary>
    public Dictionary<string, string> LibraryPins { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Hedges laid out as rows along a polyline.</summary>
    public List<HedgeRowDefinition> HedgeRows { get; } = new();
    /// <summary>Greenhouses.</summary>
    public List<GreenhouseDef> Greenhouses { get; } = new();
    /// <summary>Crop log, carried whole (plain data).</summary>
    public List<ProjectCrop> Crops { get; } = new();
    /// <summary>Loose shade structures.</summary>
    public List<ShadeStructureDef> ShadeStructures { get; } = new();

    /// <summary>Zone match (instance ZoneId, else the first zone).</summary>
    public SiteZone? GetZoneForInstance(PlantInstanceDefinition instance)
        => instance?.ZoneId != null ? Zones.FirstOrDefault(z => z.Id == instance.ZoneId) ?? Zones.FirstOrDefault()
                                    : Zones.FirstOrDefault();

    /// <summary>
    /// Stores a copy, so later changes to the caller's list don't reach the scene. Registering an
    /// id again replaces its boundary.
    /// </summary>
    public void RegisterAreaBoundary(int instanceId, IReadOnlyList<PointXY> boundary)
        => AreaBoundariesByInstanceId[instanceId] = new List<PointXY>(boundary);

    /// <summary>
    /// On a miss, boundary is null and the result is false.
    /// </summary>
    public bool TryGetAreaBoundary(int instanceId, out List<PointXY>? boundary)
        => AreaBoundariesByInstanceId.TryGetValue(instanceId, out boundary);
}
