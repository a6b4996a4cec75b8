namespace WelroVia.Desktop.Cloud;

/// <summary>An activation as the server signs it: the licence (base64 JSON) and its signature.</summary>
public sealed class CloudLicence
{
    public string Licence { get; set; } = "";
    public string Signature { get; set; } = "";
}

/// <summary>The computers holding the workspace's Windows seats.</summary>
public sealed class CloudDevices
{
    /// <summary>Null: no limit.</summary>
    public int? Seats { get; set; }
    public int SeatsUsed { get; set; }
    public int? MovesPerMonth { get; set; }
    public bool Enforced { get; set; }
    public List<CloudDevice> Devices { get; set; } = new();
}

public sealed class CloudDevice
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    public string? Person { get; set; }
    public string? LastSeen { get; set; }
    /// <summary>The caller's own seat.</summary>
    public bool Mine { get; set; }
}
