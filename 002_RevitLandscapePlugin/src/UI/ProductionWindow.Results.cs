/*
 * Draws and fills the result views of the production window for the forecast in Current, with the
 * other runs in _forecasts used as comparison. DrawCharts builds a stacked yield chart, with
 * dashed whole-site lines from the plain max and min runs, and a revenue chart with yearly bars
 * and a cumulative line. Both charts share NiceMax for round axis tops and Axes for gridlines and
 * year labels. ShowMap exports one yield-map image per scenario and year and caches it. The grid
 * methods fill DataGrids from string dictionaries bound by indexer paths, and ExportCsv writes one
 * scenario's per-plant yields to disk.
 */
using Microsoft.Win32;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using WMediaColor = System.Windows.Media.Color;
using WPoint = System.Windows.Point;

namespace RevitLandscapePlugin.UI
{
    public sealed partial class ProductionWindow : Controls.CzResultsSheet
    {
        /// <summary>
        /// Redraws both canvases from scratch, so it can run after every resize or option change;
        /// it draws nothing until the chart has been laid out wider than 50 px.
        /// </summary>
        private void DrawCharts()
        {
            var f = Current;
            _chart.Children.Clear();
            _revenueChart.Children.Clear();
            if (f == null || _chart.ActualWidth < 50) return;
            // The envelope runs are the forecasts with Max or Min picks and no system override or
            // cultivar swap, so the dashed lines show only the range spread.
            var opt = _forecasts.FirstOrDefault(x =>
                x.Scenario.Pick == RangePick.Max && x.Scenario.SystemOverride == null && x.Scenario.CultivarSwap.Count == 0);
            var pess = _forecasts.FirstOrDefault(x =>
                x.Scenario.Pick == RangePick.Min && x.Scenario.SystemOverride == null && x.Scenario.CultivarSwap.Count == 0);

            // Selector index 1 groups the bands by species name; any other index groups them by
            // system.
            Func<PlantForecast, string> seriesKey = _chartBy.SelectedIndex == 1
                ? (p => Name(p.SpeciesId))
                : (Func<PlantForecast, string>)(p => p.System);
            // Each series sums its plants' Kg year by year; the largest total comes first, so it
            // becomes the bottom band.
            var series = f.Plants.GroupBy(seriesKey)
                                .Select(g => (Name: g.Key, Kg: Enumerable.Range(0, f.Horizon).Select(t => g.Sum(p => p.Kg[t])).ToArray()))
                                .OrderByDescending(g => g.Kg.Sum()).ToList();
            var maxKg = f.SiteKg.DefaultIfEmpty(0).Max();
            if (pess != null && pess.Horizon == f.Horizon) maxKg = Math.Max(maxKg, pess.SiteKg.Max());
            // The scale is rounded in tonnes: a peak of 3,400 kg gives NiceMax(3.4) = 5, so the
            // axis top is 5,000 kg.
            maxKg = NiceMax(maxKg / 1000.0) * 1000;

            // The width comes from the laid-out size, but the height comes from the fixed Height
            // property.
            double W = _chart.ActualWidth, H = _chart.Height;
            const double left = 56, right = 12, topM = 22, bottom = 26;
            Axes(_chart, W, H, left, right, topM, bottom, maxKg / 1000.0, "t", f);

            // Holds, for each year, the top of the bands drawn so far.
            var runKg = new double[f.Horizon];
            _chartLegend.Children.Clear();
            for (int si = 0; si < series.Count; si++)
            {
                // Colours repeat once there are more series than palette entries.
                var col = Palette[si % Palette.Length];
                var band = new Polygon { Fill = new SolidColorBrush(WMediaColor.FromArgb(190, col.R, col.G, col.B)), Stroke = new SolidColorBrush(col), StrokeThickness = 1 };
                // The top edge runs left to right at running total plus this series, then returns
                // right to left along the previous top, which closes the band.
                for (int t = 0; t < f.Horizon; t++) band.Points.Add(new WPoint(PX(t), PY(runKg[t] + series[si].Kg[t])));
                for (int t = f.Horizon - 1; t >= 0; t--) band.Points.Add(new WPoint(PX(t), PY(runKg[t])));
                _chart.Children.Add(band);
                // This must follow the drawing, so that the next band starts on this one's top
                // edge.
                for (int t = 0; t < f.Horizon; t++) runKg[t] += series[si].Kg[t];
                AddLegend(band.Fill, band.Stroke, series[si].Name);
            }
            // Both envelope runs must share this horizon, because their SiteKg values are read by
            // the same year index.
            if (opt != null && pess != null && opt.Horizon == f.Horizon && pess.Horizon == f.Horizon)
            {
                var edge = new SolidColorBrush(WMediaColor.FromRgb(90, 96, 104));
                foreach (var vals in new[] { pess.SiteKg, opt.SiteKg })
                {
                    var line = new Polyline { Stroke = edge, StrokeThickness = 1.5, StrokeDashArray = new DoubleCollection { 4, 3 } };
                    for (int t = 0; t < f.Horizon; t++) line.Points.Add(new WPoint(PX(t), PY(vals[t])));
                    _chart.Children.Add(line);
                }
                AddLegend(null, edge, "Optimistic (top) and pessimistic (bottom), whole site", true);
            }
            // revenue
            double rmax = NiceMax(f.Revenue.DefaultIfEmpty(0).Max());
            // The right-hand axis is scaled to the final cumulative value.
            double cmax = NiceMax(f.CumulativeRevenue.DefaultIfEmpty(0).LastOrDefault());
            // Falls back to the yield chart's width when the revenue canvas has not been laid out
            // yet.
            double RW = _revenueChart.ActualWidth > 50 ? _revenueChart.ActualWidth : W, RH = _revenueChart.Height;
            // A right margin of 70 leaves room for the cumulative labels placed at RW - 64.
            Axes(_revenueChart, RW, RH, left, 70, topM, bottom, rmax, f.Currency + " / yr", f, bars: true);
            for (int i = 0; i <= 4; i++)
            {
                var lab = new TextBlock { Text = (cmax * i / 4).ToString("#,##0", CultureInfo.InvariantCulture), FontSize = 10, Foreground = new SolidColorBrush(Palette[0]) };
                Canvas.SetLeft(lab, RW - 70 + 6); Canvas.SetTop(lab, RPY2(cmax * i / 4) - 7);
                _revenueChart.Children.Add(lab);
            }
            var clab = new TextBlock { Text = "cumulative", FontSize = 10, Foreground = new SolidColorBrush(Palette[0]) };
            Canvas.SetLeft(clab, RW - 70 + 6); Canvas.SetTop(clab, 0);
            _revenueChart.Children.Add(clab);
            // Each bar takes 60% of its year slot, with a minimum of 2 px: for RW 700 and 20
            // years, (700 - 56 - 70) / 20 * 0.6 ≈ 17.2 px.
            double barW = Math.Max(2, (RW - left - 70) / f.Horizon * 0.6);
            for (int t = 0; t < f.Horizon; t++)
            {
                // The height is measured from the zero baseline; Math.Max keeps a negative revenue
                // from producing a negative Rectangle height.
                var bar = new Rectangle { Width = barW, Height = Math.Max(0, RPY(0) - RPY(f.Revenue[t])), Fill = new SolidColorBrush(Palette[1]) };
                Canvas.SetLeft(bar, RPX(t) - barW / 2); Canvas.SetTop(bar, RPY(f.Revenue[t]));
                _revenueChart.Children.Add(bar);
            }
            var line2 = new Polyline { Stroke = new SolidColorBrush(Palette[0]), StrokeThickness = 2 };
            for (int t = 0; t < f.Horizon; t++) line2.Points.Add(new WPoint(RPX(t), RPY2(f.CumulativeRevenue[t])));
            _revenueChart.Children.Add(line2);
            _revenueNote.Text = f.Products.All(p => !p.Price.HasValue)
                ? "No prices yet: enter a price per product in Scenarios and prices, then run again."
                : "Gross revenue (estimate) = quantity x your price, with the yearly change. Running costs: see Budget.";

            // These local functions capture the margins, sizes and scale maxima above. PX spreads
            // the years from edge to edge and centres a one-year horizon.
            double PX(int t) => left + (W - left - right) * (f.Horizon <= 1 ? 0.5 : (double)t / (f.Horizon - 1));
            double PY(double kg) => topM + (H - topM - bottom) * (1 - kg / maxKg);
            // RPX centres each bar in its slot with (t + 0.5) / Horizon, matching the bars mode of
            // Axes.
            double RPX(int t) => left + (RW - left - 70) * ((t + 0.5) / f.Horizon);
            double RPY(double v) => topM + (RH - topM - bottom) * (1 - v / rmax);
            double RPY2(double v) => topM + (RH - topM - bottom) * (1 - v / cmax);
            // Line entries pass a null fill, and dashed entries copy the chart's 4-3 dash pattern
            // onto the swatch.
            void AddLegend(Brush fill, Brush stroke, string text, bool dashed = false)
            {
                var swatch = new Rectangle { Width = 14, Height = 10, Fill = fill, Stroke = stroke, StrokeThickness = dashed ? 1.5 : 1, Margin = new Thickness(0, 0, 4, 0) };
                if (dashed) swatch.StrokeDashArray = new DoubleCollection { 4, 3 };
                var item = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 12, 4) };
                item.Children.Add(swatch);
                item.Children.Add(new TextBlock { Text = text, FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
                _chartLegend.Children.Add(item);
            }
        }

