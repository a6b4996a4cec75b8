/*
 * Builds the crops side panel and the selected-crop card, runs a self-test that draws demo crop
 * fields and saves screenshots, fills the species combo box, and starts and feeds the WebView2
 * map. Map data goes through PushMap, which builds a payload of zones and plants converted from
 * site metres to latitude and longitude, serializes it to JSON and calls cz.load in the page, then
 * pushes the other map layers. Script calls are dropped while _mapReady is false, so nothing
 * reaches the page until InitMap has loaded it. Messages coming back from the page are handed to
 * OnMapMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using RevitLandscapePlugin.Core.Crops;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Viewer3D;
using WelroVia.Desktop.Cloud;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Services;

namespace WelroVia.Desktop;

public sealed partial class MainWindow : Window, Shell.IPlantEditor
{
    // Crops like zones: each one is a polygon on the map, so it can be seen and fixed
    // like the rest of the garden.
    private System.Windows.UIElement CropsSection()
    {
        // The panel is rebuilt on every call, so the highlighted row always matches _selectedCrop
        // at build time; the Add button only switches to the crop drawing tool.
        var project = _state.Project;
        var panel = new StackPanel();
        var add = new Button { Content = "+ Add", Padding = new System.Windows.Thickness(6, 0, 6, 0), Height = 24, FontSize = 13 };
        add.SetResourceReference(StyleProperty, "CZ.Button.App.Ghost");
        add.SetResourceReference(ForegroundProperty, "CZ.Brush.Canopy700");
        add.Click += (_, _) => ChooseTool("crop");
        panel.Children.Add(ShellUi.Section("Crops", "crop-field", add));
        // With no fields the method returns early after the hint, so AnalysisDate is never
        // computed.
        if (project.Crops.Count == 0)
        {
            panel.Children.Add(ShellUi.Text("No crop field yet: cereals, forage, lawn or vegetable beds (tool C).", 13, null, "CZ.Brush.InkMuted", true));
            return panel;
        }
        // One date is taken for all rows, so every stage line describes the same day.
        var date = AnalysisDate();
        foreach (var field in project.Crops)
        {
            // Get may return null for an unknown CropId; the row still shows, with the fallback
            // green swatch and no stage line.
            var profile = CropCatalog.Get(field.CropId);
            var season = SeasonOf(field, date);
            var row = new Button
            {
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                Padding = new System.Windows.Thickness(6, 4, 6, 4),
                Height = double.NaN,
                Margin = new System.Windows.Thickness(0, 0, 0, 4),
            };
            row.SetResourceReference(StyleProperty, field.Id == _selectedCrop ? "CZ.Button.App" : "CZ.Button.App.Ghost");
            var r = new System.Windows.Controls.DockPanel();
            // The area is docked right and added first, so the swatch and name stack after it take
            // the remaining width.
            var area = ShellUi.Text(ProjectPanel.AreaWords(field.Boundary), 13, System.Windows.FontWeights.SemiBold, "CZ.Brush.Ink");
            System.Windows.Controls.DockPanel.SetDock(area, System.Windows.Controls.Dock.Right);
            r.Children.Add(area);
            r.Children.Add(new System.Windows.Controls.Border
            {
                Width = 12,
                Height = 12,
                CornerRadius = new System.Windows.CornerRadius(3),
                Margin = new System.Windows.Thickness(0, 0, 8, 0),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(profile?.Color ?? "#8bc34a")),
            });
            var text = new System.Windows.Controls.StackPanel();
            text.Children.Add(ShellUi.Text(field.Name, 13, System.Windows.FontWeights.Normal, "CZ.Brush.Ink"));
            // A stage needs both the season's sowing date and the crop profile.
            if (season != null && profile != null)
            {
                text.Children.Add(ShellUi.Text(CropModel.StageOn(profile, season.Sowing, date), 11, null, "CZ.Brush.InkMuted"));
            }
            r.Children.Add(text);
            row.Content = r;
            var id = field.Id;
            row.Click += (_, _) => SelectCrop(id, false);
            panel.Children.Add(row);
        }
        return panel;
    }

    // Crops: choice -> polygon on the map -> selected on the panel -> 3D fields.
    public async Task<string> SelfTestCrops(string folder)
    {
        var site = _state.Project.Site;

        // Toolbar focus on, then focus again to restore.
        ToggleFocus();
        await Task.Delay(1200);
        await SelfTestCapture(Path.Combine(folder, "app-focus.png"), false);
        ToggleFocus();
        await Task.Delay(600);

        // Climate layer: wind.
        ApplyLayer("wind", asked: true);
        await Task.Delay(3000);
        await SelfTestCapture(Path.Combine(folder, "app-map-wind.png"), false);
        ApplyLayer("species", asked: true);
        await Task.Delay(800);

        // Choice: a drip-irrigated vegetable bed.
        ChooseTool("crop");
        // The ! relies on ChooseTool("crop") having created the picker; closing the popup keeps
        // the choice for the clicks that follow.
        _cropPicker!.Choice.CropId = "tomato";
        _cropPicker.Choice.SowingMonth = 4;
        _cropPicker.Choice.RowSpacingM = 1.5;
        _cropPicker.Choice.InRowSpacingM = 0.4;
        _cropPicker.Choice.Irrigation = "drip";
        _cropPicker.IsOpen = false;
        // Four corner points are sent through MapClickScript, then cz.finish closes the polygon;
        // each pause lets the click round-trip through the page.
        foreach (var (lat, lon) in new[] { (-90.0, -150.0), (-30.0, -150.0), (-30.0, -110.0), (-90.0, -110.0) })
        {
            await _web.CoreWebView2.ExecuteScriptAsync(MapClickScript(_state.Project.Site, lat, lon));
            await Task.Delay(450);
        }
        await _web.CoreWebView2.ExecuteScriptAsync("cz.finish()");
        await Task.Delay(600);
        // The new field is taken as the last crop in the list; if the drawing produced none, it is
        // null and SelectCrop receives null.
        var field = _state.Project.Crops.LastOrDefault();

        // A cereal and a forage, so the 3D can show flat fields of three real heights.
        _state.Project.Crops.Add(new ProjectCrop { Id = "crop-wheat", CropId = "wheat", Name = "Wheat 1", SowingMonth = 11, SowingDay = 15, Irrigation = "sprinkler", Boundary = new List<double[]> { new[] { -20.0, -150 }, new[] { 70.0, -150 }, new[] { 70.0, -110 }, new[] { -20.0, -110 } } });
        _state.Project.Crops.Add(new ProjectCrop { Id = "crop-alfalfa", CropId = "alfalfa", Name = "Alfalfa 1", Irrigation = "sprinkler", Boundary = new List<double[]> { new[] { 80.0, -150 }, new[] { 120.0, -150 }, new[] { 120, -50.0 }, new[] { 80, -50.0 } } });
        // Analysis month: June.
        _state.Project.CurrentAnalysisMonth = 6;
        // Selecting before RefreshAll lets the rebuilt panel and map show the drawn field as
        // selected.
        SelectCrop(field?.Id, false);
        RefreshAll(false);
        Script("cz.fit()");
        await Task.Delay(2500);
        await SelfTestCapture(Path.Combine(folder, "app-crops.png"), false);

        // The selected-crop card.
        if (SelectedCropCard() is { } card)
        {
            // The card is placed in a borderless 340 by 900 window so it is laid out and rendered
            // before RenderElement captures it; the window is closed afterwards.
            var host = new Window { Width = 340, Height = 900, WindowStyle = WindowStyle.None, ShowInTaskbar = false, Left = 0, Top = 0, WindowStartupLocation = WindowStartupLocation.Manual };
            host.SetResourceReference(BackgroundProperty, "CZ.Brush.Surface");
            host.SetResourceReference(TextElement.ForegroundProperty, "CZ.Brush.Ink");
            var wrap = new Border { Padding = new Thickness(12), Child = card };
            host.Content = wrap;
            host.Show();
            await Task.Delay(800);
            SelfTest.RenderElement(wrap, Path.Combine(folder, "app-crop-card.png"));
            host.Close();
        }

        // Season dates on the panel.
        var avgDate = AnalysisDate();
        // Each crop's summary uses the same analysis date as the panel.
        var dates = _state.Project.Crops.Select(c => Project.CropFieldModel.Summary(c, RevitLandscapePlugin.Core.Crops.CropCatalog.Get(c.CropId), SeasonOf(c, avgDate))).ToList();

        // 3D: one flat field per crop.
        var scene3D = Scene3D.Build(_state, null, 30);
        // Each 3D field is written as its name and height to two decimals, followed by " m".
        dates.Add("3D fields: " + string.Join(", ", scene3D.Fields.Select(f => $"{f.Name} {f.Height:0.00} m")));

        // Temporary crops don't stay in the project, like the other self-test demos.
        _state.Project.Crops.Clear();
        _selectedCrop = null;
        RefreshAll(false);
        return string.Join("; ", dates);
    }

    private UIElement? SelectedCropCard()
    {
        // Returns null when nothing is selected or the crop id is not in the catalog, so no card
        // is shown.
        var field = SelectedCrop;
        if (field is null)
        {
            return null;
        }
        var profile = RevitLandscapePlugin.Core.Crops.CropCatalog.Get(field.CropId);
        if (profile is null)
        {
            return null;
        }
        var date = AnalysisDate();
        var season = SeasonOf(field, date);
        // Each boundary point is read as [x, y] in site metres; the absolute area does not depend
        // on the points' winding order.
        var square = RevitLandscapePlugin.Core.Geometry.PolygonGeometry.AbsoluteArea(field.Boundary.Select(b => new RevitLandscapePlugin.Core.Geometry.PointXY(b[0], b[1])).ToList());
        // The edit, outline and delete callbacks capture this field instance.
        var card = Shell.CropCard.Build(field, profile, season, date, square,
            () => EditCropSettings(field), () => EditCropOutline(field), () => DeleteCrop(field));
        // The field's history opens from a button right under its card.
        var history = new Button { Height = 32, Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Padding = new Thickness(10, 0, 12, 0), ToolTip = "Sowing, soil work, irrigation, treatments, harvests of this field" };
        var hist = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var hi = RevitLandscapePlugin.UI.Controls.CzIcons.Create("history", 15); hi.Margin = new Thickness(0, 0, 6, 0);
        hist.Children.Add(hi);
        hist.Children.Add(new TextBlock { Text = "History of the field", VerticalAlignment = System.Windows.VerticalAlignment.Center });
        history.Content = hist;
        history.SetResourceReference(StyleProperty, "CZ.Button.App");
        history.Click += (_, _) => OpenParcelHistory(field.Id, field.Name);
        var stack = new StackPanel();
        stack.Children.Add(card);
        stack.Children.Add(history);
        return stack;
    }

    private void FillSpecies()
    {
        // The selected species Id is read before clearing so it can be restored by Tag; otherwise
        // the first item is selected, or nothing when the list is empty.
        var current = (_species.SelectedItem as ComboBoxItem)?.Tag as string;
        _species.Items.Clear();
        foreach (var species in _state.Library.Species.Values.OrderBy(s => s.CommonName))
        {
            // A species with no common name shows its Id instead.
            _species.Items.Add(new ComboBoxItem { Content = species.CommonName ?? species.Id, Tag = species.Id });
        }
        _species.SelectedItem = _species.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == current)
            ?? (_species.Items.Count > 0 ? _species.Items[0] : null);
    }

    private async Task InitMap()
    {
        try
        {
            // Any argument starting with "--" and ending with "test" switches to a WebView2
            // profile in the temp folder, keeping self-test runs out of the app's data folder.
            var dataFolder = Environment.GetCommandLineArgs().Any(a => a.StartsWith("--", StringComparison.Ordinal) && a.EndsWith("test", StringComparison.Ordinal))
                ? Path.Combine(Path.GetTempPath(), "WelroVia-selftest-WebView2")
                : Path.Combine(AppState.DataFolder, "WebView2");
            // The environment is kept both in _webEnv and in the static BrowserEnvironment so
            // other code can reuse it.
            var env = await CoreWebView2Environment.CreateAsync(userDataFolder: dataFolder);
            _webEnv = env;
            BrowserEnvironment = env;
            await _web.EnsureCoreWebView2Async(env);
            _web.CoreWebView2.WebMessageReceived += (_, e) => OnMapMessage(e.WebMessageAsJson);
            const string offline = "The map images could not load. Check the internet connection: you can still work, and your plants and zones still show.";
            // The page is filled in before loading: the quoted offline message is swapped for its
            // translation, serialized so quotes are escaped, and the tile settings and Leaflet
            // files are inlined, so NavigateToString needs no local files. The offline text must
            // match map.html exactly, or that Replace changes nothing.
            _web.NavigateToString(ReadResource("map.html")
                .Replace("\"" + offline + "\"", JsonSerializer.Serialize(Tr.T(offline)))
                .Replace("/*CZ_TILES*/null", MapTiles.Json())
                .Replace("/*LEAFLET_CSS*/", ReadResource("leaflet.css"))
                .Replace("/*LEAFLET_JS*/", ReadResource("leaflet.js")));
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing WebView2 runtime, is shown in the status bar.
            _status.Text = "The map could not start (WebView2 runtime missing?): " + ex.Message;
        }
    }

    internal static CoreWebView2Environment? BrowserEnvironment { get; private set; }

    /// <summary>
    /// The script runs fire-and-forget: its result is not awaited.
    /// </summary>
    private void Script(string js)
    { if (_mapReady) _web.CoreWebView2.ExecuteScriptAsync(js); }

    /// <summary>
    /// Plants can only be placed on the map when the site has both a latitude and a longitude.
    /// </summary>
    private bool HasOrigin => _state.Project.Site.Latitude.HasValue && _state.Project.Site.Longitude.HasValue;

    /// <summary>
    /// Alpha is dropped: R=255, G=128, B=0 gives "#FF8000".
    /// </summary>
    private static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    private object PlantJson(ProjectPlant p)
    {
        // The plant's site coordinates in metres are turned into latitude and longitude.
        var (la, lo) = SiteGeo.ToLatLon(_state.Project.Site, p.XMeters, p.YMeters);
        var species = _state.Species(p.SpeciesId);
        // The species colours are computed once and cached; PushMap recomputes them on every push.
        var (color, unknown) = PlantColor(p, _speciesColors ??= PlantLayers.SpeciesColors(_state));
        // Analysis-problem colours are flagged outside the species and status layers.
        var problem = _layerResult is not null
            && _layerResult.Layer is not ("species" or "status") && _layerResult.Problem is null
            && !unknown && (color == ProblemOrange || color == ProblemRed);
        return new
        {
            id = p.Id, lat = la, lon = lo, crown = Math.Round(_state.CrownRadius(p), 2),
            color, unknown, problem,
            status = p.Status,
            name = p.Label ?? species?.CommonName,
            // Names mode never falls back to the Code.
            label = _labelMode == "names" ? species?.CommonName
                  : _labelMode == "numbers" && _codes != null && _codes.TryGetValue(p.Id, out var code) ? code.Code : null,
            area = p.AreaBoundary?.Select(b =>
            {
                var (bla, blo) = SiteGeo.ToLatLon(_state.Project.Site, b[0], b[1]);
                return new[] { bla, blo };
            }).ToList(),
        };
    }

    /// <summary>
    /// Zones without a boundary are skipped; each zone's count scans every plant.
    /// </summary>
    private object ZonesJson() => _state.Project.Zones.Where(z => z.Boundary != null).Select(z => new
    {
        id = z.Id, name = z.Name,
        count = _state.Project.Plants.Count(p => p.ZoneId == z.Id),
        boundary = z.Boundary!.Select(b =>
        {
            var (la, lo) = SiteGeo.ToLatLon(_state.Project.Site, b[0], b[1]);
            return new[] { la, lo };
        }).ToList(),
    }).ToList();

    private void PushMap(bool fit)
    {
        if (!_mapReady) return;
        // Refreshed here so PlantJson reads current colours for this push.
        _speciesColors = PlantLayers.SpeciesColors(_state);
        object? origin = HasOrigin
            ? new { lat = _state.Project.Site.Latitude!.Value, lon = _state.Project.Site.Longitude!.Value }
            : null;
        // Codes must exist before PlantJson reads _codes in numbers mode.
        if (_labelMode == "numbers") EnsureCodes();
        var payload = new
        {
            origin,
            zones = ZonesJson(),
            plants = HasOrigin ? _state.Project.Plants.Select(PlantJson).ToList() : new List<object>(),
            fit,
            selected = _selection,
        };
        Script("cz.load(" + JsonSerializer.Serialize(payload) + ")");
        // After cz.load, the extras, crops, crop health and wind arrows follow in this order, each
        // sent by its own call.
        PushExtras();
        PushCrops();
        CropHealthAfterLoad();
        PushWindArrows();
    }
}
