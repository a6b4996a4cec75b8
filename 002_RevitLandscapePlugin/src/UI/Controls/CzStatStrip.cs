/*
 * Builds a single-row grid of metric cells, one equal column per stat. Each cell holds the value,
 * an optional unit caption beside it and a muted label below it. Styles and brushes are attached
 * as resource references, so they follow the app's resource dictionaries.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace RevitLandscapePlugin.UI.Controls;

/// <summary>One metric in the stat strip.</summary>
public readonly struct CzStat
{
    public CzStat(string value, string label, string? unit = null)
    {
        Value = value;
        Unit = unit;
        Label = label;
    }

    public string Value { get; }

    public string? Unit { get; }

    public string Label { get; }
}

/// <summary>
/// A row of metrics: each value in the Stat style with its unit beside it as a
/// caption, and its label directly underneath.
/// </summary>
public static class CzStatStrip
{
    /// <summary>
    /// The cast selects the list overload; passing the array as it is would bind back to this
    /// params overload and recurse forever.
    /// </summary>
    public static UniformGrid Create(params CzStat[] stats) => Create((IReadOnlyList<CzStat>)stats);

    public static UniformGrid Create(IReadOnlyList<CzStat> stats)
    {
        var grid = new UniformGrid { Rows = 1, Columns = stats.Count };
        grid.SetResourceReference(Panel.BackgroundProperty, "CZ.Brush.Border");

        foreach (var stat in stats)
        {
            var value = CzText.Stat(stat.Value);
            var line = new StackPanel { Orientation = Orientation.Horizontal };
            line.Children.Add(value);
            // A null or empty unit adds no caption, leaving the value alone on its line.
            if (!string.IsNullOrEmpty(stat.Unit))
            {
                var unit = CzText.Caption(stat.Unit);
                unit.Margin = new Thickness(4, 0, 0, 0);
                // The 4-unit gap separates the caption from the number, and bottom alignment sets
                // it on the lower edge of the larger value text.
                unit.VerticalAlignment = VerticalAlignment.Bottom;
                line.Children.Add(unit);
            }

            var label = CzText.Label(stat.Label);
            label.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");

            var stack = new StackPanel();
            stack.Children.Add(line);
            stack.Children.Add(label);

            var cell = new Border { Child = stack };
            cell.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Stat");
            grid.Children.Add(cell);
        }

        return grid;
    }
}
