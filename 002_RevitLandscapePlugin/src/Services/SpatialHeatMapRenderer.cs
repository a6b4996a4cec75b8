// Renders the spatial demand / irrigation maps as color-scaled images with WPF drawing.
// The results are squares-based MxN grids; this turns them into a colored grid PNG (or SVG)
// with a legend, plus optional circle overlays (the plants) and the field outline drawn over
// the heat map.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RevitLandscapePlugin.Core.Spatial;

namespace RevitLandscapePlugin.Services
{
    public static class SpatialHeatMapRenderer
    {
        /// <summary>
        /// Caps the longest axis of the map. The pixels per cell are 1400 divided by the larger of
        /// cols and rows, using integer division and never less than 1. A 200 × 50 grid therefore
        /// gets 7 px per cell and is drawn at 1400 × 350 px. A grid with more than 1400 cells along
        /// an axis still gets 1 px per cell, so its image runs past this size.
        /// </summary>
        private const int MaxImagePixels = 1400;        // longest axis of the drawn map (quality cap)
        /// <summary>
        /// Legend, title and margin sizes apply only to framed maps; a clean map sets all three to
        /// zero.
        /// </summary>
        private const int DefaultLegendWidthPixels = 90;
        private const int DefaultTitleHeightPixels = 40;
        private const int DefaultMarginPixels = 8;
        /// <summary>
        /// Vertical distance between caption lines, used both to size the caption block and to
        /// place each line.
        /// </summary>
        private const double CaptionLineHeightPixels = 16;
        /// <summary>
        /// PickLabelStep turns this pixel distance into meters at the map's scale, so the label
        /// step can grow but never shrink below it.
        /// </summary>
        private const double MinLabelSpacingPixels = 44;   // never crowd the per-cell value labels

        /// <summary>
        /// Light gray used for every pixel that comes back NaN from the smoothing, i.e. outside the
        /// field; it is also handed to Viewer3DMapSink.Record.
        /// </summary>
        private static readonly Color OutsideFieldColor = Color.FromRgb(232, 232, 232);

        /// <summary>Visual style for a map: field/exclusion outlines, plant flags, a caption
        /// (wrapped to the map width) and an optional <c>{stats}</c> in it replaced with
        /// "[min] to [max] [units] (average [avg])".</summary>
        public sealed class MapOptions
        {
            /// <summary>
            /// Closed polygons in the grid's meter coordinates, drawn as solid lines; null entries
            /// and entries with fewer than 2 points are skipped when drawing.
            /// </summary>
            public IReadOnlyList<IReadOnlyList<Core.Geometry.PointXY>> Outlines { get; set; }
            /// <summary>
            /// Same coordinates and skipping rules as Outlines, but drawn with a dashed pen.
            /// </summary>
            public IReadOnlyList<IReadOnlyList<Core.Geometry.PointXY>> DashedOutlines { get; set; }
            public IReadOnlyList<PlantFlag> Flags { get; set; }
            /// <summary>
            /// Paragraphs are split on '\n' before wrapping, and "{stats}" is replaced with the
            /// masked-cell statistics.
            /// </summary>
            public string Caption { get; set; }
            /// <summary>Requested spacing of the per-cell value labels; the renderer widens it
            /// so labels never crowd. Null = no labels.</summary>
            public double? ValueLabelStepMeters { get; set; } = 1.0;
            /// <summary>Omits the title, legend, caption and margins.</summary>
            public bool Clean { get; set; }
            /// <summary>Report maps: register this rendering under this map key for the design
            /// report.</summary>
            public string ReportKey { get; set; }
            /// <summary>Computed by the renderer from the final grid when a
            /// <see cref="SpatialHeatMapRenderer.MapOptions.ReportKey"/> is set.</summary>
            public MapStats Stats { get; set; }
        }
        /// <summary>Min / max / average of a finished heat-map grid.</summary>
        public sealed class MapStats
        {
            /// <summary>
            /// All three stay null when the grid has no masked cell.
            /// </summary>
            public double? Min { get; set; }
            public double? Max { get; set; }
            public double? Average { get; set; }
        }

        /// <summary>A plant location drawn as a small flag in the plant's color, at the
        /// position picked on the site.</summary>
        public sealed class PlantFlag
        {
            /// <summary>
            /// The color is built opaque from the three channels; there is no alpha argument.
            /// </summary>
            public PlantFlag(double xMeters, double yMeters, byte red, byte green, byte blue)
            {
                XMeters = xMeters; YMeters = yMeters; Color = Color.FromRgb(red, green, blue);
            }
            public double XMeters { get; }
            public double YMeters { get; }
            public Color Color { get; }
        }

        /// <summary>The scene's visible field and exclusion outlines, for a map's <see cref="MapOptions"/>.</summary>
        public static MapOptions SceneOptions(string caption = null, IReadOnlyList<PlantFlag> flags = null, string reportKey = null)
        {
            // With no current host, both outline lists come out empty instead of null.
            var host = WelroViaHost.Current;
            var outlines = (host?.FieldOutlines ?? System.Linq.Enumerable.Empty<IReadOnlyList<Core.Geometry.PointXY>>())
                .Where(f => f != null && f.Count >= 3).ToList();
            var dashed = (host?.StructureOutlines ?? System.Linq.Enumerable.Empty<IReadOnlyList<Core.Geometry.PointXY>>())
                .Where(f => f != null && f.Count >= 3).ToList();
            return new MapOptions { Outlines = outlines, DashedOutlines = dashed, Caption = caption, Flags = flags, ReportKey = reportKey };
        }

        /// <summary>
        /// A label's center in output-image pixels, its text, and a text color chosen for contrast
        /// against the cell beneath it.
        /// </summary>
        private sealed class ValueLabel
        {
            public double XPixels;
            public double YPixels;
            public string Text;
            public Color TextColor;
        }

        /// <summary>
        /// A plant's position with two radii in meters; both radii are converted to pixels with the
        /// horizontal scale, so the rings stay circles.
        /// </summary>
        public sealed class Overlay
        {
            public Overlay(double xMeters, double yMeters, double canopyRadiusMeters, double rootRadiusMeters)
            {
                XMeters = xMeters;
                YMeters = yMeters;
                CanopyRadiusMeters = canopyRadiusMeters;
                RootRadiusMeters = rootRadiusMeters;
            }
            public double XMeters { get; }
            public double YMeters { get; }
            public double CanopyRadiusMeters { get; }
            public double RootRadiusMeters { get; }
        }

