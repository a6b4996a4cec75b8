/*
 * Builds a WPF results sheet for one tolerance run: header chips, a one-sentence verdict, class
 * counts, a plant-by-factor table with a side explainer, and tabs for per-factor counts and notes.
 * Populate rebuilds all of it from _run. The constructor calls it once, and Rerun calls it again
 * after swapping in a new run. Controls that live for the whole window (search box, row stack,
 * explainer, map combo, shock panel) are created once and detached from their previous parent
 * before each rebuild re-adds them. RefreshTable redraws the rows from the filter fields and
 * _selected, and a row click updates the selection, redraws the table, fills the explainer and
 * reports the plant's instance id. Map, refresh, export and close actions go through the optional
 * ModelView callbacks and the host object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using RevitLandscapePlugin.Core.Tolerance;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI;

/// <summary>
/// Tolerance analysis results: a verdict banner with the plain-words summary,
/// a class-stat strip, and the factor-x-plant table in a card. A plant's "why"
/// is never a tooltip; it fills a side panel: a plant is selected (highlighted
/// row) and the panel explains, per factor, its rating.
/// </summary>
public sealed class ToleranceAnalysisResultsWindow : CzResultsSheet
{
    /// <summary>
    /// Column widths for the table grids. FactorWidth is used only for a single-factor column that
    /// comes from an opened group, and GroupWidth for every other factor column.
    /// </summary>
    private const double PlantWidth = 210, OverallWidth = 104, GroupWidth = 104, FactorWidth = 100;
    /// <summary>
    /// Not readonly because Rerun replaces it. Every builder and count in the sheet reads the run
    /// through this field.
    /// </summary>
    private ToleranceRun _run;
    /// <summary>
    /// Optional model link. Every use goes through a null-conditional call, so a missing callback
    /// hides or skips its feature instead of failing.
    /// </summary>
    private readonly ModelView? _model;
    /// <summary>
    /// Set by the first call to ClearHighlightAndRevertColors, so the model's Close callback runs
    /// at most once.
    /// </summary>
    private bool _highlightCleared;
    /// <summary>
    /// Created once and moved into each rebuilt toolbar. It is shown only when the model offers a
    /// Highlight callback.
    /// </summary>
    private readonly ComboBox _mapCombo;
    /// <summary>
    /// Tag of the chosen map item. Empty means the overall (worst factor) map. It is kept so
    /// PopulateMapCombo can reselect the same map after a rerun.
    /// </summary>
    private string _currentMapKey = string.Empty;
    /// <summary>
    /// Shown or hidden by UpdateOutdatedBanner according to ToleranceAnalysisService.IsOutdated for
    /// the current run.
    /// </summary>
    private readonly TextBlock _outdatedBanner;
    /// <summary>
    /// Text part of the thermal shock note, rewritten by PopulateThermalShock on each rebuild.
    /// </summary>
    private readonly TextBlock _shockText;

    /// <summary>
    /// Holds the shock text, the mitigation hint and the tool buttons. BuildNotesTab moves it into
    /// the Notes tab only when it is visible.
    /// </summary>
    private readonly StackPanel _shockPanel = new();

    /// <summary>A plain-words label for a tolerance factor key, for verdict sentences.</summary>
    private static string Plain(string key) => key switch
    {
        "water_salinity" => "salty water",
        "soil_salinity" => "salty soil",
        "soil_ph" => "the soil pH",
        "soil_type" => "the soil type",
        "soil_depth" => "shallow soil",
        "drainage" => "poor drainage",
        "compaction" => "compacted soil",
        "light" => "too little sun",
        "temp_min" => "winter cold",
        "temp_max" => "summer heat",
        "thermal_shock" => "day and night swings",
        "humidity" => "the air humidity",
        "chilling" => "too little winter chill",
        _ => key.Replace('_', ' '),
    };

    /// <summary>A plant's worst-rated factor key (highest level, stable name order), for the verdict.</summary>
    private static string WorstFactor(ToleranceResult r) =>
        r.PerFactor.Where(kv => kv.Value != ToleranceLevel.NoData)
            .OrderByDescending(kv => (int)kv.Value).Select(kv => kv.Key).FirstOrDefault();
    /// <summary>The verdict at the top of the sheet: what to do with this site, in one sentence</summary>
    public static CzVerdictInfo Summarise(ToleranceRun run)
    {
        // Plants whose overall rating is Red. This count picks the tail sentence and makes the
        // verdict Bad rather than Warn.
        int dead = run.Rows.Count(r => r.Result.Overall == ToleranceLevel.Red);
        // Plants rated Yellow or Green overall. They are counted as suiting the site in the head
        // sentence.
        int okOrBetter = run.Rows.Count(r => r.Result.Overall is ToleranceLevel.Green or ToleranceLevel.Yellow);
        // Factors that no row could rate, mapped to what each one needs. The Rows.Count > 0 check
        // matters because All on an empty list is true, which would report every factor as
        // missing. Distinct keeps two factors with the same need from being named twice.
        var why = run.Factors.Where(f => run.Rows.Count > 0 && run.Rows.All(r => r.Result.LevelOf(f.Key) == ToleranceLevel.NoData))
            .Select(f => ToleranceExplainer.NeedOf(f.Key)).Distinct().ToList();
        // The needs are joined with " and ", and a leading "No " becomes "no " because the text
        // sits mid-sentence. Without any unrated factor this stays empty, so it adds nothing to
        // either sentence.
        string gaps = why.Count == 0 ? string.Empty
            : " Some factors can't be rated yet: " + string.Join(" and ", why.Select(m => m.Replace("No ", "no "))) + ".";

        // Group the SAD plants by species, worst species first. A list of every plant names every name; the
        // verdict names the problem, with the counts.
        var sad = run.Rows.Where(r => r.Result.Overall is ToleranceLevel.Red or ToleranceLevel.Orange)
            .GroupBy(r => r.SpeciesName).OrderByDescending(g => g.Max(r => (int)r.Result.Overall)).ThenByDescending(g => g.Count()).ToList();
        // No Red or Orange plant gives an Ok verdict. The subtitle is the gaps note when there is
        // one, otherwise the all-within-range line.
        if (sad.Count == 0)
        {
            return new CzVerdictInfo(CzVerdictKind.Ok, "Every plant suits this site",
                gaps.Length > 0 ? gaps.Trim() : "Soil, water, salt, temperature and sun are all within their range.");
        }

        // The first group is the species with the worst level among its plants, and the larger
        // group wins a tie.
        var worst = sad[0];
        // Picks the factor that is worst most often across that species' plants. Plants with no
        // rated factor give null and are skipped. Example: worst factors soil_ph, soil_ph, light
        // give soil_ph.
        string cause = worst.Select(r => WorstFactor(r.Result)).Where(k => k != null)
                .GroupBy(k => k).OrderByDescending(g => g.Count()).First().Key!;
        // One Red plant in the group makes the sentence "beyond survival" instead of "stressed".
        bool anyRed = worst.Any(r => r.Result.Overall == ToleranceLevel.Red);
        // A single plant is named by its label, and a group as "the N species". Example: 4 plants
        // of a species give "the 4 " followed by the species name.
        string noun = worst.Count() == 1 ? worst.First().Label : $"the {worst.Count()} {worst.Key}";
        // Example: 5 suitable plants, a group of 2 with a Red plant and cause temp_min read "5
        // plants suit the site. The 2 … are beyond survival because of winter cold." The first
        // character of the noun is upper-cased because it may start the sentence.
        string head = (okOrBetter > 0 ? $"{okOrBetter} plants suit the site. " : string.Empty)
            + (char.ToUpperInvariant(noun[0]) + noun[1..])
            + (anyRed ? $" {(worst.Count() == 1 ? "is" : "are")} beyond survival because of {Plain(cause)}."
                : $" {(worst.Count() == 1 ? "is" : "are")} stressed by {Plain(cause)}.");
        // The remaining problem groups are summed. Example: groups of 2, 3 and 1 after the worst
        // give " 4 more elsewhere."
        if (sad.Count > 1) head += $" {sad.Skip(1).Sum(g => g.Count())} more elsewhere.";
        // The tail reports the Red count with singular or plural wording, then appends the
        // unrated-factor note.
        string tail = (dead == 0 ? "No plant is beyond its survival limit." : $"{dead} plant{(dead == 1 ? " is" : "s are")} beyond their survival limit.") + gaps;
        // Bad when any plant is Red overall. Otherwise the problems are Orange only, which gives
        // Warn.
        return new CzVerdictInfo(dead > 0 ? CzVerdictKind.Bad : CzVerdictKind.Warn, head, tail);
    }

    /// <summary>
    /// Contents of the "Factors explained" tab, rebuilt by BuildFactorsTab.
    /// </summary>
    private readonly StackPanel _factorsPanel = new();

    /// <summary>
    /// Rows of the table, refilled by RefreshTable. TableCard moves this stack into each new
    /// ScrollViewer.
    /// </summary>
    private readonly StackPanel _rows = new();
    /// <summary>
    /// Side card for the selected plant. Populate places it in the layout and ShowExplainer
    /// replaces its child.
    /// </summary>
    private readonly Border _explainer = new();
    /// <summary>
    /// Its text filters rows by plant label or species name, case-insensitively, in RefreshTable.
    /// </summary>
    private readonly TextBox _search = new();
    private readonly HashSet<string> _openGroups = new(); // factor groups the user opened
    /// <summary>
    /// A species with no entry here shows three rows.
    /// </summary>
    private readonly Dictionary<string, int> _shown = new(); // by species table: rows shown per species
    /// <summary>
    /// Contents of the Notes tab, rebuilt by BuildNotesTab.
    /// </summary>
    private readonly StackPanel _notesPanel = new();
    /// <summary>
    /// Species whose plant rows are hidden under their group row. Clicking the group row toggles
    /// membership.
    /// </summary>
    private readonly HashSet<string> _collapsedSpecies = new();
    /// <summary>
    /// Starts on, so the table groups plants under species headers until the toggle turns it off.
    /// </summary>
    private bool _bySpecies = true;
    /// <summary>
    /// When on, RefreshTable keeps only plants rated Orange or worse overall.
    /// </summary>
    private bool _problemsOnly;
    /// <summary>
    /// Compared by reference in PlantRow to highlight a row. Populate chooses it again from the
    /// current run's rows.
    /// </summary>
    private ToleranceRow _selected;
    /// <summary>
    /// Number of entries in the Notes tab, shown as the tab's badge.
    /// </summary>
    private int _notesCount;

    /// <summary>
    /// A new grid is made on each Populate. Its SizeChanged handler switches between side-by-side
    /// and stacked layouts.
    /// </summary>
    private Grid _layout;
    /// <summary>
    /// Creates the window-long controls and wires the buttons, then builds everything else through
    /// Populate.
    /// </summary>
    public ToleranceAnalysisResultsWindow(ToleranceRun run, ModelView? model = null)
        : base("Tolerance analysis results", 200, 220, CzDialogSize.Large)
    {
        MapLayer = "tolerance";
        _run = run; _model = model;
        // Clearing runs when the window closes, so the model's map colours are reverted even if
        // the user closes with the title bar.
        Closing += (_, _) => ClearHighlightAndRevertColors();
        // The outdated check runs each time the window is activated, so edits made in the model
        // while the sheet was in the background show once the user returns.
        Activated += (_, _) => UpdateOutdatedBanner();

        // The banner starts collapsed. UpdateOutdatedBanner shows it when the run no longer
        // matches the model.
        _outdatedBanner = CzText.Hint(
            "Results outdated - plants, zones, climate or structures changed since this run. Click Re-run.",
            wrap: true);
        _outdatedBanner.Visibility = Visibility.Collapsed;

        _mapCombo = new ComboBox { MinWidth = 220, Margin = new Thickness(8, 0, 0, 0) };

        // An empty body text that PopulateThermalShock fills in.
        _shockText = CzText.Body(string.Empty, wrap: true);
        _shockText.TextWrapping = TextWrapping.Wrap;
        _shockPanel.Children.Add(_shockText);
        _shockPanel.Children.Add(CzText.Hint(
            "Ways to soften the day/night swing: a windbreak hedge cuts the night radiation loss and the wind chill; "
            + "a shade net lowers the day peak; a greenhouse holds the air between its setpoints; mulch (5-10 cm) buffers the root zone.",
            false));
        var shockTools = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // Each tuple holds the button label and the pulldown and button names passed to the host's
        // OpenTool under "Place".
        foreach (var (label, pulldown, button) in new[]
                 {
                     ("Windbreak: Place Hedge Rows", "PlaceAreasRows", "PlaceHedgeRows"),
                     ("Place Shade Structure", "PlaceStructures", "PlaceShadeStructure"),
                     ("Place Greenhouse", "PlaceStructures", "PlaceGreenhouse"),
                 })
        {
            // Locals captured by the click handler, so each button opens its own tool.
            var label_ = label; var (pd, bt) = (pulldown, button);
            var b = CzButtons.Secondary(label_);
            b.Margin = new Thickness(0, 0, 8, 0);
            b.Click += (_, _) => OpenTool(pd, bt, label_);
            shockTools.Children.Add(b);
        }
        _shockPanel.Children.Add(shockTools);

        var showMap = CzButtons.Secondary("Show map in model");
        showMap.Click += (_, _) => ShowMapView();
        // The map button appears only when the model can switch to a map view.
        showMap.Visibility = _model?.ShowMapView != null ? Visibility.Visible : Visibility.Collapsed;
        var rerun = CzButtons.Secondary("Re-run");
        rerun.Click += (_, _) => Rerun();
        var export = CzButtons.Secondary("Export report (HTML + maps)");
        export.Click += (_, _) => ExportReport();
        var csv = CzButtons.Secondary("Export CSV");
        csv.Click += (_, _) => ExportCsv();
        var close = CzButtons.Primary("Close");
        close.Click += (_, _) => Close();
        // The buttons go to the base sheet's button row in this order, with Close as the primary
        // action.
        AddButtonRow(showMap, rerun, export, csv, close);

        // Populate is the only builder of the sheet's content. Rerun calls it again.
        Populate();
    }

    /// <summary>
    /// Asks the host for the top-level window this sheet should be owned by.
    /// </summary>
    public void SetOwnerToHostWindow() => WelroViaHost.Current?.OwnWindow(this);

    /// <summary>
    /// Rebuilds the whole sheet from _run. The notes tab is built before the tabs are added so its
    /// count is known. The selection is chosen before RefreshTable so the selected row is drawn
    /// highlighted.
    /// </summary>
    private void Populate()
    {
        // Clears the sheet and chips left by any previous Populate, so a rerun does not stack a
        // second copy.
        ClearSheet();
        ClearChips();
        AddYearChip(_run.AnalysisYearOffset);
        AddChip($"{_run.Factors.Count} factors per tree", null, false);
        if (_run.IncludedTreeShade) AddChip("Shade from the light engine", "light", false);
        // The chip is tinted only when the run is up to date.
        AddChip(ToleranceAnalysisService.IsOutdated(_run) ? "Out of date" : "Up to date", "check", !ToleranceAnalysisService.IsOutdated(_run));
        AddSummary(_outdatedBanner, 0);

        // the verdict: what to do with this site, in one sentence
        SetVerdict(Summarise(_run));

        // Counts factors that at least one plant could rate. Example: 13 factors with 10 rated
        // give "of 13" and "3 need data".
        int planted = _run.Factors.Count(f => _run.Rows.Any(r => r.Result.LevelOf(f.Key) != ToleranceLevel.NoData));
        // One stat per rating class from ClassCount, then the rated-factor count, all formatted
        // with the invariant culture.
        SetStats(
            new CzStatV2(ClassCount(ToleranceLevel.Green).ToString(CultureInfo.InvariantCulture), "Green · optimal"),
            new CzStatV2(ClassCount(ToleranceLevel.Yellow).ToString(CultureInfo.InvariantCulture), "Yellow · tolerated"),
            new CzStatV2(ClassCount(ToleranceLevel.Orange).ToString(CultureInfo.InvariantCulture), "Orange · stressed"),
            new CzStatV2(ClassCount(ToleranceLevel.Red).ToString(CultureInfo.InvariantCulture), "Red · beyond survival"),
            new CzStatV2(planted.ToString(CultureInfo.InvariantCulture), "factors rated", $"of {_run.Factors.Count}",
                planted < _run.Factors.Count ? $"{_run.Factors.Count - planted} need data" : "all rated"));

        // Three columns: the table, a 14-unit gap and a 300-unit explainer. The table stays in
        // column 0, row 0.
        _layout = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        _layout.ColumnDefinitions.Add(new ColumnDefinition());
        _layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        _layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        _layout.Children.Add(TableCard());
        // The explainer is styled here, on every Populate, with theme brushes bound by resource
        // reference.
        Grid.SetColumn(_explainer, 2);
        _explainer.CornerRadius = new CornerRadius(12);
        _explainer.BorderThickness = new Thickness(1);
        _explainer.Padding = new Thickness(14, 12, 14, 12);
        _explainer.VerticalAlignment = VerticalAlignment.Top;
        _explainer.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");
        _explainer.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Surface");
        // The explainer may currently be in a previous Populate call's layout. Detach it
        // before re-parenting; otherwise both the old _layout and the new one reference the same child.
        if (_explainer.Parent is Panel oldParent) { oldParent.Children.Remove(_explainer); }
        _layout.Children.Add(_explainer);
        // The second row is used only in the stacked layout, where the explainer moves below the
        // table.
        _layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Below 900 units the gap and explainer columns collapse to 0 and the explainer moves to
        // column 0, row 1. Example: width 850 gives stacked, 1000 gives side by side.
        _layout.SizeChanged += (_, e) =>
        {
            // Narrow layout: the explainer card sits below the table instead of at its side.
            bool stacked = e.NewSize.Width < 900;
            _layout.ColumnDefinitions[1].Width = new GridLength(stacked ? 0 : 14);
            _layout.ColumnDefinitions[2].Width = stacked ? new GridLength(0) : new GridLength(300);
            Grid.SetColumn(_explainer, stacked ? 0 : 2);
            Grid.SetRow(_explainer, stacked ? 1 : 0);
            _explainer.Margin = new Thickness(0, stacked ? 12 : 0, 0, 0);
        };
        AddSummary(_layout, 0);

        // Both tab panels are filled before AddTab so the Notes badge can use the fresh count.
        BuildFactorsTab();
        BuildNotesTab();
        // This tab holds only a hint. Its badge is the number of rows in the run.
        AddTab("Trees", RowsOnly(), _run.Rows.Count);
        AddTab("Factors explained", _factorsPanel);
        // The badge appears only when the Notes panel has any entry.
        AddTab("Notes", _notesPanel, _notesPanel.Children.Count > 0 ? NotesCount() : null);
        // Default selection: the worst plant overall, with the lowest InstanceId on a tie. An
        // empty run gives null, and the explainer then shows its hint.
        _selected = _run.Rows.OrderByDescending(r => (int)r.Result.Overall).ThenBy(r => r.InstanceId).FirstOrDefault();
        RefreshTable();
        ShowExplainer();
        // The map combo is refilled after the table because the factor list may have changed with
        // the run.
        PopulateMapCombo();
        UpdateOutdatedBanner();
    }

    /// <summary>
    /// Returns the count set by BuildNotesTab.
    /// </summary>
    private int NotesCount() => _notesCount;

    /// <summary>
    /// Placeholder content for the Trees tab.
    /// </summary>
    private UIElement RowsOnly() => CzText.Hint(
        "The Summary tab shows the plants grouped by species with the reason of the selected one. "
        + "Export CSV for every value.", wrap: false);

    /// <summary>
    /// Refills the map list from the run's factors and reselects the previous map key. The handler
    /// is detached during the rebuild, so clearing and reselecting items does not send a map update
    /// to the model.
    /// </summary>
    private void PopulateMapCombo()
    {
        // Copied first because clearing the items may fire nothing now, but _currentMapKey must
        // still name the map in use.
        var keepKey = _currentMapKey;
        _mapCombo.SelectionChanged -= MapSelectionHandlerProxy;
        _mapCombo.Items.Clear();
        // The overall item's empty tag matches the default empty map key.
        _mapCombo.Items.Add(new ComboBoxItem { Content = "Overall (worst factor)", Tag = string.Empty });
        foreach (var f in _run.Factors)
            _mapCombo.Items.Add(new ComboBoxItem { Content = f.DisplayName, Tag = f.Key });
        // Falls back to the overall map when the previous factor is no longer in the run.
        _mapCombo.SelectedIndex = 0;
        foreach (ComboBoxItem it in _mapCombo.Items)
            if (it.Tag is string t && t == keepKey) _mapCombo.SelectedItem = it;
        // Reattached only after the selection is restored, so later user changes reach
        // OnMapSelectionChanged.
        _mapCombo.SelectionChanged += MapSelectionHandlerProxy;
    }

    /// <summary>
    /// Builds the bordered table card: a top strip with the toolbar and the estimated-data legend,
    /// and a scroll area holding _rows.
    /// </summary>
    private UIElement TableCard()
    {
        var card = new Border { CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1) };
        card.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");

        var dock = new DockPanel();

        // A single "estimated data" key, on the table it qualifies
        var notes = new DockPanel { Margin = new Thickness(10, 10, 10, 8), LastChildFill = true };
        // The legend shows the word "dotted" underlined with a dotted grey pen, followed by "=
        // estimated data".
        var legend = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        legend.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
        var ital = new Run("dotted") { TextDecorations = new TextDecorationCollection
        {
            new TextDecoration(TextDecorationLocation.Underline, new Pen(Brushes.Gray, 1.0) { DashStyle = DashStyles.Dot }, 1, TextDecorationUnit.FontRecommended, TextDecorationUnit.FontRecommended),
        } };
        legend.Inlines.Add(ital);
        legend.Inlines.Add(new Run(" = estimated data"));
        DockPanel.SetDock(legend, Dock.Right); notes.Children.Add(legend);

        // The search box gets a fixed 200 by 32 size, and its tooltip repeats the placeholder
        // text.
        _search.Width = 200; _search.Height = 32; _search.VerticalContentAlignment = VerticalAlignment.Center;
        _search.ToolTip = "Find a tree...";
        _search.TextChanged += (_, _) => RefreshTable();
        // Placeholder text laid over the box. It ignores hit testing so clicks reach the TextBox
        // underneath.
        var searchHint = new TextBlock { Text = "Find a tree...", IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        searchHint.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
        // The placeholder is visible only while the box is empty.
        _search.TextChanged += (_, _) => searchHint.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var searchBox = new Grid();
        // The box and the rows are kept across re-runs: they leave the previous table first.
        if (_search.Parent is Panel oldSearch) { oldSearch.Children.Remove(_search); }
        searchBox.Children.Add(_search);
        searchBox.Children.Add(searchHint);
        notes.Children.Add(Toolbar(searchBox));
        DockPanel.SetDock(notes, Dock.Top); dock.Children.Add(notes);

        // A ScrollViewer holds _rows as content, not as a panel child, so the old viewer's Content
        // is cleared before a new one takes the stack.
        if (_rows.Parent is ScrollViewer oldScroll) { oldScroll.Content = null; }
        var scroll = new ScrollViewer { Content = _rows, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 360 };
        dock.Children.Add(scroll);
        card.Child = dock;
        return card;
    }

    /// <summary>
    /// Lays out the search box, two filter toggles and, when the model can highlight, the map
    /// combo, in one horizontal bar.
    /// </summary>
    private UIElement Toolbar(UIElement search)
    {
        // Each toggle keeps its own captured on flag. A click flips it, writes it back through
        // set, re-tints the button and redraws the table.
        Button Toggle(string text, bool on, Action<bool> set)
        {
            var b = new Button { Content = text, Height = 32 };
            b.Padding = new Thickness(12, 0, 12, 0);
            b.Margin = new Thickness(8, 0, 0, 0);
            b.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.App");

            // While on, the toggle is tinted as a filter in use.
            void ApplyState()
            {
                if (on)
                {
                    b.SetResourceReference(Control.BackgroundProperty, "CZ.Brush.Canopy50");
                    b.SetResourceReference(Control.ForegroundProperty, "CZ.Brush.Canopy700");
                }
                else
                {
                    b.ClearValue(Control.BackgroundProperty);
                    b.ClearValue(Control.ForegroundProperty);
                }
            }

            ApplyState();
            // The flag is set before ApplyState and RefreshTable, so both see the new value.
            b.Click += (_, _) => { on = !on; set(on); ApplyState(); RefreshTable(); };
            return b;
        }

        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        bar.Children.Add(search);
        bar.Children.Add(Toggle("By species", _bySpecies, v => _bySpecies = v));
        bar.Children.Add(Toggle("Problems only", _problemsOnly, v => _problemsOnly = v));

        // The map combo is taken out of any earlier toolbar before being added to this one.
        if (_model?.Highlight != null)
        {
            if (_mapCombo.Parent is Panel oldBar) { oldBar.Children.Remove(_mapCombo); }
            bar.Children.Add(_mapCombo);
        }

        return bar;
    }

    // The factor-class columns: factors are grouped and a group with several factors is one
    // column, default closed, that opens into its factors' own columns.
    private List<(string Title, string GroupKey, string[] Keys)> Columns()
    {
        // Each entry holds the header title, the group it belongs to and the factor keys whose
        // worst level fills the cell.
        var cols = new List<(string, string, string[])>();
        // Groups follow the order of ToleranceExplainer.Groups. Factors whose group is not listed
        // there get no column.
        foreach (var group in ToleranceExplainer.Groups)
        {
            var keys = _run.Factors.Where(f => ToleranceExplainer.GroupOf(f.Key) == group).Select(f => f.Key).ToArray();
            // A group with no factor in this run gets no column.
            if (keys.Length == 0) continue;
            // An opened group with several factors becomes one column per factor, titled by
            // display name. Any other group is one column, titled "Group ▸ 3" for three factors or
            // just the group name for one.
            if (keys.Length > 1 && _openGroups.Contains(group))
                foreach (var k in keys) cols.Add((_run.Factors.First(f => f.Key == k).DisplayName, group, new[] { k }));
            else
                cols.Add((keys.Length > 1 ? $"{group} ▸ {keys.Length}" : group, group, keys));
        }
        // The list is rebuilt on each RefreshTable, so opening a group takes effect on the next
        // redraw.
        return cols;
    }

    /// <summary>
    /// Each row gets its own grid with the same column widths, so the header, group rows and plant
    /// rows line up.
    /// </summary>
    private Grid RowGrid(List<(string Title, string GroupKey, string[] Keys)> cols)
    {
        var g = new Grid { MinHeight = 36 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(PlantWidth) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(OverallWidth) });
        // A one-key column narrows to FactorWidth only when its group is open. A group that has a
        // single factor keeps GroupWidth.
        foreach (var c in cols) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.Keys.Length == 1 && _openGroups.Contains(c.GroupKey) ? FactorWidth : GroupWidth) });
        return g;
    }

    /// <summary>
    /// Replaces the element's margin: 12 on the left in the name column and 4 elsewhere. The
    /// element is then placed in the given column.
    /// </summary>
    private static void Put(Grid g, UIElement e, int column)
    {
        if (e is FrameworkElement fe) { fe.Margin = new Thickness(column == 0 ? 12 : 4, 4, 4, 4); }
        Grid.SetColumn(e, column);
        g.Children.Add(e);
    }

    /// <summary>
    /// Shows the worst rated level among a column's keys, with text from that factor's reason.
    /// </summary>
    private UIElement Cell(ToleranceRow r, string[] keys)
    {
        var levels = keys.Where(k => r.Result.LevelOf(k) != ToleranceLevel.NoData).ToList();
        // No key rated for this plant gives a "No data" chip.
        if (levels.Count == 0) { return CzClassChip.Create(ToleranceLevel.NoData, "No data"); }
        // The integer value ranks levels, highest taken as worst. On a tie, the first key in
        // column order wins.
        var worstKey = levels.OrderByDescending(k => (int)r.Result.LevelOf(k)).First();
        var worst = r.Result.LevelOf(worstKey);
        // One rated key, or a worst level above Green, uses the explainer's cell text with that
        // factor's reason if any. Several rated keys that are all Green read "Optimal".
        string text = levels.Count == 1 || worst != ToleranceLevel.Green
            ? ToleranceExplainer.CellText(worst, r.Result.Reasons.TryGetValue(worstKey, out var reason) ? reason : null)
            : "Optimal";
        // A closed group that is Green reads "Optimal" even when only one of its keys was rated.
        // Example: a three-key group with only soil_ph rated Green.
        if (keys.Length > 1 && worst == ToleranceLevel.Green) { text = "Optimal"; }
        // The chip is marked uncertain when the deciding factor is in the plant's uncertain set.
        return CzClassChip.Create(worst, text, r.Result.UncertainFactors.Contains(worstKey));
    }

    /// <summary>
    /// Rebuilds every row from scratch: header, then plants either flat or grouped by species. It
    /// runs after any filter, group, expand or selection change.
    /// </summary>
    private void RefreshTable()
    {
        _rows.Children.Clear();
        var cols = Columns();
        var head = RowGrid(cols);
        head.SetResourceReference(Panel.BackgroundProperty, "CZ.Brush.SurfaceSunken");
        Put(head, HeadText("Plant"), 0);
        Put(head, HeadText("Overall"), 1);
        for (int i = 0; i < cols.Count; i++)
        {
            var col = cols[i];
            // A clickable header belongs to a group with more than one factor. It stays clickable
            // both when folded and when open.
            var hasChildren = _run.Factors.Count(f => ToleranceExplainer.GroupOf(f.Key) == col.GroupKey) > 1;
            var h = HeadText(col.Title);
            if (hasChildren)
            {
                h.Cursor = System.Windows.Input.Cursors.Hand;
                h.ToolTip = _openGroups.Contains(col.GroupKey) ? "Fold the group" : "Open the group";
                var group = col.GroupKey;
                // Remove returns false when the group was closed, so the click opens it. A click
                // on an open group closes it.
                h.MouseLeftButtonUp += (_, _) => { if (!_openGroups.Remove(group)) { _openGroups.Add(group); } RefreshTable(); };
            }
            Put(head, h, i + 2);
        }
        _rows.Children.Add(head);

        Func<ToleranceRow, int> overall = r => (int)r.Result.Overall;
        // Surrounding spaces are trimmed, and an empty query keeps every row.
        string query = (_search.Text ?? string.Empty).Trim();
        // Rows of Orange or worse survive Problems only. The query matches a substring of the
        // label or species name. Rows are ordered worst first, then by InstanceId, and a null name
        // counts as empty.
        var visible = _run.Rows
            .Where(r => !_problemsOnly || (int)r.Result.Overall >= (int)ToleranceLevel.Orange)
            .Where(r => query.Length == 0 || (r.Label ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                   || (r.SpeciesName ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderByDescending(overall).ThenBy(r => r.InstanceId).ToList();

        if (!_bySpecies)
        {
            // The flat view lists at most the first 300 visible rows.
            foreach (var r in visible.Take(300)) { _rows.Children.Add(PlantRow(r, cols)); }
            return;
        }
        // The plants grouped under the species they are, with an expander. A species can hold
        // many trees, so it shows three first and grows by 50 at a time.
        foreach (var group in visible.GroupBy(r => r.SpeciesName ?? "?").OrderByDescending(g => g.Max(overall)).ThenByDescending(g => g.Count()))
        {
            var list = group.ToList();
            _rows.Children.Add(GroupRow(group.Key, list, cols));
            // A collapsed species keeps its header row but shows no plant rows.
            if (_collapsedSpecies.Contains(group.Key)) continue;
            int shown = _shown.TryGetValue(group.Key, out var s) ? s : 3;
            foreach (var r in list.Take(shown)) { _rows.Children.Add(PlantRow(r, cols)); }
            if (list.Count <= shown) continue;
            // Example: 60 trees with 3 shown give "Show 50 more". After the click 53 are shown and
            // the button offers 7.
            var more = new Button
            {
                Content = $"Show {Math.Min(50, list.Count - shown)} more {group.Key}  ▾",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(40, 2, 0, 6),
            };
            more.Padding = new Thickness(6, 2, 6, 2);
            more.FontWeight = FontWeights.SemiBold;
            more.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.App.Ghost");
            more.SetResourceReference(Control.ForegroundProperty, "CZ.Brush.Canopy700");
            var key = group.Key;
            // Adds 50 to the count that was shown when the button was built, then redraws.
            more.Click += (_, _) => { _shown[key] = shown + 50; RefreshTable(); };
            _rows.Children.Add(more);
        }
    }

    /// <summary>
    /// Header text styled smaller, semi-bold and muted.
    /// </summary>
    private static TextBlock HeadText(string text)
    {
        var t = new TextBlock { Text = text, FontSize = 12.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        t.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
        return t;
    }

    /// <summary>
    /// Header row for one species: an arrow for collapsed or open, the name, a ×N count, and per
    /// column the worst level with how many plants reach it.
    /// </summary>
    private UIElement GroupRow(string species, List<ToleranceRow> list, List<(string Title, string GroupKey, string[] Keys)> cols)
    {
        var g = RowGrid(cols); g.SetResourceReference(Panel.BackgroundProperty, "CZ.Brush.SurfaceSunken");
        g.Cursor = System.Windows.Input.Cursors.Hand;
        var label = new StackPanel { Orientation = Orientation.Horizontal };
        label.VerticalAlignment = VerticalAlignment.Center;
        label.Children.Add(new TextBlock { Text = (_collapsedSpecies.Contains(species) ? "›" : "⌄") + "  ", FontSize = 13 });
        // The name is capped at 140 units and trimmed with an ellipsis, leaving room in the column
        // for the count badge.
        label.Children.Add(new TextBlock { Text = species, FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 140 });
        var count = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(5, 0, 5, 0), Margin = new Thickness(6, 0, 0, 0),
            Child = new TextBlock { Text = "×" + list.Count.ToString(CultureInfo.InvariantCulture), FontSize = 11 } };
        count.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Surface");
        label.Children.Add(count);
        Put(g, label, 0);

        // Summarises one level per plant across the species. Example: Red, Orange, Red and NoData
        // give a Red chip reading "2". No rated plant gives a "—" chip.
        Func<Func<ToleranceRow, ToleranceLevel>, UIElement> cell = levelOf =>
        {
            var levels = list.Select(levelOf).ToList();
            var seen = levels.Where(l => l != ToleranceLevel.NoData).ToList();
            if (seen.Count == 0) { return CzClassChip.Create(ToleranceLevel.NoData, "—"); }
            // Max compares the enum values, which matches the integer ranking used elsewhere.
            var worst = seen.Max();
            return CzClassChip.Create(worst, seen.Count(l => l == worst).ToString(CultureInfo.InvariantCulture));
        };
        Put(g, cell(r => r.Result.Overall), 1);
        for (int i = 0; i < cols.Count; i++)
        {
            var keys = cols[i].Keys;
            // Per plant, the worst rated level among the column's keys, or NoData when none of
            // them is rated.
            Put(g, cell(r => keys.Select(k => r.Result.LevelOf(k)).Where(l => l != ToleranceLevel.NoData).DefaultIfEmpty(ToleranceLevel.NoData).Max()), i + 2);
        }
        // Clicking the group row adds or removes the species from the collapsed set, then redraws.
        g.MouseLeftButtonUp += (_, _) => { if (!_collapsedSpecies.Remove(species)) { _collapsedSpecies.Add(species); } RefreshTable(); };
        return g;
    }

    /// <summary>One plant: its name, its overall rating, and a chip for every column</summary>
    private UIElement PlantRow(ToleranceRow r, List<(string Title, string GroupKey, string[] Keys)> cols)
    {
        var g = RowGrid(cols);
        // The row is highlighted only when it is the same object as _selected.
        var selected = ReferenceEquals(_selected, r);
        g.SetResourceReference(Panel.BackgroundProperty, selected ? "CZ.Brush.Canopy50" : "CZ.Brush.Surface");
        g.Cursor = System.Windows.Input.Cursors.Hand;
        var name = new TextBlock
        {
            Text = r.Label, FontSize = 13, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(_bySpecies ? 28 : 0, 0, 0, 0),
        };
        var nameBlock = new StackPanel { Orientation = Orientation.Horizontal };
        nameBlock.Children.Add(name);
        Put(g, nameBlock, 0);
        // The overall chip is marked uncertain when any factor of the plant is uncertain, unless
        // the plant has no overall rating.
        Put(g, CzClassChip.Create(r.Result.Overall, ToleranceExplainer.Word(r.Result.Overall),
            r.Result.UncertainFactors.Count > 0 && r.Result.Overall != ToleranceLevel.NoData), 1);

        for (int i = 0; i < cols.Count; i++) { Put(g, Cell(r, cols[i].Keys), i + 2); }

        var row = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Child = g };
        row.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");
        // A click selects the plant, redraws the table for the highlight, fills the explainer, and
        // passes the instance id to any SelectPlants handler.
        row.MouseLeftButtonUp += (_, _) => { _selected = r; RefreshTable(); ShowExplainer(); SelectPlants?.Invoke(new[] { r.InstanceId }); };
        return row;
    }

    // The explainer's rows; a row with several factors shows the worst of them.
    private static readonly (string Label, string[] Keys)[] ExplainRows =
    {
        ("Water salinity", new[] { "water_salinity" }),
        ("Soil salinity · depth · pH", new[] { "soil_salinity", "soil_depth", "soil_ph" }),
        ("Light", new[] { "light" }),
        ("Soil type · drainage · compaction", new[] { "soil_type", "drainage", "compaction" }),
        ("Min / max temp · chilling · thermal shock · humidity", new[] { "temp_min", "temp_max", "chilling", "thermal_shock", "humidity" }),
    };

    /// <summary>
    /// Rebuilds the side card for _selected: a question header with the overall chip, one
    /// explaining sentence, one line per ExplainRows entry, and a salinity button when salt is the
    /// worst factor.
    /// </summary>
    private void ShowExplainer()
    {
        // The side card: the SELECTED plant, what it is rated and what it shows per factor.
        var p = _selected;
        var body = new StackPanel();
        // With nothing selected, the card holds only a hint.
        if (p == null) { body.Children.Add(CzText.Hint("Click a plant in the table to see why it has its rating.", false)); _explainer.Child = body; return; }

        // Why is this plant red?  [■ red class chip]
        var head = new DockPanel();
        var chip = CzClassChip.Create(p.Result.Overall, ToleranceExplainer.Word(p.Result.Overall));
        chip.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(chip, Dock.Right);
        head.Children.Add(chip);
        // NoData and any level outside the four classes read "grey".
        string word = p.Result.Overall == ToleranceLevel.Green ? "green"
            : p.Result.Overall == ToleranceLevel.Yellow ? "yellow"
            : p.Result.Overall == ToleranceLevel.Orange ? "orange"
            : p.Result.Overall == ToleranceLevel.Red ? "red" : "grey";
        head.Children.Add(new TextBlock { Text = $"Why is {p.Label} {word}?", FontSize = 14.5, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 8, 0) });
        body.Children.Add(head);

        // One sentence explaining the rating; the species is named by the part
        // of its name after the last " - ".
        var sci = p.SpeciesName ?? "it";
        // Only a " - " after the first character splits the name. Example: "A - B" gives "B", and
        // a name with no separator is used whole.
        int ngap = sci.LastIndexOf(" - ", StringComparison.Ordinal);
        var named = ngap > 0 ? sci.Substring(ngap + 3) : sci;
        body.Children.Add(new TextBlock
        {
            Text = ToleranceExplainer.Explain(p.Result, _run.Factors, named),
            FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 10),
        });

        // The FACTORS section: each row's label beside its decisive class chip
        foreach (var (label, keys) in ExplainRows)
        {
            // Rows whose factors are all absent from this run are left out.
            var known = keys.Where(k => _run.Factors.Any(f => f.Key == k)).ToArray();
            if (known.Length == 0) { continue; }
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var seen = known.Where(k => p.Result.LevelOf(k) != ToleranceLevel.NoData).ToList();
            Border cb;
            if (seen.Count == 0) // a factor the plant shows nothing for
            {
                // The first known factor's need fills the chip.
                cb = CzClassChip.Create(ToleranceLevel.NoData, ToleranceExplainer.NeedOf(known[0]));
            }
            else
            {
                // The worst rated factor in the row decides the chip, and its reason gives
                // comparison text. When the explainer has no comparison, the class word is used.
                var worstKey = seen.OrderByDescending(k => (int)p.Result.LevelOf(k)).First();
                var worst = p.Result.LevelOf(worstKey);
                cb = CzClassChip.Create(worst,
                    ToleranceExplainer.Comparison(worst, p.Result.Reasons.TryGetValue(worstKey, out var rr) ? rr : null) ?? ToleranceExplainer.Word(worst),
                    p.Result.UncertainFactors.Contains(worstKey));
            }
            // A fixed 120-unit chip width keeps the chips in one column down the card.
            cb.Width = 120;
            cb.HorizontalAlignment = HorizontalAlignment.Right;
            DockPanel.SetDock(cb, Dock.Right);
            row.Children.Add(cb);
            var explanation = new TextBlock
            {
                Text = label,
                FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            row.Children.Add(explanation);
            body.Children.Add(row);
        }

        // Salinity info link for saline conditions
        var worstFactor = WorstFactor(p.Result);
        // The salinity button appears only when the plant's worst factor is water or soil salinity
        // and its overall rating is Yellow or worse.
        if (worstFactor is "water_salinity" or "soil_salinity" && (int)p.Result.Overall >= (int)ToleranceLevel.Yellow)
        {
            var salty = new Button { Height = 34, Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            salty.Padding = new Thickness(12, 0, 12, 0);
            var s = new StackPanel { Orientation = Orientation.Horizontal };
            var icon = CzIcons.Create("salinity", 15);
            icon.Margin = new Thickness(0, 0, 6, 0);
            s.Children.Add(icon);
            s.Children.Add(new TextBlock { Text = "Compare salinity scenarios", VerticalAlignment = VerticalAlignment.Center });
            salty.Content = s;
            salty.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.App");
            // If the salinity window cannot be opened, the exception message goes to the status
            // line.
            salty.Click += (_, _) => { try { new SalinityWindow().ShowSheet(); } catch (Exception ex) { StatusLabel.Text = ex.Message; } };
            body.Children.Add(salty);
        }

        // The new body replaces the whole previous content.
        _explainer.Child = body;
    }

    /// <summary>
    /// For each factor, one chip per class with plants in it, ordered Red to Green, reading for
    /// example "3 red". Classes with no plants are left out.
    /// </summary>
    private void BuildFactorsTab()
    {
        _factorsPanel.Children.Clear();
        _factorsPanel.Children.Add(CzText.Hint("How many plants each factor rates in each class, and what an unrated factor needs.", false));
        foreach (var f in _run.Factors)
        {
            var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            var counts = new WrapPanel();
            foreach (var level in new[] { ToleranceLevel.Red, ToleranceLevel.Orange, ToleranceLevel.Yellow, ToleranceLevel.Green })
            {
                var count = _run.Rows.Count(r => r.Result.LevelOf(f.Key) == level);
                if (count == 0) { continue; }
                var chip = CzClassChip.Create(level, $"{count} {ToleranceExplainer.Word(level).ToLowerInvariant()}");
                chip.Margin = new Thickness(0, 0, 6, 0);
                counts.Children.Add(chip);
            }
            // A factor that rated no plant shows what it needs instead of counts.
            if (counts.Children.Count == 0) { counts.Children.Add(CzClassChip.Create(ToleranceLevel.NoData, ToleranceExplainer.NeedOf(f.Key))); }
            // A fixed width keeps the count chips aligned across factor rows.
            counts.Width = 420;
            DockPanel.SetDock(counts, Dock.Right);
            row.Children.Add(counts);
            row.Children.Add(new TextBlock { Text = f.DisplayName, FontSize = 13.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            _factorsPanel.Children.Add(row);
        }
    }

    /// <summary>
    /// Rebuilds the Notes tab from the run notes, a one-line library-problem summary and, when any
    /// plant is rated for it, the thermal shock group. _notesCount counts each entry added.
    /// </summary>
    private void BuildNotesTab()
    {
        _notesPanel.Children.Clear();
        // The count restarts at zero so a rerun does not add to the previous total.
        _notesCount = 0;
        foreach (var n in _run.Notes)
        {
            _notesPanel.Children.Add(new TextBlock { Text = n, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
            _notesCount++;
        }
        // Library problems give a single entry with their count and the first one, not one entry
        // each.
        if (_run.LibraryProblems.Count > 0)
        {
            _notesPanel.Children.Add(new TextBlock
            {
                Text = $"{_run.LibraryProblems.Count} plant-library tolerance record(s) look wrong (first: {_run.LibraryProblems[0]}).",
                FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8),
            });
            _notesCount++;
        }

        // Sets the shock panel's text and visibility before deciding whether the Notes tab gets
        // it.
        PopulateThermalShock();
        if (_shockPanel.Visibility == Visibility.Visible)
        {
            // Thermal shock sits once, with its mitigations, in the Notes tab.
            // It may already sit under an earlier Populate's tab (rerun), so detach it first.
            if (_shockPanel.Parent is Panel oldShock) { oldShock.Children.Remove(_shockPanel); }
            else if (_shockPanel.Parent is Decorator oldDocked) { oldDocked.Child = null; }
            else if (_shockPanel.Parent is ContentControl oldGroup) { oldGroup.Content = null; }
            // The panel is wrapped in a titled group.
            _notesPanel.Children.Add(CzGroup.Create("Thermal shock (day/night swing)", _shockPanel));
            _notesCount++;
        }
    }

    /// <summary>
    /// Writes the thermal shock note into _shockText and hides the panel when no plant has a
    /// thermal_shock rating.
    /// </summary>
    private void PopulateThermalShock()
    {
        // Plants whose day/night swing goes over their limit, one line per species;
        // when no plant goes over, a count of the rated plants is the whole story.
        var withShock = _run.Rows.Where(r => r.Result.ThermalShock != null && r.Result.ThermalShock.OverLimit.Any()).ToList();
        // Plants with any rating for thermal_shock. With zero, the Notes tab gets no shock
        // section.
        int rated = _run.Rows.Count(r => r.Result.LevelOf("thermal_shock") != ToleranceLevel.NoData);
        if (rated == 0) { _shockPanel.Visibility = Visibility.Collapsed; return; }
        _shockPanel.Visibility = Visibility.Visible;
        // Rated plants but none over their limit give a single count line.
        if (withShock.Count == 0) { _shockText.Text = $"{rated} plant(s) rated: the site's day/night swing stays within every plant's limit."; return; }
        // At most six species, worst thermal_shock level first.
        var groups = withShock.GroupBy(r => r.SpeciesName).OrderByDescending(g => g.Max(r => (int)r.Result.LevelOf("thermal_shock"))).Take(6);
        // One line per species, using the first plant's shock details and the count. The limit is
        // formatted with "0.#", so 12 prints "12" and 12.5 prints "12.5".
        _shockText.Text = $"{withShock.Count} plant(s) see a larger day/night swing than they tolerate (+N = degrees over the limit):\n"
                          + string.Join("\n", groups.Select(g => { var s = g.First().Result.ThermalShock!; return $"{g.Key} ×{g.Count()}: limit {s.LimitC:0.#} °C - {ThermalShock.OverText(s)}"; }));
    }

    /// <summary>
    /// Asks the host to open a Place tool, then reports the outcome in the status line on the UI
    /// thread.
    /// </summary>
    private void OpenTool(string pulldown, string button, string label)
    {
        var host = WelroViaHost.Current;
        // Success names the host. A failure inside Revit points to its ribbon tab, and any other
        // host reports the tool as not available yet.
        host.OpenTool("Place", pulldown, button, ok => Dispatcher.Invoke(() => StatusLabel.Text =
            ok ? label + ": started in " + host.Name + "."
            : host.Name == "Revit" ? label + ": open it from the WelroVia tab > Place."
            : label + ": not in the app yet."));
    }

    /// <summary>
    /// A named method, so PopulateMapCombo can detach and reattach the same handler.
    /// </summary>
    private void MapSelectionHandlerProxy(object sender, SelectionChangedEventArgs e) => OnMapSelectionChanged();

    /// <summary>
    /// Shows the banner only while IsOutdated is true for the current run.
    /// </summary>
    private void UpdateOutdatedBanner()
    {
        if (_outdatedBanner == null) { return; }
        _outdatedBanner.Visibility = ToleranceAnalysisService.IsOutdated(_run) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The selected item's tag becomes the map key: empty for the overall map, otherwise a factor
    /// key.
    /// </summary>
    private void OnMapSelectionChanged()
    {
        var item = _mapCombo.SelectedItem as ComboBoxItem;
        _currentMapKey = item?.Tag as string ?? string.Empty;
        ApplyCurrentMap();
    }

    /// <summary>
    /// Sends the current key to the model's Highlight. Its errors are reported in the status line
    /// on the UI thread.
    /// </summary>
    private void ApplyCurrentMap() { _model?.Highlight?.Invoke(_currentMapKey, ex => Dispatcher.Invoke(() => StatusLabel.Text = $"Could not update the map: {ex.Message}")); }

    /// <summary>
    /// Switches the model to its map view, reporting any error on the status line.
    /// </summary>
    private void ShowMapView()
    {
        _model?.ShowMapView?.Invoke(ex => Dispatcher.Invoke(() => StatusLabel.Text = $"Could not switch view: {ex.Message}"));
    }

    /// <summary>
    /// Runs the analysis again through the host with the same tree-shade setting. The new run is
    /// stored before the model refresh, the map re-apply and the Populate that rebuilds the sheet
    /// on the UI thread.
    /// </summary>
    private void Rerun()
    {
        StatusLabel.Text = "Re-running...";
        var includeShade = _run.IncludedTreeShade;
        WelroViaHost.Current.Run(() =>
        {
            var rerun = ToleranceAnalysisService.Run(includeShade);
            // _run is replaced before Populate so the rebuild reads the new results. The map key
            // kept in _currentMapKey is re-applied to it.
            _run = rerun;
            _model?.Refresh?.Invoke(rerun, ex => Dispatcher.Invoke(() => StatusLabel.Text = $"Could not update the plants: {ex.Message}"));
            ApplyCurrentMap();
            Dispatcher.Invoke(() => { Populate(); StatusLabel.Text = "Re-run complete."; });
        }, ex => Dispatcher.Invoke(() => StatusLabel.Text = $"Re-run failed: {ex.Message}"));
    }

    /// <summary>
    /// Makes a fresh output directory, renders maps when the model can, then writes the HTML
    /// report, tries to open it, and reports its path with a staleness note.
    /// </summary>
    private void ExportReport()
    {
        StatusLabel.Text = "Rendering maps and exporting the report...";
        // The run is captured now, so a rerun finishing during export does not change which
        // results go into the report.
        var run = _run;
        var dir = ToleranceAnalysisService.NewOutputDirectory("Report");
        Directory.CreateDirectory(dir);
        void Finish(List<KeyValuePair<string, string>> maps)
        {
            var htmlPath = ToleranceAnalysisService.ExportHtmlReport(run, dir, maps);
            // The report still counts as exported if the shell cannot open the file.
            try { Process.Start(new ProcessStartInfo(htmlPath) { UseShellExecute = true }); } catch { }
            var stale = ToleranceAnalysisService.IsOutdated(run) ? " (results are outdated - re-run first)" : string.Empty;
            Dispatcher.Invoke(() => StatusLabel.Text = $"Report exported: {htmlPath}{stale}");
        }
        // With a map exporter, Finish runs in its completion callback with the rendered maps.
        // Otherwise the host runs Finish with an empty map list.
        if (_model?.ExportMapImages != null)
            _model.ExportMapImages(dir, maps => { try { Finish(maps); } catch (Exception ex) { Fail(ex); } }, Fail);
        else
            WelroViaHost.Current.Run(() => Finish(new List<KeyValuePair<string, string>>()), Fail);

        // Every export error ends here and shows its message in the status line.
        void Fail(Exception ex) => Dispatcher.Invoke(() => StatusLabel.Text = $"Export failed: {ex.Message}");
    }

    /// <summary>
    /// Writes the CSV into a new output directory on the calling thread, then tries to open it. Any
    /// error becomes a status message.
    /// </summary>
    private void ExportCsv()
    {
        var run = _run;
        try
        {
            var dir = ToleranceAnalysisService.NewOutputDirectory("Csv");
            var path = ToleranceAnalysisService.ExportCsv(run, dir);
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
            StatusLabel.Text = $"CSV exported: {path}";
        }
        catch (Exception ex) { StatusLabel.Text = $"Export failed: {ex.Message}"; }
    }

    /// <summary>
    /// The first call only forwards to the model's Close. Later calls return at once.
    /// </summary>
    private void ClearHighlightAndRevertColors()
    {
        if (_highlightCleared) return;
        _highlightCleared = true;
        _model?.Close?.Invoke();
    }

    /// <summary>
    /// Number of plants whose overall rating equals the given level.
    /// </summary>
    private int ClassCount(ToleranceLevel l) => _run.Rows.Count(r => r.Result.Overall == l);
}
