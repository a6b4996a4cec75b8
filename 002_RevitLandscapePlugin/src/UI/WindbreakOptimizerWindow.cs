/*
 * A dialog for finding a windbreak. The user ticks candidate hedge species and sets a rating age,
 * a maximum length, a setback and where hedges may go. `WindbreakOptimizer.Optimize` then runs on
 * a background task, using trees, barriers and climate from `WindAnalysisService` with `_before`
 * as the baseline. The ranked options come back as clickable cards. Choosing a card records it in
 * `_chosen`, enables placing and previews the hedge when the host supports it. Placing builds a
 * hedge row, asks the host to place it, reruns wind analysis, compares the real classes with the
 * predicted ones and hands the new run to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Core.Wind;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI
{
    /// <summary>
    /// Builds everything in the constructor and reuses the base sheet's summary area, tabs, button
    /// row, verdict and status label. The code treats tab index 0 as the results view and index 1
    /// as Settings.
    /// </summary>
    public sealed class WindbreakOptimizerWindow : CzResultsSheet
    {
        /// <summary>
        /// The wind risk run from before any hedge is placed. It gives `_atRisk` and is passed to
        /// the optimizer as the baseline that savings are counted against.
        /// </summary>
        private readonly WindRiskRun _before;
        /// <summary>
        /// Receives the fresh run after a successful placement. It may be null, because it is
        /// invoked with the null-conditional operator.
        /// </summary>
        private readonly Action<WindRiskRun> _onPlaced;
        private readonly ListBox _speciesList;
        private readonly TextBox _ageBox, _lengthBox, _setbackBox;
        private readonly RadioButton _anywhere, _inZone, _alongLine;
        private readonly ComboBox _zoneCombo;
        private readonly TextBlock _lineText, _resultText, _settingsLine;
        private readonly StackPanel _cards = new StackPanel();
        private readonly Button _placeButton;
        /// <summary>
        /// Set only by `DrawLine`, and only when at least two points were picked; otherwise it is
        /// null. `Optimize` refuses to run in along-line mode while this is null.
        /// </summary>
        private List<PointXY> _line;
        /// <summary>
        /// The ranked result of the last successful optimization, with index 0 the best. It is null
        /// until the first run finishes.
        /// </summary>
        private List<WindbreakOption> _options;
        /// <summary>
        /// Index into `_options` of the card the user picked, or -1 for none. Each new optimization
        /// result resets it.
        /// </summary>
        private int _chosen = -1;
        /// <summary>
        /// Red plus orange rows in the baseline run, e.g. 3 red and 2 orange give 5. It only drives
        /// the opening verdict.
        /// </summary>
        private readonly int _atRisk;

        public WindbreakOptimizerWindow(WindRiskRun before, Action<WindRiskRun> onPlaced)
            : base("Windbreak optimizer", 260, 160, CzDialogSize.Large)
        {
            _before = before;
            _onPlaced = onPlaced;
            // Scene state is read once here for the species library, the preferred windbreak
            // species and the site zones.
            var state = TestScene.SceneState.Current;
            _atRisk = before.Rows.Count(r => r.Class == WindRiskClass.Red || r.Class == WindRiskClass.Orange);

            // ---------- Settings ----------
            var settings = new StackPanel();
            settings.Children.Add(CzText.Hint("Hedge lines are tried along the upwind edge of the directions that put the most trees at risk, for each species you tick; each one is rated with the shelter and wind risk engines.", false));
            _speciesList = new ListBox { MaxHeight = 170, Margin = new Thickness(0, 8, 0, 0) };
            var preferred = state.WindbreakSpeciesId;
            // Only species passing `IsHedgeCandidate` are offered, sorted by common name. Each
            // checkbox keeps its species in `Tag`, which `Species()` casts back.
            foreach (var s in state.Library.Species.Values.Where(IsHedgeCandidate).OrderBy(s => s.CommonName))
            {
                var cb = new CheckBox
                {
                    Content = s.CommonName + (string.IsNullOrEmpty(s.Variety) ? string.Empty : " (" + s.Variety + ")"),
                    Tag = s,
                    IsChecked = s.Id == preferred
                };
                // `Click` fires on every toggle, so the summary line follows both ticking and
                // unticking.
                cb.Click += (o, e) => UpdateSettingsLine();
                _speciesList.Items.Add(cb);
            }
            settings.Children.Add(CzGroup.Create("Candidate hedge species", _speciesList));

            var form = CzFormGrid.Create();
            // The default texts equal the fallbacks later passed to `Num`. An empty, unparsable or
            // non-positive entry therefore behaves like the default.
            _ageBox = CzFormGrid.AddNumericRow(form, "Rate the hedge at age", "years", "5");
            _lengthBox = CzFormGrid.AddNumericRow(form, "Longest hedge", "m", "150");
            _setbackBox = CzFormGrid.AddNumericRow(form, "Gap to the outer crowns", "m", "3");
            foreach (var box in new[] { _ageBox, _lengthBox, _setbackBox })
            {
                // The summary refreshes when the user leaves a box, not on every keystroke.
                box.LostFocus += (o, e) => UpdateSettingsLine();
            }
            settings.Children.Add(form);

            var allowedPanel = new StackPanel();
            _anywhere = new RadioButton { Content = "Anywhere along the upwind edges", IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
            _inZone = new RadioButton { Content = "Only inside a site zone outline", Margin = new Thickness(0, 2, 0, 2) };
            _zoneCombo = new ComboBox { Margin = new Thickness(20, 0, 0, 4) };
            // Only zones with a boundary are listed, because `Optimize` uses the zone's `Boundary`
            // as the allowed area.
            foreach (var z in state.Zones.Where(z => z.HasBoundary))
            {
                _zoneCombo.Items.Add(new ComboBoxItem { Content = z.Name, Tag = z });
            }
            // Without any bounded zone the in-zone option cannot be selected.
            if (_zoneCombo.Items.Count > 0) { _zoneCombo.SelectedIndex = 0; }
            else { _inZone.IsEnabled = false; }
            // A host named "App" draws on a map; any other host draws in the model.
            _alongLine = new RadioButton { Content = WelroViaHost.Current?.Name == "App" ? "Along a line I draw on the map" : "Along a line I draw in the model", Margin = new Thickness(0, 2, 0, 2) };
            foreach (var rb in new[] { _anywhere, _inZone, _alongLine })
            {
                // `Checked` fires only for the newly selected button. That is enough, because
                // `UpdateSettingsLine` reads all three.
                rb.Checked += (o, e) => UpdateSettingsLine();
            }
            var drawLine = CzButtons.Secondary("Draw the line...");
            drawLine.HorizontalAlignment = HorizontalAlignment.Left;
            drawLine.Margin = new Thickness(20, 0, 0, 2);
            drawLine.Click += (s, e) => DrawLine();
            _lineText = CzText.Hint("No line drawn yet (plan view: click points, Esc to finish).", false);
            _lineText.Margin = new Thickness(20, 0, 0, 0);
            foreach (var item in new UIElement[] { _anywhere, _inZone, _zoneCombo, _alongLine, drawLine, _lineText })
            {
                allowedPanel.Children.Add(item);
            }
            settings.Children.Add(CzGroup.Create("Where hedges may go", allowedPanel));

            var findButton = CzButtons.Secondary("Find the best windbreaks");
            findButton.HorizontalAlignment = HorizontalAlignment.Left;
            findButton.Margin = new Thickness(0, 10, 0, 0);
            findButton.Click += (s, e) => Optimize();
            settings.Children.Add(findButton);

            // ---------- Results header ----------
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            // "Change" jumps back to the Settings tab so the user can adjust and run again.
            var change = CzButtons.AppGhost("Change");
            change.Click += (s, e) => SelectTab(1);
            DockPanel.SetDock(change, Dock.Right);
            head.Children.Add(change);
            _settingsLine = CzText.Hint(string.Empty);
            _settingsLine.VerticalAlignment = VerticalAlignment.Center;
            head.Children.Add(_settingsLine);
            // The summary area stacks the settings header, then the option cards, then the
            // post-placement result text.
            AddSummary(head, 4);
            AddSummary(_cards, 4);
            _resultText = CzText.Body(string.Empty, true);
            AddSummary(_resultText, 8);
            AddTab("Settings", settings);

            // ---------- Buttons ----------
            _placeButton = CzButtons.Primary("Place this hedge");
            _placeButton.IsEnabled = false;
            _placeButton.Click += (s, e) => Place();
            var close = CzButtons.Secondary("Close");
            close.Click += (s, e) => Close();
            AddButtonRow(_placeButton, close);
            // Closing the window clears any dashed hedge preview left on the host.
            Closed += (s, e) => Preview(null);

            UpdateSettingsLine();
            SetVerdict(new CzVerdictInfo(
                _atRisk > 0 ? CzVerdictKind.Warn : CzVerdictKind.Ok,
                _atRisk > 0
                    ? $"{_atRisk} trees are at risk today: find the windbreak that saves most"
                    : "No tree is at risk: a windbreak is optional",
                "Each option is tried with the real shelter and wind risk engines, then ranked by trees saved."));
            // If the preferred species was pre-ticked, the cards already say a search is coming,
            // because `Loaded` starts one.
            ShowEmpty(Species().Count == 0 ? "Tick the candidate hedge species in Settings, then Find the best windbreaks." : "Looking for the best windbreaks...");

            // Runs after the window is shown, so the tab control exists for `SelectTab`. It
            // searches immediately when a species is ticked and otherwise opens Settings.
            Loaded += (s, e) =>
            {
                if (Species().Count > 0) { Optimize(); }
                else { SelectTab(1); }
            };
        }

        /// <summary>
        /// Does nothing when no tab control is found yet or the index is beyond the tab count.
        /// </summary>
        private void SelectTab(int index)
        {
            var tabs = FindTabs(this);
            if (tabs != null && tabs.Items.Count > index)
            {
                tabs.SelectedIndex = index;
            }
        }

        /// <summary>
        /// Depth-first walk of the visual tree that returns the first `TabControl`, counting the
        /// root itself.
        /// </summary>
        private static TabControl FindTabs(DependencyObject root)
        {
            if (root == null) { return null; }
            if (root is TabControl t) { return t; }
            for (int i = 0, count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i < count; i++)
            {
                var found = FindTabs(System.Windows.Media.VisualTreeHelper.GetChild(root, i));
                if (found != null) { return found; }
            }
            return null;
        }

        /// <summary>
        /// Keeps the list order, so species come back sorted by common name.
        /// </summary>
        private List<PlantSpeciesData> Species() => _speciesList.Items.OfType<CheckBox>()
            .Where(c => c.IsChecked == true).Select(c => (PlantSpeciesData)c.Tag).ToList();

        /// <summary>
        /// Example: two ticked species show as their names joined by a comma, and five show as "5
        /// species". Values come through `Num`, so the line shows what a search would actually use.
        /// </summary>
        private void UpdateSettingsLine()
        {
            var species = Species();
            string speciesText = species.Count == 0 ? "no species ticked"
                : species.Count <= 2 ? string.Join(", ", species.Select(s => s.CommonName))
                : $"{species.Count} species";
            string allowed = _alongLine.IsChecked == true ? "along your line"
                : _inZone.IsChecked == true ? "inside " + (((_zoneCombo.SelectedItem as ComboBoxItem)?.Content) ?? "a zone")
                : "upwind edges";
            _settingsLine.Text = string.Format(CultureInfo.InvariantCulture,
                "{0} · rated at {1:0} years · up to {2:0} m · {3:0.#} m from the crowns · {4}",
                speciesText, Num(_ageBox, 5), Num(_lengthBox, 150), Num(_setbackBox, 3), allowed);
        }

        /// <summary>
        /// Case-insensitive substring test on `Type`. A null or empty type also counts as a
        /// candidate, so untyped species are not hidden.
        /// </summary>
        private static bool IsHedgeCandidate(PlantSpeciesData s)
        {
            var kind = (s.Type ?? string.Empty).ToLowerInvariant();
            return kind.Contains("tree") || kind.Contains("shrub") || kind.Contains("hedge") || kind.Contains("conifer") || kind.Contains("palm") || kind.Length == 0;
        }

        /// <summary>
        /// A comma is turned into a dot before invariant parsing, so "2,5" gives 2.5, and "1,500"
        /// likewise gives 1.5. Zero, negative or unparsable text yields `fallback`.
        /// </summary>
        private static double Num(TextBox box, double fallback) => double.TryParse((box.Text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && v > 0 ? v : fallback;

        /// <summary>
        /// Starts an interactive pick on the host. Both callbacks go through `Dispatcher.Invoke`,
        /// so the label and radio updates run on this window's thread.
        /// </summary>
        private void DrawLine()
        {
            var host = WelroViaHost.Current;
            _lineText.Text = host.Name == "App" ? "Click the points of the line on the map, double-click to finish..." : "Click the points of the line in the model, then press Esc...";
            host.PickLine("windbreak line", picked => Dispatcher.Invoke(() =>
            {
                // A null or one-point pick clears any earlier line rather than keeping it.
                _line = picked != null && picked.Count >= 2 ? picked : null;
                _lineText.Text = _line == null ? "No line (needs at least 2 points)." : $"Line of {_line.Count} points, {Length(_line):0} m.";
                // A valid line switches the mode to along-line, which in turn refreshes the
                // summary through the `Checked` handler.
                if (_line != null) { _alongLine.IsChecked = true; }
                UpdateSettingsLine();
            }), ex => Dispatcher.Invoke(() => _lineText.Text = "Could not pick the line (use a plan view): " + ex.Message));
        }

        /// <summary>
        /// Sums the straight segment lengths of the polyline, e.g. (0,0), (3,4), (3,10) gives 5 + 6
        /// = 11. It is called only with two or more points.
        /// </summary>
        private static double Length(List<PointXY> path) => Enumerable.Range(1, path.Count - 1).Sum(
            i => Math.Sqrt((path[i].X - path[i - 1].X) * (path[i].X - path[i - 1].X) + (path[i].Y - path[i - 1].Y) * (path[i].Y - path[i - 1].Y)));

        /// <summary>
        /// Replaces all cards with a single hint, used for waiting, empty and error states.
        /// </summary>
        private void ShowEmpty(string text)
        {
            _cards.Children.Clear();
            var t = CzText.Hint(text);
            t.Margin = new Thickness(0, 16, 0, 16);
            _cards.Children.Add(t);
        }

        /// <summary>
        /// Validates the settings, builds the search and runs the optimizer off the UI thread. On
        /// success it shows the best option in the verdict, renders the cards and selects option 1.
        /// </summary>
        private void Optimize()
        {
            var species = Species();
            if (species.Count == 0)
            {
                StatusLabel.Text = "Tick at least one candidate species.";
                SelectTab(1);
                return;
            }
            var search = new WindbreakSearch
            {
                Species = species,
                AgeYears = Num(_ageBox, 5),
                MaxLengthM = Num(_lengthBox, 150),
                SetbackM = Num(_setbackBox, 3)
            };
            // In zone mode with no zone selected, the search gets no area limit.
            if (_inZone.IsChecked == true)
            {
                var zone = (_zoneCombo.SelectedItem as ComboBoxItem)?.Tag as SiteZone;
                if (zone != null) { search.AllowedAreas = new List<List<PointXY>> { zone.Boundary }; }
            }
            if (_alongLine.IsChecked == true)
            {
                if (_line == null)
                {
                    StatusLabel.Text = "Draw the line first.";
                    SelectTab(1);
                    return;
                }
                search.AllowedLine = _line;
            }
            // The summary is refreshed here because values typed into a still-focused box have not
            // yet triggered `LostFocus`.
            UpdateSettingsLine();
            SelectTab(0);
            // Trees, barriers, climate and the baseline are gathered on the calling thread before
            // the task starts. The background work uses only these locals and `search`.
            var trees = WindAnalysisService.BuildTrees();
            var barriers = WindAnalysisService.BuildBarriers();
            var climate = WindAnalysisService.Current;
            var before = _before;
            ShowEmpty("Trying hedge positions...");
            StatusLabel.Text = string.Empty;
            // `ContinueWith` runs whether or not the task faulted. Everything it touches on the
            // window is marshalled through the dispatcher.
            Task.Run(() => WindbreakOptimizer.Optimize(trees, barriers, climate, before, search, null)).ContinueWith(t =>
            {
                Dispatcher.Invoke(() =>
                {
                    // On failure `_options` and `_chosen` are left as they were, and only the card
                    // area shows the error.
                    if (t.IsFaulted)
                    {
                        ShowEmpty("The optimizer failed: " + t.Exception?.GetBaseException().Message);
                        return;
                    }
                    // A new result invalidates any earlier selection, so placing is disabled until
                    // `Choose` runs.
                    _options = t.Result;
                    _chosen = -1;
                    _placeButton.IsEnabled = false;
                    if (_options.Count == 0)
                    {
                        ShowEmpty("No hedge position removes a red or orange tree (no tree at risk, the hedge is too low at that age, or the allowed area is not upwind of them).");
                        return;
                    }
                    // Example: red 4 and orange 3 before, red 1 and orange 1 after, gives "Trees
                    // at risk 7 → 2 (red 4 → 1)".
                    var best = _options[0];
                    SetVerdict(new CzVerdictInfo(
                        CzVerdictKind.Ok,
                        string.Format(CultureInfo.InvariantCulture, "A {0:0} m {1} hedge on the {2} edge protects {3} trees",
                            best.LengthM, best.Species.CommonName, Edge(best.Sector), best.AtRiskRemoved),
                        $"Trees at risk {best.RedBefore + best.OrangeBefore} → {best.RedAfter + best.OrangeAfter} (red {best.RedBefore} → {best.RedAfter}). Choose an option to see it on the map, then place it."));
                    RenderCards();
                    // Selecting the best option right away also starts its preview and enables
                    // placing.
                    Choose(0);
                });
            });
        }

        private static string Edge(int sector) => WindClimate.SectorName(sector);

        /// <summary>
        /// Rebuilds every card from scratch. `Choose` calls it again so the chosen card gets the
        /// thicker canopy-coloured border.
        /// </summary>
        private void RenderCards()
        {
            _cards.Children.Clear();
            // Bars are scaled against the largest saving, floored at 1 to avoid dividing by zero.
            // With savings 6 and 3, the bars fill 1.0 and 0.5.
            int maxSaved = Math.Max(1, _options.Max(o => o.AtRiskRemoved));
            for (int i = 0; i < _options.Count; i++)
            {
                var o = _options[i];
                // A per-iteration copy, so each card's click handler captures its own index rather
                // than the loop variable.
                int index = i;
                var card = new Border
                {
                    CornerRadius = new CornerRadius(12),
                    BorderThickness = new Thickness(i == _chosen ? 2 : 1),
                    Padding = new Thickness(14, 10, 14, 10),
                    Margin = new Thickness(0, 0, 0, 8),
                    Cursor = Cursors.Hand
                };
                card.SetResourceReference(Border.BorderBrushProperty, i == _chosen ? "CZ.Brush.Canopy600" : "CZ.Brush.Border");
                card.SetResourceReference(Border.BackgroundProperty, i == _chosen ? "CZ.Brush.Canopy50" : "CZ.Brush.Surface");
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });

                var rank = new TextBlock { Text = o.Rank.ToString(CultureInfo.InvariantCulture), FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                var rankCircle = new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(16), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, Child = rank };
                // Only the first card, the best option, gets the filled rank circle with white
                // text.
                rankCircle.SetResourceReference(Border.BackgroundProperty, i == 0 ? "CZ.Brush.Canopy600" : "CZ.Brush.SurfaceSunken");
                if (i == 0) { rank.Foreground = Brushes.White; }
                grid.Children.Add(rankCircle);

                var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                text.Children.Add(new TextBlock { Text = o.Species.CommonName + (i == 0 ? "  ·  best" : string.Empty), FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                var line = new TextBlock { FontSize = 12.5, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap };
                line.Text = string.Format(CultureInfo.InvariantCulture, "{0} edge · {1:0} m · {2} plants · {3:0.#} m high at {4:0} years",
                    Edge(o.Sector), o.LengthM, o.Plants.Count, o.HeightM, o.AgeYears) + Shift(i);
                line.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
                text.Children.Add(line);
                text.Children.Add(new TextBlock { FontSize = 12.5, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap,
                    Text = string.Format(CultureInfo.InvariantCulture, "Red {0} → {1} · orange {2} → {3}", o.RedBefore, o.RedAfter, o.OrangeBefore, o.OrangeAfter)
                        + (o.Worsened > 0 ? $" · {o.Worsened} worse" : string.Empty) });
                Grid.SetColumn(text, 1);
                grid.Children.Add(text);

                var savings = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
                var saved = new TextBlock { Text = "−" + o.AtRiskRemoved.ToString(CultureInfo.InvariantCulture), FontSize = 22, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Right };
                saved.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.Canopy700");
                savings.Children.Add(saved);
                var sub = new TextBlock { Text = "trees at risk", FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right };
                sub.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
                savings.Children.Add(sub);
                var bar = Bar((double)o.AtRiskRemoved / maxSaved);
                bar.Margin = new Thickness(0, 6, 0, 0);
                savings.Children.Add(bar);
                Grid.SetColumn(savings, 2);
                grid.Children.Add(savings);

                card.Child = grid;
                card.MouseLeftButtonUp += (s, e) => Choose(index);
                _cards.Children.Add(card);
            }
        }

        /// <summary>
        /// Describes how far option `i` sits from the first earlier option in the same sector whose
        /// paths both have two or more points. Midpoints are taken between path ends. Their offset
        /// is projected onto the earlier path's end-to-end direction, and the absolute value is
        /// used. Example: earlier path (0,0)→(10,0) has midpoint (5,0); a midpoint at (17,3) gives
        /// |12·10 + 3·0| / 10 = 12, so the note reads "12 m along from option …".
        /// </summary>
        private string Shift(int i)
        {
            PointXY Mid(WindbreakOption x) => new PointXY(
                (x.Path[0].X + x.Path[x.Path.Count - 1].X) / 2, (x.Path[0].Y + x.Path[x.Path.Count - 1].Y) / 2);
            var o = _options[i];
            for (int j = 0; j < i; j++)
            {
                var earlier = _options[j];
                if (earlier.Sector != o.Sector || earlier.Path.Count < 2 || o.Path.Count < 2) { continue; }
                var ux = earlier.Path[earlier.Path.Count - 1].X - earlier.Path[0].X;
                var uy = earlier.Path[earlier.Path.Count - 1].Y - earlier.Path[0].Y;
                double len = Math.Sqrt(ux * ux + uy * uy);
                // Skips an earlier path whose ends coincide, since it has no direction to project
                // onto.
                if (len < 1e-6) { continue; }
                var a = Mid(o);
                var b = Mid(earlier);
                double along = Math.Abs(((a.X - b.X) * ux + (a.Y - b.Y) * uy) / len);
                // Under 1 m apart with a different species, the earlier option is effectively the
                // same hedge in another plant, so no note is added.
                if (!string.Equals(o.Species.Id, earlier.Species.Id, StringComparison.Ordinal) && along < 1) { return string.Empty; }
                return along < 1 ? $" · same place as option {earlier.Rank}"
                    : string.Format(CultureInfo.InvariantCulture, " · {0:0} m along from option {1}", along, earlier.Rank);
            }
            return string.Empty;
        }

        /// <summary>
        /// A sunken track with a canopy fill. `share` is clamped to 0..1 and the fill is at least 6
        /// wide, so a zero saving still shows a stub. The width is set in `SizeChanged` because
        /// `ActualWidth` is known only after layout.
        /// </summary>
        private static FrameworkElement Bar(double share)
        {
            var track = new Grid { Height = 6 };
            var safe = new Border { CornerRadius = new CornerRadius(3) };
            safe.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.SurfaceSunken");
            track.Children.Add(safe);
            var fill = new Border { CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left };
            fill.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Canopy600");
            track.SizeChanged += (s, e) => fill.Width = Math.Max(6, track.ActualWidth * Math.Max(0, Math.Min(1, share)));
            track.Children.Add(fill);
            return track;
        }

        /// <summary>
        /// Ignores indexes that do not point into `_options`. On a valid index it records the
        /// choice, enables placing, redraws the highlight and previews the option.
        /// </summary>
        private void Choose(int index)
        {
            if (_options == null || index < 0 || index >= _options.Count) { return; }
            _chosen = index;
            _placeButton.IsEnabled = true;
            RenderCards();
            var o = _options[index];
            Preview(o);
            // The status wording depends on whether the host can show a preview.
            StatusLabel.Text = WelroViaHost.Current is IWelroViaPreviewHost
                ? $"Option {o.Rank} is shown on the map (dashed). Place it, or choose another."
                : $"Option {o.Rank} chosen. Place it, or choose another.";
        }

        /// <summary>
        /// Passing null clears the preview by sending nulls. Hosts without preview support are
        /// skipped. Exceptions thrown by the preview are caught and dropped, so a failed preview
        /// never blocks choosing.
        /// </summary>
        private static void Preview(WindbreakOption o)
        {
            var p = WelroViaHost.Current as IWelroViaPreviewHost;
            if (p == null) { return; }
            try { p.PreviewHedge(o?.Path, o?.Plants, o == null ? null : o.Rank + ". " + o.Species.CommonName + " · −" + o.AtRiskRemoved); }
            catch (Exception) { }
        }

        /// <summary>
        /// Places the chosen option as a single-row hedge. The button stays disabled afterwards and
        /// is re-enabled only when placing or the follow-up analysis fails.
        /// </summary>
        private void Place()
        {
            if (_options == null || _chosen < 0 || _chosen >= _options.Count) { return; }
            var o = _options[_chosen];
            _placeButton.IsEnabled = false;
            StatusLabel.Text = "Placing the hedge...";
            var host = WelroViaHost.Current;
            var definition = new HedgeRowDefinition
            {
                HedgeId = Guid.NewGuid().ToString("N"),
                Name = "Windbreak " + Edge(o.Sector),
                Path = o.Path.ToList(),
                SpeciesId = o.Species.Id,
                AgeAtPlantingYears = o.AgeYears,
                SpacingMeters = o.SpacingM,
                Rows = 1,
                RowSpacingMeters = 1,
                Fit = HedgeFitMode.FitEvenly,
                ZMeters = TestScene.SceneState.Current.Instances.Select(i => i.ZMeters).DefaultIfEmpty(0).Average()
            };
            // The plant positions are computed from the same definition fields that are handed to
            // the host.
            var layout = HedgeRowLayout.Compute(definition.Path, definition.SpacingMeters, definition.Rows,
                definition.RowSpacingMeters, definition.Staggered, definition.StartOffsetMeters,
                definition.EndOffsetMeters, definition.Fit, 600);
            // The dashed preview is cleared before the real hedge appears.
            Preview(null);
            // One failure handler serves both the placement and the re-analysis, so either failure
            // reports its message and allows retrying.
            Action<Exception> failed = ex => Dispatcher.Invoke(() => { StatusLabel.Text = "Placing failed: " + ex.Message; _placeButton.IsEnabled = true; });
            host.PlaceHedgeRow(definition, o.Species, layout, newIds =>
            {
                // After the host reports the new element ids, wind analysis is rerun through the
                // host.
                host.Run(() =>
                {
                    var after = WindAnalysisService.Run();
                    // Compares only rows that are not the new hedge plants and that the option
                    // predicted a class for. This keeps actual and predicted counts over the same
                    // trees.
                    var existing = after.Rows.Where(r => !newIds.Contains(r.Id) && o.ClassesAfter.ContainsKey(r.Id)).ToList();
                    int red = existing.Count(r => r.Class == WindRiskClass.Red);
                    int orange = existing.Count(r => r.Class == WindRiskClass.Orange);
                    // Counts trees whose actual class equals the class the optimizer predicted for
                    // them.
                    int matches = existing.Count(r => o.ClassesAfter[r.Id] == r.Class);
                    Dispatcher.Invoke(() =>
                    {
                        _resultText.Text = $"Placed {layout.Points.Count} plants of {o.Species.CommonName}. Wind risk again: red {red} (predicted {o.RedAfter}), orange {orange} (predicted {o.OrangeAfter}); {matches} of {existing.Count} existing trees in the predicted class.";
                        StatusLabel.Text = host.Name == "App" ? "Hedge placed on the map." : "Hedge placed - edit it with Edit Hedge Rows.";
                        // The toast compares the option's baseline counts with the measured ones,
                        // not with its predicted counts.
                        CzToast.Show($"Windbreak placed: red {o.RedBefore} → {red}, orange {o.OrangeBefore} → {orange}", CzToastKind.Done, null, null);
                        // The caller receives the fresh run, which reflects the placed hedge.
                        _onPlaced?.Invoke(after);
                    });
                }, failed);
            }, failed);
        }
    }
}
