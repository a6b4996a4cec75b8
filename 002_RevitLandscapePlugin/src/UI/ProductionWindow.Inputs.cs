/*
 * Links the production window's input grids to the project's production data, and starts the
 * forecast and displays its results. PlantRows and ShowPrices fill the plant and price grids.
 * ReadSettings copies every grid and box back into the data, and SaveToProject and RunForecast
 * both call it first, so a save or a forecast always uses what is on screen. ShowForecasts stores
 * the gathered site data and one forecast per scenario, and the result views read them through
 * Current. Host callbacks are passed through Dispatcher.Invoke so the status text and grids are
 * changed on the UI thread.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI;

/// <summary>
/// Production forecast window. Top: settings and scenarios (shared across all trees of a
/// project). Bottom: outputs per tree over the planning horizon, with the limiting factors
/// called out per year so it stays legible which input is the constraint.
/// </summary>
public sealed partial class ProductionWindow : CzResultsSheet
{
    /// <summary>
    /// The scenario combo lists the forecasts in the same order as _forecasts, so its selected
    /// index picks the forecast; this is null before any forecast has run or when nothing is
    /// selected.
    /// </summary>
    private ProductionForecast Current =>
        _forecasts != null && _scenarioPick.SelectedIndex >= 0 && _scenarioPick.SelectedIndex < _forecasts.Count
            ? _forecasts[_scenarioPick.SelectedIndex] : null;

    /// <summary>
    /// Only whole-zone records (no InstanceId) count. Returns an empty string when there is no
    /// record, so the box shows blank rather than 0.
    /// </summary>
    private static string ZoneHarvest(ProjectProductionData data, string zoneId, int year)
    {
        var record = data.Harvests.FirstOrDefault(h => h.ZoneId == zoneId && h.InstanceId == null
                                                       && ProductionEngine.YearOf(h.Date) == year);
        return record != null ? record.Quantity.ToString("0.#", CultureInfo.InvariantCulture) : string.Empty;
    }

    /// <summary>
    /// Removing first and then adding at most one record leaves no more than one whole-zone record
    /// per zone and year. Blank, non-numeric, zero or negative text removes the record without
    /// replacing it.
    /// </summary>
    private static void SetZoneHarvest(ProjectProductionData data, string zoneId, int year, string text)
    {
        data.Harvests.RemoveAll(h => h.ZoneId == zoneId && h.InstanceId == null
                                     && ProductionEngine.YearOf(h.Date) == year);
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var quantity) && quantity > 0)
        {
            // The Date holds only the year, for example "2029", which ProductionEngine.YearOf
            // reads back when matching.
            data.Harvests.Add(new HarvestRecord
            {
                ZoneId = zoneId,
                Date = year.ToString(CultureInfo.InvariantCulture),
                Quantity = quantity,
                Unit = "kg",
                Note = "Entered in the Production window (whole zone, fresh harvest)"
            });
        }
    }

    /// <summary>
    /// Parsing is culture-invariant, so "12.5" means twelve and a half on every system locale; null
    /// or unparsable text returns the fallback.
    /// </summary>
    private static double Num(string? s, double fallback)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    /// <summary>
    /// Columns are added by the caller, and rows can be edited but never added or deleted, because
    /// each row stands for an existing zone, plant or product.
    /// </summary>
    private static DataGrid Grid(bool editable)
    {
        var g = CzResultsTable.Create();
        g.AutoGenerateColumns = false;
        g.IsReadOnly = !editable;
        g.CanUserAddRows = false;
        g.CanUserDeleteRows = false;
        g.EnableRowVirtualization = true;
        return g;
    }

    /// <summary>
    /// Builds one row for each point plant whose species is in the library and counts as
    /// productive. Placeholders such as "(zone)" and "default" mark a value inherited from a level
    /// above, and ReadSettings turns them back into null.
    /// </summary>
    private List<PlantRow> PlantRows()
    {
        var host = WelroViaHost.Current;
        var data = host.ProductionData;
        var library = host.Library;
        int thisYear = data.StartYear - DateTime.Today.Year;
        var rows = new List<PlantRow>();
        foreach (HostPlant p in host.Plants)
        {
            // Area plants are skipped, and so are plants whose species is missing, so library.Get
            // below is only called on a species the library contains.
            if (p.IsArea || library == null || !library.Contains(p.SpeciesId)) continue;
            var sp = library.Get(p.SpeciesId);
            if (!ProductionShared.IsProductive(sp, library)) continue;
            var record = data.RecordOf(p.Id);
            rows.Add(new PlantRow
            {
                Id = p.Id,
                Label = ProductionShared.CleanLabel(p.Label),
                Species = sp.CommonName ?? sp.Id,
                Zone = p.ZoneName ?? string.Empty,
                Age = p.AgeAt(thisYear).ToString("0.#", CultureInfo.InvariantCulture),
                Origin = record?.Origin ?? string.Empty,
                System = record?.ManagementSystem ?? "(zone)",
                OnYear = record?.OnYear?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                AgeEstimated = record?.AgeEstimated ?? false,
                Events = EventsText(record?.Events),
                Propagation = record?.Propagation ?? "default"
            });
        }
        return rows;
    }

    /// <summary>
    /// Writes the same text that ParseEvents reads. For example, a grafting event in 2031 with Drop
    /// 0 and RecoveryYears 4 onto "Malus" becomes "grafting 2031 0% 4y Malus".
    /// </summary>
    private static string EventsText(List<ProductionEvent>? events)
        => events == null ? string.Empty
            : string.Join("; ", events.Select(e =>
                e.Type + " " + e.Year + " " + (e.Drop * 100).ToString("0", CultureInfo.InvariantCulture)
                + "% " + e.RecoveryYears + "y"
                + (string.IsNullOrEmpty(e.NewSpeciesId) ? string.Empty : " " + e.NewSpeciesId)));

    /// <summary>Parses events as written in the plants sheet: "grafting 2031 0% 4y Malus" /
    /// "rejuvenation 2035 35% 8y", separated by ';'.</summary>
    public static List<ProductionEvent> ParseEvents(string? text)
    {
        var result = new List<ProductionEvent>();
        foreach (string part in (text ?? string.Empty).Split(';'))
        {
            // Spaces and commas both split tokens, and the first two must be the type and the
            // year. A part with fewer than two tokens or a year that is not an integer is dropped
            // silently.
            var bits = part.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (bits.Length < 2 || !int.TryParse(bits[1], out int year)) continue;
            var e = new ProductionEvent
            {
                Type = bits[0].ToLowerInvariant().StartsWith("graft")
                    ? "grafting" : "rejuvenation",
                Year = year
            };
            // The remaining tokens are read in any order: "35%" sets Drop to 0.35 (clamped, so
            // "150%" gives 1.0), "8y" sets RecoveryYears to 8 ("0y" becomes 1), and any other
            // token becomes the new species id.
            foreach (string bit in bits.Skip(2))
            {
                if (bit.EndsWith("%") && double.TryParse(bit.TrimEnd('%'), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double pct)) e.Drop = Math.Max(0, Math.Min(100, pct)) / 100.0;
                else if (bit.EndsWith("y") && int.TryParse(bit.TrimEnd('y'), out int ry)) e.RecoveryYears = Math.Max(1, ry);
                else e.NewSpeciesId = bit;
            }
            result.Add(e);
        }
        return result;
    }

    /// <summary>
    /// The text boxes fall back to the stored value when their text does not parse, and decimals
    /// are cut off by the int cast. The horizon is clamped to 1–100, so "0" gives 1 and "250" gives
    /// 100.
    /// </summary>
    private void ReadSettings()
    {
        var data = WelroViaHost.Current.ProductionData;
        data.StartYear = (int)Num(_startYear.Text, data.StartYear);
        data.HorizonYears = (int)Math.Max(1, Math.Min(100, Num(_horizon.Text, data.HorizonYears)));
        data.Currency = string.IsNullOrWhiteSpace(_currency.Text) ? data.Currency : _currency.Text.Trim();
        data.OnYear = (int)Num(_onYear.Text, data.OnYear);
        data.DefaultManagementLevel = _defaultLevel.SelectedItem as string ?? "medium";
        data.DefaultHarvestMethod = _defaultHarvest.SelectedItem as string ?? "hand";
        // CommitEdit pushes any cell still being edited into its row object. Without it, the loops
        // below would read the value from before the edit.
        _zones.CommitEdit(DataGridEditingUnit.Row, true);
        _plants.CommitEdit(DataGridEditingUnit.Row, true);
        _scenarios.CommitEdit(DataGridEditingUnit.Row, true);
        _prices.CommitEdit(DataGridEditingUnit.Row, true);

        // A value starting with "(" is a placeholder for "inherit". It removes the zone's own
        // entry, so the project default applies.
        foreach (ZoneRow z in _zones.ItemsSource)
        {
            if (z.System == null || z.System.StartsWith("(")) data.ZoneSystems.Remove(z.Id);
            else data.ZoneSystems[z.Id] = z.System;
            if (z.Level == null || z.Level.StartsWith("(")) data.ZoneManagementLevels.Remove(z.Id);
            else data.ZoneManagementLevels[z.Id] = z.Level;
            if (z.Harvest == null || z.Harvest.StartsWith("(")) data.ZoneHarvestMethods.Remove(z.Id);
            else data.ZoneHarvestMethods[z.Id] = z.Harvest;
            // The fresh-harvest boxes: whole-zone totals for the last two years.
            SetZoneHarvest(data, z.Id, data.StartYear - 1, z.LastHarvest);
            SetZoneHarvest(data, z.Id, data.StartYear - 2, z.PrevHarvest);
        }
        // A plant row with every field blank or at its default removes its stored record instead
        // of keeping an empty one.
        foreach (PlantRow p in _plants.ItemsSource)
        {
            bool empty = (p.Propagation == null || p.Propagation == "default") && string.IsNullOrEmpty(p.Origin)
                         && (p.System == null || p.System.StartsWith("("))
                         && string.IsNullOrWhiteSpace(p.OnYear) && !p.AgeEstimated
                         && string.IsNullOrWhiteSpace(p.Events);
            if (empty) { data.Plants.RemoveAll(r => r.InstanceId == p.Id); continue; }
            var record = data.GetOrAdd(p.Id);
            record.Origin = string.IsNullOrEmpty(p.Origin) ? null : p.Origin;
            record.ManagementSystem = p.System == null || p.System.StartsWith("(") ? null : p.System;
            // An OnYear that is not an integer, such as a blank box, clears the stored value.
            record.OnYear = int.TryParse(p.OnYear, out int on) ? on : (int?)null;
            record.AgeEstimated = p.AgeEstimated;
            record.Propagation = p.Propagation == "default" ? null : p.Propagation;
            record.Events = ParseEvents(p.Events);
        }
        // The project's scenarios are replaced by the grid rows, so scenarios deleted in the grid
        // are dropped.
        data.Scenarios = _scenarioRows.Select(r => r.Scenario).ToList();
        // The starred scenario (or else the first) supplies the remembered product prices.
        if ((data.Scenarios.FirstOrDefault(s => s.Pick == RangePick.Typ) ?? data.Scenarios.FirstOrDefault())
            is { } chosen)
        {
            UiSettingsService.SetProductPrices(data.Currency,
                chosen.Prices.Where(x => x.PricePerUnit.HasValue)
                    .Select(x => new KeyValuePair<string, double>(x.ProductId, x.PricePerUnit!.Value)));
        }
    }

    /// <summary>
    /// ReadSettings runs first so the saved project holds what the window shows. A null message
    /// falls back to the default text.
    /// </summary>
    private void SaveToProject(string message)
    {
        ReadSettings();
        WelroViaHost.Current.SaveProject("Production settings",
            () => Dispatcher.Invoke(() => StatusLabel.Text = message ?? "Production settings saved with the project."),
            ex => Dispatcher.Invoke(() => StatusLabel.Text = "Saving failed: " + ex.Message));
    }

    // ---- prices ----

    private void LoadProducts()
    {
        var host = WelroViaHost.Current;
        var library = host.Library;
        _products.Clear();
        if (library == null) return;
        // Each species is looked up once, and products are kept only once by Id. For example, two
        // species that both yield "apple" add one apple row.
        foreach (string speciesId in host.Plants.Select(i => i.SpeciesId).Distinct().Where(library.Contains))
        {
            var resolved = ProductionProfiles.Resolve(library.Get(speciesId), library.Get, null);
            foreach (ProductDef p in resolved?.Data.Products ?? new List<ProductDef>())
            {
                if (_products.All(x => x.Item1 != p.Id)) _products.Add((p.Id, p.Name, p.Unit));
            }
            foreach (PriceDefault d in resolved?.Data.PriceDefaults ?? new List<PriceDefault>())
            {
                if (!_priceDefaults.Contains(d)) _priceDefaults.Add(d);
            }
        }
        // Selecting the first scenario gives ShowPrices a scenario to show after a reload.
        if (_scenarioRows.Count > 0) _scenarios.SelectedIndex = 0;
        ShowPrices();
    }

    /// <summary>
    /// With no scenario selected, the first one is used. When no scenario exists at all, the grid
    /// is emptied.
    /// </summary>
    private void ShowPrices()
    {
        if (_scenarios.SelectedItem is not ScenarioRow s) s = _scenarioRows.FirstOrDefault();
        if (s == null) { _prices.ItemsSource = null; return; }
        var rows = new List<PriceRow>();
        foreach (var (id, name, unit) in _products)
        {
            var price = s.Scenario.Prices.FirstOrDefault(p => p.ProductId == id);
            // A missing price entry is added to the scenario itself, so a value typed into the row
            // is stored in the scenario.
            if (price == null)
            {
                price = new ProductPrice { ProductId = id };
                s.Scenario.Prices.Add(price);
            }
            // The remembered price is used only when the scenario has no price for any other
            // product. For example, a new scenario with all prices empty is fully pre-filled,
            // while a scenario with one price already entered keeps its other gaps empty.
            if (!price.PricePerUnit.HasValue && s.Scenario.Prices.All(
                    x => !x.PricePerUnit.HasValue || x.ProductId == id))
            {
                price.PricePerUnit = UiSettingsService.GetProductPrice(_currency.Text, id);
            }
            rows.Add(new PriceRow
            {
                Price = price,
                Product = name,
                Unit = (_currency.Text ?? string.Empty).Trim() + " / " + unit
            });
        }
        _prices.ItemsSource = rows;
        _priceRefs.Text = _priceDefaults.Count == 0
            ? string.Empty
            : "Reference prices found (suggestions only, check the date): " + string.Join("; ",
                _priceDefaults.Select(d => $"{d.Product} {d.Value.ToString("0.##", CultureInfo.InvariantCulture)} {d.Currency}/{d.Unit} - {d.Scope} ({d.Date})"));
    }

    // ---- forecast ----

    private void RunForecast()
    {
        // Saving before the run means the engine reads the settings currently in the window.
        SaveToProject("Production settings saved with the project.");
        StatusLabel.Text = "Gathering the site factors (tolerance, water, pollination, competition)...";
        WelroViaHost.Current.RunProduction(
            new Progress<string>(m => Dispatcher.Invoke(() => StatusLabel.Text = m)),
            (gather, forecasts) => Dispatcher.Invoke(() => ShowForecasts(gather, forecasts)),
            ex => Dispatcher.Invoke(() => StatusLabel.Text = "Forecast failed: " + ex.Message));
    }

    /// <summary>
    /// Clears the map cache and opens a new map folder, so maps from an earlier run are not reused.
    /// </summary>
    internal void ShowForecasts(ProductionGather gather, List<ProductionForecast> forecasts)
    {
        _gather = gather;
        _forecasts = forecasts;
        _mapCache.Clear();
        _mapDir = WelroViaHost.Current.NewOutputDirectory("ProductionMaps");
        var star = forecasts.FirstOrDefault(f => f.Scenario.Pick == RangePick.Typ) ?? forecasts.FirstOrDefault();
        // One maximum is taken across all scenarios, with 1 when there are none. Switching
        // scenarios therefore keeps one map scale.
        _mapMax = forecasts.Count > 0 ? forecasts.Max(f => ProductionShared.MaxTha(f, gather)) : 1;
        _scenarioPick.ItemsSource = forecasts.Select(f => f.Scenario.Name).ToList();
        // The starred scenario is preselected, or the first one when none is starred; an empty
        // list leaves nothing selected.
        _scenarioPick.SelectedIndex = star == null ? -1 : forecasts.IndexOf(star);
        StatusLabel.Text = "Estimates from library yield values and the site analyses - not a guarantee.";
        ShowCompare();
        _tabs.SelectedIndex = 1;
    }

    /// <summary>
    /// Falls back to the raw id when the species is missing from the library or has no common name,
    /// and to "?" when the id is null.
    /// </summary>
    private string Name(string speciesId)
        => speciesId == null ? "?"
            : WelroViaHost.Current.Library is { } lib && lib.Contains(speciesId)
                ? lib.Get(speciesId).CommonName ?? speciesId : speciesId;

    private string ZoneName(string id)
    {
        return id != null && _gather != null && _gather.ZoneNames.TryGetValue(id, out string name)
            ? name : "(no zone)";
    }

    /// <summary>
    /// Kilograms to tonnes with two decimals: 1234 kg gives "1.23".
    /// </summary>
    private static string T(double kg) => (kg / 1000.0).ToString("#,##0.00", CultureInfo.InvariantCulture);
    private static string M(double v) => v.ToString("#,##0", CultureInfo.InvariantCulture);

    private void ShowResults()
    {
        var forecast = Current;
        if (forecast == null) return;
        var notes = new List<string>(forecast.Warnings);
        if (_gather != null) notes.AddRange(_gather.Notes);
        _warnings.Text = "Estimate: figures come from library yield values (yellow below = needs review) and the site analyses."
                         + (notes.Count > 0 ? "\n" + string.Join("\n", notes.Select(w => "• " + w)) : string.Empty);
        // The slider counts years from zero, so a 20-year horizon gives positions 0–19. Math.Max
        // keeps the maximum at 0 or above for an empty horizon.
        _yearSlider.Maximum = Math.Max(0, forecast.Horizon - 1);
        // The counts live on the tabs, so the page need not be scrolled to reach them.
        SetCount(_limitsCount, forecast.LimitingSummary().Count);
        SetCount(_tableCount, forecast.Horizon);
        SetCount(_notesCount, notes.Count);
        ShowForecast();      // the forecast lead chart
        ShowTable();
        DrawCharts();
        ShowLimits();
        ShowAssumptions();
        ShowMap();
    }

    /// <summary>A tab heading with a soft count capsule that shows once there are entries.</summary>
    private static object CountHeader(string text, out TextBlock count)
    {
        // The count TextBlock is returned through the out parameter, so SetCount can update it
        // later. Its badge starts collapsed.
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        count = new TextBlock { FontSize = 12 };
        var badge = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(7, 1, 7, 1),
            Margin = new Thickness(6, 0, 0, 0),
            Child = count,
            Visibility = Visibility.Collapsed
        };
        badge.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.SurfaceSunken");
        panel.Children.Add(badge);
        return panel;
    }

    private static void SetCount(TextBlock count, int n)
    {
        count.Text = n.ToString("#,##0", CultureInfo.InvariantCulture);
        ((FrameworkElement)count.Parent).Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static string Tons(double kg)
    {
        double t = kg / 1000.0;
        // From 10,000 kg the tonnes are shown whole, and below that with one decimal: 2,345 kg
        // gives "2.3" and 12,345 kg gives "12".
        return t.ToString(kg >= 10000.0 ? "#,##0" : "#,##0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Matches only a scenario with no system override and no cultivar swaps, so a variant scenario
    /// with the same range pick is never returned.
    /// </summary>
    private ProductionForecast ByPick(RangePick pick) =>
        _forecasts?.FirstOrDefault(f => f.Scenario.Pick == pick && f.Scenario.SystemOverride == null
                                        && f.Scenario.CultivarSwap.Count == 0);

}
