/*
 * Builds the whole production forecast window in its constructor. An Inputs tab holds the
 * project-wide fields and the zone, tree, scenario and price grids, and it is followed by result
 * tabs for the yield map, limits, comparison, year table with charts, notes and, when there is
 * crop data, crops. Controls are seeded from the host's production data and zone list, then kept
 * in fields that the class's other members read and fill. Button clicks and changes of selection,
 * slider value or canvas size call those members (RunForecast, ShowPrices, ShowResults, ShowMap,
 * ShowTable, DrawCharts). The finished tab control is handed to AdoptTabs, and Inputs is moved to
 * the front. A save button, a CSV export, the status text and a final LoadProducts call complete
 * the window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI;

/// <summary>
/// The production forecast: every tree of the site, year by year, priced.
/// A working surface, so it gets the large dialog; the inputs and the
/// results are read and edited here.
/// </summary>
public sealed partial class ProductionWindow : CzResultsSheet
{
    public ProductionWindow() : base(
        "Production forecast (estimate)", 140, 60, CzDialogSize.Large)
    {
        // Wider and taller than the default, but never taller than the
        // work area.
        Width = 1240;
        // With a work area 1040 high this gives min(900, 1000) = 900; with a work area 800 high it
        // gives 760, so a small screen keeps a 40-unit margin.
        Height = Math.Min(900, SystemParameters.WorkArea.Height - 40);
        // Caps any later resizing at the full work area height.
        MaxHeight = SystemParameters.WorkArea.Height;

        // The host is dereferenced without a check, so a current host must exist when the window
        // is built; it supplies both the saved production settings and the site zones.
        var host = WelroViaHost.Current!;
        var data = host.ProductionData;

        // ---- Inputs -------------------------------------------------------
        var form = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };

        // Adds a label and a text box to the form and returns the box, so the order of the calls
        // below is the left-to-right order of the fields in the wrap panel.
        TextBox Box(string label, string value, double width)
        {
            form.Children.Add(new TextBlock
                { Text = label, VerticalAlignment = VerticalAlignment.Center });
            var box = new TextBox { Text = value, Width = width, Margin = new Thickness(4, 0, 14, 0) };
            form.Children.Add(box);
            return box;
        }

        // Numbers are written with the invariant culture, so the box text does not depend on the
        // user's regional settings.
        _startYear = Box("Year 1", data.StartYear.ToString(CultureInfo.InvariantCulture), 60);
        _horizon   = Box("Horizon (years)", data.HorizonYears.ToString(CultureInfo.InvariantCulture), 44);
        _currency  = Box("Currency", data.Currency, 56);
        _onYear    = Box("\"On\" year", data.OnYear.ToString(CultureInfo.InvariantCulture), 60);
        form.Children.Add(new TextBlock
            { Text = "Management", VerticalAlignment = VerticalAlignment.Center });
        // Falls back to "medium" when the project has no level saved; the combo shows a selection
        // only if that value is one of the items in Levels.
        _defaultLevel = new ComboBox
            { Width = 100, ItemsSource = Levels, SelectedItem = data.DefaultManagementLevel ?? "medium",
              Margin = new Thickness(4, 0, 14, 0) };
        form.Children.Add(_defaultLevel);
        form.Children.Add(new TextBlock
            { Text = "Harvest", VerticalAlignment = VerticalAlignment.Center });
        // Same pattern as the level: "hand" is used when no harvest method is saved.
        _defaultHarvest = new ComboBox
            { Width = 110, ItemsSource = HarvestMethods.All,
              SelectedItem = data.DefaultHarvestMethod ?? "hand",
              Margin = new Thickness(4, 0, 14, 0) };
        form.Children.Add(_defaultHarvest);
        var run = CzButtons.Primary("Run the forecast");
        // The forecast runs only on this click; editing the inputs alone computes nothing.
        run.Click += (_, _) => RunForecast();
        form.Children.Add(run);

        var input = new StackPanel();
        input.Children.Add(form);
        input.Children.Add(CzText.Hint(
            "Year 1 is the project start. Prices are your own figures, never fetched. "
            + "Every figure is an estimate from the library's yield values and the "
            + "site analyses (tolerance, water, pollination, competition, chilling)."));

        // The outer tabs: the inputs, then the results, each readable on its own.
        var results = new TabControl();

        // Despite the names, `results` is the outer control that also holds Inputs, while `tabs`
        // is the inner one holding Zones, Trees and Scenarios and prices.
        var tabs = new TabControl
        {
            ItemContainerStyle = CzResultsSheet.SheetTabStyle(),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Background = Brushes.Transparent,
            Padding = new Thickness(0, 6, 0, 0)
        };
        // A resource reference rather than a fixed brush, so the border follows the theme resource
        // if it changes.
        tabs.SetResourceReference(Control.BorderBrushProperty, "CZ.Brush.Border");

        // ---- Zones --------------------------------------------------------
        _zones = Grid(true);
        _zones.Columns.Add(new DataGridTextColumn
            { Header = "Zone", Binding = new Binding(nameof(ZoneRow.Name)),
              IsReadOnly = true, Width = 220 });
        // The placeholder is prepended as a plain string, so a zone that keeps the species default
        // stores that exact text in ZoneRow.System.
        _zones.Columns.Add(new DataGridComboBoxColumn
            { Header = "Management system",
              ItemsSource = SystemKeys.Prepend("(species default)").ToList(),
              SelectedItemBinding = new Binding(nameof(ZoneRow.System)), Width = 200 });
        _zones.Columns.Add(new DataGridComboBoxColumn
            { Header = "Management level",
              ItemsSource = Levels.Prepend("(project)").ToList(),
              SelectedItemBinding = new Binding(nameof(ZoneRow.Level)), Width = 160 });
        _zones.Columns.Add(new DataGridComboBoxColumn
            { Header = "Harvest method",
              ItemsSource = HarvestMethods.All.Prepend("(project)").ToList(),
              SelectedItemBinding = new Binding(nameof(ZoneRow.Harvest)), Width = 160 });
        // The measured harvest of the two years before year 1.
        _zones.Columns.Add(new DataGridTextColumn
            { Header = $"Harvest {data.StartYear - 1} (kg)",
              Binding = new Binding(nameof(ZoneRow.LastHarvest)), Width = 120 });
        // Headers are fixed strings made once from the saved start year: with StartYear 2025 they
        // read "Harvest 2024 (kg)" and "Harvest 2023 (kg)", and editing the Year 1 box does not
        // relabel them.
        _zones.Columns.Add(new DataGridTextColumn
            { Header = $"Harvest {data.StartYear - 2} (kg)",
              Binding = new Binding(nameof(ZoneRow.PrevHarvest)), Width = 120 });

        // One row per host zone, in the host's order; the list is built once at construction.
        _zones.ItemsSource = host.Zones.Select(ZoneRow.From).ToList();

        var zones = new DockPanel();
        var zoneHint = CzText.Hint(
            "Systems: rainfed (traditional), irrigated (traditional density), intensive "
            + "(irrigated), super-intensive hedgerow. A tree's own system (Trees tab) wins "
            + "over its zone's; a scenario can force one system on every tree.");
        // The hint is docked to the top, and the grid, added last, fills the rest of the dock
        // panel.
        DockPanel.SetDock(zoneHint, Dock.Top);
        zones.Children.Add(zoneHint);
        zones.Children.Add(_zones);
        tabs.Items.Add(new TabItem { Header = "Zones", Content = zones });

        // ---- Trees --------------------------------------------------------
        _plants = Grid(true);
        foreach (var (header, path) in new[]
        {
            ("Plant", nameof(PlantRow.Label)),
            ("Species", nameof(PlantRow.Species)),
            ("Zone", nameof(PlantRow.Zone)),
            ("Age in year 1", nameof(PlantRow.Age))
        })
        {
            _plants.Columns.Add(new DataGridTextColumn
                { Header = header, Binding = new Binding(path), IsReadOnly = true });
        }
        // An empty string is the first choice so a tree's origin can be left blank.
        _plants.Columns.Add(new DataGridComboBoxColumn
            { Header = "Origin", ItemsSource = new[] { string.Empty }.Concat(Origins).ToList(),
              SelectedItemBinding = new Binding(nameof(PlantRow.Origin)) });
        _plants.Columns.Add(new DataGridComboBoxColumn
            { Header = "System", ItemsSource = new[] { "(zone)" }.Concat(SystemKeys).ToList(),
              SelectedItemBinding = new Binding(nameof(PlantRow.System)) });
        _plants.Columns.Add(new DataGridTextColumn
            { Header = "On year", Binding = new Binding(nameof(PlantRow.OnYear)) });
        _plants.Columns.Add(new DataGridCheckBoxColumn
            { Header = "Age estimated", Binding = new Binding(nameof(PlantRow.AgeEstimated)) });
        // Each option is shown by its Value, and its Key is what is written to
        // PlantRow.Propagation.
        _plants.Columns.Add(new DataGridComboBoxColumn
            { Header = "Raised from", ItemsSource = Propagation.Options,
              DisplayMemberPath = "Value", SelectedValuePath = "Key",
              SelectedValueBinding = new Binding(nameof(PlantRow.Propagation)) });
        // Events are typed as free text in the form the header shows; the cell stores the text as
        // entered.
        _plants.Columns.Add(new DataGridTextColumn
            { Header = "Events (e.g. rejuvenation 2028 80% 2y; grafting 2030 olive_koroneiki)",
              Binding = new Binding(nameof(PlantRow.Events)), Width = 380 });
        _plants.ItemsSource = PlantRows();

        var plants = new DockPanel();
        var plantHint = CzText.Hint(
            "Old and new trees can share a zone: each keeps its own age and system. "
            + "An event drops the yield in its year (default 80 %) and recovers over its "
            + "years (default 2); grafting to another library entry switches the tree to "
            + "that cultivar.");
        DockPanel.SetDock(plantHint, Dock.Top);
        plants.Children.Add(plantHint);
        plants.Children.Add(_plants);
        tabs.Items.Add(new TabItem { Header = "Trees", Content = plants });

        // ---- Scenarios and prices -----------------------------------------
        foreach (var s in data.Scenarios)
        {
            // Each saved scenario is wrapped in a row object; the grid edits these rows, not the
            // data list directly.
            _scenarioRows.Add(new ScenarioRow { Scenario = s });
        }

        _scenarios = Grid(true);
        _scenarios.Columns.Add(new DataGridTextColumn
            { Header = "Scenario", Binding = new Binding(nameof(ScenarioRow.Name)), Width = 150 });
        // Each scenario names which band of the library's own values it
        // uses.
        _scenarios.Columns.Add(new DataGridComboBoxColumn
            { Header = "Library values",
              ItemsSource = new[] { "Pessimistic (min)", "Typical", "Optimistic (max)" },
              SelectedItemBinding = new Binding(nameof(ScenarioRow.Values)) });
        _scenarios.Columns.Add(new DataGridComboBoxColumn
            { Header = "System", ItemsSource = new[] { "(each plant's)" }.Concat(SystemKeys).ToList(),
              SelectedItemBinding = new Binding(nameof(ScenarioRow.System)) });
        _scenarios.Columns.Add(new DataGridComboBoxColumn
            { Header = "Management", ItemsSource = new[] { "(project)" }.Concat(Levels).ToList(),
              SelectedItemBinding = new Binding(nameof(ScenarioRow.Level)) });
        _scenarios.Columns.Add(new DataGridTextColumn
            { Header = "Irrigation deficit %", Binding = new Binding(nameof(ScenarioRow.Deficit)) });
        _scenarios.Columns.Add(new DataGridTextColumn
            { Header = "Dry year every N", Binding = new Binding(nameof(ScenarioRow.DryEvery)) });
        _scenarios.Columns.Add(new DataGridTextColumn
            { Header = "Dry-year water %", Binding = new Binding(nameof(ScenarioRow.DrySupply)) });
        _scenarios.Columns.Add(new DataGridCheckBoxColumn
            { Header = "On / off years", Binding = new Binding(nameof(ScenarioRow.OnOff)) });
        _scenarios.Columns.Add(new DataGridTextColumn
            { Header = "Cultivar swap (from > to; ...)",
              Binding = new Binding(nameof(ScenarioRow.Swap)), Width = 260 });
        _scenarios.ItemsSource = _scenarioRows;
        // Prices belong to a scenario, so picking another scenario row refills the price grid.
        _scenarios.SelectionChanged += (_, _) => ShowPrices();

        _prices = Grid(true);
        _prices.Columns.Add(new DataGridTextColumn
            { Header = "Product", Binding = new Binding(nameof(PriceRow.Product)),
              IsReadOnly = true, Width = 200 });
        _prices.Columns.Add(new DataGridTextColumn
            { Header = "Unit", Binding = new Binding(nameof(PriceRow.Unit)), IsReadOnly = true });
        // The edited price is written back only when the cell loses focus, not on each keystroke;
        // the two columns below do the same.
        _prices.Columns.Add(new DataGridTextColumn
            { Header = "Price per unit (edit)",
              Binding = new Binding(nameof(PriceRow.PerUnit))
                  { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus } });
        _prices.Columns.Add(new DataGridTextColumn
            { Header = "Change % / year",
              Binding = new Binding(nameof(PriceRow.Change))
                  { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus } });
        _prices.Columns.Add(new DataGridTextColumn
            { Header = "Price date / source",
              Binding = new Binding(nameof(PriceRow.Date))
                  { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus }, Width = 160 });

        var add = CzButtons.Secondary("Add scenario");
        add.Click += (_, _) =>
        {
            // The id is "custom_" plus the first six hex digits of a new GUID in "N" form (32
            // digits, no hyphens). The name counts the rows: with three rows, the new one is
            // "Scenario 4".
            var s = new ProductionScenario
            {
                Id = "custom_" + Guid.NewGuid().ToString("N")[..6],
                Name = $"Scenario {_scenarioRows.Count + 1}"
            };
            _scenarioRows.Add(new ScenarioRow { Scenario = s });
        };
        var remove = CzButtons.Subtle("Remove selected");
        remove.Click += (_, _) =>
        {
            // Does nothing when no scenario is selected or only one remains, so the list never
            // becomes empty.
            if (_scenarios.SelectedItem is ScenarioRow row && _scenarioRows.Count > 1)
            {
                _scenarioRows.Remove(row);
            }
        };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 6, 0, 6)
        };
        buttons.Children.Add(add);
        buttons.Children.Add(remove);

        var tab = new StackPanel();
        tab.Children.Add(CzText.Hint(
            "Pessimistic / Typical / Optimistic read the min / typical / max library "
            + "values (the unfavourable or favourable end of each). Add your own to "
            + "compare, e.g. rainfed against irrigated, or another cultivar (library ids)."));
        // Height caps keep both grids at a fixed size inside the tab's scroll viewer instead of
        // letting them grow with their rows.
        _scenarios.MaxHeight = 220;
        tab.Children.Add(_scenarios);
        tab.Children.Add(buttons);
        tab.Children.Add(CzText.Section("Prices for the selected scenario"));
        tab.Children.Add(CzText.Hint(
            "Price what you sell: the fruit or the oil made from it. Alternatives of the "
            + "same harvest are never counted twice - the first priced one is used. Prices "
            + "move: note the date."));
        // Starts empty; its text is set elsewhere in the class, and wrapping keeps long text
        // inside the tab's width.
        _priceRefs = CzText.Hint(string.Empty);
        _priceRefs.TextWrapping = TextWrapping.Wrap;
        _prices.MaxHeight = 200;
        tab.Children.Add(_prices);
        tab.Children.Add(_priceRefs);
        tabs.Items.Add(new TabItem
        {
            Header = "Scenarios and prices",
            Content = new ScrollViewer { Content = tab, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        });

        // The project-wide form is docked on top, and the inner tabs take the remaining space.
        var inputsPanel = new DockPanel();
        DockPanel.SetDock(input, Dock.Top);
        inputsPanel.Children.Add(input);
        inputsPanel.Children.Add(tabs);
        results.Items.Add(new TabItem { Header = "Inputs", Content = inputsPanel });

        // ---- Results ------------------------------------------------------
        _scenarioPick = new ComboBox();
        // The picked scenario chooses which results are shown; changing it refreshes them.
        _scenarioPick.SelectionChanged += (_, _) => ShowResults();
        _warnings = CzText.Hint(string.Empty);

        // The map steps through the whole horizon, a year at a time.
        var farm = new DockPanel();

        var yearRow = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        _yearLabel = CzText.Label("Year");
        _yearLabel.Width = 200;
        DockPanel.SetDock(_yearLabel, Dock.Left);
        yearRow.Children.Add(_yearLabel);
        // Snapping to ticks of 1 keeps the value a whole number from 0 to 29.
        _yearSlider = new Slider
            {
                Minimum = 0,
                Maximum = 29,
                IsSnapToTickEnabled = true,
                TickFrequency = 1,
                TickPlacement = TickPlacement.BottomRight
            };
        // Each step of the slider redraws the map.
        _yearSlider.ValueChanged += (_, _) => ShowMap();
        yearRow.Children.Add(_yearSlider);
        DockPanel.SetDock(yearRow, Dock.Top);
        farm.Children.Add(yearRow);
        // Left-to-right flow is set explicitly, so the image is not mirrored if the window's flow
        // is right-to-left; both chart canvases do the same.
        _map = new Image
        {
            Stretch = Stretch.Uniform,
            FlowDirection = FlowDirection.LeftToRight
        };
        farm.Children.Add(_map);

        results.Items.Add(new TabItem { Header = "Yield map", Content = farm });

        // The four queries a farmer actually asks, each a button that opens
        // its analysis.
        var queryTop = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        foreach (var (label, kind, key) in new[]
        {
            ("Tolerance analysis", "CheckSiteFit", "CheckToleranceAnalysis"),
            ("Water analysis", "CheckResources", "CheckWaterAnalysis"),
            ("Wind pollination", "CheckWind", "CheckPollination"),
            ("Plant collision", "CheckSiteFit", "CheckPlantCollision")
        })
        {
            var button = CzButtons.Subtle($"Open {label}");
            // The click handler captures these per-row copies, so each button opens the analysis
            // of its own row.
            var l = label;
            var k = kind;
            var key2 = key;
            // The argument order (key, label, kind) differs from the tuple's order (label, kind,
            // key).
            button.Click += (_, _) => AnalysisQueries.Open(key2, l, k);
            queryTop.Children.Add(button);
        }

        // The query buttons are collapsed when the current host's name is "App".
        if (WelroViaHost.Current?.Name == "App")
        {
            queryTop.Visibility = Visibility.Collapsed;
        }

        var limits = new DockPanel();
        // Docked to the bottom before the grid is added, so the buttons sit under the limits grid,
        // which fills the space above them.
        DockPanel.SetDock(queryTop, Dock.Bottom);
        limits.Children.Add(queryTop);
        _limits = Grid(false);
        limits.Children.Add(_limits);
        // CountHeader builds the tab header and also assigns _limitsCount through its out
        // parameter; the Year table and Notes tabs use the same pattern.
        results.Items.Add(new TabItem { Header = CountHeader("Limits", out _limitsCount), Content = limits });

        _compare = Grid(false);
        results.Items.Add(new TabItem { Header = "Compare", Content = _compare });

        // Year table and charts: one tab with a view switch, since both show
        // the same numbers.
        var tablePanel = new DockPanel();
        var groupRow = new StackPanel
            { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        // Index 0 shows the table, and index 1 shows the charts; the handler that switches them is
        // attached further down.
        var view = new CzSegmented("Table", "Charts")
            { Width = 180, Margin = new Thickness(0, 0, 16, 0) };
        groupRow.Children.Add(view);
        groupRow.Children.Add(CzText.Label("Rows "));
        // Each change of grouping rebuilds the table through ShowTable.
        _groupBy = new ComboBox
            { Width = 160,
              ItemsSource = new[] { "Whole site (by year)", "Zone", "Species / cultivar", "Plant" },
              SelectedIndex = 0, Margin = new Thickness(4, 0, 0, 0) };
        _groupBy.SelectionChanged += (_, _) => ShowTable();
        groupRow.Children.Add(_groupBy);
        DockPanel.SetDock(groupRow, Dock.Top);
        tablePanel.Children.Add(groupRow);
        _table = Grid(false);

        // The charts, hidden until the view switches to them.
        var chartPanel = new DockPanel { Visibility = Visibility.Collapsed };
        var stackRow = new StackPanel
            { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        stackRow.Children.Add(CzText.Label("Stack by "));
        _chartBy = new ComboBox
            { Width = 160, ItemsSource = new[] { "Species / cultivar", "Zone" },
              SelectedIndex = 0, Margin = new Thickness(4, 0, 0, 0) };
        _chartBy.SelectionChanged += (_, _) => DrawCharts();
        stackRow.Children.Add(_chartBy);
        DockPanel.SetDock(stackRow, Dock.Top);
        chartPanel.Children.Add(stackRow);
        _chartLegend = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        DockPanel.SetDock(_chartLegend, Dock.Bottom);
        chartPanel.Children.Add(_chartLegend);
        _chart = new Canvas
        {
            Height = 280, Background = Brushes.White, ClipToBounds = true,
            FlowDirection = FlowDirection.LeftToRight
        };
        // The production chart is redrawn whenever its canvas changes size.
        _chart.SizeChanged += (_, _) => DrawCharts();
        _revenueChart = new Canvas
        {
            Height = 170, Background = Brushes.White, ClipToBounds = true,
            Margin = new Thickness(0, 8, 0, 0),
            FlowDirection = FlowDirection.LeftToRight
        };
        _revenueNote = CzText.Hint(string.Empty);
        var stack = new StackPanel();
        stack.Children.Add(CzText.Section("Production, t of fresh harvest per year"));
        stack.Children.Add(_chart);
        stack.Children.Add(CzText.Section("Gross revenue per year (bars) and cumulative (line)"));
        stack.Children.Add(_revenueChart);
        stack.Children.Add(_revenueNote);
        chartPanel.Children.Add(new ScrollViewer
            { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // The table and the chart panel share one grid cell, and only one of them is visible at a
        // time.
        var tableBody = new Grid();
        tableBody.Children.Add(_table);
        tableBody.Children.Add(chartPanel);
        tablePanel.Children.Add(tableBody);
        // Switches which of the two views is visible.
        view.SelectionChanged += (_, _) =>
        {
            _table.Visibility = view.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            chartPanel.Visibility = view.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            // The charts are drawn only while they are visible; because the panel starts
            // collapsed, the first draw happens when the view is switched to Charts.
            if (chartPanel.Visibility == Visibility.Visible)
            {
                DrawCharts();
            }
        };
        results.Items.Add(new TabItem { Header = CountHeader("Year table", out _tableCount), Content = tablePanel });

        // The Notes tab: the warnings on top, the assumption records below.
        var notes = new DockPanel();
        DockPanel.SetDock(_warnings, Dock.Top);
        _warnings.Margin = new Thickness(0, 0, 0, 8);
        notes.Children.Add(_warnings);
        _assumptions = Grid(false);
        // Assumption rows are string dictionaries, and a row is tinted when its "Review" entry
        // exists and is not empty.
        _assumptions.LoadingRow += (_, e) =>
        {
            // Rows flagged for review are highlighted.
            if (e.Row.Item is Dictionary<string, string> cells
                && cells.TryGetValue("Review", out var review)
                && review.Length > 0)
            {
                // A light yellow background marks the row for review.
                e.Row.Background = new SolidColorBrush(Color.FromRgb(255, 242, 204));
            }
        };
        notes.Children.Add(_assumptions);
        results.Items.Add(new TabItem { Header = CountHeader("Notes", out _notesCount), Content = notes });

        // What the forecast's soil and climate analyses say about the crops.
        var crops = CropAnalysisService.Fields();
        // The Crops tab is added only when the crop analysis returns at least one field.
        if (crops.Count > 0)
        {
            results.Items.Add(new TabItem
            {
                Header = "Crops",
                Content = new ScrollViewer
                {
                    Content = CropTabs.Production(crops),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Padding = new Thickness(4, 8, 4, 8)
                }
            });
        }

        // First throws if no tab has the header "Inputs", so that tab must still exist after
        // AdoptTabs returns.
        _tabs = AdoptTabs(results, "Forecast");
        // Opens on Inputs: the figures are set there before anything runs.
        var inputs = _tabs.Items.OfType<TabItem>().First(t => Equals(t.Header, "Inputs"));
        // Moving Inputs to index 0 and selecting it makes the window open on the inputs, whatever
        // order AdoptTabs left.
        _tabs.Items.Remove(inputs);
        _tabs.Items.Insert(0, inputs);
        _tabs.SelectedIndex = 0;
        ResultTabs = _tabs;

        AddSection(new TextBlock
        {
            Text = "Set the zones, trees, scenarios and prices in Inputs, then run the forecast.",
            FontSize = 14,
            Margin = new Thickness(0, 24, 0, 0),
            TextWrapping = TextWrapping.Wrap
        }, 12);
        var save = CzButtons.Secondary("Save as version");
        save.Click += (_, _) =>
        {
            // If there is no current forecast, saving does nothing.
            var f = Current;
            if (f is null)
            {
                return;
            }
            // A snapshot of the forecast, saved as a version in the project.
            var r = ProductionShared.Snapshot(f, WelroViaHost.Current!.ProductionData);
            // The saved message names the snapshot's scenario id, creation time and inputs hash.
            SaveToProject($"Forecast saved ({r.ScenarioId}, {r.CreatedAt}, inputs {r.InputsHash}).");
        };
        AddButtonRow(save);
        AddExport("Year table and plants (CSV)", ExportCsv);
        StatusLabel.Text = "Estimates from library yield values and the site analyses - not a guarantee.";
        // Runs last, after every grid and label above has been created.
        LoadProducts();
    }
}
