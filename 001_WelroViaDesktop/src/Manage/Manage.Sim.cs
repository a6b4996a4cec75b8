/*
 * Builds the herd-simulation section of the livestock window and runs the scenarios in the
 * background. RenderSimulation fills a panel from _data and from the _sims cache, and seeds three
 * default scenarios when none exist. RunScenariosAsync snapshots the scenarios, runs
 * LivestockSimulation.Run for each off the UI thread, then replaces _sims keyed by scenario id and
 * renders again. The _simRunning flag is shared by both: it blocks a second run and switches the
 * button and empty-state texts. Results are percentile ranges (P10, P50, P90), shown side by side
 * by CompareGrid and summed across groups by Sum.
 */
using System.Linq;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Livestock;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Manage;

/// <summary>Herd scenarios and their simulation over Manage livestock data.</summary>
public sealed partial class AnimalsWindow
{
    private void RenderSimulation(System.Windows.Controls.StackPanel body)
    {
        var run = Small(
            _simRunning ? "Running..." : "Run the scenarios",
            RunScenarios, primary: true);
        // The button stays disabled while a run is in progress, which backs up the re-entry guard
        // in RunScenariosAsync.
        run.IsEnabled = !_simRunning;
        body.Children.Add(Toolbar(
            "The herd month by month over the years: births, weaning, sales, culls, each disease's risk in "
            + "its season with or without prevention, losses of milk, growth and eggs, and the money. "
            + "Each scenario runs many times with chance: likely result, and a bad and a good year (1 in 10).",
            Small("Prices", EditPrices),
            Small("Health plan", () => HealthPlanMenu(body)),
            Small("Add a scenario", () => EditScenario(null)),
            run));

        if (_data.Groups.Count == 0)
        {
            body.Children.Add(Empty("Add a group first (Groups and animals)."));
            return;
        }
        // The data is flagged dirty because these defaults are added to the scenario list itself,
        // not just shown.
        if (_data.Scenarios.Count == 0)
        {
            // offer a clear prevented-versus-not comparison to start with
            _data.Scenarios.Add(LivestockSimulation.DefaultScenario("As planned"));
            _data.Scenarios.Add(new HerdScenario { Name = "Without prevention", Prevention = "none" });
            _data.Scenarios.Add(new HerdScenario { Name = "Better hygiene and shade", Hygiene = "good", MoreShade = true });
            _state.Dirty = true;
        }

        var cur = Currency;
        // The index picks each scenario's colour and wraps with modulo, so once there are more
        // scenarios than colours, the colours repeat.
        for (var i = 0;
             i < _data.Scenarios.Count;
             i++)
        {
            var s = _data.Scenarios[i];
            var actions = new System.Collections.Generic.List<System.Windows.UIElement>();
            var swatch = new System.Windows.Controls.Border
            {
                Width = 12, Height = 12, CornerRadius = new System.Windows.CornerRadius(6),
                Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                        ScenarioColors[i % ScenarioColors.Length])),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            actions.Add(swatch);
            // Only scenarios from the last successful run have a result, and the margin chip is
            // inserted before the swatch. A negative median margin is marked as a warning.
            if (_sims.TryGetValue(s.Id, out var r))
                actions.Insert(0, ShellUi.Chip(
                    $"{r.Margin.P50:#,0} {cur} a year", r.Margin.P50 < 0 ? "warn" : "ok"));
            body.Children.Add(Row(s.Name, ScenarioText(s), actions, () => EditScenario(s)));
        }

        // Results keep the scenario list order and skip any scenario added or recreated since the
        // last run.
        var results = _data.Scenarios.Where(s => _sims.ContainsKey(s.Id))
            .Select(s => _sims[s.Id]).ToList();
        if (results.Count == 0)
        {
            body.Children.Add(Empty(_simRunning ? "Running..." : "Press Run the scenarios."));
            return;
        }

        body.Children.Add(Heading("Scenarios side by side",
            "A year on average: likely value, and low - high (1 year in 10)."));
        body.Children.Add(CompareGrid(results, cur));

        body.Children.Add(Heading("Head count by month (likely)", null));
        body.Children.Add(HeadChart(results));

