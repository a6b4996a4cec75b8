using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace RevitLandscapePlugin.UI.Controls;

/// <summary>
/// A wizard's step row: one equal segment per step, the segments up to the current
/// index highlighted, the rest sunken, and each step's label under it. It only
/// shows progress; it does not navigate.
/// </summary>
public static class CzWizardSteps
{
    /// <summary>
    /// Segments 0 to currentIndex are filled: four steps at index 1 fill two. A negative index
    /// fills none, and an index past the end fills all and bolds no label.
    /// </summary>
    public static UIElement Create(IReadOnlyList<string> stepLabels, int currentIndex)
    {
        var row = new UniformGrid { Rows = 1, Columns = stepLabels.Count };
        for (var i = 0; i < stepLabels.Count; i++)
        {
            var segment = new Border { Height = 4, Margin = new Thickness(0, 0, 0, 4) };
            segment.SetResourceReference(Border.CornerRadiusProperty, "CZ.Radius.Pill");
            segment.SetResourceReference(Border.BackgroundProperty, i <= currentIndex ? "CZ.Brush.Canopy600" : "CZ.Brush.SurfaceSunken");

            var label = CzText.Caption(stepLabels[i]);
            if (i == currentIndex)
            {
                label.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.Ink");
                label.FontWeight = FontWeights.SemiBold;
            }

            // A left margin on every cell but the first puts gaps only between steps.
            var cell = new StackPanel { Margin = new Thickness(i == 0 ? 0 : 8, 0, 0, 0) };
            cell.Children.Add(segment);
            cell.Children.Add(label);
            row.Children.Add(cell);
        }

        return row;
    }
}
