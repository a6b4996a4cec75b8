/*
 * Builds the livestock parts of the main window: polygon data for animal housings on the map, the
 * Animals section of the sidebar, and a floating card for the selected housing. Both the shapes
 * and the card run LivestockHousingCheck.Check on the project for today's date. The shapes use it
 * to mark a housing in red, and the card uses it to list that housing's worst findings. The card's
 * Delete button changes the livestock data, then redraws the crop layer and saves the project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelroVia.Desktop.Manage;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Livestock;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop;
public sealed partial class MainWindow
{
    IEnumerable<object> HousingShapes()
    {
        var l = _state.Project.Livestock;
        // With no livestock data or no housings, the map gets no housing shapes at all.
        if (l == null || l.Housings.Count == 0) return Enumerable.Empty<object>();
        List<GroupHousing> checks;
        // If the check throws, the error is swallowed and an empty list is used, so housings still
        // draw, just never in the warning colour.
        try { checks = LivestockHousingCheck.Check(_state.Project, DateTime.Today); } catch { checks = new List<GroupHousing>(); }
        // A null boundary or one with fewer than three points makes the comparison false, so only
        // housings that can form a polygon are drawn.
        return l.Housings.Where(h => h.Boundary?.Count >= 3).Select(h =>
        {
            // A housing is flagged when any checked group that lists its id has a finding of
            // severity 3 or more.
            var bad = checks.Any(u => u.Group.HousingIds.Contains(h.Id) && u.Findings.Any(f => f.Severity >= 3));
            // Each group using the housing is shown with its summed head count for today, for
            // example "Barn · Ewes (40), Lambs (12)".
            var users = string.Join(", ", l.Groups.Where(g => g.HousingIds.Contains(h.Id))
                .Select(g => g.Name + " (" + LivestockHousingCheck.Heads(l, g, DateTime.Today)
                    .Values.Sum() + ")"));
            // Only the outline colour turns red when flagged; the fill always keeps the colour of
            // the housing kind, and holes is always empty.
            return (object)new
            {
                id = h.Id, name = h.Name + (users.Length > 0 ? " · " + users : string.Empty),
                color = bad ? "#e53935" : HousingKinds.Color(h.Kind), fill = HousingKinds.Color(h.Kind),
                coords = LatLngs(h.Boundary), holes = new List<double[][]>(),
                selected = h.Id == _selectedHousing, fenceRing = false
            };
        });
    }

    UIElement CropsAndAnimals()
    {
        var panel = new StackPanel();
        panel.Children.Add(CropsSection());
        panel.Children.Add(AnimalsSection());
        return panel;
    }

    UIElement AnimalsSection()
    {
        var l = _state.Project.Livestock;
        var stack = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        var open = new Button { Content = "Open", Padding = new Thickness(6, 0, 6, 0),
            Height = 24, FontSize = 13 };
        open.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.App.Ghost");
        open.SetResourceReference(Control.ForegroundProperty, "CZ.Brush.Canopy700");
        open.Click += (s, e) => OpenAnimals("groups");
        stack.Children.Add(ShellUi.Section("Animals", "animal", open));
        // The hint shows only when groups, housings and fences are all empty; null fences count as
        // zero.
        if (l == null || (l.Groups.Count == 0 && l.Housings.Count == 0 && (l.Fences?.Count ?? 0) == 0))
        {
            stack.Children.Add(ShellUi.Text(
                "No animals yet: add a group in the Animals window, then draw its building or pasture (tool A).",
                13, null, "CZ.Brush.InkMuted", wrap: true));
            return stack;
        }
        var lib = AnimalLibrary.Default;
        foreach (var g in l.Groups)
        {
            // Species or breed may come back null, so the dot falls back to a fixed brown and the
            // breed line to "-".
            var (sp, br) = lib.Breed(g.BreedId);
            var heads = LivestockHousingCheck.Heads(l, g, DateTime.Today).Values.Sum();
            var row = new Button
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(6, 4, 6, 4), Height = double.NaN,
                Margin = new Thickness(0, 0, 0, 4)
            };
            row.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.App.Ghost");
            var line = new DockPanel();
            var count = ShellUi.Text(heads + " head", 13, FontWeights.SemiBold, "CZ.Brush.Ink");
            // The count is added first and docked right, so the name block added last takes the
            // remaining width.
            DockPanel.SetDock(count, Dock.Right);
            line.Children.Add(count);
            line.Children.Add(new Border
            {
                Width = 12, Height = 12, CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 0, 8, 0),
                Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                        sp?.Color ?? "#a1887f"))
            });
            var text = new StackPanel();
            // The name falls back to the species name, then to "Group".
            text.Children.Add(ShellUi.Text(g.Name ?? sp?.Name ?? "Group", 13, FontWeights.Normal, "CZ.Brush.Ink"));
            text.Children.Add(ShellUi.Text(br?.Name ?? "-", 11, null, "CZ.Brush.InkMuted"));
            line.Children.Add(text);
            row.Content = line;
            // Every row opens the same groups tab rather than a view for its own group.
            row.Click += (s, e) => OpenAnimals("groups");
            stack.Children.Add(row);
        }
        if (l.Housings.Count > 0)
            stack.Children.Add(ShellUi.Text(l.Housings.Count +
                " building(s) and area(s) on the map: click one for its check.",
                12, null, "CZ.Brush.InkMuted", wrap: true));
        // Null fences make the comparison false; the total length is the sum of LengthM, rounded
        // to whole metres.
        if (l.Fences?.Count > 0)
            stack.Children.Add(ShellUi.Text(l.Fences.Count + " fence(s), " +
                l.Fences.Sum(x => x.LengthM()).ToString("0") + " m: click one to change it.",
                12, null, "CZ.Brush.InkMuted", wrap: true));
        return stack;
    }

    UIElement SelectedHousingCard()
    {
        var h = SelectedHousing;
        // Returns null when no housing is selected.
        if (h == null) return null;
        AnimalsWindow.UseLanguage();
        var g = Livestock;
        var panel = new StackPanel();
        panel.Children.Add(ShellUi.Text(h.Name, 16, FontWeights.SemiBold, "CZ.Brush.Ink", wrap: true));
        // For example "Pen · 120 m2 · roof 3.5 m", where the roof part appears only when HeightM
        // has a value.
        panel.Children.Add(ShellUi.Text(HousingKinds.Label(h.Kind) + " · " +
            LivestockHousingCheck.AreaM2(h).ToString("0") + " m2" +
            (h.HeightM is { } hm ? " · roof " + hm.ToString("0.#") + " m" : string.Empty),
            12.5, null, "CZ.Brush.InkMuted", wrap: true));
        var users = g.Groups.Where(x => x.HousingIds.Contains(h.Id)).ToList();
        panel.Children.Add(ShellUi.Text(users.Count == 0
            ? "No group uses it yet."
            : "Used by " + string.Join(", ", users.Select(x => x.Name)), 13, null, "CZ.Brush.Ink", wrap: true));
        // A failing check puts its message in the card in place of the findings.
        try
        {
            // Keeps only results for this housing, sorted worst first and capped at six lines.
            foreach (var f in LivestockHousingCheck.Check(_state.Project, DateTime.Today)
                .Where(u => u.Housing?.Id == h.Id)
                .SelectMany(u => u.Findings)
                .OrderByDescending(f => f.Severity).Take(6))
            {
                // Severity 2 or more gets the warning mark; the colour is danger at 3 or more,
                // warning at exactly 2, muted below that.
                var finding = ShellUi.Text((f.Severity >= 2 ? "⚠ " : "• ") + f.Text, 12.5,
                    null, f.Severity >= 3 ? "CZ.Brush.Danger600"
                        : f.Severity == 2 ? "CZ.Brush.Warning700" : "CZ.Brush.InkMuted", wrap: true);
                finding.Margin = new Thickness(0, 4, 0, 0);
                panel.Children.Add(finding);
            }
        }
        catch (Exception ex) { panel.Children.Add(ShellUi.Text("Check not run: " + ex.Message, 12, null, "CZ.Brush.InkMuted", wrap: true)); }
        var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        void Btn(string text, Action click) => AddHousingButton(buttons, text, click);
        Btn("Settings", () => OpenAnimals("groups"));
        Btn("Outline", () => EditHousingOutline(h));
        Btn("Housing check", () => OpenAnimals("housing"));
        var del = CzButtons.Danger("Delete");
        del.Height = 30;
        del.Margin = new Thickness(0, 0, 6, 6);
        del.Click += (s, e) =>
        {
            // Reads _selectedHousing when clicked, not the captured h, so nothing happens if the
            // selection was cleared.
            if (_selectedHousing == null) return;
            g.Housings.RemoveAll(x => x.Id == _selectedHousing);
            // Dropping the id from every group means no group keeps pointing at the deleted
            // housing.
            foreach (var x in g.Groups) x.HousingIds.Remove(_selectedHousing);
            _selectedHousing = null;
            // The layer is redrawn before the save, so the map matches the saved data.
            PushCropLayer(); SaveProject();
        };
        buttons.Children.Add(del);
        panel.Children.Add(buttons);
        return ShellUi.Float(panel, new Thickness(14, 12, 14, 12), 16);
    }
}
