/*
 * Builds the wind risk sheet top to bottom: stats line, legend, windbreak hint, notes, a risk-only
 * filter, the per-tree table and the action row, then fills them all from the current run through
 * Populate. Every view reads the single `_run` field. Refresh swaps in runs sent back by the
 * optimizer and pruning windows. Rerun and the picture exports do their work through
 * `WelroViaHost.Current.Run` and send results back with `Dispatcher.Invoke`. Closing the window
 * hands the plants back to the model once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using RevitLandscapePlugin.Core.Wind;
using RevitLandscapePlugin.Services;
using System.Linq;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI;

/// <summary>The Wind risk results sheet: a verdict on the trees, a legend, the per tree table, actions.</summary>
public sealed class WindRiskResultsWindow : CzResultsSheet
{
    /// <summary>
    /// Not readonly: Refresh and Rerun replace it, and Populate and RefreshTable always read the
    /// latest value.
    /// </summary>
    private WindRiskRun _run;
    private readonly ModelView? _model;
    /// <summary>
    /// Set by Revert so the model's Close callback fires at most once, however many times Closing
    /// is raised.
    /// </summary>
    private bool _cleared;
    private readonly TextBlock _stats;
    private readonly TextBlock _notes;
    private readonly TextBlock _hint;
    private readonly DataGrid _table;
    private readonly CheckBox _problemsOnly;

    /// <summary>The hero verdict: how many trees can be damaged, with the dominant wind named.</summary>
    public static CzVerdictInfo Summarise(WindRiskRun run)
    {
        var red = run.Rows.Count(r => r.Class == WindRiskClass.Red);
        var orange = run.Rows.Count(r => r.Class == WindRiskClass.Orange);
        // Becomes an empty suffix when the run has no climate, so the headline simply ends after
        // "wind".
        var dominant = run.Climate != null ? " from the " + WindClimate.SectorName(run.Climate.DominantSector) : string.Empty;
        if (red > 0)
        {
            // For example, red 2 and orange 3 gives "2 trees can be damaged by a strong wind" with
            // the detail "3 more are at risk. A windbreak…".
            var also = orange > 0 ? $"{orange} more are at risk. " : string.Empty;
            return new CzVerdictInfo(CzVerdictKind.Warn, $"{red} tree{(red == 1 ? "" : "s")} can be damaged by a strong wind{dominant}", also + "A windbreak or lighter crowns protect them (buttons below).");
        }
        if (orange > 0)
        {
            // Reached only with no red trees: 1 orange reads "1 tree is at risk", 3 read "3 trees
            // are at risk".
            return new CzVerdictInfo(CzVerdictKind.Warn, $"{orange} tree{(orange == 1 ? " is" : "s are")} at risk in a strong wind{dominant}", "Shelter them or thin their crowns before they grow bigger.");
        }
        // Green and yellow trees alone still count as OK.
        return new CzVerdictInfo(CzVerdictKind.Ok, "Your trees stand the site's wind", "None is expected to break or fall in the design wind.");
    }

    public WindRiskResultsWindow(WindRiskRun run, ModelView? model = null)
        : base("Wind risk results", 200, 220, CzDialogSize.Large)
    {
        MapLayer = "wind";
        _run = run;
        _model = model;
        // Covers every way of closing, including the title-bar button, not just the Close button.
        Closing += (s, e) => Revert();

        _stats = CzText.Body(string.Empty, true);
        AddSection(_stats);

        // These thresholds are caption text only; each row's class comes from the run itself.
        AddSection(ClassTable.Legend(new[]
        {
            (WindRiskClasses.Hex(WindRiskClass.Green), "Safe (critical wind 1.3 x the design wind or more)"),
            (WindRiskClasses.Hex(WindRiskClass.Yellow), "Watch (1.1-1.3)"),
            (WindRiskClasses.Hex(WindRiskClass.Orange), "At risk (0.9-1.1)"),
            (WindRiskClasses.Hex(WindRiskClass.Red), "Likely damage (below 0.9, or hours above it)"),
        }), 8);

        _hint = CzText.Body(string.Empty, true);
        AddSection(_hint, 8);
        _notes = CzText.Hint(string.Empty, false);
        _notes.TextWrapping = TextWrapping.Wrap;
        AddSection(_notes, 8);

        _problemsOnly = new CheckBox { Content = "Show trees at risk only (orange and red)", Margin = new Thickness(0, 0, 0, 6) };
        _problemsOnly.Checked += (s, e) => RefreshTable();
        _problemsOnly.Unchecked += (s, e) => RefreshTable();
        AddSection(_problemsOnly, 4);

        _table = CzResultsTable.Create();
        _table.MaxHeight = 300;
        _table.AutoGenerateColumns = false;
        _table.Columns.Add(ClassTable.Text("Plant", "Plant"));
        _table.Columns.Add(ClassTable.Text("Species", "Species"));
        _table.Columns.Add(ClassTable.Colored("Risk", "Class", "Hex"));
        _table.Columns.Add(ClassTable.Text("Critical open wind (m/s)", "Cws", numeric: true));
        _table.Columns.Add(ClassTable.Text("From", "Dir"));
        _table.Columns.Add(ClassTable.Text("Shelter (%)", "Shelter", numeric: true));
        _table.Columns.Add(ClassTable.Text("x design wind", "Ratio", numeric: true));
        _table.Columns.Add(ClassTable.Text("h/yr above", "Hours", numeric: true));
        _table.Columns.Add(ClassTable.Text("Fails by", "Failure"));
        _table.Columns.Add(ClassTable.Text("Mode", "Mode"));
        _table.Columns.Add(ClassTable.Text("Measured", "Measured"));
        // Extended selection lets Simulate pruning collect several trees at once with Ctrl or
        // Shift.
        _table.SelectionMode = DataGridSelectionMode.Extended;
        // The reason tooltip on the whole row.
        var rowStyle = new Style(typeof(DataGridRow));
        // Reads the "Why" key that RefreshTable puts in each row dictionary.
        rowStyle.Setters.Add(new Setter(ToolTipProperty, new Binding("[Why]")));
        _table.RowStyle = rowStyle;
        AddSection(_table);

        var rerun = CzButtons.Secondary("Re-run");
        rerun.Click += (s, e) => Rerun();
        var shelterMap = CzButtons.Secondary("Shelter map");
        shelterMap.Click += (s, e) => ExportPicture(shelterMap: true);
        var riskPlan = CzButtons.Secondary("Risk plan");
        riskPlan.Click += (s, e) => ExportPicture(shelterMap: false);
        var optimizer = CzButtons.Secondary("Windbreak optimizer");
        // The optimizer gets the run shown right now and calls Refresh with any candidate the user
        // applies.
        optimizer.Click += (s, e) => new WindbreakOptimizerWindow(_run, run => Refresh(run)) { Owner = OwnerWindow }.Show();
        var simulate = CzButtons.Secondary("Simulate pruning");
        simulate.Click += (s, e) =>
        {
            // Row ids were written with the invariant culture in RefreshTable and are parsed back
            // the same way.
            var ids = _table.SelectedItems.OfType<Dictionary<string, string>>()
                .Select(d => int.Parse(d["Id"], CultureInfo.InvariantCulture)).ToList();
            if (ids.Count == 0)
            {
                StatusLabel.Text = "Select one or more trees in the table first (Ctrl / Shift for several).";
                return;
            }
            new PruningSimulationWindow(ids, run => Refresh(run)) { Owner = OwnerWindow }.Show();
        };
        var csv = CzButtons.Secondary("Export CSV");
        csv.Click += (s, e) =>
        {
            // Unlike the picture exports, this runs directly in the click handler, not through the
            // host.
            var path = WindAnalysisService.ExportCsv(_run, WindAnalysisService.NewOutputDirectory("Csv"));
            ClassTable.Open(path);
            StatusLabel.Text = "CSV exported: " + path;
        };
        var close = CzButtons.Primary("Close");
        close.Click += (s, e) => Close();
        // AddButtonRow also places StatusLabel under the buttons, so every status message appears
        // there.
        AddButtonRow(rerun, optimizer, simulate, shelterMap, riskPlan, csv, close);
        // Called last because it writes to every field set above.
        Populate();
    }

    /// <summary>Lets the host own this window.</summary>
    public void SetOwnerToHostWindow() => RevitLandscapePlugin.Services.WelroViaHost.Current?.OwnWindow(this);

    private void Populate()
    {
        // One "label count" pair for each enum value, zeros included, in enum order.
        var counts = Enum.GetValues(typeof(WindRiskClass)).Cast<WindRiskClass>()
            .Select(c => $"{WindRiskClasses.Label(c)} {_run.Rows.Count(r => r.Class == c)}");
        // With no climate, the interpolated Describe() is empty and the line ends after the
        // counts.
        _stats.Text = $"{_run.Rows.Count} trees: {string.Join("  |  ", counts)}.  {_run.Climate?.Describe()}";
        SetVerdict(Summarise(_run));

        _hint.Text = _run.Windbreak != null
            ? "Windbreak hint: " + _run.Windbreak.Describe() + " (drawn on the shelter map and the risk plan)."
            : string.Empty;
        // Collapsed instead of left blank, so no empty gap is left when there is no windbreak.
        _hint.Visibility = _run.Windbreak != null ? Visibility.Visible : Visibility.Collapsed;
        _notes.Text = string.Join("\n", _run.Notes);
        RefreshTable();
    }

    /// <summary>Swaps in a new run (a re-run or an optimizer candidate) and pushes it to the plants.</summary>
    private void Refresh(WindRiskRun run)
    {
        _run = run;
        Populate();
        // Model and callback are both optional. The error handler goes through the dispatcher, so
        // it can be raised from any thread.
        _model?.Refresh?.Invoke(run, ex => Dispatcher.Invoke(() => StatusLabel.Text = "Could not update the plants: " + ex.Message));
    }

    private void RefreshTable()
    {
        // The filter keeps Orange and every class ordered after it. The sort puts the highest
        // class first, then the lowest ratio within a class, so the worst trees come first.
        _table.ItemsSource = _run.Rows
            .Where(r => _problemsOnly.IsChecked != true || r.Class >= WindRiskClass.Orange)
            .OrderByDescending(r => (int)r.Class).ThenBy(r => r.Ratio)
            .Select(r => new Dictionary<string, string>
            {
                ["Plant"] = r.Label,
                ["Species"] = r.SpeciesName,
                ["Class"] = WindRiskClasses.Label(r.Class),
                ["Hex"] = WindRiskClasses.Hex(r.Class),
                ["Cws"] = r.MinCws10.ToString("0.0"),
                ["Dir"] = WindClimate.SectorName(r.WorstSector),
                ["Shelter"] = (r.ShelterBySector[r.WorstSector] * 100).ToString("0"),
                ["Ratio"] = r.Ratio.ToString("0.00"),
                ["Hours"] = r.HoursPerYear.ToString(r.HoursPerYear >= 10 ? "0" : "0.##"),
                ["Failure"] = r.FailureMode,
                ["Id"] = r.Id.ToString(CultureInfo.InvariantCulture),
                ["Why"] = r.Label + ": " + r.Reason(),
                ["Measured"] = r.Measured ? "📏 measured" : r.OverrideNotes.Count > 0 ? "pruned" : string.Empty,
                ["Mode"] = (r.Mode == "simple" ? "simple (" + r.ModeDetail + ")" : r.Mode)
                    + (r.Missing.Count > 0 && r.Mode != "simple" ? " (missing: " + string.Join(", ", r.Missing) + ")" : string.Empty),
            })
            .ToList();
    }

    private void Rerun()
    {
        // Only this status is set on the UI thread. The outcome is written later by the worker or
        // the error callback.
        StatusLabel.Text = "Re-running...";
        WelroViaHost.Current.Run(() =>
        {
            var run = WindAnalysisService.Run();
            // Assigned on the worker before Populate is queued on the dispatcher, so Populate sees
            // the new run.
            _run = run;
            _model?.Refresh?.Invoke(run, ex => Dispatcher.Invoke(() => StatusLabel.Text = "Could not update the plants: " + ex.Message));
            Dispatcher.Invoke(() => { Populate(); StatusLabel.Text = "Re-run complete."; });
        }, ex => Dispatcher.Invoke(() => StatusLabel.Text = "Re-run failed: " + ex.Message));
    }


    private void ExportPicture(bool shelterMap)
    {
        StatusLabel.Text = shelterMap ? "Computing the shelter map..." : "Drawing the risk plan...";
        // Captured so the export uses the run shown at click time, even if Refresh swaps `_run`
        // meanwhile.
        var run = _run;
        WelroViaHost.Current.Run(() =>
        {
            var dir = WindAnalysisService.NewOutputDirectory(shelterMap ? "Shelter" : "RiskPlan");
            var path = shelterMap
                ? WindAnalysisService.ExportShelterMap(run, dir)
                : WindAnalysisService.ExportRiskPlan(run, dir);
            // A null path means there was nothing to draw; the file is opened before the status is
            // updated.
            if (path != null)
            {
                ClassTable.Open(path);
            }
            Dispatcher.Invoke(() => StatusLabel.Text = path == null ? "Nothing to map." : "Saved: " + path);
        }, ex => Dispatcher.Invoke(() => StatusLabel.Text = "Export failed: " + ex.Message));
    }

    /// <summary>Reverts the mockup plants once, when the sheet closes.</summary>
    private void Revert()
    {
        // Closing can be raised more than once; the flag keeps the model callback to a single
        // call.
        if (_cleared)
        {
            return;
        }
        _cleared = true;
        _model?.Close?.Invoke();
    }
}
