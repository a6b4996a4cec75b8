using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RevitLandscapePlugin.Services
{
    /// <summary>
    /// Renders the annual-maintenance charts as PNG files: a stacked bar chart
    /// of values by month, and a line chart of series by month with an
    /// optional reference line. Every chart is drawn on a fixed
    /// <c>CanvasWidth x CanvasHeight</c> canvas with margins for the axis
    /// labels, tick labels and a legend.
    /// </summary>
    public static class MaintenanceChartRenderer
    {
        // Palette matching matplotlib's tab10 colors, one per series.
        private static readonly Color[] Palette =
        {
            Color.FromRgb(0x1F, 0x77, 0xB4),
            Color.FromRgb(0xFF, 0x7F, 0x0E),
            Color.FromRgb(0x2C, 0xA0, 0x2C),
            Color.FromRgb(0xD6, 0x27, 0x28),
            Color.FromRgb(0x94, 0x67, 0xBD),
            Color.FromRgb(0x8C, 0x56, 0x4B),
            Color.FromRgb(0xE3, 0x77, 0xC2),
            Color.FromRgb(0x7F, 0x7F, 0x7F),
            Color.FromRgb(0xBC, 0xBD, 0x22),
            Color.FromRgb(0x17, 0xBE, 0xCF),
        };

        private const int CanvasWidth = 980;
        private const int CanvasHeight = 560;

        // Fixed canvas regions: wide enough for the rotated y-axis label, the
        // y tick labels, and (on the right, outside the plot area proper) the
        // legend block.
        private const int MarginLeft = 60;
        private const int MarginRight = 270;
        private const int MarginTop = 44;
        private const int MarginBottom = 44;

        /// <summary>
        /// Stacked vertical bars, one per x-axis label (month), stacks of
        /// <paramref name="seriesValues"/> (one array per series, each
        /// <c>xLabels.Count</c> long). Colors via the fixed
        /// <see cref="Palette"/>, cycled when there are more series than
        /// colors. <paramref name="yAxisLabel"/> is the rotated left-edge axis
        /// title (e.g. "Annual cost (pounds)" or "Annual maintenance events").
        /// </summary>
        public static void RenderStackedBarChart(
            IReadOnlyList<string> xLabels,
            IReadOnlyList<string> seriesNames,
            IReadOnlyList<double[]> seriesValues,
            string title,
            string yAxisLabel,
            string outputPngPath)
        {
            const int plotLeft = MarginLeft;
            const int plotTop = MarginTop;
            const int plotWidth = CanvasWidth - MarginLeft - MarginRight;
            const int plotHeight = CanvasHeight - MarginTop - MarginBottom;

            double[] totals = new double[xLabels.Count];
            for (int s = 0; s < seriesValues.Count; s++)
            {
                // Every series array must hold at least xLabels.Count values, or this indexing
                // throws.
                for (int i = 0; i < xLabels.Count; i++) totals[i] += seriesValues[s][i];
            }
            double rawMax = totals.Length > 0 ? totals.Max() : 0.0;
            // Largest stack gets 1.1x headroom.
            double axisMax = NiceAxisMax(rawMax > 0 ? rawMax * 1.1 : 1.0);

            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // Without this fill, the unpainted canvas would save as transparent.
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, CanvasWidth, CanvasHeight));
                DrawTitle(dc, title);
                var plotRect = new Rect(plotLeft, plotTop, plotWidth, plotHeight);
                DrawAxes(dc, plotRect, axisMax, yAxisLabel);

                // Bars are placed at evenly spaced slots across the plot, one
                // slot per x-label, centered under its own tick.
                double slot = plotWidth / (double)Math.Max(1, xLabels.Count);
                // The plot is 650 px wide, so twelve months give slots of about 54.2 px and bars
                // of 32.5 px, leaving 40% of each slot as gap.
                double barWidth = slot * 0.6;
                for (int i = 0; i < xLabels.Count; i++)
                {
                    double centerX = plotLeft + (slot * (i + 0.5));
                    // Running value offset where the next series starts, not
                    // a screen pixel.
                    double stackedOffset = 0;
                    for (int s = 0; s < seriesValues.Count; s++)
                    {
                        double v = seriesValues[s][i];
                        // Zero or negative values draw nothing and leave the stack offset where it
                        // was, so the next series starts on top of the last drawn block.
                        if (v <= 0) continue;
                        // Offsets are fractions of axisMax, which is always positive here. 0 maps
                        // to the plot bottom and axisMax to its top.
                        double topOffset = (stackedOffset + v) / axisMax;
                        double yTop = plotTop + plotHeight * (1.0 - topOffset);
                        double yBottom = plotTop + plotHeight * (1.0 - (stackedOffset / axisMax));
                        var brush = new SolidColorBrush(Palette[s % Palette.Length]);
                        dc.DrawRectangle(brush, null, new Rect(centerX - barWidth / 2.0, yTop, barWidth, yBottom - yTop));
                        stackedOffset += v;
                    }
                    // The tick's own label, centered under the bar.
                    FormattedText label = FormattedTextOf(xLabels[i], 11, Brushes.Black);
                    dc.DrawText(label, new Point(centerX - label.Width / 2.0, plotTop + plotHeight + 6));
                }

                DrawLegend(dc, plotLeft + plotWidth + 16, plotTop, seriesNames);
            }
            SaveToPng(visual, outputPngPath);
        }

        /// <summary>
        /// Lines + markers per series across the x-axis labels, plus the
        /// dotted-gray reference line when
        /// <paramref name="referenceLineValue"/> is non-null. The y-axis range
        /// includes that line so it is never cut off.
        /// </summary>
        public static void RenderLineChart(
            IReadOnlyList<string> xLabels,
            IReadOnlyList<string> seriesNames,
            IReadOnlyList<double[]> seriesValues,
            double? referenceLineValue,
            string referenceLineLabel,
            string title,
            string yAxisLabel,
            string outputPngPath)
        {
            const int plotLeft = MarginLeft;
            const int plotTop = MarginTop;
            const int plotWidth = CanvasWidth - MarginLeft - MarginRight;
            const int plotHeight = CanvasHeight - MarginTop - MarginBottom;

            var rangeValues = seriesValues.SelectMany(v => v).ToList();
            // The reference value joins the range so the threshold line is never clamped to the
            // top edge.
            if (referenceLineValue.HasValue) rangeValues.Add(referenceLineValue.Value);
            double rawMax = rangeValues.Count > 0 ? rangeValues.Max() : 0.0;
            // Line charts get 5% headroom against 10% for stacked bars. For example, a maximum of
            // 18 becomes 18.9, a step of 3.78 rounds up to 5, and the axis runs from 0 to 25.
            double axisMax = NiceAxisMax(rawMax > 0 ? rawMax * 1.05 : 1.0);

            double ValueToY(double value)
            {
                // Clamping to 0..1 pins values below zero to the x-axis and values above axisMax
                // to the top edge, so no point leaves the plot vertically.
                return plotTop + plotHeight * (1.0 - Math.Max(0.0, Math.Min(1.0, value / axisMax)));
            }

            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, CanvasWidth, CanvasHeight));
                DrawTitle(dc, title);
                var plotRect = new Rect(plotLeft, plotTop, plotWidth, plotHeight);
                DrawAxes(dc, plotRect, axisMax, yAxisLabel);

                // Line charts use Count - 1 gaps so the first and last points sit on the plot's
                // left and right edges, unlike the centered bar slots. Math.Max keeps zero or one
                // label from dividing by zero.
                double slot = plotWidth / (double)Math.Max(1, xLabels.Count - 1);

                double XAt(int i)
                {
                    // A single label has no span to spread over, so its point goes in the middle
                    // of the plot.
                    return xLabels.Count > 1 ? plotLeft + (slot * i) : plotLeft + (plotWidth / 2.0);
                }

                Point PointAt(double value, int i)
                {
                    return new Point(XAt(i), ValueToY(value));
                }

                for (int i = 0; i < xLabels.Count; i++)
                {
                    FormattedText label = FormattedTextOf(xLabels[i], 11, Brushes.Black);
                    dc.DrawText(label, new Point(XAt(i) - label.Width / 2.0, plotTop + plotHeight + 6));
                }

                if (referenceLineValue.HasValue)
                {
                    double refY = ValueToY(referenceLineValue.Value);
                    var dashedPen = new Pen(Brushes.Gray, 1.0) { DashStyle = DashStyles.Dot };
                    dc.DrawLine(dashedPen, new Point(plotLeft, refY), new Point(plotLeft + plotWidth, refY));
                }

                var legendEntries = new List<(string Name, Color Color)>();
                for (int s = 0; s < seriesValues.Count; s++)
                {
                    Color color = Palette[s % Palette.Length];
                    var pen = new Pen(new SolidColorBrush(color), 2.0);
                    var pts = seriesValues[s].Select(PointAt).ToList();
                    // A series with one value draws only its marker.
                    for (int i = 0; i < pts.Count - 1; i++) dc.DrawLine(pen, pts[i], pts[i + 1]);
                    foreach (Point p in pts) dc.DrawEllipse(new SolidColorBrush(color), null, p, 3.5, 3.5);
                    // seriesNames needs at least as many entries as seriesValues, or this indexing
                    // throws.
                    legendEntries.Add((seriesNames[s], color));
                }
                // The threshold gets a gray legend swatch only when both its value and its label
                // are given.
                if (referenceLineValue.HasValue && referenceLineLabel is not null)
                {
                    legendEntries.Add((referenceLineLabel, Colors.Gray));
                }

                DrawLegend(dc, plotLeft + plotWidth + 16, plotTop, legendEntries);
            }
            SaveToPng(visual, outputPngPath);
        }

        /// <summary>
        /// Picks the smallest "nice" tick step (1-2-2.5-5-10 sequence times a
        /// power of ten) such that five steps cover <paramref name="rawMax"/>,
        /// and returns five times that step, so the six y-axis ticks
        /// (0, axisMax/5 ... axisMax) are always whole "nice" steps.
        /// </summary>
        private static double NiceAxisMax(double rawMax)
        {
            // Dividing by five gives the tick step to round. The 1e-9 floor keeps Log10 finite
            // when the maximum is zero or below.
            double paddedMax = Math.Max(rawMax, 1e-9) / 5.0;
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(paddedMax)));
            double normalized = paddedMax / magnitude;
            // For example, a tallest stack of 420 becomes 462 with headroom, giving a step of
            // 92.4. That is magnitude 10 and normalized 9.24, so nice is 10 and the axis ends at
            // 500 with ticks every 100.
            double nice = normalized <= 1 ? 1 : normalized <= 2 ? 2 : normalized <= 2.5 ? 2.5 : normalized <= 5 ? 5 : 10;
            return nice * magnitude * 5.0;
        }

        /// <summary>
        /// Number format with as many decimal places as the tick step needs,
        /// and none when the step is whole.
        /// </summary>
        private static string TickFormat(double step)
        {
            // The 1e-9 tolerance absorbs floating-point error from axisMax / 5. A step of 5 gives
            // "0", 2.5 gives "0.0" and 0.25 gives "0.00".
            if (Math.Abs(step - Math.Round(step)) < 1e-9) return "0";
            if (Math.Abs(step * 10 - Math.Round(step * 10)) < 1e-9) return "0.0";
            if (Math.Abs(step * 100 - Math.Round(step * 100)) < 1e-9) return "0.00";
            if (Math.Abs(step * 1000 - Math.Round(step * 1000)) < 1e-9) return "0.000";
            return "0.####"; // any finer step keeps its fractional digits instead of rounding to a whole number
        }

        private static string Pretty(string name)
        {
            string value = (name ?? string.Empty).Replace('_', ' ').Trim();
            if (value.Length > 0) value = char.ToUpperInvariant(value[0]) + value[1..];
            // Names over 40 characters keep their first 39 and end in "...", so a legend row is at
            // most 42 characters.
            return value.Length <= 40 ? value : $"{value[..39]}...";
        }

        private static void DrawTitle(DrawingContext dc, string title)
        {
            FormattedText text = FormattedTextOf(title, 15, Brushes.Black);
            dc.DrawText(text, new Point((CanvasWidth - text.Width) / 2.0, 12));
        }

        /// <summary>
        /// Left axis spine, bottom axis spine, rotated + centered y-axis label,
        /// light-gray horizontal gridlines and the numeric y tick labels. The
        /// six ticks are <c>0</c> through <c>axisMax</c> in equal steps,
        /// formatted by <see cref="TickFormat"/>.
        /// </summary>
        private static void DrawAxes(DrawingContext dc, Rect plotRect, double axisMax, string yAxisLabel)
        {
            var axisPen = new Pen(Brushes.Black, 1.0);
            dc.DrawLine(axisPen, new Point(plotRect.Left, plotRect.Top), new Point(plotRect.Left, plotRect.Bottom));
            dc.DrawLine(axisPen, new Point(plotRect.Left, plotRect.Bottom), new Point(plotRect.Right, plotRect.Bottom));

            const int tickCount = 5;
            string format = TickFormat(axisMax / tickCount);
            var gridPen = new Pen(new SolidColorBrush(Color.FromRgb(0xE5, 0xE5, 0xE5)), 1.0);
            for (int i = 0; i <= tickCount; i++)
            {
                double value = axisMax * i / tickCount;
                double y = plotRect.Bottom - (plotRect.Height * i / tickCount);
                // There is no gridline at zero, where the bottom spine already sits.
                if (i > 0) dc.DrawLine(gridPen, new Point(plotRect.Left, y), new Point(plotRect.Right, y));
                // Invariant culture keeps the decimal point a dot whatever the machine's locale.
                FormattedText label = FormattedTextOf(value.ToString(format, CultureInfo.InvariantCulture), 10, Brushes.Black);
                dc.DrawText(label, new Point(plotRect.Left - label.Width - 6, y - (label.Height / 2.0)));
            }

            FormattedText axisTitle = FormattedTextOf(yAxisLabel, 11, Brushes.Black);
            // x = 16 lies inside the 60 px left margin. Rotating -90 degrees about this center
            // makes the title read bottom to top.
            var center = new Point(16, plotRect.Top + (plotRect.Height / 2.0));
            dc.PushTransform(new RotateTransform(-90, center.X, center.Y));
            dc.DrawText(axisTitle, new Point(center.X - (axisTitle.Width / 2.0), center.Y - (axisTitle.Height / 2.0)));
            // Pop undoes the rotation so later drawing is not turned.
            dc.Pop();
        }

        private static void DrawLegend(DrawingContext dc, double x, double y, IReadOnlyList<string> names)
        {
            // Colors are picked by index with the same modulo as the bars, so each legend swatch
            // matches its series.
            DrawLegend(dc, x, y, names.Select((n, i) => (n, Palette[i % Palette.Length])).ToList());
        }

        private static void DrawLegend(DrawingContext dc, double x, double y, IReadOnlyList<(string Name, Color Color)> entries)
        {
            const int rowHeight = 20;
            for (int i = 0; i < entries.Count; i++)
            {
                double rowTop = y + (i * rowHeight);
                dc.DrawRectangle(new SolidColorBrush(entries[i].Color), null, new Rect(x, rowTop + 3, 12, 12));
                FormattedText label = FormattedTextOf(Pretty(entries[i].Name), 11, Brushes.Black);
                dc.DrawText(label, new Point(x + 18, rowTop));
            }
        }

        private static FormattedText FormattedTextOf(string text, double size, Brush brush)
        {
            return new FormattedText(
                text ?? string.Empty,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI"),
                size,
                brush,
                96.0);
        }

        /// <summary>
        /// Renders the visual through <see cref="MapResolution"/> at
        /// <see cref="CanvasWidth"/>x<see cref="CanvasHeight"/> and writes it
        /// as a PNG, creating the target folder when needed.
        /// </summary>
        private static void SaveToPng(DrawingVisual visual, string outputPngPath)
        {
            RenderTargetBitmap bitmap = MapResolution.Render(visual, CanvasWidth, CanvasHeight);

            string directory = Path.GetDirectoryName(outputPngPath);
            // A bare file name has no directory part and is written relative to the current
            // directory.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // FileMode.Create overwrites any existing file at this path.
            using var stream = new FileStream(outputPngPath, FileMode.Create, FileAccess.Write);
            encoder.Save(stream);
        }
    }
}
