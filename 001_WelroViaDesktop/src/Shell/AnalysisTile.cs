using System;

namespace WelroVia.Desktop.Shell;

/// <summary>
/// One analysis tile: label, question, icon, status, and whether the
/// analysis is done or stale.
/// </summary>
public sealed class AnalysisTile
{
    public string Label { get; set; }
    public string Question { get; set; }
    /// <summary>
    /// Open is optional; callers must check it for null before invoking it.
    /// </summary>
    public string Icon { get; set; }
    public string Status { get; set; }
    public bool Done { get; set; }
    public bool Stale { get; set; }
    public Action? Open { get; set; }
}
