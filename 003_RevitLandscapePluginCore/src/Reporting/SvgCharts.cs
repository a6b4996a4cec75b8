/*
 * Builds self-contained SVG chart strings on a fixed 520 by 250 viewBox for reports. Each public
 * chart finds its data maximum, rounds it up with NiceScale, opens the SVG with Begin, draws
 * gridlines and left labels with Axes, then appends bars, lines and x labels, and closes with End.
 * Every number goes through Inv or F with the invariant culture, so decimals use a dot in any
 * locale. Label text passes through Esc. The plot area is the viewBox less the Left, Right, Top
 * and Bottom margins.
 */
namespace RevitLandscapePlugin.Core.Reporting;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

public static class SvgCharts
{
    /// <summary>
    /// The viewBox size. The plot area inside the margins is 520-44-12 = 464 wide and 250-10-28 =
    /// 212 tall.
    /// </summary>
    public const int Width = 520;
    public const int Height = 250;
    private const int Left = 44;
    private const int Right = 12;
    private const int Top = 10;
    private const int Bottom = 28;

    // Colours activity series by category.
    public static string ColorForCategory(string category) => (category ?? string.Empty).ToLowerInvariant() switch
    {
        "pruning" => "#2e7d32",
        "irrigation" => "#1e6fd9",
        "mowing" => "#5fa3ec",
        "fertilising" => "#795548",
        "harvest" => "#f9a825",
        "spraying" => "#858c97",
        "soil" => "#a1887f",
        "leaves" => "#66bb6a",
        "fruit care" => "#8e6bbf",
        "ornamental" => "#d17ab5",
        _ => "#5b6270",
    };

    // Nice 1/2/2.5/5 × 10^n axis maximum and label step; always returns a usable max/step pair.
    public static (double AxisMax, double Step) NiceScale(double rawMax, int intervals = 5)
    {
        // Zero, negative, NaN or infinite maxima fall back to an axis of 1 with step 1/intervals
        // (0.2 for 5), so later divisions by axisMax never see zero.
        if (rawMax <= 0 || double.IsNaN(rawMax) || double.IsInfinity(rawMax))
        {
            return (1, 1.0 / intervals);
        }
        var raw = rawMax / intervals;
        // The largest power of ten not above raw; dividing by it puts normalized in [1, 10).
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var normalized = raw / magnitude;
        // Rounds the raw step up to 1, 2, 2.5, 5 or 10 times the magnitude. For rawMax 37 with 5
        // intervals, raw is 7.4, the step becomes 10 and the axis 40 (4 steps). For 1234, raw is
        // 246.8, the step is 250 and the axis 1250.
        var nice = (normalized <= 1 ? 1 : normalized <= 2 ? 2
            : normalized <= 2.5 ? 2.5
            : normalized <= 5 ? 5
            : 10) * magnitude;
        // Because the step is at least rawMax/intervals, the axis never has more than intervals
        // steps. The 1e-9 stops a quotient like 5.0000000001 from float error ceiling to an extra
        // step.
        return (Math.Ceiling(rawMax / nice - 1e-9) * nice, nice);
    }

    /// <summary>
    /// Chooses the fewest decimals that show the step exactly: 250 gives "0", 0.2 gives "0.0", 0.25
    /// gives "0.00", and anything finer uses up to three decimals with trailing zeros dropped.
    /// </summary>
    public static string TickText(double value, double step)
    {
        string format;
        // The tolerance absorbs float error, so 0.1 times 10 still counts as whole.
        if (Math.Abs(step - Math.Round(step)) < 1e-9)
        {
            format = "0";
        }
        else if (Math.Abs(step * 10 - Math.Round(step * 10)) < 1e-9)
        {
            format = "0.0";
        }
        else if (Math.Abs(step * 100 - Math.Round(step * 100)) < 1e-9)
        {
            format = "0.00";
        }
        else
        {
            format = "0.###";
        }
        return value.ToString(format, CultureInfo.InvariantCulture);
    }

