/*
 * Builds two overlays for the main window: a floating pill that shows the analysis year and month
 * and toggles the panels, and a guided-setup card that leads a project through site, climate,
 * plants, checks and report. GuideStep works out the current step from project data, the `_ran`
 * dictionary of checks already run, and the `_reportMade` and `_guideChecksNext` flags. GuideCard
 * draws every step, expanding only the current one through StepBody and summing up finished ones
 * through GuideDone. Guide actions update `_ran`, `_guideSource` or the project and then call
 * RefreshPanels. GuideDownloadClimate fetches climate and wind data asynchronously, guarded by
 * `_guideBusy`, and SelfTestGuide briefly swaps project state to capture screenshots and then puts
 * it back.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;
using WelroVia.Desktop.Shell;
using static WelroVia.Desktop.Shell.ShellUi;

namespace WelroVia.Desktop;

public sealed partial class MainWindow
{
    private FrameworkElement YearPill()
    {
        // The pill is built only once and then reused, so it is added to the grid once and its
        // click and Changed handlers are attached once.
        if (_yearPill != null) return _yearPill;
        // Starts empty; UpdateYearPill fills it with the year and month.
        _yearPillText = Text(string.Empty, 13, FontWeights.SemiBold, "CZ.Brush.Ink");
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        var clock = CzIcons.Create("clock", 15);
        clock.Margin = new Thickness(0, 0, 8, 0);
        stack.Children.Add(clock);
        stack.Children.Add(_yearPillText);
        var kbdText = Text("Tab", 11, FontWeights.SemiBold, "CZ.Brush.InkMuted");
        var kbd = new Border
        {
            CornerRadius = new CornerRadius(5),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(5, 0, 5, 1),
            Margin = new Thickness(10, 0, 0, 0),
            Child = kbdText,
            VerticalAlignment = VerticalAlignment.Center,
        };
        kbd.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.BorderControl");
        stack.Children.Add(kbd);
        _yearPill = Float(stack, new Thickness(14, 9, 12, 9), 20);
        _yearPill.HorizontalAlignment = HorizontalAlignment.Left;
        _yearPill.VerticalAlignment = VerticalAlignment.Bottom;
        _yearPill.Cursor = System.Windows.Input.Cursors.Hand;
        _yearPill.ToolTip = "Show the panels (Tab)";
        // Clicking the pill does the same as the Tab key shown in the key cap: it calls
        // ToggleFocus.
        _yearPill.MouseLeftButtonUp += (_, _) => ToggleFocus();
        ((Grid)_yearBar.Parent).Children.Add(_yearPill);
        // Because of the early return above, this handler is attached only once, and it keeps the
        // label in step with the year bar.
        _yearBar.Changed += (_, _) => UpdateYearPill();
        return _yearPill;
    }

    private void UpdateYearPill()
    {
        // Any update made before YearPill has created the text block is ignored.
        if (_yearPillText == null) return;
        var month = _state.Project.CurrentAnalysisMonth;
        // Months are 1-based, so 3 gives YearChip() + " · Mar". A 0 or out-of-range month shows
        // only the year chip. The invariant culture keeps English abbreviations whatever the
        // user's locale.
        _yearPillText.Text = YearChip() + (month is >= 1 and <= 12
            ? " · " + CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(month)
            : string.Empty);
    }

    /// <summary>The guide's current step: 0 site, 1 climate, 2 plants, 3 checks, 4 report, 5 done.</summary>
    private int GuideStep()
    {
        var project = _state.Project;
        // The conditions are tested in order and the first unmet one wins. For example, with an
        // origin, 12 monthly records, some plants and no checks run, the result is 3.
        if (!HasOrigin) return 0;
        var climate = project.ClimateDataset;
        // A null Monthly list makes `?.Count >= 12` false, so missing or partial data (fewer than
        // 12 months) both keep the guide on the climate step.
        if (climate is null || !(climate.Monthly?.Count >= 12)) return 1;
        // Either placed plants or crops are enough to pass the plants step.
        if (project.Plants.Count == 0 && project.Crops.Count == 0) return 2;
        // Stays on checks until at least one check has run. Unless `_guideChecksNext` is set, it
        // also waits until every key from GuideChecks appears in `_ran`.
        if (_ran.Count == 0 || (!_guideChecksNext && GuideChecks().Any(c => !_ran.ContainsKey(c.key))))
            return 3;
        if (!_reportMade) return 4;
        return 5;
    }

    private UIElement? GuideCard()
    {
        var guide = _state.Project.Guide;
        // A project with no guide, or with a dismissed one, shows no card.
        if (guide is null || guide.Dismissed) return null;
        var step = GuideStep();
        // Once the step reaches the number of guide steps, the guide dismisses itself on the
        // project, so later calls return null at the check above.
        if (step >= GuideSteps.Length) { guide.Dismissed = true; return null; }
        // Saves the derived step on the project's guide object.
        guide.Step = step;

        var panel = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 16),
            BorderThickness = new Thickness(1),
        };
        panel.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Canopy50");
        panel.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Canopy100");
        var stack = new StackPanel();

        var header = new DockPanel();
        var skip = new Button { Content = "Skip guide", Height = 28, Padding = new Thickness(8, 0, 8, 0), FontSize = 13, VerticalAlignment = VerticalAlignment.Top };
        skip.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.App.Ghost");
        skip.Click += (_, _) => SkipGuide();
        DockPanel.SetDock(skip, Dock.Right);
        header.Children.Add(skip);
        var hStack = new StackPanel();
        // The heading counts from 1, while `step` counts from 0.
        hStack.Children.Add(Text($"STEP {step + 1} OF {GuideSteps.Length}", 11, FontWeights.SemiBold, "CZ.Brush.Canopy700"));
        hStack.Children.Add(Text(GuideSteps[step].Title, 17, FontWeights.SemiBold, "CZ.Brush.Ink", true));
        header.Children.Add(hStack);
        stack.Children.Add(header);

        // The path, as it stands.
        for (var i = 0; i < GuideSteps.Length; i++)
        {
            // Every step gets a row: earlier steps are ticked, the current one is highlighted and
            // expanded, and later ones are muted and numbered.
            var (title, lead) = GuideSteps[i];
            var done = i < step;
            var current = i == step;
            var row = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            var bullet = new Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1.5),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Top,
            };
            // Done steps get a filled accent bullet, the current step a surface fill with an
            // accent ring, and later steps a pale fill with a plain border.
            bullet.SetResourceReference(Border.BackgroundProperty, done ? "CZ.Brush.Canopy600" : current ? "CZ.Brush.Surface" : "CZ.Brush.Canopy50");
            bullet.SetResourceReference(Border.BorderBrushProperty, done || current ? "CZ.Brush.Canopy600" : "CZ.Brush.BorderControl");
            if (done)
            {
                var tick = CzIcons.Create("check", 13);
                // The white foreground is inherited by the tick icon inside the filled bullet.
                TextElement.SetForeground(bullet, Brushes.White);
                tick.HorizontalAlignment = HorizontalAlignment.Center;
                tick.VerticalAlignment = VerticalAlignment.Center;
                bullet.Child = tick;
            }
            else
            {
                var num = new TextBlock { Text = (i + 1).ToString(CultureInfo.InvariantCulture), FontSize = 12, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                num.SetResourceReference(TextBlock.ForegroundProperty, current ? "CZ.Brush.Canopy700" : "CZ.Brush.InkMuted");
                bullet.Child = num;
            }
            row.Children.Add(bullet);
            var text = new StackPanel();
            var head = new DockPanel();
            // Finished rows show the GuideDone recap instead of the lead. It is docked right and
            // added before the title, so the title, as the last child, fills the remaining width.
            var right = Text(done ? GuideDone(i) : lead, 12, null, "CZ.Brush.InkMuted");
            DockPanel.SetDock(right, Dock.Right);
            head.Children.Add(right);
            head.Children.Add(Text(title, 14, current ? FontWeights.SemiBold : FontWeights.Normal, done || current ? "CZ.Brush.Ink" : "CZ.Brush.InkMuted"));
            text.Children.Add(head);
            // Only the current step gets its action body underneath.
            if (current) text.Children.Add(StepBody(i));
            row.Children.Add(text);
            stack.Children.Add(row);
        }

        var links = new WrapPanel { Margin = new Thickness(28, 12, 0, 0) };
        // A table of extra links under the path; each entry becomes a ghost button that runs its
        // action.
        foreach (var (label, act) in new (string Label, Action Act)[]
        {
            ("Open the sample orchard", OpenSample),
        })
        {
            var b = new Button { Content = label, Height = 28, Padding = new Thickness(8, 0, 8, 0), FontSize = 13, Margin = new Thickness(0, 0, 6, 0) };
            b.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.App.Ghost");
            b.SetResourceReference(Control.ForegroundProperty, "CZ.Brush.Canopy700");
            b.Click += (_, _) => act();
            links.Children.Add(b);
        }
        stack.Children.Add(links);
        panel.Child = stack;
        return panel;
    }

    private UIElement StepBody(int step)
    {
        var box = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        // Local helpers that append to `box` in call order, so the order of Lead and Go calls is
        // the order on screen.
        void Lead(string text) => box.Children.Add(Text(text, 12, null, "CZ.Brush.InkMuted"));
        void Go(string label, Action act, bool primary, string icon)
        {
            var b = IconButton(label, icon, act, primary, true, auto: true);
            b.Margin = new Thickness(0, 6, 0, 0);
            box.Children.Add(b);
        }
        // Steps 0 to 4 have bodies; any other value returns an empty box.
        switch (step)
        {
            case 0:
                Lead("Search your town, farm or road (or paste coordinates), then click the site's corner or entrance: every position is measured from that point.");
                Go("Search a place", () => FocusSearch(), true, "search");
                Go("Click the site's origin on the map", PickOriginInMap, false, "origin");
                break;
            case 1:
                Lead("Rain and evaporation decide how much water your trees need. Temperatures decide which trees suit the site.");
                var sources = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
                foreach (var (key, icon, title, lead, recommended) in new[]
                {
                    ("nasa", "image", "NASA POWER", "Satellite, at your site · 2001–2025 average · with temperatures and sun", true),
                    ("era5", "globe", "ERA5 (Copernicus)", "Weather model, site grid cell · ten years of daily history", false),
                    ("file", "table", "Weather station file", "CSV from a weather service or your own logger", false),
                    ("sample", "library", "Keep the sample normals", "Sfax-like, fine for a first look", false),
                })
                {
                    // A card is shown as selected when its key matches `_guideSource`.
                    sources.Children.Add(CzSourceCard.Create(icon, title, lead, recommended, _guideSource == key, () =>
                    {
                        _guideSource = key;
                        // NASA and ERA5 start a download straight away. File and sample only
                        // record the choice and redraw, so the matching button appears below the
                        // cards.
                        if (key is "nasa" or "era5") GuideDownloadClimate(key == "nasa");
                        else RefreshPanels();
                    }));
                }
                box.Children.Add(sources);
                // While a download runs, a message replaces the button. Any other source value,
                // including none chosen, gets the NASA download button.
                if (_guideBusy) Lead("Downloading the climate of your site...");
                else if (_guideSource == "file") Go("Import a file...", OpenClimate, true, "table");
                else if (_guideSource == "sample") Go("Use the sample normals", UseSampleClimate, true, "clock");
                else Go("Download and continue", () => GuideDownloadClimate(true), true, "download");
                break;
            case 2:
                var options = _speciesPicker.Options;
                // Trees per hectare is 10,000 m² divided by the area per tree, for example 6 × 4 m
                // = 24 m² gives about 417. The area is floored at 0.25 m², which caps the figure
                // at 40,000 and avoids dividing by zero.
                Lead($"Three ways: one tree at a time, rows in an outline ({options.RowSpacing:0.#} x {options.TreeSpacing:0.#} m ≈ {10_000.0 / Math.Max(0.25, options.RowSpacing * options.TreeSpacing):#,##0} trees per hectare), or the trees already there.");
                Go("Rows in an outline", StartRowsPlacement, true, "rows");
                Go("One tree at a time", ChoosePlace, false, "place-tree");
                Go("Find the trees in the satellite image", StartDetect, false, "search");
                break;
            case 3:
                var checks = GuideChecks();
                // Counts how many listed checks have a timestamp in `_ran`.
                var done = checks.Count(c => _ran.ContainsKey(c.key));
                if (done == 0) Lead("Water, sun, tolerance, wind, collisions, maintenance: each check says in one sentence what your trees need.");
                var counter = Text(done == 0 ? $"{checks.Count} checks" : $"{done} of {checks.Count} checks done", 13, FontWeights.SemiBold, "CZ.Brush.Ink");
                counter.Margin = new Thickness(0, 8, 0, 4);
                box.Children.Add(counter);
                // Progress: how much of the design has run.
                var track = new Grid { Height = 6, Margin = new Thickness(0, 0, 0, 8) };
                var trackBack = new Border { CornerRadius = new CornerRadius(3) };
                trackBack.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Canopy100");
                track.Children.Add(trackBack);
                var fill = new Border { CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left };
                fill.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Canopy600");
                // The width is set on SizeChanged because the track's width is only known after
                // layout. For example, 6 of 11 done on a 300 px track gives a fill of about 163.6
                // px. `done` is captured when the card is built, and the fill is hidden when it is
                // 0.
                track.SizeChanged += (_, e) =>
                {
                    fill.Width = checks.Count == 0 ? 0 : e.NewSize.Width * done / checks.Count;
                    fill.Opacity = done == 0 ? 0 : 1;
                };
                track.Children.Add(fill);
                box.Children.Add(track);
                // Two columns: eleven one-liners don't fit a narrow strip.
                var list = new UniformGrid { Columns = 2 };
                foreach (var (key, label, act, title, status) in checks)
                {
                    var ran = _ran.ContainsKey(key);
                    var row = new DockPanel
                    {
                        Margin = new Thickness(0, 3, 8, 3),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        Background = Brushes.Transparent,
                        ToolTip = status ?? (ran ? "Done - click to open it again" : "Click to run it"),
                    };
                    var bullet = new Border
                    {
                        Width = 18,
                        Height = 18,
                        CornerRadius = new CornerRadius(9),
                        BorderThickness = new Thickness(ran ? 0 : 1.5),
                        Margin = new Thickness(0, 0, 8, 0),
                    };
                    bullet.SetResourceReference(Border.BackgroundProperty, ran ? "CZ.Brush.Canopy600" : "CZ.Brush.Surface");
                    // Checks that still lack data and haven't run get a different border, a "no
                    // data" tag and a muted label.
                    bullet.SetResourceReference(Border.BorderBrushProperty, status != null && !ran ? "CZ.Brush.Border" : "CZ.Brush.BorderControl");
                    if (ran)
                    {
                        var tick = CzIcons.Create("check", 11);
                        TextElement.SetForeground(bullet, Brushes.White);
                        tick.HorizontalAlignment = HorizontalAlignment.Center;
                        tick.VerticalAlignment = VerticalAlignment.Center;
                        bullet.Child = tick;
                    }
                    row.Children.Add(bullet);
                    if (status != null && !ran)
                    {
                        var why = Text("no data", 11, null, "CZ.Brush.InkMuted");
                        DockPanel.SetDock(why, Dock.Right);
                        row.Children.Add(why);
                    }
                    row.Children.Add(Text(label, 13, null, status != null && !ran ? "CZ.Brush.InkMuted" : "CZ.Brush.Ink"));
                    // Clicking runs the check even when it has a no-data reason, then stamps its
                    // key with the local time and redraws, which ticks it.
                    void Run() { act(); _ran[key] = DateTime.Now; RefreshPanels(); }
                    row.MouseLeftButtonUp += (_, _) => Run();
                    list.Children.Add(row);
                }
                box.Children.Add(list);
                // With nothing run, the main button runs all checks. After that it points to the
                // report, with a second button while some checks remain.
                if (done == 0) Go("Run all checks", RunDesignChecks, true, "analyze");
                else
                {
                    Go("Next: full report", RunFullReport, true, "report");
                    if (done < checks.Count) Go("Run the others", RunDesignChecks, false, "analyze");
                }
                break;
            case 4:
                Lead("Every analysis in one report to print or send, with the plan and the plant schedule.");
                Go("Make the full report", RunFullReport, true, "report");
                break;
        }
        return box;
    }

    /// <summary>A short recap of a finished step, shown on its collapsed line.</summary>
    private string GuideDone(int step)
    {
        var project = _state.Project;
        switch (step)
        {
            case 0:
                return "origin set";
            case 1:
                var name = project.ClimateDataset?.Name ?? string.Empty;
                var i = name.IndexOf(" (", StringComparison.Ordinal);
                // Cuts the name at the first " (", so "X (Y)" becomes "X". A name that starts with
                // " (" is kept whole, and a missing dataset gives an empty string.
                return i > 0 ? name[..i] : name;
            case 2:
                // Plants take priority; crops are reported only when no plants are placed.
                return project.Plants.Count > 0 ? $"{project.Plants.Count:#,##0} placed" : $"{project.Crops.Count} fields";
            case 3:
                // Counts every key stamped in `_ran`.
                return $"{_ran.Count} checks";
            default:
                return string.Empty;
        }
    }

    // Each check's full command name, its short guide label, and - when it needs data
    // the project doesn't have yet - the one-line reason it can't run.
    private List<(string key, string label, Action act, string title, string? status)> GuideChecks()
    {
        // The same reason is attached to both wind risk and pollination, since both depend on the
        // project's wind climate.
        string? wind = _state.Project.WindClimate is null ? "Needs the wind record: download the climate data" : null;
        var rows = new List<(string key, string label, Action act, string title, string? status)>
        {
            ("water", "Water", CheckWater, "Water", null),
            ("light", "Light & shade", CheckLight, "Light and shade", null),
            ("tolerance", "Tolerance", CheckTolerance, "Tolerance", null),
            ("collision", "Collision", CheckCollision, "Collision", null),
            ("irrigation", "Irrigation", DesignIrrigation, "Irrigation design", null),
            ("nutrients", "Nutrients", CheckNutrients, "Nutrients", null),
            ("salinity", "Salinity", RunSalinity, "Salinity", null),
            ("wind", "Wind risk", CheckWindRisk, "Wind risk", wind),
            ("maintenance", "Maintenance", CheckMaintenance, "Maintenance", null),
            ("pollination", "Pollination", CheckPollination, "Pollination", wind),
            ("production", "Production", RunProduction, "Production", null),
        };
        // A new list is built on each call, so the status reasons reflect the project as it is
        // now.
        return rows;
    }

    private async void GuideDownloadClimate(bool nasa)
    {
        // Without an origin there are no coordinates. While `_guideBusy` is set, further clicks
        // are ignored, so only one download runs at a time.
        if (!HasOrigin || _guideBusy) return;
        var project = _state.Project;
        var lat = project.Site.Latitude!.Value;
        var lon = project.Site.Longitude!.Value;
        // Busy is set before redrawing, so the climate step shows its downloading message instead
        // of a button.
        _guideBusy = true;
        _status.Text = nasa ? "Downloading the NASA POWER climate of the site..." : "Downloading ten years of daily climate data for the site...";
        RefreshPanels();
        try
        {
            var data = nasa
                ? await ClimateDownloader.FetchNasaPowerAsync(lat, lon).ConfigureAwait(true)
                : await ClimateDownloader.FetchAsync(lat, lon).ConfigureAwait(true);
            // The climate is stored before the wind request, so a wind failure can't lose it.
            project.ClimateDataset = data;
            // A wind record from another source, such as a weather station file, is never overwritten.
            var windMessage = string.Empty;
            try
            {
                var wind = await WindAnalysisService.FetchOnlineAsync(lat, lon).ConfigureAwait(true);
                // An existing wind record is replaced only when it came from one of the online
                // sources this call also uses.
                if (project.WindClimate is null || project.WindClimate.Source is "open-meteo" or "era5")
                    project.WindClimate = wind;
            }
            catch (Exception windError)
            {
                // A wind failure is only appended to the status message; the climate download
                // still counts as done.
                windMessage = " The wind record could not be downloaded (" + windError.Message + ").";
            }
            _state.Dirty = true;
            _status.Text = $"Climate: {data.Name} ({data.Period}).{windMessage}";
            CzToast.Show(data.Name + " in use", CzToastKind.Done, "Open", OpenClimate);
        }
        catch (Exception error)
        {
            _status.Text = "Download failed: " + error.Message;
            CzToast.Show("The climate could not be downloaded - try again or import a file.", CzToastKind.Error);
        }
        finally
        {
            // Runs after success or failure, clearing the busy flag so the step's buttons come
            // back.
            _guideBusy = false;
            RefreshPanels();
        }
    }

    /// <summary>Shots of the guided setup: the climate step, and the checks step with
    /// six checks ticked (locally; the real checklist ticks on its own when an analysis
    /// is run).</summary>
    public async Task SelfTestGuide(string folder)
    {
        // Saves the guide, the climate and a copy of `_ran` so they can be put back after the
        // shots.
        var project = _state.Project;
        var guide = project.Guide;
        var climate = project.ClimateDataset;
        var ran = new Dictionary<string, DateTime>(_ran);

        // A fresh guide with no climate shows the climate step, provided the site already has an
        // origin.
        project.Guide = new ProjectGuide();
        project.ClimateDataset = null;
        RefreshPanels();
        // The pause gives the redrawn panels time to render before the capture.
        await Task.Delay(1200);
        await SelfTestCapture(Path.Combine(folder, "app-guide-climate.png"), false);

        project.ClimateDataset = climate;
        _ran.Clear();
        // Ticks six of the eleven checks, so the card shows the checks step partly done, provided
        // the project has plants or crops.
        foreach (var key in new[] { "water", "light", "tolerance", "collision", "irrigation", "nutrients" })
            _ran[key] = DateTime.Now;
        RefreshPanels();
        await Task.Delay(1200);
        await SelfTestCapture(Path.Combine(folder, "app-guide-check.png"), false);

        // Puts back the saved guide and check timestamps; the climate was restored earlier.
        project.Guide = guide;
        _ran.Clear();
        foreach (var pair in ran)
            _ran[pair.Key] = pair.Value;
        RefreshPanels();
    }
}
