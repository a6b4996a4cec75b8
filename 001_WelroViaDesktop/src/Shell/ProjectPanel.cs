/*
 * Builds a WPF side panel that is either a 320-wide floating card or a 48-wide rail holding a
 * reopen button. SetCollapsed switches between the two by swapping their visibility, setting the
 * width and raising CollapsedChanged. Refresh empties the scrolling body and rebuilds it from an
 * AppState and the callbacks passed on that call. The sections are: the selected field or the
 * plant inspector, the guide or next-step card, the site, the zones, the varieties, the tree
 * finder and the crops. The varieties fold state is static, so it is shared by every instance.
 * Folding only shows on screen once Refresh runs again, usually through the action given to
 * RefreshRequested.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Core.Wind;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Shell;

/// <summary>
/// The project panel on the side of the window: the site, its zones, the plants.
/// It shrinks to a narrow rail with one click.
/// </summary>
public sealed class ProjectPanel : Grid
{
    /// <summary>
    /// The only part Refresh clears and refills. The header and collapse button sit outside it, so
    /// they are built once and survive every rebuild.
    /// </summary>
    readonly StackPanel _body;
    readonly Grid _open;
    readonly Border _collapsed;
    /// <summary>
    /// Static, so every ProjectPanel shares one fold state and it outlives any single rebuild; it
    /// starts false, so the varieties begin folded.
    /// </summary>
    static bool _plantsOpen;
    /// <summary>
    /// Written only through the write-only RefreshRequested setter and invoked when the varieties
    /// header is clicked.
    /// </summary>
    System.Action? _refreshPlants;

    /// <summary>
    /// Builds both states once. The rail starts collapsed, so a new panel is open at 320 wide.
    /// </summary>
    public ProjectPanel()
    {
        _body = new StackPanel { Margin = new Thickness(16, 0, 16, 16) };
        // Created once and re-added on each Refresh that has coordinates. This works because
        // Refresh clears _body first; WPF refuses to add an element that still has a parent.
        Weather = new WeatherCard();
        Width = 320;

        var body = new DockPanel();
        var header = new DockPanel { Margin = new Thickness(16, 14, 8, 10) };
        var collapse = CzButtons.Icon(CzIcons.Create("chevron-left", 20), "Hide the panel");
        collapse.Width = collapse.Height = 32;
        collapse.Click += (_, _) => SetCollapsed(true);
        // The dock must be set before the title is added: the DockPanel fills its last child, so
        // the title takes whatever width the button leaves.
        DockPanel.SetDock(collapse, Dock.Right);
        header.Children.Add(collapse);
        header.Children.Add(ShellUi.Text("Overview", 18, FontWeights.SemiBold));
        DockPanel.SetDock(header, Dock.Top);
        body.Children.Add(header);
        // As the last child of the DockPanel under the top-docked header, the scroll viewer gets
        // all the remaining height.
        body.Children.Add(new ScrollViewer
        {
            Content = _body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
        _open = ShellUi.Float(body);

        var reopen = CzButtons.Icon(CzIcons.Create("chevron-right", 20), "Show the project panel");
        reopen.Click += (_, _) => SetCollapsed(false);
        // Its width of 48 matches the collapsed width that SetCollapsed gives the panel.
        _collapsed = new Border
        {
            Width = 48,
            Child = ShellUi.Float(reopen, new Thickness(4)),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left,
            Visibility = Visibility.Collapsed,
        };

        // Both children share the grid's single cell, so visibility alone decides which one shows.
        Children.Add(_open);
        Children.Add(_collapsed);
    }

    /// <summary>The current conditions of the site.</summary>
    public WeatherCard Weather { get; }

    /// <summary>
    /// Derived from the rail's visibility rather than a separate flag, so it always agrees with the
    /// last SetCollapsed call.
    /// </summary>
    public bool IsCollapsed => _collapsed.Visibility == Visibility.Visible;

    /// <summary>Whether the list of varieties is unfolded.</summary>
    internal static bool PlantsOpen { set => _plantsOpen = value; }

    /// <summary>Called when the panel needs to be built again, e.g. after the variety list is folded.</summary>
    public System.Action? RefreshRequested { set => _refreshPlants = value; }

    public event System.Action? CollapsedChanged;

    /// <summary>
    /// Raises CollapsedChanged on every call, even when the state does not change. The widths 48
    /// and 320 must stay in step with the rail and constructor widths.
    /// </summary>
    public void SetCollapsed(bool collapsed)
    {
        _open.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        _collapsed.Visibility = collapsed ? Visibility.Visible : Visibility.Collapsed;
        Width = collapsed ? 48 : 320;
        CollapsedChanged?.Invoke();
    }

    /// <summary>The accent button that draws a new zone.</summary>
    static Border AddZoneButton(string text, System.Action addZone, double height)
    {
        // A Border rather than a Button, so the click comes from MouseLeftButtonUp and hover
        // feedback is done by hand through opacity.
        var button = new Border
        {
            Height = height,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 0, 12, 0),
            Child = new TextBlock
            {
                Text = text, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            },
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Draw a soil / water zone (Z)",
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A resource reference, so the brush follows later changes to the resource dictionaries.
        button.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Danger600");
        button.MouseEnter += (_, _) => button.Opacity = 0.88;
        button.MouseLeave += (_, _) => button.Opacity = 1;
        button.MouseLeftButtonUp += (_, _) => addZone();
        return button;
    }

    /// <summary>
    /// Rebuilds everything on each call; nothing from the previous pass is kept except Weather and
    /// the shared fold state. Optional elements passed in are inserted as given.
    /// </summary>
    public void Refresh(AppState state, NextStep? next, IReadOnlyDictionary<string, Color> speciesColors,
        IReadOnlyList<ProjectPlant> selected, LayerResult? layer, IReadOnlyDictionary<int, TreeCode>? codes,
        IPlantEditor? editor, System.Action<string> editZone, System.Action addZone,
        System.Action<string> editOutline, System.Action findTrees, System.Windows.UIElement? cropsSection = null,
        System.Windows.UIElement? selectedCrop = null, System.Windows.UIElement? guide = null,
        System.Action<string>? selectSpecies = null)
    {
        var project = state.Project;
        // Clearing first detaches Weather and the caller's elements from the previous pass, so
        // they can be added again below.
        _body.Children.Clear();

        // What the user clicked comes first: the field or seeds they selected.
        // Opening the panel must not bury the thing they are working on.
        bool cropSelected = selected.Count == 0 && selectedCrop is not null;
        if (cropSelected)
        {
            _body.Children.Add(ShellUi.Section("Selected field", "select"));
            _body.Children.Add(selectedCrop!);
            _body.Children.Add(ShellUi.Rule());
        }

        // The processes lead the panel: they are what the user came to do. The site below
        // them is context, already set up and rarely edited.
        if (guide is not null) _body.Children.Add(guide);
        else if (next is not null) _body.Children.Add(NextStepCard(next));

        _body.Children.Add(ShellUi.Section("Site", "site"));
        // Both coordinates must be present; if either is missing the "not set" text is shown
        // instead and the weather card is given nulls without being added.
        if (project.Site.Latitude.HasValue && project.Site.Longitude.HasValue)
        {
            double lat = project.Site.Latitude.Value, lon = project.Site.Longitude.Value;
            // The sign becomes a hemisphere letter; for example, -33.5 and 151.25 give "33.5000°
            // S, 151.2500° E".
            _body.Children.Add(ShellUi.Text(
                $"{System.Math.Abs(lat):0.0000}° {(lat >= 0 ? "N" : "S")}, " +
                $"{System.Math.Abs(lon):0.0000}° {(lon >= 0 ? "E" : "W")}",
                14, color: "CZ.Brush.Ink"));
            // A null dataset or a null Monthly list makes the lifted comparison false, as do fewer
            // than 12 entries. Rain sums the monthly millimetres. ET₀ turns each daily rate into a
            // monthly total using the days of that month in the non-leap year 2001; for example, 4
            // mm/day in February gives 112 mm. Each Month must lie in 1–12 for DaysInMonth.
            string climateWords = project.ClimateDataset?.Monthly?.Count >= 12
                ? $"{project.ClimateDataset.Name} · Rain {project.ClimateDataset.Monthly.Sum(m => m.RainfallMm):#,##0} mm" +
                  $" · ET₀ {project.ClimateDataset.Monthly.Sum(m => m.Et0MmPerDay * System.DateTime.DaysInMonth(2001, m.Month)):#,##0} mm"
                : "No climate data yet";
            // Which way the wind comes from is part of the site.
            var w = project.WindClimate;
            // DominantSector indexes SectorFrequency, whose value is a fraction; for example,
            // 0.234 is shown as "23 % of hours".
            if (w is not null)
                climateWords += $" · Wind mostly from {WindClimate.SectorName(w.DominantSector)}" +
                                $" ({w.SectorFrequency[w.DominantSector] * 100:0} % of hours)";
            var climateLine = ShellUi.Text(climateWords, 13, color: "CZ.Brush.InkMuted", wrap: true);
            climateLine.Margin = new Thickness(0, 2, 0, 0);
            _body.Children.Add(climateLine);
            _body.Children.Add(Weather);
            // Called after the card is re-added, in the same pass that placed it under the climate
            // line.
            Weather.SetSite(lat, lon);
        }
        else
        {
            _body.Children.Add(ShellUi.Text(
                "Not set yet: find the site and click its origin on the map.",
                13, color: "CZ.Brush.InkMuted", wrap: true));
            Weather.SetSite(null, null);
        }
        _body.Children.Add(ShellUi.Rule());

        // The compact button in the section header appears only when zones exist. With none, the
        // large stretched button below takes its place, so exactly one add button is shown.
        _body.Children.Add(ShellUi.Section("Zones", "zone",
            project.Zones.Count > 0 ? AddZoneButton("+ Add zone", addZone, 30) : null));
        // Each parcel's card: its name, its soil, its area and the salinity of its water.
        foreach (var z in project.Zones)
        {
            // Scans every plant for each zone. Plants whose ZoneId matches no zone are counted on
            // no card.
            int zoneCount = project.Plants.Count(x => x.ZoneId == z.Id);
            _body.Children.Add(ZoneCard(z, zoneCount, editZone, editOutline));
        }
        if (project.Zones.Count == 0)
        {
            _body.Children.Add(ShellUi.Text(
                "No zone yet: draw one to enter its soil and water tests.",
                13, color: "CZ.Brush.InkMuted", wrap: true));
            var draw = AddZoneButton("Draw a zone on the map", addZone, 40);
            draw.HorizontalAlignment = HorizontalAlignment.Stretch;
            draw.Margin = new Thickness(0, 8, 0, 4);
            _body.Children.Add(draw);
        }
        _body.Children.Add(ShellUi.Rule());

        _body.Children.Add(ShellUi.Section("Plants", "tree"));
        // Groups plants by species, largest group first. The group count is the number of
        // varieties, and a null SpeciesId forms a group of its own.
        var speciesCounts = project.Plants.GroupBy(x => x.SpeciesId).OrderByDescending(g => g.Count()).ToList();
        if (speciesCounts.Count > 0)
        {
            // Hidden by default: with dozens of varieties the list drowns the panel, and
            // it leads nowhere until one of them is wanted on the map.
            var header = new Button
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(8, 6, 8, 6),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = RevitLandscapePlugin.Services.Tr.T("Show the varieties; click one to select its trees on the map"),
            };
            header.SetResourceReference(StyleProperty, "CZ.Button.App.Ghost");
            var row = new DockPanel();
            // The chevron reflects the fold state at build time; clicking only changes it once the
            // panel is rebuilt.
            var chevron = CzIcons.Create(_plantsOpen ? "chevron-down" : "chevron-right", 16);
            DockPanel.SetDock(chevron, Dock.Right);
            row.Children.Add(chevron);
            // The singular text is used when exactly one variety exists. The plant total uses
            // invariant "#,##0", so 12345 shows as "12,345".
            row.Children.Add(ShellUi.Text(RevitLandscapePlugin.Services.Tr.F(
                speciesCounts.Count == 1 ? "{0} plants · 1 variety" : "{0} plants · {1} varieties",
                project.Plants.Count.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture), speciesCounts.Count),
                14, FontWeights.SemiBold, "CZ.Brush.Ink"));
            header.Content = row;
            // Flips the shared state, then asks for a rebuild. If RefreshRequested was never set,
            // the state still flips but the list stays as it is until the next Refresh.
            header.Click += (_, _) => { _plantsOpen = !_plantsOpen; _refreshPlants?.Invoke(); };
            _body.Children.Add(header);
            if (_plantsOpen) foreach (var count in speciesCounts)
            {
                // The button selects every plant of this variety on the map.
                string speciesId = count.Key;
                // A null key is looked up as an empty string, because dictionary keys cannot be
                // null. Species without a colour get gray.
                Color dot = speciesColors.TryGetValue(count.Key ?? string.Empty, out var c) ? c : Colors.Gray;
                var line = new DockPanel();
                var amount = ShellUi.Text(count.Count().ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture),
                    14, FontWeights.SemiBold, "CZ.Brush.Ink");
                DockPanel.SetDock(amount, Dock.Right);
                line.Children.Add(amount);
                var colourDot = ShellUi.Dot(dot);
                colourDot.Margin = new Thickness(0, 0, 8, 0);
                line.Children.Add(colourDot);
                // Falls back to the raw species id when the state knows no common name for it.
                line.Children.Add(ShellUi.Text(state.Species(count.Key)?.CommonName ?? count.Key!, 14));
                var item = new Button
                {
                    Content = line,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(8, 4, 8, 4),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = RevitLandscapePlugin.Services.Tr.T("Select these trees on the map"),
                };
                item.SetResourceReference(StyleProperty, "CZ.Button.App.Ghost");
                // A local value takes precedence over the ghost style's setters, so the rows stay
                // at normal weight.
                item.FontWeight = FontWeights.Normal;
                item.Click += (_, _) => selectSpecies?.Invoke(speciesId);
                _body.Children.Add(item);
            }
        }
        // With no plants there are no groups, so this text replaces the varieties header.
        if (project.Plants.Count == 0)
            _body.Children.Add(ShellUi.Text(
                "No plants yet: pick a species, then place trees or plant rows - or find the trees already there in the satellite image.",
                13, color: "CZ.Brush.InkMuted", wrap: true));
        // Draw the parcel and it finds the trees for you in the satellite image.
        var detect = new Button
        {
            Height = 36, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
            ToolTip = "Draw the parcel: the trees in the satellite image become plants (D)",
        };
        var detectRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var detectIcon = CzIcons.Create("detect-tree", 18);
        detectIcon.Margin = new Thickness(0, 0, 8, 0);
        detectRow.Children.Add(detectIcon);
        detectRow.Children.Add(new TextBlock { Text = "Find trees in the satellite image", VerticalAlignment = VerticalAlignment.Center });
        detect.Content = detectRow;
        detect.SetResourceReference(StyleProperty, "CZ.Button.App");
        detect.Click += (_, _) => findTrees();
        _body.Children.Add(detect);
        _body.Children.Add(ShellUi.Rule());

        // The crops are the palette and the places their seeds are started: they stay on
        // the panel, in this order.
        if (cropsSection is not null)
        {
            _body.Children.Add(cropsSection);
            _body.Children.Add(ShellUi.Rule());
        }

        // Unless a field is shown at the top, the selected plants close the panel.
        if (!cropSelected)
        {
            // The count chip is shown only for two or more plants.
            _body.Children.Add(ShellUi.Section("Selected", "select",
                selected.Count > 1 ? ShellUi.Chip(selected.Count.ToString("#,##0",
                    System.Globalization.CultureInfo.InvariantCulture), "neutral") : null));
            _body.Children.Add(PlantInspector.Build(state, selected, layer, codes, editor));
        }
    }

    /// <summary>
    /// The single thing the user should do next, with a button when the app can do it.
    /// It is the most visible element of the panel on purpose: a new user reads it first.
    /// </summary>
    static UIElement NextStepCard(NextStep next)
    {
        // Built only when no guide was passed to Refresh.
        var card = new Border
        {
            CornerRadius = new CornerRadius(14), Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 16), BorderThickness = new Thickness(1),
        };
        card.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Canopy50");
        card.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Canopy100");

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());

        var badge = new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(10),
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 12, 0),
            Child = CzIcons.Create(next.Icon, 20),
        };
        badge.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Canopy600");
        // Sets the inherited foreground on the badge to white for the icon inside it.
        System.Windows.Documents.TextElement.SetForeground(badge, Brushes.White);
        ((FrameworkElement)badge.Child).HorizontalAlignment = HorizontalAlignment.Center;
        ((FrameworkElement)badge.Child).VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(badge);

        var words = new StackPanel();
        Grid.SetColumn(words, 1);
        words.Children.Add(ShellUi.Text("NEXT STEP", 11, FontWeights.SemiBold, "CZ.Brush.Canopy700"));
        words.Children.Add(ShellUi.Text(next.Title, 15, FontWeights.SemiBold, "CZ.Brush.Ink", wrap: true));
        // The detail line is optional and is skipped when it is null or empty.
        if (!string.IsNullOrEmpty(next.Detail))
        {
            var hint = ShellUi.Text(next.Detail, 13, color: "CZ.Brush.InkMuted", wrap: true);
            hint.Margin = new Thickness(0, 2, 0, 0);
            words.Children.Add(hint);
        }
        // A button needs both an action and a label; if either is missing, the card shows text
        // only.
        if (next.Run is not null && next.Button is not null)
        {
            var go = new Button
            {
                Height = 34, Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(14, 0, 14, 0),
            };
            var goRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var play = CzIcons.Create("play", 14);
            play.Margin = new Thickness(0, 0, 8, 0);
            goRow.Children.Add(play);
            goRow.Children.Add(new TextBlock { Text = next.Button, VerticalAlignment = VerticalAlignment.Center });
            go.Content = goRow;
            go.SetResourceReference(StyleProperty, "CZ.Button.App.Primary");
            go.Click += (_, _) => next.Run();
            words.Children.Add(go);
        }
        row.Children.Add(words);
        card.Child = row;
        return card;
    }

    /// <summary>Opens the history of a parcel, given its id and its name.</summary>
    public System.Action<string, string>? ParcelHistory { get; set; }

    /// <summary>
    /// Clicking a parcel's card opens its editor, unless the click lands on one of its buttons.
    /// </summary>
    UIElement ZoneCard(ProjectZone z, int count, System.Action<string> edit, System.Action<string> editOutline)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 8), BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Click to edit the name, soil and water tests",
        };
        card.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");
        card.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Surface");
        // The whole card edits the zone, except when the original source lies inside a button, so
        // the history, settings and outline buttons run only their own actions. A source that is
        // not a DependencyObject still opens the editor.
        card.MouseLeftButtonUp += (s, e) =>
        {
            if (e.OriginalSource is not DependencyObject dep || !FindButton(dep))
                edit(z.Id);
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var outline = new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1.5), Margin = new Thickness(0, 0, 10, 0),
        };
        outline.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Soil600");
        outline.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Soil100");
        grid.Children.Add(outline);

        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(words, 1);
        words.Children.Add(ShellUi.Text(z.Name, 14, FontWeights.SemiBold, "CZ.Brush.Ink"));
        var soilLine = new WrapPanel();
        // The area is added only when the boundary has at least three points, enough to form a
        // polygon.
        soilLine.Children.Add(ShellUi.Text(SoilWords(z.Soil?.SoilClass) +
            (z.Boundary?.Count >= 3 ? " · " + AreaWords(z.Boundary) : string.Empty),
            12, color: "CZ.Brush.InkMuted"));
        // A nullable value: null or zero fails the "> 0" test, so there is no chip. Above 3 the
        // chip turns to a warning; for example, 4.2 gives "4.2 dS/m · salty" while 2 gives "2
        // dS/m".
        var salinity = z.Water?.ElectricalConductivityDsPerM;
        if (salinity > 0)
        {
            var salinityChip = ShellUi.Chip($"{salinity:0.#} dS/m{(salinity > 3 ? " · salty" : string.Empty)}",
                salinity > 3 ? "warn" : "water", "water");
            salinityChip.Margin = new Thickness(8, 0, 0, 0);
            soilLine.Children.Add(salinityChip);
        }
        words.Children.Add(soilLine);
        grid.Children.Add(words);

        var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        var countText = ShellUi.Text(count.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture),
            15, FontWeights.SemiBold, "CZ.Brush.Ink");
        countText.HorizontalAlignment = HorizontalAlignment.Right;
        right.Children.Add(countText);
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, -4, 0) };
        var settings = CzButtons.Icon(CzIcons.Create("settings", 15), "Edit the name, soil and water tests");
        settings.Width = settings.Height = 28;
        settings.Click += (_, _) => edit(z.Id);
        var edge = CzButtons.Icon(CzIcons.Create("zone", 15), "Change the outline on the map");
        edge.Width = edge.Height = 28;
        var history = CzButtons.Icon(CzIcons.Create("history", 15),
            "History of the parcel: sowing, soil work, irrigation, treatments, harvests");
        history.Width = history.Height = 28;
        history.Click += (_, _) => ParcelHistory?.Invoke(z.Id, z.Name);
        // The order of Children.Add sets the left-to-right order of history, settings and outline,
        // not the order the handlers are wired.
        actions.Children.Add(history);
        edge.Click += (_, _) => editOutline(z.Id);
        actions.Children.Add(settings);
        actions.Children.Add(edge);
        right.Children.Add(actions);
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);
        card.Child = grid;
        return card;
    }

    /// <summary>
    /// Walks up from the clicked element until it meets any ButtonBase. Visual and Visual3D use the
    /// visual parent; other elements, such as a Run inside a TextBlock, use the logical parent,
    /// because VisualTreeHelper.GetParent throws for non-visuals. The walk does not stop at the
    /// card, so a button above it would also count.
    /// </summary>
    static bool FindButton(DependencyObject d)
    {
        while (d is not null)
        {
            if (d is System.Windows.Controls.Primitives.ButtonBase) return true;
            d = d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    /// <summary>
    /// Each point's first two entries are taken as X and Y, and the absolute area is used, so the
    /// winding direction does not matter. From 10,000 the result is shown in hectares: 12,345 gives
    /// "1.23 ha". Just below the threshold, the rounding format can show 9,999.6 as "10,000 m²".
    /// </summary>
    public static string AreaWords(IReadOnlyList<double[]> outline)
    {
        double area = RevitLandscapePlugin.Core.Geometry.PolygonGeometry.AbsoluteArea(
            outline.Select(b => new RevitLandscapePlugin.Core.Geometry.PointXY(b[0], b[1])).ToList());
        return area >= 10000
            ? (area / 10000).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " ha"
            : area.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture) + " m²";
    }

    /// <summary>
    /// Null, empty or whitespace means untested. Otherwise underscores become spaces, the text is
    /// trimmed and its first letter capitalised; for example, "sandy_loam" gives "Sandy loam".
    /// </summary>
    public static string SoilWords(string? soil)
    {
        if (string.IsNullOrWhiteSpace(soil)) return "Soil not tested";
        string t = soil.Replace('_', ' ').Trim();
        return char.ToUpperInvariant(t[0]) + t[1..];
    }
}
