/*
 * Builds a WPF card showing the current plant selection, or a plain hint when nothing is selected.
 * Build reads the selection, the app state, an optional layer result and an optional map of row
 * codes. It stacks a header, a facts grid for a single plant, shared fields for species, age, zone
 * and status, pick and action buttons, and an optional history section. The card keeps no state of
 * its own: every handler passes the captured plant ids, or the first plant's id, to the
 * IPlantEditor, which makes the change. Row lays out each labelled field, and FactsGrid sets
 * single-plant facts two to a row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Shell
{
    /// <summary>
    /// The card for the plant or plants you have selected.
    ///
    /// One card for one plant or two hundred. What you can change follows the
    /// selection: the species, the zone, the age and the status. With a single
    /// plant you can also select the others that share its species, zone, row or line.
    /// </summary>
    public static class PlantInspector
    {
        public static UIElement Build(AppState state, IReadOnlyList<ProjectPlant> selected, LayerResult layer, IReadOnlyDictionary<int, TreeCode> codes, IPlantEditor editor)
        {
            // With an empty selection no card is built and the editor is never touched, so the
            // rest of the method may index selected[0] safely.
            if (selected.Count == 0)
            {
                return ShellUi.Text("Click a plant on the map. Shift-click or Shift-drag a box to select several, Ctrl+A for all.", 13, null, "CZ.Brush.InkMuted", true);
            }

            var first = selected[0];
            // The ids are captured once, so every handler edits the plants as they were selected
            // when this card was built.
            var ids = selected.Select(p => p.Id).ToList();
            // The analysis offset is added to each plant's planted age, so ages read as at the
            // analysis year: planted 3 years ago with an offset of 10 shows 13 y.
            var offset = state.Project.CurrentAnalysisYearOffset;

            // ClipToBounds keeps the children inside the rounded corners.
            var card = new Border { CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1), ClipToBounds = true };
            card.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");

            var body = new StackPanel();

            // Title and what it is.
            var header = new DockPanel { Margin = new Thickness(12) };
            var glyph = new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(12), Margin = new Thickness(0, 0, 12, 0) };
            glyph.Child = CzIcons.Create(selected.Count == 1 ? "tree" : "select", 22);
            glyph.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Canopy50");
            glyph.SetResourceReference(TextElement.ForegroundProperty, "CZ.Brush.Canopy700");
            ((FrameworkElement)glyph.Child).HorizontalAlignment = HorizontalAlignment.Center;
            ((FrameworkElement)glyph.Child).VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(glyph);

            var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            if (selected.Count == 1)
            {
                var species = state.Species(first.SpeciesId);
                // The zone name is null when the plant has no zone or its id matches none in the
                // project, and the subtitle then leaves out the separator.
                var zone = state.Project.Zones.FirstOrDefault(z => z.Id == first.ZoneId)?.Name;
                // A plant's own label wins over its species' common name.
                titles.Children.Add(ShellUi.Text(first.Label ?? species?.CommonName, 15, FontWeights.SemiBold, "CZ.Brush.Ink", true));
                var sub = ShellUi.Text((species?.ScientificName ?? string.Empty) + (zone != null ? " · " + zone : string.Empty), 13, null, "CZ.Brush.InkMuted", true);
                sub.FontStyle = FontStyles.Italic;
                titles.Children.Add(sub);
            }
            else
            {
                // The #,##0 format groups thousands, so 1200 plants read "1,200 plants".
                titles.Children.Add(ShellUi.Text($"{selected.Count:#,##0} plants", 15, FontWeights.SemiBold, "CZ.Brush.Ink", false));
                // Counts per species, largest first, falling back to the raw species id when the
                // species is unknown. With 5 oaks, 3 birches, 2 ash and 1 yew the line reads "5
                // Oak, 3 Birch, 2 Ash and 1 more".
                var names = selected.GroupBy(p => p.SpeciesId).OrderByDescending(g => g.Count()).Select(g => $"{g.Count()} {state.Species(g.Key)?.CommonName ?? g.Key}").ToList();
                titles.Children.Add(ShellUi.Text(string.Join(", ", names.Take(3)) + (names.Count > 3 ? $" and {names.Count - 3} more" : string.Empty), 13, null, "CZ.Brush.InkMuted", true));
            }
            header.Children.Add(titles);
            body.Children.Add(header);

            // What the set tells us, where it has a single answer.
            if (selected.Count == 1)
            {
                var facts = new FactsGrid();
                // The 0.# format drops a trailing zero: 12.5 shows "12.5 y", 13 shows "13 y".
                facts.Add($"{first.PlantedYearsAgo + offset:0.#} y", "Age");
                if (first.AreaBoundary != null)
                {
                    // Plants with an outline are areas, so their size is told as an area instead
                    // of a crown.
                    facts.Add(ProjectPanel.AreaWords(first.AreaBoundary), "Area");
                }
                else
                {
                    // Crown is shown as a diameter, twice the radius: a radius of 2.25 reads "4.5
                    // m".
                    facts.Add($"{2 * state.CrownRadius(first):0.#} m", "Crown");
                }
                // Row codes are looked up by plant id; a dash stands in when there is no code map
                // or no entry for this plant.
                facts.Add(codes != null && codes.TryGetValue(first.Id, out var c) ? c.Code : "—", "Row · tree");
                // The same fallback for the active layer, whose title names the fact or, with no
                // layer, "Layer".
                facts.Add(layer != null && layer.Words.TryGetValue(first.Id, out var w) ? w : "—", layer?.Title ?? "Layer");
                body.Children.Add(facts);
            }

            // The fields. Species, zone and age apply to the whole selection, because
            // one plant and two hundred are the same choice.
            var fields = new StackPanel { Margin = new Thickness(12, 10, 12, 4) };

            // Distinct display names, not ids, decide the button text, so two species with the
            // same common name show as one.
            var names2 = selected.Select(p => state.Species(p.SpeciesId)?.CommonName ?? p.SpeciesId).Distinct().ToList();
            var speciesButton = new Button { Height = 36, HorizontalContentAlignment = HorizontalAlignment.Stretch, ToolTip = "Give the selected plants another species" };
            var speciesRow = new DockPanel();
            var chev = CzIcons.Create("chevron-down", 14);
            DockPanel.SetDock(chev, Dock.Right);
            speciesRow.Children.Add(chev);
            speciesRow.Children.Add(new TextBlock { Text = names2.Count == 1 ? names2[0] : "Several species", TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            speciesButton.Content = speciesRow;
            speciesButton.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.App");
            // The button only hands the ids over; choosing the new species is left to the editor.
            speciesButton.Click += (s, e) => editor.ChangeSpecies(ids);
            fields.Children.Add(Row("Species", speciesButton));

            var years = selected.Select(p => p.PlantedYearsAgo + offset).ToList();
            // Starts at the rounded average of the ages, within 0 to 300 in whole years. Ages 4, 5
            // and 7 average 5.33 and start at 5; Math.Round rounds halves to even, so 2.5 starts
            // at 2.
            var age = new CzStepper(Math.Round(years.Average()), 0, 300, 1, "0", "y") { Width = 150 };
            // Each change sets one age on every selected plant, so a mixed selection becomes
            // uniform.
            age.ValueChanged += (s, e) => editor.SetAge(ids, age.Value);
            // The range appears only when ages differ by more than 0.05 years: 3.2 and 8.7 read
            // "Age (3-9 y now)".
            var ageLabel = years.Max() - years.Min() > 0.05 ? $"Age ({years.Min():0}-{years.Max():0} y now)" : "Age";
            fields.Children.Add(Row(ageLabel, age));

            var zones = new ComboBox { Width = 150, Height = 34, VerticalContentAlignment = VerticalAlignment.Center };
            // The "No zone" item carries a null tag, so choosing it passes null to SetZone.
            zones.Items.Add(new ComboBoxItem { Content = "No zone", Tag = null });
            foreach (var z in state.Project.Zones)
            {
                zones.Items.Add(new ComboBoxItem { Content = z.Name, Tag = z.Id });
            }
            var zoneIds = selected.Select(p => p.ZoneId).Distinct().ToList();
            // Preselects only when all plants share one zone; a shared null zone matches "No
            // zone", and an id found in no item leaves nothing selected. This is set before the
            // handler is attached, so building the card fires no edit.
            zones.SelectedItem = zoneIds.Count == 1
                ? zones.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == zoneIds[0])
                : null;
            zones.SelectionChanged += (s, e) =>
            {
                // Clearing the selection leaves SelectedItem null and is ignored.
                if (zones.SelectedItem is ComboBoxItem item)
                {
                    editor.SetZone(ids, (string)item.Tag);
                }
            };
            fields.Children.Add(Row("Zone", zones));

            var statuses = selected.Select(p => p.Status).Distinct().ToList();
            var status = new CzSegmented(new[] { "New", "Existing", "Remove" })
            {
                Width = 200,
                ToolTip = "New: to plant (bought and planted in the budget) · Existing: already on the site · Remove: to take out (left out of the analyses and the 3D view)",
                SelectedIndex = statuses.Count == 1 ? (statuses[0] == "existing" ? 1 : statuses[0] == "remove" ? 2 : 0) : -1
            };
            status.SelectionChanged += (s, e) =>
            {
                if (status.SelectedIndex >= 0)
                {
                    // Index 0 writes a null status, so New is stored as no status rather than a
                    // word.
                    editor.SetStatus(ids, new string[] { null, "existing", "remove" }[status.SelectedIndex]);
                }
            };
            fields.Children.Add(Row("Status", status));

            body.Children.Add(fields);

            // How to pick up the rest of them by their nature.
            if (selected.Count == 1)
            {
                var pick = new WrapPanel { Margin = new Thickness(8, 0, 8, 2) };
                pick.Children.Add(new TextBlock { Text = "Select the same:", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 2, 0), Foreground = (Brush)Application.Current.TryFindResource("CZ.Brush.InkMuted") });
                foreach (var (what, label) in new[] { ("species", "Species"), ("zone", "Zone"), ("row", "Row"), ("line", "Line") })
                {
                    // Zone and line picks are offered only when the plant has a zone or a line to
                    // match.
                    if (what == "zone" && first.ZoneId == null) continue;
                    if (what == "line" && first.HedgeId == null) continue;
                    var same = new Button { Content = label, Height = 26, FontSize = 12, Padding = new Thickness(6, 0, 6, 0) };
                    same.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.App.Ghost");
                    same.SetResourceReference(Control.ForegroundProperty, "CZ.Brush.Canopy700");
                    // Passes the plant's id and the key word of the trait to match.
                    same.Click += (s, e) => editor.SelectSame(first.Id, what);
                    pick.Children.Add(same);
                }
                body.Children.Add(pick);
            }

            // What to do with them. A line of trees belongs together: change it as one line of its own.
            var actions = new WrapPanel { Margin = new Thickness(8, 4, 8, 8) };
            // Line actions appear only when the plant's hedge id is found among the project's
            // lines, which makes the First below certain to succeed.
            if (selected.Count == 1 && first.HedgeId != null && state.Project.HedgeRows.Any(r => r.HedgeId == first.HedgeId))
            {
                var line = state.Project.HedgeRows.First(r => r.HedgeId == first.HedgeId);
                // With no name, 12 plants, 1.5 m spacing and 2 rows this reads "In a line of
                // trees: 12 trees, every 1.5 m, 2 rows"; one row adds nothing.
                var note = ShellUi.Text($"In {line.Name ?? "a line of trees"}: {line.Plants?.Count ?? 0} trees, every {line.SpacingMeters:0.#} m" + (line.Rows > 1 ? $", {line.Rows} rows" : string.Empty), 12, null, "CZ.Brush.InkMuted", true);
                note.Margin = new Thickness(4, 0, 4, 6);
                actions.Children.Add(note);

                foreach (var (label, act) in new (string, Action)[] { ("Edit the line", () => editor.EditLine(first.Id)), ("Change its path", () => editor.EditLinePath(first.Id)) })
                {
                    var b = new Button { Content = label, Height = 32, FontSize = 13, Margin = new Thickness(0, 0, 6, 6) };
                    b.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.App");
                    b.Click += (s, e) => act();
                    actions.Children.Add(b);
                }
            }
            if (selected.Count == 1 && first.AreaBoundary != null)
            {
                var redraw = new Button { Content = "Change the outline", Height = 32, FontSize = 13, Margin = new Thickness(0, 0, 6, 6) };
                redraw.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.App");
                redraw.Click += (s, e) => editor.EditOutline(first.Id);
                actions.Children.Add(redraw);
            }
            // The buttons carry the count when several plants are selected, such as "Copy 12".
            var copy = new Button { Content = selected.Count == 1 ? "Copy" : $"Copy {selected.Count}", Height = 32, FontSize = 13, Margin = new Thickness(0, 0, 6, 0), ToolTip = "A copy beside them, selected (or Ctrl + drag on the map)" };
            copy.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.App");
            copy.Click += (s, e) => editor.CopyPlants(ids);
            var del = new Button { Content = selected.Count == 1 ? "Delete" : $"Delete {selected.Count}", Height = 32, FontSize = 13, ToolTip = "Delete (Delete key)" };
            del.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.App.Ghost");
            del.SetResourceReference(Control.ForegroundProperty, "CZ.Brush.Danger600");
            del.Click += (s, e) => editor.DeletePlants(ids);
            actions.Children.Add(copy);
            actions.Children.Add(del);
            body.Children.Add(actions);

            var hint = ShellUi.Text("Drag on the map to move · Ctrl + drag to copy", 12, null, "CZ.Brush.InkMuted", true);
            hint.Margin = new Thickness(12, 0, 12, 10);
            body.Children.Add(hint);

            // The plant's history, where there is one.
            if (selected.Count == 1)
            {
                // The editor may return no history, and then the section is left out entirely.
                var history = editor.History(first.Id);
                if (history != null)
                {
                    var heading = ShellUi.Section("History", "clock", null);
                    heading.Margin = new Thickness(12, 4, 12, 4);
                    body.Children.Add(heading);
                    var wrap = new Border { Padding = new Thickness(12, 0, 12, 12) };
                    wrap.Child = history;
                    body.Children.Add(wrap);
                }
            }

            card.Child = body;
            return card;
        }

        /// <summary>
        /// Lays out a label on the left and its control on the right, at one row height.
        /// </summary>
        private static UIElement Row(string label, FrameworkElement control)
        {
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            control.HorizontalAlignment = HorizontalAlignment.Right;
            // Buttons get a fixed width so the species button lines up with the other controls.
            if (control is Button) control.Width = 170;
            DockPanel.SetDock(control, Dock.Right);
            // The control is added before the label because a DockPanel's last child fills what is
            // left, so the label takes the remaining width and trims with an ellipsis.
            row.Children.Add(control);
            row.Children.Add(new TextBlock { Text = label, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 8, 0) });
            return row;
        }

        /// <summary>Two facts to a row, spread evenly, so they read as a grid rather than a line.</summary>
        private sealed class FactsGrid : System.Windows.Controls.Primitives.UniformGrid
        {
            public FactsGrid()
            {
                // Two columns; the grid adds rows as facts arrive, so four facts make two rows.
                Columns = 2;
            }

            public void Add(string value, string label)
            {
                // Every cell gets a top border; cells in even positions, the left column, also get
                // a right border to divide the columns. With four facts, cells 0 and 2 carry the
                // divider.
                var cell = new Border { BorderThickness = new Thickness(0, 1, Children.Count % 2 == 0 ? 1 : 0, 0), Padding = new Thickness(12, 8, 12, 8) };
                cell.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");
                var stack = new StackPanel();
                stack.Children.Add(ShellUi.Text(value, 15, FontWeights.SemiBold, "CZ.Brush.Ink", true));
                stack.Children.Add(ShellUi.Text(label, 12, null, "CZ.Brush.InkMuted", false));
                cell.Child = stack;
                Children.Add(cell);
            }
        }
    }
}