        // The detailed loss breakdown covers only the first scenario in list order that has a
        // result.
        var first = results[0];
        body.Children.Add(Heading("Losses and diseases: " + first.Scenario.Name,
            "Ill and dead a year (likely), by group. The diseases are the common ones of the species; "
            + "the vet confirms what each farm really faces."));
        foreach (var g in first.Groups)
        {
            // The species' disease list is indexed by id for name and prevention lookups;
            // ToDictionary throws if two entries share an id.
            var died = System.Linq.Enumerable.ToDictionary(
                DiseaseLibrary.Default.For(g.Species.Id), d => d.Id, d => d);
            // A cause is listed if its median deaths reach 0.05 a year or its median cases reach
            // 0.5. For example, 0.02 deaths with 0.8 cases is still shown. Causes are sorted by
            // most deaths first.
            foreach (var kv in g.DeathsByCause.Where(kv => kv.Value.P50 >= 0.05
                                                           || (g.Cases.TryGetValue(kv.Key, out var cs) && cs.P50 >= 0.5))
                                               .OrderByDescending(kv => kv.Value.P50))
            {
                var ill = g.Cases.TryGetValue(kv.Key, out var cse) ? cse.P50 : 0;
                var name = kv.Key == "other"
                    ? "Other losses (accidents, old age, unknown)"
                    : died.TryGetValue(kv.Key, out var d) ? d.Name : kv.Key;
                // A disease counts as unprevented if the group opts out of it or the whole
                // scenario turns prevention off; otherwise the library's prevention text is shown.
                var detail = kv.Key == "other"
                    ? null
                    : $"ill {ill:0.#} a year" + " · " + (died.TryGetValue(kv.Key, out var diz)
                        ? g.Group.NoPrevention.Contains(diz.Id) || first.Scenario.Prevention == "none"
                            ? "not prevented"
                            : "prevented: " + diz.Prevention
                        : null);
                body.Children.Add(Row(g.Group.Name + " · " + name, detail,
                    new[] { ShellUi.Chip($"{kv.Value.P50:0.#} deaths a year",
                        kv.Value.P50 >= 1 ? "warn" : "neutral") }));
            }
            if (!string.IsNullOrEmpty(g.Calibration))
                body.Children.Add(ShellUi.Text(g.Group.Name + ": " + g.Calibration, 12.5,
                    color: "CZ.Brush.InkMuted", wrap: true));
            foreach (var c in g.Notes)
                body.Children.Add(Row(g.Group.Name + ": " + c, null, null, null, 2));
        }