        /// <summary>
        /// Gathers min, max and average over the masked cells, substitutes them for "{stats}", and
        /// word-wraps the caption to the map width. With no masked cell the substitution is "no
        /// data". An empty or whitespace caption gives no lines, so no caption block is reserved.
        /// </summary>
        private static List<string> CaptionLines(MapOptions options, int rows, int cols,
                                                 bool[,] mask, double[,] map, string units, int widthPixels)
        {
            var lines = new List<string>();
            if (string.IsNullOrWhiteSpace(options.Caption)) return lines;
            // The sentinels are only read when at least one masked cell was seen.
            double min = double.MaxValue, max = double.MinValue, sum = 0;
            int n = 0;
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    if (mask[r, c])
                    {
                        double v = map[r, c];
                        if (v < min) min = v;
                        if (v > max) max = v;
                        sum += v;
                        n++;
                    }
            // Invariant culture with up to two decimals, e.g. min 1.5, max 12.3456, units "mm",
            // average 6.2 gives "1.5 to 12.35 mm (average 6.2)"; empty units leave out the unit
            // and its space.
            var stats = n > 0
                ? $"{min.ToString("0.##", CultureInfo.InvariantCulture)} to " +
                  $"{max.ToString("0.##", CultureInfo.InvariantCulture)}{(string.IsNullOrEmpty(units) ? "" : " " + units)} " +
                  $"(average {(sum / n).ToString("0.##", CultureInfo.InvariantCulture)})"
                : "no data";
            // Assumes about 6 px per character with a floor of 30, e.g. a 700 px wide map allows
            // 116 characters per line.
            int charsPerLine = Math.Max(30, (int)(widthPixels / 6.0));   // ~6 px per character
            // Each '\n'-separated paragraph starts on a fresh line.
            foreach (var paragraph in options.Caption.Replace("{stats}", stats).Split('\n'))
            {
                var current = new System.Text.StringBuilder();
                foreach (var word in paragraph.Split(' '))
                {
                    // A word is moved to a new line only when the line already holds text, so a
                    // word longer than the limit stays whole on a line of its own.
                    if (current.Length > 0 && current.Length + 1 + word.Length > charsPerLine)
                    {
                        lines.Add(current.ToString()); current.Clear();
                    }
                    if (current.Length > 0) current.Append(' ');
                    current.Append(word);
                }
                // Each paragraph adds at least one line, so an empty paragraph leaves a blank
                // line.
                lines.Add(current.ToString());
            }
            return lines;
        }

        /// <summary>
        /// Picks the smallest step from a fixed ladder that is at least both the requested step and
        /// the minimum on-screen spacing. At 20 px/m the minimum is 44 / 20 = 2.2 m, so a request
        /// of 1 m becomes 5 m. Past 1000 m the needed value itself is returned.
        /// </summary>
        private static double PickLabelStep(double requestedMeters, double pixelsPerMeter)
        {
            // The 1e-6 floor keeps a zero scale from dividing by zero.
            double minMeters = MinLabelSpacingPixels / Math.Max(1e-6, pixelsPerMeter);
            double needed = Math.Max(requestedMeters, minMeters);
            double[] steps = { 0.25, 0.5, 1, 2, 5, 10, 20, 50, 100, 200, 500, 1000 };
            foreach (var step in steps)
                if (step >= needed - 1e-9) return step;
            return needed;
        }

        /// <summary>
        /// Samples the grid on a square lattice of usedStepMeters, each sample a half step in from
        /// the grid's lower-left corner. Each sample reads the cell that contains it, and samples
        /// on cells outside the mask get no label. The text color depends on the fill color that
        /// colorOf gives the value, so labels stay readable on both dark and light cells.
        /// </summary>
        private static List<ValueLabel> BuildValueLabels(int rows, int cols, bool[,] mask,
            double cellSizeMeters, double originXMeters, double originYMeters, double[,] map,
            double requestedStepMeters, double pixelsPerMeter, double rasterOriginX, double rasterOriginY,
            double rasterHeight, Func<double, Color> colorOf, Func<double, string> format, out double usedStepMeters)
        {
            var labels = new List<ValueLabel>();
            usedStepMeters = PickLabelStep(requestedStepMeters, pixelsPerMeter);
            double widthMeters = cols * cellSizeMeters;
            double heightMeters = rows * cellSizeMeters;
            // Both loops run until the next sample center falls outside the grid. For example, a
            // step of 2 m on a 5 m tall grid samples y = 1 and 3, then stops at 5.
            for (int gy = 0; ; gy++)
            {
                double y = (gy + 0.5) * usedStepMeters;
                if (y >= heightMeters) break;
                // y and x never reach the grid size, so the clamp only guards the last row or
                // column against floating-point rounding.
                int r = Math.Min(rows - 1, (int)(y / cellSizeMeters));
                for (int gx = 0; ; gx++)
                {
                    double x = (gx + 0.5) * usedStepMeters;
                    if (x >= widthMeters) break;
                    int c = Math.Min(cols - 1, (int)(x / cellSizeMeters));
                    // Cells outside the mask produce no label.
                    if (!mask[r, c]) continue;
                    double value = map[r, c];
                    var fill = colorOf(value);
                    // Perceived brightness of the fill using the 0.299 / 0.587 / 0.114 weights.
                    // Pure yellow gives 0.886 and gets black text, while pure blue gives 0.114 and
                    // gets white text.
                    double luma = (0.299 * fill.R + 0.587 * fill.G + 0.114 * fill.B) / 255.0;
                    labels.Add(new ValueLabel
                    {
                        XPixels = rasterOriginX + x * pixelsPerMeter,
                        YPixels = rasterOriginY + rasterHeight - y * pixelsPerMeter,
                        Text = format(value),
                        TextColor = luma > 0.55 ? Colors.Black : Colors.White,
                    });
                }
            }
            return labels;
        }

        /// <summary>
        /// Picks one number pattern for all labels. If every masked value is a whole number within
        /// 1e-6, the pattern is "0". Otherwise a log scale or a max below 10 gets "0.00", a max
        /// below 100 gets "0.0", and anything larger gets "0". For example, non-integral data with
        /// max 42.7 prints 13.26 as "13.3".
        /// </summary>
        private static Func<double, string> ValueFormatter(int rows, int cols, bool[,] mask, double[,] map,
                                                           double maxValue, bool logScale)
        {
            bool integral = true;
            // The outer condition plus the inner break stop both loops at the first non-integral
            // masked value.
            for (int r = 0; r < rows && integral; r++)
                for (int c = 0; c < cols; c++)
                    if (mask[r, c] && Math.Abs(map[r, c] - Math.Round(map[r, c])) > 1e-6) { integral = false; break; }
            string pattern = integral ? "0" : (logScale || maxValue < 10 ? "0.00" : (maxValue < 100 ? "0.0" : "0"));
            return v => v.ToString(pattern, CultureInfo.InvariantCulture);
        }

