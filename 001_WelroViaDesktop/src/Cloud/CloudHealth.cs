namespace WelroVia.Desktop.Cloud;

// The satellite reading of a site's zones as the cloud publishes it: each zone's monthly
// index series, the flags the server found in them, and the alerts raised for a look.

public sealed class CloudHealth
{
    /// <summary>"running" while images are read; any other value once the reading stands.</summary>
    public string? Status { get; set; }
    public bool Failed { get; set; }
    public List<CloudHealthZone> Zones { get; set; } = new();
    public List<CloudHealthAlert> Alerts { get; set; } = new();
    public List<CloudHealthFlag> Flags { get; set; } = new();
    /// <summary>Where the images come from, shown under the figures.</summary>
    public string? Attribution { get; set; }
}

/// <summary>What a refresh did: "fresh" when a reading was made a short while ago, else started.</summary>
public sealed class CloudHealthRefresh
{
    public string Status { get; set; } = "";
}

public sealed class CloudHealthZone
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The zone as the tab names it: its name.</summary>
    public string Zone => Name;
    /// <summary>The outline as [latitude, longitude] points.</summary>
    public List<double[]>? Ring { get; set; }
    public List<CloudHealthPoint> Series { get; set; } = new();
    public List<CloudHealthZoneFlag> Flags { get; set; } = new();

    /// <summary>The reading of a "yyyy-MM" month, or null with no clear image that month.</summary>
    public CloudHealthPoint? At(string month) =>
        Series.LastOrDefault(p => p.Date != null && p.Date.StartsWith(month, StringComparison.Ordinal));
}

/// <summary>One clear image of a zone: its date and the mean of each index.</summary>
public sealed class CloudHealthPoint
{
    public string? Date { get; set; }
    public double? Ndvi { get; set; }
    public double? Ndre { get; set; }
    public double? Ndmi { get; set; }

    /// <summary>The index named "ndvi", "ndre" or "ndmi".</summary>
    public double? Of(string index) => index switch
    {
        "ndvi" => Ndvi,
        "ndre" => Ndre,
        "ndmi" => Ndmi,
        _ => null,
    };

    public double? Value(string index) => Of(index);
}

/// <summary>A change the server found in one index of one zone in one month.</summary>
public sealed class CloudHealthZoneFlag
{
    public string Index { get; set; } = "";
    public string Month { get; set; } = "";
    /// <summary>"change" or "season".</summary>
    public string? Kind { get; set; }
    /// <summary>"up" or "down".</summary>
    public string? Direction { get; set; }
}

/// <summary>A note on the whole reading, as a template with its arguments.</summary>
public sealed class CloudHealthFlag
{
    public string? Severity { get; set; }
    public string? Template { get; set; }
    public List<string> Args { get; set; } = new();
    public string? Zone { get; set; }
}

/// <summary>A zone worth a look: "new", then "planned" with its task, or "checked".</summary>
public sealed class CloudHealthAlert
{
    public string Id { get; set; } = "";
    public string? ZoneId { get; set; }
    public string Zone { get; set; } = "";
    public string Status { get; set; } = "";
    public string? TaskId { get; set; }
    public List<CloudHealthReason> Reasons { get; set; } = new();
}

/// <summary>Why an alert was raised: an index lower than the other zones, or than a year ago.</summary>
public sealed class CloudHealthReason
{
    public string Index { get; set; } = "";
    /// <summary>"zones" or "year".</summary>
    public string? Kind { get; set; }
    public double Value { get; set; }
    public double Reference { get; set; }
    public string? Month { get; set; }
}
