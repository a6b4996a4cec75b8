/*
 * Builds small WPF elements for the shell: a shadowed card, a section heading, text, a pill chip,
 * a divider rule, a dot and a progress bar. Most colours are bound with SetResourceReference to
 * resource keys such as "CZ.Brush.Surface", so they follow whatever resource dictionary is in
 * effect; Dot and the Bar's fill instead take a fixed Color. Each method returns a fresh element
 * that the caller places in its own layout.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Shell;

/// <summary>Small, Canopy-branded WPF building blocks.</summary>
public static class ShellUi
{
    /// <summary>
    /// A floating card: a real surface resting on an ambient shadow, not a flat box
    /// with a 1-px border. The shadow sits behind the surface so the edge reads.
    /// </summary>
    public static Grid Float(UIElement content, Thickness? padding = null, double radius = 16)
    {
        // Both borders go into the same grid cell, so they overlap exactly, and the shadow, added
        // first, renders underneath the surface.
        var root = new Grid();
        var shadow = new Border { CornerRadius = new CornerRadius(radius) };
        shadow.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Surface");
        // The shadow layer has the same radius and background as the surface, so the effect
        // follows the card's rounded shape.
        shadow.SetResourceReference(UIElement.EffectProperty, "CZ.Shadow.Float");

        var surface = new Border
        {
            CornerRadius = new CornerRadius(radius),
            Padding = padding ?? new Thickness(0),
            Child = content,
            ClipToBounds = true,
        };
        surface.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Surface");

        root.Children.Add(shadow);
        root.Children.Add(surface);
        return root;
    }

    /// <summary>A small all-caps section heading with an optional trailing element.</summary>
    public static FrameworkElement Section(string text, string? icon = null, UIElement? right = null)
    {
        // DockPanel: `right` gets the width it asks for, the heading fills the rest.
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8), LastChildFill = true };
        // The trailing element is added before the heading because LastChildFill hands the
        // leftover width only to the last child.
        if (right != null)
        {
            DockPanel.SetDock(right, Dock.Right);
            row.Children.Add(right);
        }

        var heading = new StackPanel { Orientation = Orientation.Horizontal };
        if (icon != null)
        {
            var i = CzIcons.Create(icon, 16);
            i.Margin = new Thickness(0, 0, 8, 0);
            i.VerticalAlignment = VerticalAlignment.Center;
            heading.Children.Add(i);
        }

        var label = new TextBlock
        {
            Text = text.ToUpperInvariant(),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        heading.Children.Add(label);
        // TextBlock.ForegroundProperty inherits, so setting it on the panel colours the label and
        // any child that does not set its own foreground.
        heading.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
        row.Children.Add(heading);
        return row;
    }

    /// <summary>
    /// The brush key is chosen in the order color, foreground, tone, brushKey, then brush; for
    /// example, tone "A" with brushKey "B" resolves to "A".
    /// </summary>
    public static TextBlock Text(string text, double size = 14,
        FontWeight? weight = null, string brush = "CZ.Brush.Ink", bool wrap = false,
        string? color = null, string? foreground = null, string? tone = null, string? brushKey = null)
    {
        // Callers name the brush key brush, color, foreground, tone or brushKey; the named one wins.
        brush = color ?? foreground ?? tone ?? brushKey ?? brush;
        var t = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight ?? FontWeights.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return t;
    }

    public static Border Chip(string text, string kind = "neutral", string? icon = null)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        if (icon != null)
        {
            var i = CzIcons.Create(icon, 14);
            i.Margin = new Thickness(0, 0, 4, 0);
            row.Children.Add(i);
        }
        row.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // A radius of 999 is far larger than the chip's height, so the ends are fully rounded into
        // a pill.
        var b = new Border { CornerRadius = new CornerRadius(999), Padding = new Thickness(8, 2, 8, 2), Child = row };
        b.VerticalAlignment = VerticalAlignment.Center;

        // Any kind not listed, including the default "neutral", gets the sunken background with
        // muted ink.
        var (bg, fg) = kind switch
        {
            "water" => ("CZ.Brush.Water100", "CZ.Brush.Water700"),
            "warn" => ("CZ.Brush.Warning100", "CZ.Brush.Warning700"),
            "ok" => ("CZ.Brush.Canopy50", "CZ.Brush.Canopy700"),
            _ => ("CZ.Brush.SurfaceSunken", "CZ.Brush.InkMuted"),
        };
        b.SetResourceReference(Border.BackgroundProperty, bg);
        // The foreground is set on the row so the text and any icon inherit it, while the
        // background goes on the border.
        row.SetResourceReference(TextBlock.ForegroundProperty, fg);
        return b;
    }

    /// <summary>Hairline rule — shared-edge dividers, not floating pill separators.</summary>
    public static Border Rule()
    {
        // The negative side margins stretch the rule 16 px past its container's left and right
        // edges.
        var b = new Border { Height = 1, Margin = new Thickness(-16, 12, -16, 12) };
        b.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Border");
        return b;
    }

    /// <summary>A small filled disc, `size` across, in `color`.</summary>
    public static Border Dot(Color color, double size = 12)
    {
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = new SolidColorBrush(color),
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>A flat horizontal bar showing share 0..1 in `color`.</summary>
    public static Grid Bar(double share, Color color, double height = 4)
    {
        var track = new Grid { Height = height, Margin = new Thickness(0, 4, 0, 0) };

        var back = new Border { CornerRadius = new CornerRadius(height / 2) };
        back.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.SurfaceSunken");
        track.Children.Add(back);

        // The two star columns split the width in the ratio share : 1 − share, so share 0.25 fills
        // a quarter. Math.Max keeps each weight at least 0.001: share 0 becomes 0.001 : 1, and
        // share 1.2 becomes 1.2 : 0.001.
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.001, share), GridUnitType.Star) });
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.001, 1 - share), GridUnitType.Star) });
        // The background spans both columns, while the fill, with no column set, stays in column
        // 0.
        Grid.SetColumnSpan(back, 2);

        var fill = new Border
        {
            CornerRadius = new CornerRadius(height / 2),
            Background = new SolidColorBrush(color),
        };
        // The fill is added after the background so it draws on top of it.
        track.Children.Add(fill);
        return track;
    }
}
