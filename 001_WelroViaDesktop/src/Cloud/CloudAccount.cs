namespace WelroVia.Desktop.Cloud;

// The account, its farms and their sites, as the cloud sends them (snake_case on the wire,
// through CloudClient.Json).

/// <summary>The signed-in account: who it is, its farms, and the test-version access.</summary>
public sealed class CloudMe
{
    public CloudUser? User { get; set; }
    public List<CloudFarm> Farms { get; set; } = new();
    /// <summary>Null on a server that is not a test server.</summary>
    public CloudAccess? Access { get; set; }
}

public sealed class CloudUser
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    /// <summary>The name, or the phone or email when no name is given yet.</summary>
    public string? Display { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
}

/// <summary>The test version's access: required at all, until when, still running.</summary>
public sealed class CloudAccess
{
    public bool Required { get; set; }
    public bool Active { get; set; }
    public bool Admin { get; set; }
    public string? Until { get; set; }
}

/// <summary>A farm (workspace) and the caller's role in it. Members and Invites are null when the
/// role does not see the team.</summary>
public sealed class CloudFarm
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    public bool Locked { get; set; }
    public List<CloudSite> Sites { get; set; } = new();
    public List<CloudMember>? Members { get; set; }
    public List<CloudInvite>? Invites { get; set; }
}

/// <summary>A site of a farm, with the version of the project saved there (0: none yet).</summary>
public sealed class CloudSite
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? FarmId { get; set; }
    /// <summary>The caller's role on this site.</summary>
    public string? Role { get; set; }
    public string? Status { get; set; }
    public int ProjectVersion { get; set; }
    public string? ProjectUpdatedAt { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
}

public sealed class CloudMember
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string Role { get; set; } = "";
    /// <summary>Null: every site, now and later.</summary>
    public List<string>? Sites { get; set; }
}

/// <summary>A person added by phone or email who has not signed in yet.</summary>
public sealed class CloudInvite
{
    public string Id { get; set; } = "";
    public string Target { get; set; } = "";
    public string Role { get; set; } = "";
}

/// <summary>A workspace as My Farms shows it: its farms with their work, and what the plan allows.</summary>
public sealed class CloudOverview
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    public List<CloudOverviewSite> Sites { get; set; } = new();
    /// <summary>Only for owners and managers.</summary>
    public CloudEntitlements? Entitlements { get; set; }
}

public sealed class CloudOverviewSite
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Status { get; set; }
    /// <summary>A site with no status yet is a draft.</summary>
    public string StatusOrDraft => string.IsNullOrEmpty(Status) ? "draft" : Status;
    public int ProjectVersion { get; set; }
    public double? AreaHa { get; set; }
    public List<string> Crops { get; set; } = new();
    public int OpenTasks { get; set; }
    public int LateTasks { get; set; }
    public string? LastActivity { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    /// <summary>Farm places the site takes on the plan.</summary>
    public int Slots { get; set; } = 1;
    public string? OwnerId { get; set; }
    public string? OwnerName { get; set; }
    /// <summary>"paid", "due", "overdue", or null with no client.</summary>
    public string? PayStatus { get; set; }
    public bool Paused { get; set; }

    /// <summary>A site from the account payload, for roles that get no overview.</summary>
    public static CloudOverviewSite From(CloudSite s) => new()
    {
        Id = s.Id, Name = s.Name, Status = s.Status, ProjectVersion = s.ProjectVersion,
        Latitude = s.Latitude, Longitude = s.Longitude,
    };
}

public sealed class CloudEntitlements
{
    public string? Plan { get; set; }
    public string? TrialUntil { get; set; }
    /// <summary>More active farm places are used than the plan has.</summary>
    public bool NeedsChoice { get; set; }
    public bool Enforced { get; set; }
    public CloudLimits? Limits { get; set; }
    public CloudUsage Usage { get; set; } = new();
}

/// <summary>Null: no limit.</summary>
public sealed class CloudLimits
{
    public int? MaxActiveFarms { get; set; }
    public int? MaxMobileAccounts { get; set; }
}

public sealed class CloudUsage
{
    public int ActiveFarms { get; set; }
    public int Slots { get; set; }
    public int MobileAccounts { get; set; }
}
