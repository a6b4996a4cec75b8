using System.Text.Json;

namespace WelroVia.Desktop.Cloud;

// What a site holds on the cloud besides its project: records, photos, tasks, live work,
// stock moves, people, presence, published lots and sensor readings.

/// <summary>One entry of a plant's or a parcel's history, or a phone record.</summary>
public sealed class CloudRecord
{
    public string Id { get; set; } = "";
    public int? PlantId { get; set; }
    public string? ZoneId { get; set; }
    public string? Type { get; set; }
    public string? Date { get; set; }
    public string? Author { get; set; }
    public string? AuthorId { get; set; }
    public bool Deleted { get; set; }
    public Dictionary<string, JsonElement>? Data { get; set; }

    /// <summary>A field of Data as text: a string as it is, a number as written; null when absent or empty.</summary>
    public string? Text(string key) =>
        Data == null || !Data.TryGetValue(key, out var v) || v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null
        : v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
}

public sealed class CloudPhoto
{
    public string Id { get; set; } = "";
    /// <summary>The path on the cloud server, fetched with PhotoBytesAsync.</summary>
    public string Url { get; set; } = "";
    public int? PlantId { get; set; }
    public string? RecordId { get; set; }
    public string? Caption { get; set; }
    public string? TakenAt { get; set; }
    public string? Author { get; set; }
}

public sealed class CloudTask
{
    public string Id { get; set; } = "";
    public string? Title { get; set; }
    public string? Type { get; set; }
    public string? ZoneId { get; set; }
    public List<int>? PlantIds { get; set; }
    public string? DueDate { get; set; }
    public string? Status { get; set; }
    /// <summary>The account the task is given to, and its name.</summary>
    public string? AssigneeId { get; set; }
    public string? Assignee { get; set; }
    public bool Deleted { get; set; }
    public string? UpdatedAt { get; set; }
    public Dictionary<string, JsonElement>? Data { get; set; }
}

/// <summary>The history page of one plant.</summary>
public sealed class CloudPlantPage
{
    public List<CloudRecord> Records { get; set; } = new();
    public List<CloudRecord> OpenIssues { get; set; } = new();
    public List<CloudTask> OpenTasks { get; set; } = new();
    public List<CloudPhoto> Photos { get; set; } = new();
    /// <summary>Harvested kg by year ("2025").</summary>
    public Dictionary<string, double> HarvestKgByYear { get; set; } = new();
}

/// <summary>A piece of field work started on a phone, running or done.</summary>
public sealed class CloudWork
{
    public string Id { get; set; } = "";
    public string? Type { get; set; }
    public string? Title { get; set; }
    /// <summary>"done" once finished.</summary>
    public string? Status { get; set; }
    public string? Author { get; set; }
    public string? ZoneId { get; set; }
    public List<int>? PlantIds { get; set; }
    public string? StartedAt { get; set; }
    public string? FinishedAt { get; set; }
}

/// <summary>A change of stock recorded on a phone.</summary>
public sealed class CloudMove
{
    public string Id { get; set; } = "";
    public string? ItemId { get; set; }
    public double Delta { get; set; }
    public string? Reason { get; set; }
    public string? Date { get; set; }
    public string? Author { get; set; }
}

/// <summary>A worker on the farm's list, with or without an account.</summary>
public sealed class CloudPerson
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    public string? Team { get; set; }
    public string? UserId { get; set; }
    public bool Active { get; set; } = true;
    public string? UpdatedAt { get; set; }
}

/// <summary>Who else has the site open on a computer.</summary>
public sealed class CloudPresence
{
    public List<CloudPresenceEntry> Others { get; set; } = new();
}

public sealed class CloudPresenceEntry
{
    public string? Person { get; set; }
    public string? Device { get; set; }
}

/// <summary>The public address of a published lot.</summary>
public sealed class CloudTraceUrl
{
    public string Url { get; set; } = "";
}

public sealed class CloudTraceList
{
    public List<CloudTraceLot> Lots { get; set; } = new();
}

public sealed class CloudTraceLot
{
    public string Lot { get; set; } = "";
    public string? Url { get; set; }
    public int Views { get; set; }
}

public sealed class CloudSensorKeys
{
    public List<CloudSensorKey> Keys { get; set; } = new();
}

/// <summary>A key a sensor app sends readings with. Key is given only when it is created.</summary>
public sealed class CloudSensorKey
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The last characters of the key, to tell keys apart.</summary>
    public string? Hint { get; set; }
    public string? Key { get; set; }
    public string? LastUsedAt { get; set; }
    public int Readings { get; set; }
    public bool Revoked { get; set; }
}

/// <summary>A page of sensor readings after a cursor; Next is the cursor for the next page.</summary>
public sealed class CloudSensorPage
{
    public List<CloudSensorReading> Readings { get; set; } = new();
    public long Next { get; set; }
    public bool More { get; set; }
}

public sealed class CloudSensorReading
{
    public string? Source { get; set; }
    public string? Device { get; set; }
    public string? Kind { get; set; }
    public double? DepthCm { get; set; }
    /// <summary>"yyyy-MM-ddTHH:mm".</summary>
    public string? T { get; set; }
    public double Value { get; set; }
}
