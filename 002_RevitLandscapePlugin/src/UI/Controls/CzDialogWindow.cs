/*
 * Provides a shared dialog shell. The constructor builds a DockPanel with a bottom footer, a top
 * header and a scrolling body, and subclasses fill it through Body, AddBodySection, SetFooterLeft
 * and SetFooterButtons. Width comes from a size resource picked by the dialog size. Height follows
 * the content up to 94% of the work area, and past that the body scrolls. The helpers write into
 * panels the constructor creates, so they only work after construction.
 */
using System.Windows;
using System.Windows.Controls;

namespace RevitLandscapePlugin.UI.Controls;

/// <summary>Standard recipe-driven dialog shell. Header (title + one-line description) →
/// body slot → right-aligned footer. Size S/M/L maps to the dialog width resources.</summary>
public class CzDialogWindow : Window
{
    protected StackPanel Body { get; }
    private readonly StackPanel _footerLeft;
    private readonly StackPanel _footerRight;

    protected CzDialogWindow(string title, string? description = null, CzDialogSize size = CzDialogSize.Small)
    {
        SetResourceReference(StyleProperty, "CZ.Window");
        Title = title;
        SizeToContent = SizeToContent.Height;
        // Height grows with content but is capped. For example, on a 1000px-high work area the cap
        // is 940px, and anything taller scrolls inside the ScrollViewer.
        MaxHeight = SystemParameters.WorkArea.Height * 0.94;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        // Width is a resource reference to a CZ.Size.Dialog* key, and any size value not listed in
        // the switch falls back to the small width.
        SetResourceReference(WidthProperty, SizeResourceKey(size));

        var root = new DockPanel();

        // Footer (border above) — docked first so content fills the rest.
        var footer = new Border { BorderThickness = new Thickness(0, 1, 0, 0) };
        footer.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Surface");
        footer.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");
        var footerGrid = new Grid { Margin = new Thickness(24, 12, 24, 12) };
        footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The star column in the middle takes the leftover width, which pushes the right-hand
        // buttons to the edge while the left content stays anchored left.
        footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _footerLeft = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(_footerLeft, 0);
        footerGrid.Children.Add(_footerLeft);
        _footerRight = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(_footerRight, 2);
        footerGrid.Children.Add(_footerRight);
        footer.Child = footerGrid;
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        // Header.
        var header = new StackPanel { Margin = new Thickness(24, 16, 24, 0) };
        header.Children.Add(CzText.DialogTitle(title));
        if (!string.IsNullOrEmpty(description))
        {
            var desc = CzText.Body(description!, html: true);
            desc.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
            desc.Margin = new Thickness(0, 4, 0, 0);
            desc.MaxWidth = 520;
            desc.HorizontalAlignment = HorizontalAlignment.Left;
            header.Children.Add(desc);
        }
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        Body = new StackPanel { Margin = new Thickness(24, 16, 24, 24) };
        var scroll = new ScrollViewer { Content = Body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The scroll viewer is added last and left undocked, so with DockPanel's default
        // last-child fill it takes the space between header and footer.
        root.Children.Add(scroll);

        Content = root;
    }

    protected void AddBodySection(UIElement element)
    {
        if (element is FrameworkElement fe)
        {
            // Only the bottom margin is replaced, set to 16; the caller's left, top and right
            // margins stay. Elements that are not FrameworkElements are added without spacing.
            var m = fe.Margin;
            fe.Margin = new Thickness(m.Left, m.Top, m.Right, 16);
        }
        Body.Children.Add(element);
    }

    /// <summary>Arbitrary content on the footer's left side (e.g. "Import from Revit…").</summary>
    protected void SetFooterLeft(UIElement? content)
    {
        _footerLeft.Children.Clear();
        if (content != null)
            _footerLeft.Children.Add(content);
    }

    protected void SetFooterButtons(params Button[] buttons)
    {
        _footerRight.Children.Clear();
        for (int i = 0; i < buttons.Length; i++)
        {
            // Every button after the first gets an 8px left gap, which overwrites any margin it
            // had. Calling with no buttons just clears the footer.
            if (i > 0)
                buttons[i].Margin = new Thickness(8, 0, 0, 0);
            _footerRight.Children.Add(buttons[i]);
        }
    }

    private static string SizeResourceKey(CzDialogSize size) =>
        size switch
        {
            CzDialogSize.Medium => "CZ.Size.DialogM",
            CzDialogSize.Large => "CZ.Size.DialogL",
            _ => "CZ.Size.DialogS",
        };
}
