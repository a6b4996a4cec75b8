using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop;

public sealed partial class MainWindow : Window, IPlantEditor
{
    private UIElement BuildTopBar()
    {
        DockPanel row = new() { Margin = new Thickness(0, 8, 0, 8) };
        // Project button: a folder icon plus the project name and its saved state, stacked.
        Border logoTile = new()
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 10, 0),
            Child = CzIcons.Create("folder", 18),
        };
        logoTile.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Surface");
        logoTile.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");
        ((FrameworkElement)logoTile.Child).HorizontalAlignment = HorizontalAlignment.Center;
        ((FrameworkElement)logoTile.Child).VerticalAlignment = VerticalAlignment.Center;
        _projectName = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold };
        _projectState = new TextBlock { FontSize = 12 };
        _projectState.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
        _projectName.TextTrimming = TextTrimming.CharacterEllipsis;
        _projectState.TextTrimming = TextTrimming.CharacterEllipsis;
        StackPanel projectText = new() { VerticalAlignment = VerticalAlignment.Center, MaxWidth = 380 };
        projectText.Children.Add(_projectName);
        projectText.Children.Add(_projectState);
        logoTile.Margin = new Thickness(0);
        Button project = new() { Content = logoTile, Height = 40, Width = 40, Padding = new Thickness(0), Margin = new Thickness(4, 0, 8, 0), ToolTip = "Project: new, open, save (Ctrl+N, Ctrl+O, Ctrl+S)" };
        project.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.App.Ghost");
        project.Click += (_, _) => ProjectMenu(project);
        InChrome(project);
        StackPanel projectWrap = new() { Orientation = Orientation.Horizontal };
        projectWrap.Children.Add(project);
        projectWrap.Children.Add(projectText);
        DockPanel.SetDock(projectWrap, Dock.Left);
        row.Children.Add(projectWrap);

        _myFarmsButton = CzButtons.AppGhost(string.Empty);
        _myFarmsButton.Content = BarContent("farms", "My Farms");
        _myFarmsButton.Height = 40;
        _myFarmsButton.Margin = new Thickness(4, 0, 0, 0);
        _myFarmsButton.ToolTip = "My Farms: all the farms you manage, your clients, agreements and invoices";
        _myFarmsButton.Click += (_, _) => OpenMyFarms();
        InChrome(_myFarmsButton);
        DockPanel.SetDock(_myFarmsButton, Dock.Left);
        row.Children.Add(_myFarmsButton);

        Border searchBox = new() { MaxWidth = 480, MinWidth = 200, HorizontalAlignment = HorizontalAlignment.Left, Height = 40, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Margin = new Thickness(20, 0, 12, 0) };
        searchBox.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Surface");
        searchBox.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");
        Grid field = new();
        field.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        field.ColumnDefinitions.Add(new ColumnDefinition());
        field.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The magnifying glass, the search box with its placeholder, and the shortcut chip.
        FrameworkElement searchIcon = CzIcons.Create("search", 18);
        searchIcon.Margin = new Thickness(12, 0, 8, 0);
        searchIcon.SetResourceReference(TextElement.ForegroundProperty, "CZ.Brush.InkMuted");
        field.Children.Add(searchIcon);
        _search = new TextBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent, VerticalContentAlignment = VerticalAlignment.Center, FontSize = 14 };
        _search.SetResourceReference(Control.ForegroundProperty, "CZ.Brush.Ink");
        _search.SetResourceReference(TextBox.CaretBrushProperty, "CZ.Brush.Ink");
        TextBlock placeholder = new() { Text = "Search tools, analyses, places or coordinates", VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false, Margin = new Thickness(2, 0, 0, 0) };
        placeholder.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
        _search.TextChanged += (_, _) => placeholder.Visibility = string.IsNullOrEmpty(_search.Text) ? Visibility.Visible : Visibility.Collapsed;
        Grid box = new();
        box.Children.Add(placeholder);
        box.Children.Add(_search);
        Grid.SetColumn(box, 1);
        field.Children.Add(box);
        var kbdSearch = ShellUi.Chip("Ctrl K");
        kbdSearch.Margin = new Thickness(8, 0, 10, 0);
        Grid.SetColumn(kbdSearch, 2);
        field.Children.Add(kbdSearch);
        searchBox.Child = field;
        InChrome(searchBox);
        DockPanel.SetDock(searchBox, Dock.Left);
        _searchResults = new System.Windows.Controls.Primitives.Popup { PlacementTarget = searchBox, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true };
        WireToolSearch();
        _undo = CzButtons.Icon(CzIcons.Create("undo", 20), "Undo (Ctrl+Z)");
        _undo.Click += (_, _) => Undo();
        _redo = CzButtons.Icon(CzIcons.Create("redo", 20), "Redo (Ctrl+Y)");
        _redo.Click += (_, _) => Redo();

        // A fixed spacer docked on the right of the bar.
        Border centerSlot = new() { Width = 140 };
        DockPanel.SetDock(centerSlot, Dock.Right);
        row.Children.Add(centerSlot);

        // Right: account, help, theme, language.
        Button help = CzButtons.Icon(CzIcons.Create("help", 20), "Help and keyboard shortcuts");
        help.Click += (_, _) => HelpMenu(help);
        Button theme = CzButtons.Icon(CzIcons.Create("moon", 20), "Theme: system, light or dark");
        theme.Click += (_, _) => ThemeMenu(theme);
        Button lang = CzButtons.AppGhost(string.Empty);
        StackPanel langPanel = new() { Orientation = Orientation.Horizontal };
        langPanel.Children.Add(CzIcons.Create("globe", 18));
        _langLabel = new TextBlock { Text = LocalizationService.CurrentLanguageCode?.ToUpperInvariant() ?? "EN", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        Tr.SetSkip(_langLabel, true); // the code is a value, never translated
        langPanel.Children.Add(_langLabel);
        lang.Content = langPanel;
        lang.Padding = new Thickness(10, 0, 10, 0);
        lang.ToolTip = "Language";
        lang.Click += (_, _) => LanguageMenu(lang);
        Button account = BuildAccountButton();
        foreach (UIElement item in new UIElement[] { account, help, theme, lang })
        {
            InChrome(item);
            DockPanel.SetDock(item, Dock.Right);
            row.Children.Add(item);
        }

        // The report action and the 3D view button.
        Button report = new() { Height = 40, Margin = new Thickness(8, 0, 12, 0), ToolTip = "Full report: every analysis in one report (HTML, PDF)" };
        _reportButton = report;
        report.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.App.Primary");
        report.Content = BarContent("report", "Full report");
        report.Click += (_, _) => RunFullReport();
        _view3DButton = CzButtons.App(string.Empty);
        _view3DButton.Content = BarContent("cube", "3D view");
        _view3DButton.ToolTip = "3D view: the planting in 3D, growing over the years (the map stays for editing)";
        _view3DButton.Click += (_, _) => ToggleView();
        foreach (UIElement item in new UIElement[] { report, _view3DButton })
        {
            InChrome(item);
            DockPanel.SetDock(item, Dock.Right);
            row.Children.Add(item);
        }

        // The history arrows.
        foreach (Button item in new[] { _redo, _undo })
        {
            InChrome(item);
            DockPanel.SetDock(item, Dock.Right);
            row.Children.Add(item);
        }

        row.Children.Add(searchBox);

        // The bar turns compact when the search box gets narrow; the two thresholds
        // differ so that it does not flip back and forth at one width.
        row.SizeChanged += (_, _) =>
        {
            double width = searchBox.ActualWidth;
            bool compact = _compactBar ? width < 380 : width < 210;
            if (compact == _compactBar)
                return;
            _compactBar = compact;
            _reportButton.Content = BarContent("report", "Full report");
            _myFarmsButton.Content = BarContent("farms", "My Farms");
            _view3DButton.Content = BarContent(_show3D ? "map" : "cube", _show3D ? "2D map" : "3D view");
        };
        return row;
    }

    /// <summary>In a compact bar the buttons show only their icon.</summary>
    private UIElement BarContent(string icon, string text)
    {
        return _compactBar ? CzIcons.Create(icon, 18) : IconText(icon, text);
    }

    private static UIElement IconText(string icon, string text)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal };
        FrameworkElement glyph = CzIcons.Create(icon, 18);
        glyph.Margin = new Thickness(0, 0, 8, 0);
        panel.Children.Add(glyph);
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    /// <summary>Builds the map card: the view area, the tools pill, the layers panel,
    /// the year bar, the zoom pill and the floating hint chip.</summary>
    /// <returns>The map card element.</returns>
    private UIElement BuildMapCard()
    {
        Border card = new() { Margin = new Thickness(0, 0, 12, 12), CornerRadius = new CornerRadius(20) };
        card.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Canvas");
        Grid mapSurface = new();
        card.Child = mapSurface;
        card.SizeChanged += (_, _) =>
            mapSurface.Clip = new System.Windows.Media.RectangleGeometry(
                new Rect(0, 0, card.ActualWidth, card.ActualHeight),
                20, 20);
        Grid viewArea = ViewArea();
        viewArea.PreviewMouseDown += (_, _) => { _speciesPicker.IsOpen = false; _analysisPicker.IsOpen = false; };
        mapSurface.Children.Add(viewArea);

        Grid overlay = new() { Margin = new Thickness(12) };
        overlay.SizeChanged += (_, _) => PlaceOverlays();
        mapSurface.Children.Add(overlay);

        _projectPanel = new ProjectPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            ParcelHistory = OpenParcelHistory,
            RefreshRequested = RefreshPanels
        };
        _projectPanel.CollapsedChanged += PlaceOverlays;
        overlay.Children.Add(_projectPanel);

        _toolsPill = BuildTools();
        overlay.Children.Add(_toolsPill);
        _layers = new LayersPanel { HorizontalAlignment = HorizontalAlignment.Right };
        _layers.BasemapChanged += BasemapChanged;
        _layers.LiveChanged += LiveChanged;
        StartLiveWork();
        WireCropHealth();
        _layers.ImageAction += ImageAction;
        _layers.LayerChosen += key => ApplyLayer(key, asked: true);
        _layers.UpdateRequested += () => ApplyLayer(_layers.Active, asked: true);
        _layers.LabelsChanged += mode =>
        {
            _labelMode = mode == "none" ? null : mode;
            PushMap(false);
            Script($"cz.labels({(_labelMode != null ? "true" : "false")})");
        };
        _layers.OverlaysChanged += (zones, origin) => Script($"cz.overlays({{zones:{(zones ? "true" : "false")},origin:{(origin ? "true" : "false")}}})");
        overlay.Children.Add(_layers);

        // The feature sheet docks on the right, over the map.
        _sheetHost = new Grid { HorizontalAlignment = HorizontalAlignment.Right, Width = 760, Visibility = Visibility.Collapsed };
        overlay.Children.Add(_sheetHost);
        overlay.Children.Add(BuildToasts());
        CzResultsSheet.DockHost = DockSheet;
        CzResultsSheet.SelectPlants = ids =>
        {
            Select(ids);
            Script($"cz.focus({JsonSerializer.Serialize(ids)})");
        };
        _yearBar = new YearBar { VerticalAlignment = VerticalAlignment.Bottom };
        _yearBar.Changed += (year, month) =>
            _host.SetAnalysisYear(year, month, _ => { }, ex => _status.Text = ex.Message);
        _yearBar.Changed += (_, month) => Push3DMonth(month);
        overlay.Children.Add(_yearBar);

        _zoomPill = BuildZoom();
        overlay.Children.Add(_zoomPill);
        _hintChip = new Border
        {
            CornerRadius = new CornerRadius(14), Padding = new Thickness(14, 7, 14, 7),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
            Visibility = Visibility.Collapsed, Child = _hintText, IsHitTestVisible = false
        };
        _hintChip.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Ink");
        _hintText.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.Surface");
        overlay.Children.Add(_hintChip);
        overlay.Children.Add(BuildLicenceBar());
        _drawBar = BuildDrawBar();
        overlay.Children.Add(_drawBar);
        _viewSwitch = new CzSegmented(new[] { "Map", "3D" }) { Width = 200 };
        _viewSwitch.SelectionChanged += (_, _) => Show3D(_viewSwitch.SelectedIndex == 1);
        _viewSwitchHost = ShellUi.Float(_viewSwitch, new Thickness(4), 14);
        _viewSwitchHost.HorizontalAlignment = HorizontalAlignment.Center;
        _viewSwitchHost.VerticalAlignment = VerticalAlignment.Top;
        _viewSwitchHost.Visibility = Visibility.Collapsed;
        overlay.Children.Add(_viewSwitchHost);

        _speciesPicker = new SpeciesPicker();
        _speciesPicker.SpeciesChosen += id =>
            _species.SelectedItem = _species.Items.Cast<ComboBoxItem>()
                .FirstOrDefault(i => (string?)i.Tag == id);
        _speciesPicker.Started += mode =>
        {
            if (mode == "change")
                ApplySpeciesChange();
            else if (mode == "line" && _editLine != null)
                ApplyLineEdit();
            else if (mode == "rows" && _pendingRows != null)
                PlantPendingRows();
        };
        _speciesPicker.Closed += (_, _) => { _editLine = null; CancelRowsReview(); };
        _speciesPicker.OptionsChanged += PreviewRows;
        _speciesPicker.DirectionAsked += RowsDirection;
        _speciesPicker.AgeChanged += age => _age.Text = age.ToString(CultureInfo.InvariantCulture);
        _analysisPicker = new AnalysisPicker();
        PlaceOverlays();
        return card;
    }

    /// <summary>The line-drawing bar: the point count, an undo-point action, cancel and finish.
    /// Built on the shared float card.</summary>
    /// <returns>The bar element.</returns>
    private Grid BuildDrawBar()
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(8) };
        row.Children.Add(_drawCount);
        Button undo = CzButtons.AppGhost("Undo point");
        undo.ToolTip = "Remove the last point (Backspace)";
        undo.Click += (_, _) => Script("cz.undoPoint()");
        Button cancel = CzButtons.AppGhost("Cancel");
        cancel.ToolTip = "Stop drawing (Esc)";
        cancel.Click += (_, _) => { FinishLine(null); SetMode("select"); };
        _drawFinish = new Button { Content = IconText("check", "Finish"), Height = 40, Margin = new Thickness(6, 0, 0, 0), ToolTip = "Create it (Enter)" };
        _drawFinish.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.App.Primary");
        _drawFinish.Click += (_, _) => Script("cz.finish()");
        foreach (UIElement item in new UIElement[] { undo, cancel, _drawFinish })
            row.Children.Add(item);
        Grid bar = ShellUi.Float(row);
        bar.HorizontalAlignment = HorizontalAlignment.Center;
        bar.VerticalAlignment = VerticalAlignment.Top;
        bar.Visibility = Visibility.Collapsed;
        return bar;
    }
}
