/*
 * Builds the WPF dialog that gathers every choice for the full report and turns them into a
 * FullReportOptions when the user accepts. The constructor reads SceneState.Current to decide
 * which sections cannot run, then builds the preset cards, the section check boxes, the cover
 * fields and the extra settings, and restores the choices of the last accepted dialog from static
 * fields. Clicking a section box or a preset card, changing map detail or toggling the contents
 * box re-runs UpdateEstimate. UpdateEstimate scales the page and second counts of a 285-plant
 * reference project by the plant count and highlights any preset whose sections match the ticked
 * ones. Accept checks the input, writes the choices back to the static fields, builds Options and
 * sets DialogResult.
 */
using Microsoft.Win32;
using RevitLandscapePlugin.Core.Reporting;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.TestScene;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace RevitLandscapePlugin.UI;

/// <summary>
/// The one dialog behind the whole-report button. The model says what it can (wind and pollen need
/// their data), the presets set the boxes, and an estimate says how long it will take before any work begins.
/// </summary>
public sealed class FullReportDialog : Controls.CzDialogWindow
{
    /// <summary>
    /// One card under "Who is it for?". A null Sections means every analysis section, because
    /// SectionsOf substitutes all keys of ReportText.Analyses. Blocked keys are dropped in either
    /// case.
    /// </summary>
    private sealed class Preset
    {
        public string Title = "";
        public string Detail = "";
        public string Icon = "";
        public string[]? Sections;
    }

    /// <summary>
    /// These fields are static, so they outlive one dialog and seed the next one opened in the same
    /// process. Only Accept writes them, so a cancelled dialog leaves the previous choices in
    /// place.
    /// </summary>
    private static string? _lastSite, _lastAuthor, _lastCompany, _lastClient, _lastCompanyLogo, _lastClientLogo;
    /// <summary>
    /// These hold selected indexes of combos and segmented controls. Combo clamps an out-of-range
    /// value into its item range.
    /// </summary>
    private static int _lastProfile = 0, _lastRowNumbers = 0, _lastPaper, _lastIrrigation, _lastTables, _lastBudgetDetail = 0, _lastMapDetail;
    private static ReportLanguage? _lastLanguage;
    /// <summary>
    /// These are true until the first accept changes them, so the first dialog opens with these
    /// boxes ticked.
    /// </summary>
    private static bool _lastRestricted = true, _lastSignoff = true, _lastChapters = true, _lastContents = true;
    /// <summary>
    /// Holds the analysis keys left unticked at the last accept, minus those blocked then. A
    /// section blocked for lack of data therefore comes back ticked once the data exists. It is
    /// null before the first accept, so every enabled box starts ticked.
    /// </summary>
    private static HashSet<string>? _lastExcluded;

    // Pages and seconds of a reference project of 285 plants at standard detail;
    // the estimate scales them by the number of plants.
    private static readonly Dictionary<string, int> SamplePages = new()
    {
        ["front"] = 4, ["summary"] = 1, ["site"] = 1, ["design"] = 3, ["appendix"] = 4,
        ["collision"] = 2, ["light"] = 4, ["water"] = 3, ["irrigation"] = 8, ["salinity"] = 3,
        ["nutrients"] = 4, ["tolerance"] = 2, ["maintenance"] = 2, ["wind"] = 1, ["pollination"] = 2,
        ["production"] = 11, ["budget"] = 2,
    };

    /// <summary>
    /// Only analysis keys appear here. UpdateEstimate counts 1 second for a chosen key that is not
    /// listed, and the always-present sections add no time beyond the fixed 4 seconds.
    /// </summary>
    private static readonly Dictionary<string, double> SampleSeconds = new()
    {
        ["collision"] = 1, ["light"] = 8, ["water"] = 4, ["irrigation"] = 3, ["salinity"] = 6,
        ["nutrients"] = 1, ["tolerance"] = 1, ["maintenance"] = 1, ["wind"] = 3, ["pollination"] = 3,
        ["production"] = 4, ["budget"] = 1,
    };

    /// <summary>
    /// The order matters: UpdateEstimate pairs Presets[i] with _presetCards[i], which holds because
    /// the constructor calls PresetCard for each preset in this order.
    /// </summary>
    private static readonly Preset[] Presets =
    {
        new()
        {
            Title = "The farm owner",
            Detail = "What to do, maps and harvest. Plain words first.",
            Icon = "plant",
            Sections = new[] { "water", "salinity", "tolerance", "maintenance", "production", "budget" },
        },
        new() { Title = "Full design report", Detail = "Every section with every table and map.", Icon = "report", Sections = null },
        new()
        {
            Title = "Irrigation engineer",
            Detail = "Site data, water, irrigation brief and schedule.",
            Icon = "irrigation",
            Sections = new[] { "water", "irrigation", "salinity", "nutrients" },
        },
    };

