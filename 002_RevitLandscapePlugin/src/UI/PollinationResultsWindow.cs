/*
 * Shows the results of a wind pollination run and lets the user compare pollinizer placement
 * scenarios, preview one and apply it by converting existing trees. The displayed run is held in
 * _run and replaced by Rerun and ApplyPreset. Both do their work inside a WelroViaHost.Current.Run
 * callback and return to the UI thread with Dispatcher.Invoke before calling Populate. Comparison
 * runs on a Task and stores its results in _outcomes; selecting a row sets _shown, which ExportMap
 * and ApplyPreset then use. Closing the window calls Revert, which invokes the model's Close
 * callback at most once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Pollination;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.TestScene;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI
{
    public sealed partial class PollinationResultsWindow : CzResultsSheet
    {
        /// <summary>
        /// The run whose results are displayed. It is not readonly because Rerun and ApplyPreset
        /// swap in a freshly computed run.
        /// </summary>
        private PollinationRun _run;
        /// <summary>
        /// Comes from an optional constructor argument and may be null, so every use goes through
        /// ?. and its Refresh, ShowRun and Close members are null-checked as well.
        /// </summary>
        private readonly ModelView _model;
        /// <summary>
        /// Set by Revert so that the model's Close callback is invoked only once.
        /// </summary>
        private bool _cleared;

        private readonly TextBlock _stats;
        private readonly TextBlock _warnings;
        private readonly TextBlock _notes;
        private readonly DataGrid _table;
        private readonly ComboBox _receiverCombo;
        private readonly ComboBox _maleCombo;
        private readonly TextBox _ratioBox;
        private readonly CheckBox _recommendedCheck;
        private readonly CheckBox _maturityCheck;
        private readonly TextBox _nBox;
        private readonly TextBox _mBox;
        private readonly TextBox _periodBox;
        private readonly TextBox _shiftBox;
        private readonly DataGrid _presetTable;
        private readonly Button _applyPresetButton;
        private readonly TextBlock _presetText;
        /// <summary>
        /// Results of the last comparison, in the same order as the rows of _presetTable so a row
        /// index selects its outcome. It is null before the first comparison and after a scenario
        /// has been applied.
        /// </summary>
        private List<PatternOutcome>? _outcomes;
        /// <summary>
        /// The scenario selected in the table. ExportMap maps its run instead of _run, and
        /// ApplyPreset converts the trees in its Changes.
        /// </summary>
        private PatternOutcome? _shown;

        /// <summary>
        /// Builds the sections top to bottom (stats, legend, maturity switch, warnings, notes,
        /// plant table, placement group, button row), then fills them once through Populate.
        /// </summary>
        public PollinationResultsWindow(PollinationRun run, ModelView? model = null)
            : base("Wind pollination results", 200, 200, CzDialogSize.Large)
        {
            _run = run;
            _model = model;
            // Hooking Closing means the model callback runs however the window is closed, not only
            // through the Close button.
            Closing += (s, e) => Revert();

            _stats = CzText.Body(string.Empty, bold: true);
            AddSection(_stats, 12);

            // The legend takes its colours from CoverageClasses.Hex, so they match the coloured
            // Coverage column in the plant table.
            AddSection(ClassTable.Legend((CoverageClasses.Hex(CoverageClass.Green), "Covered (CI 1 or more)"),
                (CoverageClasses.Hex(CoverageClass.Yellow), "0.5-1"), (CoverageClasses.Hex(CoverageClass.Orange), "0.25-0.5"),
                (CoverageClasses.Hex(CoverageClass.Red), "below 0.25"), ("#1e6fd9", "Pollen source (male / pollinizer)"),
                (CoverageClasses.Hex(CoverageClass.NotRated), "Not rated")), 8);
            // The initial state is read from the run's first note. With no notes, FirstOrDefault
            // gives null and ?? makes the box checked. If a first note exists but does not start
            // with the maturity text, the box starts unchecked.
            _maturityCheck = new CheckBox
            {
                Content = "Rate at maturity (orchard design - pollen comes from bearing trees)",
                IsChecked = run.Notes.FirstOrDefault()?.StartsWith("Rated with every tree at maturity") ?? true,
                Margin = new Thickness(0, 0, 0, 6)
            };
            // Both handlers are attached after IsChecked is set in the initializer, so building
            // the window does not trigger a re-run; any later toggle does.
            _maturityCheck.Checked += (s, e) => Rerun();
            _maturityCheck.Unchecked += (s, e) => Rerun();
            AddSection(_maturityCheck, 4);
            _warnings = CzText.Hint(string.Empty, true);
            _warnings.TextWrapping = TextWrapping.Wrap;
            AddSection(_warnings, 6);
            _notes = CzText.Hint(string.Empty);
            _notes.TextWrapping = TextWrapping.Wrap;
            AddSection(_notes, 8);

            _table = CzResultsTable.Create();
            _table.MaxHeight = 240;
            _table.AutoGenerateColumns = false;
            _table.Columns.Add(ClassTable.Text("Plant", "Plant"));
            _table.Columns.Add(ClassTable.Text("Species", "Species"));
            // This column shows the Class value with its background taken from the Hex value of
            // the same row.
            _table.Columns.Add(ClassTable.Colored("Coverage", "Class", "Hex"));
            _table.Columns.Add(ClassTable.Text("CI", "Ci", numeric: true));
            _table.Columns.Add(ClassTable.Text("Main source", "Source"));
            _table.Columns.Add(ClassTable.Text("Sources within r_max", "InRange", numeric: true));
            _table.Columns.Add(ClassTable.Text("Note", "Note"));
            AddSection(_table, 12);

            var form = CzFormGrid.Create();
            _receiverCombo = new ComboBox();
            // Changing the receiving variety rebuilds the pollinizer list that is compatible with
            // it.
            _receiverCombo.SelectionChanged += (s, e) => FillMales();
            CzFormGrid.AddControlRow(form, "Receiving variety", _receiverCombo);
            _maleCombo = new ComboBox();
            _maleCombo.SelectionChanged += (s, e) => UpdatePollinizerWords();
            CzFormGrid.AddControlRow(form, "Pollinizer to place", _maleCombo);
            // The default of 8 is the same fallback ComparePresets uses. FillMales may overwrite
            // it with the receiver model's RatioMin.
            _ratioBox = CzFormGrid.AddNumericRow(form, "At most 1 pollinizer per", "trees", "8");
            _recommendedCheck = new CheckBox { Content = "Calculated: add pollinizers up to the recommended ratio (spread evenly)", IsChecked = true };
            CzFormGrid.AddControlRow(form, string.Empty, _recommendedCheck);
            _nBox = CzFormGrid.AddNumericRow(form, "Pattern: every Nth tree", "N", "3");
            _mBox = CzFormGrid.AddNumericRow(form, "in every Mth row", "M", "3");
            _periodBox = CzFormGrid.AddNumericRow(form, "Diagonal: 1 pollinizer in", "trees of a row", "9");
            _shiftBox = CzFormGrid.AddNumericRow(form, "shifted per row by", "trees", "3");
            var compare = CzButtons.Primary("Compare scenarios");
            compare.Click += (s, e) => ComparePresets();
            _applyPresetButton = CzButtons.Primary("Apply the selected scenario in the model");
            _applyPresetButton.IsEnabled = false;
            _applyPresetButton.Click += (s, e) => ApplyPreset();
            _presetTable = CzResultsTable.Create();
            _presetTable.MaxHeight = 200;
            _presetTable.AutoGenerateColumns = false;
            _presetTable.SelectionMode = DataGridSelectionMode.Single;
            // The unlabelled first column carries the star that ComparePresets puts on the best
            // scenario.
            _presetTable.Columns.Add(ClassTable.Text(string.Empty, "Best"));
            _presetTable.Columns.Add(ClassTable.Text("Scenario", "Name"));
            _presetTable.Columns.Add(ClassTable.Text("Pollinizers", "Males", numeric: true));
            _presetTable.Columns.Add(ClassTable.Text("Ratio", "Ratio"));
            _presetTable.Columns.Add(ClassTable.Text("Trees covered (CI >= 1)", "Covered", numeric: true));
            _presetTable.Columns.Add(ClassTable.Text("Lowest CI", "Min", numeric: true));
            _presetTable.Columns.Add(ClassTable.Text("Trees to change", "Changes", numeric: true));
            // Selecting a row previews that scenario through ShowPreset; it changes no trees.
            _presetTable.SelectionChanged += (s, e) => ShowPreset();
            _presetText = CzText.Hint(string.Empty);
            _presetText.TextWrapping = TextWrapping.Wrap;
            var presetBody = new StackPanel();
            presetBody.Children.Add(CzText.Hint(
                "Every scenario converts existing trees - nothing is moved. Calculated: pollinizers on the upwind edge of the bloom wind first, then where they raise the worst-covered trees most, until every tree is covered or the ratio limit is reached. Patterns: the fixed layouts nurseries plant. The best row (most trees covered within the ratio, then fewest pollinizers) is marked; select a row to colour the model and the coverage map, Apply converts the trees."));
            presetBody.Children.Add(form);
            var presetButtons = new WrapPanel { Margin = new Thickness(0, 6, 0, 6) };
            compare.Margin = new Thickness(0, 0, 8, 0);
            presetButtons.Children.Add(compare);
            presetButtons.Children.Add(_applyPresetButton);
            presetBody.Children.Add(presetButtons);
            presetBody.Children.Add(_presetTable);
            presetBody.Children.Add(_presetText);
            AddSection(CzGroup.Create("Pollinizer placement", presetBody), 12);

            var rerun = CzButtons.Secondary("Re-run");
            rerun.Click += (s, e) => Rerun();
            var map = CzButtons.Secondary("Coverage map");
            map.Click += (s, e) => ExportMap();
            var calendar = CzButtons.Secondary("Bloom calendar");
            // The calendar receives the species of the plants in the run held when the button is
            // clicked.
            calendar.Click += (s, e) => BloomCalendarWindow.ShowFor(_run.Plants.Select(p => p.Species), this);
            var exportCsv = CzButtons.Secondary("Export CSV");
            exportCsv.Click += (s, e) =>
            {
                // Unlike the map export, the CSV is written directly in the click handler on the
                // UI thread, without going through the host.
                var path = PollinationService.ExportCsv(_run, WindAnalysisService.NewOutputDirectory("PollinationCsv"));
                ClassTable.Open(path);
                StatusLabel.Text = "CSV exported: " + path;
            };
            var close = CzButtons.Primary("Close");
            close.Click += (s, e) => Close();
            AddButtonRow(rerun, map, calendar, exportCsv, close);

            // Called last, once every control field is assigned.
            Populate();
        }

        /// <summary>
        /// Does nothing when WelroViaHost.Current is null.
        /// </summary>
        public void SetOwnerToHostWindow()
        {
            WelroViaHost.Current?.OwnWindow(this);
        }

        /// <summary>
        /// Columns 2 and 3 are the Pollinizers and Ratio columns. They switch to male/female
        /// wording only when a species is selected and PollinationAnalyzer.IsMaleTree holds for it;
        /// an empty selection keeps the pollinizer wording.
        /// </summary>
        private void UpdatePollinizerWords()
        {
            var male = (_maleCombo.SelectedItem as ComboBoxItem)?.Tag as PlantSpeciesData;
            var malesOnly = male != null && PollinationAnalyzer.IsMaleTree(male);
            _presetTable.Columns[2].Header = malesOnly ? "Males" : "Pollinizers";
            _presetTable.Columns[3].Header = malesOnly ? "Male : female" : "Pollinizer : main";
        }

        /// <summary>
        /// Rebuilds the pollinizer choices from PollinationService.CompatibleSourceSpecies for the
        /// selected receiver. Each item's Tag holds the species object that ComparePresets and
        /// ApplyPreset read back.
        /// </summary>
        private void FillMales()
        {
            _maleCombo.Items.Clear();
            var receiver = (_receiverCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            // With no receiver selected, the pollinizer list is left empty.
            if (receiver == null) return;
            foreach (var s in PollinationService.CompatibleSourceSpecies(receiver))
            {
                _maleCombo.Items.Add(new ComboBoxItem { Content = s.CommonName, Tag = s });
            }
            // The first compatible species is picked automatically. If there is none, the
            // placement hint explains how to define a pollinizer in the Plant Library.
            if (_maleCombo.Items.Count > 0) _maleCombo.SelectedIndex = 0;
            else _presetText.Text = "No pollinizer for this variety in the Plant Library. In the Plant Library, Pollination > Needs a pollinizer?: for separate male and female trees duplicate the species and set it male; for another variety (olive) tick its pollinizer varieties. Save, then re-run.";
            UpdatePollinizerWords();
            // The ratio box is prefilled only when the receiver has a model with a RatioMin.
            // Formatting with "0.#" and the invariant culture gives, for example, "8" for 8.0 and
            // "7.5" for 7.5, which the invariant parse in ComparePresets reads back.
            if (_run.Models.TryGetValue(receiver, out var model) && model.RatioMin.HasValue)
                _ratioBox.Text = model.RatioMin.Value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the checkbox on the UI thread before handing off, because the host callback must
        /// not touch controls. Every control update inside it goes through Dispatcher.Invoke.
        /// </summary>
        private void Rerun()
        {
            StatusLabel.Text = "Re-running...";
            var atMaturity = _maturityCheck.IsChecked == true;
            WelroViaHost.Current.Run(() =>
            {
                var run = PollinationService.Run(atMaturity);
                _run = run;
                // Refresh receives the run typed as object. A failure only sets the status text
                // and does not stop Populate below.
                _model?.Refresh?.Invoke((object)run, ex => Dispatcher.Invoke(() => StatusLabel.Text = "Could not update the plants: " + ex.Message));
                Dispatcher.Invoke(() =>
                {
                    Populate();
                    StatusLabel.Text = "Re-run complete.";
                });
            }, ex => Dispatcher.Invoke(() => StatusLabel.Text = "Re-run failed: " + ex.Message));
        }

        /// <summary>
        /// Maps the previewed scenario if one is selected, otherwise the current run. The species
        /// comes from the receiver combo and may be null; a null path from the export is reported
        /// as having no receiving species.
        /// </summary>
        private void ExportMap()
        {
            StatusLabel.Text = "Computing the coverage map...";
            var run = _shown?.Run ?? _run;
            var species = (_receiverCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            WelroViaHost.Current.Run(() =>
            {
                var path = PollinationService.ExportCoverageMap(run, WindAnalysisService.NewOutputDirectory("Coverage"), species);
                if (path != null) ClassTable.Open(path);
                Dispatcher.Invoke(() => StatusLabel.Text = path == null ? "No receiving species to map." : "Saved: " + path);
            }, ex => Dispatcher.Invoke(() => StatusLabel.Text = "Export failed: " + ex.Message));
        }

        /// <summary>
        /// Parses an invariant integer and returns the fallback for text that does not parse or is
        /// below 1; for example "5" gives 5, while "0" and "abc" give the fallback.
        /// </summary>
        private static int Int(TextBox box, int fallback)
        {
            return int.TryParse(box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && v >= 1 ? v : fallback;
        }

        /// <summary>
        /// Validates the selections, reads every input on the UI thread, then runs
        /// PollinizerPatterns.CompareAll in the background and fills the scenario table with its
        /// outcomes.
        /// </summary>
        private void ComparePresets()
        {
            var receiver = (_receiverCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            var male = (_maleCombo.SelectedItem as ComboBoxItem)?.Tag as PlantSpeciesData;
            if (receiver == null || male == null)
            {
                _presetText.Text = "Choose the receiving variety and a pollinizer first.";
                return;
            }
            // An unparsable ratio or one below 1 falls back to 8; for example "0.5" gives 8.
            if (!double.TryParse(_ratioBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var ratio) || ratio < 1)
                ratio = 8;
            var n = Int(_nBox, 3);
            var m = Int(_mBox, 3);
            var period = Int(_periodBox, 9);
            var shift = Int(_shiftBox, 3);
            var fill = _recommendedCheck.IsChecked == true;
            // The run and climate are captured into locals so that the background task reads no
            // fields or controls.
            var run = _run;
            var climate = WindAnalysisService.Current;
            StatusLabel.Text = "Comparing the scenarios...";
            Task.Run(() => PollinizerPatterns.CompareAll(run, receiver, male, climate, n, m, period, shift, ratio, fill))
                .ContinueWith(t => Dispatcher.Invoke(() =>
                {
                    // t.Exception is an AggregateException, and GetBaseException extracts the
                    // inner error for the message.
                    if (t.IsFaulted) { StatusLabel.Text = "Comparing failed: " + t.Exception?.GetBaseException().Message; return; }
                    _outcomes = t.Result;
                    // Each row is a dictionary keyed by the binding names of the preset columns. A
                    // CoveredShare of 0.8 shows as "80 %" and a MinCi of 0.5 as "0.50".
                    _presetTable.ItemsSource = _outcomes.Select(o => new Dictionary<string, string>
                    {
                        ["Best"] = o.Best ? "★ Best" : string.Empty,
                        ["Name"] = o.Name,
                        ["Males"] = o.Males.ToString(CultureInfo.InvariantCulture),
                        ["Ratio"] = o.RatioText,
                        ["Covered"] = (o.CoveredShare * 100).ToString("0", CultureInfo.InvariantCulture) + " %",
                        ["Min"] = o.MinCi.ToString("0.00", CultureInfo.InvariantCulture),
                        ["Changes"] = o.Changes.Count.ToString(CultureInfo.InvariantCulture)
                    }).ToList();
                    // Notes from all scenarios are merged, duplicates removed and one note is
                    // shown per line.
                    _presetText.Text = string.Join("\n", _outcomes.SelectMany(o => o.Notes).Distinct());
                    var best = _outcomes.FirstOrDefault(o => o.Best);
                    StatusLabel.Text = _outcomes.Count + " scenarios compared" + (best != null ? "; best: " + best.Name : string.Empty) + ". Select one to see it on the model.";
                    // Selecting the best row raises SelectionChanged, so the best scenario is
                    // previewed without a click.
                    if (best != null) _presetTable.SelectedIndex = _outcomes.IndexOf(best);
                }));
        }

        /// <summary>
        /// An index outside _outcomes, such as -1 when the table is cleared, is ignored. Apply is
        /// enabled only for a scenario that has trees to change.
        /// </summary>
        private void ShowPreset()
        {
            var i = _presetTable.SelectedIndex;
            if (_outcomes == null || i < 0 || i >= _outcomes.Count) return;
            _shown = _outcomes[i];
            _applyPresetButton.IsEnabled = _shown.Changes.Count > 0;
            var run = _shown.Run;
            var name = _shown.Name;
            // Without a ShowRun callback the selection is still recorded in _shown, so the
            // coverage map and Apply still work.
            if (_model?.ShowRun == null)
            {
                StatusLabel.Text = "Selected: " + name + " (Coverage map draws this preset; the plants are unchanged).";
                return;
            }
            _model.ShowRun(run, ex => Dispatcher.Invoke(() => StatusLabel.Text = "Could not colour the model: " + ex.Message));
            StatusLabel.Text = "Showing: " + name + " (Coverage map draws this preset; the model is unchanged).";
        }

        /// <summary>
        /// Splits the selected scenario's changes by convertToMale. Those ids become the pollinizer
        /// species, and the rest become the receiving variety looked up in the scene library. Then
        /// it re-runs the analysis and resets the scenario state.
        /// </summary>
        private void ApplyPreset()
        {
            var preset = _shown;
            var pollinizer = (_maleCombo.SelectedItem as ComboBoxItem)?.Tag as PlantSpeciesData;
            var receiver = (_receiverCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            if (preset == null || pollinizer == null || receiver == null) return;
            var library = SceneState.Current.Library;
            // Returns silently when the receiving variety is not in the library, leaving the Apply
            // button enabled.
            if (!library.Contains(receiver)) return;
            var variety = library.Get(receiver);
            var atMaturity = _maturityCheck.IsChecked == true;
            // Disabled while converting. It is enabled again only by selecting a scenario with
            // changes in ShowPreset.
            _applyPresetButton.IsEnabled = false;
            StatusLabel.Text = "Converting " + preset.Changes.Count + " tree(s)...";
            var host = WelroViaHost.Current;
            var toMale = preset.Changes.Where(c => c.convertToMale).Select(c => c.id).ToList();
            var toReceiver = preset.Changes.Where(c => !c.convertToMale).Select(c => c.id).ToList();
            var changed = 0;
            var failures = new List<string>();
            Action<Exception> fail = ex => Dispatcher.Invoke(() => StatusLabel.Text = "Applying failed: " + ex.Message);
            // Shared by both ChangeSpecies calls: it adds up converted counts and collects failure
            // messages for the final status.
            Action<int, List<string>> onApplied = (n, f) =>
            {
                changed += n;
                failures.AddRange(f);
            };
            // Each ChangeSpecies call is made only when its id list is non-empty. The re-run below
            // is requested after both calls.
            if (toMale.Count > 0) host.ChangeSpecies(toMale, pollinizer, onApplied, fail);
            if (toReceiver.Count > 0) host.ChangeSpecies(toReceiver, variety, onApplied, fail);
            host.Run(() =>
            {
                var run = PollinationService.Run(atMaturity);
                _run = run;
                _model?.Refresh?.Invoke((object)run, ex => Dispatcher.Invoke(() => StatusLabel.Text = "Could not update the plants: " + ex.Message));
                Dispatcher.Invoke(() =>
                {
                    // The old outcomes describe the layout before conversion, so the selection,
                    // the results and the table rows are all discarded.
                    _shown = null;
                    _outcomes = null;
                    _presetTable.ItemsSource = null;
                    Populate();
                    // Only the first failure message is shown, next to the total number of
                    // failures.
                    StatusLabel.Text = preset.Name + ": " + changed + " tree(s) converted" + (failures.Count > 0 ? "; " + failures.Count + " failed: " + failures[0] : ".") + " Coverage re-computed.";
                });
            }, fail);
        }

        /// <summary>
        /// Can be called repeatedly; only the first call invokes the model's Close callback.
        /// </summary>
        private void Revert()
        {
            if (_cleared) return;
            _cleared = true;
            _model?.Close?.Invoke();
        }
    }
}
