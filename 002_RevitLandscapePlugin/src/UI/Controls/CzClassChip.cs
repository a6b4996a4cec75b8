using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using RevitLandscapePlugin.Core.Tolerance;

namespace RevitLandscapePlugin.UI.Controls;

/// <summary>A tolerance-class pill: tinted fill, 600-weight ink, 7px classpin dot.
/// Estimated classes show a dotted underline and an explanatory tooltip.</summary>
public static class CzClassChip
{
    /// <param name="stretch">True when the chip sits in a fill context (card stat
    /// header) — fills the width, keeping the pill shape. Toolbar placement keeps it
    /// false (left-anchored).</param>
    public static Border Create(ToleranceLevel level, string text, bool estimated = false, bool stretch = false)
    {
        // These are resource keys, not brushes, so each is bound with SetResourceReference and
        // follows theme changes.
        var (bg, fg, dot) = Brushes(level);
        var content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var ellipse = new Ellipse { Width = 7, Height = 7, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        ellipse.SetResourceReference(Shape.FillProperty, dot);
        content.Children.Add(ellipse);
        var label = new TextBlock { Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        if (estimated)
        {
            // Estimated classes get a dotted underline drawn with a fixed 1px gray pen, plus the
            // tooltip below.
            label.TextDecorations = new TextDecorationCollection
            {
                new TextDecoration(TextDecorationLocation.Underline, new Pen(System.Windows.Media.Brushes.Gray, 1) { DashStyle = DashStyles.Dot }, 1, TextDecorationUnit.FontRecommended, TextDecorationUnit.FontRecommended),
            };
            label.ToolTip = "Based on derived or estimated data";
        }
        content.Children.Add(label);
        // Height is fixed at 22 so chips in a row line up; with stretch the pill fills the width
        // while its content stays left.
        var border = new Border
        {
            CornerRadius = new CornerRadius(6),
            Height = 22,
            Padding = new Thickness(7, 0, 8, 0),
            Child = content,
            HorizontalAlignment = stretch ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        border.SetResourceReference(Border.BackgroundProperty, bg);
        // Border has no Foreground of its own; the inherited TextElement.Foreground attached
        // property is what reaches the label TextBlock.
        border.SetResourceReference(TextElement.ForegroundProperty, fg);
        return border;
    }

    /// <summary>
    /// Yellow and Orange share fill and ink and differ only in the dot colour; any other level
    /// value falls to the neutral set.
    /// </summary>
    public static (string Bg, string Fg, string Dot) Brushes(ToleranceLevel level) =>
        level switch
        {
            ToleranceLevel.Green  => ("CZ.Brush.Canopy50", "CZ.Brush.Canopy700", "CZ.Brush.ClassGreen"),
            ToleranceLevel.Yellow => ("CZ.Brush.Warning100", "CZ.Brush.Warning700", "CZ.Brush.ClassYellow"),
            ToleranceLevel.Orange => ("CZ.Brush.Warning100", "CZ.Brush.Warning700", "CZ.Brush.ClassOrange"),
            ToleranceLevel.Red    => ("CZ.Brush.Danger100", "CZ.Brush.Danger600", "CZ.Brush.ClassRed"),
            _ => ("CZ.Brush.SurfaceSunken", "CZ.Brush.InkMuted", "CZ.Brush.ClassNone"),
        };
}