    private readonly TextBox _projectBox, _siteBox, _descriptionBox, _authorBox, _companyBox, _clientBox;
    /// <summary>
    /// These are the logo file paths, null when none was chosen. The DropZone callbacks write them.
    /// </summary>
    private string? _companyLogo, _clientLogo;
    private readonly ComboBox _profileCombo, _rowNumbersCombo;
    private readonly ComboBox _irrigationCombo, _tablesCombo, _budgetDetailCombo, _baseMapCombo;
    private readonly Controls.CzSegmented _language, _paper, _mapDetail;
    private readonly DatePicker _datePicker;
    private readonly CheckBox? _restrictedCheck, _signoffCheck, _contentsCheck;
    /// <summary>
    /// Maps a section key to its check box for every section row, including the always-included
    /// ones, which are checked and disabled. Chosen counts only enabled analysis boxes.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _sectionChecks = new();
    /// <summary>
    /// Maps a section key to the short reason shown in its chip. The constructor fills this before
    /// building the section rows, because SectionRow reads it to disable a box.
    /// </summary>
    private readonly Dictionary<string, string> _blocked = new();
    /// <summary>
    /// This list is kept parallel to Presets; each entry holds a card and its page counter.
    /// </summary>
    private readonly List<(Border Card, TextBlock Counter)> _presetCards = new();
    private readonly TextBlock _error, _estimate, _sectionCount;
    /// <summary>
    /// The plant count, never below 1, used as the scale for every estimate.
    /// </summary>
    private readonly int _plants;
    /// <summary>
    /// While this is true, UpdateEstimate returns at once, so ApplyPreset recomputes the estimate
    /// only once, after all its boxes are set.
    /// </summary>
    private bool _applyingPreset;

    private readonly ComboBox _scopeCombo;
    private readonly ListBox _zoneList;
    private readonly CheckBox? _chaptersCheck;
    /// <summary>
    /// These are passed on untouched as ScopeInstanceIds. The scope item "Plants selected in Revit"
    /// is enabled only when this list is non-empty.
    /// </summary>
    private readonly List<int> _selectedPlantIds;
    /// <summary>
    /// This is null when there is no cropped view, which disables the crop scope item. When set, it
    /// is passed on as ScopeCrop.
    /// </summary>
    private readonly (double MinX, double MinY, double MaxX, double MaxY)? _viewCrop;
    private readonly string? _viewName;

    /// <summary>
    /// Only Accept assigns this, so it stays null until the dialog returns true. Read it only after
    /// an accepted dialog.
    /// </summary>
    public FullReportOptions Options { get; private set; } = null!;

    /// <summary>
    /// With no selection and no crop, the "selected plants" and "crop region" scope items are
    /// disabled.
    /// </summary>
    public FullReportDialog(string defaultProjectName, string defaultSite)
        : this(defaultProjectName, defaultSite, new List<int>(), null, null)
    {
    }