        /// <summary>The field's value grid smoothed and colored into a bitmap at the map
        /// resolution; cells outside the field are drawn light gray.</summary>
        private static BitmapSource SmoothRaster(int rows, int cols, bool[,] mask, double[,] map,
                                                 Func<double, double> valueToT, IReadOnlyList<Color> scale,
                                                 int scaleFactor)
        {
            // The output scale from MapResolution is rounded and floored at 1. It multiplies the
            // upsampling factor, and it raises the bitmap DPI by the same amount, because WPF
            // sizes a bitmap as pixels × 96 / DPI.
            int groundFactor = Math.Max(1, (int)Math.Round(MapResolution.Scale));
            // The grid holds normalized color positions in [0, 1] rather than raw values, so the
            // smoothing blends positions on the color scale; cells outside the mask are set to 0.
            var colorGrid = new double[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    colorGrid[r, c] = mask[r, c] ? valueToT(map[r, c]) : 0;
            // The mask goes along with the grid; any result left NaN is painted as outside the
            // field below.
            var smoothed = Core.Spatial.FieldSmoothing.Raster(colorGrid, mask, scaleFactor * groundFactor);
            int outRows = smoothed.GetLength(0), outCols = smoothed.GetLength(1);
            // Bgra32 stores 4 bytes per pixel in blue, green, red, alpha order, which is why the
            // channels are written in that order.
            int stride = outCols * 4;
            var pixels = new byte[stride * outRows];
            for (int r = 0; r < outRows; r++)
                for (int c = 0; c < outCols; c++)
                {
                    double t = smoothed[r, c];
                    var color = double.IsNaN(t) ? OutsideFieldColor : InterpolateScale(scale, t);
                    int i = r * stride + c * 4;
                    pixels[i] = color.B;
                    pixels[i + 1] = color.G;
                    pixels[i + 2] = color.R;
                    pixels[i + 3] = color.A;
                }
            var bitmap = new WriteableBitmap(outCols, outRows, 96 * groundFactor, 96 * groundFactor,
                                             System.Windows.Media.PixelFormats.Bgra32, null);
            bitmap.WritePixels(new Int32Rect(0, 0, outCols, outRows), pixels, stride, 0);
            // Freezing makes the bitmap immutable, so it can be shared with the report and 3D
            // viewer code and drawn more than once.
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Unpacks a SpatialDemandResult into RenderGrid with a linear scale, since both log bounds
        /// are passed as null.
        /// </summary>
        public static void RenderMap(
            SpatialDemandResult result, double[,] map, string title, string units,
            IReadOnlyList<Color> colorScale,
            IReadOnlyList<Overlay> overlays, string outputPngPath,
            double? fixedMax = null, MapOptions options = null)
            => RenderGrid(result.Rows, result.Cols, result.Mask, result.CellSizeMeters, result.OriginXMeters,
                result.OriginYMeters, map, title, units, colorScale, overlays, outputPngPath, fixedMax,
                null, null, options);

        /// <summary>Renders any square-cell grid (the irrigation results use this). Cells
        /// missing from the mask are drawn light gray.
        /// <paramref name="fixedMax"/> pins the color scale's top value (so a series of maps
        /// shares one color key); null derives it from the data.</summary>
        public static void RenderGrid(
            int rows, int cols, bool[,] mask, double cellSizeMeters,
            double originXMeters, double originYMeters, double[,] map,
            string title, string units,
            IReadOnlyList<Color> colorScale,
            IReadOnlyList<Overlay> overlays, string outputPngPath,
            double? fixedMax = null, double? logScaleMin = null, double? logScaleMax = null,
            MapOptions options = null)
        {
            // A null options object means defaults: 1 m value labels requested, no outlines, flags
            // or caption, and no report registration.
            options = options ?? new MapOptions();
            // May replace rows, cols, mask, map and the origin. Everything below, including the
            // colour maximum and the report statistics, works on the cropped grid.
            CropToScope(ref rows, ref cols, ref mask, cellSizeMeters, ref originXMeters, ref originYMeters, ref map);
            // An active report session forces the clean layout with no title, legend, caption or
            // margins, whatever the options say.
            bool clean = options.Clean || ReportMapSession.IsActive;
            int legendWidth = clean ? 0 : DefaultLegendWidthPixels;
            int titleHeight = clean ? 0 : DefaultTitleHeightPixels;
            int margin = clean ? 0 : DefaultMarginPixels;
            // The title is kept before the label-step suffix is appended, so the report registers
            // the plain title.
            string mapTitle = title;
            // The log scale needs both bounds; with only one of them the map falls back to linear.
            bool useLogScale = logScaleMin.HasValue && logScaleMax.HasValue;
            double logMin = useLogScale ? Math.Log10(logScaleMin.Value) : 0;
            double logMax = useLogScale ? Math.Log10(logScaleMax.Value) : 1;
            // The running max starts at 0, so negative values never raise it; a non-positive
            // result becomes 1 so that ValueToT never divides by zero. In log mode without
            // fixedMax, maxValue stays 0 and so becomes 1.
            double maxValue = fixedMax ?? 0;
            if (!useLogScale && !fixedMax.HasValue)
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                        if (mask[r, c] && map[r, c] > maxValue) maxValue = map[r, c];
            if (maxValue <= 0) maxValue = 1.0;

            // Maps a value to a clamped position in [0, 1]. Linear: 25 with maxValue 100 gives
            // 0.25. Log: bounds 1 and 1000 give logMin 0 and logMax 3, and 10 gives log10(10.001)
            // / 3 ≈ 0.333. The 1e-3 offset keeps a zero value at log10(0.001) = -3 instead of
            // negative infinity.
            double ValueToT(double value) => useLogScale
                ? Math.Max(0, Math.Min(1, (Math.Log10(value + 1e-3) - logMin) / (logMax - logMin)))
                : Math.Max(0, Math.Min(1, value / maxValue));

            // Opaque copy of the color scale.
            var wpfScale = new List<Color>(colorScale.Count);
            // Color.FromRgb drops the source alpha, so every scale color is opaque.
            foreach (var c in colorScale) wpfScale.Add(Color.FromRgb(c.R, c.G, c.B));
            Color ColorForValue(double v) => InterpolateScale(wpfScale, ValueToT(v));

            // Integer pixels per cell, so cells map to whole pixel blocks; the same factor drives
            // the smoothing upsample.
            int scale = Math.Max(1, MaxImagePixels / Math.Max(cols, rows));
            int gridPixelWidth = cols * scale;
            int gridPixelHeight = rows * scale;
            double rasterHeight = gridPixelHeight;   // double, to match the overlay coordinate maths
            // The smoothed bitmap is built once and sent to Viewer3DMapSink.Record even for clean
            // maps. The range strings passed are the log bounds, or "0" and maxValue for a linear
            // scale.
            var smoothBitmap = SmoothRaster(rows, cols, mask, map, ValueToT, wpfScale, scale);
            Viewer3DMapSink.Record(title, units, colorScale, smoothBitmap, OutsideFieldColor,
                originXMeters, originYMeters, cols * cellSizeMeters, rows * cellSizeMeters,
                useLogScale ? Viewer3DMapSink.Num(logScaleMin.Value) : "0",
                useLogScale ? Viewer3DMapSink.Num(logScaleMax.Value) : Viewer3DMapSink.Num(maxValue));

            // Three margins: left of the grid, between grid and legend, and right of the legend.
            int totalWidth = gridPixelWidth + legendWidth + margin * 3;
            var captionLines = clean ? new List<string>() : CaptionLines(options, rows, cols, mask, map, units, gridPixelWidth);
            // For example, 3 caption lines with an 8 px margin need 3 × 16 + 16 = 64 px.
            double captionHeight = captionLines.Count > 0 ? captionLines.Count * CaptionLineHeightPixels + margin * 2 : 0;
            // Continuing the 200 × 50 example at 7 px per cell: 350 + 40 + 16 + 64 = 470 px tall.
            int totalHeight = gridPixelHeight + titleHeight + margin * 2 + (int)Math.Ceiling(captionHeight);

            // For example, 7 px per cell on 0.5 m cells gives 14 px/m. The floor on the cell size
            // avoids a division by zero.
            double pixelsPerMeter = scale / Math.Max(1e-6, cellSizeMeters);
            List<ValueLabel> valueLabels = null;
            double usedLabelStep = 0;
            // Labels are made only when a step is set. The step actually used is appended to the
            // title so that readers know the sampling distance.
            if (options.ValueLabelStepMeters is double valueStep)
            {
                // The raster's top-left corner in the image is (margin, titleHeight), which
                // matches gridOrigin below.
                valueLabels = BuildValueLabels(rows, cols, mask, cellSizeMeters, originXMeters, originYMeters,
                    map, valueStep, pixelsPerMeter, margin, titleHeight, gridPixelHeight, ColorForValue,
                    ValueFormatter(rows, cols, mask, map, maxValue, useLogScale), out usedLabelStep);
                title = $"{title}  -  values every {usedLabelStep:0.##} m";
            }

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // A white background covers the whole image, including the legend and caption
                // areas.
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, totalWidth, totalHeight));

                if (!clean)
                {
                    var titleText = new FormattedText(title, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                        new Typeface("Segoe UI"), 16, Brushes.Black, 96);
                    dc.DrawText(titleText, new Point(margin, margin));
                }

                // With a base map underlay for heat maps, the grid is drawn semi-transparent over it.
                var gridOrigin = new Point(margin, titleHeight);
                // A base map is used only when BaseMapUnderlay.ForHeatMaps is set and a current
                // base map exists.
                var basemap = BaseMapUnderlay.ForHeatMaps ? BaseMapUnderlay.Current : null;
                if (basemap != null)
                {
                    // Meters to image pixels, with y flipped about the raster's bottom edge; the
                    // horizontal scale is used for both axes.
                    Point Map(double x, double y) => new Point(
                        gridOrigin.X + (x - originXMeters) * ppmXForDraw(),
                        gridOrigin.Y + rasterHeight - (y - originYMeters) * ppmXForDraw());
                    double ppmXForDraw() => gridPixelWidth / Math.Max(1e-6, cols * cellSizeMeters);
                    BaseMapUnderlay.Draw(dc, basemap, Map, ppmXForDraw(),
                        new Rect(gridOrigin, new Size(gridPixelWidth, rasterHeight)));
                    // The opacity applies only to the raster drawn next, letting the base map show
                    // through. The matching Pop follows right after.
                    dc.PushOpacity(0.75);
                }
                dc.DrawImage(smoothBitmap, new Rect(gridOrigin, new Size(gridPixelWidth, rasterHeight)));
                if (basemap != null) dc.Pop();
                // The frame is drawn after the Pop, so it stays fully opaque.
                dc.DrawRectangle(null, new Pen(Brushes.Black, 1), new Rect(gridOrigin, new Size(gridPixelWidth, rasterHeight)));

                // Since gridPixelWidth is cols × scale, both values equal pixelsPerMeter. Every
                // overlay, outline and flag below maps meters as x = origin.X + (xm − originX) ·
                // ppmX and y = origin.Y + rasterHeight − (ym − originY) · ppmY.
                double ppmX = gridPixelWidth / Math.Max(1e-6, cols * cellSizeMeters);
                double ppmY = rasterHeight / Math.Max(1e-6, rows * cellSizeMeters);

                foreach (var overlay in overlays)
                {
                    // With origin (100, 200) m, an overlay at (105, 210) m, 14 px/m, an 8 px
                    // margin, a 40 px title and a 350 px raster, the result is cx = 8 + 70 = 78
                    // and cy = 40 + 350 − 140 = 250.
                    double cx = gridOrigin.X + (overlay.XMeters - originXMeters) * ppmX;
                    double cy = gridOrigin.Y + rasterHeight - (overlay.YMeters - originYMeters) * ppmY;

                    // Irrigation zone pair: dotted root-zone ring + black canopy ring.
                    var zonePen = new Pen(Brushes.Black, 1) { DashStyle = DashStyles.Solid };
                    // The root ring is dotted and semi-transparent (alpha 160). It is drawn before
                    // the canopy ring, so the canopy ring sits on top where the two overlap.
                    var rootPen = new Pen(new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)), 1) { DashStyle = DashStyles.Dot };
                    double canopyPixels = overlay.CanopyRadiusMeters * ppmX;
                    double rootPixels = overlay.RootRadiusMeters * ppmX;
                    dc.DrawEllipse(null, rootPen, new Point(cx, cy), rootPixels, rootPixels);
                    dc.DrawEllipse(null, zonePen, new Point(cx, cy), canopyPixels, canopyPixels);
                }

