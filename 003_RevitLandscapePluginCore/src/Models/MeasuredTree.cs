using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Models;

/// Values measured in the field at one tree: height m, dbh cm, crown width
/// and height m, defect section percent, residual wall and stem radius cm.
public sealed class MeasuredTree
{
    /// <summary>
    /// Unmeasured values are left out of the JSON rather than written as null.
    /// </summary>
    [JsonPropertyName("height_m"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? HeightM { get; set; }
    [JsonPropertyName("dbh_cm"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? DbhCm { get; set; }
    [JsonPropertyName("crown_width_m"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? CrownWidthM { get; set; }
    [JsonPropertyName("crown_height_m"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? CrownHeightM { get; set; }
    [JsonPropertyName("defect_section_pct"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? DefectSectionPercent { get; set; }
    [JsonPropertyName("residual_wall_cm"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? ResidualWallCm { get; set; }
    [JsonPropertyName("stem_radius_cm"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? StemRadiusCm { get; set; }
    [JsonPropertyName("measured_on"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MeasuredOn { get; set; }
    [JsonPropertyName("note"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Note { get; set; }

    /// <summary>
    /// Stem radius, date and note do not count, so a record holding only those reads as empty.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => HeightM == null && DbhCm == null && CrownWidthM == null
        && CrownHeightM == null && !HasDefect;

    /// A section loss is registered when the defect percent is above zero or
    /// a residual wall is given.
    [JsonIgnore]
    public bool HasDefect => (DefectSectionPercent ?? 0) > 0 || ResidualWallCm != null;
}

/// One pruning action with its crew hours.
public sealed class PruningAction
{
    [JsonPropertyName("date")]
    public string? Date { get; set; }
    /// <summary>
    /// Zero means the part was not done. Describe drops zero parts, so with both zero it is "", and
    /// 15 % with no lift gives "crown reduction 15 %".
    /// </summary>
    [JsonPropertyName("crown_reduction_pct")]
    public double CrownReductionPercent { get; set; }
    [JsonPropertyName("crown_lift_m")]
    public double CrownLiftM { get; set; }
    /// <summary>
    /// Always written, 0 when no hours were booked.
    /// </summary>
    [JsonPropertyName("crew_hours")]
    public double CrewHours { get; set; }
    [JsonPropertyName("note"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Note { get; set; }

    /// The action in words: "crown reduction 15 % + crown lift 2 m".
    [JsonIgnore]
    public string Describe => string.Join(" + ", new[]
    {
        CrownReductionPercent > 0 ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "crown reduction {0:0} %", CrownReductionPercent) : null,
        CrownLiftM > 0 ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "crown lift {0:0.#} m", CrownLiftM) : null,
    }.Where(s => s != null));
}

/// The kinds of event a record can carry, and, for storm damage, what kind
/// of failure it was.
public static class FieldEventTypes
{
    /// <summary>
    /// These strings are what 'type' holds in saved JSON, so renaming one leaves stored events
    /// under the old value.
    /// </summary>
    public const string StormDamage = "storm_damage";
    public const string Yield = "yield";
    public const string ManualPollination = "manual_pollination";

    public static readonly string[] All = { StormDamage, Yield, ManualPollination };
    /// <summary>
    /// The values DamageType is meant to hold, as plain strings.
    /// </summary>
    public static readonly string[] DamageTypes = { "breakage", "uprooting", "branch_loss" };

    /// <summary>
    /// An unknown type is shown as its raw string.
    /// </summary>
    public static string Label(string type) => type switch
    {
        StormDamage => "Storm damage",
        Yield => "Fruit set / yield",
        ManualPollination => "Manual pollination",
        _ => type,
    };
}

/// One dated, typed observation made on a tree. 'value' carries what the
/// event measured, in 'unit', when it does measure something.
public sealed class FieldEvent
{
    /// <summary>
    /// A fresh 32-hex-digit id per new object. A stored id replaces it when read back.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [JsonPropertyName("instance_id")]
    public int InstanceId { get; set; }
    [JsonPropertyName("date")]
    public string? Date { get; set; }
    /// A value of FieldEventTypes.
    [JsonPropertyName("type")]
    public string? Type { get; set; }
    /// Storm damage only: breakage, uprooting or branch loss.
    [JsonPropertyName("damage_type"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DamageType { get; set; }
    /// The observed gust in m/s.
    [JsonPropertyName("observed_gust_ms"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? ObservedGustMs { get; set; }
    /// A yield event's season.
    [JsonPropertyName("season"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Season { get; set; }
    [JsonPropertyName("value"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Value { get; set; }
    [JsonPropertyName("unit"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Unit { get; set; }
    [JsonPropertyName("note"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Note { get; set; }
    [JsonPropertyName("source")]
    public string Source { get; set; } = "revit";
    /// <summary>
    /// Stamped at construction in invariant culture to the second. Reading a saved event replaces
    /// it with the stored value.
    /// </summary>
    [JsonPropertyName("created_utc")]
    public string CreatedUtc { get; set; } = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
}

/// One care task: a piece of work with its date and the crew hours each
/// tree in its reach cost.
public sealed class CareTask
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// What was done.
    [JsonPropertyName("name")]
    public string? Name { get; set; }
    [JsonPropertyName("category")]
    public string? Category { get; set; }
    [JsonPropertyName("date")]
    public string? Date { get; set; }
    /// The instance ids of the trees the task covered.
    [JsonPropertyName("instance_ids")]
    public List<int> InstanceIds { get; set; } = new();
    /// Crew hours per tree, keyed by instance id. Trees the task covered but
    /// whose hours are unknown are in 'instance_ids' and missing here.
    [JsonPropertyName("hours_per_tree")]
    public Dictionary<string, double> HoursPerTree { get; set; } = new();
    [JsonPropertyName("source"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Source { get; set; }

    /// <summary>
    /// Sums only the trees with known hours. With none, this is 0.
    /// </summary>
    [JsonIgnore]
    public double TotalHours => HoursPerTree.Values.Sum();
    [JsonIgnore]
    public int Year => DateTime.TryParse(Date, System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.None, out var d) ? d.Year : DateTime.Today.Year;
    [JsonIgnore]
    public int Month => DateTime.TryParse(Date, System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.None, out var d) ? d.Month : DateTime.Today.Month;
}