    // Stacked bars: one column per x label, `series[segmentIndex][xIndex]`, stacks scaled to the tallest combined total.
    public static string StackedBars(IReadOnlyList<string> xLabels, IReadOnlyList<double[]> series, IReadOnlyList<string> colors)
    {
        // Column totals clamp negatives to 0 and treat entries past a segment's length as 0, the
        // same rules used when drawing.
        var totals = new double[xLabels.Count];
        foreach (var segment in series)
        {
            for (var i = 0; i < xLabels.Count; i++)
            {
                totals[i] += i < segment.Length ? Math.Max(0, segment[i]) : 0;
            }
        }
        // Unlike the other charts, no 5% headroom is added, so the tallest stack can reach the top
        // gridline. No labels gives a maximum of 0 and the fallback scale.
        var (axisMax, step) = NiceScale(totals.Length > 0 ? totals.Max() : 0);
        var sb = Begin();
        Axes(sb, axisMax, step);
        var plotW = Width - Left - Right;
        var plotH = Height - Top - Bottom;
        // Max(1, …) keeps the slot finite when there are no x labels.
        var slot = plotW / (double)Math.Max(1, xLabels.Count);
        var barW = slot * 0.62;
        for (var x = 0; x < xLabels.Count; x++)
        {
            var cx = Left + slot * (x + 0.5);
            double cumulative = 0;
            for (var s = 0; s < series.Count; s++)
            {
                // Missing or non-positive values draw nothing and do not raise the stack, so later
                // segments sit directly on earlier ones.
                var v = x < series[s].Length ? Math.Max(0, series[s][x]) : 0;
                if (v <= 0)
                {
                    continue;
                }
                // SVG y grows downward, so the top edge is the stack fraction subtracted from 1.
                // With axisMax 40, cumulative 10 and v 10, yTop = 10 + 212 × 0.5 = 116 and h = 53.
                var yTop = Top + plotH * (1 - (cumulative + v) / axisMax);
                var h = plotH * v / axisMax;
                // Colours repeat by modulo when there are more series than colours.
                sb.Append(Inv($"<rect x=\"{F(cx - (barW / 2))}\" y=\"{F(yTop)}\" width=\"{F(barW)}\" height=\"{F(h)}\" fill=\"{colors[s % colors.Count]}\"/>"));
                cumulative += v;
            }
            sb.Append(Inv($"<text x=\"{F(cx)}\" y=\"{Height - 10}\" text-anchor=\"middle\">{Esc(xLabels[x])}</text>"));
        }
        return End(sb);
    }

    // Line chart sized to `series` and optional dashed `reference` level.
    public static string Lines(IReadOnlyList<string> xLabels, IReadOnlyList<double[]> series, IReadOnlyList<string> colors, double? reference = null)
    {
        // The maximum over every point of every series; with no points it is 0.
        var yMax = series.SelectMany(s => s).DefaultIfEmpty(0).Max();
        if (reference.HasValue)
        {
            yMax = Math.Max(yMax, reference.Value);
        }
        // Adds 5% headroom so the highest point does not sit on the top gridline.
        var (axisMax, step) = NiceScale(yMax * 1.05);
        var sb = Begin();
        Axes(sb, axisMax, step);
        var plotW = Width - Left - Right;
        var plotH = Height - Top - Bottom;
        // Spreads points from the left edge to the right edge by label count; a single label is
        // centred. Point i of a series uses the position of label i.
        double Dx(int i) => xLabels.Count > 1 ? Left + (plotW * i / (xLabels.Count - 1.0)) : Left + (plotW / 2.0);
        // Clamps to [0, axisMax], so negative values draw on the baseline.
        double Dy(double v) => Top + (plotH * (1 - (Math.Max(0, Math.Min(axisMax, v)) / axisMax)));
        for (var i = 0; i < xLabels.Count; i++)
        {
            sb.Append(Inv($"<text x=\"{F(Dx(i))}\" y=\"{Height - 10}\" text-anchor=\"middle\">{Esc(xLabels[i])}</text>"));
        }
        if (reference.HasValue)
        {
            // The reference level is drawn after the labels and before the series, so the series
            // lines paint over it.
            sb.Append(Inv($"<line x1=\"{Left}\" y1=\"{F(Dy(reference.Value))}\" x2=\"{Width - Right}\" y2=\"{F(Dy(reference.Value))}\" stroke=\"#858c97\" stroke-width=\"1\" stroke-dasharray=\"2 3\"/>"));
        }
        for (var si = 0; si < series.Count; si++)
        {
            var color = colors[si % colors.Count];
            // Builds the polyline's space-separated "x,y" point list.
            var pts = series[si].Select((v, i) => Inv($"{F(Dx(i))},{F(Dy(v))}"));
            sb.Append(Inv($"<polyline fill=\"none\" stroke=\"{color}\" stroke-width=\"2\" points=\"{string.Join(" ", pts)}\"/>"));
            for (var i = 0; i < series[si].Length; i++)
            {
                sb.Append(Inv($"<circle cx=\"{F(Dx(i))}\" cy=\"{F(Dy(series[si][i]))}\" r=\"3\" fill=\"{color}\"/>"));
            }
        }
        return End(sb);
    }