                // Field and exclusion outlines.
                if (options.Outlines != null)
                {
                    var outlinePen = new Pen(Brushes.Black, 1.5);
                    foreach (var outline in options.Outlines)
                    {
                        // IsClosed joins the last point back to the first, so the outline never
                        // needs to repeat its first point.
                        if (outline == null || outline.Count < 2) continue;
                        var figure = new PathFigure
                        {
                            StartPoint = new Point(gridOrigin.X + (outline[0].X - originXMeters) * ppmX,
                                                   gridOrigin.Y + rasterHeight - (outline[0].Y - originYMeters) * ppmY),
                            IsClosed = true
                        };
                        for (int i = 1; i < outline.Count; i++)
                            figure.Segments.Add(new LineSegment(new Point(gridOrigin.X + (outline[i].X - originXMeters) * ppmX,
                                                   gridOrigin.Y + rasterHeight - (outline[i].Y - originYMeters) * ppmY), true));
                        dc.DrawGeometry(null, outlinePen, new PathGeometry(new[] { figure }));
                    }
                }

                // Uses the same transform and skipping rule as the solid outlines, but with a
                // dashed pen.
                if (options.DashedOutlines != null)
                {
                    var dashedPen = new Pen(Brushes.Black, 1.5) { DashStyle = DashStyles.Dash };
                    foreach (var outline in options.DashedOutlines)
                    {
                        if (outline == null || outline.Count < 2) continue;
                        var figure = new PathFigure
                        {
                            StartPoint = new Point(gridOrigin.X + (outline[0].X - originXMeters) * ppmX,
                                                   gridOrigin.Y + rasterHeight - (outline[0].Y - originYMeters) * ppmY),
                            IsClosed = true
                        };
                        for (int i = 1; i < outline.Count; i++)
                            figure.Segments.Add(new LineSegment(new Point(gridOrigin.X + (outline[i].X - originXMeters) * ppmX,
                                                   gridOrigin.Y + rasterHeight - (outline[i].Y - originYMeters) * ppmY), true));
                        dc.DrawGeometry(null, dashedPen, new PathGeometry(new[] { figure }));
                    }
                }

