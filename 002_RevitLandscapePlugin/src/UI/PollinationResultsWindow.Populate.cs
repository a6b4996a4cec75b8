using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using RevitLandscapePlugin.Core.Pollination;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI
{
    public sealed partial class PollinationResultsWindow : CzResultsSheet
    {
        /// <summary>
        /// Shows the current run: the coverage counts, the warnings and notes, one table row per
        /// tree and the receiving varieties to place pollinizers for. It runs from the constructor
        /// and again after every re-run or apply; the chosen variety is kept when it is still
        /// there.
        /// </summary>
        private void Populate()
        {
            var rows = _run.Rows;
            var labels = rows.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First().Label);
            // A pollen source is a tree that sheds pollen in some month of the run.
            var sources = new HashSet<int>(_run.SourceOutput.Keys.Select(k => k.SourceId));
            var rated = rows.Where(r => r.Class != CoverageClass.NotRated).ToList();
            int covered = rated.Count(r => r.Class == CoverageClass.Green);
            _stats.Text = rated.Count == 0
                ? $"No tree rated - {sources.Count} pollen source(s) among {rows.Count} tree(s)."
                : $"{covered} of {rated.Count} receiving trees covered (CI 1 or more), "
                  + $"{rated.Count(r => r.Class == CoverageClass.Red)} not covered; {sources.Count} pollen source(s); "
                  + $"lowest CI {rated.Min(r => r.CoverageIndex).ToString("0.00", CultureInfo.InvariantCulture)}.";
            _warnings.Text = string.Join("\n", _run.Warnings);
            _notes.Text = string.Join("\n", _run.Notes);

            // Worst covered first, then the sources, then the trees that are not rated.
            _table.ItemsSource = rows
                .OrderBy(r => r.Class == CoverageClass.NotRated)
                .ThenBy(r => !sources.Contains(r.Id))
                .ThenBy(r => r.CoverageIndex)
                .Select(r =>
                {
                    bool isRated = r.Class != CoverageClass.NotRated;
                    bool isSource = !isRated && sources.Contains(r.Id);
                    return new Dictionary<string, string>
                    {
                        ["Plant"] = r.Label,
                        ["Species"] = r.SpeciesName,
                        ["Class"] = isSource ? "Pollen source" : CoverageClasses.Label(r.Class),
                        ["Hex"] = isSource ? CoverageClasses.SourceHex : CoverageClasses.Hex(r.Class),
                        ["Ci"] = isRated ? r.CoverageIndex.ToString("0.00", CultureInfo.InvariantCulture) : string.Empty,
                        ["Source"] = r.NearestSourceId is int id
                            ? (labels.TryGetValue(id, out var label) ? label : "#" + id)
                              + (r.NearestSourceDistance is double d ? $" ({d.ToString("0.#", CultureInfo.InvariantCulture)} m)" : string.Empty)
                            : string.Empty,
                        ["InRange"] = isRated ? r.SourcesInRange.ToString(CultureInfo.InvariantCulture) : string.Empty,
                        ["Note"] = r.Note ?? string.Empty,
                    };
                }).ToList();

            var keep = (_receiverCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            _receiverCombo.Items.Clear();
            foreach (var model in _run.Models.Values.OrderBy(m => m.SpeciesName))
            {
                var item = new ComboBoxItem { Content = model.SpeciesName ?? model.SpeciesId, Tag = model.SpeciesId };
                _receiverCombo.Items.Add(item);
                if (model.SpeciesId == keep) _receiverCombo.SelectedItem = item;
            }
            if (_receiverCombo.SelectedItem == null && _receiverCombo.Items.Count > 0) _receiverCombo.SelectedIndex = 0;
        }
    }
}
