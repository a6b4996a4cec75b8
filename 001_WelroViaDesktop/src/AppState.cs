using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Services;

namespace WelroVia.Desktop;

/// <summary>
/// The open project — the shared <see cref="WelroViaProject"/> from
/// <c>RevitLandscapePlugin.Core</c>, together with the plant library it
/// draws its species from.
/// </summary>
public sealed class AppState
{
    public string? Path { get; private set; }
    public bool Dirty { get; set; }
    public PlantLibrary Library { get; private set; }

    /// <summary>
    /// The app's data folder — WELROVIA_DATA_DIR when set, otherwise
    /// WelroVia under the roaming application data; created on first use.
    /// </summary>
    public static string DataFolder
    {
        get
        {
            // The environment variable wins whenever it is set. The getter creates the folder on
            // every read, so callers never need to check that it exists.
            var f = Environment.GetEnvironmentVariable("WELROVIA_DATA_DIR")
                    ?? System.IO.Path.Combine(Environment.GetFolderPath(
                           Environment.SpecialFolder.ApplicationData), "WelroVia");
            System.IO.Directory.CreateDirectory(f);
            return f;
        }
    }

    public static string LibraryPath
    {
        get
        {
            var p = System.IO.Path.Combine(DataFolder, "plant-library.json");
            // Seeding happens only when no library file exists yet, so an edited library is never
            // overwritten.
            if (!System.IO.File.Exists(p))
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // Candidates run newest first, and FirstOrDefault takes the first file that
                // exists.
                var newest = new[] { "2027", "2026", "2025", "2024" }
                    .Select(v => System.IO.Path.Combine(appData, "Autodesk", "Revit", "Addins", v,
                        "Resources", "TestData", "test-plant-library.json"))
                    .FirstOrDefault(System.IO.File.Exists)
                    // Otherwise the library shipped with the app.
                    ?? System.IO.Path.Combine(AppContext.BaseDirectory, "Data", "plant-library.json");
                // If neither a candidate nor the shipped file exists, nothing is copied and the
                // constructor falls back to an empty library.
                if (System.IO.File.Exists(newest)) System.IO.File.Copy(newest, p);
            }
            // Runs on every LibraryPath read, even when the library was already there.
            EnsurePhotos();
            return p;
        }
    }

    /// <summary>
    /// The sample library's photos live in TestData/Images, not with the
    /// library — seed the data folder's images folder from them, the
    /// same dependency the Revit add-in's image cache has.
    /// </summary>
    private static void EnsurePhotos()
    {
        var dest = System.IO.Path.Combine(DataFolder, "Images");
        // Any one file in Images counts as seeded, so a partly filled folder is never topped up.
        if (System.IO.Directory.Exists(dest)
            && System.IO.Directory.EnumerateFiles(dest).Any()) return;
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var src = new[] { "2027", "2026", "2025", "2024" }
            .Select(v => System.IO.Path.Combine(appData, "Autodesk", "Revit", "Addins", v,
                "Resources", "TestData", "Images"))
            .FirstOrDefault(System.IO.Directory.Exists);
        if (src is null) return;
        System.IO.Directory.CreateDirectory(dest);
        foreach (var f in System.IO.Directory.EnumerateFiles(src))
            System.IO.File.Copy(f, System.IO.Path.Combine(dest, System.IO.Path.GetFileName(f)), true);
    }

    public WelroViaProject Project { get; private set; } = NewProject("New project");

    public AppState()
    {
        // LibraryPath is read twice here, and each read may seed the library and the photos.
        Library = System.IO.File.Exists(LibraryPath)
            ? PlantLibrary.LoadFromFile(LibraryPath)
            : PlantLibrary.LoadFromJson("{\"species\":[]}");
    }

    /// <summary>
    /// Replace the library from disk — the catalog editor saves the file
    /// itself and asks the app to pick the change up.
    /// </summary>
    public void ReloadLibrary()
    {
        if (!System.IO.File.Exists(LibraryPath)) return;
        var fresh = PlantLibrary.LoadFromFile(LibraryPath);
        KeepProjectSpecies(fresh);
        Library = fresh;
    }

    /// <summary>Species the project carries but the library lacks ride along with it and stay loadable.</summary>
    private void KeepProjectSpecies(PlantLibrary library)
    {
        foreach (var s in Project.Species.Where(
                     s => s?.Id != null && !library.Contains(s.Id)))
            library.AddOrReplace(s);
    }

    public static WelroViaProject NewProject(string name) => new()
    {
        Name = name, SavedBy = "WelroVia app",
    };

    /// <summary>Start a blank project, dropping the open path.</summary>
    public void New(string name)
    {
        Project = NewProject(name);
        Path = null;
        Dirty = false;
        Viewer3DMapSink.Clear();
    }

    /// <summary>
    /// Take a whole project wholesale — an import replaces what is open,
    /// as opening a .welrovia does.
    /// </summary>
    public void Replace(WelroViaProject project)
    {
        // Path is left as it was, and the project is marked unsaved.
        Project = project;
        Dirty = true;
        KeepProjectSpecies(Library);
    }

    public void Open(string path)
    {
        Project = WelroViaProject.Load(path);
        Path = path;
        Dirty = false;
        Viewer3DMapSink.Clear();
        KeepProjectSpecies(Library);

        // Raw envelopes get the same inference the app's own save path runs.
        NoteHarvestTrees();

        // Bring any soil and water test records to the current shape.
        SoilWaterTests.Migrate(Project, DateTime.Today);
    }

    /// <summary>
    /// Harvest records take the tree count of their zone — the standing
    /// plants, counted per zone.
    /// </summary>
    public void NoteHarvestTrees()
    {
        // Removed plants and area plants do not count.
        var trees = Project.Plants
            .Where(p => p.Status != "remove" && p.AreaBoundary is null)
            .GroupBy(p => p.ZoneId ?? ZoneAt(p.XMeters, p.YMeters)?.Id ?? "")
            .ToDictionary(g => g.Key, g => g.Count());
        // A zone with no counted plants reads as 0 trees.
        ProductionEngine.NoteTreesAtRecord(
            Project.Production?.Harvests, zone => trees.TryGetValue(zone, out var n) ? n : 0);
    }

    public void Save(string path)
    {
        // Counts are refreshed so the saved file carries the current tree numbers.
        NoteHarvestTrees();
        Project.SavedBy = "WelroVia app";
        // Species is rebuilt from the library entries for the ids plants use. Unused species and
        // ids the library lacks are dropped. Case-insensitive duplicates keep their first
        // spelling.
        Project.Species = Project.Plants.Select(p => p.SpeciesId)
            .Where(id => id != null).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(Library.Contains).Select(Library.Get).ToList()!;
        // This runs before Project.Save so the rewritten file name is what gets written.
        KeepBaseMapBeside(path);
        Project.Save(path);
        Path = path;
        Dirty = false;
    }

    /// <summary>
    /// Writes a copy of the project elsewhere (a farm site's phone copy): the project keeps its
    /// own file, its unsaved or saved state and its base map reference, unless that file is the copy.
    /// With <paramref name="uploaded"/> (the copy the farm took, holding the version it returned), a
    /// project with its own file and no unsaved change is saved there too, so that file holds the
    /// link and the version; one with unsaved changes stays unsaved.
    /// </summary>
    public void SaveCopy(string path, bool uploaded = false)
    {
        var (own, dirty, map) = (Path, Dirty, Project.BaseMap?.ImageFile);
        Save(path);
        if (own == path) return;
        (Path, Dirty) = (own, dirty);
        if (Project.BaseMap is { } bg) bg.ImageFile = map;
        if (uploaded && own != null && !dirty) Save(own);
    }

    /// <summary>
    /// The project as an undo snapshot (MainWindow.Snapshot): its JSON without the analysis year
    /// and month and the cloud link.
    /// </summary>
    public string Snapshot()
    {
        var project = Project;
        var (offset, month, cloud) = (project.CurrentAnalysisYearOffset, project.CurrentAnalysisMonth, project.Cloud);
        // The analysis year and month and the cloud link are left out only while serialising, so
        // moving through the analysis timeline or a save to the farm never counts as an edit. Two
        // snapshots that differ only in those fields compare equal.
        project.CurrentAnalysisYearOffset = 0;
        project.CurrentAnalysisMonth = 0;
        project.Cloud = null;
        try { return project.ToJson(); }
        finally
        {
            // These run in finally so the view settings come back even if ToJson throws.
            (project.CurrentAnalysisYearOffset, project.CurrentAnalysisMonth, project.Cloud) = (offset, month, cloud);
        }
    }

    /// <summary>
    /// A base map image elsewhere on disk is copied beside the project
    /// file, so a project that moves between computers keeps its map.
    /// The project then references only the file name.
    /// </summary>
    private void KeepBaseMapBeside(string path)
    {
        var bg = Project.BaseMap;
        // Only an absolute path to an existing file is copied; a bare name is taken to be beside
        // the project already.
        if (bg?.ImageFile is not { } src || !System.IO.Path.IsPathRooted(src)
            || !System.IO.File.Exists(src))
            return;
        var dir = System.IO.Path.GetDirectoryName(path) ?? string.Empty;
        if (string.Equals(System.IO.Path.GetDirectoryName(src), dir,
                          StringComparison.OrdinalIgnoreCase))
            return;
        // For example, C:\p\site.welrovia with D:\maps\aerial.png gives site.satellite.png.
        var name = System.IO.Path.GetFileNameWithoutExtension(path) + ".satellite"
                   + System.IO.Path.GetExtension(src);
        try
        {
            System.IO.File.Copy(src, System.IO.Path.Combine(dir, name), overwrite: true);
            // The reference changes only after the copy succeeds. On failure the absolute path
            // stays.
            bg.ImageFile = name;
        }
        catch (Exception)
        {
            // Save must not fail on a detail.
        }
    }

    // ----- shared lookups -----

    public PlantSpeciesData? Species(string? id)
        => id is not null && Library.Contains(id) ? Library.Get(id) : null;

    /// <summary>
    /// The zone containing a point — smallest polygon wins. Zones without
    /// a boundary of at least three points are skipped.
    /// </summary>
    public ProjectZone? ZoneAt(double x, double y)
        => Project.Zones
            .Where(z => z.Boundary is not null && z.Boundary.Count >= 3)
            .Select(z => (z, ring: z.Boundary.Select(b => new PointXY(b[0], b[1])).ToList()))
            .Where(z => PolygonGeometry.Contains(z.ring, x, y))
            .OrderBy(z => PolygonGeometry.AbsoluteArea(z.ring))
            .Select(z => z.z)
            .FirstOrDefault();

    // ----- measured layer -----

    /// <summary>
    /// One build per document state. Keyed on the project reference and
    /// plant count so a new project or a plant added or removed rebuilds;
    /// with measured data off nothing is built at all.
    /// </summary>
    private object? _measuredFor;
    /// <summary>
    /// Edits that keep the count need InvalidateMeasured; this check alone misses them.
    /// </summary>
    private int _measuredPlants;
    private MeasuredOverlay? _measured;

    /// <summary>For edits that do not change the plant count; the next
    /// call to MeasuredNow rebuilds.</summary>
    public void InvalidateMeasured() => _measuredFor = null;

    public MeasuredOverlay? MeasuredNow()
    {
        // With measured data off this returns null without touching the cache.
        if (Project.Management?.Settings?.UseMeasuredData != true) return null;
        if (!ReferenceEquals(_measuredFor, Project)
            || _measuredPlants != Project.Plants.Count)
        {
            _measured = MeasuredData.Build(Project, Species, DateTime.Today);
            _measuredFor = Project;
            _measuredPlants = Project.Plants.Count;
        }
        return _measured;
    }

    /// <summary>
    /// Crown radius for drawing — the measured age when measured data is
    /// in use, the editor's PlantedYearsAgo otherwise, shifted by the
    /// analysis year offset.
    /// </summary>
    public double CrownRadius(ProjectPlant p)
    {
        var s = Species(p.SpeciesId);
        if (s is null) return 1;
        // Age never goes below 0: 2 years planted with an offset of −5 gives 0.
        var age = Math.Max(0, (MeasuredNow()?.Age(p) ?? p.PlantedYearsAgo)
                              + Project.CurrentAnalysisYearOffset);
        // A floor of 0.4 m keeps young crowns visible. An unknown species draws at 1 m.
        return Math.Max(0.4, GrowthModel.Compute(s, age).FoliageWidthM / 2);
    }

    /// <summary>
    /// Colour per species, assigned by the sorted species ids the plan
    /// uses — never by the species registry, which holds every species the
    /// catalogue carries however few the project uses. So colours do not
    /// shift as the catalogue grows or shrinks.
    /// </summary>
    static readonly string[] Palette = { "#5b8c3a", "#c0752d", "#2e7d9a", "#8e5bb5",
        "#b8432f", "#3f8f6b", "#c9a227", "#6d6f9e", "#a4507a", "#4f7a2a" };
    public string ColorOf(string? speciesId)
    {
        // Recomputed on every call from the plants. The order therefore moves only when the plan's
        // species set changes.
        var order = Project.Plants.Select(p => p.SpeciesId).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s).ToList();
        // IndexOf is case-sensitive, so an id absent in that exact spelling falls back to the
        // first colour.
        var i = Math.Max(0, order.IndexOf(speciesId));
        // Colours wrap: an eleventh species (index 10) shares the first colour.
        return Palette[i % Palette.Length];
    }
}
