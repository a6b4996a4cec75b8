using System;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Core.Simulations;
using RevitLandscapePlugin.Core.Site;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// The port into the rest of the add-in - the user interface talks to the host application through this.
/// </summary>
public interface IWelroViaHost
{
    /// <summary>The host's name.</summary>
    string Name { get; }

    /// <summary>Mark <paramref name="window"/> as a child of the host's own window.</summary>
    void OwnWindow(System.Windows.Window window);

    /// <summary>
    /// Read-only list types, so the interface can read zones but can't add or remove them through
    /// this.
    /// </summary>
    System.Collections.Generic.IReadOnlyList<SiteZone> Zones { get; }
    /// <summary>
    /// One point list per outline, handed over as a sequence, so count it by iterating rather than
    /// by index.
    /// </summary>
    System.Collections.Generic.IEnumerable<System.Collections.Generic.IReadOnlyList<PointXY>> FieldOutlines { get; }
    System.Collections.Generic.IEnumerable<System.Collections.Generic.IReadOnlyList<PointXY>> StructureOutlines { get; }

    /// <summary>
    /// This is a method, unlike WindClimate, so keep the result if it's needed more than once.
    /// </summary>
    ProjectClimate EffectiveClimate();
    RevitLandscapePlugin.Core.Wind.WindClimate WindClimate { get; }

    System.Collections.Generic.IEnumerable<string> SpeciesInUse { get; }
    /// <summary>
    /// The one mutable collection here: entries written through it change the dictionary the host
    /// hands out.
    /// </summary>
    System.Collections.Generic.IDictionary<string, string> LibraryPins { get; }

    // Salinity - one site-level run across both scenarios.
    Core.Salinity.SalinitySiteRun RunSalinity(Core.Salinity.SalinityScenario a, Core.Salinity.SalinityScenario b);
    /// <summary>
    /// May be null, so check it and both scenarios before reading them.
    /// </summary>
    Core.Salinity.SalinitySiteRun? LastSalinityRun { get; }
    Core.Salinity.SalinityScenario? LastScenarioA { get; }
    Core.Salinity.SalinityScenario? LastScenarioB { get; }
    /// <summary>
    /// Never null, unlike LastScenarioA and LastScenarioB, so it can serve as a starting scenario.
    /// </summary>
    Core.Salinity.SalinityScenario DefaultScenario();
    /// <summary>
    /// The run is passed in, so this can export a run other than LastSalinityRun.
    /// </summary>
    string ExportSalinityMap(Core.Salinity.SalinitySiteRun run, int yearIndex, bool yieldLoss);

    // Production
    Core.PlantLibrary Library { get; }
    /// <summary>
    /// Read-only list, so plantings can't be added or removed through it; RemovePlants and
    /// ReplantPlants go through the host.
    /// </summary>
    System.Collections.Generic.IReadOnlyList<HostPlant> Plants { get; }
    ProjectProductionData ProductionData { get; }

    /// <summary>Gather what the engine reads, run it, and call done with both; failed carries why it stopped.</summary>
    void RunProduction(IProgress<string> progress, Action<ProductionGather, System.Collections.Generic.List<Core.Production.ProductionForecast>> done, Action<Exception> failed);

    /// <summary>Save the host project.</summary>
    void SaveProject(string what, Action done, Action<Exception> failed);

    /// <summary>Open a host tool by its ribbon command (panel/pulldown/button ids); done(found) once it's done.</summary>
    void OpenTool(string panel, string pulldown, string button, Action<bool> done);

    /// <summary>Swap each planting's species in the project; done(changed, skipped) with how many took - skipped names the ones that didn't.</summary>
    void ChangeSpecies(System.Collections.Generic.IReadOnlyList<int> plantIds, PlantSpeciesData species,
        Action<int, System.Collections.Generic.List<string>> done, Action<Exception> failed);

    /// <summary>Have the user draw a line; done with its points, failed when cancelled.</summary>
    void PickLine(string prompt, Action<System.Collections.Generic.List<PointXY>> done, Action<Exception> failed);

    /// <summary>Put a laid-out hedge row in the project; done with the ids of the plantings it now holds - failed carries why it couldn't go in.</summary>
    void PlaceHedgeRow(HedgeRowDefinition row, PlantSpeciesData species, HedgeRowLayoutResult layout,
        Action<System.Collections.Generic.HashSet<int>> done, Action<Exception> failed);

    /// <summary>Put the project in a year offset and month; done with anything it couldn't show.</summary>
    void SetAnalysisYear(double yearOffset, int month,
        Action<System.Collections.Generic.List<string>> done, Action<Exception> failed);

    /// <summary>Take these plantings out of the project; done when they're gone.</summary>
    void RemovePlants(System.Collections.Generic.IReadOnlyList<int> plantIds, Action done, Action<Exception> failed);

    /// <summary>Replant these plantings with the given species; done when they're in; failed carries what went wrong.</summary>
    void ReplantPlants(System.Collections.Generic.IReadOnlyList<int> plantIds, PlantSpeciesData species, double yearOffset,
        Action done, Action<Exception> failed);

    /// <summary>Have the user draw a boundary; done with its outline, failed when cancelled.</summary>
    void PickPolygon(string prompt, Action<System.Collections.Generic.List<PointXY>> done, Action<Exception> failed);

    /// <summary>Have the user pick <paramref name="count"/> points, one at a time; done with the picks and a value from the host;
    /// failed when cancelled.</summary>
    void PickPoints(int count, string prompt, Action<System.Collections.Generic.List<PointXY>, double> done, Action<Exception> failed);

    /// <summary>The project's ground as a grid, or null when the host can't compute it.</summary>
    DemGrid? Terrain(double cellM);

    /// <summary>Run <paramref name="work"/> in the host's own way; failed when it throws.</summary>
    void Run(Action work, Action<Exception>? failed = null);

    /// <summary>A fresh output directory for a tool's report, named with <paramref name="prefix"/>.</summary>
    string NewOutputDirectory(string prefix);
}
