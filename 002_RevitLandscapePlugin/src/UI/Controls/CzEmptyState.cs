/*
 * Builds a centred, bordered empty-state panel. It stacks a section heading, an optional muted
 * description and an optional action button, all styled from CZ resources.
 */
using System.Windows;
using System.Windows.Controls;

namespace RevitLandscapePlugin.UI.Controls;

/// <summary>Centered empty-state: heading, muted description, optional CTA.</summary>
public static class CzEmptyState
{
    public static Border Create(string heading, string description, Button? action = null)
    {
        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var head = CzText.Section(heading);
        head.HorizontalAlignment = HorizontalAlignment.Center;
        head.Margin = new Thickness(0, 0, 0, 4);
        stack.Children.Add(head);

        // A null or empty description is left out entirely, so the button, if any, sits directly
        // under the heading's 4px bottom margin.
        if (!string.IsNullOrEmpty(description))
        {
            var desc = CzText.Body(description, html: true);
            desc.HorizontalAlignment = HorizontalAlignment.Center;
            desc.TextAlignment = TextAlignment.Center;
            desc.MaxWidth = 360;
            desc.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
            // The 12px gap below the description is added only when a button follows, so a
            // text-only panel has no trailing space.
            if (action != null)
                desc.Margin = new Thickness(0, 0, 0, 12);
            stack.Children.Add(desc);
        }

        if (action != null)
            stack.Children.Add(action);

        var border = new Border
        {
            Padding = new Thickness(24, 32, 24, 32),
            BorderThickness = new Thickness(1),
            Child = stack,
        };
        border.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Surface");
        border.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.BorderControl");
        // The corner radius comes from a resource key rather than a fixed number, so it follows
        // the theme.
        border.SetResourceReference(Border.CornerRadiusProperty, "CZ.Radius.Md");
        return border;
    }
}
