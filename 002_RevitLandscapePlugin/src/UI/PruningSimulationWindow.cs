/*
 * Lets the user try a crown reduction and/or crown lift on a fixed set of tree instances, compare
 * wind risk before and after, and then commit the result. Simulate builds the tree and barrier
 * models and analyses them twice: once untouched, then again after applying the parsed action to
 * the selected trees. It fills the table and summary, and stores the action and per-tree
 * crew-hours in fields. Apply reads the stored action and hours, not the text boxes, so it records
 * the last simulation, and its button stays disabled until a simulation produces at least one row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Wind;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI {
    // Pruning actions for the selected trees. Each action reduces the crown and/or lifts it, records a
    // dated pruning action and a crew-hour task for the labour budget, then the wind risk is
    // re-computed so the effect of the pruned canopy shows on the map.
    public sealed class PruningSimulationWindow : CzAnalysisResultsWindow {
        /// <summary>
        /// Distinct instance ids, fixed at construction; Simulate and Apply both work on this list.
        /// </summary>
        readonly List<int> _ids;
        readonly Action<WindRiskRun> _onApplied;
        readonly TextBox _reductionBox, _liftBox, _dateBox;
        readonly DataGrid _table;
        readonly TextBlock _summary;
        readonly Button _applyButton;
        /// <summary>
        /// Replaced on every Simulate run and read by Apply, together with _simulatedAction; Apply
        /// copies both into locals first, so a later Simulate does not change work already handed
        /// to the host.
        /// </summary>
        Dictionary<int, double> _hours = new Dictionary<int, double>();
        PruningAction _simulatedAction;

        public PruningSimulationWindow(IEnumerable<int> instanceIds, Action<WindRiskRun> onApplied) : base("Pruning simulation", 280, 180, CzDialogSize.Large) {
            // Distinct drops duplicate ids, so each tree is analysed, charged hours and recorded
            // once.
            _ids = instanceIds.Distinct().ToList();
            _onApplied = onApplied;
            AddSection(CzText.Body(_ids.Count + " tree(s) selected. Crown reduction shrinks the crown's side area (width and depth, from the top); crown lift raises the lowest branches. The critical wind is re-computed with the shelter of the trees around."));
            var g = CzFormGrid.Create();
            _reductionBox = CzFormGrid.AddNumericRow(g, "Crown reduction", "% of area", "20");
            _liftBox = CzFormGrid.AddNumericRow(g, "Crown lift", "m", "0");
            // The default date is two weeks ahead, written in the same invariant yyyy-MM-dd form
            // that Action parses back.
            _dateBox = CzFormGrid.AddTextRow(g, "Pruning date", DateTime.Today.AddDays(14).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            AddSection(g);
            var simulateButton = CzButtons.Secondary("Simulate");
            simulateButton.HorizontalAlignment = HorizontalAlignment.Left;
            simulateButton.Click += (_, __) => Simulate();
            AddSection(simulateButton, 8);
            _table = CzResultsTable.Create();
            _table.MaxHeight = 260;
            _table.AutoGenerateColumns = false;
            _table.Columns.Add(ClassTable.Text("Plant", "Plant"));
            _table.Columns.Add(ClassTable.Colored("Before", "Before", "BeforeHex"));
            _table.Columns.Add(ClassTable.Colored("After", "After", "AfterHex"));
            _table.Columns.Add(ClassTable.Text("Critical wind before (m/s)", "CwsBefore", numeric: true));
            _table.Columns.Add(ClassTable.Text("after (m/s)", "CwsAfter", numeric: true));
            _table.Columns.Add(ClassTable.Text("Crew-hours", "Hours", numeric: true));
            _table.Columns.Add(ClassTable.Text("Hours from", "Basis"));
            AddSection(_table);
            _summary = CzText.Body(string.Empty);
            AddSection(_summary, 8);
            _applyButton = CzButtons.Primary("Apply - record the pruning and add the task");
            // Enabled only by Simulate, once the table has rows to commit.
            _applyButton.IsEnabled = false;
            _applyButton.Click += (_, __) => Apply();
            var closeButton = CzButtons.Secondary("Close");
            closeButton.Click += (_, __) => Close();
            AddButtonRow(_applyButton, closeButton);
        }

        /// <summary>
        /// Reads the boxes with the invariant culture; an unparsable number becomes 0 and an
        /// unparsable date falls back to today. Reduction is clamped to 0..90 and lift to at least
        /// 0, so "120" gives 90 and "-2" gives 0.
        /// </summary>
        PruningAction Action() {
            double.TryParse(_reductionBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var reduction);
            double.TryParse(_liftBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var lift);
            var date = DateTime.TryParse(_dateBox.Text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.Today;
            return new PruningAction {
                CrownReductionPercent = Math.Max(0, Math.Min(90, reduction)),
                CrownLiftM = Math.Max(0, lift),
                Date = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            };
        }

        void Simulate() {
            var action = Action();
            // With neither a reduction nor a lift there is nothing to simulate, so it stops before
            // building any models.
            if (action.CrownReductionPercent <= 0 && action.CrownLiftM <= 0) { StatusLabel.Text = "Enter a crown reduction or a crown lift."; return; }
            var selected = new HashSet<int>(_ids);
            // The tree models built here are changed in place by the loop below, so the "before"
            // analysis has to run first.
            var trees = WindAnalysisService.BuildTrees();
            var barriers = WindAnalysisService.BuildBarriers();
            var climate = WindAnalysisService.Current;
            var before = WindRiskAnalyzer.Analyze(trees, barriers, climate).Rows.Where(r => selected.Contains(r.Id)).ToDictionary(r => r.Id);
            _hours = new Dictionary<int, double>();
            _simulatedAction = action;
            var basis = new Dictionary<int, string>();
            foreach (var tree in trees.Where(t => selected.Contains(t.Id))) {
                var (perTree, source) = TreeOverrides.PruningHours(tree.Species, tree.State);
                // A crown reduction charges the full per-tree hours from PruningHours; a lift
                // alone charges half, e.g. 1.2 h becomes 0.6 h, and the basis text notes the
                // factor.
                _hours[tree.Id] = perTree * (action.CrownReductionPercent > 0 ? 1 : 0.5);
                basis[tree.Id] = source + (action.CrownReductionPercent > 0 ? string.Empty : ", lift only x 0.5");
                // Only the in-memory tree state is pruned, so the second analysis sees the reduced
                // crowns; nothing is written to the project until Apply.
                var (state, _, notes) = TreeOverrides.Apply(tree.State, null, new[] { action });
                tree.State = state;
                tree.OverrideNotes = tree.OverrideNotes.Concat(notes).ToList();
            }
            var after = WindRiskAnalyzer.Analyze(trees, barriers, climate).Rows.Where(r => selected.Contains(r.Id)).ToList();
            // Each row is a string dictionary whose keys match the binding names given to the
            // columns in the constructor.
            _table.ItemsSource = after.Select(r => new Dictionary<string, string> {
                ["Plant"] = r.Label,
                ["Before"] = WindRiskClasses.Label(before[r.Id].Class),
                ["BeforeHex"] = WindRiskClasses.Hex(before[r.Id].Class),
                ["After"] = WindRiskClasses.Label(r.Class),
                ["AfterHex"] = WindRiskClasses.Hex(r.Class),
                ["CwsBefore"] = before[r.Id].MinCws10.ToString("0.0", CultureInfo.InvariantCulture),
                ["CwsAfter"] = r.MinCws10.ToString("0.0", CultureInfo.InvariantCulture),
                ["Hours"] = _hours.TryGetValue(r.Id, out var hours) ? hours.ToString("0.0#", CultureInfo.InvariantCulture) : string.Empty,
                ["Basis"] = basis.TryGetValue(r.Id, out var bsrc) ? bsrc : string.Empty,
            }).ToList();
            // A lower class value is the safer one, so a tree counts as improved when its class
            // drops.
            var improved = after.Count(r => r.Class < before[r.Id].Class);
            _summary.Text = action.Describe + ": " + improved + " of " + after.Count + " tree(s) move to a safer class; "
                          + _hours.Values.Sum().ToString("0.#") + " crew-hours in total.";
            // Stays disabled when none of the selected ids produced an analysis row.
            _applyButton.IsEnabled = after.Count > 0;
        }

        /// <summary>
        /// Disables the button to block a second click while the work runs; the status label
        /// reports progress, success or failure.
        /// </summary>
        void Apply() {
            var action = _simulatedAction;
            var hours = _hours;
            var ids = _ids.ToList();
            _applyButton.IsEnabled = false;
            StatusLabel.Text = "Recording the pruning...";
            // The recording runs inside WelroViaHost.Current.Run, whose second callback reports a
            // failure; status changes and the callback go through Dispatcher.Invoke.
            WelroViaHost.Current.Run(() => {
                var data = TestScene.SceneState.Current.FieldData;
                foreach (var id in ids) {
                    // Each tree gets its own dated pruning record carrying its own crew-hours; an
                    // id missing from the hours map gets 0.
                    data.GetOrAdd(id).Pruning.Add(new PruningAction {
                        Date = action.Date,
                        CrownReductionPercent = action.CrownReductionPercent,
                        CrownLiftM = action.CrownLiftM,
                        CrewHours = hours.TryGetValue(id, out var h) ? h : 0,
                    });
                }
                // a scheduled task, so the labour budget counts the pruning run
                data.CareTasks.Add(new CareTask {
                    Name = "Pruning (" + action.Describe + ")",
                    Category = "pruning",
                    Date = action.Date,
                    InstanceIds = ids,
                    HoursPerTree = ids.ToDictionary(i => i.ToString(CultureInfo.InvariantCulture), i => hours.TryGetValue(i, out var h) ? h : 0.0),
                    Source = "pruning simulation (wind risk)",
                });
                // The wind analysis runs again once the pruning and task have been added, and this
                // run is what _onApplied receives.
                var run = WindAnalysisService.Run();
                // A failed save only sets the status text through its own callback; it does not
                // stop the success message and callback below.
                WelroViaHost.Current.SaveProject("Apply pruning", () => { }, ex => Dispatcher.Invoke(() => StatusLabel.Text = "Saving failed: " + ex.Message));
                Dispatcher.Invoke(() => {
                    StatusLabel.Text = "Pruning recorded on " + ids.Count + " tree(s); task added to the labour schedule for " + action.Date + " (" + hours.Values.Sum().ToString("0.#") + " crew-hours). The risk map shows the pruned trees.";
                    _onApplied?.Invoke(run);
                });
            }, ex => Dispatcher.Invoke(() => StatusLabel.Text = "Applying failed: " + ex.Message));
        }
    }
}
