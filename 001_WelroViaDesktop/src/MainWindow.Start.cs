using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Budget;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Livestock;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI;
using RevitLandscapePlugin.UI.Controls;
using WelroVia.Desktop.Cloud;
using WelroVia.Desktop.Manage;
using WelroVia.Desktop.Shell;

namespace WelroVia.Desktop;

/// <summary>
/// The main window's start, and what keeps it showing the project: the layout, the refresh after
/// an edit, opening and saving projects, and the windows the rail, menus and guide open.
/// </summary>
public sealed partial class MainWindow : Window, IPlantEditor
{
    public MainWindow()
    {
        _state = new AppState();
        _host = new AppHost(_state, this);
        WelroViaHost.Current = _host;
        // The windows that change plants through the host (a windbreak placed, trees replanted, the
        // analysis year moved) are shown on the plan at once.
        _host.PlantsChanged += () => Dispatcher.BeginInvoke(new Action(() => RefreshAll(false)));
        // The animals of the project go into the full report and the budget.
        FullReportService.AnimalsSource = () => AnimalReportData.Build(_state.Project, DateTime.Today);
        BudgetEngine.AnimalsSource = () => LivestockFarm.BudgetOf(_state.Project, DateTime.Today);

        _web = new WebView2CompositionControl();
        _web3d = new WebView2CompositionControl { Visibility = Visibility.Collapsed };
        // The chosen species and age: the species picker writes them, the planting tools read them.
        _species = new ComboBox();
        _age = new TextBox { Text = "0" };
        _status = new TextBlock { FontSize = 12, Margin = new Thickness(12, 0, 12, 8), TextTrimming = TextTrimming.CharacterEllipsis };
        _status.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
        _hintText = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, MaxWidth = 640 };
        _hintTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _hintTimer.Tick += (_, _) => HideHintAfterDelay();
        _drawCount = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 12, 0) };

        Title = "WelroVia";
        Width = 1440;
        Height = 900;
        MinWidth = 1024;
        MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(TextElement.ForegroundProperty, "CZ.Brush.Ink");
        // The top bar is the title bar: its buttons take clicks (InChrome), the rest drags the
        // window, and the caption buttons sit in the space the bar keeps free on its right. The
        // caption buttons show through the Mica ground, which Windows 11 (22H2) has; older
        // Windows keep their own title bar.
        if (Environment.OSVersion.Version.Build >= 22621)
            System.Windows.Shell.WindowChrome.SetWindowChrome(this, new System.Windows.Shell.WindowChrome
            {
                CaptionHeight = 56,
                ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(-1),
                UseAeroCaptionButtons = true,
            });
        AppTheme.UseMicaGround(this);

        // The rail on the left; the top bar, the map card and the status line beside it.
        var mapCard = BuildMapCard();
        var rail = BuildRail();
        var topBar = BuildTopBar();
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRowSpan(rail, 3);
        root.Children.Add(rail);
        foreach (var (element, row) in new[] { (topBar, 0), (mapCard, 1), ((UIElement)_status, 2) })
        {
            Grid.SetColumn(element, 1);
            Grid.SetRow(element, row);
            root.Children.Add(element);
        }
        _shellRoot = root;
        Content = root;

        FitRootToWindowState(root);
        StateChanged += (_, _) => FitRootToWindowState(root);
        PreviewKeyDown += OnShellKey;
        Loaded += async (_, _) => await InitMap();
        // Closing the window asks before unsaved work is lost.
        Closing += (_, e) => { if (!ConfirmDiscard()) e.Cancel = true; };

        // The blank project the program starts with is a new farm: the guide walks it through.
        _state.Project.Guide ??= new ProjectGuide();
        FillSpecies();
        ResetHistory();
        RefreshPanels();
        UpdateTitle();
    }

    // ------------------------------------------------------------------ refresh

    /// <summary>
    /// Shows the project as it now is after a change: the plan, the panels, the title, the year
    /// bar and the 3D view, with an undo step for the change. <paramref name="refit"/>,
    /// <paramref name="zoom"/> and <paramref name="flyTo"/> move the map onto the whole project;
    /// <paramref name="laying"/> false leaves the plants on the map as they are and redraws the
    /// fields only; <paramref name="rebuild"/> rebuilds the analysis scene first;
    /// <paramref name="undoMarker"/> false adds no undo step.
    /// </summary>
    public void RefreshAll(bool refit = false, bool zoom = false, bool flyTo = false, bool laying = true,
        bool rebuild = false, bool undoMarker = true)
    {
        if (rebuild) _host.PrepareScene();
        if (undoMarker) RecordHistory();
        if (laying) PushMap(refit || zoom || flyTo);
        else PushCrops();
        _yearBar?.Set(_state.Project.CurrentAnalysisYearOffset, _state.Project.CurrentAnalysisMonth);
        LayerAfterChange();
        RefreshPanels();
        RefreshHarvest();
        UpdateTitle();
        Refresh3DSoon();
    }

    /// <summary>The side panel, the legend, the rail and the project button, for the project as it is.</summary>
    private void RefreshPanels()
    {
        if (_projectPanel == null) return;
        var selected = PlantsOf(_selection);
        if (selected.Count > 0 || _labelMode == "numbers") EnsureCodes();
        _projectPanel.Refresh(_state, CurrentNextStep(), PlantLayers.SpeciesColors(_state), selected, _layerResult, _codes,
            this, EditZone, () => ChooseTool("zone"), EditZoneOutline, () => ChooseTool("detect"),
            CropsAndAnimals(), SelectedCropCard() ?? SelectedHousingCard(), GuideCard(), SelectSpecies);
        ShowLegend();
        UpdateRail();
        UpdateStale();
        UpdateProjectButton();
    }

    /// <summary>The window's title and the project button: the project's name, and whether it is saved.</summary>
    private void UpdateTitle()
    {
        Title = _state.Project.Name + (_state.Dirty ? " *" : string.Empty) + " - WelroVia";
        UpdateProjectButton();
    }

    /// <summary>Fills the scene every analysis reads from the open project.</summary>
    public void PrepareScene() => _host.PrepareScene();

    // ------------------------------------------------------------------ projects on this computer

    /// <summary>Where the farms' projects are kept on this computer: WelroVia in the documents.</summary>
    private static string ProjectsFolder()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "WelroVia");
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// True when the open project may be left: nothing is unsaved, or it was saved on this
    /// computer, or left on purpose.
    /// </summary>
    private bool ConfirmDiscard()
    {
        if (!_state.Dirty) return true;
        var answer = CzAsk.Choose(this, "Unsaved changes",
            Tr.F("{0} has changes that are not saved. Save them first?", _state.Project.Name), "Save", "Don't save");
        if (answer == CzAnswer.Cancel) return false;
        return answer == CzAnswer.No || SaveLocal(false);
    }

    private void NewProject()
    {
        if (!ConfirmDiscard()) return;
        StartProject("New project");
        // A new farm is asked once what it uses, so the tools it will not need stay out of the way.
        ChooseFarmUses(true);
    }

    /// <summary>A blank project with this name, with no file yet.</summary>
    private void StartProject(string name)
    {
        _state.New(name);
        _state.Project.Guide = new ProjectGuide();
        AfterLoad();
        _status.Text = "New project: search the site (or paste coordinates), then click its origin on the map.";
    }

    private void OpenProject()
    {
        if (!ConfirmDiscard()) return;
        var dialog = new OpenFileDialog
        {
            Title = "Open a project",
            Filter = "WelroVia project (*.welrovia)|*.welrovia|All files (*.*)|*.*",
            InitialDirectory = _state.Path != null ? Path.GetDirectoryName(_state.Path) : ProjectsFolder(),
        };
        if (dialog.ShowDialog(this) == true) Open(dialog.FileName);
    }

    /// <summary>Opens the project file in place of the open one (the caller has asked about unsaved changes); false when it could not be opened.</summary>
    internal bool Open(string path)
    {
        try { _state.Open(path); }
        catch (Exception ex)
        {
            CzAsk.Error(this, "Open a project", "This project cannot be opened.\n" + ex.Message, ex);
            return false;
        }
        AfterLoad();
        _status.Text = "Opened " + Path.GetFileName(path) + ".";
        return true;
    }

    /// <summary>A farm kept in its folder: its project there (MyFarmsHistory.ProjectIn).</summary>
    private void OpenFarmProject(string directory, string name, string id)
    {
        var file = MyFarmsHistory.ProjectIn(directory, name, id);
        if (file == null) { _status.Text = "No project in " + directory + "."; return; }
        if (ConfirmDiscard()) Open(file);
    }

    /// <summary>
    /// A project just loaded or started: nothing selected, run or reported on it yet, the map
    /// fitted to it, and undo starting from it.
    /// </summary>
    private void AfterLoad()
    {
        _selection.Clear();
        _selectedCrop = null;
        _selectedHousing = null;
        _ran.Clear();
        _ranSnapshot.Clear();
        _ranOpen.Clear();
        _reportMade = false;
        _lastReport = null;
        SalinitySimulationService.LastRun = null;
        _host.ClearSalinity();
        _layerResult = null;
        _layerStamp = null;
        _sheet?.CloseSheet();
        PrepareScene();
        IrrigationService.Clear();
        FillSpecies();
        ResetHistory();
        RefreshAll(refit: true, undoMarker: false);
    }

    /// <summary>Ctrl+S and the Save command; with <paramref name="saveAs"/> a new file is chosen.</summary>
    private void SaveProject(bool saveAs = false) => _ = saveAs ? SaveStateAs() : SaveState();

    /// <summary>Saves to the project's file (one is chosen when it has none), then the farm's copy when it has one.</summary>
    private async Task<bool> SaveState()
    {
        if (!SaveLocal(false)) return false;
        await SyncAfterSave();
        return true;
    }

    private async Task<bool> SaveStateAs()
    {
        if (!SaveLocal(true)) return false;
        await SyncAfterSave();
        return true;
    }

    /// <summary>The phone-visible copy of a project saved to a farm follows the local save.</summary>
    private async Task SyncAfterSave()
    {
        var problem = await SaveAfterSync();
        if (problem != null) _status.Text = "Saved on this computer. The farm's copy was not updated: " + problem;
    }

    /// <summary>
    /// Saves the project on this computer: to its file, or to one chosen here when it has none or
    /// when <paramref name="choose"/> asks. A chosen file names the project.
    /// </summary>
    private bool SaveLocal(bool choose)
    {
        var path = _state.Path;
        if (choose || path == null)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Save the project",
                Filter = "WelroVia project (*.welrovia)|*.welrovia",
                DefaultExt = ".welrovia",
                AddExtension = true,
                FileName = _state.Project.Name,
                InitialDirectory = path != null ? Path.GetDirectoryName(path) : ProjectsFolder(),
            };
            if (dialog.ShowDialog(this) != true) return false;
            path = dialog.FileName;
            _state.Project.Name = Path.GetFileNameWithoutExtension(path);
        }
        try { _state.Save(path); }
        catch (Exception ex)
        {
            CzAsk.Error(this, "Save the project", "The project could not be saved.\n" + ex.Message, ex);
            return false;
        }
        UpdateTitle();
        _status.Text = "Saved: " + path;
        // A project kept for a farm's site puts its folder among the recent farms (Project menu).
        if (Link is { SiteId: not null } link)
            MyFarmsHistory.Add(link.SiteId, link.SiteName, link.FarmId, link.FarmName, SiteRole(), Path.GetDirectoryName(path));
        return true;
    }

    // ------------------------------------------------------------------ projects on a farm

    /// <summary>The first site of a farm just made, named after the project and placed at its origin; the project is linked to it.</summary>
    private async Task AddFirstSiteAsync(CloudFarm farm)
    {
        var project = _state.Project;
        var site = await _cloud.CreateSiteAsync(farm.Id, project.Name ?? farm.Name, project.Site.Latitude, project.Site.Longitude);
        await _cloud.RefreshAsync();
        project.Cloud = new ProjectCloudLink
        {
            Server = _cloud.Server, FarmId = farm.Id, FarmName = farm.Name,
            SiteId = site.Id, SiteName = site.Name, Version = 0,
        };
    }

    /// <summary>This computer's name, offered as the name of a new site.</summary>
    private static string WindowsPcName() => Environment.MachineName;

    /// <summary>The phone app of the farm: its address as a code to scan with the phone, or to open here.</summary>
    private void ShowMobile()
    {
        var url = _cloud.Server.TrimEnd('/') + "/app/";
        var code = new BitmapImage();
        code.BeginInit();
        code.CacheOption = BitmapCacheOption.OnLoad;
        code.StreamSource = new MemoryStream(Convert.FromBase64String(ManagementWindow.QrPngBase64(url)));
        code.EndInit();
        var form = new ManageForm(this, "The phone app",
            "Scan the code with the phone and sign in with the same account: the team sees the farms saved here.", "Open it here");
        form.Wide(new Image { Source = code, Width = 220, Height = 220, HorizontalAlignment = HorizontalAlignment.Center });
        form.Wide(ShellUi.Text(url, 12, null, "CZ.Brush.InkMuted"));
        if (form.ShowDialog() == true) OpenPath(url);
    }

    // ------------------------------------------------------------------ the rail, the guide and the checks

    /// <summary>The site's climate: downloaded, imported or typed in the climate window, then kept with the project.</summary>
    private void OpenClimate()
    {
        if (!HasOrigin)
        {
            _status.Text = "Set the site origin first: the climate is read at the site.";
            return;
        }
        var project = _state.Project;
        var window = new ClimateDataWindow(project.Site.Latitude!.Value, project.Site.Longitude!.Value,
            project.ClimateDataset, project.ClimateMaxDistanceKm, project.Climate, project.WindClimate) { Owner = this };
        if (window.ShowDialog() != true) return;
        project.ClimateDataset = window.ResultDataset;
        project.ClimateMaxDistanceKm = window.ResultMaxDistanceKm;
        // A null wind record leaves the one the project has.
        if (window.ResultWindClimate != null) project.WindClimate = window.ResultWindClimate;
        var typed = project.Climate ??= new ProjectClimate();
        typed.MonthlyTemperatures = window.ResultMonthlyTemperatures;
        typed.DesignMinTempC = window.ResultMinTempC;
        typed.DesignMaxTempC = window.ResultMaxTempC;
        typed.HumidityMinPercent = window.ResultRhMin;
        typed.HumidityMaxPercent = window.ResultRhMax;
        _state.Dirty = true;
        RefreshAll(false);
        _status.Text = project.ClimateDataset?.Monthly?.Count >= 12
            ? $"Climate: {project.ClimateDataset.Name}."
            : "No climate data yet: the analyses need twelve months.";
    }

    /// <summary>The plant library. The editor saves the library file itself; the app reads it again when it closes.</summary>
    private void OpenLibrary() => ShowLibrary(null);

    /// <summary>The plant library, at that species when one is named (the plant finder's "show in the library").</summary>
    private void ShowLibrary(string speciesId)
    {
        var window = new PlantLibraryWindow(_state.Library) { Owner = this };
        window.Closed += (_, _) =>
        {
            _state.ReloadLibrary();
            FillSpecies();
            RefreshAll(false);
        };
        window.Show();
        if (speciesId != null) window.ShowSpecies(speciesId);
    }

    /// <summary>Salt in the root zone: run with the last scenarios (or the default), then shown in the salinity window.</summary>
    private void RunSalinity()
    {
        if (!Ready()) return;
        try { _host.RunSalinity(_host.LastScenarioA ?? _host.DefaultScenario(), _host.LastScenarioB); }
        catch (Exception ex) { Failed("Salinity", ex); return; }
        Show(new SalinityWindow());
    }

    /// <summary>The production forecast window, which runs the forecast through the host.</summary>
    private void RunProduction()
    {
        if (!Ready()) return;
        Show(new ProductionWindow());
    }

    /// <summary>Runs every check not run yet: the analysis picker opens with them ticked.</summary>
    private void RunDesignChecks() => SelectPendingChecks(GuideChecks());

    /// <summary>
    /// The full report: the dialog says what goes in, every analysis runs for it, and the PDF is
    /// saved beside its pages and opened.
    /// </summary>
    private void RunFullReport()
    {
        if (!Ready()) return;
        var project = _state.Project;
        var dialog = new FullReportDialog(project.Name, project.Site.Address ?? string.Empty, _selection.ToList(), null, null) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        var progress = new ReportProgressWindow { Owner = this };
        progress.Show();
        FullReportResult report;
        try
        {
            report = FullReportService.Generate(_state.Path != null ? Path.GetFileName(_state.Path) : project.Name,
                dialog.Options, progress.SetText);
        }
        catch (OperationCanceledException)
        {
            progress.Stop();
            _status.Text = "The report was cancelled.";
            return;
        }
        catch (Exception ex)
        {
            progress.Stop();
            Failed("Full report", ex);
            return;
        }
        var pdfPath = Path.Combine(report.Folder!, "report.pdf");
        var hidden = progress.KeepWorking;
        progress.Finish("The full report is ready.", () => OpenPath(File.Exists(pdfPath) ? pdfPath : report.HtmlPath!));
        var pdf = new ReportPdfWindow(report.HtmlPath, pdfPath, report.Paper) { Owner = this };
        pdf.ShowDialog();
        _lastReport = report;
        _reportMade = true;
        _status.Text = $"Full report: {report.Pages} pages in {report.Folder}"
            + (report.Warnings.Count > 0 ? " - not produced: " + string.Join("; ", report.Warnings) : ".")
            + (pdf.Error != null ? " The PDF could not be made: " + pdf.Error : string.Empty);
        // A report the designer waited for opens at once; a hidden one is offered by the toast.
        if (!hidden) OpenPath(pdf.Error == null ? pdfPath : report.HtmlPath!);
        RefreshPanels();
    }

    /// <summary>The 3D view as one HTML file, to send to a client or open in any browser.</summary>
    private void Export3D()
    {
        if (!Can3D) { _status.Text = "The 3D view needs the site origin and some plants."; return; }
        var dialog = new SaveFileDialog
        {
            Title = "Export the 3D view",
            Filter = "Web page (*.html)|*.html",
            DefaultExt = ".html",
            FileName = _state.Project.Name + " - 3D",
            InitialDirectory = _state.Path != null ? Path.GetDirectoryName(_state.Path) : ProjectsFolder(),
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            PrepareScene();
            ExportScene(dialog.FileName);
        }
        catch (Exception ex) { Failed("Export the 3D view", ex); return; }
        _status.Text = "3D view saved: " + dialog.FileName;
        CzToast.Show("3D view saved", CzToastKind.Done, "Open", () => OpenPath(dialog.FileName));
    }

    /// <summary>
    /// Finds the trees in the satellite image: inside the selected planted area when there is
    /// one, otherwise through the detect tool (a parcel, or an outline drawn on the map).
    /// </summary>
    private void ShowDetectDialog(IReadOnlyList<int> selected)
    {
        var area = PlantsOf(selected).FirstOrDefault(p => p.AreaBoundary?.Count >= 3);
        if (area == null) { ChooseTool("detect"); return; }
        if (LicenceAllows()) DetectTrees(area.AreaBoundary.Select(b => new PointXY(b[0], b[1])).ToList());
    }

    /// <summary>
    /// A button with an icon before its label, in the primary or the plain look; it spans the width
    /// when <paramref name="stretch"/>, and with <paramref name="auto"/> it grows to a label that wraps.
    /// </summary>
    private static Button IconButton(string label, string icon, Action act, bool primary, bool stretch, bool auto = false)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        var glyph = CzIcons.Create(icon, 16);
        glyph.Margin = new Thickness(0, 0, 8, 0);
        glyph.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(glyph);
        content.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextWrapping = auto ? TextWrapping.Wrap : TextWrapping.NoWrap });
        var button = new Button
        {
            Content = content,
            Height = auto ? double.NaN : 36,
            MinHeight = 36,
            HorizontalAlignment = stretch ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, auto ? 6 : 0, 12, auto ? 6 : 0),
        };
        button.SetResourceReference(StyleProperty, primary ? "CZ.Button.App.Primary" : "CZ.Button.App");
        button.Click += (_, _) => act();
        return button;
    }

    private void PickOriginInMap() => ChooseTool("origin");

    private void StartRowsPlacement() => ChooseTool("rows");

    /// <summary>The next language of the menu: English, French, Arabic, Spanish, and round again.</summary>
    private void CycleLanguage()
    {
        string[] codes = { "en", "fr", "ar", "es" };
        SetLanguage(codes[(Array.IndexOf(codes, Tr.Language) + 1) % codes.Length]);
    }

    /// <summary>Opens a file or a web address the way Windows opens it.</summary>
    private void OpenPath(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { _status.Text = "Could not open " + path + ": " + ex.Message; }
    }

    /// <summary>Redraws the fields, in the colour and word of the active layer, and the animal places.</summary>
    private void PushCropLayer()
    {
        if (!_mapReady || !HasOrigin) return;
        var date = AnalysisDate();
        Script("cz.crops(" + JsonSerializer.Serialize(_state.Project.Crops.Where(c => c.Boundary?.Count >= 3)
            .Select(c => CropLayer(c, date)).Concat(HousingShapes())) + ")");
    }

    // ------------------------------------------------------------------ self test

    internal WelroViaProject SelfTestProject => _state.Project;

    internal PlantLibrary SelfTestLibrary => _state.Library;

    internal double SelfTestCrownRadius(ProjectPlant plant) => _state.CrownRadius(plant);

    /// <summary>Leaves the test's changes unsaved without asking, so the test can close the app.</summary>
    internal void SelfTestDiscardChanges() => _state.Dirty = false;

    internal void SelfTestAnalyzeMenu(bool open)
    {
        if (open) ShowAnalysisPicker();
        else _analysisPicker.IsOpen = false;
    }

    /// <summary>The 3D view exported as the Project menu exports it.</summary>
    internal void SelfTestExport(string folder) => ExportScene(Path.Combine(folder, "app-3d-export.html"));

    /// <summary>
    /// Saves the window as it looks now to a PNG, with the analysis picker (<paramref name="analyze"/>)
    /// or another open popup drawn over it where it sits.
    /// </summary>
    internal async Task SelfTestCapture(string path, bool analyze = false, Popup popup = null)
    {
        // Layout and rendering settle first.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        var root = (FrameworkElement)Content;
        root.UpdateLayout();
        int width = (int)Math.Ceiling(root.ActualWidth), height = (int)Math.Ceiling(root.ActualHeight);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(TryFindResource("CZ.Brush.AppBackdrop") as Brush ?? Brushes.White, null, new Rect(0, 0, width, height));
            // A right-to-left window is mirrored by the window itself, as SelfTest.Render does.
            if (FlowDirection == FlowDirection.RightToLeft) dc.PushTransform(new MatrixTransform(-1, 0, 0, 1, width, 0));
            dc.DrawRectangle(new VisualBrush(root), null, new Rect(0, 0, width, height));
            // A popup is a window of its own, drawn over this one where it sits on the screen.
            foreach (var open in new[] { analyze ? _analysisPicker : null, popup })
            {
                if (open is not { IsOpen: true, Child: FrameworkElement child } || PresentationSource.FromVisual(child) == null) continue;
                var at = root.PointFromScreen(child.PointToScreen(new Point(0, 0)));
                dc.DrawRectangle(new VisualBrush(child), null, new Rect(at, new Size(child.ActualWidth, child.ActualHeight)));
            }
        }
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
