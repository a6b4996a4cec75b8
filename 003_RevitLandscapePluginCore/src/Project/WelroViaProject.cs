/*
 * Defines the project document that is saved as indented JSON, and the plain data classes nested
 * inside it. WelroViaProject is the root object. ToJson and Save write it with System.Text.Json,
 * keeping the C# property names. FromJson and Load read it back with default options and reject
 * any file whose Format is above CurrentFormat. The other classes hold the site, zones, plants,
 * hedges, greenhouses, shade structures, crops, base map, cloud link and guide state, with planar
 * coordinates stored as [x, y] double arrays in metres. Save stamps SavedAt before each write.
 */
namespace RevitLandscapePlugin.Core.Project;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RevitLandscapePlugin.Core.Budget;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Irrigation;
using RevitLandscapePlugin.Core.Livestock;
using RevitLandscapePlugin.Core.Maintenance;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Core.Salinity;
using RevitLandscapePlugin.Core.Simulations;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Core.Wind;

/// <summary>The .welrovia project file. Zones are
/// {id, name, soil, water, boundary[[x,y]...]} in metres.</summary>
public sealed class WelroViaProject
{
    /// <summary>
    /// Written into every saved file. FromJson rejects only a larger number; a file with an equal
    /// or lower format loads as-is, and no migration step runs.
    /// </summary>
    public const int CurrentFormat = 1;
    public const string Extension = ".welrovia";

    /// <summary>
    /// Shared by every ToJson call. Only indentation is changed, so names are written exactly as
    /// declared, which matches the case-sensitive default reading in FromJson.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public int Format { get; set; } = CurrentFormat;

    public string Name { get; set; } = "WelroVia project";

    /// <summary>
    /// Set when the object is created; Save overwrites it with local time just before writing.
    /// </summary>
    public DateTime SavedAt { get; set; } = DateTime.Now;

    public string? SavedBy { get; set; }

    public ProjectSite Site { get; set; } = new();

    // Analysis — the project's currently selected date and climate model.
    public double CurrentAnalysisYearOffset { get; set; }
    public int CurrentAnalysisMonth { get; set; }
    public ProjectClimate? Climate { get; set; }

    public List<ProjectZone> Zones { get; set; } = new();
    public List<ProjectPlant> Plants { get; set; } = new();
    public List<ProjectHedge> Hedges { get; set; } = new();
    public List<ProjectHedgeRow> HedgeRows { get; set; } = new();
    public List<ProjectGreenhouse> Greenhouses { get; set; } = new();
    public List<ProjectShadeStructure> ShadeStructures { get; set; } = new();
    public List<ProjectCrop> Crops { get; set; } = new();
    /// <summary>
    /// Nullable, so a file can hold null, meaning not set, as distinct from false.
    /// </summary>
    public bool? WidenRoots { get; set; }

    // Weather.
    public ClimateDataset? ClimateDataset { get; set; }
    public double ClimateMaxDistanceKm { get; set; }

    // Irrigation design & wind.
    public IrrigationSettings? Irrigation { get; set; }
    public WindClimate? WindClimate { get; set; }
    public string? WindbreakSpeciesId { get; set; }

    /// <summary>
    /// Species data is stored inside the project file itself, so a project carries its own copy of
    /// whatever species list it was saved with.
    /// </summary>
    public List<PlantSpeciesData> Species { get; set; } = new();

    public ProjectFieldData? FieldData { get; set; }

    // Per-project simulation inputs.
    public SimulationInputs? SimulationInputs { get; set; }
    public ProjectBudgetData? Budget { get; set; }
    public ProjectProductionData? Production { get; set; }
    public ManagementData? Management { get; set; }
    public List<DesignOption> DesignOptions { get; set; } = new();
    public List<SalinityPrediction>? SalinityPredictions { get; set; }
    public LivestockData? Livestock { get; set; }

    public FarmUses? Uses { get; set; }
    public HeatRestriction? HeatRestriction { get; set; }

    // Library-element assignments by project item id.
    public Dictionary<string, string>? LibraryPins { get; set; }

    public ProjectBaseMap? BaseMap { get; set; }

    // Cloud farm link — null on a project that has never been saved to the cloud.
    public ProjectCloudLink? Cloud { get; set; }

    // Guide step + dismissed flag.
    public ProjectGuide? Guide { get; set; }

    /// <summary>
    /// Serializes the whole object graph, nested lists and nullable sections included, with the
    /// shared indented options.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Options);

