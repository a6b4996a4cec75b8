using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WelroVia.Desktop.Manage;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop;

public sealed partial class MainWindow : Window, IPlantEditor
{
    public async Task<string> SelfTestMore(string folder)
    {
        var lines = new List<string>();
        var site = _state.Project.Site;
        _speciesPicker!.Options.LineIsHedge = false;
        _speciesPicker.Options.LineSpacing = 3.0;
        _speciesPicker.Options.LineRows = 1;
        ChooseTool("line");
        _speciesPicker.IsOpen = false;
        FinishLine([new PointXY(-90, -70), new PointXY(60, -70)]);
        var row = _state.Project.HedgeRows.Last();
        var trees = row.Plants.Count;
        // Double-click an existing line: its trees come back as a draft to respace and re-plant.
        EditLine((int)row.Plants[0][0]);
        // Over the 150 m line, going from 3 m to 6 m spacing roughly halves the tree count, which
        // the report line shows.
        _speciesPicker.Options.LineSpacing = 6.0;
        ApplyLineEdit();
        _speciesPicker.IsOpen = false;
        lines.Add($"line {trees} trees -> respaced {row.Plants.Count} ({_status.Text})");
        // With _outlineLine set, FinishLinePath targets this existing line. The second count
        // checks that the project's plants carry its HedgeId.
        _outlineLine = row.HedgeId;
        FinishLinePath([new PointXY(-90, -70), new PointXY(-15, -90), new PointXY(60, -70)]);
        lines.Add($"path -> {row.Plants.Count} trees, plants tagged {_state.Project.Plants.Count(p => p.HedgeId == row.HedgeId)}");
        try
        {
            PrepareScene();
            // Years 0 to 10 in steps of 5, for growth frames at 0, 5 and 10.
            var request = new AnimationRequest
            {
                Kind = AnimationKind.Growth, YearFrom = 0, YearTo = 10, YearStep = 5,
                Job = new RevitLandscapePlugin.Core.Animation.AnimationJob
                { Format = RevitLandscapePlugin.Core.Animation.AnimationFormat.Gif, WidthPx = 800, Fps = 2 },
            };
            var work = AnimationService.Prepare(request);
            // Frames are built off the UI thread, with no progress callback.
            var frames = await Task.Run(() => work(null, CancellationToken.None));
            var gif = System.IO.Path.Combine(folder, "app-growth.gif");
            RevitLandscapePlugin.Core.Animation.AnimationExporter.Export(
                request.Job, frames, gif, null, CancellationToken.None);
            lines.Add($"animation {frames.Count} frames, {new System.IO.FileInfo(gif).Length / 1024} KB");
        }
        catch (Exception ex)
        {
            // A failed animation goes into the report, so the CAD and zone checks still run.
            lines.Add("animation failed: " + ex.Message);
        }
        // Bring an existing drawing back: tree blocks, a tree circle and a field outline.
        var dxf = System.IO.Path.Combine(folder, "test-plan.dxf");
        // Two olive blocks 6 units apart along x, a pomegranate circle of radius 1.5, and a closed
        // four-corner outline 30 by 20. Layer prefixes TREE_ and FIELD_ carry the kind.
        System.IO.File.WriteAllText(dxf,
            "0\nSECTION\n2\nHEADER\n9\n$INSUNITS\n70\n6\n0\nENDSEC\n"
            + "0\nSECTION\n2\nENTITIES\n"
            + "0\nINSERT\n8\nTREE_Olive\n2\nT\n10\n100\n20\n0\n30\n0\n"
            + "0\nINSERT\n8\nTREE_Olive\n2\nT\n10\n106\n20\n0\n30\n0\n"
            + "0\nCIRCLE\n8\nTREE_Pomegranate\n10\n110\n20\n10\n30\n0\n40\n1.5\n"
            + "0\nLWPOLYLINE\n8\nFIELD_Lawn\n90\n4\n70\n1\n10\n90\n20\n20\n10\n120\n20\n20\n10\n120\n20\n40\n10\n90\n20\n40\n"
            + "0\nENDSEC\n0\nEOF\n");
        var drawing = RevitLandscapePlugin.Core.Cad.DxfReader.Read(dxf);
        var cadWindow = new RevitLandscapePlugin.UI.ConvertCadWindow(
            "test-plan.dxf", drawing.Items, _state.Library, [], string.Empty)
        { Left = 0, Top = 0, WindowStartupLocation = WindowStartupLocation.Manual };
        cadWindow.Show();
        // The delay lets the window lay out before it is rendered.
        await System.Threading.Tasks.Task.Delay(1200);
        SelfTest.Render(cadWindow, System.IO.Path.Combine(folder, "app-cad-preview.png"));
        cadWindow.Close();
        lines.Add($"cad: {drawing.Items.Count} items read");
        // Zone drawing: a pasture spelt out the way the polygon tool is used.
        ChooseTool("zone");
        foreach (var (x, y) in new[] { (-100.0, -120.0), (60.0, -120.0), (60.0, -95.0) })
        {
            var (lat, lon) = SiteGeo.ToLatLon(site, x, y);
            await _web.CoreWebView2.ExecuteScriptAsync(
                $"czMap.fire('click', {{ latlng: L.latLng({lat.ToString(System.Globalization.CultureInfo.InvariantCulture)}, {lon.ToString(System.Globalization.CultureInfo.InvariantCulture)}) }});");
            await System.Threading.Tasks.Task.Delay(500);
        }
        await SelfTestCapture(System.IO.Path.Combine(folder, "app-draw-zone.png"), false, null);
        FinishLine(null);
        SetMode("select", null);
        return string.Join("; ", lines);
    }

