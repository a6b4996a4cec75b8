namespace RevitLandscapePlugin.UI.Controls;

/// <summary>One-line status for a verdict banner; kind selects the variant, detail the optional
/// one-line subtitle.</summary>
public sealed class CzVerdictInfo
{
    /// <summary>
    /// Values are fixed once constructed. A null detail means no subtitle line.
    /// </summary>
    public CzVerdictInfo(CzVerdictKind kind, string title, string? detail = null)
    {
        Kind = kind;
        Title = title;
        Detail = detail;
    }

    public CzVerdictKind Kind { get; }
    public string Title { get; }
    public string? Detail { get; }
}