        var clues = new System.Collections.Generic.List<string>();
        // The comparison line appears only when a "none" scenario exists and differs from the
        // detailed one. For example, 12 deaths without prevention against 4 with it gives "saves
        // about 8 deaths".
        var none = results.FirstOrDefault(r => r.Scenario.Prevention == "none");
        if (none != null && none != first)
            clues.Add($"Prevention saves about {none.Deaths.P50 - first.Deaths.P50:0} deaths and "
                      + $"{first.Margin.P50 - none.Margin.P50:#,0} {cur} a year.");
        clues.AddRange(results.Select(r => $"{r.Scenario.Name}: likely margin {r.Margin.P50:#,0} {cur} a year "
                                           + $"({r.Margin.P10:#,0} to {r.Margin.P90:#,0})."));
        foreach (var c in clues)
            body.Children.Add(Row(c, null));
        // The same clue lines shown as rows are also passed to the engineer box.
        body.Children.Add(EngineerBox("simulation", clues));
        body.Children.Add(ShellUi.Text(
            "Planning estimates: the diseases, losses, prices and herd figures are typical values for the vet "
            + "and the engineer to review (Health plan, Prices).",
            12, color: "CZ.Brush.InkMuted", wrap: true));
    }

    /// <summary>
    /// Builds a one-line summary of a scenario. Any Prevention value other than "none" or "all"
    /// reads as "as planned", and any Hygiene other than "good" or "poor" reads as average.
    /// </summary>
    private static string ScenarioText(HerdScenario sc)
    {
        var bits = new System.Collections.Generic.List<string>
        {
            $"{sc.Years} years", $"{sc.Runs} runs",
            sc.Prevention == "none" ? "no prevention" : sc.Prevention == "all" ? "every prevention"
                : "prevention as planned",
            sc.Hygiene == "good" ? "good hygiene" : sc.Hygiene == "poor" ? "poor hygiene" : "average hygiene"
        };
        if (sc.MoreShade) bits.Add("more shade");
        if (sc.FeedShortPct > 0) bits.Add($"feed {sc.FeedShortPct:0} % short");
        // A tolerance avoids showing a scale that is 1 apart from rounding. A scale of 1.0004 is
        // omitted, while 1.5 shows as "herd x1.5".
        if (System.Math.Abs(sc.HerdScale - 1) > 0.001) bits.Add($"herd x{sc.HerdScale:0.##}");
        if (sc.MatingMonth is { } mm) bits.Add("males in " + LivestockClimate.MonthWord(mm));
        if (!sc.UseRecords) bits.Add("library figures only");
        return string.Join(" · ", bits);
    }

    /// <summary>
    /// The fire-and-forget wrapper lets the toolbar call the async run; errors inside the run are
    /// caught and shown there.
    /// </summary>
    private async void RunScenarios() => await RunScenariosAsync();

    internal async System.Threading.Tasks.Task RunScenariosAsync()
    {
        // A run started while another is in progress is ignored. Render is called straight away so
        // the button shows "Running...".
        if (_simRunning) return;
        _simRunning = true;
        Render();
        var project = _state.Project;
        // The list is copied so the background work does not iterate the live scenario collection
        // while the UI can still edit it.
        var scenarios = _data.Scenarios.ToList();
        try
        {
            // All scenarios run in one background task, each starting from today's date; the UI
            // thread resumes after the await.
            var results = await System.Threading.Tasks.Task.Run(() => scenarios
                .Select(sc => LivestockSimulation.Run(
                    project, sc, System.DateTime.Today, _lib, null, null)).ToList());
            // The cache is replaced only after every scenario succeeds. If one throws, the
            // previous results stay in place.
            _sims.Clear();
            foreach (var r in results) _sims[r.Scenario.Id] = r;
        }
        catch (System.Exception ex)
        {
            CzToast.Show("Simulation not run: " + ex.Message, CzToastKind.Error, null, null);
        }
        finally
        {
            // Resetting the flag in finally means a failed run still re-enables the button and
            // redraws.
            _simRunning = false;
            Render();
        }
    }

    /// <summary>Scenarios side by side: one column per scenario, one row per measure.</summary>
    private System.Windows.UIElement CompareGrid(
        System.Collections.Generic.List<HerdSimResult> results, string cur)
    {
        // Each row has a label, a selector for the range to show, and a number format. Per-group
        // measures go through Sum.
        System.Collections.Generic.List<(string Name,
            System.Func<HerdSimResult, SimRange> Value, string Format)> rows =
        [
            ("Margin a year (" + cur + ")", r => r.Margin, "#,0"),
            ("Sales a year (" + cur + ")", r => r.Revenue, "#,0"),
            ("Costs a year (" + cur + ")", r => r.Costs, "#,0"),
            ("Deaths a year", r => r.Deaths, "0.#"),
            ("Young born a year", r => Sum(r, g => g.Born), "#,0"),
            ("Sold a year", r => Sum(r, g => g.Sold), "#,0"),
            ("Meat sold a year (kg)", r => Sum(r, g => g.MeatKg), "#,0"),
            ("Milk sold a year (L)", r => Sum(r, g => g.MilkL), "#,0"),
            ("Eggs a year", r => Sum(r, g => g.Eggs), "#,0"),
            ("Feed a year (" + cur + ")", r => Sum(r, g => g.FeedCost), "#,0"),
            ("Health a year (" + cur + ")", r => Sum(r, g => g.HealthCost), "#,0")
        ];

        // Column 0 is a fixed 190-pixel label column. Each scenario then gets an equal star-sized
        // column, and row 0 holds the scenario names.
        var grid = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 0, 0, 10) };
        var cells = new TotalCellHost { grid = grid };
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
        {
            Width = new System.Windows.GridLength(190)
        });
        foreach (var r in results)
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
            });
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition
        {
            Height = System.Windows.GridLength.Auto
        });
        for (var c = 0; c < results.Count; c++)
            Cell(0, c + 1, results[c].Scenario.Name, true, "CZ.Brush.Canopy700", ref cells);

        // The row counter only advances for rows that are kept, so skipped measures leave no empty
        // grid rows.
        var row = 1;
        foreach (var (name, value, fmt) in rows)
        {
            var vals = results.Select(value).ToList();
            // A measure is dropped when its high value is under 0.5 in every scenario, such as
            // eggs for a herd with no poultry.
            if (vals.All(v => System.Math.Abs(v.P90) < 0.5)) continue; // nothing in any scenario
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition
            {
                Height = System.Windows.GridLength.Auto
            });
            Cell(row, 0, name, true, "CZ.Brush.Ink", ref cells);
            for (var c = 0; c < results.Count; c++)
            {
                var v = vals[c];
                var stack = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(4, 3, 4, 3) };
                // Each cell shows the median in bold and the low-to-high range beneath it,
                // formatted with the invariant culture.
                stack.Children.Add(ShellUi.Text(v.P50.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture),
                    13, System.Windows.FontWeights.SemiBold,
                    name.StartsWith("Margin") && v.P50 < 0 ? "CZ.Brush.Danger600" : "CZ.Brush.Ink"));
                stack.Children.Add(ShellUi.Text(
                    v.P10.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture) + " - "
                    + v.P90.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture),
                    11, color: "CZ.Brush.InkMuted"));
                System.Windows.Controls.Grid.SetRow(stack, row);
                System.Windows.Controls.Grid.SetColumn(stack, c + 1);
                grid.Children.Add(stack);
            }
            row++;
        }
        // Many scenarios can widen the grid past the view, so horizontal scrolling turns on as
        // needed while vertical scrolling is disabled.
        return new System.Windows.Controls.ScrollViewer { Content = grid, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled };
    }

    /// <summary>
    /// Each percentile is added across groups separately. For example, groups with medians of 10
    /// and 20 give a herd median of 30.
    /// </summary>
    private static SimRange Sum(HerdSimResult r, System.Func<GroupSimResult, SimRange> f) => new()
    {
        P10 = r.Groups.Sum(g => f(g).P10),
        P50 = r.Groups.Sum(g => f(g).P50), P90 = r.Groups.Sum(g => f(g).P90)
    };
}