    // ---- Detect trees in the image ----

    /// <summary>
    /// Runs the crown detector over a stretch of the site image and reports what it
    /// found; with a folder, the review window is rendered there too.
    /// </summary>
    public async Task<string> SelfTestDetect(string? folder = null)
    {
        // A 100 x 100 m stretch of the image, with an outline inside it.
        var outline = new List<PointXY>
        {
            new(-90, -40), new(-10, -40), new(-10, 40), new(-90, 40),
        };
        var layer = await PrepareImageryMapAsync(-100, 0, -50, 50)!;
        if (layer is null) return "no image: " + _status.Text;

        // The outline fills the whole 80 x 80 m raster bounds, inside the 100 x 100 m image
        // fetched above.
        var raster = RevitLandscapePlugin.Services.TreeDetectionService.BuildRaster(
            layer, (-90, -40, -10, 40), outline);
        var (trees, grid, reason) = RevitLandscapePlugin.Services.TreeDetectionService.Detect(
            raster, new RevitLandscapePlugin.Core.Site.TreeDetectionOptions(), true);

        // Show the review window's own canvas: it is the image the result above is judged by.
        if (folder is not null)
        {
            // The review uses a three-corner outline covering half the same square.
            var reviewOutline = new List<PointXY>
            { new(-90, -40), new(-10, -40), new(-90, 40) };
            var reviewRaster = RevitLandscapePlugin.Services.TreeDetectionService.BuildRaster(
                layer, (-90, -40, -10, 40), reviewOutline);
            var review = new RevitLandscapePlugin.UI.DetectTreesWindow(reviewRaster, _state.Library.Species.Values, [], null, null)
            { Left = 0, Top = 0, WindowStartupLocation = WindowStartupLocation.Manual };
            review.Show();
            await System.Threading.Tasks.Task.Delay(3000);
            SelfTest.Render(review, System.IO.Path.Combine(folder, "app-detect.png"));
            review.Close();
        }

        return $"image {raster.Width} x {raster.Height} px at {raster.MetersPerPixel:0.00} m/px; "
            + $"{trees.Count(t => !t.Missing)} crowns found"
            + (grid is null ? ", no grid: " + reason
                : $", grid {grid.SpacingAlongM:0.#} x {grid.SpacingAcrossM:0.#} m");
    }

    // ---- The tree line tool ----