        /// <summary>
        /// Returns the smallest of 1, 2, 2.5, 5 or 10 times a power of ten that is at least v. For
        /// v = 0.072, pow is 0.01 and the result is 0.1. A non-positive v gives 1, so the scale
        /// never divides by zero.
        /// </summary>
        private static double NiceMax(double v)
        {
            if (v <= 0) return 1;
            double pow = Math.Pow(10, Math.Floor(Math.Log10(v)));
            foreach (double m in new[] { 1, 2, 2.5, 5, 10 }) if (m * pow >= v) return m * pow;
            // Reached only if floating-point rounding leaves 10 * pow still below v.
            return 10 * pow;
        }

        /// <summary>
        /// Draws five gridlines at quarters of max, with a heavier baseline, and value labels
        /// right-aligned in the left margin. It then places year labels, spaced so that there are
        /// at most about 15 of them.
        /// </summary>
        private static void Axes(Canvas c, double W, double H, double left, double right, double top, double bottom,
                                 double max, string unit, ProductionForecast f, bool bars = false)
        {
            var line = new SolidColorBrush(WMediaColor.FromRgb(200, 204, 210));
            for (int i = 0; i <= 4; i++)
            {
                double y = top + (H - top - bottom) * (1 - i / 4.0);
                c.Children.Add(new Line { X1 = left, X2 = W - right, Y1 = y, Y2 = y, Stroke = line, StrokeThickness = i == 0 ? 1 : 0.5 });
                // Large maxima get thousands separators; small ones keep up to two decimals.
                var lab = new TextBlock { Text = (max * i / 4).ToString(max >= 100 ? "#,##0" : "0.##", CultureInfo.InvariantCulture), FontSize = 10, Foreground = Brushes.DimGray, Width = left - 6, TextAlignment = TextAlignment.Right };
                Canvas.SetLeft(lab, 0); Canvas.SetTop(lab, y - 7);
                c.Children.Add(lab);
            }
            var u = new TextBlock { Text = unit, FontSize = 10, Foreground = Brushes.DimGray };
            Canvas.SetLeft(u, 4); Canvas.SetTop(u, 0);
            c.Children.Add(u);
            // For a 40-year horizon the stride is 3, so labels fall on indexes 0, 3, …, 39.
            int stride = Math.Max(1, (int)Math.Ceiling(f.Horizon / 15.0));
            for (int t = 0; t < f.Horizon; t += stride)
            {
                // The bars mode uses slot centres as RPX does; otherwise the x position matches
                // PX.
                double x = left + (W - left - right) * (bars ? (t + 0.5) / f.Horizon : (f.Horizon <= 1 ? 0.5 : (double)t / (f.Horizon - 1)));
                var lab = new TextBlock { Text = f.Years[t].ToString(CultureInfo.InvariantCulture), FontSize = 10, Foreground = Brushes.DimGray };
                Canvas.SetLeft(lab, x - 12); Canvas.SetTop(lab, H - bottom + 4);
                c.Children.Add(lab);
            }
        }

