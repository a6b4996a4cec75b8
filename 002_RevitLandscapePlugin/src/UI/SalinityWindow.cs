/*
 * Builds a WPF sheet that edits two salinity scenarios, runs them through the host's RunSalinity
 * call and shows the result as a verdict, a per-group comparison table, time-series charts, a
 * soil-profile chart and alert cards. Control flows from the Run simulation button to
 * RunSimulation, which reads both editors into SalinityScenario objects, and then to Show, which
 * stores the run in _run, fills the group list and calls DrawAll. DrawAll is the one redraw path:
 * the year slider, the group selection and the resizing of each of the three canvases all call it,
 * and it rebuilds the charts, the comparison table and the alerts from _run and the selected row.
 * Field measurements live in _measurements across runs and are copied into each scenario only when
 * it is read, so a new measurement takes effect on the next run.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RevitLandscapePlugin.Core.Crops;
using RevitLandscapePlugin.Core.Salinity;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI;

/// <summary>The field question the simulation answers: how long a group of trees survives the
/// water it is given, and whether leaching, fresher mixed water or gypsum change the story.</summary>
public sealed class SalinityWindow : CzResultsSheet
{
    /// <summary>
    /// The first entry is a placeholder choice: Read maps index 0 to a null Method, and Editor
    /// falls back to it when the scenario's method is null or not in this list.
    /// </summary>
    private static readonly string[] Methods =
        { "(from the irrigation design)", "drip", "subsurface_drip", "micro_sprinkler", "sprinkler", "furrow" };
    /// <summary>
    /// DateTimeFormat.MonthNames has thirteen entries, the last one empty for thirteen-month
    /// calendars, so the range keeps the twelve real months; list index plus one is the month
    /// number used by scenarios and measurements.
    /// </summary>
    private static readonly string[] MonthNames =
        CultureInfo.InvariantCulture.DateTimeFormat.MonthNames[..12];
    /// <summary>
    /// Scenario A's colour for legend keys, curves, bands and the table header bullet; ColorB plays
    /// the same role for scenario B.
    /// </summary>
    private static readonly Color ColorA = Color.FromRgb(21, 101, 192);    // blue
    private static readonly Color ColorB = Color.FromRgb(239, 108, 0);     // orange

    /// <summary>
    /// Editors for the two scenario columns; only _b has an Enabled check box, which RunSimulation
    /// reads to decide whether B is read at all.
    /// </summary>
    private readonly ScenarioEditor _a, _b;
    private readonly TextBox _years, _runs;
    private readonly TextBlock _status;
    private readonly ListView _groups;
    private readonly Slider _year;
    private readonly TextBlock _yearLabel;
    private readonly Canvas _eceChart, _yieldChart, _profile;
    private readonly StackPanel _alerts;
    private readonly WrapPanel _legend;
    private readonly TextBox _measureEce, _measureYear;
    private readonly ComboBox _measureMonth;
    private readonly TextBlock _measureList;
    /// <summary>
    /// The run currently shown; it stays null until Show is called, and while it is null the
    /// drawing and map methods return early or show a hint.
    /// </summary>
    private SalinitySiteRun? _run;
    /// <summary>
    /// Measured root-zone ECe values keyed by soil zone id, with case-insensitive keys; they
    /// survive across runs and are copied into each scenario by Read.
    /// </summary>
    private readonly Dictionary<string, List<FieldMeasurement>> _measurements =
        new(System.StringComparer.OrdinalIgnoreCase);
    private readonly Grid _compare;
    /// <summary>
    /// Fixed host borders in the side column; DrawCompareTable and DrawAll replace their Child on
    /// every redraw instead of rebuilding the layout.
    /// </summary>
    private readonly Border _compareTable = new();
    private readonly Border _firstAlert = new();
    private readonly TextBlock _chartTitle, _alertsHeader, _alertsCount;
    private readonly StackPanel _facts;
    private readonly TabControl _tabs;
    /// <summary>
    /// Kept so the constructor can move this tab to the front after AdoptTabs has arranged the
    /// others.
    /// </summary>
    private readonly TabItem _scenarioTab;

    /// <summary>
    /// Builds the whole sheet in code: scenario editors, measurement form, comparison grid, charts
    /// and tabs. It finishes by restoring the host's last run, if there is one, so reopening the
    /// window shows the previous result.
    /// </summary>
    public SalinityWindow() : base("Salinity", "salinity")
    {
        SetResourceReference(StyleProperty, "CZ.Window");
        // On a small screen the comparison has to stretch vertically instead of the window.
        Width = Math.Min(1320, SystemParameters.WorkArea.Width * 0.95);
        // Height is a fixed share of the work area and MaxHeight caps it there; a work area 1000
        // pixels high gives a window 920 pixels tall.
        Height = SystemParameters.WorkArea.Height * 0.92;
        MaxHeight = SystemParameters.WorkArea.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // ----- the two questions, side by side --------------------------------------------
        var column = new StackPanel { MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left };
        column.Children.Add(CzText.Hint(
            "Daily water and salt balance of the soil under and between the emitters, for every group of trees " +
            "(species x soil zone x irrigation), over a range of rainfall years. Needs climate data and a water " +
            "test (EC or TDS) in Site Soil & Water.", false));
        var run = CzFormGrid.Create();
        // Both fields default to 20; RunSimulation clamps them to 1-30 years and 1-50 draws, and
        // unreadable text falls back to 20.
        _years = CzFormGrid.AddNumericRow(run, "Years", "y", "20");
        _runs = CzFormGrid.AddNumericRow(run, "Rainfall years drawn", null, "20", "1 = the normal year repeated; 20-30 give the 10-90 % range");
        column.Children.Add(CzGroup.Create("Run", run));

        // The host may be null, so every use in the constructor goes through ?. and falls back to
        // defaults.
        var host = WelroViaHost.Current;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var panelA = new StackPanel(); var panelB = new StackPanel();
        Grid.SetColumn(panelB, 2);
        grid.Children.Add(panelA);
        grid.Children.Add(panelB);

        // Scenario A starts from the host's last A, else its default scenario, else a blank one;
        // the true flag has no effect here because Editor only uses it for the B check box.
        _a = Editor(panelA, "Scenario A", host?.LastScenarioA ?? host?.DefaultScenario() ?? new SalinityScenario(), true);
        // Without a previous B, scenario B is pre-filled as a rule-based schedule with yearly
        // leaching using 0.5 dS/m water, and its compare box starts unchecked, so B is not run
        // until the user turns it on.
        _b = Editor(panelB, "Scenario B (compare)", host?.LastScenarioB ?? new SalinityScenario
        {
            Name = "B", UseDesignProgram = false, Leaching = true, LeachingWaterEc = 0.5
        }, host?.LastScenarioB is not null);
        // Raised to 1000 before any layout happens, so the column with the two scenario editors
        // side by side is limited to 1000 wide.
        column.MaxWidth = 1000;
        column.Children.Add(grid);

        // ----- field measurements -----------------------------------------------------------
        var measure = new StackPanel();
        measure.Children.Add(CzText.Hint(
            "A measured root-zone ECe (EC meter or lab) replaces the model's soil salinity of the selected group's " +
            "soil zone on that date, in both scenarios.", false));
        var mg = CzFormGrid.Create();
        // Starts blank; AddMeasurement reads blank or unreadable text as -1 and refuses it.
        _measureEce = CzFormGrid.AddNumericRow(mg, "Measured ECe", "dS/m", "");
        _measureYear = CzFormGrid.AddNumericRow(mg, "In year", "1 = first", "1");
        _measureMonth = new ComboBox();
        foreach (string m in MonthNames) _measureMonth.Items.Add(m);
        // Index 2 preselects the third month.
        _measureMonth.SelectedIndex = 2;
        CzFormGrid.AddControlRow(mg, "Month", _measureMonth);
        measure.Children.Add(mg);
        var measureButtons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var add = CzButtons.Subtle("Add to the selected group's zone");
        add.Click += (_, _) => AddMeasurement();
        var clear = CzButtons.Subtle("Clear");
        // Clearing drops every zone's measurements at once; like adding, it only changes what the
        // next run receives.
        clear.Click += (_, _) => { _measurements.Clear(); ShowMeasurements(); };
        measureButtons.Children.Add(add);
        measureButtons.Children.Add(clear);
        measure.Children.Add(measureButtons);
        _measureList = CzText.Hint("", false);
        measure.Children.Add(_measureList);
        column.Children.Add(CzGroup.Create("Field measurements", measure));

        var simulate = CzButtons.Primary("Run simulation");
        simulate.Margin = new Thickness(0, 8, 0, 0);
        simulate.HorizontalAlignment = HorizontalAlignment.Left;
        simulate.Click += (_, _) => RunSimulation();
        column.Children.Add(simulate);
        _status = CzText.Hint("", false);
        _status.TextWrapping = TextWrapping.Wrap;
        column.Children.Add(_status);

        // ----- the comparison sheet: table, choice, charts, alerts -------------------------
        // The chart on the left, the comparison table and the first alert on the right.
        _compare = new Grid();
        _compare.ColumnDefinitions.Add(new ColumnDefinition());
        _compare.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        // A fixed 470-wide side column for the comparison table and the first alert; the size
        // handler below collapses it to zero on narrow widths.
        _compare.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(470) });
        _compare.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _compare.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var chartColumn = new StackPanel();
        _chartTitle = CzText.Label("");
        chartColumn.Children.Add(_chartTitle);
        // A fixed left-to-right flow keeps the chart coordinates measured from the left, even
        // where the surrounding text runs right to left.
        _eceChart = new Canvas { Height = 240, ClipToBounds = true, Margin = new Thickness(0, 6, 0, 6),
                                 FlowDirection = FlowDirection.LeftToRight };
        _eceChart.SizeChanged += (_, _) => DrawAll();
        chartColumn.Children.Add(_eceChart);
        _legend = new WrapPanel { Margin = new Thickness(0, 0, 0, 0) };
        chartColumn.Children.Add(_legend);
        _compare.Children.Add(Card(chartColumn));

        var chartBar = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        _yearLabel = CzText.Label("Year");
        _yearLabel.MinWidth = 110;
        DockPanel.SetDock(_yearLabel, Dock.Left);
        chartBar.Children.Add(_yearLabel);
        var map = CzButtons.Secondary("Salt map");
        map.Click += (_, _) => DrawMap(false);
        var loss = CzButtons.Secondary("Harvest-loss map");
        loss.Click += (_, _) => DrawMap(true);
        loss.Margin = new Thickness(6, 0, 0, 0);
        DockPanel.SetDock(loss, Dock.Right);
        DockPanel.SetDock(map, Dock.Right);
        chartBar.Children.Add(loss);
        chartBar.Children.Add(map);
        // The range is 1-20 before any run; Show resets Maximum to the run's year count (at least
        // 1) and moves the thumb to the last year. Snapping to whole ticks keeps (int)_year.Value
        // a valid one-based year.
        _year = new Slider { Minimum = 1, Maximum = 20, Value = 20, IsSnapToTickEnabled = true,
                             TickFrequency = 1, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        // The handler is attached after the initializer has set Value, so building the slider does
        // not trigger a redraw.
        _year.ValueChanged += (_, _) => DrawAll();
        chartBar.Children.Add(_year);
        Grid.SetRow(chartBar, 1);
        _compare.Children.Add(chartBar);

        var side = new StackPanel();
        side.Children.Add(_compareTable);
        _firstAlert.Margin = new Thickness(0, 12, 0, 0);
        side.Children.Add(_firstAlert);
        Grid.SetColumn(side, 2);
        Grid.SetRowSpan(side, 2);
        _compare.Children.Add(side);
        // Reflows the sheet at 960 wide. At 900 the side column gets width 0 and its panel moves
        // to column 0, row 2, under the chart and the year bar; at 1200 it returns to column 2 and
        // spans both rows.
        _compare.SizeChanged += (_, e) =>
        {
            // Narrow window: the table and the first alert move below the chart.
            bool narrow = e.NewSize.Width < 960;
            _compare.ColumnDefinitions[1].Width = new GridLength(narrow ? 0 : 14);
            _compare.ColumnDefinitions[2].Width = narrow ? new GridLength(0) : new GridLength(470);
            // The third row is added the first time the handler runs and reused after that; in the
            // wide layout it stays empty.
            if (_compare.RowDefinitions.Count < 3)
                _compare.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(side, narrow ? 0 : 2);
            Grid.SetRow(side, narrow ? 2 : 0);
            Grid.SetRowSpan(side, narrow ? 1 : 2);
            side.Margin = new Thickness(0, narrow ? 14 : 0, 0, 0);
        };
        AddSummary(_compare, 12);

        // ----- each group's own curve -------------------------------------------------------
        var groups = new StackPanel();
        _groups = new ListView { MaxHeight = 260, Margin = new Thickness(0, 0, 0, 10) };
        var view = new GridView();
        // Each column binds to a Row property by name, so these path strings must match Row's
        // property names; in WPF a wrong path leaves the cell empty and raises no exception.
        void Col(string header, string path, double width) => view.Columns.Add(new GridViewColumn
        { Header = header, Width = width, DisplayMemberBinding = new System.Windows.Data.Binding(path) });
        Col("Group", "Name", 250);
        Col("Trees", "Trees", 50);
        Col("Irrigation", "Irrigation", 170);
        Col("ECw", "Ecw", 50);
        Col("ECe final (10-90 %)", "Ece", 140);
        Col("Yield", "Yield", 60);
        Col("Survival", "Survival", 65);
        Col("Growth lag", "Lag", 75);
        Col("B: ECe final", "EceB", 85);
        _groups.View = view;
        // Selecting a group redraws everything; clicks on names in the comparison table also reach
        // DrawAll through this handler.
        _groups.SelectionChanged += (_, _) => DrawAll();
        groups.Children.Add(_groups);
        groups.Children.Add(CzText.Label("Relative yield (%) and trees alive (%, dotted) of the selected group"));
        _yieldChart = new Canvas { Height = 200, ClipToBounds = true, Margin = new Thickness(0, 6, 0, 8),
                                   FlowDirection = FlowDirection.LeftToRight };
        _yieldChart.SizeChanged += (_, _) => DrawAll();
        groups.Children.Add(_yieldChart);
        _facts = new StackPanel();
        groups.Children.Add(_facts);

        // ----- the soil profile in a selected year -------------------------------------------
        var profile = new StackPanel();
        profile.Children.Add(CzText.Label(
            "Soil profile in the selected year (scenario A, median rainfall): mean ECe of each layer, under " +
            "the emitters and between them"));
        _profile = new Canvas { Height = 330, ClipToBounds = true, Margin = new Thickness(0, 4, 0, 0),
                                FlowDirection = FlowDirection.LeftToRight };
        _profile.SizeChanged += (_, _) => DrawAll();

        _alerts = new StackPanel();

        // Every tab wraps its content in a vertical scroll viewer, so long content scrolls inside
        // the tab and the window keeps its size.
        static TabItem Item(object header, UIElement content) => new TabItem
        {
            Header = header,
            Content = new ScrollViewer { Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(4, 10, 4, 8) }
        };

        profile.Children.Add(_profile);
        var alertHeaderRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        _alertsHeader = new TextBlock { Text = "Alerts" };
        _alertsCount = new TextBlock { FontSize = 12 };
        alertHeaderRow.Children.Add(_alertsHeader);
        var alertCount = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(7, 1, 7, 1),
                                      Margin = new Thickness(6, 0, 0, 0), Child = _alertsCount };
        // The count badge is the parent of _alertsCount; DrawAlerts shows or hides it through that
        // parent.
        alertCount.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Warning100");
        alertCount.SetResourceReference(TextElement.ForegroundProperty, "CZ.Brush.Warning700");
        alertHeaderRow.Children.Add(alertCount);

        var tabs = new TabControl();
        tabs.Items.Add(Item("Over the years", groups));
        tabs.Items.Add(Item("Soil profile", profile));
        tabs.Items.Add(Item(alertHeaderRow, _alerts));
        _scenarioTab = Item("Scenarios", column);
        tabs.Items.Add(_scenarioTab);
        // The Crops tab is added only when CropAnalysisService returns at least one field.
        var fields = CropAnalysisService.Fields();
        if (fields.Count > 0)
            tabs.Items.Add(Item("Crops", new ScrollViewer
            { Content = CropTabs.Salinity(fields), VerticalScrollBarVisibility = ScrollBarVisibility.Auto }));
        // After AdoptTabs, the Scenarios tab is moved to index 0 and selected, so the window opens
        // on the editors; Show later switches to index 1 once something has been simulated.
        _tabs = AdoptTabs(tabs, "Compare");
        _tabs.Items.Remove(_scenarioTab);
        _tabs.Items.Insert(0, _scenarioTab);
        _tabs.SelectedIndex = 0;
        // Fills the measurement list with its empty-state text; zone names cannot be resolved yet
        // because _run is still null.
        ShowMeasurements();

        // Show comes last, so every field that DrawAll touches is already assigned.
        if (host?.LastSalinityRun is not null) Show(host.LastSalinityRun);
    }

    /// <summary>A rounded card on the surface colour.</summary>
    private static Border Card(UIElement child)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 12, 14, 12),
            Child = child
        };
        // Brushes are set as resource references, so the card follows later changes to these theme
        // resources.
        card.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");
        card.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Surface");
        return card;
    }

    // ----- scenario editor ------------------------------------------------------------------

    private sealed class ScenarioEditor
    {
        /// <summary>
        /// Holds the input controls of one scenario column; Enabled stays null in the A editor
        /// because Editor creates it only when the title starts with "Scenario B".
        /// </summary>
        public CheckBox Enabled = null!;
        public ComboBox Source = null!, Method = null!, LeachMonth = null!;
        public TextBox Lf = null!, Blend = null!, BlendEc = null!, LeachEc = null!, Gypsum = null!, GypsumEvery = null!;
        public CheckBox Leach = null!;
    }

    /// <summary>
    /// Builds one scenario column from s and returns its controls for Read. Values are written as
    /// invariant-culture text with fractions shown as percent, e.g. a TargetLeachingFraction of
    /// 0.15 shows as 15.
    /// </summary>
    private ScenarioEditor Editor(Panel parent, string title, SalinityScenario s, bool enabled)
    {
        var e = new ScenarioEditor();
        var stack = new StackPanel();
        // Only B gets a compare check box, and its starting state is the enabled argument.
        if (title.StartsWith("Scenario B", System.StringComparison.Ordinal))
        {
            e.Enabled = new CheckBox { Content = "Compare with scenario B", IsChecked = enabled, Margin = new Thickness(0, 0, 0, 6) };
            stack.Children.Add(e.Enabled);
        }

        var g = CzFormGrid.Create();
        e.Source = new ComboBox();
        e.Source.Items.Add("Irrigation Design program");
        e.Source.Items.Add("Rule-based (refill + leaching)");
        e.Source.SelectedIndex = s.UseDesignProgram ? 0 : 1;
        CzFormGrid.AddControlRow(g, "Irrigation", e.Source);

        e.Lf = CzFormGrid.AddNumericRow(g, "Leaching fraction (rule-based)", "%",
                                        Num(s.TargetLeachingFraction * 100));

        e.Method = new ComboBox();
        foreach (string m in Methods) e.Method.Items.Add(m);
        // A method that is not found in Methods falls back to the first entry, the design-derived
        // choice.
        e.Method.SelectedItem = s.Method is not null && Methods.Contains(s.Method) ? s.Method : Methods[0];
        CzFormGrid.AddControlRow(g, "Method", e.Method);

        e.Blend = CzFormGrid.AddNumericRow(g, "Blend with fresher water", "%",
                                           Num(s.BlendShare * 100));
        e.BlendEc = CzFormGrid.AddNumericRow(g, "Fresher water EC", "dS/m", Num(s.BlendWaterEc));

        e.Leach = new CheckBox { Content = "Leaching irrigation each year", IsChecked = s.Leaching };
        CzFormGrid.AddControlRow(g, "Leaching", e.Leach);
        e.LeachMonth = new ComboBox();
        foreach (string m in MonthNames) e.LeachMonth.Items.Add(m);
        // LeachingMonth is one-based and is clamped to 1-12 before it becomes an index, so 0
        // selects the first month and 13 the last.
        e.LeachMonth.SelectedIndex = System.Math.Max(0, System.Math.Min(11, s.LeachingMonth - 1));
        CzFormGrid.AddControlRow(g, "Leaching month", e.LeachMonth);
        e.LeachEc = CzFormGrid.AddNumericRow(g, "Leaching water EC", "dS/m",
                                             s.LeachingWaterEc.HasValue ? Num(s.LeachingWaterEc.Value) : "",
                                             "blank = the irrigation water");
        e.Gypsum = CzFormGrid.AddNumericRow(g, "Gypsum", "t/ha", Num(s.GypsumTonsPerHa));
        e.GypsumEvery = CzFormGrid.AddNumericRow(g, "Gypsum every", "years", s.GypsumEveryYears.ToString(CultureInfo.InvariantCulture));

        stack.Children.Add(g);
        parent.Children.Add(CzGroup.Create(title, stack));
        return e;
    }

    /// <summary>
    /// Turns one editor back into a scenario and clamps every value: a leaching fraction typed as
    /// 120 becomes 90 and then 0.9, and "abc" gives the fallback 15, so 0.15. Percent fields are
    /// divided by 100 here, the inverse of Editor. The measurement dictionary is a fresh copy, but
    /// each zone's list is the same object that _measurements holds.
    /// </summary>
    private SalinityScenario Read(ScenarioEditor e, string name, int years, int runs) => new()
    {
        Name = name,
        UseDesignProgram = e.Source.SelectedIndex == 0,
        TargetLeachingFraction = Clamp(Parse(e.Lf.Text, 15), 0, 90) / 100,
        Method = e.Method.SelectedIndex <= 0 ? null : (string)e.Method.SelectedItem,
        BlendShare = Clamp(Parse(e.Blend.Text, 0), 0, 100) / 100,
        BlendWaterEc = System.Math.Max(0, Parse(e.BlendEc.Text, 0.5)),
        Leaching = e.Leach.IsChecked == true,
        LeachingMonth = e.LeachMonth.SelectedIndex + 1,
        LeachingWaterEc = string.IsNullOrWhiteSpace(e.LeachEc.Text) ? null : System.Math.Max(0, Parse(e.LeachEc.Text, 0)),
        GypsumTonsPerHa = System.Math.Max(0, Parse(e.Gypsum.Text, 0)),
        GypsumEveryYears = (int)Clamp(Parse(e.GypsumEvery.Text, 3), 1, 30),
        Years = years,
        Runs = runs,
        Measurements = new Dictionary<string, List<FieldMeasurement>>(_measurements, System.StringComparer.OrdinalIgnoreCase)
    };

    // ----- running --------------------------------------------------------------------------

    private void RunSimulation()
    {
        // Years are clamped to 1-30 and rainfall draws to 1-50, and both scenarios receive the
        // same two values.
        int years = (int)Clamp(Parse(_years.Text, 20), 1, 30);
        int runs = (int)Clamp(Parse(_runs.Text, 20), 1, 50);
        var a = Read(_a, "A", years, runs);
        // B is read only when its compare box is checked; otherwise null is passed in its place.
        var b = _b.Enabled.IsChecked == true ? Read(_b, "B", years, runs) : null;
        _status.Text = "Running...";
        // The wait cursor is set on the window and cleared in finally, whether the run succeeds or
        // throws.
        Cursor = Cursors.Wait;
        try
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var result = WelroViaHost.Current.RunSalinity(a, b);
            watch.Stop();
            // Show rewrites _status, so the elapsed time is appended after the summary it writes.
            Show(result);
            _status.Text += $" ({watch.Elapsed.TotalSeconds:0.0} s)";
        }
        catch (System.Exception ex)
        {
            // Any exception becomes a status message, and the previous result, if any, stays on
            // screen because Show is not called.
            _status.Text = "The simulation failed: " + ex.Message;
        }
        finally { Cursor = null; }
    }

    /// <summary>
    /// Stores the run, sets the verdict and the chips, rebuilds the group list and redraws; the
    /// slider is reset to the run's last year so the charts open at the end of the period.
    /// </summary>
    private void Show(SalinitySiteRun run)
    {
        _run = run;
        SetVerdict(Summarise(run));
        _year.Maximum = System.Math.Max(1, run.Scenario.Years);
        _year.Value = _year.Maximum;

        var view = new List<Row>();
        foreach (var u in run.Units)
        {
            // A skipped group gets a row with its skip reason in the Irrigation column and no
            // Unit, so selecting it clears the charts.
            if (u.Skipped is not null)
            {
                view.Add(new Row { Name = u.Name, Trees = u.PlantIds.Count.ToString(CultureInfo.InvariantCulture),
                                   Irrigation = u.Skipped });
                continue;
            }
            // Index of the final year; the list shows the last band of each series.
            int last = u.Result!.Ece.Count - 1;
            var band = u.Result.Ece[last];
            // The B counterpart is the first B group that shares at least one plant id with this
            // group, so groups are matched by trees, not by list position.
            var other = run.Compare?.Simulated.FirstOrDefault(x => x.PlantIds.Intersect(u.PlantIds).Any());
            double lag = u.Result.Median.Years[last].AgeLagYears;
            // With more than one rainfall run the ECe cell shows the median and the 10-90 range,
            // e.g. "4.2 (3.1-5.8)"; with a single run it shows only "4.2". A growth lag under 0.1
            // year shows as "-".
            view.Add(new Row
            {
                Unit = u,
                UnitB = other,
                Name = u.Name,
                Trees = u.PlantIds.Count.ToString(CultureInfo.InvariantCulture),
                Irrigation = u.Method + ", " + u.ScheduleSource,
                Ecw = Num(u.Input.Water?.EcwDsPerM ?? 0),
                Ece = u.Result.Runs > 1 ? $"{Num(band.P50)} ({Num(band.P10)}-{Num(band.P90)})" : Num(band.P50),
                Yield = Num(u.Result.Yield[last].P50 * 100, "0") + " %",
                Survival = Num(u.Result.Survival[last].P50 * 100, "0") + " %",
                Lag = lag >= 0.1 ? Num(lag) + " y" : "-",
                EceB = other is not null ? Num(other.Result!.Ece[last].P50) : "-"
            });
        }
        _groups.ItemsSource = view;

        // The status line counts the simulated groups against all groups and appends the run's
        // notes.
        int simulated = run.Simulated.Count();
        _status.Text = $"{simulated} of {run.Units.Count} groups simulated over {run.Scenario.Years} years"
                       + (run.Scenario.Runs > 1 ? $" x {run.Scenario.Runs} rainfall years" : "") + ". "
                       + string.Join(" ", run.Notes);
        // The metadata up top: the window period, the method, and whether there are two scenarios.
        ClearChips();
        // The period chip runs from StartYear to StartYear + Years - 1, so a start year S with 20
        // years reads S to S+19.
        AddChip($"{run.StartYear} – {run.StartYear + run.Scenario.Years - 1}", "clock");
        AddChip(run.Scenario.Runs > 1 ? $"{run.Scenario.Runs} rain years drawn" : "normal year repeated");
        AddChip($"{run.Units.Count} groups · species × zone × watering");
        if (run.Compare is not null) AddChip("A vs B");
        // Preselects the simulated group with the lowest final median yield, so the charts open on
        // the worst case. Setting the selection already redraws through SelectionChanged; the
        // explicit DrawAll also covers a selection that did not change.
        _groups.SelectedItem = view.Where(r => r.Unit is not null).OrderBy(r => r.Unit!.Result!.Yield.Last().P50).FirstOrDefault();
        DrawAll();
        // Leaves the Scenarios tab at index 0 for the next tab only when at least one group was
        // simulated, so a run with nothing simulated keeps the editors in view.
        if (_tabs is not null && simulated > 0) _tabs.SelectedIndex = 1;
    }

    private Row? Selected => _groups.SelectedItem as Row;

    // ----- the verdict ----------------------------------------------------------------------

    private static CzVerdictInfo Summarise(SalinitySiteRun run)
    {
        // The headline is built from the group with the lowest final median yield. When there is a
        // comparison and that group has a B match, A and B are compared with a 0.03 dead band;
        // otherwise survival is judged first, then yield, both against 0.9.
        var units = run.Simulated.ToList();
        // With nothing simulated, the first group's skip reason, if it has one, becomes the detail
        // text.
        if (units.Count == 0)
            return new CzVerdictInfo(CzVerdictKind.Warn, "Nothing could be simulated",
                                     run.Units.FirstOrDefault()?.Skipped
                                     ?? "Add the water test of each zone and the species' salt tolerance.");

        var worst = units.Select(u => (u, yield: u.Result!.Yield.Last().P50, alive: u.Result!.Survival.Last().P50))
                         .OrderBy(x => x.yield).First();
        int year = run.Scenario.Years;
        if (run.Compare is not null)
        {
            // Matches the worst A group to B by shared plant ids, as Show does; with no match the
            // code falls through to the single-scenario verdicts.
            var other = run.Compare.Simulated.FirstOrDefault(x => x.PlantIds.Intersect(worst.u.PlantIds).Any());
            if (other is not null)
            {
                double yieldB = other.Result!.Yield.Last().P50;
                // Detail lines for the other matched groups, e.g. "Zone 2: 85% -> 92%"; the P0
                // format prints the fractions as percentages.
                var rest = units.Where(u => u != worst.u)
                                .Select(u => (a: u, b: run.Compare.Simulated.FirstOrDefault(x => x.PlantIds.Intersect(u.PlantIds).Any())))
                                .Where(x => x.b is not null)
                                .Select(x => $"{x.a.Name}: {x.a.Result!.Yield.Last().P50:P0} -> {x.b!.Result!.Yield.Last().P50:P0}")
                                .ToList();
                string more = string.Concat($"Harvest in year {year}, {worst.u.Name}: A {worst.yield:P0}, B {yieldB:P0}.",
                                            rest.Count > 0 ? " " + string.Join(" · ", rest) + "." : "");
                // B counts as better only when its yield beats A's by more than 0.03. With A 0.62
                // and B 0.81, B is better, at least 0.5 and below 0.9, so the result is Warn with
                // the lift message; B 0.45 against A 0.30 gives the "helps, but" message.
                if (yieldB > worst.yield + 0.03)
                {
                    if (yieldB >= 0.5)
                        return new CzVerdictInfo(yieldB >= 0.9 ? CzVerdictKind.Ok : CzVerdictKind.Warn,
                            $"Scenario B lifts the harvest of {worst.u.Name} from {worst.yield:P0} to {yieldB:P0}", more);
                    return new CzVerdictInfo(CzVerdictKind.Warn,
                        "Scenario B helps, but salty water still costs " + worst.u.Name + " over half its harvest",
                        more + " Fresher or blended water matters more than extra leaching.");
                }
                // The same dead band in the other direction: A must beat B by more than 0.03,
                // otherwise the two are called about the same, and that verdict is Ok only when A
                // reaches 0.9.
                if (worst.yield > yieldB + 0.03)
                    return new CzVerdictInfo(CzVerdictKind.Warn, $"Scenario A does better than B for {worst.u.Name}", more);
                return new CzVerdictInfo(worst.yield >= 0.9 ? CzVerdictKind.Ok : CzVerdictKind.Warn,
                                         "Scenarios A and B end about the same for " + worst.u.Name, more);
            }
        }
        // Survival is checked before yield: a final median survival of 0.72 gives a Bad verdict
        // that reports 28 % of the trees at risk.
        if (worst.alive < 0.9)
            return new CzVerdictInfo(CzVerdictKind.Bad, $"Salt can kill {(1 - worst.alive):P0} of {worst.u.Name} within {year} years",
                                     "Wash the salt down (leaching irrigation), blend in better water, or choose a more tolerant species (scenario B).");
        // A yield of 0.84 with survival of at least 0.9 reports a 16 % cut in the harvest.
        if (worst.yield < 0.9)
            return new CzVerdictInfo(CzVerdictKind.Warn, $"Salt cuts the harvest of {worst.u.Name} by {1 - worst.yield:P0} in {year} years",
                                     "Try a leaching irrigation or another water in scenario B to compare.");
        return new CzVerdictInfo(CzVerdictKind.Ok, $"The salt stays under control for {year} years",
                                 "Every group keeps at least 90 % of its harvest.");
    }

    // ----- charts ---------------------------------------------------------------------------

    private void DrawAll()
    {
        // Guards against calls that arrive before the constructor has assigned these fields.
        if (_yearLabel is null || _eceChart is null || _facts is null) return;
        int year = (int)_year.Value;
        // The label shows the calendar year and the one-based index, so start year S with the
        // slider at 5 reads year S+4 followed by (5).
        _yearLabel.Text = _run is not null
            ? $"Year {_run.StartYear + year - 1} ({year})"
            : "Year";
        _eceChart.Children.Clear();
        _yieldChart.Children.Clear();
        _profile.Children.Clear();
        _legend.Children.Clear();
        _facts.Children.Clear();
        // The comparison table and the alerts depend only on _run and the year, so they are drawn
        // before the selection check; the charts below need a selected, simulated group.
        DrawCompareTable(year);
        DrawAlerts();
        var row = Selected;
        // With no selection, or a skipped group selected, the charts stay empty and the
        // first-alert card is cleared.
        if (row?.Unit is null) { _chartTitle.Text = string.Empty; _firstAlert.Child = null; _firstAlert.BorderThickness = new Thickness(0); return; }
        var u = row.Unit;
        var b = row.UnitB;

        _chartTitle.Text = u.Name + " · root-zone salt ECe, dS/m · band = 10–90 % of rain years";
        Key(ColorA, "A · " + Describe(_run!.Scenario, true));
        if (b is not null) Key(ColorB, "B · " + Describe(_run.Compare!.Scenario, false));

        // The top of the ECe axis is above both the highest P90 of A and B and 1.3 times the
        // threshold. With threshold 4 and highest P90 4.6, max(5.2, 4.6) = 5.2, which Nice rounds
        // up to 10.
        double max = Nice(System.Math.Max(u.Response.EceThreshold * 1.3,
                                          System.Math.Max(u.Result!.Ece.Max(x => x.P90), b?.Result!.Ece.Max(x => x.P90) ?? 0)));
        // Chart draws the threshold line and its label after the curves.
        Chart(_eceChart, max, "dS/m", year, _run.StartYear, plot =>
        {
            plot(u.Result.Ece, ColorA, true, false);
            if (b is not null) plot(b.Result!.Ece, ColorB, true, false);
        }, u.Response.EceThreshold, $"{u.SpeciesName} grows normally below {Num(u.Response.EceThreshold)}");

        // Yield and survival fractions are scaled by 100 for a 0-100 axis; only A's yield gets a
        // shaded 10-90 band, and the survival curves are dotted.
        Chart(_yieldChart, 100, "%", year, _run.StartYear, plot =>
        {
            plot(u.Result.Yield.Select(x => Scale(x, 100)).ToList(), ColorA, true, false);
            plot(u.Result.Survival.Select(x => Scale(x, 100)).ToList(), ColorA, false, true);
            if (b is not null)
            {
                plot(b.Result!.Yield.Select(x => Scale(x, 100)).ToList(), ColorB, false, false);
                plot(b.Result.Survival.Select(x => Scale(x, 100)).ToList(), ColorB, false, true);
            }
        });

        DrawProfile(u, year);

        // The selected year is clamped to the years available, so slider 20 with 15 simulated
        // years reads index 14.
        var y = u.Result.Median.Years[System.Math.Min(year, u.Result.Median.Years.Count) - 1];
        string facts =
            $"Year {year}, median rainfall: root-zone ECe {Num(y.EceRootZone)} dS/m (threshold {Num(u.Response.EceThreshold)}), " +
            $"irrigation {Num(y.IrrigationMm, "0")} mm (pumped {Num(y.PumpedMm, "0")}), " +
            $"leaching {Num(y.LeachingFraction * 100, "0")} %, ESP {Num(y.EspRootZone, "0")} %, " +
            $"survival {Num(y.Survival * 100, "0")} %"
            + (y.PhysiologicalAge is { } age ? $", trees grow like {Num(age, "0.#")}-year-olds" : "") + ".";
        // Wrap lets this sentence switch to right-to-left when its text is mostly Arabic.
        _facts.Children.Add(Wrap(CzText.Body(facts, true)));
        if (u.Result.Median.WaterQuality is { } q)
            _facts.Children.Add(Wrap(CzText.Hint(
                $"Water: ECw {Num(u.Input.Water?.EcwDsPerM ?? 0)} dS/m, FAO-29 restriction {q.Worst}" +
                (q.Sar is { } sar ? $", SAR {Num(sar)}" : ", no ion analysis") + ".", false)));
        // The first-alert card shows only the group's most severe alert, with the earliest year
        // breaking ties.
        var worstAlert = u.Alerts.OrderByDescending(a => a.Severity).ThenBy(a => a.Year).FirstOrDefault();
        _firstAlert.Child = null;
        _firstAlert.BorderThickness = new Thickness(0);
        // AlertCard builds a temporary card, and CopyCard moves its content into the fixed
        // _firstAlert border.
        if (worstAlert is not null)
            CopyCard(AlertCard(u, new[] { worstAlert }), _firstAlert);
    }

    /// <summary>Moves a rendered alert card into the comparison sheet while keeping its tinted background.</summary>
    private static void CopyCard(Border from, Border to)
    {
        // A WPF element can have only one parent, so the content is detached from the temporary
        // card before the target takes it.
        var content = from.Child;
        from.Child = null;
        to.Child = content;
        to.CornerRadius = from.CornerRadius;
        to.BorderThickness = from.BorderThickness;
        to.Padding = from.Padding;
        // The Tag set by AlertCard, "bad" or "warn", picks the danger or the warning brushes.
        to.SetResourceReference(Border.BackgroundProperty,
            (string)from.Tag! == "bad" ? "CZ.Brush.Danger100" : "CZ.Brush.Warning100");
        to.SetResourceReference(Border.BorderBrushProperty,
            (string)from.Tag! == "bad" ? "CZ.Brush.Danger600" : "CZ.Brush.Warning700");
    }

    /// <summary>
    /// Sums up a scenario as short phrases joined together, e.g. rule-based with 15 % leaching and
    /// drip gives "refill + 15 % leaching" and "drip". With nothing set it says "today's watering"
    /// for A and "same watering" for B.
    /// </summary>
    private static string Describe(SalinityScenario? s, bool isA)
    {
        if (s is null) return string.Empty;
        var parts = new List<string>();
        if (!s.UseDesignProgram) parts.Add("refill + " + Num(s.TargetLeachingFraction * 100, "0") + " % leaching");
        if (s.Method is not null) parts.Add(s.Method.Replace('_', ' '));
        if (s.Leaching)
            parts.Add(CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(System.Math.Max(1, System.Math.Min(12, s.LeachingMonth))) + " leaching"
                      + (s.LeachingWaterEc is { } le ? " with " + Num(le) + " dS/m water" : ""));
        if (s.BlendShare > 0) parts.Add($"blend {Num(s.BlendShare * 100, "0")} % of {Num(s.BlendWaterEc)} dS/m water");
        if (s.GypsumTonsPerHa > 0) parts.Add($"gypsum {Num(s.GypsumTonsPerHa)} t/ha every {s.GypsumEveryYears} y");
        // Each phrase is passed through Tr.T, and when Tr.Language is "ar" the phrases are joined
        // with an Arabic comma instead of ", ".
        return parts.Count > 0 ? string.Join(Tr.Language == "ar" ? "، " : ", ", parts.Select(Tr.T))
                               : isA ? "today's watering" : "same watering";
    }

    /// <summary>Both scenarios' end of the selected year, one row per group on a shared background.</summary>
    private void DrawCompareTable(int year)
    {
        // Header text with an optional coloured bullet that matches the scenario's curve colour.
        static TextBlock Head(string text, Color? dot)
        {
            var t = new TextBlock { FontSize = 12.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            if (dot is not null)
            {
                t.Inlines.Add(new Run("● ") { Foreground = new SolidColorBrush(dot.Value) });
            }
            t.Inlines.Add(new Run(text));
            return t;
        }

        // Without a run, the table is removed.
        if (_run is null) { _compareTable.Child = null; return; }
        bool two = _run.Compare is not null;
        var grid = new Grid();
        // The name column is 1.1 star and each scenario column 1 star, so with two scenarios the
        // name column takes about 35 % of the width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        if (two) grid.ColumnDefinitions.Add(new ColumnDefinition());
        int r = 0;
        grid.RowDefinitions.Add(new RowDefinition());
        // Cell places its content in row r, which it captures, so r must be incremented and a row
        // definition added before each data row's cells.
        void Cell(UIElement content, int col, bool head, bool last)
        {
            var b = new Border
            {
                Padding = new Thickness(12, 10, 12, 10),
                BorderThickness = new Thickness(0, 0, 0, last ? 0 : 1),
                Child = content
            };
            b.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");
            if (head) b.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.SurfaceSunken");
            Grid.SetRow(b, r);
            Grid.SetColumn(b, col);
            grid.Children.Add(b);
        }
        // Row 0 is the header: the calendar year and the year index, then one heading per
        // scenario.
        Cell(Head(_run.StartYear + year - 1 + " (year " + year + ")", null), 0, true, false);
        Cell(Head("A · " + Describe(_run.Scenario, true), ColorA), 1, true, false);
        if (two) Cell(Head("B · " + Describe(_run.Compare!.Scenario, false), ColorB), 2, true, false);

        var units = _run.Simulated.ToList();
        foreach (var u in units)
        {
            r++;
            grid.RowDefinitions.Add(new RowDefinition());
            // Only the last group's cells drop the bottom border, so the table ends on the frame's
            // own edge.
            bool last = u == units[^1];
            // Each side clamps the year to its own series length; j stays -1 when there is no B
            // match, and it is then not used.
            int i = System.Math.Min(year, u.Result!.Ece.Count) - 1;
            var other = two ? _run.Compare!.Simulated.FirstOrDefault(x => x.PlantIds.Intersect(u.PlantIds).Any()) : null;
            int j = other is null ? -1 : System.Math.Min(year, other.Result!.Ece.Count) - 1;

            var name = new StackPanel();
            name.Children.Add(new TextBlock { Text = u.ZoneName ?? u.Name, FontSize = 13,
                                              FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            var detail = new TextBlock { Text = $"{u.SpeciesName} ×{u.PlantIds.Count} · water {Num(u.Input.Water?.EcwDsPerM ?? 0)} dS/m",
                                         FontSize = 12, TextWrapping = TextWrapping.Wrap };
            detail.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
            name.Children.Add(detail);
            name.Cursor = Cursors.Hand;
            var unit = u;
            // Clicking a group name selects the matching row in the list, whose SelectionChanged
            // handler redraws the charts for that group.
            name.MouseLeftButtonUp += (s, e) => _groups.SelectedItem =
                ((_groups.ItemsSource as IEnumerable<Row>)?.FirstOrDefault(x => x.Unit == unit));  // show that group's curve
            Cell(name, 0, false, last);

            // Medians of the chosen year. Without a match the B values are NaN, and every
            // comparison with NaN is false, so neither side is marked better.
            double ece = u.Result.Ece[i].P50, yield = u.Result.Yield[i].P50, alive = u.Result.Survival[i].P50;
            // A side is marked better when its ECe is lower by more than 0.05 dS/m, or its yield
            // or survival higher by more than 0.005; yields of 0.812 and 0.805 differ by 0.007 and
            // mark the first.
            double eceB = other is not null ? other.Result!.Ece[j].P50 : double.NaN;
            double yieldB = other is not null ? other.Result!.Yield[j].P50 : double.NaN;
            double aliveB = other is not null ? other.Result!.Survival[j].P50 : double.NaN;
            // Better on a side is shown once, in bold green on that side.
            Cell(Values(u.Result.Ece[i], yield, alive,
                        other is not null && ece < eceB - 0.05,
                        other is not null && yield > yieldB + 0.005,
                        other is not null && alive > aliveB + 0.005), 1, false, last);
            // The B cell uses the same margins the other way round; a group with no B match shows
            // "not simulated".
            if (two)
                Cell(other is null ? CzText.Hint("not simulated", false)
                                  : Values(other.Result!.Ece[j], yieldB, aliveB,
                                           eceB < ece - 0.05,
                                           yieldB > yield + 0.005,
                                           aliveB > alive + 0.005), 2, false, last);
        }

        var table = new StackPanel();
        table.Children.Add(grid);
        // Without B, a hint under the table points to the Scenarios tab.
        if (!two)
        {
            var hint = CzText.Hint("Turn on scenario B in Scenarios to compare another water, leaching or gypsum.", false);
            hint.Margin = new Thickness(12, 0, 12, 10);
            table.Children.Add(hint);
        }
        var frame = new Border
        {
            CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), ClipToBounds = true, Child = table
        };
        frame.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");
        frame.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Surface");
        _compareTable.Child = frame;
    }

    /// <summary>The end-of-year figures in a fixed order, each in bold green where that side is better.</summary>
    private TextBlock Values(SalinityBand ece, double harvest, double alive, bool betterSalt, bool betterHarvest, bool betterAlive)
    {
        var t = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, LineHeight = 19 };
        // Labels are passed through Tr.T, while numbers are invariant-culture text; only the
        // number runs can be highlighted.
        Bit(Tr.T("Salt") + " ", false);
        Bit(Num(ece.P50) + " dS/m", betterSalt);
        // The 10-90 range is shown only when it is wider than 0.05 dS/m, so a result from a single
        // rainfall year shows the median alone.
        if (ece.P90 - ece.P10 > 0.05) Bit($" ({Num(ece.P10)}–{Num(ece.P90)})", false);
        t.Inlines.Add(new LineBreak());
        Bit(Tr.T("Harvest") + " ", false);
        Bit(Num(harvest * 100, "0") + " %", betterHarvest);
        Bit(" · " + Tr.T("alive") + " ", false);
        Bit(Num(alive * 100, "0") + " %", betterAlive);
        return t;

        // Bit appends one Run to t; runs marked good are semibold and use the Canopy700 brush.
        void Bit(string text, bool good)
        {
            var run = new Run(text);
            if (good)
            {
                run.FontWeight = FontWeights.SemiBold;
                run.SetResourceReference(TextElement.ForegroundProperty, "CZ.Brush.Canopy700");
            }
            t.Inlines.Add(run);
        }
    }

    /// <summary>
    /// Rebuilds the Alerts tab and its count badge from A's groups, then adds a Scenario B section
    /// for the B groups that have alerts; the badge counts A's alerts only.
    /// </summary>
    private void DrawAlerts()
    {
        _alerts.Children.Clear();
        int n = _run?.Simulated.Sum(u => u.Alerts.Count) ?? 0;
        _alertsCount.Text = n.ToString(CultureInfo.InvariantCulture);
        // The badge border collapses at zero, so the tab header shows only "Alerts".
        if (_alertsCount.Parent is UIElement badge) badge.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_run is null) return;
        // The no-alert sentence depends on A alone; B alerts can still follow it.
        if (n == 0)
            _alerts.Children.Add(CzText.Body("No alert: the salt stays below what the trees tolerate.", true));
        foreach (var u in _run.Simulated.Where(x => x.Alerts.Count > 0))
        {
            // A's alerts are ordered by severity, then year; B's below are ordered by severity
            // alone.
            var card = AlertCard(u, u.Alerts.OrderByDescending(a => a.Severity).ThenBy(a => a.Year).ToList());
            card.Margin = new Thickness(0, 0, 0, 10);
            _alerts.Children.Add(card);
        }

        var compare = _run.Compare?.Simulated.Where(x => x.Alerts.Count > 0).ToList();
        if (compare?.Count > 0)
        {
            var label = CzText.Label("Scenario B");
            label.Margin = new Thickness(0, 8, 0, 6);
            _alerts.Children.Add(label);
            foreach (var u in compare)
            {
                var card = AlertCard(u, u.Alerts.OrderByDescending(a => a.Severity).ToList());
                card.Margin = new Thickness(0, 0, 0, 10);
                _alerts.Children.Add(card);
            }
        }
    }

    /// <summary>
    /// Builds one card for a group that lists every line of every given alert. A severity of 3 or
    /// more anywhere in the list gives the whole card danger colours and tags it "bad" for
    /// CopyCard.
    /// </summary>
    private static Border AlertCard(SalinityUnit u, IList<SalinityAlert> alerts)
    {
        bool bad = alerts.Any(a => a.Severity >= 3);
        var stack = new StackPanel();
        var head = new DockPanel();
        var icon = CzIcons.Create("warning", 18);
        icon.Margin = new Thickness(0, 1, 10, 0);
        icon.VerticalAlignment = VerticalAlignment.Top;
        head.Children.Add(icon);
        var name = new TextBlock { Text = u.Name, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        name.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.Ink");
        head.Children.Add(name);
        stack.Children.Add(head);
        // Alert text is split on newlines and blank lines are dropped, so one alert can become
        // several indented paragraphs; a null text gives none.
        foreach (var a in alerts)
            foreach (string line in (a.Text ?? string.Empty).Split('\n').Where(l => l.Trim().Length > 0))
            {
                var text = new TextBlock { Text = line.Trim(), FontSize = 13, TextWrapping = TextWrapping.Wrap,
                                           Margin = new Thickness(28, 6, 0, 0) };
                text.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.Ink");
                stack.Children.Add(Wrap(text));
            }
        var meta = new TextBlock { Text = $"{u.PlantIds.Count} trees · {u.SpeciesName} · {u.ZoneName}", FontSize = 12,
                                   FontWeight = FontWeights.SemiBold, Margin = new Thickness(28, 8, 0, 0) };
        meta.SetResourceReference(TextBlock.ForegroundProperty, bad ? "CZ.Brush.Danger600" : "CZ.Brush.Warning700");
        stack.Children.Add(meta);

        var card = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 12, 14, 12),
            Tag = bad ? "bad" : "warn",
            Child = stack
        };
        card.SetResourceReference(Border.BackgroundProperty, bad ? "CZ.Brush.Danger100" : "CZ.Brush.Warning100");
        card.SetResourceReference(Border.BorderBrushProperty, bad ? "CZ.Brush.Danger600" : "CZ.Brush.Warning700");
        card.SetResourceReference(TextElement.ForegroundProperty, bad ? "CZ.Brush.Danger600" : "CZ.Brush.Warning700");
        return card;
    }

    /// <summary>Right-to-left paragraphs for Arabic prose inside the otherwise left-to-right report.</summary>
    private static TextBlock Wrap(TextBlock t)
    {
        t.TextWrapping = TextWrapping.Wrap;
        // Arabic characters are counted against Latin letters: with 10 Arabic and 24 Latin, 10 >
        // 24/3 = 8, so the block runs right to left. Integer division means 20 Latin letters need
        // at least 7 Arabic characters, and text without Arabic stays left to right.
        int arabic = Arabic.Matches(t.Text ?? string.Empty).Count;
        int latin = System.Text.RegularExpressions.Regex.Matches(t.Text ?? string.Empty, "[A-Za-z]").Count;
        t.FlowDirection = arabic > latin / 3 && arabic > 0 ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        t.TextAlignment = TextAlignment.Left;
        return t;
    }

    /// <summary>
    /// Compiled once and shared by every Wrap call; \p{IsArabic} matches characters of the Unicode
    /// Arabic block.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Arabic =
        new(@"\p{IsArabic}", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Multiplies all three percentiles by k and keeps the year, so a yield band of 0.8/0.9/0.95
    /// scaled by 100 becomes 80/90/95.
    /// </summary>
    private static SalinityBand Scale(SalinityBand b, double k) => new()
    {
        Year = b.Year, P10 = b.P10 * k, P50 = b.P50 * k, P90 = b.P90 * k
    };

    /// <summary>
    /// Adds one legend entry, a 16-by-3 colour bar with muted text; the right margin keeps the
    /// entries apart in the WrapPanel.
    /// </summary>
    private void Key(Color color, string text)
    {
        var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                     Margin = new Thickness(0, 2, 18, 2) };
        stack.Children.Add(new System.Windows.Shapes.Rectangle { Width = 16, Height = 3, Fill = new SolidColorBrush(color),
                                                                  Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        var t = new TextBlock { Text = text, FontSize = 12 };
        t.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
        stack.Children.Add(t);
        _legend.Children.Add(stack);
    }

    /// <summary>
    /// The callback that Chart hands to its draw action: band asks for the shaded P10-P90 area, and
    /// dotted for a dashed median line.
    /// </summary>
    private delegate void Plot(IList<SalinityBand> bands, Color color, bool band, bool dotted);

    // ----- the soil profile in one year ------------------------------------------------------

    private void DrawProfile(SalinityUnit u, int year)
    {
        // Draws one bar per soil layer for the median-rainfall year: a full-row bar when there is
        // no between-emitter series, else two half-height bars, wetted above dry. Width comes from
        // layout, so nothing is drawn until the canvas is at least 120 wide.
        double W = _profile.ActualWidth, H = _profile.Height;
        if (W < 120) return;
        var y = u.Result!.Median.Years[System.Math.Min(year, u.Result.Median.Years.Count) - 1];
        // Falls back to EceByLayer when there is no wetted series; the loop below expects these
        // arrays to hold at least one value per soil layer.
        double[] wetted = y.EceByLayerWetted ?? y.EceByLayer, dry = y.EceByLayerDry;
        var layers = u.Input.Soil.Layers;
        // The same axis rule as the ECe chart: at least 1.3 times the threshold, rounded up by
        // Nice.
        double max = Nice(System.Math.Max(u.Response.EceThreshold * 1.3,
                                          System.Math.Max(wetted.Max(), dry?.Max() ?? 0)));
        double left = 90, right = 20, top = 24, bottom = 20;
        var ink = new SolidColorBrush(Color.FromRgb(90, 96, 104));

        // Maps a value to x and caps it at max: with W 600 and max 10, a value of 5 lands at 90 +
        // 490 × 0.5 = 335.
        double X(double v) => left + (W - left - right) * System.Math.Min(1.0, v / max);

        // Bars keep at least 1 pixel of width and 2 of height so tiny values stay visible, and the
        // value label sits 4 pixels right of the bar's end.
        void Bar(double y0, double height, double v, Color color)
        {
            var bar = new System.Windows.Shapes.Rectangle
            {
                Width = System.Math.Max(1, X(v) - left),
                Height = System.Math.Max(2, height),
                Fill = new SolidColorBrush(color)
            };
            Canvas.SetLeft(bar, left);
            Canvas.SetTop(bar, y0);
            _profile.Children.Add(bar);
            var label = new TextBlock { Text = Num(v), FontSize = 10, Foreground = ink };
            Canvas.SetLeft(label, X(v) + 4);
            Canvas.SetTop(label, y0 + height / 2 - 7);
            _profile.Children.Add(label);
        }

        // Rows share the plot height equally, whatever the layer thickness: 286 pixels over 4
        // layers gives 71.5 each, split into two bars 29.75 pixels tall when a dry series exists.
        double row = (H - top - bottom) / layers.Count;
        double cumulative = 0;
        for (int i = 0; i < layers.Count; i++)
        {
            double y0 = top + i * row;
            // Depth labels add up the thicknesses in metres and print centimetres, so layers of
            // 0.3 and 0.45 m read 0-30 cm and 30-75 cm.
            var depth = new TextBlock { Text = $"{cumulative * 100:0}-{(cumulative + layers[i].ThicknessM) * 100:0} cm",
                                        FontSize = 11, Foreground = ink };
            Canvas.SetLeft(depth, 6);
            Canvas.SetTop(depth, y0 + row / 2 - 8);
            _profile.Children.Add(depth);
            cumulative += layers[i].ThicknessM;

            // Blue: under the emitters.
            Bar(y0 + 4, (dry is not null ? row / 2 : row) - 6, wetted[i], Color.FromRgb(21, 101, 192));
            // Brown: between the emitters - the part of the root zone they do not wet.
            if (dry is not null)
                Bar(y0 + row / 2 + 1, row / 2 - 6, dry[i], Color.FromRgb(176, 136, 60));
        }

        // A dashed vertical line marks the threshold; because X caps values, a threshold above max
        // is drawn at the right edge.
        double xThreshold = X(u.Response.EceThreshold);
        _profile.Children.Add(new Line { X1 = xThreshold, X2 = xThreshold, Y1 = top - 6, Y2 = H - bottom,
                                         Stroke = System.Windows.Media.Brushes.Firebrick,
                                         StrokeDashArray = new DoubleCollection { 5, 3 } });
        // The legend gives the wetted share of the ground only in the two-compartment case.
        var legend = new TextBlock
        {
            Text = dry is not null
                ? $"blue: under the emitters ({Num(u.Result.Median.WettedFraction * 100, "0")} % of the ground) - " +
                  $"brown: between them - red: threshold {Num(u.Response.EceThreshold)} dS/m"
                : "one compartment (wetted everywhere) - red: threshold " + Num(u.Response.EceThreshold) + " dS/m",
            FontSize = 11, Foreground = ink
        };
        Canvas.SetLeft(legend, left);
        Canvas.SetTop(legend, 2);
        _profile.Children.Add(legend);
    }

    // ----- maps ------------------------------------------------------------------------------

    private void DrawMap(bool yieldLoss)
    {
        // Asks the host for a map of the selected year, passed as a zero-based index, and opens
        // the returned file; a null path, including a null host, is reported instead of opened.
        if (_run is null) { _status.Text = "Run the simulation first."; return; }
        try
        {
            string? path = WelroViaHost.Current?.ExportSalinityMap(_run, (int)_year.Value - 1, yieldLoss);
            if (path is null) { _status.Text = "No map: nothing simulated, or this program does not draw maps yet."; return; }
            _status.Text = "Map saved: " + path + " (also kept for Export 3D).";
            // UseShellExecute lets the operating system pick the program for the file's type.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (System.Exception ex) { _status.Text = "The map failed: " + ex.Message; }
    }

    // ----- measurements ----------------------------------------------------------------------

    private void AddMeasurement()
    {
        // Stores a measured ECe under the selected group's soil zone id; nothing is recomputed
        // now, and Read copies it into the scenarios on the next run.
        var row = Selected;
        // Skipped rows and groups without a zone id cannot take a measurement.
        if (row?.Unit?.ZoneId is null)
        {
            _status.Text = "Select a simulated group first (its soil zone gets the measurement).";
            return;
        }
        // -1 stands for blank or unreadable input, while zero is accepted.
        double ece = Parse(_measureEce.Text, -1);
        if (ece < 0) { _status.Text = "Enter the measured ECe in dS/m."; return; }
        // The first measurement for a zone creates its list and later ones are appended, so
        // repeated dates are kept side by side.
        if (!_measurements.TryGetValue(row.Unit.ZoneId, out var list))
            _measurements[row.Unit.ZoneId] = list = new List<FieldMeasurement>();
        // The year is clamped to 1-30 like the run length, and the month is the combo index plus
        // one.
        list.Add(new FieldMeasurement
        {
            Year = (int)Clamp(Parse(_measureYear.Text, 1), 1, 30),
            Month = _measureMonth.SelectedIndex + 1,
            RootZoneEce = ece
        });
        ShowMeasurements();
        _status.Text = "Measurement added - run the simulation again to use it.";
    }

    /// <summary>
    /// Lists every stored measurement, one per line, e.g. "Zone 1: 3.5 dS/m, year 2, March". The
    /// zone is named by the first unit of the last run with that zone id, or by the id itself.
    /// </summary>
    private void ShowMeasurements()
    {
        var names = _run?.Units
            .Where(u => u.ZoneId is not null)
            .GroupBy(u => u.ZoneId!)
            .ToDictionary(g => g.Key, g => g.First().ZoneName) ?? new Dictionary<string, string>();
        _measureList.Text = _measurements.Count == 0
            ? "No measurement entered."
            : string.Join("\n", _measurements.SelectMany(kv => kv.Value.Select(m =>
                $"{(names.TryGetValue(kv.Key, out var n) ? n : kv.Key)}: {Num(m.RootZoneEce ?? 0)} dS/m, " +
                $"year {m.Year}, {MonthNames[m.Month - 1]}")));
    }

    // ----- canvas helpers ---------------------------------------------------------------------

    private static void Chart(Canvas canvas, double max, string unit, int year, int startYear, System.Action<Plot> draw,
                              double? threshold = null, string? thresholdLabel = null)
    {
        // Draws a line chart with four grid intervals, the curves from draw, an optional dashed
        // threshold, a dotted marker at the selected year and year labels along the bottom; the
        // fixed margins leave room for the axis text.
        double W = canvas.ActualWidth, H = canvas.Height, left = 44, right = 10, top = 10, bottom = 22;
        // ActualWidth is 0 before layout, so early calls draw nothing and the SizeChanged handlers
        // redraw once the canvas has a size.
        if (W < 80) return;
        // Theme brushes are looked up from the canvas, with fixed colours when a resource is
        // missing.
        var gray = (Brush?)canvas.TryFindResource("CZ.Brush.InkMuted") ?? new SolidColorBrush(Color.FromRgb(120, 124, 116));
        var line = (Brush?)canvas.TryFindResource("CZ.Brush.Border") ?? new SolidColorBrush(Color.FromRgb(232, 232, 226));
        var red = (Brush?)canvas.TryFindResource("CZ.Brush.Danger600") ?? System.Windows.Media.Brushes.Firebrick;

        // Y clamps to 0..max and flips the axis: with H 240 the plot spans 10 to 218, so 0 maps to
        // 218 and max to 10.
        double Y(double v) => top + (H - top - bottom) * (1 - System.Math.Max(0, System.Math.Min(max, v)) / max);
        for (int i = 0; i <= 4; i++)
        {
            double v = max * i / 4;
            canvas.Children.Add(new Line { X1 = left, X2 = W - right, Y1 = Y(v), Y2 = Y(v), Stroke = line, StrokeThickness = 1 });
            // Grid labels drop decimals once max is 20 or more; with max 10 the ticks read 0, 2.5,
            // 5, 7.5 and 10.
            var t = new TextBlock { Text = Num(v, max >= 20 ? "0" : "0.#"), FontSize = 10, Foreground = gray };
            Canvas.SetLeft(t, 4);
            Canvas.SetTop(t, Y(v) - 7);
            canvas.Children.Add(t);
        }

        int count = 0;
        // The first plot call sets X and each later call rebuilds it from its own series length;
        // if draw plots nothing, X stays null and the rest of the chart is skipped.
        System.Func<int, double>? X = null;
        void Draw(IList<SalinityBand> bands, Color color, bool band, bool dotted)
        {
            count = bands.Count;
            // Points spread evenly over the plot width: 20 points on a 600-wide canvas run from 44
            // to 590, and a single point is centred.
            X = i => left + (W - left - right) * (count <= 1 ? 0.5 : (double)i / (count - 1));
            // The shaded band, filled at alpha 45 of 255, is drawn only when some year has a real
            // spread, so a single-rainfall-year run shows just the median line.
            if (band && bands.Any(b => b.P90 - b.P10 > 1e-9))
            {
                var area = new System.Windows.Shapes.Polygon
                { Fill = new SolidColorBrush(Color.FromArgb(45, color.R, color.G, color.B)) };
                // The top edge runs along P90 from left to right, then back along P10, so the
                // points form one closed outline.
                for (int i = 0; i < count; i++) area.Points.Add(new System.Windows.Point(X(i), Y(bands[i].P90)));
                for (int i = count - 1; i >= 0; i--) area.Points.Add(new System.Windows.Point(X(i), Y(bands[i].P10)));
                canvas.Children.Add(area);
            }
            var curve = new Polyline { Stroke = new SolidColorBrush(color), StrokeThickness = 2 };
            if (dotted) curve.StrokeDashArray = new DoubleCollection { 1, 2 };
            for (int i = 0; i < count; i++) curve.Points.Add(new System.Windows.Point(X(i), Y(bands[i].P50)));
            canvas.Children.Add(curve);
        }
        draw(Draw);

        if (X is null) return;
        if (threshold is { } limit)
        {
            var t = new Line { X1 = left, X2 = W - right, Y1 = Y(limit), Y2 = Y(limit), Stroke = red,
                               StrokeThickness = 1.2, StrokeDashArray = new DoubleCollection { 5, 3 } };
            canvas.Children.Add(t);
            if (!string.IsNullOrEmpty(thresholdLabel))
            {
                var label = new TextBlock { Text = thresholdLabel, FontSize = 10.5, Foreground = red };
                // Measuring gives the label's width before layout, so it can be right-aligned
                // against the plot's edge.
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(label, W - right - label.DesiredSize.Width - 4);
                Canvas.SetTop(label, Y(limit) + 2);
                canvas.Children.Add(label);
            }
        }

        // The selected year is clamped to the series, so year 25 on a 20-point series marks index
        // 19.
        double xYear = X((System.Math.Max(0, System.Math.Min(count - 1, year - 1))));
        canvas.Children.Add(new Line { X1 = xYear, X2 = xYear, Y1 = top, Y2 = H - bottom, Stroke = gray,
                                       StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 2, 2 } });
        var axis = new TextBlock { Text = unit, FontSize = 10, Foreground = gray };
        Canvas.SetLeft(axis, left + 4);
        Canvas.SetTop(axis, top);
        canvas.Children.Add(axis);
        // Year labels thin out on long series: 20 points give step 5, with labels at indexes 0, 5,
        // 10 and 15 and at the last one, 19.
        int step = count > 12 ? 5 : count > 6 ? 2 : 1;
        for (int i = 0; i < count; i++)
            if (i % step == 0 || i == count - 1)
            {
                var t = new TextBlock { Text = (startYear + i).ToString(CultureInfo.InvariantCulture), FontSize = 10, Foreground = gray };
                Canvas.SetLeft(t, X(i) - 12);
                Canvas.SetTop(t, H - bottom + 4);
                canvas.Children.Add(t);
            }
    }

    /// <summary>
    /// Rounds up to 1, 2, 2.5, 5 or 10 times a power of ten: 3.7 gives 5, 12 gives 20 and 0.46
    /// gives 0.5; zero or negative input gives 1.
    /// </summary>
    private static double Nice(double v)
    {
        if (v <= 0) return 1;
        double magnitude = System.Math.Pow(10, System.Math.Floor(System.Math.Log10(v)));
        foreach (double multiple in new[] { 1, 2, 2.5, 5, 10 })
            if (multiple * magnitude >= v) return multiple * magnitude;
        return 10 * magnitude;
    }

    /// <summary>
    /// Accepts a comma or a point as the decimal separator by turning commas into points before an
    /// invariant-culture parse, so " 1,5 " gives 1.5; null, blank or unreadable text gives the
    /// fallback.
    /// </summary>
    private static double Parse(string? text, double fallback)
        => double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : fallback;
    private static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;
    /// <summary>
    /// Formats with the invariant culture and at most one decimal by default, so 4.26 gives "4.3"
    /// and 4.0 gives "4".
    /// </summary>
    private static string Num(double v, string format = "0.#") => v.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// One list-view line: the string properties are what the GridView columns bind to, while Unit
    /// and UnitB carry the A group and its matched B group for drawing; Unit is null for skipped
    /// groups.
    /// </summary>
    private sealed class Row
    {
        public SalinityUnit? Unit { get; set; }
        public SalinityUnit? UnitB { get; set; }
        public string Name { get; set; } = "";
        public string Trees { get; set; } = "";
        public string Irrigation { get; set; } = "";
        public string Ecw { get; set; } = "";
        public string Ece { get; set; } = "";
        public string Yield { get; set; } = "";
        public string Survival { get; set; } = "";
        public string Lag { get; set; } = "";
        public string EceB { get; set; } = "";
    }
}
