/*
 * Lets the user pick a crop and its settings, either before a new field is drawn ("draw") or for
 * an existing field ("edit"). Show copies the edited field's settings into Choice, or keeps the
 * last Choice when drawing, and then selects that crop's group. Fill then builds a tile for each
 * crop in the group, and Build builds the setting controls for the chosen crop. Every control
 * writes straight into Choice and refreshes the summary line through Summarise. Start raises
 * Started with the mode and closes the popup, Cancel only closes it, and callers read Choice once
 * Started fires.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RevitLandscapePlugin.Core.Crops;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.UI;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Shell;

/// <summary>
/// Choose or correct a field's crop, either before a new field is drawn or as the editor of an
/// existing field. The defaults come from the crop catalogue and <see cref="CropEconomics"/>, so
/// they are a starting point that can be changed, not a fixed answer.
/// </summary>
public sealed class CropPicker : Popup
{
    /// <summary>
    /// Segment indexes match the order of CropCatalog.Groups, which both Show and Fill rely on.
    /// </summary>
    private readonly CzSegmented _groups;
    private readonly WrapPanel _tiles;
    /// <summary>
    /// Cleared and rebuilt by Build whenever the chosen crop changes.
    /// </summary>
    private readonly StackPanel _settings;
    private readonly TextBlock _summary;
    private readonly Button _start;
    /// <summary>
    /// Either "draw" or "edit". It is set by Show and passed on through Started.
    /// </summary>
    private string _mode = "draw";

    public CropPicker()
    {
        AllowsTransparency = true;
        // The field is drawn on the map while the picker waits, so only Cancel or Start closes it.
        StaysOpen = true;
        Placement = PlacementMode.Right;
        HorizontalOffset = 10;
        PopupAnimation = PopupAnimation.Fade;

        var body = new StackPanel { Width = 420, Margin = new Thickness(16) };
        body.Children.Add(ShellUi.Text("Crop field", 18, FontWeights.SemiBold, "CZ.Brush.Ink"));
        _groups = new CzSegmented(CropCatalog.Groups.ToArray()) { Margin = new Thickness(0, 10, 0, 8) };
        _groups.SelectionChanged += ChangedGroup;
        body.Children.Add(_groups);
        _tiles = new WrapPanel();
        body.Children.Add(_tiles);
        _settings = new StackPanel();
        body.Children.Add(_settings);
        _summary = ShellUi.Text(string.Empty, 12, null, "CZ.Brush.InkMuted", true);
        _summary.Margin = new Thickness(0, 8, 0, 0);
        body.Children.Add(_summary);

        var actions = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        _start = new Button { Height = 40, MinWidth = 200, Padding = new Thickness(14, 0, 14, 0) };
        _start.SetResourceReference(StyleProperty, "CZ.Button.App.Primary");
        _start.Click += Accept;
        DockPanel.SetDock(_start, Dock.Right);
        actions.Children.Add(_start);
        var cancel = CzButtons.AppGhost("Cancel");
        cancel.HorizontalAlignment = HorizontalAlignment.Left;
        cancel.Click += Cancel;
        actions.Children.Add(cancel);
        body.Children.Add(actions);

        var shell = ShellUi.Float(body);
        shell.Margin = new Thickness(12);
        Child = shell;
    }

    /// <summary>The choice, after the field is outlined.</summary>
    public ProjectCrop Choice { get; private set; } = new();

    /// <summary>Northern or southern: sets the default sowing month the first time.</summary>
    public bool SouthernHemisphere { get; set; }

    /// <summary>
    /// The argument is the mode, telling the listener whether to start drawing a field or to apply
    /// the settings to the edited one.
    /// </summary>
    public event Action<string>? Started;

    public void Show(UIElement target, ProjectCrop? edit = null)
    {
        _mode = edit == null ? "draw" : "edit";
        // The steppers edit a copy of the field's crop settings. Name and outline are not copied,
        // so Choice holds crop settings only.
        if (edit != null)
            Choice = new ProjectCrop
            {
                CropId = edit.CropId,
                SowingMonth = edit.SowingMonth,
                SowingDay = edit.SowingDay,
                RowSpacingM = edit.RowSpacingM,
                InRowSpacingM = edit.InRowSpacingM,
                BearingDeg = edit.BearingDeg,
                Irrigation = edit.Irrigation,
                YieldTPerHa = edit.YieldTPerHa,
                LabourHoursPerHa = edit.LabourHoursPerHa,
            };
        // An unknown CropId falls back to the first catalogue crop, but only to pick the group.
        // Choice.CropId is left as it is, so Build then shows no settings.
        var c = CropCatalog.Get(Choice.CropId) ?? CropCatalog.All[0];
        _groups.SelectedIndex = Array.IndexOf(CropCatalog.Groups.ToArray(), c.Group);
        _start.Content = edit == null ? "Start: draw the field on the map" : $"Apply to {edit.Name ?? "the field"}";
        PlacementTarget = target;
        // Fill runs explicitly, so the tiles are rebuilt even if setting the group index did not
        // change it. Build must follow, because it reads the Choice that Fill's tiles mark as
        // checked.
        Fill();
        Build();
        IsOpen = true;
    }

    private void Fill()
    {
        _tiles.Children.Clear();
        // An index of -1 or one out of range gives null here, and the first group is used instead.
        var group = CropCatalog.Groups.ElementAtOrDefault(_groups.SelectedIndex) ?? CropCatalog.Groups.First();
        foreach (var c in CropCatalog.All.Where(c => c.Group == group))
        {
            var tile = new StackPanel { Orientation = Orientation.Horizontal };
            tile.Children.Add(new Border
            {
                Width = 14,
                Height = 14,
                CornerRadius = new CornerRadius(4),
                Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(c.Color)),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
            tile.Children.Add(new TextBlock { Text = c.Name, VerticalAlignment = VerticalAlignment.Center, FontSize = 13 });
            var button = new ToggleButton
            {
                Content = tile,
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(10, 6, 10, 6),
                IsChecked = c.Id == Choice.CropId,
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            button.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Segment");
            var crop = c;
            button.Click += (_, _) =>
            {
                Choice.CropId = crop.Id;
                // Zeroing or clearing these makes Build load the new crop's catalogue defaults instead of
                // keeping the old crop's values.
                Choice.SowingMonth = 0;
                // Null yield and labour mean "use the default", which Build and the steppers rely
                // on.
                Choice.YieldTPerHa = null; Choice.LabourHoursPerHa = null;
                Choice.RowSpacingM = Choice.InRowSpacingM = 0;
                // Unchecks every other tile, so the toggle buttons act as a single choice.
                foreach (ToggleButton other in _tiles.Children.OfType<ToggleButton>()) other.IsChecked = other == button;
                Build();
            };
            _tiles.Children.Add(button);
        }
    }

    private void Build()
    {
        _settings.Children.Clear();
        var c = CropCatalog.Get(Choice.CropId);
        if (c == null) return;
        var heading = ShellUi.Section(c.Name);
        heading.Margin = new Thickness(0, 10, 0, 4);
        _settings.Children.Add(heading);
        if (c.Kind != CropKind.Perennial)
        {
            if (Choice.SowingMonth == 0)
                Choice.SowingMonth = SouthernHemisphere ? ((c.SowingMonth + 5) % 12) + 1 : c.SowingMonth;
            Stepper("Sowing / planting month", Choice.SowingMonth, 1, 12, 1, "0", null, v => Choice.SowingMonth = (int)v);
            // The day stops at 28, so the same day exists in every month.
            Stepper("Day", Choice.SowingDay, 1, 28, 1, "0", null, v => Choice.SowingDay = (int)v);
        }
        if (c.Kind == CropKind.Row)
        {
            // Zero spacing means unset, and the catalogue spacing for the crop is loaded.
            if (Choice.RowSpacingM <= 0) Choice.RowSpacingM = c.RowSpacingM;
            if (Choice.InRowSpacingM <= 0) Choice.InRowSpacingM = c.InRowSpacingM;
            // 10 cm up to 5 m between rows.
            Stepper("Between rows", Choice.RowSpacingM, 0.10, 5.0, 0.05, "0.##", "m", v => Choice.RowSpacingM = v);
            Stepper("Between plants", Choice.InRowSpacingM, 0.03, 3.0, 0.05, "0.##", "m", v => Choice.InRowSpacingM = v);
            // Row direction in degrees, from 0 to 175 in 5° steps.
            Stepper("Row direction", Choice.BearingDeg, 0, 175, 5, "0", "°", v => Choice.BearingDeg = v);
        }
        var method = new CzSegmented("Drip", "Sprinkler", "Furrow", "Rain-fed")
        {
            Margin = new Thickness(0, 6, 0, 4),
            SelectedIndex = Math.Max(0, Array.IndexOf(Methods, Choice.Irrigation ?? "drip")),
        };
        // "Rain-fed" is stored as "none".
        method.SelectionChanged += (_, _) => { Choice.Irrigation = Methods[method.SelectedIndex]; Summarise(); };
        _settings.Children.Add(method);
        if (c.YieldTPerHa > 0)
            Stepper($"Expected yield ({c.YieldWhat})", Choice.YieldTPerHa ?? c.YieldTPerHa, 0, 500,
                c.YieldTPerHa >= 20 ? 5 : 0.5, "0.#", "/ha", v => Choice.YieldTPerHa = Math.Abs(v - c.YieldTPerHa) < 1e-9 ? null : v);
        var e = CropEconomics.For(c);
        // Labour works the same way against CropEconomics, stepping by 50 h/ha when the default is
        // 200 or more.
        Stepper("Field work", Choice.LabourHoursPerHa ?? e.LabourHoursPerHa, 0, 5000,
            e.LabourHoursPerHa >= 200 ? 50 : 5, "0", "h/ha", v => Choice.LabourHoursPerHa = Math.Abs(v - e.LabourHoursPerHa) < 1e-9 ? null : v);
        Summarise();
    }

    private void Stepper(string label, double value, double min, double max, double step, string format, string? unit, Action<double> set)
    {
        var stepper = new CzStepper(value, min, max, step, format, unit) { Width = 170 };
        // Each change is written to Choice first and then the summary is refreshed, so the summary
        // always shows the stored value.
        stepper.ValueChanged += (_, _) => { set(stepper.Value); Summarise(); };
        var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        DockPanel.SetDock(stepper, Dock.Right);
        row.Children.Add(stepper);
        row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        _settings.Children.Add(row);
    }

    private void Summarise()
    {
        var c = CropCatalog.Get(Choice.CropId);
        if (c == null) return;
        var line = new System.Collections.Generic.List<string>();
        if (c.Kind != CropKind.Perennial)
        {
            // The fixed year only gives a valid date for showing the day and month. Max(1, …)
            // covers a month or day that is still 0.
            var sow = new DateTime(2026, Math.Max(1, Choice.SowingMonth), Math.Max(1, Choice.SowingDay));
            // The sowing day counts as day one. For a 120-day crop sown on 15 Apr, harvest is 15
            // Apr plus 119 days, which is 12 Aug.
            line.Add($"{c.SeasonDays} days: {sow:d MMM} -> harvest about {sow.AddDays(c.SeasonDays - 1):d MMM}");
        }
        else line.Add("All year (perennial cover)");
        if (c.Kind == CropKind.Row && Choice.RowSpacingM > 0 && Choice.InRowSpacingM > 0)
            line.Add($"{10000 / (Choice.RowSpacingM * Choice.InRowSpacingM):#,##0} plants / ha");
        line.Add($"salt from {c.SaltThreshold:0.#} dS/m");
        _summary.Text = string.Join(" · ", line);
    }

    private static readonly string[] Methods = ["drip", "sprinkler", "furrow", "none"];

    private void Cancel(object s, RoutedEventArgs e) => IsOpen = false;
    private void ChangedGroup(object? s, EventArgs e) => Fill();
    private void Accept(object s, RoutedEventArgs e) { Started?.Invoke(_mode); IsOpen = false; }
}