    /// <summary>
    /// Draws a straight line of trees at the spacing and row count in the species box:
    /// a hedge, a copse or a double row, chosen under Customise in the box. Drawn
    /// through the same path the toolbar uses, then read back as one line the way the
    /// editor files it.
    /// </summary>
    public async Task<string> SelfTestPlantLine(string folder)
    {
        ChooseTool("line");
        // Two rows are set before the box opens, so the capture shows the double-row choice.
        _speciesPicker!.Options.LineRows = 2;
        OpenSpeciesPicker("line");
        await Task.Delay(800);
        if (_speciesPicker.Child is FrameworkElement liveBox)
            SelfTest.RenderElement(liveBox,
                System.IO.Path.Combine(folder, "app-picker-line.png"));
        var before = _state.Project.Plants.Count;
        // A 160 m line at the picker's spacing.
        FinishLine([new PointXY(-90, -50), new PointXY(70, -50)]);
        await Task.Delay(500);
        return $"{_state.Project.Plants.Count - before} trees added - {_status.Text}";
    }

    // ---- Drawing rows ----

    /// <summary>
    /// Clicks the corners of a rows area on the map one at a time, captures the plan,
    /// reads the Finish bar, then double-clicks the last corner to plant the rows.
    /// </summary>
    public async Task<string> SelfTestDrawRows(string folder)
    {
        ChooseTool("rows");
        _speciesPicker!.IsOpen = false;
        var before = _state.Project.Plants.Count;
        // A 160 by 50 m area.
        var ring = new (double x, double y)[]
        { (-90, -110), (70, -110), (70, -60), (-90, -60) };
        var lls = ring.Select(c => SiteGeo.ToLatLon(_state.Project.Site, c.x, c.y)).ToList();
        // The map is fitted first, so every corner lands inside the view before it is clicked.
        await _web.CoreWebView2.ExecuteScriptAsync("cz.fit();");
        // Each point is its own gesture, with a beat between them, the way it is drawn
        // by hand: the polygon clicks do not collapse when several arrive together.
        await Task.Delay(800);
        foreach (var (lat, lon) in lls)
        {
            await _web.CoreWebView2.ExecuteScriptAsync(MapClickScript((lat, lon)));
            await Task.Delay(600);
        }
        await Task.Delay(400);
        await SelfTestCapture(System.IO.Path.Combine(folder, "app-draw-rows.png"),
            false, null);
        // What the Finish bar shows once the corners are in.
        var bar = _drawBar!.Visibility == Visibility.Visible ? _drawCount.Text : "no Finish bar";
        // Two clicks on the last corner: the double-click that finishes the shape.
        await _web.CoreWebView2.ExecuteScriptAsync(MapClickScript(lls[^1]) + MapClickScript(lls[^1]));
        await Task.Delay(800);
        return $"bar '{bar}', finish enabled {_drawFinish!.IsEnabled}; "
            + $"double-click planted {_state.Project.Plants.Count - before} trees - {_status.Text}";
    }

    // ---- Keyboard shortcuts ----

    private void OnShellKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        var ctrl = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0;
        var shift = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0;

