/*
 * Builds the review tab of the management window and computes the per-zone figures that reviews
 * compare. RenderReview fills a StackPanel with several parts: the measured-data toggle, the
 * saved-plan status, and a year picker with export actions. Below those it adds flags against the
 * previous year, per-zone expected-versus-actual tables and a multi-year trend. ExportMeasurements
 * writes every field measurement to CSV. ProjectNeeds and PrepareSiteLimits each build a fresh
 * scene from the app state, assign it to the static SceneState.Current and then call the water,
 * nutrient, salinity and production services. Service failures become info notes instead of
 * exceptions.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.UI.Controls;
using Ui = WelroVia.Desktop.Shell.ShellUi;
using Climate = RevitLandscapePlugin.Core.Climate;
using TestScene = RevitLandscapePlugin.TestScene;
using Services = RevitLandscapePlugin.Services;

namespace WelroVia.Desktop.Manage;

public sealed partial class ManagementWindow : CzDialogWindow
{
    /// <summary>
    /// Writes one CSV row per measurement, ordered by the ordinal order of its Date string. The
    /// value columns are the union of field keys over all measurement kinds, in first-seen order
    /// with duplicates removed. A measurement with no value for a key leaves that cell blank.
    /// </summary>
    private void ExportMeasurements()
    {
        // Quotes a CSV field by wrapping it in double quotes and doubling any inner quote, so a"b
        // becomes "a""b". Null is written as "".
        static string Q(string s) => "\"" + (s ?? string.Empty).Replace("\"", "\"\"") + "\"";
        var columns = MeasurementKinds.All.SelectMany(MeasurementKinds.Fields)
            .Select(x => x.Key).Distinct().ToList();
        var sb = new System.Text.StringBuilder(
            "date,kind,zone,product_or_lab,entered_by,by_owner," + string.Join(",", columns) + ",note\n");
        foreach (var m in _data.Measurements.OrderBy(x => x.Date, System.StringComparer.Ordinal))
            sb.Append($"{m.Date},{m.Kind},{Q(m.ZoneId == null ? null : _site.ZoneName(m.ZoneId))},{Q(m.Text)}," +
                $"{Q(m.Author)},{(m.ByOwner ? "yes" : "no")},{string.Join(",", columns.Select(k =>
                    m.Value(k)?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty))},{Q(m.Note)}\n");
        SaveCsv(sb.ToString(), "field-data.csv");
    }

    private static string AppVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.1";

    private void RenderReview(StackPanel body)
    {
        var settings = _data.Settings;
        var use = new CheckBox { Content = Tx("Use the measured tree sizes and lab results in all analyses"),
            IsChecked = settings.UseMeasuredData, Margin = new Thickness(0, 0, 0, 10) };
        // The toggle stores the choice, invalidates measured data in the state, marks the state
        // dirty and raises the change callback.
        use.Click += (_, _) =>
        {
            settings.UseMeasuredData = use.IsChecked == true;
            _state.InvalidateMeasured();
            _state.Dirty = true;
            _changed?.Invoke();
        };
        body.Children.Add(Toolbar(
            "Each year: enter the Field data, run the review, and see where the farm differs from the plan. " +
            "A difference is a reason to check, not a diagnosis.",
            Small("Run a review", () => AskRunReview(), primary: true),
            Small(_data.Baseline == null ? "Save the plan" : "Save the plan again", () => AskSaveBaseline())));
        body.Children.Add(use);
        // The overlay notes are always computed but shown only while measured data is in use, and
        // then at most six of them.
        var overlayNotes = OverlayNotes();
        if (settings.UseMeasuredData && overlayNotes.Count > 0)
            foreach (var n in overlayNotes.Take(6))
                body.Children.Add(Ui.Text(Tx(n.Zone ?? string.Empty) + ": " + n.Text(Tx), 12.5,
                    color: "CZ.Brush.InkMuted"));

        if (_data.Baseline != null)
            body.Children.Add(CzInfoBar.Create(CzInfoBarKind.Ok,
                Tx("Plan saved on {0}").Replace("{0}", _data.Baseline.SavedOn) + ".",
                Tx("The years are compared with this plan, whatever changes later in the library or the calculations.")));
        else
            body.Children.Add(CzInfoBar.Create(CzInfoBarKind.Warn, Tx("No plan saved"),
                Tx("Save the plan before planting, or now, so the years keep being compared with the same plan. " +
                "Until then, the plan is worked out again with today's library.")));

        // Newest year first, so reviews[0] is the latest review.
        var reviews = _data.Reviews.OrderByDescending(r => r.Year).ToList();
        if (reviews.Count == 0)
        {
            // With no review yet, the sensor panel is still shown for the current calendar year.
            body.Children.Add(Empty("No review yet: run the first one."));
            RenderSensorYear(body, System.DateTime.Today.Year);
            return;
        }
        // Uses the year chosen earlier, and falls back to the newest review when no review matches
        // _reviewYear.
        var review = reviews.FirstOrDefault(r => r.Year == _reviewYear) ?? reviews[0];

        var years = new WrapPanel { Margin = new Thickness(0, 12, 0, 8) };
        foreach (var y in reviews)
            years.Children.Add(Small(y.Year.ToString(System.Globalization.CultureInfo.InvariantCulture),
                () => { _reviewYear = y.Year; Render(); }, y.Year == review.Year));
        years.Children.Add(Small("Save as PDF", () => SaveReviewPdf(review)));
        years.Children.Add(Small("Send to the farm", () => SendReview(review)));
        // Unlike the other buttons, the CSV export covers all reviews, not only the selected one.
        years.Children.Add(Small("Save as CSV", () => SaveCsv(YearReviews.Csv(_data.Reviews), "yearly-review.csv")));
        years.Children.Add(Small("Owner's summary", () => OwnerPage(review, false)));
        years.Children.Add(Small("Send the summary to the farm", () => OwnerPage(review, true)));
        body.Children.Add(years);

        body.Children.Add(Ui.Text(review.SavedOn + " · " +
            Tx(review.PlanFromBaseline ? "Compared with the saved plan" : "No plan saved: compared with today's calculation"), 12.5, color: "CZ.Brush.InkMuted"));
        foreach (var n in review.Notes)
            body.Children.Add(Ui.Text((n.Zone != null ? Tx(n.Zone) + ": " : string.Empty) + n.Text(Tx), 12.5, color: "CZ.Brush.InkMuted"));

        // Because the list is newest first, this picks the nearest earlier year. With reviews for
        // years 5, 3 and 2, selecting 5 gives 3, and the earliest year gets null.
        var previous = reviews.FirstOrDefault(r => r.Year < review.Year);
        var flags = YearReviews.Flags(review, previous);
        body.Children.Add(Ui.Section("To check"));
        if (flags.Count == 0) body.Children.Add(Empty("Nothing stands out."));
        foreach (var f in flags)
            body.Children.Add(Row(f.Text(Tx), Tx(f.Zone),
                new List<UIElement> { Ui.Chip(Tx(f.Severity == "high" ? "Check first" : "Check"), "warn") }));
        RenderSensorYear(body, review.Year);

        // Zones with no comparison lines get no section.
        foreach (var z in review.Zones.Where(z => YearReviews.Lines(z).Count > 0))
        {
            body.Children.Add(Ui.Section(Tx(z.Name)));
            body.Children.Add(Table(new[] { Tx("Measure"), Tx("Expected"), Tx("Actual") },
                YearReviews.Lines(z).Select(l => new[] { Tx(l.Name), Value(l.Plan, l.Unit), Value(l.Actual, l.Unit) })));
        }

        // Several years side by side, to see a trend rather than a single year out of context.
        var byYear = reviews.OrderBy(y => y.Year).ToList();
        if (byYear.Count > 1)
        {
            body.Children.Add(Ui.Section("Year after year"));
            // Only zones present in the selected review are listed, and zones whose YearRows come
            // back empty are skipped.
            foreach (var z in review.Zones)
            {
                var rows = YearReviews.YearRows(byYear, z.ZoneId);
                if (rows.Count == 0) continue;
                body.Children.Add(Ui.Text(Tx(z.Name), 13, System.Windows.FontWeights.SemiBold, "CZ.Brush.Ink", false));
                body.Children.Add(Table(new[] { Tx("Measure") }.Concat(byYear.Select(y => y.Year.ToString(System.Globalization.CultureInfo.InvariantCulture))),
                    rows.Select(r => new[] { Tx(r.Item1) }.Concat(r.Item3.Select(v => Value(v, r.Item2))).ToArray())));
            }
            // The caveat appears only when the reviews were saved under more than one distinct
            // AppVersion.
            if (byYear.Select(y => y.AppVersion).Distinct().Count() > 1)
                body.Children.Add(Ui.Text(
                    Tx("These years were made with different versions of WelroVia, so small differences can come from the calculations."), 12.5, color: "CZ.Brush.InkMuted"));
        }
    }

    /// <summary>
    /// Formats a value with its unit through Units.Text, passing the "#,0.##" pattern.
    /// </summary>
    private static string Value(double? v, string unit) => Units.Text(v, unit, "#,0.##");

    /// <summary>
    /// The first column is two star units wide and every other column one. Row 0 holds the semibold
    /// header, and each data row gets its own auto-height row. Cells beyond the header count are
    /// dropped, and a short row leaves its remaining cells empty.
    /// </summary>
    private static UIElement Table(IEnumerable<string> head, IEnumerable<string[]> rows)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        void Cell(string text, int r, int c, bool bold)
        {
            var t = Ui.Text(text, 13, bold ? FontWeights.SemiBold : null, bold ? "CZ.Brush.InkMuted" : "CZ.Brush.Ink");
            t.Margin = new Thickness(0, 3, 12, 3);
            Grid.SetRow(t, r); Grid.SetColumn(t, c);
            grid.Children.Add(t);
        }
        var h = head.ToList();
        for (int c = 0; c < h.Count; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = c == 0 ? new GridLength(2, GridUnitType.Star) : new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int c = 0; c < h.Count; c++) Cell(h[c], 0, c, true);
        int r2 = 1;
        foreach (var row in rows)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < row.Length && c < h.Count; c++) Cell(row[c], r2, c, false);
            r2++;
        }
        return grid;
    }

    /// <summary>
    /// Any exception yields an empty list, so a failing measured-data build never stops the page
    /// from rendering.
    /// </summary>
    private List<ReviewMessage> OverlayNotes()
    {
        try
        {
            return MeasuredData.Build(_state.Project, _state.Species, DateTime.Today).Notes;
        }
        catch (Exception) { return new List<ReviewMessage>(); }
    }

    /// <summary>
    /// Forwards to ProjectNeeds with this window's state.
    /// </summary>
    private Dictionary<string, ZoneNeeds> Needs(bool measured, int offset, List<ReviewMessage> notes,
        Climate.YearWeather weather = null, RevitLandscapePlugin.Core.Production.ProductionForecast planYields = null)
        => ProjectNeeds(_state, measured, offset, notes, weather, planYields);

    /// <summary>Water, nitrogen and expected yield per zone for one model year.</summary>
    internal static Dictionary<string, ZoneNeeds> ProjectNeeds(AppState state, bool measured, int offset,
        List<ReviewMessage> notes, Climate.YearWeather weather = null, RevitLandscapePlugin.Core.Production.ProductionForecast planYields = null)
    {
        // Keys are zone ids compared ordinally. The empty-string key collects instances without a
        // zone and the whole-site crop water.
        var result = new Dictionary<string, ZoneNeeds>(StringComparer.Ordinal);
        // The scene uses measured data only when asked. Weather is merged only when both the given
        // weather and the scene's climate dataset exist.
        var scene = TestScene.SceneProject.ToScene(state.Project, state.Library, measured);
        scene.CurrentAnalysisYearOffset = offset;
        if (weather != null && scene.ClimateDataset != null)
            scene.ClimateDataset = Climate.YearWeather.Merge(scene.ClimateDataset, weather);
        TestScene.SceneState.Current = scene;
        // Maps each instance to its zone id, or to the empty string when it has none. This step is
        // outside the guarded sections, so an exception here, such as from a duplicate instance
        // id, leaves the method.
        var zoneById = scene.Instances.ToDictionary(i => i.Id, i => scene.GetZoneForInstance(i)?.Id ?? string.Empty);

        // Records a failed section as an info note naming the item and the exception message. Each
        // of the three sections is guarded separately, so one failure still leaves the other
        // figures filled.
        void Drift(string item, Exception ex) =>
            notes.Add(new ReviewMessage { Severity = "info", Template = "{0} was not worked out: {1}",
                Args = { item, ex.Message } });

        try
        {
            var weekly = Services.WaterAnalysisService.ComputeFullYear(offset, 0.75).Weeks;
            foreach (var wk in weekly)
                foreach (var w in wk.PerInstance)
                    ZoneNeedsAt(result, zoneById, w.InstanceId).WaterM3 =
                        (ZoneNeedsAt(result, zoneById, w.InstanceId).WaterM3 ?? 0) + w.AppliedWaterLiters / 1000;
            double crop = weekly.Sum(w => w.CropAppliedLiters) / 1000;
            if (crop > 0)
            {
                // Crop water carries no instance, so it goes to the empty-string entry, created on
                // first use.
                if (!result.TryGetValue(string.Empty, out var whole)) result[string.Empty] = whole = new ZoneNeeds();
                whole.WaterM3 = (whole.WaterM3 ?? 0) + crop;
            }
        }
        catch (Exception ex) { Drift("Water need", ex); }
        try
        {
            foreach (var n in Services.NutrientAnalysisService.Analyze().Results)
            {
                var z = ZoneNeedsAt(result, zoneById, n.InstanceId);
                // Net grams per week times 52 and divided by 1000 gives kilograms per year, so 100
                // g per week becomes 5.2 kg.
                z.NKg = (z.NKg ?? 0) + n.NetNitrogenGramsPerWeek * 52 / 1000;
            }
        }
        catch (Exception ex) { Drift("Nitrogen need", ex); }
        try
        {
            var year = System.DateTime.Today.Year + offset;
            // When planYields lists the model year, its index picks the matching Kg slice. For
            // example, a model year third in Years gives slice 2.
            int idx = planYields == null ? -1 : Array.IndexOf(planYields.Years, year);
            // Otherwise a one-year quick forecast is run, and slice 0 is read from it.
            var yields = idx >= 0 ? planYields : Services.ProductionService.QuickForecast(offset, 1);
            int slice = Math.Max(idx, 0);
            if (yields != null)
                foreach (var p in yields.Plants.Where(x => x.Kg != null && x.Kg.Length > slice))
                    ZoneNeedsAt(result, zoneById, p.InstanceId).YieldKg =
                        (ZoneNeedsAt(result, zoneById, p.InstanceId).YieldKg ?? 0) + p.Kg[slice];
        }
        catch (Exception ex) { Drift("Yield forecast", ex); }
        return result;
    }

    /// <summary>
    /// Returns the production forecast for the typical pick that has no system override and no
    /// cultivar swap, or null when none matches. On any exception it also returns null and adds an
    /// info note.
    /// </summary>
    internal static RevitLandscapePlugin.Core.Production.ProductionForecast PrepareSiteLimits(AppState state, List<ReviewMessage> notes)
    {
        try
        {
            // Always uses the planned, not the measured, tree data.
            var scene = TestScene.SceneProject.ToScene(state.Project, state.Library, useMeasured: false);
            TestScene.SceneState.Current = scene;
            var salt = Services.SalinitySimulationService.LastRun;
            // The last salinity run is cleared when any instance has neither an area boundary nor
            // a unit in that run.
            if (salt != null && scene.Instances.Any(i => !scene.AreaBoundariesByInstanceId.ContainsKey(i.Id)
                && salt.UnitOf(i.Id) == null))
                Services.SalinitySimulationService.LastRun = null;   // a tree was added since the run
            return Services.ProductionService.RunAll(
                Services.ProductionService.Gather(null)).FirstOrDefault(f => f.Scenario.Pick == RevitLandscapePlugin.Core.Production.RangePick.Typ
                && f.Scenario.SystemOverride == null && f.Scenario.CultivarSwap.Count == 0);
        }
        catch (Exception ex)
        {
            notes.Add(new ReviewMessage { Severity = "info", Template = "{0} was not worked out: {1}",
                Args = { "Yield forecast", ex.Message } });
            return null;
        }
    }
}
