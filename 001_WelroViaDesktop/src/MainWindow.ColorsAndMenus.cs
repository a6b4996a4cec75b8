/*
 * Sends plant and area colours and theme colours to the map and 3D web views, and builds the
 * header's project status and its drop-down menus. A plant's colour comes from the current layer
 * result when that result has no problem, and otherwise from its species colour, toned per tree.
 * Theme brushes are read from resources, turned into rgba strings and sent as JSON to each page's
 * script. Each menu is built afresh on every call and opened at once. Choosing units or a language
 * stores the choice and then refreshes the panels, or the whole window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WelroVia.Desktop.Cloud;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Services;

namespace WelroVia.Desktop;

public sealed partial class MainWindow : Window, IPlantEditor
{
    private void Push3DColors()
    {
        // Returns quietly while the 3D page is not ready, the 3D view is hidden, or there is no
        // CoreWebView2.
        if (!_web3dReady || !_show3D || _web3d.CoreWebView2 is not { } web) return;
        var scene = _layerResult;
        // Sends null (JSON null) when there is no layer result, the layer is "species" or the
        // result carries a problem. Otherwise plant ids, formatted invariantly, and area keys
        // share one dictionary, so ToDictionary throws if an area key equals a plant id string.
        // Alpha is dropped: only #RRGGBB is sent.
        Dictionary<string, string>? dict = scene is null || scene.Layer == "species" || scene.Problem is not null ? null
            : scene.Colors.Select(kv => new KeyValuePair<string, Color>(kv.Key.ToString(System.Globalization.CultureInfo.InvariantCulture), kv.Value))
                .Concat(scene.AreaColors).ToDictionary(kv => kv.Key, kv => $"#{kv.Value.R:X2}{kv.Value.G:X2}{kv.Value.B:X2}");
        // The script is skipped in the page if welrovia is not defined yet. The result is not
        // awaited.
        _ = web.ExecuteScriptAsync("window.welrovia && welrovia.setColors("
            + System.Text.Json.JsonSerializer.Serialize(dict) + ")");
    }

    /// <summary>The live time chip (NOW/+N Y + the calendar year) — what the header and the 3D panel show.</summary>
    private string YearChip()
    {
        double years = _state.Project.CurrentAnalysisYearOffset;
        // An offset of 4.6 gives "+5 Y · " followed by the current year plus 5. Any offset below
        // 0.5 reads "NOW".
        return (years < 0.5 ? "NOW" : $"+{years:0} Y") + " · "
            + (DateTime.Today.Year + (int)Math.Round(years)).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// With no layer result yet, the species layer is computed on the spot just for the legend.
    /// </summary>
    private void ShowLegend()
        => _layers.ShowLegend(_layerResult ?? PlantLayers.Compute("species", _state, _host), YearChip(), _layerStale, _layerBusy);

    /// <summary>The colour each in-progress drawing mode shows as (zone yellow, field / row green,
    /// structure blue, outline green, lines orange, measure white, detect purple), so the
    /// in-map preview matches the polygon that lands.</summary>
    private string DraftColor(string mode) => mode switch
    {
        "zone" => "#ffd86b",
        "rows" or "crop" or "field" => "#69f0ae",
        "animal" => "#ffb74d",
        "fence" => "#ff8a65",
        "structure" => "#64b5f6",
        "outline" => _outlinePlant.HasValue || _outlineLine is not null || _outlineCrop is not null ? "#69f0ae" : "#ffd86b",
        "line" => _pickTool == "measure" ? "#ffffff" : _pickTool == "line" ? "#69f0ae" : "#ffb74d",
        "area" => _pickTool == "detect" ? "#ce93d8" : _pickTool == "measure" ? "#ffffff" : "#ffb74d",
        _ => "#ffd86b",
    };

    /// <summary>
    /// Returns the fill as #RRGGBB plus whether the layer result marks this plant as having no
    /// data.
    /// </summary>
    private (string Fill, bool NoData) PlantColor(ProjectPlant p, IReadOnlyDictionary<string, Color> speciesColors)
    {
        // The layer colour wins only when the result has no problem and holds this plant's id.
        // Only then can NoData be true.
        if (_layerResult is { Problem: null } result
            && result.Colors.TryGetValue(p.Id, out var c))
            return ($"#{c.R:X2}{c.G:X2}{c.B:X2}", result.NoData.Contains(p.Id));
        // A plant with no species is looked up under the empty string. An unknown species falls
        // back to the palette's "none" class.
        Color baseColor = speciesColors.TryGetValue(p.SpeciesId ?? string.Empty, out var speciesColor)
            ? speciesColor : MapPalette.Class("none");
        // Plants with an area boundary keep the plain colour. Only the others are toned.
        Color tone = p.AreaBoundary is not null ? baseColor : Tone(baseColor, p.Id);
        return ($"#{tone.R:X2}{tone.G:X2}{tone.B:X2}", false);
    }

    /// <summary>A tree OUTSIDE a managed area keeps its species colour but shifts it by a
    /// deterministic ±12 % lightness, so adjacent areas read apart. Areas themselves use the
    /// plain layer colour.</summary>
    private static Color Tone(Color c, int id)
    {
        // A multiplicative hash of the id. unchecked lets negative ids and overflow wrap instead
        // of throwing, so the same id always gets the same tone.
        uint h = unchecked((uint)id * 2654435761u);
        // (h >> 16) % 25 is 0…24, so t runs from −0.12 to +0.12 in steps of 0.01. A hash slice of
        // 20 gives t = +0.08.
        double t = (h >> 16) % 25 / 100.0 - 0.12;   // −12 … +12 %
        // Positive t blends toward white, negative t scales toward black. For v = 100: t = 0.08
        // gives 112.4, truncated to 112; t = −0.12 gives 88.
        byte Mix(byte v) => (byte)Math.Max(0, Math.Min(255, t >= 0 ? v + (255 - v) * t : v * (1 + t)));
        return Color.FromRgb(Mix(c.R), Mix(c.G), Mix(c.B));
    }

    private void RefreshHarvest()
    {
        var p = _state.Project;
        // Change key built from each plant's id, species and planted age. The forecast reruns only
        // when one of these changes.
        string key = string.Join(",", p.Plants.Select(x => x.Id + x.SpeciesId + x.PlantedYearsAgo.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        if (key == _harvestKey) return;
        _harvestKey = key;
        // An empty project clears the harvest strip without preparing the scene.
        if (p.Plants.Count == 0) { _yearBar.SetHarvest(null); return; }
        // The key is already stored before the try, so a failing forecast clears the strip and is
        // not retried until the plants change.
        try
        {
            _host.PrepareScene();
            // Asks for a forecast over years 0 to YearBar.MaxYear + 1. A null result also clears
            // the strip.
            var forecast = ProductionService.QuickForecast(0, YearBar.MaxYear + 1);
            _yearBar.SetHarvest(forecast?.SiteKg);
        }
        catch (Exception) { _yearBar.SetHarvest(null); }
    }

    private void PushTheme()
    {
        // A missing or non-solid brush becomes "#888". Alpha is written as 0–1 with up to two
        // decimals, so A = 128 gives 0.5.
        string Css(string key) => TryFindResource(key) is System.Windows.Media.SolidColorBrush b
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"rgba({b.Color.R},{b.Color.G},{b.Color.B},{b.Color.A / 255.0:0.##})") : "#888";
        var theme = new Dictionary<string, string>
        {
            ["map-label"] = Css("CZ.Brush.MapLabel"),
            ["map-label-ink"] = Css("CZ.Brush.Ink"),
            ["ground"] = Css("CZ.Brush.Canvas"),
            ["selected"] = Css("CZ.Brush.Canopy600"),
        };
        // The map theme goes first, then the same pass updates the 3D page.
        Script("cz.theme(" + System.Text.Json.JsonSerializer.Serialize(new { dark = AppTheme.IsDark, theme }) + ")");
        Push3DTheme();
    }

    private void Push3DTheme()
    {
        if (!_web3dReady || _web3d?.CoreWebView2 is null) return;
        // Unlike the map version, a missing brush yields null, and the filter below drops that key
        // from the JSON entirely.
        string? Css(string key) => TryFindResource(key) is System.Windows.Media.SolidColorBrush b
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"rgba({b.Color.R},{b.Color.G},{b.Color.B},{b.Color.A / 255.0:0.##})") : null;
        var theme = new Dictionary<string, string?>
        {
            ["ink"] = Css("CZ.Brush.Ink"), ["muted"] = Css("CZ.Brush.InkMuted"), ["faint"] = Css("CZ.Brush.InkDisabled"),
            ["glass"] = Css("CZ.Brush.Surface"), ["glass-strong"] = Css("CZ.Brush.Surface"),
            ["line"] = Css("CZ.Brush.Border"), ["line-strong"] = Css("CZ.Brush.BorderControl"),
            ["accent"] = Css("CZ.Brush.Canopy600"), ["accent-soft"] = Css("CZ.Brush.Canopy50"),
        }.Where(kv => kv.Value is not null).ToDictionary(kv => kv.Key, kv => kv.Value!);
        // The script does nothing if the page has not defined welrovia yet. The task is not
        // awaited.
        _web3d.CoreWebView2.ExecuteScriptAsync("window.welrovia && welrovia.setTheme("
            + System.Text.Json.JsonSerializer.Serialize(new { dark = AppTheme.IsDark, theme }) + ")");
    }

    private void UpdateProjectButton()
    {
        // Nothing to update before the header's project name element exists.
        if (_projectName is null) return;
        var p = _state.Project;
        _projectName.Inlines.Clear();
        _projectName.Inlines.Add(new System.Windows.Documents.Run(p.Name));
        var suffix = new System.Windows.Documents.Run(" .welrovia") { FontWeight = FontWeights.Normal };
        suffix.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "CZ.Brush.InkMuted");
        _projectName.Inlines.Add(suffix);
        // Counts as saved only when the project has a file path and no unsaved changes.
        bool saved = _state.Path is not null && !_state.Dirty;
        _projectState.Inlines.Clear();
        _projectState.Inlines.Add(new System.Windows.Documents.Run("● ")
        { Foreground = new SolidColorBrush(saved ? MapPalette.Class("green") : MapPalette.Class("orange")) });
        string? cloudLabel = p.Cloud is { } c ? $"{c.FarmName} / {c.SiteName} v{c.Version}" : null;
        // A project with a path, unsaved changes and a cloud link reads e.g. "Not saved · Farm /
        // Site v3 · 1,234 trees". A project that was never saved ignores the cloud label.
        _projectState.Inlines.Add(new System.Windows.Documents.Run(
            (saved ? (cloudLabel is not null ? "Saved to " + cloudLabel : "Saved")
                   : _state.Path is null ? "Not saved yet" : cloudLabel is not null ? "Not saved · " + cloudLabel : "Not saved")
            + $" · {p.Plants.Count:#,##0} trees"));
        if (_projectName.Parent is FrameworkElement host)
            host.ToolTip = $"{p.Name}.welrovia" + Environment.NewLine + string.Concat(_projectState.Inlines.OfType<System.Windows.Documents.Run>().Select(r => r.Text));
        // Undo needs a step behind the current history index, and redo a step after it.
        _undo.IsEnabled = _historyIndex > 0;
        _redo.IsEnabled = _historyIndex < _history.Count - 1;
    }

    private void ProjectMenu(UIElement target)
    {
        var menu = new ContextMenu { PlacementTarget = target, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // Each entry is wrapped as a command with its label, shortcut text and action, then turned
        // into a menu item.
        void A(string t, string? shortcut, Action a) => menu.Items.Add(MenuFor.Io(new LandscapeCommandBase(t, a) { Shortcut = shortcut }));
        A("New project", "Ctrl+N", NewProject);
        A("Open...", "Ctrl+O", OpenProject);
        // Async saves are started and not awaited, so the menu closes at once.
        A("Save", "Ctrl+S", () => _ = SaveState());
        A("Save as...", "Ctrl+Shift+S", () => _ = SaveStateAs());
        menu.Items.Add(new Separator());
        A("My Farms...", null, () => _ = OpenMyFarms());
        // At most five recent farms, and only those whose directory still exists on disk.
        foreach (var e in MyFarmsHistory.Recent().Where(e => !string.IsNullOrEmpty(e.Directory) && Directory.Exists(e.Directory)).Take(5))
            A(e.Name, null, () => OpenFarmProject(e.Directory!, e.Name, e.Id));
        A("Open from my farms...", null, () => _ = OpenFromCloud());
        A(_state.Project.Cloud is { } cc ? "Save to " + cc.FarmName + " / " + cc.SiteName : "Save to a farm...", null,
            async () => await SaveToCloud(false));
        // Shown only once a report has been produced in this session.
        if (_lastReport is not null) A("Send the last report to the farm", null, async () => await SendLastReport());
        menu.Items.Add(new Separator());
        A("Design options...", null, OpenDesignOptions);
        A("Export the 3D view (HTML file)", null, Export3D);
        A("Import plants from CAD (DXF)...", null, ImportCad);
        menu.IsOpen = true;
    }

    /// <summary>The light / dark / follow-Windows switch (and, with no target, the farm's uses,
    /// the tool set, the units and the language).</summary>
    private void ThemeMenu(UIElement? target)
    {
        // With no target, the menu opens at the mouse pointer, anchored to the window.
        var menu = new ContextMenu { PlacementTarget = target ?? (UIElement)this, Placement = target is null ? System.Windows.Controls.Primitives.PlacementMode.MousePoint : System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var (mode, label) in new[] { ("system", "Follow Windows"), ("light", "Light mode"), ("dark", "Dark mode") })
        {
            var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = AppTheme.Mode == mode };
            item.Click += (_, _) => AppTheme.Set(mode);
            menu.Items.Add(item);
        }
        if (target is null)               // no target — the farm's uses live here too
        {
            menu.Items.Add(new Separator());
            var uses = new MenuItem { Header = "This farm uses..." };
            uses.Click += (_, _) => ChooseFarmUses(false);
            menu.Items.Add(uses);
            var everything = new MenuItem { Header = "Show every tool", IsCheckable = true, IsChecked = UiSettingsService.GetShowEveryTool() };
            // Reads IsChecked after the click has toggled it, stores it, then rebuilds the rail.
            everything.Click += (_, _) => { UiSettingsService.SetShowEveryTool(everything.IsChecked); UpdateRail(); };
            menu.Items.Add(everything);
            menu.Items.Add(new Separator());
            var units = new MenuItem { Header = "Units" };
            // The current units are captured when the menu is built. Each item changes one half
            // and keeps the other half as it was then.
            var (curSystem, curArea) = UiSettingsService.GetUnits();
            foreach (var (code, label) in new[] { ("metric", "Metric"), ("imperial", "Imperial") })
            {
                var i = new MenuItem { Header = label, IsCheckable = true, IsChecked = curSystem == code };
                i.Click += (_, _) => SetUnits(code, curArea);
                units.Items.Add(i);
            }
            units.Items.Add(new Separator());
            foreach (string code in RevitLandscapePlugin.Core.Management.Units.AreaUnits)
            {
                var i = new MenuItem { Header = code, IsCheckable = true, IsChecked = curArea == code };
                i.Click += (_, _) => SetUnits(curSystem, code);
                units.Items.Add(i);
            }
            menu.Items.Add(units);
            var language = new MenuItem { Header = "Language" };
            foreach (var (code, label) in new[] { ("en", "English"), ("fr", "Français"), ("ar", "العربية"), ("es", "Español") })
            {
                // A null language code counts as English for the check mark.
                var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = (LocalizationService.CurrentLanguageCode ?? "en") == code };
                item.Click += (_, _) => SetLanguage(code);
                language.Items.Add(item);
            }
            menu.Items.Add(language);
        }
        menu.IsOpen = true;
    }

    private void SetUnits(string system, string area)
    {
        // The choice is persisted first, then the shared Units statics are updated so the panels
        // redraw in the new units.
        UiSettingsService.SetUnits(system, area);
        RevitLandscapePlugin.Core.Management.Units.System = system;
        RevitLandscapePlugin.Core.Management.Units.Area = area;
        RefreshPanels();
    }

    /// <summary>
    /// Same language list as the Language submenu in ThemeMenu, but anchored below the given
    /// element.
    /// </summary>
    private void LanguageMenu(UIElement target)
    {
        var menu = new ContextMenu { PlacementTarget = target, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var (code, label) in new[] { ("en", "English"), ("fr", "Français"), ("ar", "العربية"), ("es", "Español") })
        {
            var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = (RevitLandscapePlugin.Services.LocalizationService.CurrentLanguageCode ?? "en") == code };
            item.Click += (_, _) => SetLanguage(code);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void SetLanguage(string code)
    {
        Tr.SetLanguage(code);
        // The header label shows the code in upper case, so "fr" becomes "FR".
        _langLabel.Text = code.ToUpperInvariant();
        // A full refresh redraws translated text; undoMarker: false keeps it out of the undo
        // history.
        RefreshAll(undoMarker: false);
    }

}