    // Lightweight single-series bar chart sized to its own max.
    public static string Bars(IReadOnlyList<string> xLabels, double[] values, string color, int labelEvery = 1)
    {
        // Slots follow values.Length, not the label count, so there can be more bars than labels.
        var (axisMax, step) = NiceScale(values.DefaultIfEmpty(0).Max() * 1.05);
        var sb = Begin();
        Axes(sb, axisMax, step);
        var plotW = Width - Left - Right;
        var plotH = Height - Top - Bottom;
        var slot = plotW / (double)Math.Max(1, values.Length);
        // Keeps thin bars visible. With 365 values the slot is about 1.27, and 70% of that would
        // be about 0.89, so 1.5 is used instead.
        var barW = Math.Max(1.5, slot * 0.7);
        for (var i = 0; i < values.Length; i++)
        {
            var cx = Left + (slot * (i + 0.5));
            var h = plotH * Math.Max(0, values[i]) / axisMax;
            sb.Append(Inv($"<rect x=\"{F(cx - (barW / 2))}\" y=\"{F(Top + plotH - h)}\" width=\"{F(barW)}\" height=\"{F(h)}\" fill=\"{color}\"/>"));
            // Labels only every labelEvery-th bar (for 12: bars 0, 12, 24…) and only where a label
            // exists; a labelEvery of 0 or less hides them.
            if (i < xLabels.Count && labelEvery > 0 && i % labelEvery == 0)
            {
                sb.Append(Inv($"<text x=\"{F(cx)}\" y=\"{Height - 10}\" text-anchor=\"middle\">{Esc(xLabels[i])}</text>"));
            }
        }
        return End(sb);
    }

    // Stacked bars with optional dashed polylines on the same axis; the axis maximum covers both bars and lines.
    public static string StackedBarsWithLines(IReadOnlyList<string> xLabels, IReadOnlyList<double[]> series, IReadOnlyList<string> colors,
        IReadOnlyList<double[]> lines, IReadOnlyList<string> lineColors, int labelEvery = 1)
    {
        var totals = new double[xLabels.Count];
        foreach (var segment in series)
        {
            for (var i = 0; i < xLabels.Count; i++)
            {
                totals[i] += i < segment.Length ? Math.Max(0, segment[i]) : 0;
            }
        }
        // The axis covers both the tallest stack and the highest point of any line.
        var barMax = totals.DefaultIfEmpty(0).Max();
        // A null lines list counts as empty, both here and in the drawing loop below.
        foreach (var line in lines ?? new List<double[]>())
        {
            barMax = Math.Max(barMax, line.DefaultIfEmpty(0).Max());
        }
        var (axisMax, step) = NiceScale(barMax * 1.05);
        var sb = Begin();
        Axes(sb, axisMax, step);
        var plotW = Width - Left - Right;
        var plotH = Height - Top - Bottom;
        var slot = plotW / (double)Math.Max(1, xLabels.Count);
        var barW = Math.Max(1.5, slot * 0.7);
        double Dy(double v) => Top + (plotH * (1 - (Math.Max(0, Math.Min(axisMax, v)) / axisMax)));
        for (var x = 0; x < xLabels.Count; x++)
        {
            var cx = Left + (slot * (x + 0.5));
            double cumulative = 0;
            for (var s = 0; s < series.Count; s++)
            {
                var v = x < series[s].Length ? Math.Max(0, series[s][x]) : 0;
                if (v <= 0)
                {
                    continue;
                }
                // Dy clamps to the axis, and the rect height is the segment value scaled to plotH.
                sb.Append(Inv($"<rect x=\"{F(cx - (barW / 2))}\" y=\"{F(Dy(cumulative + v))}\" width=\"{F(barW)}\" height=\"{F(plotH * v / axisMax)}\" fill=\"{colors[s % colors.Count]}\"/>"));
                cumulative += v;
            }
            if (labelEvery > 0 && x % labelEvery == 0)
            {
                sb.Append(Inv($"<text x=\"{F(cx)}\" y=\"{Height - 10}\" text-anchor=\"middle\">{Esc(xLabels[x])}</text>"));
            }
        }
        // Lines are dashed and placed at bar centres, so a line point sits over its column.
        for (var li = 0; li < (lines?.Count ?? 0); li++)
        {
            var pts = lines[li].Select((v, x) => Inv($"{F(Left + slot * (x + 0.5))},{F(Dy(v))}"));
            sb.Append(Inv($"<polyline fill=\"none\" stroke=\"{lineColors[li % lineColors.Count]}\" stroke-width=\"1.6\" stroke-dasharray=\"4 3\" points=\"{string.Join(" ", pts)}\"/>"));
        }
        return End(sb);
    }