                // Labels are drawn after the outlines so they stay on top. Subtracting half the
                // measured text size centers each label on its sample point.
                if (valueLabels != null)
                {
                    var labelTypeface = new Typeface("Segoe UI");
                    foreach (var label in valueLabels)
                    {
                        var text = new FormattedText(label.Text, CultureInfo.InvariantCulture,
                            FlowDirection.LeftToRight, labelTypeface, 11, new SolidColorBrush(label.TextColor), 96);
                        dc.DrawText(text, new Point(label.XPixels - text.Width / 2, label.YPixels - text.Height / 2));
                    }
                }

                // Plant location flags: the plant's color marking pinned at the exact picked spot.
                if (options.Flags != null)
                    foreach (var flag in options.Flags)
                    {
                        // A flag is drawn at a fixed pixel size whatever the map scale: a 30 px
                        // pole rising from the point, a triangular pennant reaching 20 px right,
                        // and a 3 px dot on the exact spot.
                        double fx = gridOrigin.X + (flag.XMeters - originXMeters) * ppmX;
                        double fy = gridOrigin.Y + rasterHeight - (flag.YMeters - originYMeters) * ppmY;
                        dc.DrawLine(new Pen(Brushes.Black, 2), new Point(fx, fy), new Point(fx, fy - 30));
                        var pennant = new PathFigure { StartPoint = new Point(fx, fy - 30), IsClosed = true };
                        pennant.Segments.Add(new LineSegment(new Point(fx + 20, fy - 23), true));
                        pennant.Segments.Add(new LineSegment(new Point(fx, fy - 16), true));
                        dc.DrawGeometry(new SolidColorBrush(flag.Color), new Pen(Brushes.Black, 1.2),
                                        new PathGeometry(new[] { pennant }));
                        dc.DrawEllipse(Brushes.Black, null, new Point(fx, fy), 3, 3);
                    }

                // Caption beneath the map.
                if (captionLines.Count > 0)
                {
                    var captionTypeface = new Typeface("Segoe UI");
                    for (int i = 0; i < captionLines.Count; i++)
                    {
                        var text = new FormattedText(captionLines[i], CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                            captionTypeface, 11.5, new SolidColorBrush(Color.FromRgb(0x3c, 0x3c, 0x3c)), 96);
                        // Caption lines start two margins below the raster and are spaced
                        // CaptionLineHeightPixels apart; WPF places text by its top edge.
                        dc.DrawText(text, new Point(margin, titleHeight + gridPixelHeight + margin * 2 + i * CaptionLineHeightPixels));
                    }
                }

