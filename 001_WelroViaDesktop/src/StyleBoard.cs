/*
 * Builds a WPF window that shows the app's shared buttons, toggles, steppers, colour swatches,
 * icons and panels in labelled rows, and can render a window's content to a PNG. Build stacks
 * headings from the local Title helper with WrapPanel rows from Row, and Swatch makes each colour
 * chip. Styles and brushes are attached with SetResourceReference, so they are looked up from the
 * resources in scope when the window is shown, not when Build runs. Save expects a window whose
 * Content is a FrameworkElement, and it forces a layout pass before reading sizes.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop;

/// <summary>
/// A design-system review window showing every reusable primitive;
/// Save(window, path) renders a window's content offscreen to a PNG.
/// </summary>
public static class StyleBoard
{
    public static Window Build()
    {
        var root = new StackPanel { Margin = new Thickness(24) };

        // Brand lockup.
        var brand = new StackPanel { Orientation = Orientation.Horizontal };
        // AppTheme.IsDark is read once here, so the logo variant stays fixed if the theme changes
        // after Build returns.
        brand.Children.Add(CzLogo.Create(40, AppTheme.IsDark));
        var wordmark = new TextBlock { Text = "WelroVia", Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        wordmark.SetResourceReference(TextBlock.StyleProperty, "CZ.Text.AppTitle");
        brand.Children.Add(wordmark);
        root.Children.Add(brand);

        // Every section heading uses the app title style, with 16 px above it to separate sections
        // and 8 px below it before the row.
        TextBlock Title(string text)
        {
            var title = new TextBlock { Text = text, Margin = new Thickness(0, 16, 0, 8) };
            title.SetResourceReference(TextBlock.StyleProperty, "CZ.Text.AppTitle");
            return title;
        }

        root.Children.Add(Title("Buttons (40 px)"));
        root.Children.Add(Row(
            CzButtons.AppPrimary("Full report"),
            CzButtons.App("Export"),
            CzButtons.AppGhost("Cancel"),
            CzButtons.Icon("⚙", "Settings"),
            CzButtons.Primary("Revit 32 px")));

        root.Children.Add(Title("Map tools and rail steps"));
        var tools = new StackPanel { Orientation = Orientation.Horizontal };
        // Each tuple is a glyph and its starting checked state, so only the first tool starts
        // selected. The buttons are not grouped, so checking one does not uncheck the others.
        foreach (var (glyph, on) in new[] { ("↖", true), ("☘", false), ("▦", false), ("⬡", false) })
        {
            var tool = new ToggleButton { Content = new TextBlock { Text = glyph, FontSize = 18 }, IsChecked = on, Margin = new Thickness(0, 0, 2, 0) };
            tool.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Tool");
            tools.Children.Add(tool);
        }
        var rail = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(24, 0, 0, 0) };
        foreach (var (glyph, label, on) in new[] { ("⌖", "Site", false), ("☁", "Climate", false), ("☘", "Plant", true), ("≡", "Analyze", false), ("⎙", "Report", false) })
        {
            // The step name goes in Tag, not Content, so the button's own content is only the
            // glyph.
            var step = new ToggleButton { Content = new TextBlock { Text = glyph, FontSize = 18 }, Tag = label, IsChecked = on };
            step.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Step");
            rail.Children.Add(step);
        }
        root.Children.Add(Row(tools, rail));

        root.Children.Add(Title("Segmented, stepper, switches"));
        var stepper = new CzStepper(2, 0, 80, 1, "0", "y") { Width = 160 };
        var zones = new CheckBox { Content = "Zone outlines", IsChecked = true, Width = 220 };
        zones.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Toggle");
        var labels = new CheckBox { Content = "Plant labels", Width = 220 };
        labels.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Toggle");
        root.Children.Add(Row(
            new CzSegmented("Satellite", "Streets") { Width = 220 },
            new CzSegmented("System", "Light", "Dark") { Width = 240, SelectedIndex = 2 },
            stepper));
        root.Children.Add(Row(zones, labels));

        root.Children.Add(Title("Colours: species slots and result classes"));
        var swatches = new WrapPanel();
        // Labels are 1-based: index 0 is shown as "Species 1". The loop covers however many
        // colours MapPalette.Species holds.
        for (int i = 0; i < MapPalette.Species.Count; i++)
        {
            swatches.Children.Add(Swatch(MapPalette.Species[i], "Species " + (i + 1)));
        }
        // "None" is passed to MapPalette.Class like the four named classes, so it gets its own
        // swatch.
        foreach (var classification in new[] { "Green", "Yellow", "Orange", "Red", "None" })
        {
            swatches.Children.Add(Swatch(MapPalette.Class(classification), classification));
        }
        root.Children.Add(swatches);

        root.Children.Add(Title("Icons (round 2 line set)"));
        // The fixed width makes the 40 icon cells wrap. At 32 px each, 32 cells fit in 1040 px, so
        // 8 go onto a second row.
        var icons = new WrapPanel { Width = 1040 };
        foreach (var icon in new[] { "site", "climate", "plant", "analyze", "report", "library", "cube", "settings", "folder", "search", "undo", "redo", "globe", "moon", "help", "select", "pan", "place-tree", "rows", "zone", "origin", "measure", "layers", "water", "light", "tolerance", "wind", "salinity", "irrigation", "nutrients", "windbreak", "collision", "pollination", "maintenance", "production", "map", "play", "warning", "info", "save" })
        {
            var cell = new Border { Width = 32, Height = 32, Child = CzIcons.Create(icon, 20), ToolTip = icon };
            // Foreground is set through the inherited TextBlock.Foreground property on the cell,
            // so any descendant that inherits its foreground gets the ink brush.
            cell.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.Ink");
            icons.Children.Add(cell);
        }
        root.Children.Add(icons);

        root.Children.Add(Title("Flyout and sheet"));
        var flyout = new Border { Width = 300 };
        flyout.Child = new TextBlock { Text = "Flyout: radius 16, float shadow", TextWrapping = TextWrapping.Wrap };
        flyout.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Flyout");
        var sheet = new Border { Height = 80, Width = 420, Padding = new Thickness(16) };
        sheet.Child = new TextBlock { Text = "Results sheet: 760 px wide in the app (shown narrower here)" };
        sheet.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Sheet");
        sheet.Width = 420;
        root.Children.Add(Row(flyout, sheet));

        // A manual start location with Left and Top at 0 puts the window at the top-left of the
        // screen, not centred.
        var window = new Window
        {
            Title = "WelroVia style board",
            Width = 1100,
            Height = 860,
            Content = root,
            Left = 0,
            Top = 0,
            WindowStartupLocation = WindowStartupLocation.Manual,
        };
        // Text that has no foreground of its own inherits the ink brush from the window.
        window.SetResourceReference(Control.ForegroundProperty, "CZ.Brush.Ink");
        return window;
    }

    /// <summary>
    /// Each chip has a fixed width of 84 px, so swatches line up in even columns when the WrapPanel
    /// wraps.
    /// </summary>
    static UIElement Swatch(Color color, string label)
    {
        var stack = new StackPanel { Width = 84, Margin = new Thickness(0, 0, 8, 8) };
        stack.Children.Add(new Border { Height = 28, CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(color) });
        var text = new TextBlock { Text = label, FontSize = 12, Margin = new Thickness(0, 4, 0, 0) };
        text.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
        stack.Children.Add(text);
        return stack;
    }

    /// <summary>Render a window's content offscreen to a PNG file.</summary>
    public static void Save(Window window, string path)
    {
        // Without this layout pass, a window that was never shown would report an ActualWidth and
        // ActualHeight of zero.
        window.UpdateLayout();
        var frame = (FrameworkElement)window.Content;
        // The size is rounded up so that a fractional width such as 1083.4 becomes 1084 px and no
        // edge pixel is lost.
        int width = (int)Math.Ceiling(frame.ActualWidth);
        int height = (int)Math.Ceiling(frame.ActualHeight);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The background is painted first, using white when the window has none, so areas the
            // content leaves unpainted are not transparent in the PNG. The content is then drawn
            // over it through a VisualBrush.
            dc.DrawRectangle(window.Background ?? Brushes.White, null, new Rect(0, 0, width, height));
            dc.DrawRectangle(new VisualBrush(frame), null, new Rect(0, 0, width, height));
        }
        // At 96 DPI, one device-independent unit equals one pixel, so the bitmap matches the
        // measured size exactly.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create replaces any existing file at the path.
        using (var stream = File.Create(path))
        {
            encoder.Save(stream);
        }
    }

    /// <summary>
    /// Any margin already set on a FrameworkElement is replaced with 12 px right and 8 px bottom,
    /// so spacing for items passed here comes only from this method. Other UIElements are added
    /// unchanged.
    /// </summary>
    internal static WrapPanel Row(params UIElement[] items)
    {
        var panel = new WrapPanel();
        foreach (var item in items)
        {
            if (item is FrameworkElement element)
            {
                element.Margin = new Thickness(0, 0, 12, 8);
            }
            panel.Children.Add(item);
        }
        return panel;
    }
}
