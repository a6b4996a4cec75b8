/*
 * Lets the user inspect the automatically built hydrozones of an IrrigationDesign and record
 * manual choices in IrrigationSettings. Picking a zone runs ShowZone, which sets the method combo
 * from any stored override and lists the zone's plants as check boxes tagged with their ids.
 * Changing the method writes or removes that zone's override under its Key. The move and reset
 * buttons write or remove per-plant zone names for the ticked boxes and log those ids in
 * ChangedPlants. Every edit lands in the shared settings object at once; this dialog does not
 * recompute the zones itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RevitLandscapePlugin.Core.Irrigation;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI;

/// <summary>Pick a zone, change its method, move plants between zones.</summary>
public sealed class HydrozoneEditorDialog : CzDialogWindow
{
    private readonly IrrigationDesign _design;
    private readonly IrrigationSettings _settings;
    private readonly ComboBox _zoneCombo;
    private readonly ComboBox _methodCombo;
    private readonly StackPanel _plantsPanel = new();
    private readonly TextBox _newZoneName;
    private readonly TextBlock _status;
    /// <summary>
    /// Zone now shown; it is null before the first selection or when the selected item carries no
    /// Hydrozone, and SaveMethod then does nothing.
    /// </summary>
    private Hydrozone _current;

    /// <summary>
    /// Ids of plants the user moved or reset, in click order; an id handled twice appears twice.
    /// </summary>
    public IList<int> ChangedPlants { get; } = new List<int>();

    public HydrozoneEditorDialog(IrrigationDesign design, IrrigationSettings settings)
        : base("Hydrozones", "Zones are grouped automatically. Force a method for a zone, or move plants into a zone of your own (name it to merge several plants, or give some plants a new name to split a zone).", CzDialogSize.Large)
    {
        _design = design;
        _settings = settings;

        var grid = CzFormGrid.Create();
        _zoneCombo = new ComboBox();
        foreach (var zone in design.Zones)
            _zoneCombo.Items.Add(new ComboBoxItem { Content = $"{zone.Id} - {zone.Name} ({zone.PlantIds.Count})", Tag = zone });
        _zoneCombo.SelectionChanged += ZoneChangedHandler;
        CzFormGrid.AddControlRow(grid, "Zone", _zoneCombo);

        _methodCombo = new ComboBox();
        foreach (var method in IrrigationMethods.All)
            _methodCombo.Items.Add(new ComboBoxItem { Content = method == "auto" ? "Auto (recommended)" : IrrigationMethods.Display(method), Tag = method });
        _methodCombo.SelectionChanged += (_, _) => SaveMethod();
        CzFormGrid.AddControlRow(grid, "Method for this zone", _methodCombo);
        AddBodySection(grid);

        AddBodySection(CzText.Label("Plants in this zone (tick the ones to move)"));
        var plantsScroll = new ScrollViewer { Content = _plantsPanel, MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        AddBodySection(plantsScroll);

        var move = CzFormGrid.Create();
        _newZoneName = CzFormGrid.AddTextRow(move, "Move ticked plants to zone named", "");
        AddBodySection(move);

        var moveButton = CzButtons.Secondary("Move ticked plants");
        moveButton.Click += (_, _) => MoveTicked();
        var reset = CzButtons.Subtle("Back to automatic for ticked plants");
        reset.Click += (_, _) => ResetTicked();
        var row = new WrapPanel();
        moveButton.Margin = new Thickness(0, 0, 8, 8);
        row.Children.Add(moveButton);
        row.Children.Add(reset);
        AddBodySection(row);

        _status = CzText.Hint("");
        AddBodySection(_status);

        var done = CzButtons.Primary("Done");
        done.IsDefault = true;
        // Edits are already written to the settings as the user acts, so Done only closes the
        // window with a true result.
        done.Click += (_, _) => { DialogResult = true; };
        SetFooterButtons(done);

        // Selecting the first zone fires ZoneChangedHandler and so ShowZone, which writes to
        // _status and _plantsPanel, so this must stay after both exist. With no zones nothing is
        // selected and the plant list stays empty.
        if (_zoneCombo.Items.Count > 0) _zoneCombo.SelectedIndex = 0;
    }

    private void ShowZone(Hydrozone zone)
    {
        _current = zone;
        _plantsPanel.Children.Clear();
        if (zone is null) return;

        // Current method override for this zone, if any.
        string current = null;
        if (_settings.ZoneMethodOverrides is not null && _settings.ZoneMethodOverrides.TryGetValue(zone.Key, out var m))
            current = IrrigationMethods.Normalize(m);
        _methodCombo.SelectionChanged -= MethodChangedHandler;
        // A stored method not found in IrrigationMethods.All gives IndexOf -1, and Math.Max turns
        // that into index 0; with no override "auto" is looked up.
        _methodCombo.SelectedIndex = Math.Max(0, new List<string>(IrrigationMethods.All).IndexOf(current ?? "auto"));
        _methodCombo.SelectionChanged += MethodChangedHandler;

        foreach (var id in zone.PlantIds)
        {
            // A plant id with no matching plant in the design is still listed, labelled "#" plus
            // the id, so it can be moved.
            var plant = _design.Plants.FirstOrDefault(p => p.PlantId == id);
            var box = new CheckBox { Content = plant?.Label ?? "#" + id, Tag = id, Margin = new Thickness(0, 2, 0, 2) };
            _plantsPanel.Children.Add(box);
        }
        _status.Text = $"Chosen method: {IrrigationMethods.Display(zone.Method)} - {zone.MethodReason}.";
    }

    private void MethodChangedHandler(object s, SelectionChangedEventArgs e) => SaveMethod();

    private void SaveMethod()
    {
        if (_current is null) return;
        var choice = (_methodCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "auto";
        // Auto is stored as the absence of an override rather than as a value; an empty selection
        // also counts as auto.
        if (choice == "auto") _settings.ZoneMethodOverrides.Remove(_current.Key);
        else _settings.ZoneMethodOverrides[_current.Key] = choice;
        _status.Text = "Method saved - the design is recalculated when you close this window.";
    }

    private List<int> Ticked() => _plantsPanel.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (int)c.Tag).ToList();

    private void MoveTicked()
    {
        var ids = Ticked();
        var name = (_newZoneName.Text ?? "").Trim();
        // Nothing is written unless at least one box is ticked and the name is not blank.
        if (ids.Count == 0 || name.Length == 0) { _status.Text = "Tick at least one plant and give the zone a name."; return; }
        foreach (var id in ids)
        {
            // Giving several plants the same name groups them; a plant already moved is simply
            // given the new name.
            _settings.ManualZoneByPlant[id] = name;
            ChangedPlants.Add(id);
        }
        _status.Text = $"{ids.Count} plant(s) will be in zone \"{name}\" - the design is recalculated when you close this window.";
    }

    private void ResetTicked()
    {
        var ids = Ticked();
        foreach (var id in ids)
        {
            _settings.ManualZoneByPlant.Remove(id);
            ChangedPlants.Add(id);
        }
        _status.Text = ids.Count == 0 ? "Tick the plants to return to automatic grouping." : $"{ids.Count} plant(s) back to automatic grouping.";
    }

    private void ZoneChangedHandler(object s, SelectionChangedEventArgs e) => ShowZone((_zoneCombo.SelectedItem as ComboBoxItem)?.Tag as Hydrozone);
}
