/*
 * Edits the general irrigation defaults held in an IrrigationSettings object. The constructor
 * fills seven numeric text boxes from the current values, formatted with Fmt, and one method combo
 * per planting kind. Nothing is written until Save runs Apply, which parses each box with Num and
 * copies only values that pass its range test. Cancel closes without touching the settings.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RevitLandscapePlugin.Core.Irrigation;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI;

/// <summary>Irrigation defaults dialog.</summary>
public sealed class IrrigationSettingsDialog : CzDialogWindow
{
    private readonly IrrigationSettings _settings;
    private readonly TextBox _window, _maxFlow, _source, _storage, _lrCap, _warnEcw, _burnEcw;
    /// <summary>
    /// One combo per planting kind, keyed by kind so Apply can write each choice back under that
    /// kind's key.
    /// </summary>
    private readonly Dictionary<PlantingKind, ComboBox> _preference = new();

    public IrrigationSettingsDialog(IrrigationSettings settings)
        : base("Irrigation settings",
            "Defaults for the irrigation design brief. Soil water capacity and infiltration are set per soil zone in Site Soil & Water Profile.",
            CzDialogSize.Medium)
    {
        _settings = settings;

        var grid = CzFormGrid.Create();
        _window = CzFormGrid.AddNumericRow(grid, "Watering window", "h/day", Fmt(settings.WateringWindowH), "Hours available for irrigation each day (default 8 h at night).");
        _maxFlow = CzFormGrid.AddNumericRow(grid, "Maximum flow per valve", "m3/h", Fmt(settings.MaxFlowPerValveM3h), "A zone above this is split into sub-zones (A, B, ...).");
        // A missing source capacity shows as an empty box; Apply turns an empty or invalid box
        // back into null.
        _source = CzFormGrid.AddNumericRow(grid, "Source capacity", "m3/h", settings.SourceCapacityM3h.HasValue ? Fmt(settings.SourceCapacityM3h.Value) : "", "Optional - leave blank to skip the storage tank calculation.");
        _storage = CzFormGrid.AddNumericRow(grid, "Storage", "days", Fmt(settings.StorageDays));
        _lrCap = CzFormGrid.AddNumericRow(grid, "Leaching requirement cap", "0-1", Fmt(settings.LeachingCap), "Largest extra share of water added to flush salts (default 0.4).");
        _warnEcw = CzFormGrid.AddNumericRow(grid, "No overhead above water salinity", "dS/m", Fmt(settings.OverheadWarnEcwDsM), "For salt-spray-sensitive plants.");
        _burnEcw = CzFormGrid.AddNumericRow(grid, "Leaf-burn warning above", "dS/m", Fmt(settings.OverheadBurnEcwDsM));
        AddBodySection(grid);

        var pref = CzFormGrid.Create();
        foreach (var kind in new[] { PlantingKind.Tree, PlantingKind.Shrub, PlantingKind.AreaFill })
        {
            var combo = new ComboBox();
            foreach (var method in IrrigationMethods.All)
                combo.Items.Add(new ComboBoxItem { Content = method == "auto" ? "Auto (recommended)" : IrrigationMethods.Display(method), Tag = method });
            var current = settings.PreferenceFor(kind);
            // A preference not found in IrrigationMethods.All gives IndexOf -1, which Math.Max
            // turns into the first entry.
            combo.SelectedIndex = Math.Max(0, new List<string>(IrrigationMethods.All).IndexOf(current));
            _preference[kind] = combo;
            CzFormGrid.AddControlRow(pref, PlantingKinds.Display(kind), combo);
        }
        AddBodySection(CzGroup.Create("Method preference", pref));

        var cancel = CzButtons.Secondary("Cancel"); cancel.IsCancel = true;
        var save = CzButtons.Primary("Save"); save.IsDefault = true;
        save.Click += (_, _) => { Apply(); };
        SetFooterButtons(cancel, save);
    }

    /// <summary>
    /// Invariant culture with up to three decimals, so 0.4 shows as "0.4" and 1.23456 as "1.235",
    /// in the same form Num parses back.
    /// </summary>
    private static string Fmt(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Returns null for blank or unparsable text; under invariant culture "0,4" fails to parse, so
    /// Apply keeps the old value.
    /// </summary>
    private static double? Num(TextBox box) => double.TryParse(box.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;

    private void Apply()
    {
        // Each field keeps its previous value unless its box parses to a number above zero; typing
        // 0 or -2 leaves the setting as it was.
        _settings.WateringWindowH = Num(_window) is > 0 and var w ? w : _settings.WateringWindowH;
        _settings.MaxFlowPerValveM3h = Num(_maxFlow) is > 0 and var f ? f : _settings.MaxFlowPerValveM3h;
        // Unlike the other fields, a blank, zero or invalid source capacity clears the setting to
        // null instead of keeping the old value.
        _settings.SourceCapacityM3h = Num(_source) is > 0 and var s ? s : null;
        _settings.StorageDays = Num(_storage) is > 0 and var d ? d : _settings.StorageDays;
        // The cap must lie strictly between 0 and 1, so 0.4 is taken while 1 or 1.5 keeps the
        // current cap.
        _settings.LeachingCap = Num(_lrCap) is > 0 and < 1 and var c ? c : _settings.LeachingCap;
        _settings.OverheadWarnEcwDsM = Num(_warnEcw) is > 0 and var ew ? ew : _settings.OverheadWarnEcwDsM;
        _settings.OverheadBurnEcwDsM = Num(_burnEcw) is > 0 and var bw ? bw : _settings.OverheadBurnEcwDsM;
        foreach (var (kind, combo) in _preference)
            _settings.MethodPreference[PlantingKinds.Key(kind)] = (combo.SelectedItem as ComboBoxItem)?.Tag as string ?? "auto";
        // Setting DialogResult closes the window; the settings were already changed in place
        // above.
        DialogResult = true;
    }
}