    public static WelroViaProject FromJson(string json)
    {
        // A JSON literal null yields a fresh default project. Properties missing from the JSON
        // keep their initializer values, so a file with no Format field counts as CurrentFormat.
        // Malformed JSON throws a JsonException from the serializer.
        var project = JsonSerializer.Deserialize<WelroViaProject>(json) ?? new WelroViaProject();
        // Checked after deserializing, so a newer file must still parse as this shape before its
        // version is reported.
        if (project.Format > CurrentFormat)
        {
            throw new InvalidDataException($"This project was saved by a newer WelroVia (format {project.Format}); update WelroVia to open it.");
        }
        return project;
    }

    public void Save(string path)
    {
        // Updated before the write, so the in-memory timestamp changes even if writing then
        // throws.
        SavedAt = DateTime.Now;
        // UTF8Encoding(false) writes no byte-order mark. Any existing file at the path is
        // replaced.
        File.WriteAllText(path, ToJson(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Reading and version checking both go through FromJson, so Load throws the same exceptions
    /// plus any file I/O errors.
    /// </summary>
    public static WelroViaProject Load(string path) => FromJson(File.ReadAllText(path));

    /// <summary>Absolute path of the attached imagery, resolving relative names next to the project.</summary>
    public string? BaseMapPath(string projectPath) =>
        this.BaseMap?.ImageFile is not { } file
        ? null
        : Path.IsPathRooted(file) ? file : Path.Combine(Path.GetDirectoryName(projectPath) ?? string.Empty, file);

    /// <summary>
    /// Returns one more than the highest existing Id, not the count, so gaps are never reused. For
    /// example, ids 1, 2 and 7 give 8; an empty list gives 1.
    /// </summary>
    public int NextPlantId() => this.Plants.Count == 0 ? 1 : this.Plants.Max(p => p.Id) + 1;
}

/// <summary>
/// Latitude, longitude and elevation are nullable, so an unplaced site serializes them as null.
/// TrueNorthRad is an angle in radians and defaults to 0.
/// </summary>
public sealed class ProjectSite
{
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public double? ElevationM { get; set; }
    public double TrueNorthRad { get; set; }
    public string? Address { get; set; }
}

/// <summary>
/// Id and Name are free strings with no uniqueness check here.
/// </summary>
public sealed class ProjectZone
{
    public string? Id { get; set; }
    public string? Name { get; set; }

    /// <summary>The zone's soil, picked from the library.</summary>
    public SoilProfile? Soil { get; set; }

    /// <summary>The zone's irrigation water, set separately from the soil.</summary>
    public IrrigationWaterProfile? Water { get; set; }

    /// <summary>
    /// Each entry is one [x, y] pair in metres; the list order gives the outline.
    /// </summary>
    public List<double[]>? Boundary { get; set; }
}

/// <summary>
/// Plants are keyed by this integer Id, which NextPlantId derives and ProjectCrop.Plants refers to.
/// </summary>
public sealed class ProjectPlant
{
    public int Id { get; set; }
    public string? Label { get; set; }
    public string? SpeciesId { get; set; }
    public double XMeters { get; set; }
    public double YMeters { get; set; }
    public double ZMeters { get; set; }
    public double PlantedYearsAgo { get; set; }

    public string? ZoneId { get; set; }

    /// <summary>
    /// Free text with no fixed set of values in this class.
    /// </summary>
    public string? Status { get; set; }

    // An area-shaped planting, [[x,y],...] in metres.
    public List<double[]>? AreaBoundary { get; set; }

    // The hedge a planting belongs to and its index within it.
    public string? HedgeId { get; set; }
    /// <summary>
    /// HedgeId is a string, like ProjectHedgeRow.HedgeId, not the int Id of ProjectHedge.
    /// </summary>
    public int? HedgeIndex { get; set; }
}

/// <summary>
/// Crop fields drawn as a boundary polygon, with sowing date, row layout and optional yield and
/// labour overrides.
/// </summary>
public sealed class ProjectCrop
{
    public string? Id { get; set; }
    public string? CropId { get; set; }
    public string? Name { get; set; }
    public List<double[]>? Boundary { get; set; }
    public string? ZoneId { get; set; }
    /// <summary>
    /// An int with no range check; a file without it reads as 0.
    /// </summary>
    public int SowingMonth { get; set; }

    /// <summary>Day of month the crop is sown. Defaults to 1 on older projects that did not
    /// carry this field.</summary>
    public int SowingDay { get; set; } = 1;

    public double RowSpacingM { get; set; }
    public double InRowSpacingM { get; set; }
    public double BearingDeg { get; set; }
    public double? YieldTPerHa { get; set; }
    public double? LabourHoursPerHa { get; set; }
    /// <summary>
    /// The string "drip" applies when the property is missing from the file.
    /// </summary>
    public string Irrigation { get; set; } = "drip";
    /// <summary>The field's own map colour (hex), instead of the crop's.</summary>
    public string? Color { get; set; }
    /// <summary>Ids of the project's plants that now stand on the field: once planted over, the crop is gone.</summary>
    public List<int> Plants { get; set; } = new();
    /// <summary>Crop plants counted in the field at the last count; 0 when not counted.</summary>
    public double Population { get; set; }
    /// <summary>The crop was lost (hail, frost, pests) before its harvest.</summary>
    public bool Destroyed { get; set; }
}

/// <summary>
/// Stores guide progress with the project, so a reopened file resumes at the same Step unless
/// Dismissed.
/// </summary>
public sealed class ProjectGuide
{
    public int Step { get; set; }
    public bool Dismissed { get; set; }
}

/// <summary>
/// Server and farm/site identifiers plus an integer Version stored alongside the cloud copy.
/// </summary>
public sealed class ProjectCloudLink
{
    public string? Server { get; set; }
    public string? FarmId { get; set; }
    public string? FarmName { get; set; }
    public string? SiteId { get; set; }
    public string? SiteName { get; set; }
    public int Version { get; set; }
}

/// <summary>
/// A straight hedge from (X0Meters, Y0Meters) to (X1Meters, Y1Meters) with a height, a width and a
/// base elevation.
/// </summary>
public sealed class ProjectHedge
{
    public int Id { get; set; }
    public string? Label { get; set; }
    public double X0Meters { get; set; }
    public double Y0Meters { get; set; }
    public double X1Meters { get; set; }
    public double Y1Meters { get; set; }
    public double HeightMeters { get; set; }
    public double WidthMeters { get; set; }
    public double ZMeters { get; set; }
}

/// <summary>A planted hedge row along a path of <c>[x, y]</c> metre points.</summary>
public sealed class ProjectHedgeRow
{
    /// <summary>
    /// Rows, spacing, stagger and end offsets describe the layout; the positions generated from
    /// them are kept in Plants as [x, y] points.
    /// </summary>
    public string? HedgeId { get; set; }
    public string? Name { get; set; }
    public List<double[]>? Path { get; set; }
    public string? SpeciesId { get; set; }
    public double AgeAtPlantingYears { get; set; }
    public double SpacingMeters { get; set; }
    public int Rows { get; set; }
    public double RowSpacingMeters { get; set; }
    public bool Staggered { get; set; }
    public double StartOffsetMeters { get; set; }
    public double EndOffsetMeters { get; set; }
    public int Fit { get; set; }
    public double ZMeters { get; set; }

    /// <summary>Generated plant points.</summary>
    public List<double[]>? Plants { get; set; }
}

/// <summary>
/// The footprint is an [x, y] polygon in metres; the setpoints and percentages have no range checks
/// here.
/// </summary>
public sealed class ProjectGreenhouse
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public List<double[]>? Footprint { get; set; }
    public double HeightMeters { get; set; }
    public double ZMeters { get; set; }
    public double TempMinSetpointC { get; set; }
    public double TempMaxSetpointC { get; set; }
    public double HumidityMinPercent { get; set; }
    public double HumidityMaxPercent { get; set; }
    public double GlazingTransmittance { get; set; }
    public double InternalShadingPercent { get; set; }
    public double? InsideEt0Percent { get; set; }
    public double? InsideAirSpeedMs { get; set; }
    public string? PollinationMode { get; set; }
}

/// <summary>
/// ShadingPercent and CoveredFromRain are stored per structure; Type is free text.
/// </summary>
public sealed class ProjectShadeStructure
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public List<double[]>? Footprint { get; set; }
    public double HeightMeters { get; set; }
    public double ZMeters { get; set; }
    public double ShadingPercent { get; set; }
    public string? Type { get; set; }
    public bool CoveredFromRain { get; set; }
}

/// <summary>
/// ImageFile may be absolute or relative. BaseMapPath resolves a relative name against the project
/// file's folder. The centre, size and rotation place the image in project coordinates.
/// </summary>
public sealed class ProjectBaseMap
{
    public string? ImageFile { get; set; }
    public double CenterX { get; set; }
    public double CenterY { get; set; }
    public double WidthM { get; set; }
    public double HeightM { get; set; }
    public double Rotation { get; set; }
    public string? Credit { get; set; }
    public bool NoStampedCredit { get; set; }
}
