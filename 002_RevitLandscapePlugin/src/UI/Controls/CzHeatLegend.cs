/*
 * Builds a legend with an even color strip for a color scale, and the min and max captions beneath
 * it at the left and right ends, stacked in a panel capped at 360 wide.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RevitLandscapePlugin.UI.Controls;

/// <summary>
/// Heat legend: a segmented color bar with min/max captions beneath it.
/// </summary>
public static class CzHeatLegend
{
    public static FrameworkElement Create(IReadOnlyList<Color> scale, string minLabel, string maxLabel)
    {
        var bar = new Grid();
        // Each color gets a star column of equal weight, so four colors each take a quarter of the
        // bar; an empty scale leaves the strip blank.
        for (var index = 0; index < scale.Count; index++)
        {
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var segment = new Border { Background = new SolidColorBrush(scale[index]) };
            Grid.SetColumn(segment, index);
            bar.Children.Add(segment);
        }

        var strip = new Border { Height = 12, Child = bar, ClipToBounds = true };
        // A resource reference, not a fixed value, so the radius follows the key if that resource
        // changes later.
        strip.SetResourceReference(Border.CornerRadiusProperty, "CZ.Radius.Pill");

        var ticks = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        ticks.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The star column takes the spare width, which pushes the Auto-sized max caption against
        // the right edge.
        ticks.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var lo = CzText.Caption(minLabel);
        Grid.SetColumn(lo, 0);
        var hi = CzText.Caption(maxLabel);
        hi.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(hi, 1);
        ticks.Children.Add(lo);
        ticks.Children.Add(hi);

        var panel = new StackPanel { MaxWidth = 360 };
        panel.Children.Add(strip);
        panel.Children.Add(ticks);
        return panel;
    }
}
