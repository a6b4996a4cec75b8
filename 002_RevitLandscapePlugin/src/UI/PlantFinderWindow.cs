/*
 * Builds a condition form whose text boxes are keyed by the same keys the conditions CSV uses, so
 * the form, site data, imports and saves all pass through PlantSearchCriteria. Read turns the
 * non-empty boxes into key,value lines and parses them, then adds the acceptance level and the two
 * check boxes. Fill goes the other way and writes ToCsv output back into the boxes. FromSite and
 * ImportCsv both produce criteria and end in Fill. Search runs PlantFinder over the library, shows
 * the accepted hits in the grid and keeps the full result list for ExportResults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Core.Tolerance;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI;

/// <summary>
/// Conditions in, species out. The search itself answers
/// "does the species in this library have these characteristics"; this window
/// produces the characteristics - typed, imported from a CSV, or filled from
/// the site record - and lets the hit list be read or saved.
/// </summary>
public sealed class PlantFinderWindow : CzAnalysisResultsWindow
{
    // (key, label, hint) - the key is what the CSV files use.
    private static readonly (string Key, string Label, string Hint)[] Fields =
    {
        ("soil_salinity_min", "Soil salinity from", "dS/m"), ("soil_salinity_max", "to", "dS/m"),
        ("water_salinity_min", "Water salinity from", "dS/m"), ("water_salinity_max", "to", "dS/m"),
        ("ph_min", "Soil pH from", ""), ("ph_max", "to", ""),
        ("temp_min", "Coldest", "°C"), ("temp_max", "Hottest", "°C"),
        ("humidity_min", "Humidity from", "%"), ("humidity_max", "to", "%"),
        ("light_min", "Light from", "% sun"), ("light_max", "to", "% sun"),
        ("soil_depth_m", "Soil depth", "m"),
        ("chill_hours", "Chill hours", "h"),
        ("wind_kmh", "Wind to stand", "km/h"),
        ("max_water_l_week", "Water need at most", "L/week"),
        ("soil_type", "Soil type", ""), ("drainage", "Drainage", ""),
        ("text", "Name / type contains", ""),
    };

    /// <summary>
    /// Species source searched by Search; the window only reads it.
    /// </summary>
    private readonly PlantLibrary _library;
    /// <summary>
    /// Receives a species id on row double-click; may be null, in which case double-click does
    /// nothing.
    /// </summary>
    private readonly Action<string>? _select;
    /// <summary>
    /// One box per Fields key, and the only link between what the user sees and the CSV keys used
    /// by Read and Fill.
    /// </summary>
    private readonly Dictionary<string, TextBox> _boxes = new();
    private readonly ComboBox _accept;
    private readonly ComboBox _zone;
    private readonly CheckBox _hideMissing;
    private readonly CheckBox _productive;
    private readonly DataGrid _grid;
    private readonly TextBlock _summary;
    /// <summary>
    /// Every plant from the last search, accepted or not, so the export can include a fits column;
    /// empty until Find is pressed.
    /// </summary>
    private List<global::RevitLandscapePlugin.Core.Tolerance.PlantSearchResult> _results = new();

    public PlantFinderWindow(PlantLibrary library, Action<string>? selectInLibrary)
        : base("Find plants for the site", 180, 80, CzDialogSize.Large)
    {
        _library = library;
        _select = selectInLibrary;
        Width = 1180;
        Height = 820;

        var grid = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        foreach (var (key, label, hint) in Fields)
        {
            // Free-text fields get wider boxes than the numeric ones.
            var isText = key is "text" or "soil_type" or "drainage";
            var box = new TextBox { Width = isText ? 110 : 56, Margin = new Thickness(4, 0, 2, 6), VerticalContentAlignment = VerticalAlignment.Center };
            _boxes[key] = box;
            // A "to" label closes a from/to pair, so its stack gets a wider right margin to set
            // the pair apart from the next field.
            var stack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, label == "to" ? 14 : 4, 0) };
            stack.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
            stack.Children.Add(box);
            if (hint.Length > 0) stack.Children.Add(new TextBlock { Text = hint, Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center });
            grid.Children.Add(stack);
        }
        AddSection(CzGroup.Create("Conditions the plants must cope with (leave empty what does not matter)", grid), 6);

        var options = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        options.Children.Add(new TextBlock { Text = "Show ", VerticalAlignment = VerticalAlignment.Center });
        // Index order matters: Read maps 0 to Green, 2 to Orange and anything else to Yellow, so
        // the default index 1 means green or yellow.
        _accept = new ComboBox
        {
            Width = 230,
            ItemsSource = new[] { "OK only (green)", "OK or marginal (green, yellow)", "Survives under stress (to orange)" },
            SelectedIndex = 1,
            Margin = new Thickness(0, 0, 14, 0),
        };
        options.Children.Add(_accept);
        _hideMissing = new CheckBox { Content = "Hide plants with missing data", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
        options.Children.Add(_hideMissing);
        _productive = new CheckBox { Content = "Fruit / crop plants only", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
        options.Children.Add(_productive);
        var search = CzButtons.Primary("Find");
        search.Click += (_, _) => Search();
        options.Children.Add(search);
        AddSection(options, 4);

        var fill = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        fill.Children.Add(new TextBlock { Text = "Fill from ", VerticalAlignment = VerticalAlignment.Center });
        // Slot 0 of the zone list is the no-zone entry, so zone i sits at combo index i + 1 and
        // FromSite subtracts one; the first real zone is preselected when any exist.
        var zones = WelroViaHost.Current?.Zones?.ToList() ?? new List<SiteZone>();
        _zone = new ComboBox
        {
            Width = 200,
            ItemsSource = new[] { "(no zone: climate only)" }.Concat(zones.Select(z => z.Name ?? z.Id)).ToList(),
            SelectedIndex = zones.Count > 0 ? 1 : 0,
            Margin = new Thickness(0, 0, 6, 0),
        };
        fill.Children.Add(_zone);
        var fromSite = CzButtons.Secondary("Use site data");
        fromSite.ToolTip = "The zone's soil and irrigation water tests, the climate (coldest / hottest, humidity, chilling) and the design wind.";
        fromSite.Click += (_, _) => FromSite();
        fill.Children.Add(fromSite);
        var import = CzButtons.Secondary("Import conditions (CSV)");
        import.ToolTip = "key,value lines: soil_salinity_min, soil_salinity_max, water_salinity_min/max, ph_min/max, temp_min, temp_max, humidity_min/max, light_min/max, soil_depth_m, soil_type, drainage, chill_hours, chill_weeks, wind_kmh, max_water_l_week, text";
        import.Click += (_, _) => ImportCsv();
        fill.Children.Add(import);
        var save = CzButtons.Subtle("Save conditions");
        save.Click += (_, _) => SaveCsv();
        fill.Children.Add(save);
        var clear = CzButtons.Subtle("Clear");
        // Only the condition boxes are emptied; the acceptance level and the check boxes keep
        // their state.
        clear.Click += (_, _) => { foreach (var box in _boxes.Values) box.Text = string.Empty; };
        fill.Children.Add(clear);
        AddSection(fill, 6);

        _summary = CzText.Body(string.Empty, muted: true);
        AddSection(_summary, 4);
        _grid = CzResultsTable.Create();
        _grid.AutoGenerateColumns = false;
        _grid.IsReadOnly = true;
        _grid.MinHeight = 380;
        _grid.MouseDoubleClick += (_, _) =>
        {
            // The hidden "_id" entry written by Search is what identifies the plant; the visible
            // name may be a display name.
            if (_grid.SelectedItem is Dictionary<string, string> row && row.TryGetValue("_id", out var id))
                _select?.Invoke(id);
        };
        _grid.LoadingRow += (_, e) =>
        {
            // "_level" holds the overall level's enum name, so any level other than the four
            // listed, such as NoData, gets no tint.
            if (e.Row.Item is Dictionary<string, string> row && row.TryGetValue("_level", out var level))
                e.Row.Background = new SolidColorBrush(level switch
                {
                    "Green" => Color.FromRgb(232, 245, 233),
                    "Yellow" => Color.FromRgb(255, 248, 225),
                    "Orange" => Color.FromRgb(255, 236, 214),
                    "Red" => Color.FromRgb(253, 228, 228),
                    _ => Colors.Transparent,
                });
        };
        AddSection(_grid, 12);
        var export = CzButtons.Secondary("Export results (CSV)");
        export.Click += (_, _) => ExportResults();
        AddButtonRow(export);
        StatusLabel.Text = "Type the conditions (or fill them from the site / a CSV), then Find. Double-click a plant to open it in the library.";
    }

    /// <summary>
    /// A decimal comma is turned into a point before invariant parsing, so "6,5" gives 6.5 and
    /// "1,234" gives 1.234, not 1234; empty or unparsable text gives null.
    /// </summary>
    private static double? N(string? s) => double.TryParse((s ?? string.Empty).Replace(',', '.'),
        NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    /// <summary>
    /// Up to two decimals and no trailing zeros: 7.5 gives "7.5", 3.0 gives "3"; null gives an
    /// empty string.
    /// </summary>
    private static string F(double? v) => v.HasValue ? v.Value.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty;

    private PlantSearchCriteria Read()
    {
        // Blank boxes are left out entirely, so their conditions stay unset rather than zero;
        // values are trimmed, and entries the parser cannot read are discarded here without a
        // message.
        var c = PlantSearchCriteria.FromCsv(string.Join("\n", _boxes.Where(kv => !string.IsNullOrWhiteSpace(kv.Value.Text)).Select(kv => kv.Key + "," + kv.Value.Text.Trim())), out _);
        c.Accept = _accept.SelectedIndex == 0 ? ToleranceLevel.Green
            : _accept.SelectedIndex == 2 ? ToleranceLevel.Orange : ToleranceLevel.Yellow;
        c.HideMissingData = _hideMissing.IsChecked == true;
        c.ProductiveOnly = _productive.IsChecked == true;
        return c;
    }

    /// <summary>
    /// Fills only the boxes named in the CSV; boxes for keys it does not contain keep their current
    /// text.
    /// </summary>
    private void Fill(PlantSearchCriteria c)
    {
        // The first ToCsv line is skipped as the header.
        foreach (var line in c.ToCsv().Split('\n').Skip(1))
        {
            // Splitting at the first comma only keeps a value that itself contains commas in one
            // piece; keys with no box, such as chill_weeks from the tooltip, are ignored.
            var pair = line.Split(new[] { ',' }, 2);
            if (pair.Length == 2 && _boxes.TryGetValue(pair[0], out var box)) box.Text = pair[1];
        }
    }

    private void FromSite()
    {
        // Starting from the current boxes means site data replaces only what the site actually
        // records, and anything typed elsewhere survives.
        var c = Read();
        var zones = WelroViaHost.Current?.Zones ?? new List<SiteZone>();
        var zone = _zone.SelectedIndex > 0 ? zones.ElementAtOrDefault(_zone.SelectedIndex - 1) : null;
        var used = new List<string>();
        if (zone?.Soil != null)
        {
            // A soil test gives one measured salinity, so the range becomes "up to the measured
            // value": the minimum is cleared and the maximum set.
            if (zone.Soil.SalinityEceDsPerM is { } ec) { c.SoilSalinityMin = null; c.SoilSalinityMax = zone.Soil.SalinityEceDsPerM; }
            // Both pH ends take the single test value, so a plant must cope with exactly that pH;
            // a test without pH empties both boxes.
            c.PhMin = zone.Soil.PH;
            c.PhMax = zone.Soil.PH;
            c.SoilDepthM = zone.Soil.UsableDepthM ?? c.SoilDepthM;
            c.SoilType = zone.Soil.SoilClass ?? c.SoilType;
            c.Drainage = zone.Soil.Drainage ?? c.Drainage;
            used.Add("soil test of " + (zone.Name ?? zone.Id));
        }
        // A zero or negative conductivity is treated as no water test, and the water salinity
        // boxes keep what they had.
        if (zone?.Water != null && zone.Water.ElectricalConductivityDsPerM > 0)
        {
            c.WaterSalinityMin = null;
            c.WaterSalinityMax = zone.Water.ElectricalConductivityDsPerM;
            used.Add("irrigation water test");
        }
        // Any failure to get the climate, including no current host, is swallowed so soil, water
        // and wind can still be filled.
        try
        {
            var climate = WelroViaHost.Current!.EffectiveClimate();
            c.TempColdestC = climate.DesignMinTempC ?? c.TempColdestC;
            c.TempHottestC = climate.DesignMaxTempC ?? c.TempHottestC;
            c.HumidityMin = climate.HumidityMinPercent ?? c.HumidityMin;
            c.HumidityMax = climate.HumidityMaxPercent ?? c.HumidityMax;
            // Chill hours are rounded to whole hours, e.g. 812.6 becomes 813.
            c.ChillHours = climate.ChillHours.HasValue ? Math.Round(climate.ChillHours.Value) : c.ChillHours;
            // Climate counts as used only if a design temperature exists, even when humidity or
            // chill hours were filled.
            if (climate.DesignMinTempC.HasValue || climate.DesignMaxTempC.HasValue) used.Add("climate");
        }
        catch (Exception) { }
        var wind = WelroViaHost.Current?.WindClimate;
        // The factor 3.6 converts metres per second to km/h: a 20 m/s gust gives 72 km/h.
        if (wind != null && wind.DesignGust > 0) { c.WindKmh = Math.Round(wind.DesignGust * 3.6); used.Add("design wind gust"); }
        Fill(c);
        // The status names each source actually used, or points to the setup pages when none was.
        StatusLabel.Text = used.Count == 0
            ? "No site data entered yet (Setup > Site Soil and Water, Climate Data, Wind Climate)."
            : "Filled from: " + string.Join(", ", used) + ". Adjust, then Find.";
    }

    private void ImportCsv()
    {
        var dlg = new OpenFileDialog { Filter = "CSV (*.csv;*.txt)|*.csv;*.txt|All files|*.*", Title = "Conditions to search for" };
        if (!dlg.ShowDialog(this).GetValueOrDefault()) return;
        // Parse problems come back as text and are joined into the status line, so a partly
        // readable file still fills what it can.
        var criteria = PlantSearchCriteria.FromCsv(System.IO.File.ReadAllText(dlg.FileName), out var unreadable);
        Fill(criteria);
        StatusLabel.Text = "Imported " + System.IO.Path.GetFileName(dlg.FileName) +
                           (unreadable.Count > 0 ? " - " + string.Join("; ", unreadable) : string.Empty);
    }

    private void SaveCsv()
    {
        var dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "plant-search-conditions.csv" };
        if (!dlg.ShowDialog(this).GetValueOrDefault()) return;
        // Writes the form as criteria, so Read and ImportCsv can load the same file back; I/O and
        // access errors only change the status.
        try { System.IO.File.WriteAllText(dlg.FileName, Read().ToCsv()); }
        catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException) { StatusLabel.Text = "Not saved: " + ex.Message; return; }
        StatusLabel.Text = "Saved " + dlg.FileName;
    }

    private void Search()
    {
        var criteria = Read();
        // The third argument is passed as null; the full list, including rejected plants, is kept.
        _results = PlantFinder.Find(_library.Species.Values, criteria, null);
        var accepted = _results.Where(r => r.Accepted).ToList();
        // One column per checked condition, in the order they were checked.
        var checkColumns = _results.SelectMany(r => r.Checks).Select(x => (x.Key, x.Label)).Distinct().ToList();
        _grid.Columns.Clear();
        // Rows are dictionaries, so each column binds through the indexer path "[key]".
        _grid.Columns.Add(new DataGridTextColumn { Header = "Plant", Binding = new System.Windows.Data.Binding("[name]"), Width = 190 });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Scientific name", Binding = new System.Windows.Data.Binding("[sci]"), Width = 180 });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Overall", Binding = new System.Windows.Data.Binding("[overall]") });
        foreach (var (key, label) in checkColumns)
            _grid.Columns.Add(new DataGridTextColumn { Header = label, Binding = new System.Windows.Data.Binding("[" + key + "]"), Width = 150 });
        _grid.ItemsSource = accepted.Select(r =>
        {
            // "_id" and "_level" have no column; they serve double-click and row tinting.
            var row = new Dictionary<string, string>
            {
                ["_id"] = r.Species.Id,
                ["_level"] = r.Overall.ToString(),
                ["name"] = r.Species.CommonName ?? r.Species.Id,
                ["sci"] = r.Species.ScientificName ?? string.Empty,
                ["overall"] = Label(r.Overall) + (r.MissingData > 0 ? $" ({r.MissingData} no data)" : string.Empty),
            };
            // A check cell reads its level label plus " - reason" when there is a reason; plants
            // lacking a check leave that cell blank.
            foreach (var x in r.Checks) row[x.Key] = Label(x.Level) + (string.IsNullOrEmpty(x.Reason) ? string.Empty : " - " + x.Reason);
            return row;
        }).ToList();
        // With no condition set every plant is listed, so the count is the full result count.
        _summary.Text = criteria.IsEmpty
            ? $"No condition set: all {_results.Count} plants listed."
            : $"{accepted.Count} of {_results.Count} plants fit ({accepted.Count(r => r.Overall == ToleranceLevel.Green)} OK, {accepted.Count(r => r.Overall == ToleranceLevel.Yellow)} marginal, {accepted.Count(r => r.Overall == ToleranceLevel.Orange)} stressed, {accepted.Count(r => r.Overall == ToleranceLevel.NoData)} without data). A range is rated at both ends.";
    }

    /// <summary>
    /// Any level not listed, NoData included, reads "No data".
    /// </summary>
    private static string Label(ToleranceLevel l) => l switch
    {
        ToleranceLevel.Red => "Beyond limit",
        ToleranceLevel.Orange => "Stressed",
        ToleranceLevel.Yellow => "Marginal",
        ToleranceLevel.Green => "OK",
        _ => "No data",
    };

    private void ExportResults()
    {
        // Guards against exporting before any search has run.
        if (_results.Count == 0) { StatusLabel.Text = "Find first."; return; }
        var dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "plant-search-results.csv" };
        if (!dlg.ShowDialog(this).GetValueOrDefault()) return;
        // Columns are derived the same way as in Search, so the file matches the grid's condition
        // columns.
        var checkColumns = _results.SelectMany(r => r.Checks).Select(x => (x.Key, x.Label)).Distinct().ToList();
        var lines = new List<string> { string.Join(",", new[] { "id", "plant", "scientific", "fits", "overall" }.Concat(checkColumns.Select(k => Csv(k.Label)))) };
        // Every plant is written, accepted or not, with yes or no in the fits column.
        foreach (var r in _results)
            lines.Add(string.Join(",", new[] { r.Species.Id, Csv(r.Species.CommonName), Csv(r.Species.ScientificName), r.Accepted ? "yes" : "no", Label(r.Overall) }
                .Concat(checkColumns.Select(k =>
                {
                    // A plant that was not checked on this condition gets an empty quoted cell.
                    var x = r.Checks.FirstOrDefault(check => check.Key == k.Key);
                    return Csv(x == null ? string.Empty : Label(x.Level) + (x.Reason == null ? string.Empty : " - " + x.Reason));
                }))));
        // UTF-8 keeps units such as °C and non-ASCII plant names intact.
        System.IO.File.WriteAllLines(dlg.FileName, lines, System.Text.Encoding.UTF8);
        StatusLabel.Text = "Saved " + dlg.FileName;
    }

    /// <summary>
    /// Always quotes and doubles embedded quotes, so commas and quotes survive: He said "hi"
    /// becomes "He said ""hi"""; null becomes "".
    /// </summary>
    internal static string Csv(string? s) => "\"" + (s ?? string.Empty).Replace("\"", "\"\"") + "\"";
}
