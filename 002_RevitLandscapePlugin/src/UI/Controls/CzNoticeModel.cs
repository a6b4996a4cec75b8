using System.Collections.Generic;

namespace RevitLandscapePlugin.UI.Controls;

// The feedback model expressed as one typed object: an ambient notice with a severity tier
// (CzNoticeSeverity, in CzKinds.cs).

/// <summary>
/// A typed, severity-tiered ambient notice. Data only, no WPF types.
/// </summary>
public sealed class CzNotice
{
    /// The identity a notice is keyed by: a finding code, or an operation name.
    public string Code { get; set; }
    /// <summary>
    /// The defaults describe a Warning about one item counted in "trees". Code, Title and PlantIds
    /// stay null until set, and Fixes starts empty.
    /// </summary>
    public CzNoticeSeverity Severity { get; set; } = CzNoticeSeverity.Warning;
    /// The one line the user reads (the lead sentence).
    public string Title { get; set; }
    /// The optional detail (the next sentence).
    public string? Detail { get; set; }
    /// How many things this notice is about.
    public int Count { get; set; } = 1;
    /// The noun for Count ("trees", "bearings" ...).
    public string? CountUnit { get; set; } = "trees";
    /// A specific thing it names (a target plant name, a module title).
    public string? Subject { get; set; }
    /// The element ids behind it.
    public List<int> PlantIds { get; set; }
    /// One-click fixes, each a short label plus the action that runs it.
    public List<System.Collections.Generic.KeyValuePair<string, System.Action>> Fixes { get; set; } = new();
}
