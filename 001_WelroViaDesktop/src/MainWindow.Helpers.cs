using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelroVia.Desktop.Manage;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Crops;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Wind;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop;

public sealed partial class MainWindow : Window, IPlantEditor
{
    // ---------------- tool list ----------------

    /// <summary>Adds one searchable entry and the action it runs.</summary>
    private static void AddToolEntry(List<(ToolEntry Entry, Action Run)> list, string group, string key,
        string title, string detail, string where, string keywords, Action run)
    {
        list.Add((new ToolEntry
        {
            Group = group,
            Key = key,
            Title = title,
            Detail = detail,
            Where = where,
            Keywords = keywords,
        }, run));
    }

    // ---------------- guide panel ----------------

    /// <summary>A muted paragraph in the guide.</summary>
    private static void AddGuideText(StackPanel box, string text)
    {
        box.Children.Add(ShellUi.Text(text, 13, null, "CZ.Brush.InkMuted", true));
    }

    /// <summary>A full-width guide button, with an optional icon before its text.</summary>
    private static void AddGuideButton(StackPanel box, string text, Action act, bool primary = false, string? icon = null)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        if (icon != null)
        {
            FrameworkElement glyph = CzIcons.Create(icon, 16);
            glyph.Margin = new Thickness(0, 0, 8, 0);
            content.Children.Add(glyph);
        }
        content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });

        var button = new Button
        {
            Content = content,
            Height = 36,
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 0, 12, 0),
        };
        // A resource reference, so the style is looked up from resources rather than fixed here.
        button.SetResourceReference(FrameworkElement.StyleProperty, primary ? "CZ.Button.App.Primary" : "CZ.Button.App");
        button.Click += (_, _) => act();
        box.Children.Add(button);
    }

    private void FocusSearch()
    {
        _search.Focus();
        // Selecting the text lets typing replace the previous query.
        _search.SelectAll();
    }

    private void DownloadGuideClimate()
    {
        GuideDownloadClimate(_guideSource == "nasa");
    }

    private void SelectAllAnalyses()
    {
        ShowAnalysisPicker();
        _analysisPicker.SelectAll();
    }

    private void ShowGuideChecksNext()
    {
        _guideChecksNext = true;
        RefreshPanels();
    }

    private void SetGuideSource(string source)
    {
        _guideSource = source;
        RefreshPanels();
    }

    /// <summary>Opens the analysis picker with every check not yet run selected.</summary>
    private void SelectPendingChecks(List<(string Key, string Title, Action Open, string Analysis, string Detail)> checks)
    {
        ShowAnalysisPicker();
        // Selects the analyses of checks whose key has no entry in _ran.
        _analysisPicker.Select(checks.Where(c => !_ran.ContainsKey(c.Key)).Select(c => c.Analysis).ToArray());
    }

    /// <summary>The progress bar's fill, as the share of checks done.</summary>
    private static void SizeProgressFill(Border fill, double width, int done, int total)
    {
        // Math.Max keeps a zero total from dividing by zero, so the fill is empty until there is a
        // check. A width of 200 with 3 of 4 done gives 150.
        fill.Width = width * done / Math.Max(1, total);
    }

    private void RunTracked(string key, Action open)
    {
        // TrackRun gives back an action, which runs at once here.
        TrackRun(key, open).Invoke();
    }

    // ---------------- zones ----------------

    /// <summary>A zone's name, or its id when no zone has it.</summary>
    private static string ZoneName(WelroViaProject project, string id)
    {
        return project.Zones.FirstOrDefault(z => z.Id == id)?.Name ?? id;
    }

    // ---------------- window chrome and hints ----------------

    /// <summary>A maximised window overhangs the screen; the inset keeps the content on it.</summary>
    private void FitRootToWindowState(Grid root)
    {
        // The 7-pixel inset matches the overhang of a maximised window.
        root.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
    }

    private void ShowStatusHint()
    {
        ShowHint(_status.Text);
    }

    /// <summary>Hides a passing hint; the current mode's hint stays.</summary>
    private void HideHintAfterDelay()
    {
        _hintTimer.Stop();
        // When the mode's own hint is showing, it stays up.
        if (_hintText.Text != _modeHint)
        {
            _hintChip.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>An icon button that runs a script in the viewport.</summary>
    private void AddScriptButton(StackPanel stack, string icon, string tip, string js)
    {
        Button button = CzButtons.Icon(CzIcons.Create(icon, 20), tip);
        button.Click += (_, _) => Script(js);
        stack.Children.Add(button);
    }

    // ---------------- menus ----------------

    private static void AddMenuItem(ContextMenu menu, string header, string gesture, Action click)
    {
        var item = new MenuItem { Header = header, InputGestureText = gesture };
        item.Click += (_, _) => click();
        menu.Items.Add(item);
    }

    private static void AddAccountMenuItem(ContextMenu menu, string header, Action click, bool enabled = true)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled };
        item.Click += (_, _) => click();
        menu.Items.Add(item);
    }

    // ---------------- search and map ----------------

    /// <summary>Goes to a search result on the 2D map; without an origin, the next click sets one.</summary>
    private async void GoToSearchResult(double lat, double lon)
    {
        _searchResults.IsOpen = false;
        if (_show3D)
        {
            // Awaited so the 2D view is back before the script moves it.
            await Show3D(false);
        }
        // Invariant culture keeps the decimal point a '.', so a comma-decimal locale cannot split
        // one coordinate into two script arguments. 17 is the zoom level.
        Script($"cz.goTo({lat.ToString(CultureInfo.InvariantCulture)}, {lon.ToString(CultureInfo.InvariantCulture)}, 17)");
        if (!HasOrigin)
        {
            ChooseTool("origin");
        }
    }

    /// <summary>A site point as a JavaScript [lat, lon] pair.</summary>
    private static string LatLngJson(ProjectSite site, double x, double y)
    {
        var (lat, lon) = SiteGeo.ToLatLon(site, x, y);
        return $"[{lat.ToString(CultureInfo.InvariantCulture)}, {lon.ToString(CultureInfo.InvariantCulture)}]";
    }

    /// <summary>A script that clicks the map at a site point.</summary>
    private static string MapClickScript(ProjectSite site, double x, double y)
    {
        var (lat, lon) = SiteGeo.ToLatLon(site, x, y);
        // The doubled braces emit single braces, giving the script an object literal.
        return $"czMap.fire('click', {{ latlng: L.latLng({lat.ToString(CultureInfo.InvariantCulture)}, {lon.ToString(CultureInfo.InvariantCulture)}) }});";
    }

    // ---------------- farm uses ----------------

    /// <summary>A titled check box on the form; the result reads whether it is ticked.</summary>
    private static Func<bool> AddUseCheck(ManageForm form, string title, string shows, bool value)
    {
        var text = new StackPanel { MaxWidth = 600 };
        text.Children.Add(ShellUi.Text(Tr.T(title), 13, FontWeights.SemiBold, "CZ.Brush.Ink", true));
        text.Children.Add(ShellUi.Text(Tr.T(shows), 12, null, "CZ.Brush.InkMuted", true));

        var box = new CheckBox
        {
            Content = text,
            IsChecked = value,
            Margin = new Thickness(0, 4, 0, 4),
            VerticalContentAlignment = VerticalAlignment.Top,
        };
        form.Wide(box);
        // An indeterminate (null) box reads as unticked.
        return () => box.IsChecked.GetValueOrDefault();
    }

    // ---------------- housing ----------------

    private static Button AddHousingButton(WrapPanel buttons, string text, Action click)
    {
        Button button = CzButtons.App(text);
        button.Height = 30;
        button.Margin = new Thickness(0, 0, 6, 6);
        button.Click += (_, _) => click();
        buttons.Children.Add(button);
        return button;
    }

    // ---------------- wind ----------------

    /// <summary>A sector's daytime mean speed for the month, else its all-year mean.</summary>
    private static double SectorSpeed(WindClimate wind, int month, int sector)
    {
        // Months run 1 to 12 and index the monthly table at month - 1. An out-of-range month, a
        // missing table, or a missing entry all read as 0.
        double speed = month < 1 || month > 12
            ? 0
            : wind.MonthlyDayMeanSpeed?[month - 1]?[sector] ?? 0;
        // A zero monthly speed falls back to the sector's all-year mean. With neither present, the
        // result is 0.
        return speed > 0 ? speed : wind.SectorMeanSpeed?[sector] ?? 0;
    }

    // ---------------- row frames ----------------

    private static double Dot(PointXY q, double x, double y)
    {
        return q.X * x + q.Y * y;
    }

    private static PointXY FromFrame(double t, double s, double nx, double ny, double dx, double dy)
    {
        // Maps frame coordinates back to the plan, t along (nx, ny) and s along (dx, dy). With
        // (nx, ny) = (0, 1), (dx, dy) = (1, 0), t = 2 and s = 3, this gives (3, 2).
        return new PointXY(t * nx + s * dx, t * ny + s * dy);
    }

    // ---------------- crops on the map ----------------

    /// <summary>A crop field as the map draws it: an active layer's colour and word win over
    /// the growth stage, and fields not sown yet or harvested are drawn faded.</summary>
    private object CropLayer(ProjectCrop crop, DateTime date)
    {
        CropProfile? profile = CropCatalog.Get(crop.CropId);
        string? stage = null;
        if (profile != null)
        {
            CropSeasonResult? season = SeasonOf(crop, date);
            stage = season != null ? CropModel.StageOn(profile, season.Sowing, date) : null;
        }

        // Only row crops get row lines. Others get an empty list rather than null.
        List<double[][]> rows = profile != null && profile.Kind == CropKind.Row
            ? RowLines(crop)
            : new List<double[][]>();

        string key = "crop:" + crop.Id;
        Color? tint = null;
        // Layer colours apply only when the layer result reports no problem.
        if (_layerResult != null && _layerResult.Problem == null && _layerResult.AreaColors.TryGetValue(key, out Color color))
        {
            tint = color;
        }
        // tint has a value only when _layerResult was non-null, which the ! relies on. A word is
        // looked up only for fields the layer coloured.
        string? word = tint.HasValue && _layerResult!.AreaWords.TryGetValue(key, out string? w) ? w : null;

        // The layer's word takes the label's place before the stage, e.g. "Plot · Harvested" when
        // only the stage is known.
        string label = crop.Name + (word != null ? " · " + word : stage != null ? " · " + stage : string.Empty);
        // Only RGB is written, so the colour's alpha is dropped. R=255, G=128, B=0 gives
        // "#FF8000".
        string fill = tint is { } t ? $"#{t.R:X2}{t.G:X2}{t.B:X2}" : StageColor(stage);

        // faded compares against the stage text itself, so it depends on StageOn returning exactly
        // these words.
        return new
        {
            id = crop.Id,
            name = label,
            color = profile?.Color ?? "#8bc34a",
            fill,
            points = LatLngs(crop.Boundary),
            rows,
            selected = crop.Id == _selectedCrop,
            faded = stage == "Not sown yet" || stage == "Harvested",
        };
    }
}