                // The legend is a vertical gradient to the right of the raster, as tall as the
                // raster, with the max label at the top and the zero or log-minimum label at the
                // bottom.
                if (!clean)
                {
                // Color legend (continuous scale descending from max to 0).
                double legendX = gridOrigin.X + gridPixelWidth + margin * 2;
                double legendTop = gridOrigin.Y;
                double legendHeight = rasterHeight;
                var stops = new GradientStopCollection();
                for (int i = 0; i < wpfScale.Count; i++)
                {
                    // Offsets are reversed so that the first color, t = 0, sits at the bottom and
                    // the last sits at the top; 3 colors get offsets 1, 0.5 and 0.
                    double offset = 1.0 - (double)i / (wpfScale.Count - 1);
                    stops.Add(new GradientStop(wpfScale[i], offset));
                }
                var brush = new LinearGradientBrush(stops, new Point(0, 0), new Point(0, 1));
                var legendRect = new Rect(legendX, legendTop, 24, legendHeight);
                dc.DrawRectangle(brush, new Pen(Brushes.Black, 1), legendRect);

                // One label per endpoint of the color scale.
                string maxLabel = useLogScale ? $"{logScaleMax.Value:0.##} {units}" : $"{maxValue:0.##} {units}";
                string zeroLabel = useLogScale ? $"{logScaleMin.Value:0.##} {units}" : $"0 {units}";
                var maxText = new FormattedText(maxLabel, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 11, Brushes.Black, 96);
                dc.DrawText(maxText, new Point(legendX + 28, legendTop));
                var zeroText = new FormattedText(zeroLabel, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 11, Brushes.Black, 96);
                // The bottom label sits 14 px above the legend's lower edge, so it stays inside
                // the raster's height.
                dc.DrawText(zeroText, new Point(legendX + 28, legendTop + legendHeight - 14));
                }
            }

            // MapResolution.Render turns the finished visual into the bitmap that is saved.
            var bitmap = MapResolution.Render(visual, totalWidth, totalHeight);

            string dir = Path.GetDirectoryName(outputPngPath);
            // A bare file name has no directory part, so nothing is created for it.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // FileMode.Create overwrites an existing file at the path.
            using (var fs = new FileStream(outputPngPath, FileMode.Create, FileAccess.Write))
                encoder.Save(fs);
            // Stats are computed only for report maps and are stored on the caller's options
            // object as well as registered.
            if (options.ReportKey != null)
            {
                // Stats come from the final, post-crop grid.
                options.Stats = ComputeStats(rows, cols, mask, map);
                ReportMapSession.RegisterPng(options.ReportKey, mapTitle, units, colorScale,
                    useLogScale, maxValue, logScaleMin, logScaleMax, options.Stats,
                    usedLabelStep, options.Caption, outputPngPath);
            }
        }

        /// <summary>Walks the final grid once for min / max / average of masked cells. Returns
        /// a record without values when no cell is in the mask.</summary>
        private static MapStats ComputeStats(int rows, int cols, bool[,] mask, double[,] map)
        {
            // Sentinels are only used when n > 0; with no masked cell a MapStats with all nulls is
            // returned.
            double min = double.MaxValue, max = double.MinValue, sum = 0; int n = 0;
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    if (mask[r, c])
                    {
                        double v = map[r, c];
                        if (v < min) min = v;
                        if (v > max) max = v;
                        sum += v; n++;
                    }
            return n > 0 ? new MapStats { Min = min, Max = max, Average = sum / n } : new MapStats();
        }

        /// <summary>
        /// Vector counterpart of <see cref="RenderMap"/>: the same grid, field outline,
        /// overlays, legend and caption as SVG for printed reports. The smoothed raster goes
        /// in as a base64 PNG; outlines, labels and legend are vector. Resolution stays capped
        /// at <see cref="MaxImagePixels"/>.
        /// </summary>
        public static void RenderMapSvg(
            SpatialDemandResult result, double[,] map, string title, string units,
            IReadOnlyList<Color> colorScale,
            IReadOnlyList<Overlay> overlays, string outputSvgPath,
            double? fixedMax = null, MapOptions options = null)
            => RenderGridSvg(result.Rows, result.Cols, result.Mask, result.CellSizeMeters, result.OriginXMeters,
                result.OriginYMeters, map, title, units, colorScale, overlays, outputSvgPath, fixedMax,
                null, null, options);

        /// <summary>Crops the grid to the design-report map scope, shifting the origin; a null,
        /// fully-contained, or degenerate scope leaves the grid untouched.</summary>
        private static void CropToScope(ref int rows, ref int cols, ref bool[,] mask, double cell,
                                        ref double originX, ref double originY, ref double[,] map)
        {
            // The scope is a (west, south, east, north) box in meters, and a non-positive cell
            // size leaves the grid untouched.
            var crop = ReportMapSession.Crop;
            if (crop == null || cell <= 0) return;
            var (west, south, east, north) = crop.Value;
            // West and south round down, east and north round up, clamped to the grid. For
            // example, origin 0, 0.5 m cells, west 1.2 and east 3.1 give c0 = 2 and c1 = ceil(6.2)
            // = 7, i.e. six columns, and the new originX is 1.0.
            int c0 = Math.Max(0, (int)Math.Floor((west - originX) / cell));
            int c1 = Math.Min(cols - 1, (int)Math.Ceiling((east - originX) / cell));
            int r0 = Math.Max(0, (int)Math.Floor((south - originY) / cell));
            int r1 = Math.Min(rows - 1, (int)Math.Ceiling((north - originY) / cell));
            // A box that misses the grid, or one that covers the whole grid, leaves everything as
            // it was.
            if (c1 < c0 || r1 < r0 || (c0 == 0 && r0 == 0 && c1 == cols - 1 && r1 == rows - 1)) return;
            int newRows = r1 - r0 + 1, newCols = c1 - c0 + 1;
            var newMask = new bool[newRows, newCols];
            var newMap = new double[newRows, newCols];
            for (int r = 0; r < newRows; r++)
                for (int c = 0; c < newCols; c++)
                {
                    newMask[r, c] = mask[r + r0, c + c0];
                    newMap[r, c] = map[r + r0, c + c0];
                }
            rows = newRows;
            cols = newCols;
            mask = newMask;
            map = newMap;
            // The origin moves by the skipped columns and rows, so meter-to-pixel mapping stays
            // correct for the cropped grid.
            originX += c0 * cell;
            originY += r0 * cell;
        }

        /// <summary>
        /// Builds the same layout as RenderGrid but as SVG text. The raster is embedded as a PNG,
        /// and the rest is vector. There is no base-map underlay and no Viewer3DMapSink call. The
        /// value labels are drawn after the caption, and a report registration records only the
        /// file path.
        /// </summary>
        public static void RenderGridSvg(
            int rows, int cols, bool[,] mask, double cellSizeMeters,
            double originXMeters, double originYMeters, double[,] map,
            string title, string units,
            IReadOnlyList<Color> colorScale,
            IReadOnlyList<Overlay> overlays, string outputSvgPath,
            double? fixedMax = null, double? logScaleMin = null, double? logScaleMax = null,
            MapOptions options = null)
        {
            // From here down to the colour scale, the steps match RenderGrid; they are computed
            // again for this output.
            options = options ?? new MapOptions();
            CropToScope(ref rows, ref cols, ref mask, cellSizeMeters, ref originXMeters, ref originYMeters, ref map);
            bool clean = options.Clean || ReportMapSession.IsActive;
            int legendWidth = clean ? 0 : DefaultLegendWidthPixels;
            int titleHeight = clean ? 0 : DefaultTitleHeightPixels;
            int margin = clean ? 0 : DefaultMarginPixels;
            bool useLogScale = logScaleMin.HasValue && logScaleMax.HasValue;
            double logMin = useLogScale ? Math.Log10(logScaleMin.Value) : 0;
            double logMax = useLogScale ? Math.Log10(logScaleMax.Value) : 1;
            double maxValue = fixedMax ?? 0;
            if (!useLogScale && !fixedMax.HasValue)
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                        if (mask[r, c] && map[r, c] > maxValue) maxValue = map[r, c];
            if (maxValue <= 0) maxValue = 1.0;

            double valueToT(double value) => useLogScale
                ? Math.Max(0, Math.Min(1, (Math.Log10(value + 1e-3) - logMin) / (logMax - logMin)))
                : Math.Max(0, Math.Min(1, value / maxValue));
            var wpfScale = new List<Color>(colorScale.Count);
            foreach (var c in colorScale) wpfScale.Add(Color.FromRgb(c.R, c.G, c.B));
            Color colorForValue(double v) => InterpolateScale(wpfScale, valueToT(v));

            int scale = Math.Max(1, MaxImagePixels / Math.Max(cols, rows));
            int gridPixelWidth = cols * scale;
            int gridPixelHeight = rows * scale;
            // Integer raster origin, shared by the raster, overlays, outlines, flags and labels.
            int gridOriginX = margin;
            int gridOriginY = titleHeight;
            int totalWidth = gridPixelWidth + legendWidth + margin * 3;
            var captionLines = clean ? new List<string>() : CaptionLines(options, rows, cols, mask, map, units, gridPixelWidth);
            double captionHeight = captionLines.Count > 0 ? captionLines.Count * CaptionLineHeightPixels + margin * 2 : 0;
            int totalHeight = gridPixelHeight + titleHeight + margin * 2 + (int)Math.Ceiling(captionHeight);

            double pixelsPerMeter = scale / Math.Max(1e-6, cellSizeMeters);
            List<ValueLabel> valueLabels = null;
            double usedLabelStep = 0;
            if (options.ValueLabelStepMeters is double valueStep)
            {
                valueLabels = BuildValueLabels(rows, cols, mask, cellSizeMeters, originXMeters, originYMeters,
                    map, valueStep, pixelsPerMeter, gridOriginX, gridOriginY, gridPixelHeight, colorForValue,
                    ValueFormatter(rows, cols, mask, map, maxValue, useLogScale), out usedLabelStep);
                title = $"{title}  -  values every {usedLabelStep:0.##} m";
            }

            var sb = new System.Text.StringBuilder();
            // FormattableString.Invariant formats every number with a '.' decimal separator,
            // whatever the machine culture, as SVG requires.
            sb.AppendLine(FormattableString.Invariant($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{totalWidth}\" height=\"{totalHeight}\" viewBox=\"0 0 {totalWidth} {totalHeight}\">"));
            sb.AppendLine(FormattableString.Invariant($"<rect x=\"0\" y=\"0\" width=\"{totalWidth}\" height=\"{totalHeight}\" fill=\"white\"/>"));
            if (!clean)
                sb.AppendLine(FormattableString.Invariant(
                    $"<text x=\"{margin}\" y=\"{margin + 16}\" font-family=\"Segoe UI, sans-serif\" font-size=\"16\" fill=\"black\">{XmlEscape(title)}</text>"));

            // The smoothed raster, embedded as a base64 PNG.
            var bitmap = SmoothRaster(rows, cols, mask, map, valueToT, wpfScale, scale);
            var pngEncoder = new PngBitmapEncoder();
            pngEncoder.Frames.Add(BitmapFrame.Create(bitmap));
            string base64;
            using (var ms = new MemoryStream())
            {
                pngEncoder.Save(ms);
                base64 = Convert.ToBase64String(ms.ToArray());
            }
            sb.AppendLine(FormattableString.Invariant(
                $"<image x=\"{gridOriginX}\" y=\"{gridOriginY}\" width=\"{gridPixelWidth}\" height=\"{gridPixelHeight}\" preserveAspectRatio=\"none\" href=\"data:image/png;base64,{base64}\"/>"));
            sb.AppendLine(FormattableString.Invariant(
                $"<rect x=\"{gridOriginX}\" y=\"{gridOriginY}\" width=\"{gridPixelWidth}\" height=\"{gridPixelHeight}\" fill=\"none\" stroke=\"black\" stroke-width=\"1\"/>"));

            double ppmX = gridPixelWidth / Math.Max(1e-6, cols * cellSizeMeters);
            double ppmY = gridPixelHeight / Math.Max(1e-6, rows * cellSizeMeters);

            foreach (var overlay in overlays)
            {
                double cx = gridOriginX + (overlay.XMeters - originXMeters) * ppmX;
                double cy = gridOriginY + gridPixelHeight - (overlay.YMeters - originYMeters) * ppmY;
                double canopyPixels = overlay.CanopyRadiusMeters * ppmX;
                double rootPixels = overlay.RootRadiusMeters * ppmX;
                // A stroke opacity of 0.63 is about 160/255, matching the alpha of the WPF
                // root-ring pen, and the 2,2 dash gives a dotted ring.
                sb.AppendLine(FormattableString.Invariant(
                    $"<circle cx=\"{Fmt(cx)}\" cy=\"{Fmt(cy)}\" r=\"{Fmt(rootPixels)}\" fill=\"none\" stroke=\"black\" stroke-opacity=\"0.63\" stroke-width=\"1\" stroke-dasharray=\"2,2\"/>"));
                sb.AppendLine(FormattableString.Invariant(
                    $"<circle cx=\"{Fmt(cx)}\" cy=\"{Fmt(cy)}\" r=\"{Fmt(canopyPixels)}\" fill=\"none\" stroke=\"black\" stroke-width=\"1\"/>"));
            }

            if (options.Outlines != null)
                foreach (var outline in options.Outlines)
                {
                    if (outline == null || outline.Count < 2) continue;
                    var points = new System.Text.StringBuilder();
                    foreach (var p in outline)
                        points.Append(Fmt(gridOriginX + (p.X - originXMeters) * ppmX)).Append(',')
                              .Append(Fmt(gridOriginY + gridPixelHeight - (p.Y - originYMeters) * ppmY)).Append(' ');
                    // The coordinates are already invariant strings from Fmt, so a plain
                    // interpolation is enough here.
                    sb.AppendLine($"<polygon points=\"{points.ToString().Trim()}\" fill=\"none\" stroke=\"black\" stroke-width=\"1.5\"/>");
                }

            if (options.DashedOutlines != null)
                foreach (var outline in options.DashedOutlines)
                {
                    if (outline == null || outline.Count < 2) continue;
                    var points = new System.Text.StringBuilder();
                    foreach (var p in outline)
                        points.Append(Fmt(gridOriginX + (p.X - originXMeters) * ppmX)).Append(',')
                              .Append(Fmt(gridOriginY + gridPixelHeight - (p.Y - originYMeters) * ppmY)).Append(' ');
                    // Same polygon as the solid outline, with an 8-on, 5-off dash.
                    sb.AppendLine($"<polygon points=\"{points.ToString().Trim()}\" fill=\"none\" stroke=\"black\" stroke-width=\"1.5\" stroke-dasharray=\"8,5\"/>");
                }

            if (options.Flags != null)
                foreach (var flag in options.Flags)
                {
                    double fx = gridOriginX + (flag.XMeters - originXMeters) * ppmX;
                    double fy = gridOriginY + gridPixelHeight - (flag.YMeters - originYMeters) * ppmY;
                    sb.AppendLine(FormattableString.Invariant(
                        $"<line x1=\"{Fmt(fx)}\" y1=\"{Fmt(fy)}\" x2=\"{Fmt(fx)}\" y2=\"{Fmt(fy - 30)}\" stroke=\"black\" stroke-width=\"2\"/>"));
                    // The pennant points match the WPF triangle: pole top, 20 px right and 7 px
                    // down, then back to the pole at fy − 16.
                    sb.AppendLine(FormattableString.Invariant(
                        $"<polygon points=\"{Fmt(fx)},{Fmt(fy - 30)} {Fmt(fx + 20)},{Fmt(fy - 23)} {Fmt(fx)},{Fmt(fy - 16)}\" fill=\"{ToHex(flag.Color)}\" stroke=\"black\" stroke-width=\"1.2\"/>"));
                    sb.AppendLine(FormattableString.Invariant(
                        $"<circle cx=\"{Fmt(fx)}\" cy=\"{Fmt(fy)}\" r=\"3\" fill=\"black\"/>"));
                }

            // The +11 turns each line's top position into a baseline about one font size lower,
            // lining up with where WPF draws the same caption.
            for (int i = 0; i < captionLines.Count; i++)
                sb.AppendLine(FormattableString.Invariant(
                    $"<text x=\"{margin}\" y=\"{Fmt(titleHeight + gridPixelHeight + margin * 2 + i * CaptionLineHeightPixels + 11)}\" font-family=\"Segoe UI, sans-serif\" font-size=\"11.5\" fill=\"#3c3c3c\">{XmlEscape(captionLines[i])}</text>"));

            // Per-cell value labels, vector for print (contrast-switched on each cell color).
            if (valueLabels != null)
                foreach (var label in valueLabels)
                    sb.AppendLine(FormattableString.Invariant(
                        $"<text x=\"{Fmt(label.XPixels)}\" y=\"{Fmt(label.YPixels)}\" text-anchor=\"middle\" dominant-baseline=\"central\" font-family=\"Segoe UI, sans-serif\" font-size=\"11\" fill=\"{ToHex(label.TextColor)}\">{XmlEscape(label.Text)}</text>"));

            if (!clean)
            {
                // The legend uses the same position and 24 px width as the WPF version. The
                // gradient is defined once with the id legendGrad.
                double legendX = gridOriginX + gridPixelWidth + margin * 2;
                double legendTop = gridOriginY;
                sb.AppendLine("<defs><linearGradient id=\"legendGrad\" x1=\"0\" y1=\"0\" x2=\"0\" y2=\"1\">");
                for (int i = 0; i < wpfScale.Count; i++)
                {
                    // The Max(1, …) keeps a single-color scale from dividing by zero. Offsets are
                    // written as percentages, e.g. 100%, 50% and 0% for three colors.
                    double offset = 1.0 - (double)i / Math.Max(1, wpfScale.Count - 1);
                    sb.AppendLine(FormattableString.Invariant(
                        $"<stop offset=\"{Fmt(offset * 100)}%\" stop-color=\"{ToHex(wpfScale[i])}\"/>"));
                }
                sb.AppendLine("</linearGradient></defs>");
                sb.AppendLine(FormattableString.Invariant(
                    $"<rect x=\"{legendX}\" y=\"{legendTop}\" width=\"24\" height=\"{gridPixelHeight}\" fill=\"url(#legendGrad)\" stroke=\"black\" stroke-width=\"1\"/>"));
                // The top label's baseline is 11 px below the legend top, and the bottom label's
                // is 3 px above the legend bottom.
                string maxLabel = useLogScale ? $"{logScaleMax.Value:0.##} {units}" : $"{maxValue:0.##} {units}";
                string zeroLabel = useLogScale ? $"{logScaleMin.Value:0.##} {units}" : $"0 {units}";
                sb.AppendLine(FormattableString.Invariant(
                    $"<text x=\"{legendX + 28}\" y=\"{legendTop + 11}\" font-family=\"Segoe UI, sans-serif\" font-size=\"11\" fill=\"black\">{XmlEscape(maxLabel)}</text>"));
                sb.AppendLine(FormattableString.Invariant(
                    $"<text x=\"{legendX + 28}\" y=\"{legendTop + gridPixelHeight - 3}\" font-family=\"Segoe UI, sans-serif\" font-size=\"11\" fill=\"black\">{XmlEscape(zeroLabel)}</text>"));
            }

            sb.AppendLine("</svg>");

            string dir = Path.GetDirectoryName(outputSvgPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Writes the whole document in one call, replacing any existing file.
            File.WriteAllText(outputSvgPath, sb.ToString(), System.Text.Encoding.UTF8);
            if (options.ReportKey != null)
                ReportMapSession.RegisterSvg(options.ReportKey, outputSvgPath);
        }

        /// <summary>
        /// Alpha is dropped, e.g. (255, 128, 0) becomes "#FF8000".
        /// </summary>
        private static string ToHex(Color color)
            => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

        /// <summary>
        /// Invariant culture with at most three decimals, e.g. 12.34567 becomes "12.346" and 5.0
        /// becomes "5".
        /// </summary>
        private static string Fmt(double value)
            => value.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// "&amp;" is replaced first so that the entities added afterwards are not escaped again;
        /// null becomes an empty string.
        /// </summary>
        private static string XmlEscape(string text)
            => (text ?? string.Empty)
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&apos;");

        /// <summary>
        /// Linear blend between neighboring scale colors. With 5 colors and t = 0.3, pos is 1.2,
        /// which blends 20% of the way from color 1 to color 2. At t = 1, idx and next are both the
        /// last color, and a one-color scale returns that color. The byte casts truncate the
        /// blended channels.
        /// </summary>
        private static Color InterpolateScale(IReadOnlyList<Color> scale, double t)
        {
            if (scale.Count == 1) return scale[0];
            double pos = t * (scale.Count - 1);
            int idx = (int)Math.Floor(pos);
            int next = Math.Min(idx + 1, scale.Count - 1);
            double frac = pos - idx;
            var a = scale[idx];
            var b = scale[next];
            return Color.FromRgb(
                (byte)(a.R + (b.R - a.R) * frac),
                (byte)(a.G + (b.G - a.G) * frac),
                (byte)(a.B + (b.B - a.B) * frac));
        }
    }
}