        /// <summary>
        /// Shows the map for the slider's year, rounded and clamped into the horizon, and only once
        /// tree data has been gathered.
        /// </summary>
        private void ShowMap()
        {
            var f = Current;
            if (f == null || _gather == null || _gather.Trees.Count == 0) return;
            int year = (int)Math.Round(_yearSlider.Value);
            year = Math.Max(0, Math.Min(f.Horizon - 1, year));
            _yearLabel.Text = $"{f.Years[year]} (year {year + 1}): {T(f.SiteKg[year])} t";
            // The cache key joins scenario id and year index, so each map is exported at most once
            // while it stays cached.
            string key = f.Scenario.Id + "|" + year, path;
            if (!_mapCache.TryGetValue(key, out BitmapImage img))
            {
                try
                {
                    path = ProductionShared.ExportYieldMap(f, _gather, year, _mapDir, _mapMax);
                    img = new BitmapImage();
                    // OnLoad reads the whole file during EndInit, so the file is not held open.
                    // Freeze makes the image immutable.
                    img.BeginInit(); img.CacheOption = BitmapCacheOption.OnLoad; img.UriSource = new Uri(path); img.EndInit(); img.Freeze();
                    _mapCache[key] = img;
                }
                catch (Exception ex) { StatusLabel.Text = "Map failed: " + ex.Message; return; }
            }
            _map.Source = img;
        }

