/*
 * Draws the management window's soil salinity history and pulls sensor readings from the cloud.
 * For every zone with tests or predictions, RenderSalinityHistory adds a heading, a canvas chart
 * built by SalinityChart, and one info bar per check that compares a lab test with what a
 * prediction expected for that date. GetSensorReadings first requires sign-in and a cloud site,
 * then PullSensorReadings pages through the remote readings, advancing the stored cursor in
 * _data.Settings and merging them into _data.Sensors. The project is marked changed and the advice
 * is refreshed only when readings were added or replaced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Salinity;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;
using WelroVia.Desktop.Cloud;
using WelroVia.Desktop.Shell;

namespace WelroVia.Desktop.Manage
{
    public sealed partial class ManagementWindow : CzDialogWindow
    {
        /// <summary>How the predicted soil salinity and the test
        /// results relate, in time.</summary>
        private void RenderSalinityHistory(System.Windows.Controls.StackPanel body)
        {
            var project = _state.Project;
            // Only tests that carry an ec_ds_m value are kept; SalinityChart later reads that
            // value with the null-forgiving operator and relies on this filter.
            var tests = _data.Measurements.Where(m => SoilWaterTests.IsTest(m)
                                                      && m.Value("ec_ds_m") != null).ToList();
            var predictions = project.SalinityPredictions ?? new List<SalinityPrediction>();
            var checks = SalinityHistory.Checks(project);
            // A test with no zone counts for every zone, so a single zone-less test makes every
            // zone of the project appear here.
            var zones = project.Zones.Where(z => tests.Any(t => t.ZoneId == z.Id || t.ZoneId == null)
                || predictions.Any(p => p.ZoneId == z.Id)).ToList();
            // With no zone to show, not even the section heading is added.
            if (zones.Count == 0) return;
            body.Children.Add(ShellUi.Section("Soil salinity over the years", null, null));
            body.Children.Add(ShellUi.Text(Tx("Each soil test, the irrigation water's salinity and what the "
                + "last salinity simulation predicted. Each new lab test is compared with what was predicted "
                + "for its date: a large gap is a reason to check the leaching, the drainage and the water "
                + "test, not to trust the numbers blindly."), 12.5, null, "CZ.Brush.InkMuted"));
            foreach (var zone in zones)
            {
                // Sorting uses an ordinal comparison of the date text, so the order follows the
                // characters of the stored dates rather than parsed dates.
                var soil = tests.Where(t => t.Kind == "soil_test" && (t.ZoneId == zone.Id || t.ZoneId == null))
                                .OrderBy(t => t.Date, StringComparer.Ordinal).ToList();
                var wat = tests.Where(t => t.Kind == "water_test" && (t.ZoneId == zone.Id || t.ZoneId == null))
                               .OrderBy(t => t.Date, StringComparer.Ordinal).ToList();
                // Only the prediction with the greatest MadeOn text is charted for the zone; older
                // ones appear only through the checks.
                var pred = predictions.Where(p => p.ZoneId == zone.Id)
                                      .OrderByDescending(p => p.MadeOn, StringComparer.Ordinal).FirstOrDefault();
                var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 8, 0, 4) };
                panel.Children.Add(ShellUi.Text(zone.Name, 14, System.Windows.FontWeights.SemiBold, "CZ.Brush.Ink"));
                panel.Children.Add(SalinityChart(soil, wat, pred));
                foreach (var c in checks.Where(c => c.Zone == zone))
                {
                    // The sign of Verdict picks both the wording and the bar kind: above zero
                    // gives Warn, below zero gives Ok, and zero gives Info.
                    string verdict = c.Verdict > 0 ? Tx("saltier than predicted: check the leaching, the drainage and the latest water test")
                        : c.Verdict < 0 ? Tx("less salty than predicted") : Tx("as predicted");
                    string text = Tr.F("Lab test of {0}: soil salinity {1} dS/m. The simulation of {2} expected {3} dS/m by then (range {4} to {5}): {6}.",
                        SoilWaterTests.Source(c.Test.Date, c.Test.Text), N(c.Measured), c.Prediction.MadeOn,
                        N(c.P50), N(c.P10), N(c.P90), verdict);
                    panel.Children.Add(CzInfoBar.Create(c.Verdict > 0 ? CzInfoBarKind.Warn : c.Verdict < 0 ? CzInfoBarKind.Ok : CzInfoBarKind.Info, text, null));
                }
                // When no check uses the newest prediction yet, a forward-looking line is shown
                // instead, quoting its one-year value and a later one.
                if (pred != null && !checks.Any(c => c.Zone == zone && c.Prediction == pred))
                {
                    var at1 = SalinityHistory.At(pred, 1);
                    // For a two-year prediction, Math.Min gives 2, so the text reads "in 2 years";
                    // if that year has no value, the one-year P50 is repeated.
                    var at3 = SalinityHistory.At(pred, Math.Min(3, pred.Years.Count));
                    if (at1 != null)
                        panel.Children.Add(ShellUi.Text(Tr.F("The simulation of {0} expects {1} dS/m in a year and {2} dS/m in {3} years. A soil test then will show whether the plan works.",
                            pred.MadeOn, N(at1.Value.P50), N(at3?.P50 ?? at1.Value.P50), Math.Min(3, pred.Years.Count)), 12.5, null, "CZ.Brush.InkMuted"));
                }
                body.Children.Add(panel);
            }
        }

        /// <summary>
        /// One decimal from 10 upward, otherwise two, always with a point: 12.34 gives "12.3" and
        /// 3.456 gives "3.46".
        /// </summary>
        private static string N(double v) => v.ToString(v >= 10 ? "0.#" : "0.##", CultureInfo.InvariantCulture);

        private static System.Windows.FrameworkElement SalinityChart(List<FarmMeasurement> soil,
            List<FarmMeasurement> water, SalinityPrediction pred)
        {
            var dates = new List<DateTime>();
            void ConsiderDate(DateTime? d) { if (d.HasValue) dates.Add(d.Value); }
            foreach (var m in soil.Concat(water)) ConsiderDate(ParseDate(m.Date));
            DateTime? madeOn = pred == null ? null : ParseDate(pred.MadeOn);
            ConsiderDate(madeOn);
            if (madeOn != null)
            {
                // The prediction is drawn up to the later of two years or one year past the latest
                // date, capped at its length. Example: made 2022-01-01, last test 2023-07-01, so
                // 1.5 + 1 = 2.5 years of a five-year prediction are shown.
                dates.Add(madeOn.Value.AddDays(365.25 * Math.Min(pred.Years.Count,
                    Math.Max(2.0, (dates.Max() - madeOn.Value).TotalDays / 365.25 + 1.0))));
            }
            // No parseable date at all gives an empty placeholder instead of a chart.
            if (dates.Count == 0) return new System.Windows.Controls.Border();
            // A 30-day margin on each side keeps the first and last points off the edges.
            var t0 = dates.Min().AddDays(-30);
            var t1 = dates.Max().AddDays(30);
            var values = soil.Select(m => m.Value("ec_ds_m")!.Value)
                             .Concat(water.Select(m => m.Value("ec_ds_m")!.Value)).ToList();
            // P90 values are included so the top of the shaded band also fits under the scale.
            if (pred != null) values.AddRange(pred.Years.Select(y => y.P90));
            System.Windows.Media.Brush Res(string key) =>
                (System.Windows.Media.Brush?)System.Windows.Application.Current.TryFindResource(key)
                    ?? System.Windows.Media.Brushes.Gray;
            // Adds 10% headroom with a floor of 1 dS/m. Example: a highest value of 4.2 gives
            // 4.62.
            double highest = Math.Max(1, values.Count > 0 ? values.Max() * 1.1 : 1);
            // A 'nice' scale: a step of 0.1..100 dS/m, with 3, 4 or 5 equal
            // grid lines, choosing the smallest top that holds the highest value.
            double[] steps = { 0.1, 0.2, 0.25, 0.5, 1, 2, 2.5, 5, 10, 20, 25, 50, 100 };
            int rows = 3;
            double gap = 1;
            double vmax = double.MaxValue;
            // With highest 4.62, three rows need a step of 2 (top 6), four need 2 (top 8) and five
            // need 1 (top 5). Five rows of 1 win; on a tie the smaller row count stays because the
            // comparison is strict.
            foreach (int n in new[] { 3, 4, 5 })
            {
                double step = steps.First(s => s * n >= highest);
                if (step * n < vmax) { vmax = step * n; rows = n; gap = step; }
            }
            // The plot area runs from x 44 to 628 with its baseline at y 144 and a height of 130
            // pixels; these constants recur in X, Y and the axes.
            var canvas = new System.Windows.Controls.Canvas { Width = 640, Height = 170,
                Margin = new System.Windows.Thickness(0, 4, 0, 4), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            System.Windows.Media.Brush ink = Res("CZ.Brush.InkMuted");
            System.Windows.Media.Brush line = Res("CZ.Brush.Border");
            canvas.Children.Add(new System.Windows.Shapes.Line { X1 = 44, X2 = 628, Y1 = 144, Y2 = 144, Stroke = line, StrokeThickness = 1 });
            // Draws rows + 1 grid lines from 0 up to vmax, each labelled at the left edge.
            for (int row = 0; row <= rows; row++)
            {
                double v = gap * row;
                canvas.Children.Add(new System.Windows.Shapes.Line { X1 = 44, X2 = 628, Y1 = Y(v), Y2 = Y(v),
                    Stroke = line, StrokeThickness = 0.6 });
                var label = new System.Windows.Controls.TextBlock { Text = N(v), FontSize = 10.5, Foreground = ink };
                System.Windows.Controls.Canvas.SetLeft(label, 4);
                System.Windows.Controls.Canvas.SetTop(label, Y(v) - 8);
                canvas.Children.Add(label);
            }
            // Year labels and ticks sit at 1 January of each year that falls inside the padded
            // range.
            for (int year = t0.Year; year <= t1.Year; year++)
            {
                var tick = new DateTime(year, 1, 1);
                if (tick < t0 || tick > t1) continue;
                var label = new System.Windows.Controls.TextBlock { Text = year.ToString(CultureInfo.InvariantCulture), FontSize = 10.5, Foreground = ink };
                System.Windows.Controls.Canvas.SetLeft(label, X(tick) - 12);
                System.Windows.Controls.Canvas.SetTop(label, 148);
                canvas.Children.Add(label);
                canvas.Children.Add(new System.Windows.Shapes.Line { X1 = X(tick), X2 = X(tick), Y1 = 144, Y2 = 147, Stroke = ink, StrokeThickness = 1 });
            }
            var unit = new System.Windows.Controls.TextBlock { Text = "dS/m", FontSize = 10.5, Foreground = ink };
            System.Windows.Controls.Canvas.SetLeft(unit, 4);
            System.Windows.Controls.Canvas.SetTop(unit, 148);
            canvas.Children.Add(unit);

            // These local functions capture t0, t1 and vmax; C# allows the calls above to come
            // before the declarations.
            double X(DateTime d) => 44 + (628 - 44) * (d - t0).TotalDays / (t1 - t0).TotalDays;
            // Values above vmax are clamped to the top of the plot.
            double Y(double v) => 144 - 130 * Math.Min(v, vmax) / vmax;

            // The band is one polygon: the P90 points from left to right, then the P10 points from
            // right to left, which closes the outline.
            if (pred != null && madeOn != null && pred.Years.Count > 0)
            {
                var band = new System.Windows.Shapes.Polygon { Fill = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(60, 249, 168, 37)), StrokeThickness = 0 };
                var p50 = new System.Windows.Shapes.Polyline { Stroke = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(199, 124, 2)), StrokeThickness = 1.6,
                    StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 3 } };
                var top = new List<System.Windows.Point>();
                var bottom = new List<System.Windows.Point>();
                // Year indices run from 0 to Years.Count inclusive; years for which At returns
                // null are skipped.
                for (int y = 0; y <= pred.Years.Count; y++)
                {
                    var at = SalinityHistory.At(pred, y);
                    if (at == null) continue;
                    double x = X(madeOn.Value.AddDays(365.25 * y));
                    // Points past the right edge of the plot end the series.
                    if (x > 628) break;
                    top.Add(new System.Windows.Point(x, Y(at.Value.P90)));
                    bottom.Add(new System.Windows.Point(x, Y(at.Value.P10)));
                    p50.Points.Add(new System.Windows.Point(x, Y(at.Value.P50)));
                }
                bottom.Reverse();
                foreach (var p in top.Concat(bottom)) band.Points.Add(p);
                canvas.Children.Add(band);
                canvas.Children.Add(p50);
            }
            // The lab tests, one point each.
            void PointSeries(List<FarmMeasurement> list, System.Windows.Media.Color color)
            {
                foreach (var m in list)
                {
                    // A test whose date does not parse or whose value is missing gets no dot.
                    if (ParseDate(m.Date) is not { } d || m.Value("ec_ds_m") is not { } v) continue;
                    var dot = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8,
                        Fill = new System.Windows.Media.SolidColorBrush(color) };
                    System.Windows.Controls.Canvas.SetLeft(dot, X(d) - 4);
                    System.Windows.Controls.Canvas.SetTop(dot, Y(v) - 4);
                    canvas.Children.Add(dot);
                }
            }
            // Water dots are drawn first, so soil dots lie on top where they overlap.
            PointSeries(water, System.Windows.Media.Color.FromRgb(30, 111, 217));
            PointSeries(soil, System.Windows.Media.Color.FromRgb(121, 85, 72));
            // The legend.
            var legend = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(44, 0, 0, 0) };
            void Key(System.Windows.Media.Color color, string text, bool dashed)
            {
                var key = new System.Windows.Shapes.Ellipse { Width = 10, Height = 4,
                    Fill = new System.Windows.Media.SolidColorBrush(color), VerticalAlignment = System.Windows.VerticalAlignment.Center };
                var label = new System.Windows.Controls.TextBlock { Text = Tx(text), FontSize = 10.5,
                    Margin = new System.Windows.Thickness(6, 0, 12, 0), Foreground = ink, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                legend.Children.Add(key);
                legend.Children.Add(label);
            }
            // Each legend entry appears only when its series is actually on the chart.
            if (soil.Count > 0) Key(System.Windows.Media.Color.FromRgb(121, 85, 72), "Soil salinity ECe (tests)", false);
            if (water.Count > 0) Key(System.Windows.Media.Color.FromRgb(30, 111, 217), "Irrigation water EC", false);
            if (pred != null) Key(System.Windows.Media.Color.FromRgb(199, 124, 2), "Predicted by the simulation (range shaded)", true);
            var box = new System.Windows.Controls.StackPanel();
            box.Children.Add(canvas);
            box.Children.Add(legend);
            return box;
        }

        /// <summary>Whether this account can pull mobile readings: signed in and a
        /// project saved to the cloud (the farm site the apps work on).</summary>
        private bool CloudReady(out string siteId)
        {
            // A project that has not been saved to the cloud has no site id, and pulling is
            // refused.
            siteId = _state.Project.Cloud?.SiteId;
            if (siteId != null && CloudClient.Current.SignedIn) return true;
            CzToast.Show("Sign in and save the project to the cloud first (project menu): the phones work on that farm site.",
                         CzToastKind.Warning);
            return false;
        }

        /// <summary>Pages through the site's readings newer than the stored cursor
        /// and merges them into the project's sensor series.</summary>
        private async Task<int> PullSensorReadings(string siteId)
        {
            int count = 0;
            // At most 50 pages are fetched per call, even if the server still reports more.
            for (int page = 0; page < 50; page++)
            {
                // Each request passes the stored cursor, which is advanced below, so the next page
                // starts after the previous one.
                var batch = await CloudClient.Current.SensorReadingsAsync(siteId, _data.Settings.SensorCloudRev);
                var readings = batch.Readings.Select(r =>
                {
                    // Readings whose time is not exactly in "yyyy-MM-ddTHH:mm" form are dropped
                    // without a message.
                    if (!DateTime.TryParseExact(r.T, "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var t)) return null;
                    return new SensorReading { Source = r.Source, Device = r.Device, Kind = r.Kind,
                                               DepthCm = r.DepthCm, Time = t, Value = r.Value };
                }).Where(r => r != null).ToList();
                if (readings.Count > 0)
                {
                    // The sensor list is created on first use, so merging never receives null.
                    var result = SensorImport.Merge(_data.Sensors ??= new List<SensorSeries>(),
                        readings!, DateTime.Today);
                    // Both new and replaced readings count as received.
                    count += result.Added + result.Replaced;
                }
                // Math.Max keeps the cursor from ever moving backwards, even if the server returns
                // a smaller value.
                _data.Settings.SensorCloudRev = Math.Max(_data.Settings.SensorCloudRev, batch.Next);
                if (!batch.More) break;
            }
            return count;
        }

        private async Task GetSensorReadings()
        {
            if (!CloudReady(out string siteId)) return;
            try
            {
                int pulled = await PullSensorReadings(siteId);
                // Changed and RefreshAdvice run only when something was merged, so an empty pull
                // leaves the project untouched.
                if (pulled > 0) { Changed(); await RefreshAdvice(); }
                CzToast.Show(pulled == 0 ? Tx("No new readings from the connected apps.")
                                         : Tr.F("{0} readings received from the connected apps.", pulled),
                             CzToastKind.Done);
            }
            catch (Exception e) { CzToast.Show("No connection to the cloud: " + e.Message, CzToastKind.Error); }
        }
    }
}