    /// <summary>
    /// The order of construction matters. _blocked is filled before the section rows are built, the
    /// preset cards exist before the first UpdateEstimate, and the remembered exclusions are
    /// applied last. UpdateEstimate returns early while _estimate is still null.
    /// </summary>
    public FullReportDialog(string defaultProjectName, string defaultSite,
        List<int> selectedPlantIds, (double MinX, double MinY, double MaxX, double MaxY)? viewCrop, string? viewName)
        : base("Create the full report", "Every check is run for you. Maps, tables and a plain-language summary in one PDF.", Controls.CzDialogSize.Large)
    {
        Width = 940;

        var state = SceneState.Current;
        // With an empty model this gives 1, so the plant ratio _plants / 285 stays positive.
        _plants = Math.Max(1, state.Instances.Count);
        var offset = state.CurrentAnalysisYearOffset;
        // Examples: an offset of 0 gives "Now · " and the current year. An offset of 1.5 gives
        // "+1.5 y · " and the current year plus 2, since Math.Round(1.5) rounds to the even number
        // 2.
        var yearLabel = (Math.Abs(offset) < 1e-9 ? "Now" : "+" + offset.ToString("0.#", CultureInfo.InvariantCulture) + " y") + " · " + (DateTime.Today.Year + (int)Math.Round(offset)).ToString(CultureInfo.InvariantCulture);
        var context = Chip("clock", "Analysis year " + yearLabel + " (from the year bar)");
        context.Margin = new Thickness(0, -8, 0, 16);
        Body.Children.Add(context);

        // The model decides what can be checked - a report without wind data has no wind page
        if (state.WindClimate is null)
        {
            _blocked["wind"] = "needs wind data";
        }
        var library = state.Library;
        // Pollination is blocked only when a library exists and no placed plant has a species in
        // it with non-empty pollination data. With no library, nothing is blocked here.
        if (library is not null && !state.Instances.Any(i => library.Contains(i.SpeciesId) && library.Get(i.SpeciesId).Pollination is { IsEmpty: false }))
        {
            _blocked["pollination"] = "no data";
        }

        // The layout has a fixed 456-pixel left column for presets and sections, a 24-pixel
        // gutter, and a right column that takes the remaining width.
        var layout = new Grid();
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(456) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        layout.ColumnDefinitions.Add(new ColumnDefinition());
        Body.Children.Add(layout);

        var columnLeft = new StackPanel();
        layout.Children.Add(columnLeft);
        columnLeft.Children.Add(Label("WHO IS IT FOR?"));
        foreach (var preset in Presets)
        {
            columnLeft.Children.Add(PresetCard(preset));
        }

        var header = new DockPanel { Margin = new Thickness(0, 14, 0, 6) };
        _sectionCount = Small(string.Empty, "CZ.Brush.InkMuted");
        DockPanel.SetDock(_sectionCount, Dock.Right);
        header.Children.Add(_sectionCount);
        header.Children.Add(Label("SECTIONS", 0, 0));
        columnLeft.Children.Add(header);

        var sections = new UniformGrid { Columns = 2 };
        // These three sections are always in the report. The two-column UniformGrid fills row by
        // row, so they come first, followed by the analyses.
        foreach (var (key, title) in new[] { ("summary", "Summary & what to do"), ("site", "Site, soil, water & climate"), ("design", "Plan & plant schedule") })
        {
            sections.Children.Add(SectionRow(key, title, always: true));
        }
        // ReportText.Analyses sets which optional sections exist and their order. A key missing
        // from SamplePages or SampleSeconds is estimated at 1 page and 1 second.
        foreach (var analysis in ReportText.Analyses)
        {
            sections.Children.Add(SectionRow(analysis.Key, SectionTitle(analysis.Key, analysis.Title)));
        }
        sections.Children.Add(SectionRow("appendix", "Appendix", always: true));
        columnLeft.Children.Add(sections);

        var columnRight = new StackPanel();
        Grid.SetColumn(columnRight, 2);
        layout.Children.Add(columnRight);
        columnRight.Children.Add(Label("COVER"));
        var cover = new Grid();
        cover.ColumnDefinitions.Add(new ColumnDefinition());
        cover.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        cover.ColumnDefinitions.Add(new ColumnDefinition());
        for (var i = 0; i < 3; i++) cover.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        _projectBox = Field(cover, 0, 0, "Project", defaultProjectName);
        // The site falls back to defaultSite when nothing was remembered. The project name always
        // starts from the argument and is never remembered.
        _siteBox = Field(cover, 0, 2, "Site", _lastSite ?? defaultSite ?? string.Empty);
        _authorBox = Field(cover, 1, 0, "Prepared by", _lastAuthor ?? string.Empty);
        _clientBox = Field(cover, 1, 2, "Client", _lastClient ?? string.Empty, "Optional");
        _companyLogo = _lastCompanyLogo;
        _clientLogo = _lastClientLogo;
        // The getter and setter close over the instance fields, so a picked or dropped file lands
        // directly in _companyLogo and later reaches Accept.
        var companyLogo = DropZone("Your logo", () => _companyLogo, v => _companyLogo = v);
        Grid.SetRow(companyLogo, 2);
        cover.Children.Add(companyLogo);
        var clientLogo = DropZone("Client logo", () => _clientLogo, v => _clientLogo = v);
        Grid.SetRow(clientLogo, 2); Grid.SetColumn(clientLogo, 2);
        cover.Children.Add(clientLogo);
        columnRight.Children.Add(cover);

        columnRight.Children.Add(Label("LANGUAGE", 18, 8));
        _language = new Controls.CzSegmented("English", "Français", "العربية", "Español");
        // The last accepted language wins; otherwise the UI language is used. The index order here
        // must match the mapping in Accept: 0 English, 1 French, 2 Arabic, 3 Spanish.
        var language = _lastLanguage ?? ReportLanguages.FromCode(Tr.Language);
        _language.SelectedIndex = language == ReportLanguage.Es ? 3 : language == ReportLanguage.Ar ? 2 : language == ReportLanguage.Fr ? 1 : 0;
        columnRight.Children.Add(_language);

        columnRight.Children.Add(Label("PAPER", 18, 8));
        _paper = new Controls.CzSegmented("A4 landscape", "A3 landscape") { SelectedIndex = _lastPaper };
        columnRight.Children.Add(_paper);

        columnRight.Children.Add(Label("MAP DETAIL", 18, 8));
        _mapDetail = new Controls.CzSegmented("Standard", "High (slower)") { SelectedIndex = _lastMapDetail };
        // Map detail changes the time estimate, which is multiplied by 1.4 when High is selected.
        _mapDetail.SelectionChanged += (_, _) => UpdateEstimate();
        columnRight.Children.Add(_mapDetail);

        var moreSettings = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };

        var fields = Controls.CzFormGrid.Create();
        _companyBox = Controls.CzFormGrid.AddTextRow(fields, "Company", _lastCompany ?? string.Empty);
        _descriptionBox = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 48, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Controls.CzFormGrid.AddControlRow(fields, "Description", _descriptionBox);
        _datePicker = new DatePicker { SelectedDate = DateTime.Today };
        Controls.CzFormGrid.AddControlRow(fields, "Light analysis date", _datePicker);

        // Accept turns index 1 into an efficiency of 0.81 and any other index into 0.75.
        _irrigationCombo = Combo(_lastIrrigation, "Spray / overhead (75% efficient)", "Drip (81% efficient)");
        Controls.CzFormGrid.AddControlRow(fields, "Irrigation method", _irrigationCombo);

        // Accept maps index 0 to null (automatic), 1 to true and 2 to false for
        // CombineIdenticalRows.
        _tablesCombo = Combo(_lastTables, "Automatic (combine above 60 plants)", "Combine plants with the same results into one row", "One row per plant");
        _tablesCombo.ToolTip = "Large plantings (an orchard of hundreds of identical trees) stay short: one row per species, age and result, with the count and the plant numbers.";
        Controls.CzFormGrid.AddControlRow(fields, "Tables", _tablesCombo);

