/*
 * Builds a floating, scrollable map panel and turns its controls into events: basemap choice,
 * site-image actions, the chosen colouring layer, overlay and field-work toggles, label mode and
 * legend update requests. The constructor assembles everything once. After that the host pushes
 * state back in through SetActive, SetBasemap, SetStale, SetExpanded, SetImageWidth and
 * ShowLegend. _tiles and _staleDots share the keys taken from Layers, and SetActive keeps _active
 * in step with which tile is checked. ShowLegend clears and rebuilds _legend on each call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Shell;

/// <summary>
/// The layers panel: basemap choice, seven colouring tiles, the legend and the map overlays.
/// </summary>
public sealed class LayersPanel : Grid
{
    /// <summary>
    /// Each entry becomes one tile. Key is what LayerChosen reports and what SetActive and SetStale
    /// take; Label is shown and reused in the tooltip; Icon names the glyph. Keys must be distinct,
    /// because _tiles and _staleDots are indexed by them and a repeated key would replace the
    /// earlier tile in both.
    /// </summary>
    public static readonly (string Key, string Label, string Icon)[] Layers =
    {
        ("water", "Water", "water"),
        ("light", "Light", "light"),
        ("tolerance", "Tolerance", "tolerance"),
        ("wind", "Wind", "wind"),
        ("salinity", "Salinity", "salinity"),
        ("species", "Species", "plant"),
        ("status", "Status", "eye"),
    };

    /// <summary>
    /// The segment order is tied to index lookups in the constructor: 0, 1 and 2 map to satellite,
    /// streets and image, and index 2 shows _imageTools. Reordering these labels means changing
    /// those mappings too.
    /// </summary>
    private readonly CzSegmented _basemap = new("Satellite", "Streets", "My image");
    private readonly StackPanel _imageTools = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Dictionary<string, ToggleButton> _tiles = new();
    private readonly Dictionary<string, Border> _staleDots = new();
    private readonly StackPanel _legend = new();
    private readonly CheckBox _zones = new() { Content = "Zones & labels", IsChecked = true };
    private readonly CheckBox _origin = new() { Content = "Site origin", IsChecked = true };
    private readonly CheckBox _live = new()
    {
        Content = "Field work today",
        IsChecked = true,
        ToolTip = "From the phones: a circle around trees being worked on, a square around trees finished (project saved to a farm)",
    };
    private readonly StackPanel _expanded = new();
    private readonly CzSegmented _labels = new("Off", "Names", "Numbers");
    private readonly Button _chevron;
    /// <summary>
    /// Starts as species to match the SetActive call at the end of the constructor.
    /// </summary>
    private string _active = "species";

    public LayersPanel()
    {
        Width = 300;
        VerticalAlignment = VerticalAlignment.Stretch;

        StackPanel content = new() { Margin = new Thickness(16, 12, 16, 16) };

        // Header row: title + chevron toggle.
        DockPanel header = new();
        _chevron = CzButtons.Icon(CzIcons.Create("chevron-up", 20), "Hide the layers");
        _chevron.Width = _chevron.Height = 32;
        // Reads the current visibility instead of a stored flag, so it stays in step with calls to
        // SetExpanded from outside.
        _chevron.Click += (s, e) => SetExpanded(_expanded.Visibility != Visibility.Visible);
        DockPanel.SetDock(_chevron, Dock.Right);
        header.Children.Add(_chevron);
        StackPanel title = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        FrameworkElement layersIcon = CzIcons.Create("layers", 18);
        layersIcon.Margin = new Thickness(0, 0, 8, 0);
        title.Children.Add(layersIcon);
        title.Children.Add(ShellUi.Text("Map", 17, FontWeights.SemiBold, "CZ.Brush.Ink"));
        title.SetResourceReference(TextElement.ForegroundProperty, "CZ.Brush.Ink");
        header.Children.Add(title);
        content.Children.Add(header);

        _basemap.Margin = new Thickness(0, 12, 0, 4);
        _basemap.SelectionChanged += (s, e) =>
        {
            // The image tools only apply to the third segment, so they are hidden for satellite
            // and streets.
            _imageTools.Visibility = _basemap.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
            BasemapChanged?.Invoke(new[] { "satellite", "streets", "image" }[_basemap.SelectedIndex]);
        };
        _expanded.Children.Add(_basemap);

        // My site photo: choose the file, then fit it to the map
        WrapPanel chooseRow = new();
        foreach (var (text, action) in new[] { ("Choose image...", "choose"), ("Move to the map centre", "centre") })
        {
            Button b = new() { Content = text, Height = 30, FontSize = 12, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(10, 0, 10, 0) };
            b.SetResourceReference(StyleProperty, "CZ.Button.App");
            // Each button captures its own action word from the tuple. These actions carry no
            // number, so 0 is sent as the value.
            b.Click += (s, e) => ImageAction?.Invoke(action, 0);
            chooseRow.Children.Add(b);
        }
        _imageTools.Children.Add(chooseRow);

        // Its size under the buttons
        DockPanel imageSize = new() { Margin = new Thickness(0, 2, 0, 4) };
        // _imageWidth is declared further down, but field initializers run before the constructor
        // body, so it already exists here.
        _imageWidth.ValueChanged += (s, e) =>
        {
            // _quietImage is only raised inside SetImageWidth, so a width pushed in by the host is
            // not echoed back as a width action; only user edits are reported.
            if (!_quietImage) ImageAction?.Invoke("width", _imageWidth.Value);
        };
        DockPanel.SetDock(_imageWidth, Dock.Right);
        imageSize.Children.Add(_imageWidth);
        imageSize.Children.Add(new TextBlock { Text = "Real width", VerticalAlignment = VerticalAlignment.Center, FontSize = 13 });
        _imageTools.Children.Add(imageSize);

        // How see-through, after its size
        DockPanel seeThrough = new();
        // The minimum of 0.2 keeps the image from fading out completely. Every value change raises
        // an opacity action, with no guard like the width one.
        Slider opacity = new() { Minimum = 0.2, Maximum = 1, Value = 1, Width = 150 };
        opacity.SetResourceReference(StyleProperty, "CZ.Slider");
        opacity.ValueChanged += (s, e) => ImageAction?.Invoke("opacity", opacity.Value);
        DockPanel.SetDock(opacity, Dock.Right);
        seeThrough.Children.Add(opacity);
        seeThrough.Children.Add(new TextBlock { Text = "See-through", VerticalAlignment = VerticalAlignment.Center, FontSize = 13 });
        _imageTools.Children.Add(seeThrough);
        _expanded.Children.Add(_imageTools);

        _expanded.Children.Add(Rule());
        _expanded.Children.Add(ShellUi.Section("Colour plants by"));
        UniformGrid grid = new() { Columns = 3 };
        // With three columns, the seven tiles fall into rows of three, three and one.
        foreach (var (key, label, icon) in Layers)
        {
            grid.Children.Add(Tile(key, label, icon));
        }
        _expanded.Children.Add(grid);

        _expanded.Children.Add(Rule());
        _expanded.Children.Add(_legend);

        _expanded.Children.Add(Rule());
        foreach (var (box, icon) in new (CheckBox Box, string Icon)[]
        {
            (_zones, "zone"),
            (_origin, "origin"),
        })
        {
            box.SetResourceReference(StyleProperty, "CZ.Toggle");
            box.Margin = new Thickness(0, 4, 0, 4);
            // Content starts as the plain string from the field initializer and is replaced here
            // by an icon row, so the cast only holds on this first pass.
            box.Content = Labeled(icon, (string)box.Content);
            // Either box reports the state of both, so the host gets the full overlay state on
            // each click. IsChecked is compared to true because it is nullable.
            box.Click += (s, e) => OverlaysChanged?.Invoke(_zones.IsChecked == true, _origin.IsChecked == true);
            _expanded.Children.Add(box);
        }
        _live.SetResourceReference(StyleProperty, "CZ.Toggle");
        _live.Margin = new Thickness(0, 4, 0, 4);
        _live.Content = Labeled("plant", (string)_live.Content);
        _live.Click += (s, e) => LiveChanged?.Invoke(_live.IsChecked == true);
        _expanded.Children.Add(_live);

        // Plant labels: what is written next to each plant when you zoom in
        FrameworkElement labelsTitle = ShellUi.Section("Plant labels");
        labelsTitle.Margin = new Thickness(0, 10, 0, 6);
        _expanded.Children.Add(labelsTitle);
        // The index order matches the segments Off, Names and Numbers.
        _labels.SelectionChanged += (s, e) => LabelsChanged?.Invoke(new[] { "none", "names", "numbers" }[_labels.SelectedIndex]);
        _labels.ToolTip = "Names or row and tree numbers on the plants (shown when zoomed in)";
        _expanded.Children.Add(_labels);

        _expanded.Children.Add(Rule());
        _expanded.Children.Add(Health);
        content.Children.Add(_expanded);

        // Disabling horizontal scrolling holds the content to the panel width, so the button row
        // can wrap.
        Children.Add(ShellUi.Float(new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        }));

        // Runs after all tiles exist, so the species tile starts checked; called any earlier, it
        // would find _tiles empty.
        SetActive("species");
    }

    /// <summary>satellite | streets | image</summary>
    public event Action<string>? BasemapChanged;
    public event Action<string, double>? ImageAction; // choose | centre | width (metres) | opacity
    /// <summary>
    /// Raises the guard flag around the assignment so the ValueChanged handler stays quiet, then
    /// clears it.
    /// </summary>
    public void SetImageWidth(double metres) { _quietImage = true; _imageWidth.Value = metres; _quietImage = false; }
    public event Action<string>? LayerChosen;
    public event Action<bool, bool>? OverlaysChanged;
    public event Action<bool>? LiveChanged;
    public event Action<string>? LabelsChanged;
    private readonly CzStepper _imageWidth = new(200, 5, 5000, 5, "#,##0", "m") { Width = 150 };
    private bool _quietImage;
    public event Action? UpdateRequested;

    public string Active => _active;
    public CropHealthPanel Health { get; } = new();

    /// <summary>Icon + label, side by side (every control keeps its icon).</summary>
    internal static UIElement Labeled(string icon, string text)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal };
        // The icon sits centred in a 28 by 28 rounded badge, with 10 units of space before the
        // text.
        Border inBadge = new() { Width = 28, Height = 28, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 10, 0), Child = CzIcons.Create(icon, 16) };
        inBadge.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.SurfaceSunken");
        ((FrameworkElement)inBadge.Child).HorizontalAlignment = HorizontalAlignment.Center;
        ((FrameworkElement)inBadge.Child).VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(inBadge);
        row.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    private static Border Rule()
    {
        // The negative side margins cancel the 16-unit side padding of the panel content, so the
        // line runs edge to edge.
        Border rule = new() { Height = 1, Margin = new Thickness(-16, 12, -16, 12) };
        rule.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Border");
        return rule;
    }

    private UIElement Tile(string key, string label, string icon)
    {
        StackPanel inner = new();
        inner.HorizontalAlignment = HorizontalAlignment.Center;
        FrameworkElement glyph = CzIcons.Create(icon, 20);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        inner.Children.Add(glyph);
        inner.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
        });

        ToggleButton tile = new()
        {
            Content = inner,
            Height = 60,
            Margin = new Thickness(3),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = $"Colour the plants by {label.ToLowerInvariant()}",
        };
        tile.Template = TileTemplate();
        tile.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "CZ.Brush.Ink");
        // A ToggleButton flips its own state before Click is raised. SetActive then forces this
        // tile checked, so clicking an already active tile does not leave it unchecked.
        tile.Click += (s, e) =>
        {
            SetActive(key);
            LayerChosen?.Invoke(key);
        };
        // Registered so that SetActive can check and uncheck tiles by key.
        _tiles[key] = tile;

        // Stale dot - top corner, over the tile.
        Border stale = new()
        {
            Width = 7,
            Height = 7,
            CornerRadius = new CornerRadius(4),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 8, 9, 0),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        stale.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.ClassOrange");
        _staleDots[key] = stale;

        // The one-cell grid stacks the dot over the tile; its right and top alignment places it in
        // the tile's top corner.
        Grid host = new();
        host.Children.Add(tile);
        host.Children.Add(stale);
        return host;
    }

    private static ControlTemplate TileTemplate()
    {
        ControlTemplate template = new(typeof(ToggleButton));
        // Named Bd so the trigger setters below can target this border inside the template.
        FrameworkElementFactory border = new(typeof(Border), "Bd");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");
        border.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Surface");
        FrameworkElementFactory presenter = new(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;

        Trigger on = new() { Property = ToggleButton.IsCheckedProperty, Value = true };
        on.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "Bd"));
        on.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("CZ.Brush.Canopy600"), "Bd"));
        on.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CZ.Brush.Canopy50"), "Bd"));
        // This setter has no target name, so it applies to the ToggleButton itself rather than to
        // the border.
        on.Setters.Add(new Setter(System.Windows.Controls.Control.ForegroundProperty, new DynamicResourceExtension("CZ.Brush.Canopy700")));
        template.Triggers.Add(on);

        // Added after the checked trigger. When both set Background, the later trigger wins, so a
        // hovered checked tile shows the hover background.
        Trigger hover = new() { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CZ.Brush.SurfaceHover"), "Bd"));
        template.Triggers.Add(hover);
        return template;
    }

    /// <summary>
    /// Checks only the matching tile. A key not in Layers leaves every tile unchecked while still
    /// being stored as Active. Raises no LayerChosen, so the host can call it without getting an
    /// event back.
    /// </summary>
    public void SetActive(string key)
    {
        _active = key;
        foreach (KeyValuePair<string, ToggleButton> tile in _tiles)
        {
            tile.Value.IsChecked = tile.Key == key;
        }
    }

    /// <summary>
    /// Any kind other than streets or image falls back to index 0, satellite.
    /// </summary>
    public void SetBasemap(string kind) =>
        _basemap.SelectedIndex = kind == "streets" ? 1 : kind == "image" ? 2 : 0;

    public void SetStale(string key, bool stale)
    {
        // Keys that have no tile are ignored.
        if (_staleDots.TryGetValue(key, out Border? dot))
        {
            dot.Visibility = stale ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    public void SetExpanded(bool expanded)
    {
        _expanded.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        _chevron.Content = CzIcons.Create(expanded ? "chevron-up" : "chevron-down", 20);
    }

    /// <summary>Rebuilds the legend: title, then rows with count + swatch + label, with a mix bar.</summary>
    public void ShowLegend(LayerResult? r, string yearChip, bool stale, bool busy)
    {
        // The header with the year chip is rebuilt on every call, whichever case follows.
        _legend.Children.Clear();
        _legend.Children.Add(ShellUi.Section("Legend", right: ShellUi.Chip(yearChip, "neutral")));

        // Busy takes priority, so r is not read while a result is still being worked out.
        if (busy)
        {
            _legend.Children.Add(ShellUi.Text("Working it out...", 13, null, "CZ.Brush.InkMuted"));
            return;
        }

        // With no result, the legend shows only its header.
        if (r == null)
        {
            return;
        }

        // A problem message replaces the rows entirely.
        if (r.Problem != null)
        {
            _legend.Children.Add(ShellUi.Text(r.Problem, 13, null, "CZ.Brush.InkMuted", wrap: true));
            return;
        }

        if (r.Mode == LegendMode.Scale && r.Scale != null)
        {
            // One equal-width cell per colour in Scale, in order, so a five-colour scale gives
            // five strips. The outer border rounds and clips them.
            UniformGrid ramp = new() { Rows = 1, Height = 12, Margin = new Thickness(0, 0, 0, 4) };
            foreach (Color c in r.Scale)
            {
                ramp.Children.Add(new Border { Background = new SolidColorBrush(c) });
            }
            _legend.Children.Add(new Border { Child = ramp, CornerRadius = new CornerRadius(6), ClipToBounds = true, });

            DockPanel ends = new() { Margin = new Thickness(0, 0, 0, 8) };
            TextBlock hi = ShellUi.Text(r.High, 12, null, "CZ.Brush.InkMuted");
            DockPanel.SetDock(hi, Dock.Right);
            ends.Children.Add(hi);
            ends.Children.Add(ShellUi.Text(r.Low, 12, null, "CZ.Brush.InkMuted"));
            _legend.Children.Add(ends);
        }

        // Bars are each row's share of the total. For counts 30 and 10 the total is 40, giving
        // bars of 0.75 and 0.25. With no rows or all-zero counts, the floor of 1 avoids dividing
        // by zero and every bar is 0.
        int total = Math.Max(1, r.Rows.Sum(x => x.Count));
        foreach (LegendRow row in r.Rows)
        {
            DockPanel line = new() { Margin = new Thickness(0, 3, 0, 3) };
            TextBlock count = ShellUi.Text(row.Count.ToString("#,##0", CultureInfo.InvariantCulture), 14, FontWeights.SemiBold, "CZ.Brush.Ink");
            DockPanel.SetDock(count, Dock.Right);
            line.Children.Add(count);
            Border dot = ShellUi.Dot(row.Color);
            dot.Margin = new Thickness(0, 0, 10, 0);
            line.Children.Add(dot);
            line.Children.Add(ShellUi.Text(row.Label, 14, null, "CZ.Brush.Ink"));
            _legend.Children.Add(line);

            // In Scale mode the ramp above stands in for the mix bars, so rows get none.
            if (r.Mode != LegendMode.Scale)
            {
                _legend.Children.Add(ShellUi.Bar(row.Count / (double)total, row.Color));
            }
        }

        // The update button is added after the rows and only raises UpdateRequested; the host is
        // expected to call ShowLegend again with a fresh result.
        if (stale)
        {
            Button update = new() { Content = "The year changed - update", Height = 32, FontSize = 13, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            update.SetResourceReference(StyleProperty, "CZ.Button.App");
            update.Click += (s, e) => UpdateRequested?.Invoke();
            _legend.Children.Add(update);
        }
    }
}
