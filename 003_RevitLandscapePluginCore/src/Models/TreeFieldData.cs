/*
 * Holds a project's field observations as one JSON-serialisable object: per-tree records of
 * measurements and pruning, plus project-wide lists of events and care tasks. Records are found by
 * instance id through a linear scan, and GetOrAdd creates one on first use. MeasuredOf and
 * PruningOf return null or an empty list for an unknown id rather than failing. EventsCsv flattens
 * the events into CSV text, escaping text cells through Csv.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Models;

/// One tree's accumulated data, keyed by the library instance id.
public sealed class TreeFieldRecord
{
    [JsonPropertyName("instance_id")]
    public int InstanceId { get; set; }
    [JsonPropertyName("measured"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MeasuredTree? Measured { get; set; }
    [JsonPropertyName("pruning")]
    public List<PruningAction> Pruning { get; set; } = new();
}

/// The whole project's observations.
public sealed class ProjectFieldData
{
    public const int CurrentSchemaVersion = 1;

    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    [JsonPropertyName("trees")]
    public List<TreeFieldRecord> Trees { get; set; } = new();
    /// Observations made on trees: storm damage, yield, manual pollination.
    [JsonPropertyName("events")]
    public List<FieldEvent> Events { get; set; } = new();
    /// Care work per tree.
    [JsonPropertyName("care_tasks")]
    public List<CareTask> CareTasks { get; set; } = new();

    /// <summary>
    /// If two records share an id, the first in the list wins; GetOrAdd never adds a second record
    /// for an id already present.
    /// </summary>
    public TreeFieldRecord? Find(int instanceId) => Trees.FirstOrDefault(t => t.InstanceId == instanceId);

    public TreeFieldRecord GetOrAdd(int instanceId)
    {
        var existing = Find(instanceId);
        if (existing != null) return existing;
        var added = new TreeFieldRecord { InstanceId = instanceId };
        Trees.Add(added);
        return added;
    }

    /// Null when nothing was registered for the tree.
    public MeasuredTree? MeasuredOf(int instanceId)
    {
        var m = Find(instanceId)?.Measured;
        // IsEmpty ignores the date, note and stem radius, so a measurement holding only those also
        // reads as null here.
        return m == null || m.IsEmpty ? null : m;
    }

    /// <summary>
    /// For a known tree this is the record's own list; for an unknown id it is an empty array.
    /// </summary>
    public IReadOnlyList<PruningAction> PruningOf(int instanceId)
        => (IReadOnlyList<PruningAction>?)Find(instanceId)?.Pruning ?? Array.Empty<PruningAction>();

    /// Every registered event, one per line, oldest first. 'label' resolves a
    /// tree's instance id to the name shown in the Tree column.
    public string EventsCsv(Func<int, string?>? label = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Event id,Tree id,Tree,Date,Type,Damage type,Observed gust (m/s),Season,Value,Unit,Note,Source,Created (UTC)");
        // Dates compare as ordinal text, so oldest-first holds only for year-first dates like
        // 2023-05-01; null dates sort first, and ties go by instance id.
        foreach (var e in Events.OrderBy(e => e.Date, StringComparer.Ordinal).ThenBy(e => e.InstanceId))
        {
            sb.Append(Csv(e.Id)).Append(',')
              .Append(e.InstanceId.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(',')
              .Append(Csv(label?.Invoke(e.InstanceId))).Append(',')
              .Append(Csv(e.Date)).Append(',')
              .Append(Csv(e.Type)).Append(',')
              .Append(Csv(e.DamageType)).Append(',')
              .Append(e.ObservedGustMs?.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
              .Append(Csv(e.Season)).Append(',')
              .Append(e.Value?.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
              .Append(Csv(e.Unit)).Append(',')
              .Append(Csv(e.Note)).Append(',')
              .Append(Csv(e.Source)).Append(',')
              .AppendLine(Csv(e.CreatedUtc));
        }
        return sb.ToString();
    }

    private static string Csv(string? s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // Only cells holding a comma, quote or line break are quoted, with inner quotes doubled:
        // say "hi" becomes "say ""hi""".
        return s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0
            ? s
            : "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}

/// Source material on a species' value.
public sealed class FieldSource
{
    [JsonPropertyName("url"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Url { get; set; }
    [JsonPropertyName("source_type"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceType { get; set; }
    [JsonPropertyName("reviewer"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reviewer { get; set; }
    /// low / medium / high.
    [JsonPropertyName("confidence"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Confidence { get; set; }
    [JsonPropertyName("note"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Note { get; set; }
}
