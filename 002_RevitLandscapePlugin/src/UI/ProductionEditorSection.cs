/*
 * Edits a plant species' production data in a WPF panel, keeping the user's own values apart from
 * the values it inherits. Build creates the controls once and stores the species lookup. Load
 * takes the species' own production data as the working object _own, resolves the inherited layers
 * separately and fills every control. The grid shows one management system at a time: changing the
 * system first writes the grid back into _own.Systems and then shows the next one. Commit parses
 * the text boxes back into _own and assigns it to the species, so the order is Build, Load, then
 * Commit with the same species instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI;

/// <summary>
/// "Produzione" details section: the production layer of a plant. The user picks the
/// system and sees the effective values behind it (min / typ / max + confidence,
/// inherited where nothing is set) and what that layer inherits (Based on).
/// </summary>
public sealed class ProductionEditorSection
{
    // one row per editable field (the grid shows label | inherited | own values)
    public sealed class FieldRow
    {
        /// <summary>
        /// Key is the internal field id used by Get and Set; Field is the label shown. All cells
        /// are strings so the grid holds raw text, which is parsed only when StoreSystem writes the
        /// row back.
        /// </summary>
        public string Key { get; set; } = null!;
        public string Field { get; set; } = null!;
        public string Inherited { get; set; } = null!;
        public string? Min { get; set; }
        public string? Typ { get; set; }
        public string? Max { get; set; }
        public string? Source { get; set; }
        public string? Confidence { get; set; }
    }

    /// <summary>
    /// Sets the row order of the grid. Each key must match a case in Get and Set, because both
    /// switches send any unknown key to YieldTHa.
    /// </summary>
    private static readonly (string Key, string Label)[] Fields =
    {
        ("first_harvest_age", "First harvest age (yr)"),
        ("full_production_age", "Full production age (yr)"),
        ("peak_yield_kg_tree", "Peak yield per tree (kg)"),
        ("plateau_years", "Plateau (yr)"),
        ("decline_start_age", "Decline start age (yr)"),
        ("decline_rate_pct_year", "Decline rate (%/yr)"),
        ("productive_lifespan_years", "Productive lifespan (yr)"),
        ("alternate_bearing_factor", "Alternate bearing (0-1)"),
        ("density_trees_ha", "Density, cross-check (trees/ha)"),
        ("yield_t_ha", "Yield, cross-check (t/ha)"),
    };

    private CheckBox _nonProductive = null!;
    private TextBox _inherits = null!;
    private TextBox _months = null!;
    private TextBox _products = null!;
    private TextBox _water = null!;
    private TextBox _chill = null!;
    private TextBox _rates = null!;
    private TextBox _multiplier = null!;
    private TextBox _shift = null!;
    private TextBox _basedOn = null!;
    private ComboBox _default = null!;
    private ComboBox _system = null!;
    private ComboBox _decline = null!;
    private DataGrid _grid = null!;
    private TextBlock _layers = null!;

    /// <summary>
    /// _species is the instance Load was given, and Commit accepts only that same reference. _own
    /// is the working copy being edited, and _inherited is what the species would resolve to
    /// without its own values.
    /// </summary>
    private PlantSpeciesData? _species;
    private ProductionData? _own;
    private ResolvedProduction? _inherited;
    /// <summary>
    /// The system whose values the grid currently holds. It is null right after Load, so the first
    /// SwitchSystem does not store the grid into the wrong profile.
    /// </summary>
    private string? _shownSystem;
    /// <summary>
    /// Returns null for every id until Build replaces it, so Load before Build resolves no library
    /// references.
    /// </summary>
    private Func<string, PlantSpeciesData?> _byId = _ => null;

    public FrameworkElement Build(Func<string, PlantSpeciesData?> byId)
    {
        // The lookup is kept for Load, which resolves Inherits ids through it.
        _byId = byId;
        var panel = new StackPanel();

        _layers = Controls.CzText.Hint(string.Empty);
        panel.Children.Add(_layers);

        var grid = Controls.CzFormGrid.Create();
        _nonProductive = new CheckBox { Content = "Not productive (ornamental, hedge): no yield forecast" };
        Controls.CzFormGrid.AddControlRow(grid, string.Empty, _nonProductive);
        _inherits = Controls.CzFormGrid.AddTextRow(grid, "Inherits (library id)", string.Empty,
            "empty = the reference profile of its species, if any");
        // The leading empty item means no default system, and Commit turns it back into null.
        _default = Combo(new[] { string.Empty }.Concat(ManagementSystems.All).ToArray());
        Controls.CzFormGrid.AddControlRow(grid, "Default system", _default);
        _months = Controls.CzFormGrid.AddTextRow(grid, "Harvest months", string.Empty, "e.g. 10,11,12,1");
        _decline = Combo(string.Empty, "linear", "exponential");
        Controls.CzFormGrid.AddControlRow(grid, "Decline model", _decline);
        _chill = Controls.CzFormGrid.AddNumericRow(grid, "Chilling: weeks below 12 °C", "weeks",
            string.Empty, "else the chill hours of the entry are used");
        _products = Controls.CzFormGrid.AddTextRow(grid, "Products", string.Empty,
            "id : name : unit : ratio % min/typ/max [: kg per L]; e.g. olive_oil:Olive oil:L:10/17.5/25:0.916");
        _water = Controls.CzFormGrid.AddTextRow(grid, "Water-yield curve", string.Empty,
            "supply : relative yield; e.g. 0.2:0.45; 0.6:0.9; 1:1");
        _rates = Controls.CzFormGrid.AddTextRow(grid, "Harvest kg per worker-hour", string.Empty,
            "method : min/typ/max; e.g. hand:8/12/18; mechanical:100/150/250");
        panel.Children.Add(grid);

        // per-system number cells edit the dictionary of the selected system
        var pick = new StackPanel { Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 4) };
        pick.Children.Add(Controls.CzText.Label("Values for the system "));
        // The handler is attached after Combo has already set SelectedIndex 0, so building the
        // panel does not call SwitchSystem. SwitchSystem also returns early until Load has set
        // _own.
        _system = Combo(ManagementSystems.All);
        _system.Width = 180;
        _system.SelectionChanged += (_, _) => SwitchSystem();
        pick.Children.Add(_system);
        panel.Children.Add(pick);

        var sys = Controls.CzFormGrid.Create();
        _basedOn = Controls.CzFormGrid.AddTextRow(sys, "Based on system", string.Empty,
            "fills what this system does not give, e.g. irrigated based on rainfed");
        _multiplier = Controls.CzFormGrid.AddNumericRow(sys, "Yield multiplier", "x");
        _shift = Controls.CzFormGrid.AddNumericRow(sys, "First harvest shift", "yr");
        panel.Children.Add(sys);

        _grid = Controls.CzResultsTable.Create();
        _grid.AutoGenerateColumns = false;
        // The grid is editable but cannot add rows, so its rows are always exactly the ones in
        // Fields.
        _grid.IsReadOnly = false;
        _grid.CanUserAddRows = false;
        _grid.Columns.Add(new DataGridTextColumn { Header = "Value", Binding = new Binding(nameof(FieldRow.Field)),
            IsReadOnly = true, Width = 190 });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Inherited (min / typ / max, conf.)",
            Binding = new Binding(nameof(FieldRow.Inherited)), IsReadOnly = true, Width = 190 });
        foreach (var (head, prop) in new[]
                 {
                     ("Min", nameof(FieldRow.Min)),
                     ("Typ", nameof(FieldRow.Typ)),
                     ("Max", nameof(FieldRow.Max)),
                     ("Source", nameof(FieldRow.Source)),
                 })
            _grid.Columns.Add(new DataGridTextColumn { Header = head, Binding = new Binding(prop),
                Width = prop == nameof(FieldRow.Source) ? 160 : 60 });
        // The empty choice stands for no confidence and is stored as null by StoreSystem.
        _grid.Columns.Add(new DataGridComboBoxColumn { Header = "Conf.",
            ItemsSource = new[] { string.Empty, "H", "M", "L" },
            SelectedItemBinding = new Binding(nameof(FieldRow.Confidence)) });
        panel.Children.Add(_grid);
        panel.Children.Add(Controls.CzText.Hint(
            "Your values win over the inherited ones; an empty row keeps the inherited value. "
            + "L (low confidence) values are tagged \"needs review\" in the report."));
        return panel;
    }

    private static ComboBox Combo(params string?[] items)
    {
        var combo = new ComboBox();
        foreach (var item in items)
            combo.Items.Add(item);
        // Starts on the first item, which for _default and _decline is the empty "not set" entry.
        combo.SelectedIndex = 0;
        return combo;
    }

    /// <summary>
    /// Uses the invariant culture with at most three decimals, for example 17.5 becomes "17.5" and
    /// 0.9163 becomes "0.916". A null value gives an empty string.
    /// </summary>
    private static string F(double? value) =>
        value.HasValue ? value.Value.ToString("0.###", CultureInfo.InvariantCulture) : string.Empty;

    /// <summary>
    /// Parses with the invariant culture and NumberStyles.Float, which allows surrounding spaces
    /// but not thousands separators. So "12.5" parses, while "12,5" or empty text gives null.
    /// </summary>
    private static double? N(string s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>lo/typ/hi text to the grid cells</summary>
    private static string Range(ProductionValue? v) => v == null ? string.Empty : $"{F(v.Min)}/{F(v.Typ)}/{F(v.Max)}";

    /// <summary>
    /// A single number fills all three slots, for example "12" becomes 12/12/12. Three
    /// slash-separated parts map to min/typ/max, for example "8/12/18". Any other count, such as
    /// "8/12" or an unparsable single value, gives null, as does a triple that HasValue rejects.
    /// </summary>
    private static ProductionValue? ParseRange(string s, string? confidence = null)
    {
        var parts = (s ?? string.Empty).Split('/');
        if (parts.Length == 1 && N(parts[0]) is { } one)
            return new ProductionValue { Min = one, Typ = one, Max = one, Confidence = confidence };
        if (parts.Length != 3)
            return null;
        var v = new ProductionValue { Min = N(parts[0]), Typ = N(parts[1]), Max = N(parts[2]), Confidence = confidence };
        return v.HasValue ? v : null;
    }

    /// <summary>one management profile, by the field's grid key</summary>
    private static ProductionValue? Get(ManagementProfile? p, string key) => p == null ? null : key switch
    {
        "first_harvest_age" => p.FirstHarvestAge,
        "full_production_age" => p.FullProductionAge,
        "peak_yield_kg_tree" => p.PeakYieldKgTree,
        "plateau_years" => p.PlateauYears,
        "decline_start_age" => p.DeclineStartAge,
        "decline_rate_pct_year" => p.DeclineRatePctYear,
        "productive_lifespan_years" => p.ProductiveLifespanYears,
        "alternate_bearing_factor" => p.AlternateBearing,
        "density_trees_ha" => p.DensityTreesHa,
        _ => p.YieldTHa,
    };

    /// <summary>
    /// Writes null when the row is empty, which clears the value so it falls back to the inherited
    /// one.
    /// </summary>
    private static void Set(ManagementProfile p, string key, ProductionValue? v)
    {
        switch (key)
        {
            case "first_harvest_age": p.FirstHarvestAge = v; break;
            case "full_production_age": p.FullProductionAge = v; break;
            case "peak_yield_kg_tree": p.PeakYieldKgTree = v; break;
            case "plateau_years": p.PlateauYears = v; break;
            case "decline_start_age": p.DeclineStartAge = v; break;
            case "decline_rate_pct_year": p.DeclineRatePctYear = v; break;
            case "productive_lifespan_years": p.ProductiveLifespanYears = v; break;
            case "alternate_bearing_factor": p.AlternateBearing = v; break;
            case "density_trees_ha": p.DensityTreesHa = v; break;
            default: p.YieldTHa = v; break;
        }
    }

    // ---- load / read ----

    /// <summary>fill the page from one species</summary>
    public void Load(PlantSpeciesData s)
    {
        _species = s;
        // Uses what Merge returns for the species' own production, or a fresh ProductionData when
        // that is null, so the rest of the page can rely on _own.
        _own = ProductionProfiles.Merge(null, s.Production) ?? new ProductionData();
        // the inherited layers WITHOUT what is typed here - so the page shows what the
        // own values add to or override
        var rest = new PlantSpeciesData
        {
            Id = s.Id,
            ScientificName = s.ScientificName,
            Variety = s.Variety,
            Production = _own.Inherits != null ? new ProductionData { Inherits = _own.Inherits } : null,
        };
        _inherited = ProductionProfiles.Resolve(rest, _byId);

        // This resolution includes the own values. It drives the layer summary and the initially
        // selected system.
        var resolved = ProductionProfiles.Resolve(s, _byId);
        _layers.Text = resolved == null
            ? (s.Production is { Productive: false } ? "Marked not productive."
                : "No production values: this plant gets no yield forecast (or only its legacy yield curve).")
            : "Uses: " + string.Join(" + ", resolved.Layers)
              + (resolved.Cultivar != null ? $" (cultivar {resolved.Cultivar})" : string.Empty);

        _nonProductive.IsChecked = s.Production is { Productive: false };
        _inherits.Text = _own.Inherits ?? string.Empty;
        _default.SelectedItem = _own.DefaultSystem ?? string.Empty;
        _months.Text = _own.HarvestMonths == null ? string.Empty : string.Join(",", _own.HarvestMonths);
        _decline.SelectedItem = _own.DeclineModel ?? string.Empty;
        // Only the typical value is shown. On Commit the typed number fills both Min and Typ.
        _chill.Text = F(_own.ChillWeeksBelow12C?.Typ);
        // Each product is shown in the same id:name:unit:range[:kg per L] form that Commit parses
        // back.
        _products.Text = string.Join("; ", (_own.Products ?? new List<ProductDef>()).Select(p =>
            $"{p.Id}:{p.Name}:{p.Unit}:{Range(p.RatioPct)}" + (p.KgPerL.HasValue ? $":{F(p.KgPerL)}" : string.Empty)));
        _water.Text = string.Join("; ", (_own.WaterYieldCurve ?? new List<WaterYieldPoint>()).Select(w =>
            $"{F(w.Supply)}:{F(w.Yield)}"));
        _rates.Text = string.Join("; ", (_own.HarvestRates ?? new Dictionary<string, ProductionValue>())
            .Select(kv => $"{kv.Key}:{Range(kv.Value)}"));

        // This must happen before the selection changes, so SwitchSystem does not write the
        // previous species' grid into the new _own.
        _shownSystem = null;
        _system.SelectedItem = resolved?.DefaultSystem ?? "rainfed";
        // Called directly as well, because setting SelectedItem to the item already selected
        // raises no SelectionChanged.
        SwitchSystem();
    }

    private void SwitchSystem()
    {
        if (_own == null)
            return;
        // Saves the edits of the system that was on screen before the grid is refilled, so
        // switching systems keeps them.
        if (_shownSystem != null)
            StoreSystem(_shownSystem);
        // Falls back to "rainfed" when the selection is not a string.
        _shownSystem = _system.SelectedItem as string ?? "rainfed";
        var own = _own.Systems != null && _own.Systems.TryGetValue(_shownSystem, out var p) ? p : null;
        var inh = _inherited?.System(_shownSystem);
        _basedOn.Text = own?.BasedOn ?? string.Empty;
        _multiplier.Text = F(own?.YieldMultiplier);
        _shift.Text = F(own?.FirstHarvestShiftYears);
        // Each row pairs the inherited range, for example "8/12/18 H", or "-" when nothing is
        // inherited, with the user's own min/typ/max cells.
        _grid.ItemsSource = Fields.Select(f =>
        {
            var o = Get(own, f.Key);
            var i = Get(inh, f.Key);
            return new FieldRow
            {
                Key = f.Key,
                Field = f.Label,
                Inherited = i == null ? "-" : Range(i) + (i.Confidence != null ? " " + i.Confidence : string.Empty),
                Min = F(o?.Min),
                Typ = F(o?.Typ),
                Max = F(o?.Max),
                Source = o?.Source ?? string.Empty,
                Confidence = o?.Confidence ?? string.Empty,
            };
        }).ToList();
    }

    private void StoreSystem(string key)
    {
        // Pushes a cell still in edit mode into its FieldRow. Without this, the last typed value
        // would be missed by the loop below.
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        // Starts from the existing profile, so properties this page does not edit (irrigation,
        // cultivars, note) are kept.
        var p = _own!.Systems != null && _own.Systems.TryGetValue(key, out var s) ? s : new ManagementProfile();
        foreach (var row in (_grid.ItemsSource as List<FieldRow>) ?? new List<FieldRow>())
        {
            var v = new ProductionValue
            {
                Min = N(row.Min),
                Typ = N(row.Typ),
                Max = N(row.Max),
                Source = string.IsNullOrWhiteSpace(row.Source) ? null : row.Source.Trim(),
                Confidence = string.IsNullOrEmpty(row.Confidence) ? null : row.Confidence,
            };
            // Reversed bounds are swapped, for example Min 18 and Max 8 are stored as 8 and 18.
            if (v.Min is { } lo && v.Max is { } hi && lo > hi)
                (v.Min, v.Max) = (hi, lo);
            Set(p, row.Key, v.HasValue ? v : null);
        }
        p.BasedOn = string.IsNullOrWhiteSpace(_basedOn.Text) ? null : _basedOn.Text.Trim();
        p.YieldMultiplier = N(_multiplier.Text);
        p.FirstHarvestShiftYears = N(_shift.Text);
        _own.Systems ??= new Dictionary<string, ManagementProfile>();
        // A profile with nothing left in it is removed rather than stored empty. Any of the other,
        // unedited properties being set keeps it in the dictionary.
        if (Fields.All(f => Get(p, f.Key) == null) && p.BasedOn == null
            && p.YieldMultiplier == null && p.FirstHarvestShiftYears == null
            && p.IrrigationRequired == null && p.AllowedCultivars == null
            && p.WarnCultivars == null && p.Note == null)
            _own.Systems.Remove(key);
        else
            _own.Systems[key] = p;
    }

    /// <summary>push the page back to the species</summary>
    public void Commit(PlantSpeciesData s)
    {
        // Ignores a species other than the one loaded, so the page state is never written into a
        // different plant.
        if (_own == null || !ReferenceEquals(s, _species))
            return;
        // Saves the grid of the visible system, which has not been stored since the last switch.
        if (_shownSystem != null)
            StoreSystem(_shownSystem);
        var d = _own;
        // Checked means not productive, so an unchecked box stores Productive as true.
        d.Productive = _nonProductive.IsChecked != true;
        _own.Inherits = string.IsNullOrWhiteSpace(_inherits.Text) ? null : _inherits.Text.Trim();
        _own.DefaultSystem = string.IsNullOrEmpty(_default.SelectedItem as string) ? null : (string)_default.SelectedItem;
        // Accepts commas, spaces or semicolons. Tokens that are not numbers become 0 and, like 13,
        // are dropped by the 1..12 filter, and duplicates are removed. For example "10,
        // 11;12,1,13,x,10" becomes 10,11,12,1.
        var months = (_months.Text ?? string.Empty).Split(new[] { ',', ' ', ';' },
                StringSplitOptions.RemoveEmptyEntries).Select(t => int.TryParse(t, out var m) ? m : 0)
            .Where(m => m >= 1 && m <= 12).Distinct().ToList();
        _own.HarvestMonths = months.Count == 0 ? null : months;
        _own.DeclineModel = string.IsNullOrEmpty(_decline.SelectedItem as string) ? null : (string)_decline.SelectedItem;
        var chill = N(_chill.Text);
        // Empty or unparsable text clears the value. Otherwise the source and confidence of the
        // previous value are carried over, since the page does not edit them.
        _own.ChillWeeksBelow12C = chill == null
            ? null
            : new ProductionValue { Min = chill, Typ = chill, Source = _own.ChillWeeksBelow12C?.Source,
                Confidence = _own.ChillWeeksBelow12C?.Confidence };

        // products: "id:name:unit:lo/typ/hi[:kg_per_l]"
        var products = new List<ProductDef>();
        // Fields are split on ':', so an entry needs id, name, unit and ratio. A name containing
        // ':' shifts the later fields.
        foreach (var entry in (_products.Text ?? string.Empty).Split(';'))
        {
            var f = entry.Split(':').Select(x => x.Trim()).ToArray();
            // Entries with fewer than four fields or an empty id are skipped without notice.
            if (f.Length < 4 || f[0].Length == 0)
                continue;
            // Matching by id carries over the ratio's confidence and source and the ByProduct
            // flag, none of which the text shows.
            var old = _own.Products?.FirstOrDefault(p => p.Id == f[0]);
            var ratio = ParseRange(f[3], old?.RatioPct?.Confidence);
            if (ratio != null && old?.RatioPct != null)
                ratio.Source = old.RatioPct.Source;
            // An unparsable ratio still adds the product, with RatioPct null. An empty unit
            // defaults to "kg".
            products.Add(new ProductDef
            {
                Id = f[0],
                Name = f[1],
                Unit = f[2].Length == 0 ? "kg" : f[2],
                RatioPct = ratio,
                KgPerL = f.Length > 4 ? N(f[4]) : null,
                ByProduct = old?.ByProduct ?? false,
            });
        }
        _own.Products = products.Count == 0 ? null : products;

        // water-yield curve: "supply:yield; supply:yield"
        var curve = (_water.Text ?? string.Empty).Split(';').Select(p => p.Split(':'))
            .Where(p => p.Length == 2 && N(p[0]) != null && N(p[1]) != null)
            .Select(p => new WaterYieldPoint { Supply = N(p[0])!.Value, Yield = N(p[1])!.Value })
            .OrderBy(w => w.Supply).ToList();
        _own.WaterYieldCurve = curve.Count == 0 ? null : curve;

        // harvest rates: "method:lo/typ/hi" - keep the old entry's confidence and source
        var rates = new Dictionary<string, ProductionValue>();
        foreach (var entry in (_rates.Text ?? string.Empty).Split(';'))
        {
            var kv = entry.Split(':');
            if (kv.Length != 2)
                continue;
            // Method names are lowercased, so "Hand" and "hand" are the same key. A repeated
            // method keeps its last entry.
            var key = kv[0].Trim().ToLowerInvariant();
            var range = ParseRange(kv[1].Trim(),
                _own.HarvestRates != null && _own.HarvestRates.TryGetValue(key, out var old) ? old.Confidence : null);
            if (range != null && _own.HarvestRates != null && _own.HarvestRates.TryGetValue(key, out var prev))
                range.Source = prev.Source;
            // Only methods listed in HarvestMethods.All are stored. Other names and unparsable
            // ranges are dropped.
            if (range != null && HarvestMethods.All.Contains(key))
                rates[key] = range;
        }
        _own.HarvestRates = rates.Count == 0 ? null : rates;

        // An empty working object clears the species' production rather than storing an empty one.
        s.Production = _own.IsEmpty ? null : _own;
    }
}