    // Bars on the left axis and a line on an independently scaled right axis.
    public static string BarsAndLine(IReadOnlyList<string> xLabels, double[] bars, double[] line, string barColor, string lineColor, int labelEvery = 1)
    {
        // Bars and line get separate nice scales, so both fill the plot height.
        var (barMax, barStep) = NiceScale(bars.DefaultIfEmpty(0).Max() * 1.05);
        var (lineMax, lineStep) = NiceScale(line.DefaultIfEmpty(0).Max() * 1.05);
        var sb = Begin();
        Axes(sb, barMax, barStep);
        // Narrows the plot by 40 extra units for the right-hand labels, giving 424 wide. The
        // gridlines from Axes still run to Width-Right.
        var plotW = Width - Left - (Right + 40); // reserve space for the second axis labels
        var plotH = Height - Top - Bottom;
        var slot = plotW / (double)Math.Max(1, xLabels.Count);
        var barW = Math.Max(1.5, slot * 0.65);
        // Iterates over bars, not labels, with the same label-skipping rule as Bars.
        for (var x = 0; x < bars.Length; x++)
        {
            var cx = Left + (slot * (x + 0.5));
            var h = plotH * Math.Max(0, bars[x]) / barMax;
            sb.Append(Inv($"<rect x=\"{F(cx - (barW / 2))}\" y=\"{F(Top + plotH - h)}\" width=\"{F(barW)}\" height=\"{F(h)}\" fill=\"{barColor}\"/>"));
            if (x < xLabels.Count && labelEvery > 0 && x % labelEvery == 0)
            {
                sb.Append(Inv($"<text x=\"{F(cx)}\" y=\"{Height - 10}\" text-anchor=\"middle\">{Esc(xLabels[x])}</text>"));
            }
        }
        // Right axis (line values labelled only).
        var lineTicks = (int)Math.Round(lineMax / lineStep);
        // Labels each step of the line's own scale at the matching height; no gridline is drawn
        // for these.
        for (var i = 0; i <= lineTicks; i++)
        {
            var v = i * lineStep;
            var yy = Top + (plotH * (1 - (Math.Max(0, Math.Min(lineMax, v)) / lineMax)));
            // Placed 6 units right of the narrowed plot and coloured like the line, so readers can
            // tell which axis it belongs to.
            sb.Append(Inv($"<text x=\"{F(Left + plotW + 6)}\" y=\"{F(yy + 4)}\" fill=\"{lineColor}\">{TickText(v, lineStep)}</text>"));
        }
        // Line points are centred in the bar slots and scaled by lineMax, clamped to [0, lineMax].
        var pts = line.Select((v, x) => Inv($"{F(Left + (slot * (x + 0.5)))},{F(Top + plotH * (1 - (Math.Max(0, Math.Min(lineMax, v)) / lineMax)))}"));
        sb.Append(Inv($"<polyline fill=\"none\" stroke=\"{lineColor}\" stroke-width=\"2\" points=\"{string.Join(" ", pts)}\"/>"));
        return End(sb);
    }

    /// <summary>
    /// Opens the root element. width="100%" lets the chart scale to its container while the viewBox
    /// keeps its internal coordinates fixed.
    /// </summary>
    private static StringBuilder Begin()
    {
        var sb = new StringBuilder();
        sb.Append(Inv($"<svg viewBox=\"0 0 {Width} {Height}\" width=\"100%\" role=\"img\" xmlns=\"http://www.w3.org/2000/svg\">"));
        return sb;
    }

    private static string End(StringBuilder sb)
    {
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// Draws one gridline and one left label per step, from 0 up to axisMax. With axisMax 40 and
    /// step 10, lines fall at y 222, 169, 116, 63 and 10.
    /// </summary>
    private static void Axes(StringBuilder sb, double axisMax, double step)
    {
        var plotH = Height - Top - Bottom;
        var ticks = (int)Math.Round(axisMax / step);
        for (var i = 0; i <= ticks; i++)
        {
            var value = i * step;
            var yy = Top + (plotH * (1 - (value / axisMax)));
            // The i == 0 baseline gets a darker stroke than the other gridlines.
            sb.Append(Inv($"<line x1=\"{Left}\" y1=\"{F(yy)}\" x2=\"{Width - Right}\" y2=\"{F(yy)}\" stroke=\"{(i == 0 ? "#858c97" : "#d5d9df")}\" stroke-width=\"1\"/>"));
            sb.Append(Inv($"<text x=\"{Left - 6}\" y=\"{F(yy + 4)}\" text-anchor=\"end\">{TickText(value, step)}</text>"));
        }
    }

    /// <summary>
    /// Formats every interpolated value with the invariant culture.
    /// </summary>
    private static string Inv(FormattableString text) => FormattableString.Invariant(text);

    /// <summary>
    /// Up to two decimals with trailing zeros dropped: 116.0 gives "116" and 53.333 gives "53.33".
    /// </summary>
    private static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// A null label becomes empty. &amp; is replaced first, so the entities added by the later
    /// replacements are not escaped again.
    /// </summary>
    private static string Esc(string s) => (s ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}
