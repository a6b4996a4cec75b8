using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Models;

/// <summary>Work needed at a size, which depends on the size the tree has reached.</summary>
public sealed class SizeClassHours
{
    /// <summary>
    /// This is an inclusive upper bound: a tree exactly this tall falls in this class.
    /// </summary>
    [JsonPropertyName("max_height_m")]
    public double MaxHeightM { get; set; }

    [JsonPropertyName("hours")]
    public double Hours { get; set; }
}

/// <summary>
/// What a plant costs to keep: pruning and pollination work, what a new plant costs in
/// labour, how many drippers a plant has, how many transplants die, and how long machines
/// work on one.
///
/// Some of these do not stay one number for a tree's whole life; those fields hold a step
/// function, read at whatever size or age applies.
/// </summary>
public sealed class CareData
{
    /// <summary>Hours to prune one tree, by the size it has reached.</summary>
    [JsonPropertyName("pruning_hours_by_size")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<SizeClassHours>? PruningHoursBySize { get; set; }

    /// <summary>Passes through the blossom needed to hand-pollinate one tree.</summary>
    [JsonPropertyName("hand_pollination_passes")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? HandPollinationPasses { get; set; }

    /// <summary>Hours to plant one tree, by the size it has reached.</summary>
    [JsonPropertyName("planting_hours_by_size")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<SizeClassHours>? PlantingHoursBySize { get; set; }

    /// <summary>How many drippers a plant has at a given age.</summary>
    [JsonPropertyName("emitters_by_age")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<AgeCount>? EmittersByAge { get; set; }

    /// <summary>Share of transplants that die in the first year, in percent.</summary>
    [JsonPropertyName("mortality_year1_pct")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? MortalityYear1Percent { get; set; }

    /// <summary>Share that die in any later year.</summary>
    [JsonPropertyName("mortality_later_pct")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? MortalityLaterPercent { get; set; }

    /// <summary>Machine-hours per tree per year, keyed by machine id.</summary>
    [JsonPropertyName("machine_hours_per_tree")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, double>? MachineHoursPerTree { get; set; }

    [JsonPropertyName("sources")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, FieldSource>? Sources { get; set; }

    /// <summary>
    /// Not serialised. Empty lists and dictionaries count as empty, like null. Sources alone makes
    /// the data non-empty.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty =>
        (PruningHoursBySize is null || PruningHoursBySize.Count == 0) &&
        HandPollinationPasses is null &&
        (PlantingHoursBySize is null || PlantingHoursBySize.Count == 0) &&
        (EmittersByAge is null || EmittersByAge.Count == 0) &&
        MortalityYear1Percent is null &&
        MortalityLaterPercent is null &&
        (MachineHoursPerTree is null || MachineHoursPerTree.Count == 0) &&
        (Sources is null || Sources.Count == 0);

    /// <summary>Hours at the size a tree has reached: the first class it has not outgrown.</summary>
    public static double? ForHeight(List<SizeClassHours>? classes, double heightM)
    {
        if (classes is null || classes.Count == 0) return null;
        // Sorting a copy means the stored order does not matter and the list is left unchanged.
        var ordered = classes.OrderBy(c => c.MaxHeightM).ToList();
        // With classes {3 m: 1 h, 8 m: 2.5 h}, a height of 3 gives 1, 5 gives 2.5, and 12 also
        // gives 2.5, because a tree taller than every class takes the last one.
        return (ordered.FirstOrDefault(c => heightM <= c.MaxHeightM) ?? ordered[ordered.Count - 1]).Hours;
    }
}

/// <summary>A count at an age: drippers, for instance, as a tree passes each stage.</summary>
public sealed class AgeCount
{
    [JsonPropertyName("age_years")]
    public double AgeYears { get; set; }

    /// <summary>
    /// A double, so an average of a fractional count can be stored.
    /// </summary>
    [JsonPropertyName("count")]
    public double Count { get; set; }
}

/// <summary>
/// A hedge row: a line of plants of one species planted along a path. The plants placed
/// along it are stored with the row.
/// </summary>
public sealed class HedgeRowDefinition
{
    public string? HedgeId { get; set; }
    public string Name { get; set; }
    public string? SpeciesId { get; set; }

    /// <summary>Age at planting.</summary>
    public double AgeAtPlantingYears { get; set; }

    /// <summary>Along the line, between neighbours.</summary>
    public double SpacingMeters { get; set; }

    /// <summary>Rows across the hedge.</summary>
    public int Rows { get; set; } = 1;

    /// <summary>
    /// Defaults of one row at 1 m make a single-row hedge without further setup.
    /// </summary>
    public double RowSpacingMeters { get; set; } = 1.0;

    public bool Staggered { get; set; }

    /// <summary>The line the row follows.</summary>
    public List<Geometry.PointXY> Path { get; set; } = new();

    public double StartOffsetMeters { get; set; }
    public double EndOffsetMeters { get; set; }
    public Geometry.HedgeFitMode Fit { get; set; }

    /// <summary>Where the plants stand, and which instance stands on each spot.</summary>
    public List<HedgePlantRecord> Plants { get; set; } = new();

    /// <summary>Height of the row.</summary>
    public double ZMeters { get; set; }
}

/// <summary>One stored plant: which instance, and where.</summary>
public sealed class HedgePlantRecord
{
    public int InstanceId { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
}
/// <summary>
/// A hedge drawn as a straight block between two points, with its own height and width.
/// </summary>
public sealed class HedgeDefinition
{
    /// <summary>
    /// Values are stored as given, with no checks on them.
    /// </summary>
    public HedgeDefinition(int id, string label, double x0Meters, double y0Meters, double x1Meters, double y1Meters, double heightMeters, double widthMeters, double zMeters)
    {
        Id = id;
        Label = label;
        X0Meters = x0Meters;
        Y0Meters = y0Meters;
        X1Meters = x1Meters;
        Y1Meters = y1Meters;
        HeightMeters = heightMeters;
        WidthMeters = widthMeters;
        ZMeters = zMeters;
    }

    public int Id { get; }
    public string Label { get; }
    public double X0Meters { get; }
    public double Y0Meters { get; }
    public double X1Meters { get; }
    public double Y1Meters { get; }
    public double HeightMeters { get; }
    public double WidthMeters { get; }
    public double ZMeters { get; }

    /// <summary>
    /// This is the plan length; z is ignored, and it is 0 when both ends coincide. Face area builds
    /// on it: length 10, height 2, width 1 gives 10 × (4 + 1) = 50 m², with the ends not counted.
    /// </summary>
    public double LengthMeters => System.Math.Sqrt((X1Meters - X0Meters) * (X1Meters - X0Meters) + (Y1Meters - Y0Meters) * (Y1Meters - Y0Meters));

    /// <summary>Face area: both long sides plus the top.</summary>
    public double FaceAreaSqM => LengthMeters * (2 * HeightMeters + WidthMeters);
}

/// <summary>A value at an age.</summary>
public sealed class AgeValue
{
    /// <summary>
    /// Uses the same JSON name as AgeCount, so age points read alike in both.
    /// </summary>
    [JsonPropertyName("age_years")]
    public double AgeYears { get; set; }

    [JsonPropertyName("value")]
    public double Value { get; set; }
}
