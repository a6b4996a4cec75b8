/*
 * Builds the forecast parts of the production window from the forecast held in `Current`: a
 * warning card for one limiting factor, a yearly harvest chart on a canvas, and a data grid. Each
 * method rebuilds its output from scratch on every call. The chart is cleared and redrawn, and the
 * table's columns and rows are replaced. The chart scales its axis to the current series and, when
 * their horizons match, to the best and worst scenarios from `ByPick`. The table switches between
 * a per-year layout and grouped per-plant rows, depending on `_groupBy.SelectedIndex`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.TestScene;
using RevitLandscapePlugin.UI.Controls;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace RevitLandscapePlugin.UI;

public sealed partial class ProductionWindow : CzResultsSheet
{
    private UIElement LimitCard(ProductionForecast f, string key, double lossKg)
    {
        // Plants with no limiting factor never match; if none match, the card still shows, with "0
        // trees" and no species names.
        var plants = f.Plants.Where(p => p.Limiting?.Key == key).ToList();
        var card = new Border { CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), Padding = new Thickness(14,12,14,12), Margin = new Thickness(0,0,0,10) };
        card.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Warning100");
        card.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Warning700");
        var grid = new DockPanel();
        var icon = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(8), Margin = new Thickness(0,0,10,0), VerticalAlignment = VerticalAlignment.Top };
        icon.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Surface");
        icon.SetResourceReference(TextElement.ForegroundProperty, "CZ.Brush.Warning700");
        // Keys starting with "tolerance:" get the salinity icon when they contain "salin" and the
        // tolerance icon otherwise. Other keys map one to one, and any unknown key falls back to
        // the warning icon.
        var glyph = CzIcons.Create(key.StartsWith("tolerance:") ? key.Contains("salin") ? "salinity" : "tolerance" : key == "water" ? "water" : key == "pollination" ? "pollination" : key == "competition" ? "collision" : key == "shade" ? "light" : "warning", 16);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        icon.Child = glyph;
        grid.Children.Add(icon);
        var stack = new StackPanel();
        var top = new DockPanel();
        var loss = new TextBlock { Text = "−" + Tons(lossKg) + " t", FontSize = 16, FontWeight = FontWeights.Bold };
        loss.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.Danger600");
        // The loss is docked right and added before the label, so the label, as the last child,
        // fills the remaining width and wraps there.
        DockPanel.SetDock(loss, Dock.Right);
        top.Children.Add(loss);
        top.Children.Add(new TextBlock { Text = PlainLabel(key), FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(top);

        // Finds the detail shared by the most matching plants. Ties go to the first group met,
        // because OrderByDescending is stable. The result is null when no plant has a detail.
        var worst = plants.Where(p => p.Limiting.Detail != null).GroupBy(p => p.Limiting.Detail).OrderByDescending(g => g.Count()).FirstOrDefault()?.Key;
        var detail = PlainDetail(key, worst, plants);
        if (!string.IsNullOrEmpty(detail))
        {
            stack.Children.Add(new TextBlock { Text = detail, FontSize     = 13, TextWrapping   = TextWrapping.Wrap, Margin=new Thickness(0,2,0,0) });
        }

        var which = new TextBlock { FontSize = 12, Margin = new Thickness(0,6,0,0), TextWrapping = TextWrapping.Wrap };
        // Exactly one plant reads "1 tree"; otherwise the count uses group separators, for example
        // 1200 gives "1,200 trees".
        which.Inlines.Add(new Run(plants.Count == 1 ? "1 tree" : $"{plants.Count:#,##0} trees")
            { FontWeight = FontWeights.SemiBold, Foreground = (Brush)Application.Current.TryFindResource("CZ.Brush.Warning700") });
        // Lists at most the two most common species. A species that covers every plant is shown
        // bare: five oaks give "Oak", while three oaks and two pines give "Oak ×3 · Pine ×2".
        var names = string.Join(" · ", plants.GroupBy(p => Name(p.SpeciesId)).OrderByDescending(g => g.Count()).Take(2)
            .Select(g => g.Count() == plants.Count ? g.Key : $"{g.Key} ×{g.Count()}"));
        which.Inlines.Add(new Run("   " + names) { Foreground = (Brush)Application.Current.TryFindResource("CZ.Brush.InkMuted") });
        stack.Children.Add(which);

        var actions = new WrapPanel { Margin = new Thickness(0,8,0,0) };
        // The button appears only when a selection callback is set. The ids are copied into a list
        // now, so a click selects the plants the card was built from.
        if (SelectPlants != null)
        {
            var show = new Button { Content = "Show them", Height = 32, Padding = new Thickness(12,0,12,0), Margin = new Thickness(0,0,8,0) };
            show.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.App");
            var ids = plants.Select(p => p.InstanceId).ToList();
            show.Click += (s, e) => SelectPlants(ids);
            actions.Children.Add(show);
        }
        // The actions panel is added only when it holds a button, so its top margin is not left as
        // empty space.
        if (actions.Children.Count > 0)
        {
            stack.Children.Add(actions);
        }

        grid.Children.Add(stack);
        card.Child = grid;
        return card;
    }

    private void OpenLibrary()
    {
        var lib = WelroViaHost.Current.Library;
        if (lib == null)
        {
            return;
        }
        // Owns the library window by the main window, except when this window is the main window,
        // so that a window is never made its own owner.
        var w = new PlantLibraryWindow(lib) { Owner = Application.Current?.MainWindow != this ? Application.Current?.MainWindow : null };
        w.Show();
    }

    private void DrawForecastChart()
    {
        var f = Current;
        var c = _forecastChart;
        // Skips drawing when there is no forecast or canvas, or while the canvas is under 50 px
        // wide, for example before layout.
        if (f == null || c == null || c.ActualWidth < 50)
        {
            return;
        }

        // The capacity curve worth drawing is the smoothed one, when this series has one.
        double[] Trend(ProductionForecast y) => y.SiteSmoothKg != null && y.SiteSmoothKg.Length == y.Horizon
            ? y.SiteSmoothKg
            : y.SiteKg;

        c.Children.Clear();
        // Best and worst scenarios join the scale only when their horizon matches, because every
        // series is indexed by the same year positions.
        var good  = ByPick(RangePick.Max);
        var worst = ByPick(RangePick.Min);
        var kgNow = Trend(f);
        var allKg = new List<double[]> { kgNow };
        if (good  != null && good.Horizon  == f.Horizon)
        {
            allKg.Add(Trend(good));
        }

        if (worst != null && worst.Horizon == f.Horizon)
        {
            allKg.Add(Trend(worst));
        }

        // Finds the largest value across all kept series in tonnes and passes it through
        // `NiceMax`. `Y` divides by this maximum, so every curve fits under the top gridline.
        var max = NiceMax(allKg.SelectMany(s => s).DefaultIfEmpty(0).Max() / 1000.0);
        var W = c.ActualWidth;
        var H = c.Height;
        // The pixel margins leave room for the value labels on the left and the year labels below.
        const double left = 34; const double right = 10; const double top = 12; const double bottom = 22;

        // Each brush falls back to a fixed colour when the theme resource is missing.
        var grid = (Brush)Application.Current.TryFindResource("CZ.Brush.Border") ?? Brushes.LightGray;
        var dim = (Brush)Application.Current.TryFindResource("CZ.Brush.InkMuted") ?? Brushes.Gray;
        var green = (Brush)Application.Current.TryFindResource("CZ.Brush.Canopy600") ?? Brushes.Green;
        var fill = (Brush)Application.Current.TryFindResource("CZ.Brush.Canopy50") ?? Brushes.Honeydew;

        // Spreads year indices evenly across the plot width. With a horizon of 11, index 5 lands
        // in the middle, and a one-year horizon is centred at 0.5.
        double X(int y) => left + (W - left - right) * (f.Horizon <= 1 ? 0.5 : (double)y / (f.Horizon - 1));
        // Converts kg to tonnes and maps 0 to the bottom and `max` to the top. With `max` at 10 t,
        // 5000 kg sits halfway up the plot.
        double Y(double z) => top + (H - top - bottom) * (1 - z / 1000.0 / max);

        // Draws six gridlines at fifths of `max`, with a heavier baseline. Labels keep one decimal
        // when `max` is below 5.
        for (var i = 0; i <= 5; i++)
        {
            var v = max * i / 5.0;
            var ypx = top + (H - top - bottom) * (1 - i / 5.0);
            c.Children.Add(new Line { X1 = left, X2 = W - right, Y1 = ypx, Y2 = ypx, Stroke = grid, StrokeThickness = i == 0 ? 1 : 0.6 });
            var l = new TextBlock { Text = v.ToString(max < 5 ? "0.#" : "0", System.Globalization.CultureInfo.InvariantCulture), FontSize = 10, Foreground = dim };
            Canvas.SetLeft(l, 2);
            Canvas.SetTop(l, ypx - 7);
            c.Children.Add(l);
        }

        // The step keeps the year labels to about six. A horizon of 20 gives a step of ceil(20/6)
        // = 4, so labels fall at indices 0, 4, 8, 12 and 16.
        var step = Math.Max(1, (int)Math.Ceiling(f.Horizon / 6.0));
        for (var y = 0; y < f.Horizon; y += step)
        {
            var l = new TextBlock { Text = f.Years[y].ToString(System.Globalization.CultureInfo.InvariantCulture), FontSize = 10, Foreground = dim };
            Canvas.SetLeft(l, X(y) - 12);
            Canvas.SetTop(l, H - bottom + 4);
            c.Children.Add(l);
        }

        void Line(double[] s, DoubleCollection dash, double thickness)
        {
            var pl = new Polyline { Stroke = green, StrokeThickness = thickness, StrokeDashArray = dash };
            for (var y = 0; y < f.Horizon; y++)
            {
                pl.Points.Add(new Point(X(y), Y(s[y])));
            }

            c.Children.Add(pl);
        }
        // The area under the current curve is closed by two baseline points, one under the last
        // year and one under the first.
        var area = new Polygon { Fill = fill };
        for (var y = 0; y < f.Horizon; y++)
        {
            area.Points.Add(new Point(X(y), Y(kgNow[y])));
        }

        area.Points.Add(new Point(X(f.Horizon - 1), Y(0)));
        area.Points.Add(new Point(X(0), Y(0)));
        // The area is added before any line, so the lines paint over it; canvas drawing order
        // follows child order.
        c.Children.Add(area);

        // The range is two trajectories, not a shaded band: the one the plants produce given their luck, and the one they
        // produce given the bad luck.
        if (good != null && !ReferenceEquals(good, f) && good.Horizon == f.Horizon)
        {
            var s = Trend(good);
            Line(s, new DoubleCollection { 4, 3 }, 1.6);
        }

        if (worst != null && !ReferenceEquals(worst, f) && worst.Horizon == f.Horizon)
        {
            var s = Trend(worst);
            Line(s, new DoubleCollection { 1, 2 }, 1.6);
        }

        // The current curve is added last, solid and thickest, so it sits on top of both scenario
        // lines.
        Line(kgNow, null, 2.4);

        // The distinctive features. “Today” tells someone reading the chart where the present falls; the halving year and the
        // peak are the years the grower asks about.
        var nowYear = DateTime.Today.Year + (int)Math.Round(SceneState.Current?.CurrentAnalysisYearOffset ?? 0);
        var nowIndex = Array.IndexOf(f.Years, nowYear);
        if (nowIndex > 0)
        {
            c.Children.Add(new Line { X1 = X(nowIndex), X2 = X(nowIndex), Y1 = top, Y2 = H - bottom, Stroke = dim, StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 2, 3 } });
        }

        // Places a dot on the current curve with a label 22 px above it. The label is kept inside
        // the plot horizontally and never goes above the canvas top.
        void Mark(int? yr, string text)
        {
            if (yr == null)
            {
                return;
            }

            var idx = Array.IndexOf(f.Years, yr.Value);
            if (idx < 0)
            {
                return;
            }

            var dot = new Ellipse { Width = 8, Height = 8, Fill = green };
            Canvas.SetLeft(dot, X(idx) - 4);
            Canvas.SetTop(dot, Y(kgNow[idx]) - 4);
            c.Children.Add(dot);
            var tip = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(6,1,6,1), Child = new TextBlock { Text = text, FontSize = 10 } };
            tip.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Surface");
            // Measuring with unlimited space gives `DesiredSize` before layout, so the label can
            // be centred on the point.
            tip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // A label 80 px wide at X = 300 starts at 260, but it is clamped between `left` and W
            // − `right` − 80.
            var tx = Math.Max(left, Math.Min(W - right - tip.DesiredSize.Width, X(idx) - tip.DesiredSize.Width / 2));
            Canvas.SetLeft(tip, tx);
            Canvas.SetTop(tip, Math.Max(0, Y(kgNow[idx]) - 22));
            c.Children.Add(tip);
        }

        var m = f.Milestones;
        // The half-harvest mark is left out when it falls on the peak year, so the two labels do
        // not overlap.
        if (m.HalfProductionYear != m.PeakYear)
        {
            Mark(m.HalfProductionYear, $"{m.HalfProductionYear} · half of full harvest");
        }

        // The peak label also shows the tonnage read from the current curve at that year.
        if (m.PeakYear is int peak)
        {
            var idx = Array.IndexOf(f.Years, peak);
            if (idx >= 0)
            {
                Mark(m.PeakYear, $"peak {m.PeakYear} · {Tons(kgNow[idx])} t");
            }
        }
    }

    private void ShowTable()
    {
        // Each column binds through the indexer path "[key]", which is why every row is a
        // `Dictionary<string, string>`.
        void Col(string header, string key)
        {
            _table.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding($"[{key}]") });
        }

        var f = Current;
        if (f == null)
        {
            return;
        }

        _table.Columns.Clear();
        var rows = new List<Dictionary<string, string>>();
        // Index 0, or no selection (−1), gives one row per year.
        if (_groupBy.SelectedIndex <= 0)
        {
            Col("Year", "Year");
            Col("#", "N");
            Col("Fresh harvest (t)", "Kg");
            foreach (var s in f.Products)
            {
                // Product columns are keyed by product id, so two products with the same name
                // still get separate cells.
                Col(s.Name + " (" + s.Unit + ")", "P_" + s.ProductId);
            }

            Col("Harvest labour (worker-h)", "H");
            Col("Revenue (" + f.Currency + ")", "Rev");
            Col("Cumulative (" + f.Currency + ")", "Cum");
            for (var y = 0; y < f.Horizon; y++)
            {
                var row = new Dictionary<string, string>
                {
                    ["Year"] = f.Years[y].ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["N"] = (y + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Kg"] = T(f.SiteKg[y]), ["Rev"] = M(f.Revenue[y]), ["Cum"] = M(f.CumulativeRevenue[y]),
                    ["H"] = M(f.HarvestHours[y])
                };
                foreach (var s in f.Products)
                {
                    row["P_" + s.ProductId] = M(s.Quantity[y]);
                }

                rows.Add(row);
            }
        }
        else
        {
            // Index 1 groups by zone and 2 by species; any higher index gives one group per plant,
            // with the instance id added to the label to keep the keys distinct.
            Func<PlantForecast, string> key = _groupBy.SelectedIndex == 1 ? p => ZoneName(p.ZoneId)
                : _groupBy.SelectedIndex == 2 ? p => Name(p.SpeciesId) : p => $"{p.Label} ({p.InstanceId})";
            // The header is the selected item as a string, which is null when the item is not a
            // string.
            Col(_groupBy.SelectedItem as string, "G");
            if (_groupBy.SelectedIndex == 3)
            {
                Col("System", "S");
                Col("Limiting", "L");
            }
            for (var y = 0; y < f.Horizon; y++)
            {
                Col(f.Years[y].ToString(System.Globalization.CultureInfo.InvariantCulture), "y" + y);
            }

            foreach (var g in f.Plants.GroupBy(key).OrderBy(g => g.Key))
            {
                var row = new Dictionary<string, string> { ["G"] = g.Key };
                if (_groupBy.SelectedIndex == 3)
                {
                    // System and limiting factor are read from the group's first plant; in the
                    // per-plant grouping each group is keyed by one instance id.
                    row["S"] = g.First().System;
                    row["L"] = g.First().Limiting?.Label ?? string.Empty;
                }
                for (var y = 0; y < f.Horizon; y++)
                {
                    // Sums the plants' kg for each year, formatted as a whole number with
                    // invariant group separators.
                    row["y" + y] = g.Sum(p => p.Kg[y]).ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture);
                }

                rows.Add(row);
            }
            var total = new Dictionary<string, string> { ["G"] = "Whole site (kg)" };
            for (var y = 0; y < f.Horizon; y++)
            {
                total["y" + y] = f.SiteKg[y].ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture);
            }

            // The whole-site total is inserted at the top, after the groups have been sorted by
            // key.
            rows.Insert(0, total);
        }
        // A new list is assigned on each call, so the grid rebinds to the new columns and rows.
        _table.ItemsSource = rows;
    }
}