        // Accept maps index 1 to Landscape, 2 to Agricultural and any other index to Auto.
        _profileCombo = Combo(_lastProfile, "Automatic (orchard from 100 trees mostly of one species)", "Landscape", "Orchard / agricultural (blocks, results per hectare)");
        _profileCombo.ToolTip = "Orchard adds a page of blocks (one species in one soil zone) with their spacing, row direction, when the crowns close, and water, nitrogen, work, sun and salinity per hectare.";
        Controls.CzFormGrid.AddControlRow(fields, "Profile", _profileCombo);

        _rowNumbersCombo = Combo(_lastRowNumbers, "With the orchard profile", "Always", "Never");
        _rowNumbersCombo.ToolTip = "Field addresses after each plant name: block, row and tree, e.g. S2 · R12-T05 (row 1 = the southern or western row, tree 1 = its western or southern end).";
        Controls.CzFormGrid.AddControlRow(fields, "Row / tree numbers", _rowNumbersCombo);

        // This setting is held in BaseMapUnderlay.Mode rather than in a static field here. It is
        // disabled when the model has no base map, and Accept then leaves Mode unchanged.
        _baseMapCombo = Combo(BaseMapUnderlay.Mode, "Off", "Under plans only (plan, collisions, zones, irrigation)", "Under plans and heat maps");
        _baseMapCombo.IsEnabled = BaseMapUnderlay.Current is not null;
        _baseMapCombo.ToolTip = BaseMapUnderlay.Current is not null
            ? "The satellite base map, grey and faded, under the maps. Under heat maps it can make the colours harder to read."
            : "No satellite base map in this model (Setup > Satellite Base Map).";
        Controls.CzFormGrid.AddControlRow(fields, "Satellite base map", _baseMapCombo);

        // Index 1 becomes BudgetFullDetail = true in Accept.
        _budgetDetailCombo = Combo(_lastBudgetDetail, "Totals by category (no unit prices)", "Full detail with unit prices");
        _budgetDetailCombo.ToolTip = "Totals only keeps your unit prices out of a report you send to a client. Full detail adds every cost line and saves Budget.xlsx next to the report.";
        Controls.CzFormGrid.AddControlRow(fields, "Budget", _budgetDetailCombo);

        // A null list becomes empty, so the selection count in the scope label reads 0.
        _selectedPlantIds = selectedPlantIds ?? new List<int>();
        _viewCrop = viewCrop;
        _viewName = viewName;
        var zones = state.Zones.ToList();
        // Holds the current members keyed by zone id. A zone with no entry is listed with 0 plants
        // and a disabled box.
        var membersNow = ReportScopeService.Members();

        _scopeCombo = new ComboBox();
        _scopeCombo.Items.Add(new ComboBoxItem { Content = "Whole site", Tag = ReportScopeKind.WholeSite });
        _scopeCombo.Items.Add(new ComboBoxItem { Content = "Chosen zones", Tag = ReportScopeKind.Zones, IsEnabled = zones.Count > 0 });
        _scopeCombo.Items.Add(new ComboBoxItem { Content = $"Plants selected in Revit ({_selectedPlantIds.Count})", Tag = ReportScopeKind.Selection, IsEnabled = _selectedPlantIds.Count > 0 });
        _scopeCombo.Items.Add(new ComboBoxItem { Content = viewCrop is not null ? "Crop region of the view \"" + viewName + "\"" : "Crop region of the active view (open a cropped plan view)", Tag = ReportScopeKind.ViewCrop, IsEnabled = viewCrop is not null });
        // The scope always starts at "Whole site"; it is not remembered between dialogs.
        _scopeCombo.SelectedIndex = 0;
        _scopeCombo.ToolTip = "Every analysis still runs on the whole site (shade, shelter and pollen come from neighbours); the report keeps the plants of the part you choose, totals included, and zooms its maps to it.";
        Controls.CzFormGrid.AddControlRow(fields, "Report on", _scopeCombo);

        _zoneList = new ListBox { MaxHeight = 110, Visibility = Visibility.Collapsed };
        foreach (var zone in zones)
        {
            var count = membersNow.TryGetValue(zone.Id, out var m) ? m.Count : 0;
            _zoneList.Items.Add(new CheckBox { Content = $"{zone.Name} ({count} plants)", Tag = zone.Id, IsChecked = true, IsEnabled = count > 0 });
        }
        Controls.CzFormGrid.AddControlRow(fields, string.Empty, _zoneList);
        // The zone list is shown only while "Chosen zones" is the scope.
        _scopeCombo.SelectionChanged += (_, _) => _zoneList.Visibility = ScopeKind == ReportScopeKind.Zones ? Visibility.Visible : Visibility.Collapsed;

        moreSettings.Children.Add(fields);

