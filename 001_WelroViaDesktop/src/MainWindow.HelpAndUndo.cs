/*
 * Builds the Help popup and the place search, keeps the undo and redo history as whole-project
 * snapshots, and drives self-test routines that script the map and capture screenshots. The search
 * tries up to three geocoders in turn and moves the map through a script call. RecordHistory,
 * RestoreHistory and the _restoring flag share the _history list and _historyIndex: restoring sets
 * the flag so the refresh that follows adds no snapshot. The self-tests call the same editing
 * methods a user would, then wait with fixed delays so the map can catch up before a capture or
 * check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Reporting;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;
using WelroVia.Desktop.Cloud;
using WelroVia.Desktop.Shell;

namespace WelroVia.Desktop;

public sealed partial class MainWindow : Window, IPlantEditor
{
    // Help: links to the guide, the legal texts and the data credits, and the keyboard shortcuts.
    void HelpMenu(UIElement target)
    {
        // The whole menu is one TextBlock with hyperlinks and line breaks, so every entry sits in
        // one flowing block inside the popup.
        var panel = new TextBlock { Margin = new Thickness(16), FontSize = 13, LineHeight = 22 };
        var help = new Hyperlink(new Run("Help on this screen (F1)")) { FontWeight = FontWeights.SemiBold };
        help.Click += (s, e) => ShowHelp();
        panel.Inlines.Add(help);
        panel.Inlines.Add(new LineBreak());
        var guide = new Hyperlink(new Run("User guide")) { FontWeight = FontWeights.SemiBold };
        guide.Click += (s, e) =>
        {
            // Only French, Arabic and Spanish have their own guide page; any other language
            // setting opens the English one.
            var lang = UiSettingsService.GetLanguage();
            OpenPath(System.IO.Path.Combine(System.AppContext.BaseDirectory, "Help", (lang == "fr" || lang == "ar" || lang == "es" ? lang : "en") + ".html"));
        };
        panel.Inlines.Add(guide);
        panel.Inlines.Add(new LineBreak());
        var terms = new Hyperlink(new Run("Licence agreement")) { FontWeight = FontWeights.SemiBold };
        terms.Click += (s, e) => Legal.TermsWindow.ShowTerms(this);
        panel.Inlines.Add(terms);
        panel.Inlines.Add(new LineBreak());
        var privacy = new Hyperlink(new Run("Privacy policy")) { FontWeight = FontWeights.SemiBold };
        privacy.Click += (s, e) =>
        {
            var lang = UiSettingsService.GetLanguage();
            // The privacy page is built from the current cloud server address with the same
            // language fallback to English as the guide.
            OpenPath(CloudClient.Current.Server + "/app/privacy/" + (lang == "fr" || lang == "ar" || lang == "es" ? lang : "en") + ".html");
        };
        panel.Inlines.Add(privacy);
        panel.Inlines.Add(new LineBreak());
        var credits = new Hyperlink(new Run("Data credits")) { FontWeight = FontWeights.SemiBold };
        // Each credit line is translated on its own and separated from the next by a blank line.
        credits.Click += (s, e) => CzAsk.Tell(this, Tr.T("Data credits"), string.Join("\n\n", ReportText.Credits().Select(Tr.T)));
        panel.Inlines.Add(credits);
        panel.Inlines.Add(new LineBreak());
        // ToString(3) gives major.minor.build, such as 1.2.3; when the assembly has no version,
        // 1.0.0 is shown.
        panel.Inlines.Add(new Run(Tr.F("Version {0}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0")) { Foreground = Brushes.Gray });
        panel.Inlines.Add(new LineBreak());
        panel.Inlines.Add(new LineBreak());
        panel.Inlines.Add(new Run("Keyboard") { FontWeight = FontWeights.SemiBold });
        panel.Inlines.Add(new LineBreak());
        foreach (var line in new[]
        {
            "V select · H pan · T place trees · R plant rows · L line of trees · D find trees in the image",
            "Z draw a zone · O site origin · M measure",
            "Esc stop the tool · Delete remove the selected plant",
            "Ctrl+K search · Ctrl+Z undo · Ctrl+Y redo",
            "Ctrl+N new · Ctrl+O open · Ctrl+S save"
        })
        {
            panel.Inlines.Add(new Run(line));
            panel.Inlines.Add(new LineBreak());
        }
        // StaysOpen false makes the popup close on the first click outside it, so no close button
        // is needed.
        var popup = new System.Windows.Controls.Primitives.Popup { PlacementTarget = target, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true };
        popup.Child = new Border { Margin = new Thickness(12), Child = ShellUi.Float(panel) };
        popup.IsOpen = true;
    }

    static HttpClient CreateGeocoder()
    {
        // A 10 second timeout keeps a slow lookup from hanging the client indefinitely.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("WelroVia/0.1 (landscape design app)");
        return client;
    }

    private async System.Threading.Tasks.Task Search(string text)
    {
        _status.Text = Tr.T("Searching...");
        // A result of exactly 0, 0 is taken to mean not found, and that triggers the next lookup.
        var (lat, lon) = await new NominatimGeocoder().TryGeocodeAsync(text);
        // The Photon lookup is tried only when the text has no comma; text with a comma goes
        // straight from Nominatim to the place-name lookup.
        if (lat == 0 && lon == 0 && !text.Contains(',')) (lat, lon) = await new PhotonGeocoder().TryGeocodeAsync(text);
        if (lat == 0 && lon == 0)
            (lat, lon) = await new PlaceNameLookup().TryGeocodeAsync(text);
        if (lat == 0 && lon == 0) { _status.Text = Tr.T("Place not found"); return; }
        // Invariant culture keeps the decimal point a dot; a culture that writes 36,5 would split
        // one number into two script arguments.
        await _web.CoreWebView2.ExecuteScriptAsync($"cz.goTo({lat.ToString(CultureInfo.InvariantCulture)}, {lon.ToString(CultureInfo.InvariantCulture)}, 18)");
        _status.Text = Tr.F("{0}, {1}", lat.ToString("0.00000", CultureInfo.InvariantCulture), lon.ToString("0.00000", CultureInfo.InvariantCulture));
    }

    // Undo and redo: the whole project, kept as snapshots (AppState.Snapshot).
    string Snapshot() => _state.Snapshot();

    void RecordHistory()
    {
        // While a snapshot is being restored, any call here returns at once, so loading old state
        // never adds a new history entry.
        if (_restoring) return;
        var json = Snapshot();
        // An unchanged project adds no duplicate entry, so repeated calls without edits leave undo
        // untouched.
        if (_historyIndex >= 0 && _history[_historyIndex] == json) return;
        // A new edit after an undo drops the redo branch: with 3 entries at index 1, entry 2 is
        // removed before the new one is added at index 2.
        if (_historyIndex < _history.Count - 1) _history.RemoveRange(_historyIndex + 1, _history.Count - _historyIndex - 1);
        _history.Add(json);
        // The history holds at most 60 snapshots; the 61st pushes out the oldest and the index
        // stays on the newest, 59.
        if (_history.Count > 60) _history.RemoveAt(0);
        _historyIndex = _history.Count - 1;
    }

    void ResetHistory()
    {
        _history.Clear();
        _historyIndex = -1;
        // The fresh history starts with the current project as entry 0, so Undo has a base to
        // return to.
        RecordHistory();
    }

    void Undo() => RestoreHistory(_historyIndex - 1);

    void Redo() => RestoreHistory(_historyIndex + 1);

    void RestoreHistory(int index)
    {
        // Out-of-range indexes do nothing, so Undo at the first entry or Redo at the last is
        // harmless.
        if (index < 0 || index >= _history.Count) return;
        var project = _state.Project;
        var restored = WelroViaProject.FromJson(_history[index]);
        // The restored project keeps the year and month now on screen, so undo and redo change the
        // plan but not the analysis view, and the current cloud link, so a save to the farm is
        // not rolled back to an older version.
        restored.CurrentAnalysisYearOffset = project.CurrentAnalysisYearOffset;
        restored.CurrentAnalysisMonth = project.CurrentAnalysisMonth;
        restored.Cloud = project.Cloud;
        _historyIndex = index;
        // The flag stays set through Replace and RefreshAll, and finally clears it even if the
        // refresh throws.
        _restoring = true;
        try
        {
            _state.Replace(restored);
            _selection.Clear();
            RefreshAll(flyTo: false);
        }
        finally { _restoring = false; }
        // The message depends only on where the index lands: any index short of the newest entry
        // reads as undone.
        _status.Text = index < _history.Count - 1 ? "Undone." : "Redone.";
    }

    public async System.Threading.Tasks.Task<string> SelfTestOutline(string folder)
    {
        EditZoneOutline("new");
        await System.Threading.Tasks.Task.Delay(800);
        await SelfTestCapture(Path.Combine(folder, "app-zone-outline.png"));
        // The script collects the positions of the draggable corner markers and inserts one extra
        // point between the first two, shifted 0.0002 degrees north, so the outline should gain
        // one corner.
        await _web.CoreWebView2.ExecuteScriptAsync("cz.editOutline((function(){ var d = []; czMap.eachLayer(function(l){ if (l.getLatLng && l.options && l.options.draggable) d.push([l.getLatLng().lat, l.getLatLng().lng]); }); d.splice(1, 0, [(d[0][0]+d[1][0])/2 + 0.0002, (d[0][1]+d[1][1])/2]); return d; })())");
        await System.Threading.Tasks.Task.Delay(400);
        await _web.CoreWebView2.ExecuteScriptAsync("cz.finish()");
        await System.Threading.Tasks.Task.Delay(800);
        var zone = _state.Project.Zones.First(z => z.Id == "new");
        return $"{zone.Boundary.Count} corners now - {_status.Text}";
    }

    public async System.Threading.Tasks.Task SelfTest3DLayer(string folder)
    {
        // The tolerance layer gets a longer 4 second wait before capture, then the species layer
        // is switched back on so later tests start from it.
        ApplyLayer("tolerance", asked: true);
        await System.Threading.Tasks.Task.Delay(4000);
        await SelfTestCapture(Path.Combine(folder, "app-3d-layer.png"));
        ApplyLayer("species", asked: true);
        await System.Threading.Tasks.Task.Delay(1000);
    }

    public async System.Threading.Tasks.Task<string> SelfTestEditing(string folder)
    {
        var site = _state.Project.Site;
        var lines = new List<string>();

        // Converts site coordinates in metres to a "lat, lon" text with dot decimals, ready to
        // paste into a test script call.
        string LatLng(double px, double py)
        {
            var (pointLat, pointLon) = SiteGeo.ToLatLon(site, px, py);
            return pointLat.ToString(CultureInfo.InvariantCulture) + ", " + pointLon.ToString(CultureInfo.InvariantCulture);
        }

        ChooseTool("select");
        _labelMode = "numbers";
        PushMap(false);
        Script("cz.labels(true)");
        // The view is centred 50 m west of the site origin at zoom 19 so the numbered labels are
        // readable in the capture.
        var (lat, lon) = SiteGeo.ToLatLon(site, -50, 0);
        Script($"cz.goTo({lat.ToString(CultureInfo.InvariantCulture)}, {lon.ToString(CultureInfo.InvariantCulture)}, 19)");
        await System.Threading.Tasks.Task.Delay(2500);
        await SelfTestCapture(Path.Combine(folder, "app-labels.png"));
        EnsureCodes();
        // The first code is found by sorting on block, then row, then tree; this needs at least
        // one code.
        lines.Add($"codes {_codes.Count} (first {_codes.Values.OrderBy(c => c.Block).ThenBy(c => c.Row).ThenBy(c => c.Tree).First().Full})");

        // The selection box runs from (-95, -45) to (-5, 45) metres, a 90 m square west of the
        // origin.
        await _web.CoreWebView2.ExecuteScriptAsync($"czTest.box({LatLng(-95, -45)}, {LatLng(-5, 45)})");
        await System.Threading.Tasks.Task.Delay(800);
        lines.Add($"box selected {_selection.Count}");
        await SelfTestCapture(Path.Combine(folder, "app-multi-select.png"));

        foreach (var (file, ids) in new (string, List<int>)[] {
                     ("app-inspector-many.png", _selection.ToList()),
                     ("app-inspector-one.png", new List<int> { _selection[0] }) })
        {
            var box = new Border { Width = 296, Padding = new Thickness(12), Child = PlantInspector.Build(_state,
                ids.Select(v => _state.Project.Plants.First(q => q.Id == v)).ToList(), _layerResult, _codes, this) };
            box.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Surface");
            TextElement.SetFontFamily(box, new FontFamily("Segoe UI"));
            box.SetResourceReference(TextElement.ForegroundProperty, "CZ.Brush.Ink");
            SelfTest.RenderElement(box, Path.Combine(folder, file));
        }

        // The dragged plant is one outside the selection, so the drag moves just that plant rather
        // than the whole group.
        var first = _state.Project.Plants.First(p => !_selection.Contains(p.Id));
        var before = (first.XMeters, first.YMeters);
        var (_, east) = SiteGeo.ToLatLon(site, first.XMeters, first.YMeters);
        var (_, east2) = SiteGeo.ToLatLon(site, first.XMeters + 5, first.YMeters);
        // The offset is the longitude change for 5 m east at that plant's position, with no
        // latitude change, so the reported move should read close to 5.0 m.
        await _web.CoreWebView2.ExecuteScriptAsync($"czTest.drag({first.Id}, 0, {(east2 - east).ToString(CultureInfo.InvariantCulture)}, false)");
        await System.Threading.Tasks.Task.Delay(800);
        var moved = _state.Project.Plants.First(p => p.Id == first.Id);
        lines.Add($"drag moved by {moved.XMeters - before.Item1:0.0} m east ({_status.Text})");
        Undo();
        await System.Threading.Tasks.Task.Delay(500);
        var restored = _state.Project.Plants.First(p => p.Id == first.Id);
        // After Undo, the plant must be back within 1 cm of where it started.
        lines.Add($"undo -> back {Math.Abs(restored.XMeters - before.Item1) < 0.01}");

        // Every plant in zone "old" is selected and the species change is applied to the same ids.
        Select(_state.Project.Plants.Where(p => p.ZoneId == "old").Select(p => p.Id));
        _changeIds = _selection.ToList();
        // First throws if no species item is tagged olive_koroneiki.
        _species.SelectedItem = _species.Items.Cast<ComboBoxItem>().First(i => (string?)i.Tag == "olive_koroneiki");
        ApplySpeciesChange();
        lines.Add("species change: " + _status.Text);

        var count = _state.Project.Plants.Count;
        // When the selection is empty, the first plant of the project is the drag anchor instead.
        var anchor = _selection.Count > 0 ? _selection[0] : _state.Project.Plants[0].Id;
        // The last argument true asks for a copying drag, so the plant count should grow by the
        // number copied.
        await _web.CoreWebView2.ExecuteScriptAsync($"czTest.drag({anchor}, 0, {(east2 - east).ToString(CultureInfo.InvariantCulture)}, true)");
        await System.Threading.Tasks.Task.Delay(800);
        lines.Add($"ctrl-drag copied {_state.Project.Plants.Count - count} ({_status.Text})");
        _labelMode = null;
        Script("cz.labels(false)");
        return string.Join("; ", lines);
    }

    public async System.Threading.Tasks.Task<string> SelfTestPlaces(string folder)
    {
        var site = _state.Project.Site;
        var lines = new List<string>();

        string LatLng(double px, double py)
        {
            var (pointLat, pointLon) = SiteGeo.ToLatLon(site, px, py);
            return pointLat.ToString(CultureInfo.InvariantCulture) + ", " + pointLon.ToString(CultureInfo.InvariantCulture);
        }

        // A grass or ground cover planted over a field, and a hedge along a line.
        var fieldSpecies = _state.Library.Species.Values
            .FirstOrDefault(s => (s.Type ?? string.Empty).IndexOf("grass", StringComparison.OrdinalIgnoreCase) >= 0
                                 || (s.Type ?? string.Empty).IndexOf("ground", StringComparison.OrdinalIgnoreCase) >= 0)
                          ?? _state.Library.Species.Values.First();
        _species.SelectedItem = _species.Items.Cast<ComboBoxItem>().First(i => (string?)i.Tag == fieldSpecies.Id);
        ChooseTool("field");
        _speciesPicker.IsOpen = false;
        // The four clicks outline a rectangle 80 m wide and 20 m deep, from x -90 to -10 and y 50
        // to 70, about 1600 m².
        foreach (var (x, y) in new[] { (-90.0, 50.0), (-10, 50), (-10, 70), (-90, 70) })
        {
            await _web.CoreWebView2.ExecuteScriptAsync($"czTest.click({LatLng(x, y)})");
            await System.Threading.Tasks.Task.Delay(500);
        }
        await _web.CoreWebView2.ExecuteScriptAsync("cz.finish()");
        await System.Threading.Tasks.Task.Delay(600);
        // The newest plant with an area boundary is taken as the field just drawn.
        var field = _state.Project.Plants.LastOrDefault(p => p.AreaBoundary != null);
        lines.Add(field != null ? $"field: {field.Label}, {ProjectPanel.AreaWords(field.AreaBoundary!)}" : "field: none");

        _speciesPicker.Options.LineIsHedge = true;
        ChooseTool("line");
        _speciesPicker.IsOpen = false;
        // The hedge runs 70 m east, then 25 m north, 95 m in all; the hedge option is reset
        // afterwards so later line tools plant trees.
        FinishLine(new List<PointXY> { new(0, 50), new(70, 50), new(70, 75) });
        _speciesPicker.Options.LineIsHedge = false;
        lines.Add($"hedge: {_state.Project.Hedges.Count} pieces - {_status.Text}");

        // A greenhouse and a shade structure, entered by hand.
        _state.Project.Greenhouses.Add(new ProjectGreenhouse
        {
            Id = 901, Name = "Greenhouse 1", Footprint = new List<double[]> { new[] { 80.0, -40.0 }, new[] { 110.0, -40.0 }, new[] { 110.0, -10.0 }, new[] { 80.0, -10.0 } },
            HeightMeters = 4, TempMinSetpointC = 15, TempMaxSetpointC = 30, HumidityMinPercent = 60, HumidityMaxPercent = 80, GlazingTransmittance = 0.8
        });
        // Both structures are 30 m by 30 m footprints side by side east of the origin, with fixed
        // ids 901 and 902.
        _state.Project.ShadeStructures.Add(new ProjectShadeStructure
        {
            Id = 902, Name = "Shade net", Footprint = new List<double[]> { new[] { 80.0, 0.0 }, new[] { 110.0, 0.0 }, new[] { 110.0, 30.0 }, new[] { 80.0, 30.0 } }, HeightMeters = 3, ShadingPercent = 50, Type = "Shade net"
        });
        // The project is marked as changed by hand because these items were added to the lists
        // directly, not through an editing tool.
        _state.Dirty = true;
        RefreshAll(flyTo: false);

        // The site's own image: a drawn grid saved to a file and laid over the site.
        var ownImage = Path.Combine(folder, "test-own-image.png");
        var sample = new DrawingVisual();
        using (var dc = sample.RenderOpen())
        {
            // A 400 by 300 pixel sand-coloured image with brown lines every 50 pixels makes a grid
            // that is easy to see once it is laid on the map.
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(214, 200, 160)), null, new Rect(0, 0, 400, 300));
            for (var x = 0; x <= 400; x += 50) dc.DrawLine(new Pen(Brushes.SaddleBrown, 3), new Point(x, 0), new Point(x, 300));
            for (var y = 0; y <= 300; y += 50) dc.DrawLine(new Pen(Brushes.SaddleBrown, 3), new Point(0, y), new Point(400, y));
        }
        var layout = new RenderTargetBitmap(400, 300, 96, 96, PixelFormats.Pbgra32);
        layout.Render(sample);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(layout));
        using (var stream = File.Create(ownImage)) encoder.Save(stream);
        // 100 m by 75 m matches the 4:3 image, 4 pixels a metre both ways, so each grid cell
        // covers 12.5 m on the ground.
        _state.Project.BaseMap = new ProjectBaseMap
        {
            ImageFile = ownImage, CenterX = -50, CenterY = 0, WidthM = 100, HeightM = 75, Credit = OwnImageCredit
        };
        _layers.SetBasemap("image");
        _imageOpacity = 0.6;
        ShowOwnImage();
        Script("cz.fit()");
        // The 9 second wait gives the image layer and the map tiles time to load before the
        // capture.
        await System.Threading.Tasks.Task.Delay(9000);
        await SelfTestCapture(Path.Combine(folder, "app-places.png"));
        // The script reports the start of the image layer's source, whether it finished loading
        // and its natural width, or that no image element was found.
        var layoutCheck = await _web.CoreWebView2.ExecuteScriptAsync(
            "(function(){var i=document.querySelector('.leaflet-image-layer');return i ? (i.src.substring(0, 30) + ' complete=' + i.complete + ' w=' + i.naturalWidth) : 'no image element';})()");
        lines.Add($"structures {_state.Project.Greenhouses.Count + _state.Project.ShadeStructures.Count}; own image {layoutCheck}");
        // The satellite base map is restored so later tests do not run over the test image.
        _layers.SetBasemap("satellite");
        return string.Join("; ", lines);
    }
}
