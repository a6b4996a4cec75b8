/*
 * Builds the sensor part of the management window's yearly view. RenderSensorYear keeps the loaded
 * sensor series that have a value for the chosen year and sorts them by kind, zone and depth. It
 * adds one row per series with a total, range or average, the first and last reading dates in that
 * year, and, for rain, the climate normal for the same days. DailyChart separately draws daily
 * values on a fixed-size canvas: bars for summed kinds, otherwise a min/max band with a line. A
 * SaveToFarm callback, a reader for JSON text on cloud tasks, and internal self-test hooks
 * complete the class part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Web.WebView2.Wpf;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;
using WelroVia.Desktop.Cloud;
using WelroVia.Desktop.Shell;

namespace WelroVia.Desktop.Manage;

public sealed partial class ManagementWindow : CzDialogWindow
{
    /// <summary>
    /// A chart of daily readings: one bar per day for totals (rain, water,
    /// irrigation), a line with the day's min/max envelope otherwise.
    /// </summary>
    private static FrameworkElement DailyChart(System.Collections.Generic.List<SensorDay> days, string kind, DateTime from, DateTime to)
    {
        // Unknown resource keys fall back to gray, so the chart still draws without the app's
        // theme.
        Brush Res(string key) => (Brush?)Application.Current.TryFindResource(key) ?? Brushes.Gray;
        var chart = new Canvas { Width = 600, Height = 170, HorizontalAlignment = HorizontalAlignment.Left };
        var brush = Res("CZ.Brush.InkMuted");
        var grid = Res("CZ.Brush.Border");
        // With no days, only a message is returned; the Min and Max calls below would throw on an
        // empty list.
        if (days.Count == 0)
        {
            chart.Children.Add(new TextBlock { Text = Tx("No readings in this year."), Foreground = brush });
            return chart;
        }

        var sums = SensorKinds.Sums(kind);
        // Summed kinds start at zero; other kinds start at the lower of zero and the lowest daily
        // minimum.
        var lo = sums ? 0d : System.Math.Min(0, days.Min(x => x.Min));
        // Keeping hi at least lo + 1 stops Y from dividing by zero, and 8% headroom is added;
        // daily maxima peaking at 20 with lo 0 give hi 21.6.
        var hi = System.Math.Max(lo + 1, sums ? days.Max(x => x.Value) : days.Max(x => x.Max)) * 1.08;
        const double left = 44, bottom = 150, width = 546;
        // Dates map linearly over 546 px, with one extra day so the last day keeps room; for a
        // 365-day span, day 181 lands at about 44 + 181/366 × 546 ≈ 314.
        double X(DateTime c) => left + ((c - from).TotalDays / System.Math.Max(1, (to - from).TotalDays + 1)) * width;
        // The value lo maps to y 146 and hi to y 8, giving 138 px of plot height.
        double Y(double v) => 8 + (1 - (v - lo) / (hi - lo)) * 138;
        // Four gridlines with labels: at lo, one third, two thirds and hi.
        for (var i = 0; i <= 3; i++)
        {
            var v = lo + ((hi - lo) * i / 3);
            chart.Children.Add(new Line { X1 = left, X2 = 590, Y1 = Y(v), Y2 = Y(v), Stroke = grid, StrokeThickness = 0.6 });
            var label = new TextBlock { Text = Num(v), FontSize = 10.5, Foreground = brush };
            Canvas.SetLeft(label, 4); Canvas.SetTop(label, Y(v) - 8);
            chart.Children.Add(label);
        }
        // One label per month, with the year when the range is long.
        var span = to - from;
        var hop = span.TotalDays > 400 ? "MMM yy" : "MMM";
        // Labels start at the first day of the month after from, so none sits on the left edge.
        for (var c = new DateTime(from.Year, from.Month, 1).AddMonths(1); c <= to; c = c.AddMonths(1))
        {
            var label = new TextBlock { Text = c.ToString(hop, System.Globalization.CultureInfo.InvariantCulture), FontSize = 10, Foreground = brush };
            Canvas.SetLeft(label, X(c) - 8); Canvas.SetTop(label, bottom);
            chart.Children.Add(label);
        }
        var fill = new SolidColorBrush(kind is "rain" or "water_m3" or "irrigation_mm" ? Color.FromRgb(0x1E, 0x6F, 0xD9)
            : kind == "soil_ec" ? Color.FromRgb(0x79, 0x55, 0x48)
            : kind is "air_temp" or "soil_temp" ? Color.FromRgb(0xE4, 0x57, 0x2E)
            : Color.FromRgb(0x2E, 0x7D, 0x32));
        // Each bar gets one day's share of the width less a 0.5 px gap, but never less than 1.5
        // px; a full year gives about 0.99, so bars are 1.5 px wide.
        var barWidth = System.Math.Max(1.5, width / System.Math.Max(1, span.TotalDays + 1) - 0.5);
        if (sums)
        {
            // Days with zero or negative totals draw no bar.
            foreach (var d in days.Where(x => x.Value > 0))
            {
                // A minimum height of 1 px keeps very small totals visible.
                var bar = new Rectangle { Width = barWidth, Height = System.Math.Max(1, Y(lo) - Y(d.Value)), Fill = fill, ToolTip = $"{d.Day:yyyy-MM-dd} · {Num(d.Value)} {SensorKinds.Unit(kind)}" };
                Canvas.SetLeft(bar, X(d.Day)); Canvas.SetTop(bar, Y(d.Value));
                chart.Children.Add(bar);
            }
        }
        else
        {
            var band = new Polygon { Fill = new SolidColorBrush(Color.FromArgb(50, fill.Color.R, fill.Color.G, fill.Color.B)) };
            foreach (var d in days) band.Points.Add(new Point(X(d.Day) + barWidth / 2, Y(d.Max)));
            // Maxima go forward and minima go back, so the polygon outline closes into one band
            // instead of crossing itself.
            foreach (var d in days.AsEnumerable().Reverse()) band.Points.Add(new Point(X(d.Day) + barWidth / 2, Y(d.Min)));
            var line = new Polyline { Stroke = fill, StrokeThickness = 1.6 };
            foreach (var d in days) line.Points.Add(new Point(X(d.Day) + barWidth / 2, Y(d.Value)));
            // The band is added first so the mean line is drawn on top of it.
            chart.Children.Add(band);
            chart.Children.Add(line);
        }
        var unit = new TextBlock { Text = SensorKinds.Unit(kind), FontSize = 10.5, Foreground = brush };
        Canvas.SetLeft(unit, 4); Canvas.SetTop(unit, bottom);
        chart.Children.Add(unit);
        return chart;
    }

    /// <summary>Draws the sensor block for one year (extracted for testing).</summary>
    internal void RenderSensorYearTo(StackPanel body, int year) => RenderSensorYear(body, year);

    /// <summary>The selected year's sensor block: kind → zone → depth, with
    /// totals or averages and the span of readings.</summary>
    private void RenderSensorYear(StackPanel body, int year)
    {
        // A null sensor list counts as empty, and with no matching series the whole section is
        // left out.
        var series = (_data.Sensors ?? new List<SensorSeries>()).Where(s => SensorUse.Year(s, year).HasValue).ToList();
        if (series.Count == 0) return;
        body.Children.Add(ShellUi.Section(Tr.F("Measured by sensors in {0}", year)));
        // Kinds missing from SensorKinds.All get index -1 and sort first.
        foreach (var s in series.OrderBy(s => System.Array.IndexOf(SensorKinds.All, s.Kind)).ThenBy(s => s.ZoneId).ThenBy(s => s.DepthCm ?? 0))
        {
            var t = SensorUse.Year(s, year)!.Value;
            // The first timestamp at or after 1 January 00:00 UTC; First throws if none matches.
            var from = SensorSeries.Time(s.T.First(v => v >= new DateTimeOffset(year, 1, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds()));
            // The last timestamp at or before 31 December 00:00 UTC, so readings later on that day
            // fall outside the span.
            var to = SensorSeries.Time(s.T.Last(v => v <= new DateTimeOffset(year, 12, 31, 0, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds()));
            var unit = SensorKinds.Unit(s.Kind);
            var total = SensorKinds.Sums(s.Kind) ? Tr.F("{0} {1} in total", Num(t.Mean), unit)
                : s.Kind == "soil_ec" ? Tr.F("from {0} to {1} {2} (probe, not a lab ECe)", Num(t.Min), Num(t.Max), unit)
                : Tr.F("{0} {1} on average", Num(t.Mean), unit);
            // Rain arrives as lumps; against the climate's normal at the same
            // place and time is what says whether the year was dry.
            if (s.Kind == "rain" && _state.Project.ClimateDataset?.Monthly?.Count >= 12)
            {
                // The monthly normal is spread per day and summed from the first to the last
                // reading; a 62 mm January normal adds 2 mm for each January day.
                double normalMm = 0;
                for (var d = from.Date; d <= to.Date; d = d.AddDays(1))
                {
                    var month = _state.Project.ClimateDataset.Monthly.FirstOrDefault(m => m.Month == d.Month);
                    if (month != null) normalMm += month.RainfallMm / DateTime.DaysInMonth(d.Year, d.Month);
                }
                total += " · " + Tr.F("the climate's normal for these days: {0} mm", Num(normalMm));
            }
            var row = Row(Tx(SensorKinds.Label(s.Kind)) + ": " + total,
                $"{Zone(s.ZoneId)} · {s.Source} · {from:yyyy-MM-dd} → {to:yyyy-MM-dd}",
                new List<UIElement> { ShellUi.Chip("Measured", "ok") });
            body.Children.Add(row);
        }
    }

    /// <summary>"Save to the farm" — registered by whoever owns a cloud session.</summary>
    public System.Func<System.Threading.Tasks.Task<string?>>? SaveToFarm { get; set; }

    /// <summary>
    /// Returns the value only when the key exists and holds a non-empty JSON string; otherwise it
    /// returns null.
    /// </summary>
    private static string? TextOf(CloudTask t, string key) =>
        t.Data != null && t.Data.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String && v.GetString()!.Length > 0 ? v.GetString() : null;

    /// <summary>
    /// Self-test hooks expose the window's data and state, and SelfTestSync runs the phone sync.
    /// </summary>
    internal ManagementData SelfTestData => _data;
    internal AppState SelfTestState => _state;
    internal Task SelfTestSync() => SyncPhones();
}
