/*
 * Holds an icon name (default "refresh"), optional title, detail and button text, and an optional
 * action for one step.
 */
using System;

namespace WelroVia.Desktop.Shell;

public sealed class NextStep
{
    public string Icon { get; set; } = "refresh";
    public string? Title { get; set; }
    public string? Detail { get; set; }
    public string? Button { get; set; }
    public Action? Run { get; set; }
}
