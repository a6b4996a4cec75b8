/*
 * Small enums for the UI controls: dialog answers, badge, info bar, notice, toast and verdict
 * kinds, and dialog sizes, each with explicit integer values.
 */
namespace RevitLandscapePlugin.UI.Controls;

public enum CzAnswer
{
    Yes = 0,
    No = 1,
    Cancel = 2,
}

public enum CzBadgeKind
{
    Ok = 0,
    Warn = 1,
    Danger = 2,
    Water = 3,
    Soil = 4,
    Type = 5,
}

public enum CzDialogSize
{
    Small = 0,
    Medium = 1,
    Large = 2,
}

public enum CzInfoBarKind
{
    Info = 0,
    Warn = 1,
    Error = 2,
    Ok = 3,
}

/// <summary>
/// Error is 0 here, while Info is 0 in CzInfoBarKind, so a value can't be cast across these enums.
/// </summary>
public enum CzNoticeSeverity
{
    Error = 0,
    Warning = 1,
    Info = 2,
}

public enum CzToastKind
{
    Done = 0,
    Info = 1,
    Error = 2,
    Warning = 3,
}

public enum CzVerdictKind
{
    Ok = 0,
    Warn = 1,
    Bad = 2,
}