        /// <summary>
        /// Builds one column per forecast, bound to dictionary keys s0, s1, …, with key K holding
        /// the row label.
        /// </summary>
        private void ShowCompare()
        {
            if (_forecasts == null) return;
            _compare.Columns.Clear();
            _compare.Columns.Add(new DataGridTextColumn { Header = "", Binding = new Binding("[K]") });
            for (int i = 0; i < _forecasts.Count; i++)
                _compare.Columns.Add(new DataGridTextColumn { Header = _forecasts[i].Scenario.Name, Binding = new Binding("[s" + i + "]") });
            var rows = new List<Dictionary<string, string>>();
            // Adds one row by applying the getter to every forecast in column order.
            void Row(string label, Func<ProductionForecast, string> v)
            {
                var d = new Dictionary<string, string> { ["K"] = label };
                for (int i = 0; i < _forecasts.Count; i++) d["s" + i] = v(_forecasts[i]);
                rows.Add(d);
            }
            Row("First harvest", f => f.Milestones.FirstHarvestYear?.ToString(CultureInfo.InvariantCulture) ?? "-");
            Row("Full production (all trees)", f => f.Milestones.FullProductionYear?.ToString(CultureInfo.InvariantCulture) ?? "-");
            Row("Peak year", f => f.Milestones.PeakYear?.ToString(CultureInfo.InvariantCulture) ?? "-");
            foreach (int yr in new[] { 1, 5, 10, 20, 30 })
            {
                int capture = yr;
                // Harvest year n reads index n - 1, and a horizon shorter than n shows "-".
                Row($"Harvest year {capture} (t)", f => capture <= f.Horizon ? T(f.SiteKg[capture - 1]) : "-");
            }
            Row("Total over the horizon (t)", f => T(f.SiteKg.Sum()));
            // Index 9 is year 10.
            Row("Harvest labour, year 10 (worker-h)", f => f.Horizon >= 10 ? M(f.HarvestHours[9]) : "-");
            Row("Cumulative revenue", f => M(f.CumulativeRevenue.LastOrDefault()) + " " + f.Currency);
            // Takes the first key of LimitingSummary, and shows "none" when that is empty.
            Row("Main limiting factor", f => f.LimitingSummary().Select(kv => Label(kv.Key)).FirstOrDefault() ?? "none");
            _compare.ItemsSource = rows;
        }

        /// <summary>
        /// Strips the 10-character "tolerance:" prefix and turns underscores into spaces, so
        /// "tolerance:late_frost" becomes "Tolerance: late frost". Unknown keys come back
        /// unchanged.
        /// </summary>
        private static string Label(string key)
        {
            if (key.StartsWith("tolerance:")) return "Tolerance: " + key.Substring(10).Replace('_', ' ');
            return key switch { "water" => "Water supply", "pollination" => "Pollination", "shade" => "Shading",
                                "competition" => "Competition", "chilling" => "Winter chilling",
                                "soil_depth" => "Shallow soil (rainfed)", _ => key };
        }

