/*
 * Builds a themed card for one crop field and hands it back for the caller to place. The card has
 * a header with a colour swatch, the field name and a subtitle. When a season result exists it
 * adds a two-column grid of season facts, a monthly irrigation bar chart, a nutrient-removal line
 * and the season's notes. Without one, it shows only a prompt to choose climate data. A source
 * line and three buttons close the card, and the buttons do nothing but call the edit, outline and
 * delete callbacks the caller supplies.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using RevitLandscapePlugin.Core.Crops;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.UI;

namespace WelroVia.Desktop.Shell;

/// <summary>
/// One field's crop as a card: its season, water and expected harvest.
/// </summary>
public static class CropCard
{
    /// <summary>
    /// The season result is worked out before this is called, and null means no climate data has
    /// been chosen yet. The date picks which growth stage is shown.
    /// </summary>
    public static UIElement Build(ProjectCrop field, CropProfile crop, CropSeasonResult? season,
        DateTime date, double areaM2, Action edit, Action outline, Action delete)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
        };
        // A resource reference rather than a fixed brush, so the border follows the brush if the
        // resource dictionary changes.
        card.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");

        var stack = new StackPanel();
        var head = new DockPanel { Margin = new Thickness(12) };
        // The swatch takes the catalogue colour, and ColorConverter throws if crop.Color is not a
        // colour string WPF can parse, such as "#4A7C2F".
        var swatch = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 0, 12, 0),
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(crop.Color)),
        };
        head.Children.Add(swatch);
        var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // An unnamed field shows the crop name as its title.
        names.Children.Add(ShellUi.Text(field.Name ?? crop.Name, 15, FontWeights.SemiBold, "CZ.Brush.Ink", true));
        // The plant count is added only when a season exists and Plants is above zero. For
        // example, 12345 plants reads "· 12,345 plants", with the group separator of the current
        // culture.
        names.Children.Add(ShellUi.Text(
            $"{crop.Name} · {ProjectPanel.AreaWords(field.Boundary)}{(season != null && season.Plants > 0 ? $" · {season.Plants:#,##0} plants" : "")}",
            13, null, "CZ.Brush.InkMuted", true));
        head.Children.Add(names);
        stack.Children.Add(head);

        if (season == null)
        {
            var soon = ShellUi.Text("Choose the climate data first: the crop's season, water and yield come from it.",
                13, null, "CZ.Brush.InkMuted", true);
            soon.Margin = new Thickness(12, 0, 12, 4);
            stack.Children.Add(soon);
        }
        else
        {
            // Four facts about the season: stage today, dates, water and harvest.
            var facts = new UniformGrid { Columns = 2 };
            void Fact(string value, string label)
            {
                var cell = new Border
                {
                    BorderThickness = new Thickness(0, 1, facts.Children.Count % 2 == 0 ? 1 : 0, 0),
                    Padding = new Thickness(12, 8, 12, 8),
                };
                cell.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");
                var lines = new StackPanel();
                lines.Children.Add(ShellUi.Text(value, 15, FontWeights.SemiBold, "CZ.Brush.Ink", true));
                lines.Children.Add(ShellUi.Text(label, 12, null, "CZ.Brush.InkMuted", false));
                cell.Child = lines;
                facts.Children.Add(cell);
            }

            // Call order sets the layout, because the grid fills left to right: stage and season
            // go on the first row, water and harvest on the second.
            Fact(CropModel.StageOn(crop, season.Sowing, date), $"On {date:d MMM yyyy}");
            Fact(crop.Kind == CropKind.Perennial ? "All year" : $"{season.Sowing:d MMM} -> {season.Harvest:d MMM}", "Season");
            // When no irrigation is needed, the label gives the share of demand rain covers. A
            // WaterFactor of 0.85 is formatted with P0 as 85 percent.
            Fact(season.GrossM3 > 0 ? $"{season.GrossM3:#,##0} m³" : "Rain-fed",
                season.GrossM3 > 0 ? $"Irrigation, {(crop.Kind == CropKind.Perennial ? "year" : "season")}" : $"Rain covers {season.WaterFactor:P0}");
            // Crops with no typical yield show a dash here.
            Fact(crop.YieldTPerHa > 0 ? $"{season.YieldT:#,##0.#} {crop.YieldWhat}" : "-", "Expected harvest");
            stack.Children.Add(facts);

            // Gross irrigation by month, as bars.
            var months = season.Months.Where(m => m.GrossM3 > 0).ToList();
            // The chart is drawn only if at least one month needs irrigation, and the filtered
            // list is used just to find the peak.
            if (months.Count > 0)
            {
                var peak = months.Max(m => m.GrossM3);
                var bars = new StackPanel { Orientation = Orientation.Horizontal, Height = 56, Margin = new Thickness(12, 8, 12, 4) };
                // Every month of the season gets a slot and a letter, including months with no
                // irrigation, so the bars line up with the calendar.
                foreach (var m in season.Months)
                {
                    var slot = new DockPanel { Width = 22, Margin = new Thickness(0, 0, 2, 0),
                        ToolTip = $"{new DateTime(m.Year, m.Month, 1):MMMM yyyy}: {m.GrossM3:#,##0} m³ (crop uses {m.EtcMm:0} mm, rain gives {m.EffectiveRainMm:0} mm)" };
                    // Only the month matters here, and the fixed year just makes a valid date. The
                    // invariant culture keeps the first letter in English.
                    var label = ShellUi.Text(new DateTime(2001, m.Month, 1).ToString("MMM", System.Globalization.CultureInfo.InvariantCulture)[..1], 10, null, "CZ.Brush.InkMuted", false);
                    label.HorizontalAlignment = HorizontalAlignment.Center;
                    DockPanel.SetDock(label, Dock.Bottom);
                    slot.Children.Add(label);
                    var bar = new Border
                    {
                        Height = Math.Max(2, 40 * m.GrossM3 / Math.Max(1e-9, peak)),
                        VerticalAlignment = VerticalAlignment.Bottom,
                        CornerRadius = new CornerRadius(2),
                        Width = 14,
                    };
                    bar.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Water600");
                    slot.Children.Add(bar);
                    bars.Children.Add(slot);
                }
                stack.Children.Add(bars);
            }

            // The nutrient line appears only for crops with a typical yield.
            if (crop.YieldTPerHa > 0)
            {
                var uptake = ShellUi.Text($"Taken away by the harvest: N {season.NitrogenKg:#,##0} · P₂O₅ {season.PhosphateKg:#,##0} · K₂O {season.PotashKg:#,##0} kg",
                    12, null, "CZ.Brush.InkMuted", wrap: true);
                uptake.Margin = new Thickness(12, 4, 12, 0);
                stack.Children.Add(uptake);
            }

            // Notes on what the numbers assume.
            foreach (var note in season.Notes)
            {
                var line = ShellUi.Text(note, 12, null, "CZ.Brush.Ink", wrap: true);
                line.Margin = new Thickness(12, 4, 12, 0);
                stack.Children.Add(line);
            }
        }

        // Where the figures come from.
        var source = ShellUi.Text("FAO-56 crop coefficients, FAO-29 salt tolerance; yield and nutrients are typical values - set your own yield.",
            11, null, "CZ.Brush.InkMuted", wrap: true);
        source.Margin = new Thickness(12, 6, 12, 0);
        stack.Children.Add(source);

        var acts = new WrapPanel { Margin = new Thickness(8, 8, 8, 10) };
        // Each tuple pairs a label with its callback and a ghost flag, and only Delete is
        // ghost-styled and coloured red.
        foreach (var (label, act, ghost) in new[]
        {
            ("Crop and settings", edit, false),
            ("Change the outline", outline, false),
            ("Delete", delete, true),
        })
        {
            var button = new Button
            {
                Content = label,
                Height = 32,
                FontSize = 13,
                Margin = new Thickness(0, 0, 6, 6),
            };
            button.SetResourceReference(FrameworkElement.StyleProperty, ghost ? "CZ.Button.App.Ghost" : "CZ.Button.App");
            if (ghost) button.SetResourceReference(Control.ForegroundProperty, "CZ.Brush.Danger600");
            // Each handler captures the callback from its own tuple.
            button.Click += (_, _) => act();
            acts.Children.Add(button);
        }
        stack.Children.Add(acts);
        card.Child = stack;
        return card;
    }
}