        // Counts zones that have an entry in Members(). Per-zone chapters need at least two,
        // otherwise the box is unchecked and disabled.
        var zonesWithPlants = zones.Count(z => membersNow.ContainsKey(z.Id));
        _chaptersCheck = new CheckBox
        {
            Content = zonesWithPlants >= 2 ? $"One chapter per zone ({zonesWithPlants} zones)" : "One chapter per zone (needs two zones with plants)",
            IsChecked = zonesWithPlants >= 2 && _lastChapters,
            IsEnabled = zonesWithPlants >= 2,
            Margin = new Thickness(0, 6, 0, 0),
        };

        _restrictedCheck = new CheckBox { Content = "Crew chart: also show the site's heat restriction", IsChecked = _lastRestricted, Margin = new Thickness(0, 6, 0, 0) };
        _signoffCheck = new CheckBox { Content = "Sign-off block on the cover (Designer / Client / Approver)", IsChecked = _lastSignoff, Margin = new Thickness(0, 6, 0, 0) };
        _contentsCheck = new CheckBox { Content = "Contents and list of maps after the cover", IsChecked = _lastContents, Margin = new Thickness(0, 6, 0, 0) };
        // The contents option changes the page estimate, because Pages adds 4 front pages with
        // contents and 1 without.
        _contentsCheck.Click += (_, _) => UpdateEstimate();
        foreach (var extra in new CheckBox[] { _chaptersCheck, _restrictedCheck, _signoffCheck, _contentsCheck })
        {
            moreSettings.Children.Add(extra);
        }
        columnRight.Children.Add(new Expander { Header = "More settings", Content = moreSettings, Margin = new Thickness(0, 18, 0, 0) });

        _error = Controls.CzText.Hint(string.Empty, warning: true);
        _error.Margin = new Thickness(0, 12, 0, 0);
        Body.Children.Add(_error);

        var footerLeft = new StackPanel { Orientation = Orientation.Horizontal };
        var clock = Controls.CzIcons.Create("clock", 16);
        clock.Margin = new Thickness(0, 0, 6, 0);
        footerLeft.Children.Add(clock);
        _estimate = Small(string.Empty, "CZ.Brush.InkMuted");
        _estimate.FontSize = 13;
        footerLeft.Children.Add(_estimate);
        SetFooterLeft(footerLeft);

        var cancel = Controls.CzButtons.Secondary("Cancel");
        cancel.IsCancel = true;
        var ok = Controls.CzButtons.Primary("Create report");
        ok.IsDefault = true;
        ok.Click += (_, _) => Accept();
        SetFooterButtons(cancel, ok);

