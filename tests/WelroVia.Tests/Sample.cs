using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.TestScene;
using WelroVia.Desktop;

namespace WelroVia.Tests;

/// <summary>
/// A small orchard opened as the program opens a project: saved to a .welrovia file, opened by
/// by the steps of AppState.Open (with its own data folder, so the library is the shipped one), and
/// the scene filled with the steps of AppHost.PrepareScene, then started clean as MainWindow.AfterLoad
/// starts it. AppHost, SelfTest and the 3D map cache that Open clears hold WPF types, which can't
/// load without WPF, so the steps are taken here.
/// </summary>
public sealed class Sample
{
    public string Folder { get; }
    public string ProjectPath { get; }
    public AppState State { get; }
    public WelroViaProject Project => State.Project;

    public Sample(Action<WelroViaProject>? change = null)
    {
        Folder = Directory.CreateTempSubdirectory("welrovia-test-").FullName;
        Environment.SetEnvironmentVariable("WELROVIA_DATA_DIR", Path.Combine(Folder, "data"));
        var project = AppState.NewProject("Test orchard");
        project.Site = new ProjectSite { Latitude = 34.74, Longitude = 10.76 };
        project.ClimateDataset = new ClimateDataset
        {
            Kind = ClimateSourceKind.Sample,
            Name = "Sfax-like normals",
            Monthly = Enumerable.Range(1, 12).Select(m => new MonthlyClimate
            {
                Month = m,
                Et0MmPerDay = new[] { 1.9, 2.4, 3.3, 4.3, 5.4, 6.4, 6.9, 6.5, 5.0, 3.6, 2.4, 1.8 }[m - 1],
                RainfallMm = new[] { 45.0, 35, 35, 25, 15, 5, 1, 8, 45, 50, 40, 45 }[m - 1],
            }).ToList(),
        };
        project.Zones.Add(new ProjectZone
        {
            Id = "old", Name = "Old grove", Boundary = Square(-60, -20, 40),
            Soil = new SoilProfile { SoilClass = "sandy_loam", SalinityEceDsPerM = 2.0 },
            Water = new IrrigationWaterProfile { ElectricalConductivityDsPerM = 6.0 },
        });
        project.Zones.Add(new ProjectZone
        {
            Id = "new", Name = "New block", Boundary = Square(0, -20, 40),
            Soil = new SoilProfile { SoilClass = "loam", SalinityEceDsPerM = 1.0 },
            Water = new IrrigationWaterProfile { ElectricalConductivityDsPerM = 1.5 },
        });
        int id = 1;
        for (double x = -55; x < -20; x += 10)
            for (double y = -15; y < 20; y += 10)
                project.Plants.Add(new ProjectPlant { Id = id, Label = $"Olive #{id++}", SpeciesId = "olive_chemlali", XMeters = x, YMeters = y, PlantedYearsAgo = 40, ZoneId = "old" });
        for (double x = 5; x < 40; x += 6)
            for (double y = -15; y < 20; y += 8)
                project.Plants.Add(new ProjectPlant { Id = id, Label = $"Apple #{id++}", SpeciesId = "apple_gala", XMeters = x, YMeters = y, PlantedYearsAgo = 3, ZoneId = "new" });
        change?.Invoke(project);
        ProjectPath = Path.Combine(Folder, "Test orchard.welrovia");
        project.Save(ProjectPath);
        State = new AppState();
        Open(ProjectPath);
        PrepareScene();
        SalinitySimulationService.LastRun = null;
        IrrigationService.Clear();
    }

    /// <summary>The steps of AppState.Open, less its clearing of the 3D view's WPF map cache.</summary>
    public void Open(string path)
    {
        State.Replace(WelroViaProject.Load(path));
        State.Dirty = false;
        foreach (var sp in State.Project.Species.Where(sp => sp?.Id != null && !State.Library.Contains(sp.Id)))
            State.Library.AddOrReplace(sp);
        State.NoteHarvestTrees();
        SoilWaterTests.Migrate(State.Project, DateTime.Today);
    }

    /// <summary>The steps of AppHost.PrepareScene, without its base map (no image here).</summary>
    public void PrepareScene()
    {
        var p = State.Project;
        p.Production ??= new ProjectProductionData();
        p.Irrigation ??= RevitLandscapePlugin.Core.Irrigation.IrrigationSettings.CreateDefault();
        p.FieldData ??= new();
        p.SimulationInputs ??= new();
        p.Budget ??= new();
        p.Climate ??= new();
        p.LibraryPins ??= new(StringComparer.OrdinalIgnoreCase);
        SceneState.Current = SceneProject.ToScene(p, State.Library);
    }

    public static List<double[]> Square(double x, double y, double size) => new()
    {
        new[] { x, y }, new[] { x + size, y }, new[] { x + size, y + size }, new[] { x, y + size },
    };
}
