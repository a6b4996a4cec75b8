/*
 * Adapts the desktop AppState project to the host interfaces that the shared tools and views call.
 * Read-side members build fresh copies from _state.Project on each access, turning stored [x, y]
 * arrays into PointXY. Plant edits share one order: change the project, set Dirty, rebuild the
 * scene through PrepareScene, raise PlantsChanged, then call done, with exceptions going to the
 * failed callback. RunSalinity combines project plants and zones, optional measured data and the
 * last irrigation design, and keeps the result for later views and exports. Map picking and hedge
 * previews are passed to the main window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using System.Windows.Threading;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Core.Salinity;
using RevitLandscapePlugin.Core.Simulations;
using RevitLandscapePlugin.Core.Wind;
using RevitLandscapePlugin.Core.Irrigation;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.TestScene;

namespace WelroVia.Desktop;

/// <summary>The application's <see cref="IWelroViaHost"/>: serves views their data from <see cref="AppState"/>
/// and recomputes the scene after any edit.</summary>
public sealed class AppHost : IWelroViaHost, IWelroViaPreviewHost
{
    /// <summary>
    /// Every member reads _state.Project when it is called, so if the project is swapped, the next
    /// call sees the new one.
    /// </summary>
    private readonly AppState _state;
    /// <summary>
    /// Besides owning dialogs, this is cast to MainWindow for map picking and previews, and those
    /// casts throw if it is any other Window type.
    /// </summary>
    private readonly Window _main;

    public AppHost(AppState state, Window main) { _state = state; _main = main; }

    // IWelroViaHost ------------------------------------------------------------
    public string Name => "App";

    /// <summary>
    /// A window cannot be its own owner, so the main window is skipped and every other window is
    /// parented to it.
    /// </summary>
    public void OwnWindow(Window window)
    {
        if (!ReferenceEquals(window, _main)) window.Owner = _main;
    }

    /// <summary>
    /// Each get builds new SiteZone objects and a new list, so changing the list or its boundaries
    /// does not reach the project. A null Boundary stays null.
    /// </summary>
    public IReadOnlyList<SiteZone> Zones =>
        _state.Project.Zones.Select(z => new SiteZone(z.Id, z.Name)
        {
            Soil = z.Soil, Water = z.Water,
            Boundary = z.Boundary?.Select(b => new PointXY(b[0], b[1])).ToList()
        }).ToList();

    /// <summary>
    /// Only area plants with at least three boundary points form a polygon outline. Point plants,
    /// whose AreaBoundary is null, are left out.
    /// </summary>
    public IEnumerable<IReadOnlyList<PointXY>> FieldOutlines =>
        _state.Project.Plants
              .Where(p => p.AreaBoundary != null && p.AreaBoundary.Count >= 3)
              .Select(p => (IReadOnlyList<PointXY>)p.AreaBoundary
                                                   .Select(b => new PointXY(b[0], b[1])).ToList());

    /// <summary>
    /// Greenhouse footprints come first, then shade structures. Null footprints are dropped, but
    /// unlike field outlines, no minimum point count is checked.
    /// </summary>
    public IEnumerable<IReadOnlyList<PointXY>> StructureOutlines =>
        _state.Project.Greenhouses.Select(g => g.Footprint)
              .Concat(_state.Project.ShadeStructures.Select(s => s.Footprint))
              .Where(f => f != null)
              .Select(f => (IReadOnlyList<PointXY>)f.Select(b => new PointXY(b[0], b[1])).ToList());

    public ProjectClimate? EffectiveClimate()
    {
        // PrepareScene fills Climate with an empty object, so once it has run on this project this
        // check passes.
        if (_state.Project.ClimateDataset == null && _state.Project.Climate == null)
            throw new InvalidOperationException("No climate yet: use Climate first.");
        return ClimateMerge.Effective(_state.Project.Climate, _state.Project.ClimateDataset);
    }
    public WindClimate? WindClimate => _state.Project.WindClimate;

    public IEnumerable<string> SpeciesInUse => _state.Project.Plants.Select(p => p.SpeciesId);

    /// <summary>
    /// Creates the case-insensitive map on first use and stores it on the project, so callers'
    /// writes persist.
    /// </summary>
    public IDictionary<string, string> LibraryPins =>
        _state.Project.LibraryPins ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// These three hold the most recent RunSalinity inputs and result until ClearSalinity or the
    /// next run.
    /// </summary>
    public SalinitySiteRun? LastSalinityRun { get; private set; }
    public SalinityScenario? LastScenarioA { get; private set; }
    public SalinityScenario? LastScenarioB { get; private set; }

    /// <summary>Drops the last salinity run and its scenarios: a project opened or created starts without them.</summary>
    public void ClearSalinity()
    {
        LastSalinityRun = null;
        LastScenarioA = LastScenarioB = null;
    }

    public SalinityScenario DefaultScenario() => new()
    {
        Name = "A",
        UseDesignProgram = false,
        Years = 20,
        Runs = 20
    };

    public SalinitySiteRun RunSalinity(SalinityScenario a, SalinityScenario? b)
    {
        var project = _state.Project;
        var monthly = project.ClimateDataset?.Monthly;
        // Measured data is built only when the management setting asks for it. Otherwise ages come
        // from PlantedYearsAgo alone and zones are left as they are.
        var measured = (project.Management?.Settings?.UseMeasuredData ?? false)
            ? MeasuredData.Build(project, id => _state.Species(id), DateTime.Today)
            : null;
        // Only point plants (no AreaBoundary) enter the run. Age is measured age, or
        // PlantedYearsAgo, plus the analysis offset, clamped at 0: planted 2 years ago with offset
        // -5 gives -3, counted as 0. The last irrigation design's per-plant record gives Method
        // and HydrozoneId.
        var design = IrrigationService.LastRun?.Design?.Plants?.ToDictionary(d => d.PlantId) ?? new();
        var plants = project.Plants.Where(p => p.AreaBoundary == null)
            .Select(p => new SalinityPlant
            {
                Id = p.Id,
                SpeciesId = p.SpeciesId,
                X = p.XMeters, Y = p.YMeters,
                AgeYears = Math.Max(0, (measured?.Age(p) ?? p.PlantedYearsAgo) + project.CurrentAnalysisYearOffset),
                ZoneId = p.ZoneId,
                Method = design.GetValueOrDefault(p.Id)?.Method,
                HydrozoneId = design.GetValueOrDefault(p.Id)?.ZoneId
            }).ToList();
        // Zones returns freshly built SiteZone objects, so this list is separate from the
        // project's own zone records.
        var zones = Zones.ToList();
        if (measured != null)
            foreach (var z in zones) measured.Apply(z);

        var schedules = SalinitySimulationService.DesignSchedules();
        var run = SalinitySite.Run(a, zones, plants, id => _state.Species(id), monthly, schedules);
        // The offset is rounded with Math.Round's default to-even rule, so an offset of 2.5 adds 2
        // and an offset of 3.5 adds 4.
        run.StartYear = DateTime.Today.Year + (int)Math.Round(project.CurrentAnalysisYearOffset);
        if (b != null)
        {
            // RunCompare attaches scenario B's result to run.Compare, and it is given the same
            // start year so both timelines line up.
            SalinitySite.RunCompare(run, b, zones, plants, id => _state.Species(id), monthly, schedules);
            run.Compare!.StartYear = run.StartYear;
        }

        LastSalinityRun = run;
        // Also published on the service so other tools can read the latest run.
        SalinitySimulationService.LastRun = run;
        // The project is marked dirty only when the history actually records at least one entry.
        if (SalinityHistory.Record(project, run, DateTime.Today) > 0) _state.Dirty = true;
        LastScenarioA = a;
        LastScenarioB = b;
        return run;
    }

    /// <summary>
    /// Writes to a new folder under Documents\WelroVia\Maps whose name is a timestamp to the
    /// second. Only point plants are exported. Each plant's age is the MeasuredNow() age when that
    /// returns data, otherwise PlantedYearsAgo, and the analysis offset is passed separately rather
    /// than added here.
    /// </summary>
    public string ExportSalinityMap(SalinitySiteRun run, int yearIndex, bool yieldLoss)
    {
        var project = _state.Project;
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "WelroVia", "Maps", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        return RevitLandscapePlugin.Services.SalinityMapExporter.Export(run,
            project.Plants.Where(x => x.AreaBoundary == null)
                .Select(x => (x.Id, x.XMeters, x.YMeters, x.SpeciesId, _state.MeasuredNow()?.Age(x) ?? x.PlantedYearsAgo)),
            id => _state.Species(id),
            project.CurrentAnalysisYearOffset,
            yearIndex, yieldLoss, dir, true);
    }

    public PlantLibrary Library => _state.Library;

    public IReadOnlyList<HostPlant> Plants
    {
        get
        {
            // ToDictionary throws if two zones share an Id. A plant whose ZoneId has no match gets
            // a null ZoneName.
            var zones = _state.Project.Zones.ToDictionary(z => z.Id, z => z.Name);
            return _state.Project.Plants.Select(p => new HostPlant
            {
                Id = p.Id,
                Label = p.Label,
                SpeciesId = p.SpeciesId,
                ZoneId = p.ZoneId,
                ZoneName = p.ZoneId != null && zones.TryGetValue(p.ZoneId, out var n) ? n : null,
                X = p.XMeters,
                Y = p.YMeters,
                PlantedYearsAgo = p.PlantedYearsAgo,
                IsArea = p.AreaBoundary != null
            }).ToList();
        }
    }

    /// <summary>
    /// Creates empty production data on first access and keeps it on the project, so later reads
    /// see the same object.
    /// </summary>
    public ProjectProductionData ProductionData => _state.Project.Production ??= new();

    /// <summary>
    /// Fills every null project section with a default, so the scene conversion never meets a
    /// missing section. It then replaces SceneState.Current with a newly built scene and sets the
    /// base-map underlay.
    /// </summary>
    public void PrepareScene()
    {
        var p = _state.Project;
        p.Production ??= new ProjectProductionData();
        p.Irrigation ??= IrrigationSettings.CreateDefault();
        p.FieldData ??= new();
        p.SimulationInputs ??= new();
        p.Budget ??= new();
        p.Climate ??= new();
        p.LibraryPins ??= new(StringComparer.OrdinalIgnoreCase);
        SceneState.Current = SceneProject.ToScene(p, _state.Library);
        var map = p.BaseMap;
        // An unsaved project has no path, so an empty string is passed. The underlay is cleared
        // (null) when no image path is returned or the file does not exist.
        var image = p.BaseMapPath(_state.Path ?? string.Empty);
        BaseMapUnderlay.Use(image != null && File.Exists(image)
            ? BaseMapUnderlay.FromImage(image, map.CenterX, map.CenterY, map.WidthM, map.HeightM, map.Rotation)
            : null);
    }

    /// <summary>
    /// Runs on the calling thread. The scene is rebuilt first so Gather reads current data, and an
    /// exception thrown inside done is also routed to failed.
    /// </summary>
    public void RunProduction(IProgress<string>? progress, Action<ProductionGather, List<ProductionForecast>> done, Action<Exception> failed)
    {
        try
        {
            PrepareScene();
            var gather = ProductionService.Gather(progress);
            done(gather, ProductionService.RunAll(gather));
        }
        catch (Exception ex) { failed(ex); }
    }

    /// <summary>Autosave seam: the desktop app has no separate write path, so "saving" just marks the project dirty.</summary>
    public void SaveProject(string what, Action done, Action<Exception> failed)
    {
        _state.Dirty = true;
        done();
    }

    /// <summary>No-op on the desktop: always reports that no tool was opened.</summary>
    public void OpenTool(string? panel, string? pulldown, string? button, Action<bool> done) => done(false);

    public event Action? PlantsChanged;

    /// <summary>
    /// Duplicate ids collapse in the set and ids with no matching plant are ignored, so n counts
    /// only the plants actually changed. A species already in the library is not replaced. Labels
    /// become, for example, "Olive #12", or use the species Id when CommonName is null.
    /// </summary>
    public void ChangeSpecies(IReadOnlyList<int> plantIds, PlantSpeciesData species,
        Action<int, List<string>> done, Action<Exception> failed)
    {
        try
        {
            var ids = new HashSet<int>(plantIds);
            int n = 0;
            foreach (var p in _state.Project.Plants.Where(x => ids.Contains(x.Id)))
            {
                p.SpeciesId = species.Id;
                p.Label = $"{species.CommonName ?? species.Id} #{p.Id}";
                n++;
            }
            if (!_state.Library.Contains(species.Id)) _state.Library.AddOrReplace(species);
            _state.Dirty = true;
            PrepareScene();
            PlantsChanged?.Invoke();
            done(n, new List<string>());
        }
        catch (Exception ex) { failed(ex); }
    }

    public void PreviewHedge(List<PointXY> path, List<PointXY> plants, string label) =>
        ((MainWindow)_main).PreviewHedge(path, plants, label);

    /// <summary>
    /// Only the wrapped prompt and done are passed on; failed is not used here.
    /// </summary>
    public void PickLine(string prompt, Action<List<PointXY>> done, Action<Exception> failed) =>
        ((MainWindow)_main).PickLine("Click the points of the " + prompt + " on the map, then Finish (or Enter, or double-click). Esc to cancel.", done);

    public void PlaceHedgeRow(HedgeRowDefinition row, PlantSpeciesData species,
        HedgeRowLayoutResult layout, Action<HashSet<int>> done, Action<Exception> failed)
    {
        try
        {
            var project = _state.Project;
            if (!_state.Library.Contains(species.Id)) _state.Library.AddOrReplace(species);
            var added = new HashSet<int>();
            // New ids continue from the highest existing id, and an empty project starts at 1.
            int next = project.Plants.Select(x => x.Id).DefaultIfEmpty(0).Max() + 1;
            var hedge = new ProjectHedgeRow
            {
                HedgeId = row.HedgeId, Name = row.Name,
                Path = row.Path.Select(q => new[] { q.X, q.Y }).ToList(),
                SpeciesId = row.SpeciesId, AgeAtPlantingYears = row.AgeAtPlantingYears,
                SpacingMeters = row.SpacingMeters, Rows = row.Rows, RowSpacingMeters = row.RowSpacingMeters,
                Staggered = row.Staggered, StartOffsetMeters = row.StartOffsetMeters, EndOffsetMeters = row.EndOffsetMeters,
                Fit = (int)row.Fit, ZMeters = row.ZMeters, Plants = new List<double[]>()
            };
            int index = 0;
            // Points are ordered by row and then by index, so labels and HedgeIndex run row by row
            // from 1.
            foreach (var pt in layout.Points.OrderBy(q => q.Row).ThenBy(q => q.Index))
            {
                int id = next++; index++;
                project.Plants.Add(new ProjectPlant
                {
                    Id = id,
                    Label = $"{row.Name} #{index}",
                    SpeciesId = species.Id,
                    XMeters = pt.X, YMeters = pt.Y, ZMeters = row.ZMeters,
                    PlantedYearsAgo = row.AgeAtPlantingYears - project.CurrentAnalysisYearOffset,
                    ZoneId = _state.ZoneAt(pt.X, pt.Y)?.Id,
                    HedgeId = row.HedgeId, HedgeIndex = index
                });
                // Each hedge entry is an [id, x, y] triple, with the plant id stored as a double.
                hedge.Plants.Add(new[] { (double)id, pt.X, pt.Y });
                added.Add(id);
            }
            project.HedgeRows.Add(hedge);
            _state.Dirty = true;
            PrepareScene();
            PlantsChanged?.Invoke();
            done(added);
        }
        catch (Exception ex) { failed(ex); }
    }

    /// <summary>
    /// Unlike the other edits this does not rebuild the scene. It updates the current scene in
    /// place, and failed is never called.
    /// </summary>
    public void SetAnalysisYear(double yearOffset, int month,
        Action<List<string>> done, Action<Exception> failed)
    {
        var project = _state.Project;
        project.CurrentAnalysisYearOffset = yearOffset;
        project.CurrentAnalysisMonth = month;
        if (SceneState.Current != null)
        {
            SceneState.Current.CurrentAnalysisYearOffset = yearOffset;
            SceneState.Current.CurrentAnalysisMonth = month;
        }
        _state.Dirty = true;
        PlantsChanged?.Invoke();
        done(new List<string>());
    }

    /// <summary>
    /// Ids that are not in the project are ignored. The shared edit sequence handles the dirty
    /// flag, scene rebuild and notification.
    /// </summary>
    public void RemovePlants(IReadOnlyList<int> plantIds, Action done, Action<Exception> failed) =>
        EditPlants(() =>
        {
            var ids = new HashSet<int>(plantIds);
            _state.Project.Plants.RemoveAll(x => ids.Contains(x.Id));
        }, done, failed);

    public void ReplantPlants(IReadOnlyList<int> plantIds, PlantSpeciesData species,
        double yearOffset, Action done, Action<Exception> failed) =>
        EditPlants(() =>
        {
            if (!_state.Library.Contains(species.Id)) _state.Library.AddOrReplace(species);
            var ids = new HashSet<int>(plantIds);
            foreach (var p in _state.Project.Plants.Where(x => ids.Contains(x.Id)))
            {
                p.Label += " (replaced " + species.CommonName + ")";
                p.SpeciesId = species.Id;
                // A negative offset makes the plant new at that analysis year: a yearOffset of 4
                // gives -4, and at offset 4 its age is 0.
                p.PlantedYearsAgo = -yearOffset;
            }
        }, done, failed);

    /// <summary>
    /// Rebuilding before PlantsChanged means listeners read the updated SceneState.Current. If edit
    /// throws, nothing after it runs, including setting Dirty.
    /// </summary>
    private void EditPlants(Action edit, Action done, Action<Exception> failed)
    {
        try
        {
            edit();
            _state.Dirty = true;
            PrepareScene();
            PlantsChanged?.Invoke();
            done();
        }
        catch (Exception ex) { failed(ex); }
    }

    public void PickPolygon(string prompt, Action<List<PointXY>> done, Action<Exception> failed) =>
        ((MainWindow)_main).PickArea("Click the corners of the " + prompt + " on the map, then Finish (or Enter, or double-click). Esc to cancel.", done);

    /// <summary>
    /// Gives back only the first count points, or null when the pick is cancelled or has too few
    /// points. The second value is always 0.
    /// </summary>
    public void PickPoints(int count, string prompt, Action<List<PointXY>?, double> done, Action<Exception> failed) =>
        ((MainWindow)_main).PickLine(
            $"{prompt}: click {count} points on the map, double-click on the last one. Esc to cancel.",
            points => done(points != null && points.Count >= count ? points.Take(count).ToList() : null, 0));

    /// <summary>
    /// No terrain grid is available on the desktop, so callers always get null.
    /// </summary>
    public DemGrid? Terrain(double cellM) => null;
    public void Run(Action work, Action<Exception>? failed)
    {
        // Runs synchronously. With a null failed callback, an exception is swallowed.
        try { work(); } catch (Exception ex) { failed?.Invoke(ex); }
    }
    /// <summary>
    /// Only builds the path under Documents\WelroVia; nothing here creates the folder.
    /// </summary>
    public string NewOutputDirectory(string prefix) =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "WelroVia", prefix + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
}
