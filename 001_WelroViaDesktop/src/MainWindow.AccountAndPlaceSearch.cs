/*
 * Extends the main window with three async routines: refreshing the signed-in account and, on a
 * fresh start, opening the farm list; centring the map on typed coordinates or on a match from an
 * OpenStreetMap Nominatim lookup shown in a pop-up list; and a self-test that adds sample areas
 * around the existing plants, captures each area layer and the 3D view as images, and writes a
 * text log. Map moves go through Script calls to cz.goTo, with numbers written in invariant
 * culture so the decimal separator is a dot. The self-test works on the shared _state project and
 * reads _layerResult after each layer is applied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WelroVia.Desktop.Cloud;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Services;

namespace WelroVia.Desktop;

public sealed partial class MainWindow : System.Windows.Window, WelroVia.Desktop.Shell.IPlantEditor
{
    /// <summary>
    /// Sequential layout keeps the four ints in declared order, the shape of a Win32 RECT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SelfTestRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private async Task RefreshAccount()
    {
        // Only CloudException is caught, so a failed refresh leaves the user signed out while
        // other exceptions still propagate.
        try { await _cloud.RefreshAsync(); }
        catch (CloudException) { /* stay signed out */ }
        UpdateAccountButton();
        // The farm list opens at most once, and only for a visible window holding an unsaved,
        // empty project (no path, no plants).
        if (_homeShown || !IsVisible || _state.Path != null || _state.Project.Plants.Count > 0) return;
        // Set before the await, so a second refresh during OpenMyFarms does not open it again.
        _homeShown = true;
        // Sites are summed across all farms, and a null Me counts as zero. Two farms with one site
        // each give 2, which opens the list.
        if ((_cloud.Me?.Farms.Sum(f => f.Sites.Count) ?? 0) > 1) await OpenMyFarms();
    }

    /// <summary>Centres the map on a place: typed coordinates go straight to the map,
    /// anything else is looked up and offered as a list of matches.</summary>
    private async Task SearchPlace(string text)
    {
        text = (text ?? string.Empty).Trim();
        if (text.Length == 0) return;

        // "34.7406, 10.7603" splits into two parts. "34,7406 10,7603" gives four parts and goes to
        // the name search.
        var parts = text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // Both parts must parse in invariant culture. No latitude or longitude range is checked.
        if (parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon))
        {
            // The 3D view is closed before the map moves.
            if (_show3D) await Show3D(false);
            Script($"cz.goTo({lat.ToString(CultureInfo.InvariantCulture)}, {lon.ToString(CultureInfo.InvariantCulture)}, 18)");
            return;
        }

        _status.Text = "Searching...";
        try
        {
            // The language falls back to "en" and the query is URL-escaped. limit=6 caps the list
            // at six matches.
            string json = await Geocoder.GetStringAsync(
                "https://nominatim.openstreetmap.org/search?format=json&limit=6&accept-language="
                + (LocalizationService.CurrentLanguageCode ?? "en") + "&q=" + Uri.EscapeDataString(text));
            var places = new List<(string Name, double Lat, double Lon)>();
            using (var doc = JsonDocument.Parse(json))
            {
                // Nominatim gives lat and lon as strings, hence the parse. A missing property or a
                // bad number throws and ends in the catch below.
                foreach (var place in doc.RootElement.EnumerateArray())
                    places.Add((place.GetProperty("display_name").GetString(),
                                double.Parse(place.GetProperty("lat").GetString(), CultureInfo.InvariantCulture),
                                double.Parse(place.GetProperty("lon").GetString(), CultureInfo.InvariantCulture)));
            }
            if (places.Count == 0)
            {
                _status.Text = "No place found: try another name, or paste coordinates (e.g. 34.7406, 10.7603).";
                return;
            }

            var list = new StackPanel { Width = 360, Margin = new Thickness(6) };
            // Each button's handler captures its own la and lo, so every match moves to its own
            // place.
            foreach (var (name, la, lo) in places)
            {
                var button = new Button
                {
                    Content = new TextBlock { Text = name, TextWrapping = TextWrapping.Wrap, FontSize = 13 },
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Height = double.NaN,
                    Padding = new Thickness(10, 6, 10, 6),
                };
                button.SetResourceReference(StyleProperty, "CZ.Button.App.Ghost");
                button.FontWeight = FontWeights.Normal;
                button.Click += (_, _) =>
                {
                    _searchResults.IsOpen = false;
                    Script($"cz.goTo({la.ToString(CultureInfo.InvariantCulture)}, {lo.ToString(CultureInfo.InvariantCulture)}, 18)");
                };
                list.Children.Add(button);
            }
            // The attribution line sits under the matches.
            list.Children.Add(ShellUi.Text("Search by OpenStreetMap Nominatim", 11, null, "CZ.Brush.InkMuted", false));
            _searchResults.Child = new Border { Margin = new Thickness(0, 6, 12, 12), Child = ShellUi.Float(list, null, 12) };
            _searchResults.IsOpen = true;
            _status.Text = string.Empty;
        }
        catch (Exception ex)
        {
            // Every failure is reported here as a network problem, including a JSON or number
            // parse error.
            _status.Text = "The place search needs the internet (" + ex.Message + "). Coordinates work offline: 34.7406, 10.7603.";
        }
    }

    /// <summary>Self-test: adds crop fields, a planted area, a greenhouse and a shade
    /// structure beside the plants, captures each area layer and the 3D view, and writes
    /// what every layer reported.</summary>
    private async Task SelfTestLayoutAreas(string folder)
    {
        var project = _state.Project;
        // Min and Max throw on an empty plant list, so the self-test needs at least one plant, as
        // Plants[0] below also does.
        double minX = project.Plants.Min(x => x.XMeters);
        double maxX = project.Plants.Max(x => x.XMeters);
        double minY = project.Plants.Min(x => x.YMeters);
        double maxY = project.Plants.Max(x => x.YMeters);

        // The crop fields sit east of the plants. For plants spanning 0 to 50 m on both axes,
        // tomatoes cover x 56 to 90 and y 0 to 30, and wheat covers x 56 to 90 and y 36 to 50.
        project.Crops.Add(new ProjectCrop
        {
            Id = "testcrop", CropId = "tomato", Name = "Tomatoes",
            Boundary = BoxRing(maxX + 6, minY, maxX + 40, minY + 30),
            SowingMonth = 3, ZoneId = project.Zones.FirstOrDefault()?.Id,
        });
        project.Crops.Add(new ProjectCrop
        {
            Id = "testwheat", CropId = "wheat", Name = "Wheat",
            Boundary = BoxRing(maxX + 6, minY + 36, maxX + 40, maxY),
            SowingMonth = 11, ZoneId = project.Zones.LastOrDefault()?.Id,
        });
        // The plant at minX-20, minY+15 lies inside its area box, which spans x minX-35 to minX-6.
        var areaPlant = NewPlantAndAdd(project.Plants[0].SpeciesId, 5, minX - 20, minY + 15);
        areaPlant.AreaBoundary = BoxRing(minX - 35, minY, minX - 6, minY + 30);
        areaPlant.Label = "Test planted area";
        // With the same 0 to 50 m plants, the greenhouse covers x 0 to 17.5 and y 0 to 20. The
        // shade structure covers x 30 to 50 and y 30 to 50.
        project.Greenhouses.Add(new ProjectGreenhouse
        {
            Id = 901, Name = "Test greenhouse",
            Footprint = BoxRing(minX, minY, minX + (maxX - minX) * 0.35, minY + (maxY - minY) * 0.4),
            HeightMeters = 4, GlazingTransmittance = 0.75,
        });
        project.ShadeStructures.Add(new ProjectShadeStructure
        {
            Id = 902, Name = "Test shade",
            Footprint = BoxRing(minX + (maxX - minX) * 0.6, minY + (maxY - minY) * 0.6, maxX, maxY),
            HeightMeters = 3.5, ShadingPercent = 50,
        });
        // The scene is rebuilt and every view refreshed before any layer is applied, so the
        // captures include the new areas.
        _state.Dirty = true;
        _host.PrepareScene();
        RefreshAll(true);

        var log = new List<string>();
        foreach (var layer in new[] { "water", "salinity", "tolerance" })
        {
            ApplyLayer(layer, true);
            // The 2.5 s wait lets the layer render before the capture and before _layerResult is
            // read.
            await Task.Delay(2500);
            await SelfTestCapture(Path.Combine(folder, "layout-areas-" + layer + ".png"), false, null);
            var result = _layerResult;
            // A null result logs "-" or empty lists. An area plant with no entry logs "NONE".
            log.Add(layer
                + ": problem=" + (result?.Problem ?? "-")
                + " plants=" + result?.Colors.Count
                + " area plant=" + (result != null && result.Words.TryGetValue(areaPlant.Id, out var word) ? word : "NONE")
                + " crops=" + string.Join("; ", result?.AreaWords.Select(kv => kv.Key + " " + kv.Value) ?? Array.Empty<string>())
                + " | legend: " + string.Join(" / ", result?.Rows.Select(x => x.Label) ?? Array.Empty<string>()));
        }

        ApplyLayer("water", true);
        await Show3D(true);
        // The 6 s wait lets the 3D view load. Colours are then pushed, with 0.8 s more before the
        // capture.
        await Task.Delay(6000);
        Push3DColors();
        await Task.Delay(800);
        await SelfTestCapture3D(Path.Combine(folder, "layout-areas-3d.png"));
        await Show3D(false);
        // The log is written only after every capture, so an exception earlier leaves no text
        // file.
        File.WriteAllLines(Path.Combine(folder, "layout-areas.txt"), log);
    }
}