        /// <summary>
        /// Makes one row per LimitingSummary entry, linked to the plants whose own limiting key
        /// matches it.
        /// </summary>
        private void ShowLimits()
        {
            var f = Current;
            _limits.Columns.Clear();
            foreach (var (h, bind) in new[] { ("Limiting factor", "F"), ("Plants limited by it", "N"),
                                              ("Harvest lost over the horizon (t, estimate)", "Loss"), ("Typical cause", "D"), ("Analysis", "A") })
                _limits.Columns.Add(new DataGridTextColumn { Header = h, Binding = new Binding("[" + bind + "]") });
            var rows = new List<Dictionary<string, string>>();
            foreach (var kv in f.LimitingSummary())
            {
                // The matched plants give the count, their most frequent Detail as the typical
                // cause, and the first plant's Analysis.
                var aff = f.Plants.Where(p => p.Limiting?.Key == kv.Key).ToList();
                rows.Add(new Dictionary<string, string>
                {
                    ["F"] = Label(kv.Key),
                    ["N"] = aff.Count.ToString(CultureInfo.InvariantCulture),
                    ["Loss"] = T(kv.Value),
                    ["D"] = aff.GroupBy(p => p.Limiting.Detail).OrderByDescending(g => g.Count()).First().Key ?? string.Empty,
                    ["A"] = aff.First().Limiting.Analysis
                });
            }
            _limits.ItemsSource = rows;
        }

        /// <summary>
        /// Makes one row per assumption of the current forecast; a missing source shows blank and a
        /// missing confidence shows "-".
        /// </summary>
        private void ShowAssumptions()
        {
            var f = Current;
            _assumptions.Columns.Clear();
            foreach (var (h, bind) in new[] { ("Plant", "S"), ("System", "Sys"), ("Value", "F"), ("min / typ / max", "V"),
                                              ("Source", "Src"), ("Confidence", "C"), ("", "Review") })
                _assumptions.Columns.Add(new DataGridTextColumn { Header = h, Binding = new Binding("[" + bind + "]") });
            _assumptions.ItemsSource = f.Assumptions.Select(a => new Dictionary<string, string>
            {
                ["S"] = Name(a.SpeciesId), ["Sys"] = a.System, ["F"] = a.Field, ["V"] = a.Value,
                ["Src"] = a.Source ?? string.Empty, ["C"] = a.Confidence ?? "-", ["Review"] = a.NeedsReview ? "needs review" : string.Empty
            }).ToList();
        }

        /// <summary>
        /// Writes one CSV row per plant and a whole-site total, with one column per forecast year,
        /// into a new output directory.
        /// </summary>
        private void ExportCsv()
        {
            var f = Current;
            if (f == null) return;
            var dir = WelroViaHost.Current.NewOutputDirectory("Production");
            Directory.CreateDirectory(dir);
            var path = System.IO.Path.Combine(dir, "production_" + f.Scenario.Id + ".csv");
            // The header has six descriptive columns followed by the years, and the data rows
            // follow the same order.
            var lines = new List<string> { "Plant,Id,Species,Zone,System,Limiting factor," + string.Join(",", f.Years) };
            foreach (var p in f.Plants)
                lines.Add($"\"{p.Label}\",{p.InstanceId},\"{Name(p.SpeciesId)}\",\"{ZoneName(p.ZoneId)}\",{p.System},\"{p.Limiting?.Label}\"," +
                          string.Join(",", p.Kg.Select(k => k.ToString("0.##", CultureInfo.InvariantCulture))));
            // The whole-site row leaves the six descriptive columns empty so its yields line up
            // with the year columns.
            lines.Add("Whole site,,,,,," + string.Join(",", f.SiteKg.Select(k => k.ToString("0.##", CultureInfo.InvariantCulture))));
            File.WriteAllLines(path, lines);
            StatusLabel.Text = "Saved " + path;
            // Opens the folder in the shell; any failure is ignored because the file has already
            // been written and its path shown.
            try { Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true }); } catch (Exception) { }
        }
    }
}