        // Only enabled boxes are touched, so blocked sections stay unticked and always-included
        // ones stay ticked, whatever was remembered.
        var excluded = _lastExcluded ?? new HashSet<string>();
        foreach (var kv in _sectionChecks.Where(kv => kv.Value.IsEnabled))
        {
            kv.Value.IsChecked = !excluded.Contains(kv.Key);
        }
        UpdateEstimate();
    }

    /// <summary>
    /// Falls back to WholeSite if no item or an untagged item is selected.
    /// </summary>
    private ReportScopeKind ScopeKind =>
        (_scopeCombo.SelectedItem as ComboBoxItem)?.Tag is ReportScopeKind k ? k : ReportScopeKind.WholeSite;

    /// <summary>
    /// These analyses get a shorter title in the section grid; the rest keep their ReportText
    /// title.
    /// </summary>
    private static string SectionTitle(string key, string title) => key switch
    {
        "irrigation" => "Irrigation brief",
        "tolerance" => "Tolerance",
        "pollination" => "Pollination",
        _ => title,
    };

    /// <summary>
    /// A null Sections means every analysis key. Blocked keys are removed so a preset can still
    /// match the ticked boxes when some sections cannot run.
    /// </summary>
    private IEnumerable<string> SectionsOf(Preset preset) =>
        (preset.Sections ?? ReportText.Analyses.Select(a => a.Key).ToArray()).Where(k => !_blocked.ContainsKey(k));

    private void ApplyPreset(Preset preset)
    {
        // Only enabled analysis boxes change. Always-included and blocked boxes keep their state.
        var chosen = new HashSet<string>(SectionsOf(preset));
        _applyingPreset = true;
        foreach (var analysis in ReportText.Analyses)
        {
            if (_sectionChecks.TryGetValue(analysis.Key, out var box) && box.IsEnabled)
            {
                box.IsChecked = chosen.Contains(analysis.Key);
            }
        }
        _applyingPreset = false;
        UpdateEstimate();
    }

    /// <summary>
    /// Returns only enabled, ticked analysis keys. The four always-included sections and any
    /// blocked section are never part of the result.
    /// </summary>
    private HashSet<string> Chosen()
    {
        return new HashSet<string>(ReportText.Analyses.Select(a => a.Key)
            .Where(k => _sectionChecks.TryGetValue(k, out var box) && box.IsEnabled && box.IsChecked == true));
    }

    /// <summary>
    /// Example: design has 3 sample pages. At 1140 plants the growth factor is √4 = 2, giving 6
    /// pages. At 100 plants √0.35 ≈ 0.59 is raised to 1, so sections never shrink below the sample.
    /// Growth stops at 2.5, reached from about 1781 plants. An unknown key counts as 1 page.
    /// </summary>
    private int PagesOf(string key)
    {
        if (!SamplePages.TryGetValue(key, out var sample)) return 1;
        // some sections grow with the number of plants
        var growth = key is "design" or "collision" or "tolerance" or "nutrients" or "light"
            ? Math.Max(1, Math.Min(2.5, Math.Sqrt(_plants / 285.0)))
            : 1;
        return Math.Max(1, (int)Math.Round(sample * growth));
    }

    /// <summary>
    /// Example with no optional sections, 285 plants and contents on: 4 + 1 + 1 + 3 + 4 = 13 pages.
    /// </summary>
    private int Pages(IEnumerable<string> sections, bool contents) =>
        (contents ? SamplePages["front"] : 1) + PagesOf("summary") + PagesOf("site") + PagesOf("design")
        + PagesOf("appendix") + sections.Sum(PagesOf);

    private void UpdateEstimate()
    {
        if (_estimate is null || _applyingPreset) return;
        var chosen = Chosen();
        int pages = Pages(chosen, _contentsCheck?.IsChecked != false);
        // Example: water and light at 285 plants, standard detail: 4 + (4 + 8) × 1 = 16 s.
        // Rounding up to a multiple of 5 gives 20. High detail gives 4 + 16.8 = 20.8, shown as 25.
        // Below 71 plants the scale stops at 0.5.
        var computeSeconds = 4 + chosen.Sum(k => SampleSeconds.TryGetValue(k, out var s) ? s : 1) * Math.Max(0.5, Math.Sqrt(_plants / 285.0)) * (_mapDetail?.SelectedIndex == 1 ? 1.4 : 1);
        var seconds = (int)(Math.Ceiling(computeSeconds / 5.0) * 5);
        _estimate.Text = Tr.F("≈ {0} pages · about {1} s · PDF and HTML", pages, seconds);
        // The +4 counts the always-included summary, site, design and appendix.
        _sectionCount.Text = Tr.F("{0} of {1}", chosen.Count + 4, ReportText.Analyses.Count + 4);
        // A card is highlighted when its preset's sections, minus blocked ones, equal the ticked
        // set. Its counter always assumes contents pages are on.
        for (var index = 0; index < Presets.Length; index++)
        {
            var (card, counter) = _presetCards[index];
            var matches = new HashSet<string>(SectionsOf(Presets[index])).SetEquals(chosen);
            // FindResource sets a fixed brush that replaces the resource reference PresetCard set,
            // so a later theme change is not picked up by the card.
            card.BorderBrush = (Brush)FindResource(matches ? "CZ.Brush.Canopy600" : "CZ.Brush.Border");
            card.Background = (Brush)FindResource(matches ? "CZ.Brush.Canopy50" : "CZ.Brush.Surface");
            card.BorderThickness = new Thickness(matches ? 2 : 1);
            // The 2-pixel border uses 1 less padding than the 1-pixel one, so the card keeps its
            // size when highlighted.
            card.Padding = matches ? new Thickness(13, 9, 13, 9) : new Thickness(14, 10, 14, 10);
            counter.Text = Tr.F("≈ {0} pages", Pages(SectionsOf(Presets[index]), true));
        }
    }

    /// <summary>
    /// Each call appends to _presetCards, so cards must be built in the same order as Presets.
    /// </summary>
    private Border PresetCard(Preset preset)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 8), Cursor = System.Windows.Input.Cursors.Hand,
        };
        card.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");
        card.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Surface");
        var row = new DockPanel();

        var badge = new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        badge.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Canopy50");
        badge.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "CZ.Brush.Canopy700");
        var icon = Controls.CzIcons.Create(preset.Icon, 18);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        badge.Child = icon;
        DockPanel.SetDock(badge, Dock.Left);
        row.Children.Add(badge);

        var counter = Small(string.Empty, "CZ.Brush.InkMuted");
        counter.FontWeight = FontWeights.SemiBold;
        var counterChip = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 2, 8, 2), VerticalAlignment = VerticalAlignment.Top, Child = counter };
        counterChip.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.SurfaceSunken");
        DockPanel.SetDock(counterChip, Dock.Right);
        row.Children.Add(counterChip);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock { Text = preset.Title, FontSize = 14, FontWeight = FontWeights.SemiBold };
        title.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.Ink");
        text.Children.Add(title);
        text.Children.Add(Small(preset.Detail, "CZ.Brush.InkMuted"));
        row.Children.Add(text);

        card.Child = row;
        // Clicking anywhere on the card ticks that preset's sections.
        card.MouseLeftButtonUp += (_, _) => ApplyPreset(preset);
        _presetCards.Add((card, counter));
        return card;
    }

    /// <summary>
    /// A blocked row shows its reason chip; any other row shows a page count that is computed once
    /// here and not updated later. Always-included boxes are checked and disabled, and blocked
    /// boxes are unchecked and disabled. The box is registered under its key, so a repeated key
    /// replaces the earlier box.
    /// </summary>
    private FrameworkElement SectionRow(string key, string title, bool always = false)
    {
        var row = new DockPanel { Margin = new Thickness(0, 3, 12, 3) };
        var blocked = _blocked.TryGetValue(key, out var reason);
        if (blocked)
        {
            var chip = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 1, 8, 1), VerticalAlignment = VerticalAlignment.Center };
            chip.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.SurfaceSunken");
            chip.Child = Small(reason!, "CZ.Brush.InkMuted");
            DockPanel.SetDock(chip, Dock.Right);
            row.Children.Add(chip);
        }
        else
        {
            var pages = Small(Tr.F("{0} p", PagesOf(key)), "CZ.Brush.InkMuted");
            pages.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(pages, Dock.Right);
            row.Children.Add(pages);
        }
        var box = new CheckBox { Content = title, IsChecked = always || !blocked, IsEnabled = !always && !blocked, VerticalAlignment = VerticalAlignment.Center };
        if (always) box.ToolTip = "Always in the report";
        if (blocked)
        {
            box.IsChecked = false;
            // Only wind and pollination are ever put in _blocked, so any blocked key other than
            // wind gets the pollination hint.
            box.ToolTip = key == "wind"
                ? "Set the wind climate first (Analyze > Wind climate)."
                : "Add the pollination data of these species in the Plant Library.";
        }
        // Programmatic IsChecked changes do not raise Click, so only user clicks reach this
        // handler.
        box.Click += (_, _) => UpdateEstimate();
        _sectionChecks[key] = box;
        row.Children.Add(box);
        return row;
    }

    private static TextBlock Label(string text, double top = 0, double bottom = 8)
    {
        var label = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, top, 0, bottom) };
        label.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
        return label;
    }

    private static TextBlock Small(string text, string brush)
    {
        var line = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        line.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return line;
    }

    private static Border Chip(string icon, string text)
    {
        var inner = new StackPanel { Orientation = Orientation.Horizontal };
        var glyph = Controls.CzIcons.Create(icon, 14);
        glyph.Margin = new Thickness(0, 0, 6, 0);
        inner.Children.Add(glyph);
        inner.Children.Add(new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        var chip = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Left, Child = inner };
        chip.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.SurfaceSunken");
        chip.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "CZ.Brush.InkMuted");
        return chip;
    }

    private static TextBox Field(Grid grid, int row, int column, string label, string value, string? placeholder = null)
    {
        var column0 = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        var caption = new TextBlock { Text = label, FontSize = 13, Margin = new Thickness(0, 0, 0, 4) };
        caption.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.Ink");
        column0.Children.Add(caption);
        var box = new TextBox { Text = value ?? string.Empty, Height = 36, VerticalContentAlignment = VerticalAlignment.Center };
        if (placeholder is not null) box.ToolTip = placeholder;
        column0.Children.Add(box);
        Grid.SetRow(column0, row);
        Grid.SetColumn(column0, column);
        grid.Children.Add(column0);
        return box;
    }

    /// <summary>
    /// The selected index is clamped into range. For example, 5 with three items becomes 2, and -1
    /// becomes 0.
    /// </summary>
    private static ComboBox Combo(int selected, params string[] items)
    {
        var combo = new ComboBox();
        foreach (var item in items) combo.Items.Add(item);
        combo.SelectedIndex = Math.Max(0, Math.Min(items.Length - 1, selected));
        return combo;
    }

    /// <summary>
    /// The getter and setter let one drop zone serve any path field. Refresh reads the path through
    /// the getter, so the label shows the file name, or the caption when no path is set.
    /// </summary>
    private static FrameworkElement DropZone(string label, Func<string?> get, Action<string?> set)
    {
        var host = new Grid { Height = 40, Cursor = System.Windows.Input.Cursors.Hand, AllowDrop = true, Background = Brushes.Transparent };
        var frame = new System.Windows.Shapes.Rectangle { RadiusX = 10, RadiusY = 10, StrokeThickness = 1.2, StrokeDashArray = new DoubleCollection { 4, 3 } };
        frame.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "CZ.Brush.BorderControl");
        host.Children.Add(frame);
        var content = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        content.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "CZ.Brush.InkMuted");
        var glyph = Controls.CzIcons.Create("download", 14);
        glyph.Margin = new Thickness(0, 0, 6, 0);
        content.Children.Add(glyph);
        var text = new TextBlock { FontSize = 13, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 150 };
        content.Children.Add(text);
        host.Children.Add(content);
        void Refresh()
        {
            var path = get();
            text.Text = string.IsNullOrWhiteSpace(path) ? label : Path.GetFileName(path);
            host.ToolTip = string.IsNullOrWhiteSpace(path) ? "Click to choose a picture (PNG, JPG, SVG), or drop one here" : path;
        }
        Refresh();
        host.MouseLeftButtonUp += (_, _) =>
        {
            var dialog = new OpenFileDialog { Filter = "Images (*.png;*.jpg;*.jpeg;*.svg)|*.png;*.jpg;*.jpeg;*.svg|All files|*.*" };
            // The path is stored and the label refreshed only when the user confirms a file.
            if (dialog.ShowDialog() == true) { set(dialog.FileName); Refresh(); }
        };
        host.Drop += (_, e) =>
        {
            // Only the first dropped file is taken, and only if it exists on disk. Its extension
            // is not checked here.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files && File.Exists(files[0])) { set(files[0]); Refresh(); }
        };
        return host;
    }

    /// <summary>
    /// Each check returns before any static field is written, so a failed attempt keeps the
    /// previous choices. The error text stays until the next attempt.
    /// </summary>
    private void Accept()
    {
        if (string.IsNullOrWhiteSpace(_projectBox.Text))
        {
            _error.Text = "Give the project a name - it is the title of the report.";
            return;
        }
        if (ScopeKind == ReportScopeKind.Zones
            && !_zoneList.Items.Cast<CheckBox>().Any(c => c.IsChecked == true && c.IsEnabled))
        {
            _error.Text = "Tick at least one zone with plants, or report on the whole site.";
            return;
        }

        var chosen = Chosen();
        // Blocked analyses are not in Chosen, so they end up excluded from the report.
        var excluded = new HashSet<string>(ReportText.Analyses.Select(a => a.Key).Where(k => !chosen.Contains(k)));
        // Must mirror the index order used in the constructor.
        var language = _language.SelectedIndex == 3 ? ReportLanguage.Es : _language.SelectedIndex == 2 ? ReportLanguage.Ar : _language.SelectedIndex == 1 ? ReportLanguage.Fr : ReportLanguage.En;

        _lastSite = _siteBox.Text;
        _lastAuthor = _authorBox.Text;
        _lastCompany = _companyBox.Text;
        _lastClient = _clientBox.Text;
        _lastCompanyLogo = _companyLogo;
        _lastClientLogo = _clientLogo;
        // Written only when a base map exists, so a model without one does not overwrite the saved
        // mode.
        if (_baseMapCombo.IsEnabled) BaseMapUnderlay.Mode = _baseMapCombo.SelectedIndex;
        _lastPaper = _paper.SelectedIndex;
        _lastIrrigation = _irrigationCombo.SelectedIndex;
        _lastLanguage = language;
        _lastTables = _tablesCombo.SelectedIndex;
        _lastProfile = _profileCombo.SelectedIndex;
        _lastRowNumbers = _rowNumbersCombo.SelectedIndex;
        _lastMapDetail = _mapDetail.SelectedIndex;
        _lastBudgetDetail = _budgetDetailCombo.SelectedIndex;
        _lastRestricted = _restrictedCheck?.IsChecked == true;
        _lastSignoff = _signoffCheck?.IsChecked == true;
        _lastChapters = _chaptersCheck?.IsChecked == true;
        _lastContents = _contentsCheck?.IsChecked == true;
        // Blocked keys are left out, so those sections return ticked in a later dialog once their
        // data is present.
        _lastExcluded = new HashSet<string>(excluded.Where(k => !_blocked.ContainsKey(k)));

        // All text is trimmed, and a null logo becomes an empty path. Map detail becomes MapScale
        // 3 for High and 2 for Standard. ScopeZoneIds is collected from the ticked, enabled zone
        // boxes whatever the scope, with each box's Tag holding the zone id.
        Options = new FullReportOptions
        {
            ProjectName = _projectBox.Text.Trim(),
            SiteLabel = _siteBox.Text.Trim(),
            Description = _descriptionBox.Text.Trim(),
            AuthorName = _authorBox.Text.Trim(),
            CompanyName = _companyBox.Text.Trim(),
            ClientName = _clientBox.Text.Trim(),
            CompanyLogoPath = (_companyLogo ?? string.Empty).Trim(),
            ClientLogoPath = (_clientLogo ?? string.Empty).Trim(),
            Paper = _paper.SelectedIndex == 1 ? ReportPaper.A3Landscape : ReportPaper.A4Landscape,
            Language = language,
            AnalysisDate = _datePicker.SelectedDate ?? DateTime.Today,
            IrrigationEfficiency = _irrigationCombo.SelectedIndex == 1 ? 0.81 : 0.75,
            IncludeRestrictedCrew = _restrictedCheck?.IsChecked == true,
            ExcludedSections = excluded,
            MapScale = _mapDetail.SelectedIndex == 1 ? 3 : 2,
            BudgetFullDetail = _budgetDetailCombo.SelectedIndex == 1,
            IncludeContents = _contentsCheck?.IsChecked == true,
            IncludeSignoff = _signoffCheck?.IsChecked == true,
            Scope = ScopeKind,
            ScopeZoneIds = _zoneList.Items.Cast<CheckBox>().Where(c => c.IsChecked == true && c.IsEnabled).Select(c => (string)c.Tag!).ToList(),
            ScopeInstanceIds = _selectedPlantIds,
            ScopeCrop = _viewCrop,
            ScopeViewName = _viewName,
            ZoneChapters = _chaptersCheck?.IsChecked == true,
            CombineIdenticalRows = _tablesCombo.SelectedIndex == 1 ? true : _tablesCombo.SelectedIndex == 2 ? false : null,
            Profile = _profileCombo.SelectedIndex == 1 ? ReportProfile.Landscape : _profileCombo.SelectedIndex == 2 ? ReportProfile.Agricultural : ReportProfile.Auto,
            RowNumbers = _rowNumbersCombo.SelectedIndex == 1 ? true : _rowNumbersCombo.SelectedIndex == 2 ? false : null,
        };
        // Setting DialogResult closes the modally shown dialog and returns true to the caller,
        // which can then read Options.
        DialogResult = true;
    }
}