        // In a text field every plain key types; only Ctrl chords are shortcuts.
        // Escape clears the search box and leaves the field.
        if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.TextBox && !ctrl)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                _search!.Text = string.Empty;
                System.Windows.Input.Keyboard.ClearFocus();
            }
            // Returning without setting Handled lets the focused text box receive the key.
            return;
        }

        // Alt+letter reaches the shell as a system key.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        if (HandleShortcut(key.ToString(), ctrl, shift))
            e.Handled = true;
    }

    /// <summary>
    /// A key that was once typed at the page. The page still handles keys while a
    /// panel is open; with the shell in control these act on the tool rail instead.
    /// </summary>
    private bool HandleShortcut(string key, bool ctrl, bool shift)
    {
        // Key names come as "Tab" or "K"; upper-casing makes the "TAB" test and the single-letter
        // cases match.
        key = key.ToUpperInvariant();
        if (key == "F1") { ShowHelp(); return true; }

        if (ctrl)
        {
            switch (key)
            {
                case "K":
                    _search!.Focus();
                    _search.SelectAll();
                    return true;
                case "Z" when !shift: Undo(); return true;
                // This case sits after the unshifted Ctrl+Z, so it catches Ctrl+Shift+Z and
                // Ctrl+Y, with or without Shift. The when clause covers both patterns. Swapping
                // the two cases would send Ctrl+Z to Redo.
                case "Z" or "Y" when shift || key == "Y": Redo(); return true;
                case "N": NewProject(); return true;
                case "O": OpenProject(); return true;
                // A project with a cloud copy takes plain Ctrl+S as an overwrite there.
                // Ctrl+Shift+S and projects without a cloud copy fall through to the local save
                // below, so this case has to come first.
                case "S" when !shift && _state.Project.Cloud is not null:
                    _ = SaveToCloud(quiet: true);
                    return true;
                case "S": SaveProject(saveAs: shift); return true;
            }
            // Other Ctrl chords stay unhandled, so Ctrl+V, for instance, never picks the Select
            // tool.
            return false;
        }

        // Shift+Tab falls through and maps to no tool, so ordinary focus navigation still gets it.
        if (key == "TAB" && !shift) { ToggleFocus(); return true; }

        var tool = key switch
        {
            "V" => "select",
            "H" => "pan",
            "T" => "place",
            "R" => "rows",
            "L" => "line",
            "D" => "detect",
            "F" => "field",
            "G" => "structure",
            "C" => "crop",
            "A" => "animal",
            "Z" => "zone",
            "O" => "origin",
            "M" => "measure",
            _ => (string?)null,
        };
        // In the 3D view the tool letters return false and the key goes on unhandled, because
        // tools act on the plan.
        if (tool is null || _show3D) return false;
        ChooseTool(tool);
        return true;
    }

    // ---- Knowing whether a result is out of date ----

    /// <summary>
    /// Opens an analysis window and remembers it: afterwards, every change to the
    /// project that the analysis would show differently marks its cards out of date,
    /// with a Refresh that opens it again on what the project is now.
    /// </summary>
    private System.Action TrackRun(string key, System.Action open) =>
        () =>
        {
            if (!LicenceAllows())
                return;
            // The key is set only while open() runs and is cleared in finally, even if open
            // throws. A throw also skips the bookkeeping below, so a failed run is never recorded.
            _tracking = key;
            try { open(); }
            finally { _tracking = null; }
            _ran[key] = System.DateTime.Now;
            // The snapshot is taken after the window has opened. Anything open() changed in the
            // project counts as part of the run, not as an edit that makes it stale.
            _ranSnapshot[key] = Snapshot();
            _ranOpen[key] = open;
            RefreshPanels();
        };

    /// <summary>
    /// What changed about the project since the analysis last ran, or null when it is
    /// up to date. One rule for every analysis, through Snapshot(): colours, labels,
    /// columns and catalogues never show.
    /// </summary>
    private string? StaleReason(string key)
    {
        // An analysis that never ran here has nothing to go stale.
        if (!_ranSnapshot.TryGetValue(key, out var then))
            return null;
        var now = Snapshot();
        // A result is stale only when the snapshot text differs. The reason text is worked out
        // only then, because that needs the old snapshot deserialised.
        if (then == now)
            return null;
        // Describe can return null for a difference it does not name, and the generic text covers
        // that case.
        return ProjectChanges.Describe(WelroViaProject.FromJson(then), _state.Project)
            ?? "the project changed";
    }

    /// <summary>
    /// ToList runs StaleReason once per key here, and each call takes a fresh Snapshot.
    /// </summary>
    private IEnumerable<string> StaleKeys() => _ranSnapshot.Keys.Where(k => StaleReason(k) is not null).ToList();

    private void UpdateStale()
    {
        // The Analyze rail step turns orange while a result is out of date.
        var stale = StaleKeys().ToList();
        if (_steps.TryGetValue("analyze", out var step))
        {
            var check = step.Check;
            if (stale.Count > 0)
            {
                check.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.ClassOrange");
                check.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.ClassOrange");
                check.ToolTip = $"{stale.Count} result{(stale.Count == 1 ? " is" : "s are")} out of date";
            }
        }

        // The open sheet marks itself out of date and offers to refresh.
        if (_sheet is not null && _sheetKey is not null)
        {
            var reason = StaleReason(_sheetKey);
            // The key is copied because _sheetKey can change before the Refresh button is clicked.
            var key = _sheetKey;
            _sheet.ShowStale(
                reason is null ? null : $"{reason} at {DateTime.Now:HH:mm}",
                reason is not null && _ranOpen.ContainsKey(key)
                    ? () =>
                    {
                        _sheet?.CloseSheet();
                        var run = TrackRun(key, _ranOpen[key]);
                        run();
                    }
                    : null);
        }
    }

    // ---- Toasts ----

    private UIElement BuildToasts()
    {
        _toasts = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 112),
        };
        // The toast host is shared, so a toast shown from anywhere lands in this panel.
        CzToast.Host = _toasts;
        return _toasts;
    }

    /// <summary>
    /// Exercises the new states: an analysis going stale after a tree moves, the guide
    /// card, the re-running card and a language swap.
    /// </summary>
    public async Task<string> SelfTestStates(string folder)
    {
        PrepareScene();
        var offset = _state.Project.CurrentAnalysisYearOffset;
        // The trailing call runs the tracked action at once, so the water result is recorded with
        // a snapshot.
        TrackRun("water", () => Show(new RevitLandscapePlugin.UI.WaterAnalysisResultsWindow(
            offset, 28, 0.75,
            RevitLandscapePlugin.Services.WaterAnalysisService.AnalyzeWeek(offset, 28, 0.75), null)))();

        // Move a standalone tree: what the water run was working from has changed.
        var tree = _state.Project.Plants.First(p => p.AreaBoundary is null);
        var oldX = tree.XMeters;
        var oldY = tree.YMeters;
        tree.XMeters += 2.0;
        RefreshPanels();
        var reason = StaleReason("water");
        DoneToast("1 tree moved");
        Script("cz.fit({ r: 800 })");
        await Task.Delay(2500);
        await SelfTestCapture(System.IO.Path.Combine(folder, "app-stale.png"), false, null);
        _sheet?.CloseSheet();
        // Both coordinates are put back. The final StaleReason then shows whether the restored
        // project matches the water snapshot again.
        tree.XMeters = oldX;
        tree.YMeters = oldY;

        // The guide card guides: an empty plan gets the run-through and the next step.
        var guide = _state.Project.Guide;
        // A fresh guide is swapped in for the capture, and the saved one goes back straight after.
        _state.Project.Guide = new ProjectGuide();
        RefreshPanels();
        var step = GuideStep();
        await Task.Delay(800);
        await SelfTestCapture(System.IO.Path.Combine(folder, "app-guide.png"), false, null);
        _state.Project.Guide = guide;
        RefreshPanels();

        // The re-running card on its own.
        var card = new RevitLandscapePlugin.UI.ReportProgressWindow { Left = 0, Top = 0 };
        card.Show();
        card.SetText("Light: shade and hours of sun");
        await Task.Delay(600);
        SelfTest.RenderElement(card, System.IO.Path.Combine(folder, "app-progress.png"));
        card.Stop();

        // The same window in another language and back in the first one.
        var language = RevitLandscapePlugin.Services.Tr.Language;
        // Choosing "fr" when the current language is "ar" always makes the swap change something.
        // FlowDirection is reported because Arabic reads right to left.
        var other = language == "ar" ? "fr" : "ar";
        SetLanguage(other);
        await Task.Delay(1200);
        await SelfTestCapture(System.IO.Path.Combine(folder, "app-language-" + other + ".png"), false, null);
        var switched = $"{other}: {FlowDirection}, rail '{RevitLandscapePlugin.Services.Tr.T("Check")}'";
        SetLanguage(language);
        await Task.Delay(800);
        switched += $", back {language}: {FlowDirection}, '{RevitLandscapePlugin.Services.Tr.T("Check")}'";

        return $"{switched}; stale reason '{reason}', now '{StaleReason("water") ?? "up to date"}'; "
            + $"guide step {step + 1} of {GuideSteps.Length}";
    }

    /// <summary>
    /// A result with an undo: a short green toast with the button on it, so nothing
    /// left behind on the plan has to be spotted by eye. The ribbon's Undo is the
    /// same for an edit made any other way.
    /// </summary>
    private void DoneToast(string text) =>
        RevitLandscapePlugin.UI.Controls.CzToast.Show(text, RevitLandscapePlugin.UI.Controls.CzToastKind.Done, "Undo", Undo);

    // ---- What the farm uses ----

    /// <summary>
    /// Whether a tool stays shown: hidden when the farm said it does not use it.
    /// Everything is one keystroke away; the rail just stops reminding.
    /// </summary>
    private bool Shows(string tool) =>
        RevitLandscapePlugin.Core.Project.FarmUses.Shows(_state.Project, tool, RevitLandscapePlugin.Services.UiSettingsService.GetShowEveryTool());

    private void ApplyUses()
    {
        if (_animalsRail is not null)
            _animalsRail.Visibility = Shows("animals") ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Shows the farm-use picker, <paramref name="first"/> for a new farm, and saves
    /// what it leaves ticked when it is accepted.
    /// </summary>
    private void ChooseFarmUses(bool first)
    {
        var (form, save) = UsesForm(first);
        if (form.ShowDialog() == true)
            save();
    }

    /// <summary>
    /// The farm-use picker and what saving it does; the test builds it the same way.
    /// </summary>
    private (ManageForm, Action) UsesForm(bool first)
    {
        var project = _state.Project;
        // A saved choice wins. A new farm starts from a fresh FarmUses, and an older farm with no
        // saved choice gets a guess made from its data.
        var now = project.Uses ?? (first
            ? new FarmUses()
            : FarmUses.Guess(project));
        var form = new ManageForm(
            this,
            "This farm uses",
            (first ? RevitLandscapePlugin.Services.Tr.T("Asked once for a new farm; change it any time in Settings. ") : string.Empty)
            + RevitLandscapePlugin.Services.Tr.T("Tools for what the farm does not use are hidden. Nothing is deleted: the search still finds every tool, and a tool with data stays shown."),
            "Save");
        form.Wide(ShellUi.Text(RevitLandscapePlugin.Services.Tr.T("Trees and orchards") + " · " + RevitLandscapePlugin.Services.Tr.T("always shown"),
            13, FontWeights.SemiBold, "CZ.Brush.Ink"));
        var picks = UseChoices
            .Select(c => (c.Key, Pick: AddUseCheck(form, c.Title, c.Subtitle, now.Uses(c.Key))))
            .ToList();
        var all = AddUseCheck(form, "Show every tool", "For me, on every farm, whatever each farm uses",
            RevitLandscapePlugin.Services.UiSettingsService.GetShowEveryTool());
        // The closure holds the checkbox getters, so the ticks are read when save runs, after the
        // dialog is accepted.
        return (form, () => Save(picks, all));
    }

    /// <summary>Records what the picker left ticked, and redraws what it decides.</summary>
    private void Save(System.Collections.Generic.List<(string Key, System.Func<bool> Pick)> picks,
        System.Func<bool> all)
    {
        var project = _state.Project;
        // A fresh FarmUses is filled only from the picker's keys, so any other key takes the
        // FarmUses default, not its earlier value.
        var uses = new FarmUses();
        foreach (var (key, pick) in picks)
            uses.Set(key, pick());
        project.Uses = uses;
        // Show every tool is stored per user, not in the project. Only the farm uses mark the
        // project dirty.
        RevitLandscapePlugin.Services.UiSettingsService.SetShowEveryTool(all());
        _state.Dirty = true;
        UpdateTitle();
        UpdateRail();
    }

    /// <summary>
    /// The picker and the tools menu as the smallest farm and the fullest one would
    /// show them. Needs the test window open.
    /// </summary>
    internal async Task SelfTestUses(string folder)
    {
        var (form, _) = UsesForm(true);
        form.Show();
        await Task.Delay(500);
        SelfTest.RenderElement((FrameworkElement)form.Content,
            System.IO.Path.Combine(folder, "layout-uses.png"));
        form.Close();

        var before = _state.Project.Uses;
        // The project's uses are replaced only for the captures and restored at the end.
        _state.Project.Uses = new FarmUses { HasSensors = true };
        UpdateRail();
        SelfTestToolMenu(true);
        await Task.Delay(400);
        if (_toolMenu is { ActualWidth: > 0 })
            SelfTest.RenderElement(_toolMenu,
                System.IO.Path.Combine(folder, "layout-uses-plant.png"));
        SelfTestToolMenu(false);
        SelfTestAnalyzeMenu(true);
        await Task.Delay(400);
        await SelfTestCapture(System.IO.Path.Combine(folder, "layout-uses-check.png"), true, null);
        SelfTestAnalyzeMenu(false);

        _state.Project.Uses = before;
        UpdateRail();
    }

    // ---- The 3D view ----

    /// <summary>Start in the 3D view.</summary>
    public bool StartIn3D { get; set; }

    /// <summary>
    /// The 3D view needs the site origin to stand the ground on a terrain; with none,
    /// the plan is the only view.
    /// </summary>
    private bool Can3D => HasOrigin && _state.Project.Plants.Count > 0;

    /// <summary>
    /// The 2D plan and the 3D view overlap: the plan below, the 3D frame above it, so
    /// every window, result and highlight works in either view the same way.
    /// </summary>
    private Grid ViewArea()
    {
        var area = new Grid();
        // The plan is the base and the 3D frame overlays it.
        area.Children.Add(_web);
        // Added second, the 3D frame draws above the plan. Visibility decides which one shows.
        area.Children.Add(_web3d);
        return area;
    }

    private async Task Init3D()
    {
        try
        {
            await _web3d.EnsureCoreWebView2Async(_webEnv);
            _web3d.CoreWebView2.WebMessageReceived += (_, e) => On3DMessage(e.WebMessageAsJson);
            _web3d.CoreWebView2.NavigationCompleted += async (_, _) => await After3DLoaded();
            _web3dReady = true;
        }
        catch (Exception ex) { _status.Text = "The 3D view could not start: " + ex.Message; }
    }

    /// <summary>
    /// Switch between the 2D plan and the 3D view.
    /// </summary>
    private void ToggleView() => _ = Show3D(!_show3D);

    public async Task Show3D(bool on)
    {
        // Without an origin or without plants, the request is turned into a switch to the plan, so
        // the plan stays visible.
        if (on && !Can3D)
        {
            _status.Text = "The 3D view needs the site origin and some plants.";
            on = false;
        }

        _show3D = on;
        _web.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        _web3d.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        ApplyViewMode(on);
        if (!on) return;

        // WebView2 starts once. If Init3D fails, the flag stays false and the next switch tries
        // again.
        if (!_web3dReady)
            await Init3D();
        Load3D();
        await EnsureGround();
    }

    /// <summary>
    /// Edits happen on the plan, not the 3D ground: a tool other than Select returns to
    /// the plan to take its edit. The tool remembers that and comes back here afterwards.
    /// </summary>
    private void Before3DMode(string mode)
    {
        // Only a non-Select mode leaves 3D, and the flag brings the view back when Select is
        // chosen again.
        if (mode != "select" && _show3D)
        {
            _back3DAfterEdit = true;
            _ = Show3D(false);
        }
        else if (mode == "select" && _back3DAfterEdit)
        {
            _back3DAfterEdit = false;
            _ = Show3D(true);
        }
    }

    /// <summary>
    /// The 3D view follows the project: any change to it is reflected after a half-second
    /// settle, the way the panels follow it live.
    /// </summary>
    private void Refresh3DSoon()
    {
        // Edits made while the plan is showing queue nothing, because Show3D loads the scene
        // afresh when the view turns on.
        if (!_show3D) return;
        if (_refresh3D is null)
        {
            _refresh3D = new System.Windows.Threading.DispatcherTimer
                { Interval = TimeSpan.FromMilliseconds(500) };
            // The view may have been switched back to the plan during the wait, so this checks
            // again before loading.
            _refresh3D.Tick += (_, _) => { _refresh3D!.Stop(); if (_show3D) Load3D(); };
        }
        // Restarting the timer on every call debounces: a burst of edits gives one Load3D, 500 ms
        // after the last of them.
        _refresh3D.Stop();
        _refresh3D.Start();
    }
}
