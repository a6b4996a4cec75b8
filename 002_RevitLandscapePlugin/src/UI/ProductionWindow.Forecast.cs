/*
 * Builds the forecast page of the production window from the currently selected forecast and the
 * host's production data. ShowForecast clears the header chips and Body and rebuilds them in full
 * on each call: a verdict with milestone facts, a strip of input assumptions, one card per
 * scenario, a chart card and a column of limiting factors. Card clicks call SelectScenario and the
 * inputs button calls OpenLibrary. The chart canvas is kept in _forecastChart so DrawForecastChart
 * can redraw it on every resize. The static and instance helpers at the end turn engine keys and
 * detail fragments into plain sentences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace RevitLandscapePlugin.UI
{

public sealed partial class ProductionWindow : Controls.CzResultsSheet
{
    // ---- forecast ----------------------------------------------------

    private void ShowForecast()
    {
        // The selected scenario's forecast drives the chips, verdict and chart, while data
        // supplies the shared inputs shown in the basis strip.
        var forecast = Current;
        var data = Services.WelroViaHost.Current.ProductionData;

        ClearChips();
        // The range comes from the first and last entries of Years. For example, Years 2025…2044
        // with Horizon 20 gives "2025 – 2044 · 20 years".
        AddChip($"{forecast.Years.First()} – {forecast.Years.Last()} · {forecast.Horizon} years", "clock");
        // Uses the gathered plant count when _gather is set, otherwise the forecast's own plant
        // list.
        AddChip($"{_gather?.Plants.Count ?? forecast.Plants.Count} productive trees");
        // The chip says prices exist as soon as any single product has a non-null Price.
        AddChip(forecast.Products.Any(p => p.Price != null) ? $"Prices in {forecast.Currency} · your figures" : "No prices yet");
        AddChip("Up to date", "check", true);

        Body.Children.Clear();

        var summary = forecast.LimitingSummary();
        var m       = forecast.Milestones;
        // Takes the site total for the first-harvest year. If that year is not in Years, IndexOf
        // returns -1 and Math.Max clamps it to 0, so the first year's total is used. With no
        // first-harvest year the value is 0.
        var firstHarvestKg = m.FirstHarvestYear is int f ? forecast.SiteKg[Math.Max(0, Array.IndexOf(forecast.Years, f))] : 0;

        var facts = new List<string>();
        // A first harvest in Years[0] is worded as "this year" rather than by year number.
        if (m.FirstHarvestYear is int first)
            facts.Add(first == forecast.Years[0]
                ? $"First harvest this year ({Tons(firstHarvestKg)} t)."
                : $"First harvest in {m.FirstHarvestYear} ({Tons(firstHarvestKg)} t).");
        // Half production and peak are only combined when both exist and fall in different years.
        // Otherwise only the peak is reported, if there is one.
        if (m.HalfProductionYear is int half && m.PeakYear != null && half != m.PeakYear)
            facts.Add($"Half of the full harvest by {m.HalfProductionYear}, the highest harvest in {m.PeakYear}.");
        else if (m.PeakYear is int peak)
            facts.Add($"The highest harvest in {m.PeakYear}.");
        // Each entry of the limiting summary counts as one thing holding the harvest back. Zero
        // entries add no sentence.
        if (summary.Count == 1)
            facts.Add("One thing holds it back - see below.");
        else if (summary.Count > 1)
            facts.Add($"{summary.Count} things hold it back - see below.");

        // The scenario's RangePick picks the wording: Min reads as dry years with low care, Max as
        // good years with full care, and anything else as typical.
        var basisPhrase = forecast.Scenario.Pick == Core.Production.RangePick.Min   ? "in dry years with low care"
                        : forecast.Scenario.Pick == Core.Production.RangePick.Max  ? "in good years with full care"
                        : "in a typical year-to-year climate";

        // Any limiting factor turns the verdict into a warning. The headline total is the sum of
        // SiteKg over all years of the selected forecast.
        SetVerdict(new Controls.CzVerdictInfo(
            summary.Count > 0 ? Controls.CzVerdictKind.Warn : Controls.CzVerdictKind.Ok,
            $"About {Tons(forecast.SiteKg.Sum())} t of harvest over {forecast.Horizon} years {basisPhrase}",
            string.Join(" ", facts)));

        // Basis strip
        var poses = new WrapPanel { Margin = new System.Windows.Thickness(0, 0, 0, 10) };
        // The "Based on:" label is followed by one chip per input assumption and then the change
        // button.
        var basedOn = new TextBlock { Text = "Based on:", FontSize = 13, VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 8, 0) };
        basedOn.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
        poses.Children.Add(basedOn);
        // A null management level is shown as "medium", and HarvestText maps a null harvest method
        // to hand harvest.
        foreach (var pose in new[] { $"Year 1 = {data.StartYear}", $"Management: {data.DefaultManagementLevel ?? "medium"}",
                                     HarvestText(data.DefaultHarvestMethod), $"\"On\" year {data.OnYear}" })
        {
            var chip = new Border { CornerRadius = new System.Windows.CornerRadius(8), Padding = new System.Windows.Thickness(8, 2, 8, 2),
                Margin = new System.Windows.Thickness(0, 2, 6, 2), Child = new TextBlock { Text = pose, FontSize = 12, FontWeight = System.Windows.FontWeights.SemiBold } };
            chip.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.SurfaceSunken");
            poses.Children.Add(chip);
        }
        var change = new Button { Content = "Change inputs  ›", Height = 28, Padding = new System.Windows.Thickness(8, 0, 8, 0),
            FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold };
        change.SetResourceReference(StyleProperty, "CZ.Button.App.Ghost");
        change.SetResourceReference(Control.ForegroundProperty, "CZ.Brush.Canopy700");
        change.Click += (_, _) => OpenLibrary();
        poses.Children.Add(change);
        // Inserted at index 0 so the strip sits first in Body, ahead of the grid added at the end.
        Body.Children.Insert(0, poses);

        // Main grid: forecast cards + chart on the left, limits on the right.
        var grid = new Grid { Margin = new System.Windows.Thickness(0, 12, 0, 0) };
        // The first column takes the remaining width, then comes a 16 px gap and a fixed 360 px
        // column for the limits. The SizeChanged handler below changes that layout.
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(360) });

        var left = new StackPanel();
        grid.Children.Add(left);

        // Scenario cards
        var cards = new System.Windows.Controls.Primitives.UniformGrid { Columns = Math.Max(1, Math.Min(4, _forecasts.Count)) };
        for (int i = 0; i < _forecasts.Count; i++)
        {
            var item     = _forecasts[i];
            // The selected card is found by reference equality with Current, not by comparing
            // values.
            bool selected = ReferenceEquals(item, forecast);
            var card = new Border
            {
                CornerRadius = new System.Windows.CornerRadius(12),
                BorderThickness = new System.Windows.Thickness(selected ? 2 : 1),
                Padding = new System.Windows.Thickness(selected ? 13 : 14, 10, 14, 10),
                Margin = new System.Windows.Thickness(0, 0, i < _forecasts.Count - 1 ? 10 : 0, 10),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            card.SetResourceReference(Border.BorderBrushProperty, selected ? "CZ.Brush.Canopy600" : "CZ.Brush.Border");
            card.SetResourceReference(Border.BackgroundProperty,  "CZ.Brush.Surface");
            var stack = new StackPanel();
            var title = new TextBlock { Text = item.Scenario.Name, FontSize = 13, FontWeight = selected ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal };
            title.SetResourceReference(TextBlock.ForegroundProperty, selected ? "CZ.Brush.Canopy700" : "CZ.Brush.InkMuted");
            stack.Children.Add(title);
            var total = new TextBlock { FontSize = 26, FontWeight = System.Windows.FontWeights.SemiBold };
            total.Inlines.Add(new System.Windows.Documents.Run(Tons(item.SiteKg.Sum())));
            total.Inlines.Add(new System.Windows.Documents.Run(" t") { FontSize = 13, FontWeight = System.Windows.FontWeights.Normal });
            stack.Children.Add(total);
            var meaning = new TextBlock { FontSize = 12, TextWrapping = System.Windows.TextWrapping.Wrap,
                Text = selected ? "shown on the chart and map"
                     : item.Scenario.Pick == Core.Production.RangePick.Min  ? "dry years, low prices"
                     : item.Scenario.Pick == Core.Production.RangePick.Max ? "good years, full care"
                     : "typical years" };
            meaning.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
            stack.Children.Add(meaning);
            card.Child = stack;
            // The loop variable is copied because the for-loop's i is shared by all iterations.
            // Without the copy, every handler would see the final value, _forecasts.Count.
            int index = i;
            card.MouseLeftButtonUp += (_, _) => SelectScenario(index);
            cards.Children.Add(card);
        }
        left.Children.Add(cards);

        // Chart card
        var chartCard = new Border { CornerRadius = new System.Windows.CornerRadius(12), BorderThickness = new System.Windows.Thickness(1), Padding = new System.Windows.Thickness(12, 10, 12, 8) };
        chartCard.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");
        chartCard.SetResourceReference(Border.BackgroundProperty,  "CZ.Brush.Surface");
        var chartStack = new StackPanel();
        _forecastChart = new Canvas { Height = 220, ClipToBounds = true, FlowDirection = System.Windows.FlowDirection.LeftToRight };
        // Redrawing on SizeChanged also covers the first layout pass, so the chart is drawn once
        // the canvas has a real size.
        _forecastChart.SizeChanged += (_, _) => DrawForecastChart();
        chartStack.Children.Add(_forecastChart);
        var chartFooter = new DockPanel { Margin = new System.Windows.Thickness(0, 6, 0, 0) };
        var unit = new TextBlock { Text = "t of harvest per year", FontSize = 12 };
        unit.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
        DockPanel.SetDock(unit, Dock.Right);
        chartFooter.Children.Add(unit);
        var keys = new StackPanel { Orientation = Orientation.Horizontal };

        // Adds a short line swatch and a label to the key row. A null dash draws a solid line, as
        // used for the selected scenario.
        void AddKey(string name, System.Windows.Media.DoubleCollection dash)
        {
            var swatch = new System.Windows.Shapes.Line { X2 = 18, StrokeThickness = 2,
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 4, 0) };
            if (dash != null) swatch.StrokeDashArray = dash;
            swatch.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "CZ.Brush.Canopy600");
            var keyLabel = new TextBlock { Text = name, FontSize = 12, Margin = new System.Windows.Thickness(0, 0, 12, 0) };
            keyLabel.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
            keys.Children.Add(swatch);
            keys.Children.Add(keyLabel);
        }

        AddKey(forecast.Scenario.Name, null);
        var worst = ByPick(Core.Production.RangePick.Max);
        var best  = ByPick(Core.Production.RangePick.Min);
        // The Max-pick scenario gets a 4-3 dash and the Min-pick scenario a 1-2 dot. Each key
        // appears only when that scenario exists and is not already the selected one.
        if (worst != null && !ReferenceEquals(worst, forecast)) AddKey(worst.Scenario.Name, new System.Windows.Media.DoubleCollection { 4, 3 });
        if (best  != null && !ReferenceEquals(best,  forecast)) AddKey(best.Scenario.Name,  new System.Windows.Media.DoubleCollection { 1, 2 });
        chartFooter.Children.Add(keys);
        chartStack.Children.Add(chartFooter);
        chartCard.Child = chartStack;
        left.Children.Add(chartCard);

        // Right-hand column: what holds the harvest back.
        var right = new StackPanel();
        // The right column starts in the fixed third column. The SizeChanged handler below moves
        // it on narrow windows.
        System.Windows.Controls.Grid.SetColumn(right, 2);
        grid.Children.Add(right);

        var factsHead = new TextBlock { Text = "WHAT HOLDS THE HARVEST BACK", FontSize = 11, FontWeight = System.Windows.FontWeights.SemiBold,
            Margin = new System.Windows.Thickness(0, 0, 0, 8) };
        factsHead.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
        right.Children.Add(factsHead);

        // The empty-summary message is shown instead of cards. With entries, the loop below adds
        // the cards.
        if (summary.Count == 0)
        {
            var intact = new TextBlock { Text = "Nothing limits the harvest beyond the library values.", FontSize = 13, TextWrapping = System.Windows.TextWrapping.Wrap };
            right.Children.Add(intact);
        }
        // At most four limit cards are shown, in the order LimitingSummary returns them. Each
        // key/value pair is passed to LimitCard together with the forecast.
        foreach (var limit in summary.Take(4))
            right.Children.Add(LimitCard(forecast, limit.Key, limit.Value));

        // Library values used as defaults - an Info notice.
        int libraryFacts = forecast.Warnings.Count(w => w.IndexOf("library", System.StringComparison.OrdinalIgnoreCase) >= 0);
        if (libraryFacts > 0)
        {
            var notice = new Controls.CzNotice
            {
                Severity = Controls.CzNoticeSeverity.Info,
                Title = libraryFacts == 1 ? "1 library value to check"
                                          : $"{libraryFacts} library values to check",
            };
            notice.Fixes.Add(new KeyValuePair<string, Action>("Open library", OpenLibrary));
            // The single notice is wrapped in a one-element collection because InfoCard takes a
            // group of notices.
            right.Children.Add(Controls.CzGroupedNotices.InfoCard([notice]));
        }

        grid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
        // At 820 px or wider, the limits sit beside the chart in column 2 at 360 px. Narrower
        // grids move them to row 1 of column 0 under the chart and collapse column 2 to zero
        // width, while the 16 px gap column stays.
        grid.SizeChanged += (_, _) =>
        {
            bool wide = grid.ActualWidth >= 820;
            System.Windows.Controls.Grid.SetColumn(right, wide ? 2 : 0);
            System.Windows.Controls.Grid.SetRow(right, wide ? 0 : 1);
            grid.ColumnDefinitions[2].Width = new System.Windows.GridLength(wide ? 360 : 0);
        };
        Body.Children.Add(grid);
    }

    // The person thinks in outcomes ("it gets too hot"), so the plain-language label leads.
    private static string PlainLabel(string key) => key switch
    {
        "tolerance:water_salinity" => "Salty irrigation water",
        "tolerance:soil_salinity"  => "Salty soil",
        "tolerance:soil_ph"        => "Soil pH",
        "tolerance:soil_type"      => "Soil type",
        "tolerance:soil_depth"     => "Shallow soil",
        "tolerance:drainage"       => "Poor drainage",
        "tolerance:compaction"     => "Compacted soil",
        "tolerance:temp_min"       => "Winter cold",
        "tolerance:temp_max"       => "Summer heat",
        "tolerance:thermal_shock"  => "Day and night swing",
        "tolerance:light"          => "Not enough sun",
        "tolerance:humidity"       => "Air humidity",
        "tolerance:chilling"       => "Not enough winter chill",
        "competition"              => "Trees too close together",
        "water"                    => "Not enough water",
        "pollination"              => "Too little pollen",
        "shade"                    => "Shade from neighbours",
        "chilling"                 => "Not enough winter chill",
        "soil_depth"               => "Shallow soil (rain-fed)",
        _ => key.StartsWith("tolerance:") ? "Site tolerance: " + key.Substring(10).Replace('_', ' ') : Label(key)
    };

    // Sentences, not the engine's fragments.
    private string PlainDetail(string key, string detail, List<Core.Production.PlantForecast> plants)
    {
        // The most common species name among the plants is used as the subject. plants must hold
        // at least one entry, because First throws on an empty sequence.
        var species = plants.GroupBy(p => Name(p.SpeciesId)).OrderByDescending(g => g.Count()).First().Key;
        var zones   = plants.Select(p => p.ZoneId).Distinct().ToList();
        // The zone suffix is added only when all plants share one non-null zone. A mix of zones
        // adds nothing.
        string where = zones.Count == 1 && zones[0] != null ? " in " + ZoneName(zones[0]) : string.Empty;

        // A single-word tolerance detail is read as a rating. For example, key "tolerance:soil_ph"
        // with detail "Low" gives "<species> is rated low for soil ph (Tolerance analysis)."
        if (key.StartsWith("tolerance:") && detail is { Length: > 0 } && detail.IndexOf(' ') < 0)
            return $"{species}{where} is rated {detail.ToLowerInvariant()} for {PlainLabel(key).ToLowerInvariant()} (Tolerance analysis).";

        // The engine's "35% overlap" becomes "Crowns and roots overlap about 35 % once the trees
        // are grown."
        if (key == "competition" && detail != null && detail.EndsWith("% overlap"))
            return "Crowns and roots overlap about " + detail.Replace("% overlap"," %") + " once the trees are grown.";

        // Any other detail is returned with only its first letter capitalised. A null or empty
        // detail gives null.
        return detail is { Length: > 0 } ? char.ToUpperInvariant(detail[0]) + detail[1..] : null;
    }

    /// <summary>
    /// "hand" and null both give hand harvest. Any other value has its underscores shown as spaces,
    /// so "mechanical_shaker" gives "Harvest: mechanical shaker".
    /// </summary>
    private static string HarvestText(string method) => method switch
    {
        "hand"         => "Harvest by hand",
        not null       => "Harvest: " + method.Replace('_', ' '),
        _              => "Harvest by hand"
    };
}
}
