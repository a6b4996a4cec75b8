/*
 * Rasterises a plan scene given in world meters into an image. The map window draws the scene's
 * heat-map grid, outlines, buildings, tree crowns and shapes north-up at one pixels-per-meter
 * factor k. Around it are a header with title and stamp, a footer, and a right-hand panel with
 * legend, wind dial, chart and a text list. Layout is computed at a native width of at most
 * DesignWidth and zoomed to the requested size, and each image is drawn at Supersample times the
 * pixel size and downsampled. Render handles one scene; RenderPanels renders scenes separately and
 * blits them into a montage. The panel helpers take a top y and return the y below what they drew,
 * so they stack in call order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;

namespace RevitLandscapePlugin.Core.Animation;

/// <summary>
/// Turns a <see cref="PlanScene"/> (world geometry) into a titled, scaled
/// plan image: map window, a metric scale bar, north arrow, and a legend
/// panel. Also composes several scenes into one montage.
/// </summary>

public static class PlanRenderer
{
    /// <summary>
    /// Shared palette: Ink for text and outlines, Muted for secondary marks, Paper as background
    /// and as the eraser for overflow, Frame for rules and boxes.
    /// </summary>
    readonly static Rgb Ink = new(32, 33, 36);
    readonly static Rgb Muted = new(95, 99, 104);
    readonly static Rgb Paper = Rgb.White;
    readonly static Rgb Frame = new(200, 200, 200);
    /// <summary>
    /// Native-unit layout sizes. MapWidth subtracts PanelWidth plus 42, which is three Margins:
    /// left edge, the gap between map and panel, and the right edge.
    /// </summary>
    public const int PanelWidth = 260;
    public const int HeaderHeight = 56;
    public const int FooterHeight = 34;
    public const int Margin = 14;
    /// <summary>
    /// Layout is computed at no more than this width; a wider output keeps this layout and is
    /// scaled by the ratio LayoutWidth returns.
    /// </summary>
    public const int DesignWidth = 1200;

    /// <summary>
    /// Render draws on a canvas this many times larger and downsamples back by the same factor.
    /// </summary>
    public const int Supersample = 2;

    /// <summary>
    /// Clamps to DesignWidth, rounds up to even, and returns scale = requested / native. Example:
    /// 2400 gives (1200, 2.0); 900 gives (900, 1.0).
    /// </summary>
    static (int NativeWidth, double Scale) LayoutWidth(int width)
    {
        int nw = Math.Min(width, DesignWidth);
        nw += nw % 2;
        return (nw, (double)width / nw);
    }

    /// <summary>Map draw width for a given output width.</summary>
    public static int MapWidth(int width) => Math.Max(80, width - PanelWidth - 42);

    /// <summary>Layout numbers for a scene at a given plot width.</summary>
    public static (double K, int Height) Layout(PlanScene scene, int width)
    {
        // k is chosen so the world width fills the map width. If the world is tall enough that the
        // map would exceed 1.4 × width, k shrinks to fit that height instead, and the map then
        // draws narrower than mw.
        int mw = MapWidth(width);
        double worldW = Math.Max(1e-6, scene.MaxX - scene.MinX);
        double worldH = Math.Max(1e-6, scene.MaxY - scene.MinY);
        double k = mw / worldW;
        int mh = (int)Math.Ceiling(worldH * k);
        int maxMh = (int)(width * 1.4);
        if (mh > maxMh) { k = maxMh / worldH; mh = maxMh; }
        // The map area is at least 360 tall so the panel has room. Example at width 1200 with a
        // 100 × 50 m world: mw 898, k 8.98, mh 449, height 56 + 449 + 34 = 539, rounded up to 540.
        int height = HeaderHeight + Math.Max(mh, 360) + FooterHeight;
        return (k, height + height % 2);
    }

    /// <summary>Render one scene as a titled plan image.</summary>
    public static RgbImage Render(PlanScene scene, string title, string stamp,
                                  int width = DesignWidth, bool mark = true)
    {
        // Output sizes are made even. Example for width 2400: native 1200, scale 2, height 540 × 2
        // = 1080. The canvas is 4800 × 2160 with zoom 4 (the ratio of canvas width to native
        // width) and is downsampled to 2400 × 1080.
        width += width % 2;
        var (nW, scale) = LayoutWidth(width);
        int h = (int)Math.Round(Layout(scene, nW).Height * scale);
        h += h % 2;
        var img = RenderLayout(scene, title, stamp, nW, mark,
                               scale * Supersample, width * Supersample, h * Supersample);
        return img.Downsample(Supersample);
    }

    static RgbImage RenderLayout(PlanScene scene, string title, string stamp,
                                 int width, bool mark,
                                 double zoom, int pixW, int pixH)
    {
        // All coordinates here are native layout units. k and height are recomputed from the same
        // native width Render used, so they match the pixel size it chose.
        var (k, height) = Layout(scene, width);
        var img = new RgbImage(pixW, pixH, Paper) { Zoom = zoom };
        int mw = MapWidth(width), mh = (int)Math.Round((scene.MaxY - scene.MinY) * k);

        // World x maps to screen x offset by the left Margin; SY flips y below the header.
        double SX(double x) => Margin + (x - scene.MinX) * k;
        // North up: larger world y is drawn higher.
        double SY(double y) => HeaderHeight + (scene.MaxY - y) * k;
        PointXY Map(PointXY p) => new(SX(p.X), SY(p.Y));

        // Grid field; cells outside the mask draw as outside the field.
        var grid = scene.Grid;
        if (grid != null && grid.Values != null)
        {
            // Values, Mask and Dim are indexed [row, col]. Row j spans OriginY + j·Cell to OriginY
            // + (j+1)·Cell going north. A null Mask treats every cell as data.
            for (int j = 0; j < grid.Rows; j++)
                for (int i = 0; i < grid.Cols; i++)
                {
                    Rgb c = grid.Mask == null || grid.Mask[j, i] ? grid.ColorOf(grid.Values[j, i])
                                                                 : ColorScales.OutsideField;
                    // Dimmed cells are drawn subdued over the value color.
                    if (grid.Dim != null && grid.Dim[j, i])
                        c = c.Mix(new Rgb(20, 20, 30), 0.45);
                    // Both edges of each cell go through SX/SY and are rounded the same way, so
                    // neighbouring cells share exact edges with no gaps or overlaps.
                    double x0 = SX(grid.OriginX + i * grid.Cell), x1 = SX(grid.OriginX + (i + 1) * grid.Cell);
                    double y0 = SY(grid.OriginY + j * grid.Cell), y1 = SY(grid.OriginY + (j + 1) * grid.Cell);
                    // Axis-aligned rect (north-up).
                    double rx0 = Math.Round(x0), rx1 = Math.Round(x1);
                    double ry0 = Math.Round(y1), ry1 = Math.Round(y0); // y1 < y0 in screen space
                    img.FillRect(rx0, ry0, rx1, ry1, c, 1.0);
                }
        }

        // Layers go back to front: grid, site outlines, shapes under crowns, filled buildings,
        // crowns, then the remaining shapes on top.
        foreach (var site in scene.SiteOutlines)
            img.StrokePolygon(site.Select(Map).ToList(), new Rgb(46, 125, 50), 2.5, true, true);
        foreach (var sh in scene.ShapesUnderCrowns) DrawShape(img, sh, Map);
        foreach (var bld in scene.Buildings)
        {
            var pts = bld.Select(Map).ToList();
            img.FillPolygon(pts, new Rgb(176, 176, 176), 1.0);
            img.StrokePolygon(pts, new Rgb(90, 90, 90), 1.5);
        }
        // For each crown, the optional outer ring is drawn first, then the fill, then the outline.
        // The crown radius is floored at 1.5 so small trees stay visible at any k.
        foreach (var c in scene.Crowns)
        {
            double x = SX(c.X), y = SY(c.Y);
            if (c.OuterDashedRadius is double od)
                img.StrokeCircle(x, y, od * k, c.OuterColor, 1.2, true);
            if (c.Fill is Rgb f) img.FillCircle(x, y, Math.Max(1.5, c.Radius * k), f, c.FillAlpha);
            if (c.OutlineWidth > 0) img.StrokeCircle(x, y, Math.Max(1.5, c.Radius * k), c.Outline, c.OutlineWidth);
        }
        foreach (var sh in scene.Shapes) DrawShape(img, sh, Map);

        // ---- header -----------------------------------------------------
        img.FillRect(0, 0, width, HeaderHeight - 1, Paper);
        // Fit title next to the stamp so a long title can't collide with it.
        int stampW = BitmapFont.Measure(stamp, 3);
        // The title is drawn at text scale 2 and the stamp at scale 3, so the stamp is measured at
        // 3 both for the title budget and for right alignment.
        img.Text(Fit(title, width - Margin * 2 - stampW - 20, 2), Margin, 12, Ink, 2);
        if (!string.IsNullOrEmpty(stamp))
            img.Text(stamp, width - Margin - BitmapFont.Measure(stamp, 3), 10, Ink, 3);
        img.FillRect(Margin, HeaderHeight - 8, width - Margin, HeaderHeight - 7, Frame);
        // These three fills paint over anything the map layers drew outside the map window: the
        // left margin, everything right of the map, and below it. The frame is then stroked one
        // unit outside the window.
        img.FillRect(0, HeaderHeight, Margin, height, Paper);
        img.FillRect(Margin + mw, HeaderHeight, width, height, Paper);
        img.FillRect(0, HeaderHeight + mh, Margin + mw, height, Paper);
        img.StrokeRect(Margin - 1, HeaderHeight - 1,
            Margin + mw + 1, HeaderHeight + mh + 1, Frame);

        // ---- map footer: scale bar + compass -----------------------------
        DrawScaleBar(img, k, Margin + 12, HeaderHeight + mh - 16, mw);
        // The compass sits inside the map's top-right corner; top 70 is just below the 56-unit
        // header.
        DrawNorthArrow(img, Margin + mw - 26, 70);

        // ---- panel ------------------------------------------------------
        int px = Margin * 2 + mw, py = HeaderHeight;
        // Panel sections stack down from the header at the panel's x with 10-unit gaps. Wind
        // appears only when WindFromDeg is set, and the chart only with at least one value. The
        // side list is bounded by the footer top.
        py = DrawLegend(img, scene, px, py);
        if (scene.WindFromDeg is double wind)
            py = DrawWind(img, scene, px, py + 10);
        if (scene.Chart is { Values.Count: > 0 } chart)
            py = DrawChart(img, chart, px, py + 10);
        if (scene.SideList.Count > 0)
            DrawSideList(img, scene, px, py + 10, height - FooterHeight);
        // The note goes in the footer's left part, cut to the map width.
        if (!string.IsNullOrEmpty(scene.Note))
            img.Text(Fit(scene.Note, mw, 2),
                     Margin, height - FooterHeight + 10, Ink, 2);
        // A fixed credit text, right-aligned in the footer. RenderPanels passes false for each
        // panel so only the montage itself carries it.
        if (mark)
            img.Text("WelroVia - Garrafen Labs", width - Margin - BitmapFont.Measure("WelroVia - Garrafen Labs", 2),
                     height - FooterHeight + 10, Muted, 2);
        return img;
    }

    /// <summary>
    /// A fill is applied only to closed shapes; a null Stroke skips the outline. Points go through
    /// the same world-to-screen map as the rest of the scene.
    /// </summary>
    private static void DrawShape(RgbImage img, SceneShape s, Func<PointXY, PointXY> map)
    {
        var pts = s.Points.Select(map).ToList();
        if (s.Fill is Rgb f && s.Closed) img.FillPolygon(pts, f, s.FillAlpha);
        if (s.Stroke is Rgb st) img.StrokePolygon(pts, st, s.StrokeWidth, s.Closed, s.Dashed);
    }

    private static void DrawScaleBar(RgbImage img, double k, int x, int y, int mapW)
    {
        // target is one fifth of the map width in meters. The bar uses the largest of 1, 2, 5, 10
        // × 10^n not above it. Example: mapW 898, k 8.98 gives target 20, pow 10, niceM 20, and a
        // bar 179.6 units long.
        double target = mapW / 5.0 / k;
        double pow = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(1e-6, target))));
        double niceM = new[] { 1, 2, 5, 10 }.Select(f => f * pow).Last(l => l <= target * 1.0001 || l == pow);
        double lenPx = niceM * k;
        // erase area
        double widthOfLabel = lenPx + 8 + BitmapFont.Measure("000 m", 2);
        // A translucent paper plate behind bar and label keeps them readable over the heat map;
        // its width allows for a label like "000 m".
        img.FillRect(x - 4, y - 18, x + widthOfLabel, y + 6, Paper, 0.8);
        // The bar is split into a filled first half and a paper second half, then outlined as one
        // box.
        img.FillRect(x, y, x + lenPx / 2, y + 4, Ink);
        img.FillRect(x + lenPx / 2, y, x + lenPx, y + 4, Paper);
        img.StrokeRect(x, y, x + lenPx, y + 4, Ink);
        // Lengths of 1 m or more print as whole numbers; smaller ones keep one decimal.
        img.Text((niceM.ToString(niceM >= 1 ? "0" : "0.#", CultureInfo.InvariantCulture)) + " m",
                 x + (int)lenPx + 6, y - 6, Ink, 2);
    }

    private static void DrawNorthArrow(RgbImage img, int cx, int top)
    {
        // A pale disc backs two triangles sharing the centre spine, dark on the left and muted on
        // the right, with "N" below.
        img.FillCircle(cx, top + 18, 16, Paper, 0.85);
        var north = new List<PointXY> { new(cx, top), new(cx - 8, top + 26), new(cx, top + 20) };
        var south = new List<PointXY> { new(cx, top), new(cx + 8, top + 26), new(cx, top + 20) };
        img.FillPolygon(north, Ink);
        img.FillPolygon(south, Muted);
        img.Text("N", cx - 5, top + 28, Ink, 2);
    }

    /// <summary>
    /// Returns the y below the last row drawn. A legend title wraps to the panel width and is cut
    /// to three lines.
    /// </summary>
    private static int DrawLegend(RgbImage img, PlanScene scene, int x, int y)
    {
        if (!string.IsNullOrEmpty(scene.LegendTitle))
        {
            foreach (string part in Wrap(scene.LegendTitle, PanelWidth, 2).Take(3))
            {
                img.Text(part, x, y, Ink, 2); y += BitmapFont.LineHeight(2);
            }
            y += 4;
        }
        var grid = scene.Grid;
        // Bar closes over grid, so it is only called inside the non-null grid branch below.
        string Bar(double v) => v.ToString(Math.Abs(v) >= 10 ? "0" : "0.#", CultureInfo.InvariantCulture)
                                + (string.IsNullOrEmpty(grid.Units) ? "" : " " + grid.Units);
        if (grid != null && grid.Values != null)
        {
            // The ramp is 150 units tall. Row i = 0 takes ramp position 1.0, the Max colour at the
            // top, and row 149 takes 0 at the bottom, matching the Max, mid and Min labels beside
            // it.
            for (int i = 0; i < 150; i++)
                img.FillRect(x, y + i, x + 22, y + i + 1, ColorScales.Interpolate(grid.Scale, 1.0 - i / 149.0));
            img.StrokeRect(x, y, x + 22, y + 150, Ink);
            img.Text(Bar(grid.Max), x + 22 + 8, y - 2, Ink, 2);
            img.Text(Bar((grid.Max + grid.Min) / 2), x + 22 + 8, y + 75 - 7, Ink, 2);
            img.Text(Bar(grid.Min), x + 22 + 8, y + 150 - 12, Ink, 2);
            y += 150 + 14;
        }
        // Each legend item is a 16-unit swatch with its text fitted to the panel, on 22-unit rows.
        foreach (var item in scene.Legend)
        {
            img.FillRect(x, y, x + 16, y + 16, item.Color);
            img.StrokeRect(x, y, x + 16, y + 16, Muted);
            img.Text(Fit(item.Text, PanelWidth - 24, 2), x + 24, y + 2, Ink, 2);
            y += 22;
        }
        return y;
    }

    private static int DrawWind(RgbImage img, PlanScene scene, int x, int y)
    {
        // The dial has radius 46, centred right of x and below the "Wind" label.
        int cx = x + 46 + 4, cy = y + 46 + 18, r = 46;
        img.Text("Wind", x, y, Ink, 2);
        img.StrokeCircle(cx, cy, r, Frame);
        if (scene.WindRose is { Length: > 0 } rose)
        {
            double max = Math.Max(1e-9, rose.Max());
            // Rose wedge i points at i·360/n degrees clockwise from north: x uses sin and y uses
            // −cos, so north is up. Each wedge spans ±180/n degrees, so n wedges tile the circle.
            // Its length is proportional to the value over the largest value.
            for (int i = 0; i < rose.Length; i++)
            {
                double az = i * 360.0 / rose.Length * Math.PI / 180.0, len = r * rose[i] / max,
                    half = Math.PI / rose.Length;
                img.FillPolygon(new List<PointXY>
                {
                    new(cx, cy), new(cx + len * Math.Sin(az - half), cy - len * Math.Cos(az - half)),
                    new(cx + len * Math.Sin(az + half), cy - len * Math.Cos(az + half)),
                }, new Rgb(169, 205, 246));
            }
        }
        // The caller only calls this when WindFromDeg is set. Adding 180 makes the arrow point
        // downwind: wind from 270 gives a = 90°, so the tip lies east of centre.
        double a = (scene.WindFromDeg!.Value + 180) * Math.PI / 180.0;
        double len2 = r * 0.8;
        double tipX = cx + len2 * Math.Sin(a), tipY = cy - len2 * Math.Cos(a);
        double tailX = cx - len2 * Math.Sin(a), tailY = cy + len2 * Math.Cos(a);
        var blue = new Rgb(11, 79, 168);
        img.Line(tailX, tailY, tipX, tipY, blue, 3);
        // The two head corners sit 12 units from the tip at ±153° from the arrow direction,
        // forming a barb that points back along the shaft.
        double ha = a + Math.PI * 0.85, hb = a - Math.PI * 0.85;
        img.FillPolygon(new List<PointXY>
        {
            new(tipX, tipY), new(tipX + 12 * Math.Sin(ha), tipY - 12 * Math.Cos(ha)),
            new(tipX + 12 * Math.Sin(hb), tipY - 12 * Math.Cos(hb)),
        }, blue);
        // The returned y clears the bottom of the dial.
        img.Text($"{scene.WindSpeed.ToString("0.#", CultureInfo.InvariantCulture)} m/s", x + r * 2 + 16, cy - 7, Ink, 2);
        return cy + r + 6;
    }

    private static int DrawChart(RgbImage img, ChartInset chart, int x, int y)
    {
        img.Text(Fit(chart.Title ?? "", PanelWidth, 2), x, y, Ink, 2);
        y += BitmapFont.LineHeight(2);
        // Fixed 250 × 90 box. Values scale against the largest one and points are inset 4 units
        // from each side.
        int w = 250, h = 90;
        img.StrokeRect(x, y, x + w, y + h, Frame);
        double max = Math.Max(1e-9, chart.Values.Max());
        int n = chart.Values.Count;
        for (int i = 0; i < n; i++)
        {
            // Points spread evenly from the left to the right inset; a single value is centred.
            // Example with n = 5: i = 2 lands at x + 4 + 242 × 0.5.
            double cx = x + 4 + (w - 8) * (n == 1 ? 0.5 : (double)i / (n - 1));
            double cy = y + h - 4 - (h - 8) * chart.Values[i] / max;
            if (chart.Bars)
            {
                // Bars share the inner width in n equal slots less 2 units each, at least 2 wide.
                // The Current bar is full colour and the others are mixed 60% toward white.
                double bw = Math.Max(2, (w - 8.0) / n - 2);
                double left = x + 4 + (double)(w - 8) * i / n;
                img.FillRect(left, cy, left + bw, y + h - 4,
                    i == chart.Current ? chart.Color : chart.Color.Mix(Rgb.White, 0.6));
            }
            else
            {
                // In line mode, segments up to and including the one ending at Current are full
                // colour and later ones pale; a dot marks Current.
                if (i > 0)
                {
                    double pcx = x + 4 + (w - 8) * (i - 1.0) / (n - 1);
                    double pcy = y + h - 4 - (h - 8) * chart.Values[i - 1] / max;
                    img.Line(pcx, pcy, cx, cy, i <= chart.Current ? chart.Color : chart.Color.Mix(Rgb.White, 0.6), 2);
                }
                if (i == chart.Current) img.FillCircle(cx, cy, 4, chart.Color);
            }
        }
        // The Current value prints in the box's top-left corner only when Current is a valid
        // index.
        if (chart.Current >= 0 && chart.Current < n)
        {
            string label = chart.Values[chart.Current].ToString(
                chart.Values[chart.Current] >= 10 ? "0" : "0.#", CultureInfo.InvariantCulture);
            img.Text(label, x + 6, y + 6, Ink, 2);
        }
        return y + h + 6;
    }

    private static void DrawSideList(RgbImage img, PlanScene scene, int x, int y, int bottom)
    {
        if (!string.IsNullOrEmpty(scene.SideListTitle))
        {
            img.Text(Fit(scene.SideListTitle, PanelWidth, 2), x, y, Ink, 2); y += BitmapFont.LineHeight(2) + 2;
        }
        // budget is the number of rows between y and bottom, at least 1.
        int step = BitmapFont.LineHeight(1) + 2;
        int budget = Math.Max(1, (bottom - y) / step);
        // Keep the latest entries when the list doesn't fit.
        var shown = scene.SideList.Count > budget
            ? scene.SideList.Skip(scene.SideList.Count - budget + 1).ToList()
            : scene.SideList;
        // On overflow the first row becomes a count line and only the last budget − 1 entries
        // show. Example: 30 entries with budget 10 skips 21, shows 9 and prints "... 21 earlier".
        if (scene.SideList.Count > budget)
        {
            img.Text($"... {scene.SideList.Count - shown.Count} earlier", x, y, Muted, 1); y += step;
        }
        foreach (string line in shown)
        {
            img.Text(Fit(line, PanelWidth, 1), x, y, Ink, 1); y += step;
        }
    }

    /// <summary>Montage of same-size panels with titles.</summary>
    public static RgbImage RenderPanels(IReadOnlyList<(PlanScene Scene, string Title)> panels,
                                        string title, string stamp,
                                        int width = DesignWidth, bool mark = true)
    {
        // One panel uses one column; more use two, with rows = ceil(count / cols). Each scene
        // renders at width / cols with no stamp or credit.
        width += width % 2;
        int cols = panels.Count <= 1 ? 1 : 2;
        int rows = (panels.Count + cols - 1) / cols;
        var rendered = panels.Select(p => Render(p.Scene, p.Title, "", width / cols, mark: false)).ToList();
        // The tallest panel sets the row pitch, so shorter panels leave paper below them.
        int pw = rendered.Max(t => t.Height);
        var (nW, scale) = LayoutWidth(width);
        int headerH = (int)Math.Round(HeaderHeight * scale);
        int h = headerH + rows * pw + (int)Math.Round(FooterHeight * scale);
        h += h % 2;
        int nH = (int)Math.Floor(h / scale);
        // The canvas is at full pixel size with Zoom = scale. width then becomes the native width
        // so header and credit positions use native units, like Render's layout.
        var outw = new RgbImage(width, h, Paper) { Zoom = scale };
        width = nW;
        outw.Text(Fit(title, width - Margin * 2 - BitmapFont.Measure(stamp, 3) - 20, 2),
                  Margin, 12, Ink, 2);
        if (!string.IsNullOrEmpty(stamp))
            outw.Text(stamp, width - Margin - BitmapFont.Measure(stamp, 3), 10, Ink, 3);
        // Panel placement uses pixel values: column offset from the canvas pixel width and row
        // offset from the scaled header height.
        for (int i = 0; i < rendered.Count; i++)
            outw.Blit(rendered[i], (i % cols) * (outw.Width / cols), headerH + (i / cols) * pw);
        // nH is the canvas height in native units, which puts the credit in the native footer
        // band.
        if (mark)
            outw.Text("WelroVia - Garrafen Labs", width - Margin - BitmapFont.Measure("WelroVia - Garrafen Labs", 2),
                      nH - FooterHeight + 10, Muted, 2);
        return outw;
    }

    public static List<string> Wrap(string text, int pixels, int scale)
    {
        // Each glyph plus spacing is 6·scale wide with no spacing after the last, which gives this
        // count. Example: 260 units at scale 2 allows 21 characters.
        int maxChars = Math.Max(1, (pixels + scale) / (6 * scale)); // glyph + 1 spacing
        var lines = new List<string>();
        string cur = "";
        foreach (string word in BitmapFont.Clean(text).Split(' '))
        {
            string next = cur.Length == 0 ? word : cur + " " + word;
            if (next.Length <= maxChars) cur = next;
            else
            {
                if (cur.Length > 0) lines.Add(cur);
                // A word longer than a whole line keeps only its first maxChars characters.
                cur = word.Length <= maxChars ? word : word.Substring(0, maxChars);
            }
        }
        if (cur.Length > 0) lines.Add(cur);
        return lines;
    }

    public static string Fit(string text, int pixels, int scale)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Same character budget as Wrap. Longer text keeps maxChars − 2 characters plus "..": at
        // 21 characters, 19 remain.
        int maxChars = Math.Max(1, (pixels + scale) / (6 * scale));
        string t = BitmapFont.Clean(text);
        return t.Length <= maxChars ? t : t.Substring(0, Math.Max(1, maxChars - 2)) + "..";
    }
}

/// <summary>A world-space grid field rendered as a heat map.</summary>
public sealed class GridLayer
{
    /// <summary>World coordinates of the grid's minimum corner.</summary>
    public double OriginX { get; set; }
    public double OriginY { get; set; }
    /// <summary>
    /// Cell is the square cell side in meters; Rows × Cols must match the array dimensions used in
    /// rendering.
    /// </summary>
    public double Cell { get; set; }
    public int Rows { get; set; }
    public int Cols { get; set; }
    public double[,] Values { get; set; }
    /// <summary>True where there is data; false cells draw as outside the field.</summary>
    public bool[,] Mask { get; set; }
    /// <summary>
    /// Min and Max map to the ramp ends for cell colours and the legend labels.
    /// </summary>
    public IReadOnlyList<Rgb> Scale { get; set; } = ColorScales.Heat;
    public double Max { get; set; } = 1.0;
    public double Min { get; set; }
    public string Units { get; set; }
    /// <summary>Cells (aligned to <c>Mask</c>) to draw subdued over the heat map.</summary>
    public bool[,] Dim { get; set; }

    /// <summary>
    /// The ramp position is (value − Min) / (Max − Min). Example: Min 0, Max 40, value 10 gives
    /// 0.25. When Max ≤ Min every value maps to 0.
    /// </summary>
    public Rgb ColorOf(double value) => ColorScales.Interpolate(Scale, Max > Min ? (value - Min) / (Max - Min) : 0);
}

/// <summary>A shape in world coordinates.</summary>
public sealed class SceneShape
{
    public List<PointXY> Points { get; set; } = new();
    /// <summary>
    /// Fill is applied only when Closed is true; open shapes stroke without closing.
    /// </summary>
    public bool Closed { get; set; } = true;
    public Rgb? Fill { get; set; }
    public double FillAlpha { get; set; } = 1.0;
    /// <summary>
    /// Set Stroke to null to draw no outline.
    /// </summary>
    public Rgb? Stroke { get; set; } = new Rgb(60, 60, 60);
    public double StrokeWidth { get; set; } = 1.5;
    public bool Dashed { get; set; }
}

/// <summary>A crown circle in world coordinates.</summary>
public sealed class SceneCrown
{
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>
    /// Radius is in meters and is drawn at no less than 1.5 units.
    /// </summary>
    public double Radius { get; set; }
    public Rgb? Fill { get; set; }
    public double FillAlpha { get; set; } = 0.85;
    public Rgb Outline { get; set; } = new Rgb(40, 40, 40);
    public double OutlineWidth { get; set; } = 1.0;
    /// <summary>
    /// When set, an extra ring of this radius in OuterColor is stroked under the crown.
    /// </summary>
    public double? OuterDashedRadius { get; set; }
    public Rgb OuterColor { get; set; } = new Rgb(121, 85, 72);
}

/// <summary>One swatch + label row in the legend.</summary>
public sealed class SceneLegendItem
{
    public SceneLegendItem(Rgb color, string text) { Color = color; Text = text; }
    public Rgb Color { get; }
    public string Text { get; }
}

/// <summary>Line/bar chart shown under the legend.</summary>
public sealed class ChartInset
{
    public List<double> Values { get; set; } = new();
    public List<string> Labels { get; set; } = new();
    /// <summary>
    /// Index of the highlighted value; out-of-range values highlight nothing and print no label.
    /// </summary>
    public int Current { get; set; }
    public string Title { get; set; }
    public Rgb Color { get; set; } = new Rgb(30, 111, 217);
    public bool Bars { get; set; }
}

/// <summary>Everything a plan image needs, in world meters.</summary>
public sealed class PlanScene
{
    public List<List<PointXY>> SiteOutlines { get; set; } = new();
    public List<List<PointXY>> Buildings { get; set; } = new();
    public List<SceneShape> ShapesUnderCrowns { get; set; } = new();
    public List<SceneCrown> Crowns { get; set; } = new();
    public List<SceneShape> Shapes { get; set; } = new();
    public GridLayer Grid { get; set; }
    public List<SceneLegendItem> Legend { get; set; } = new();
    public string LegendTitle { get; set; }
    /// <summary>
    /// The bounds define the map window and k; geometry outside them is painted over.
    /// </summary>
    public double MinX { get; set; }
    public double MinY { get; set; }
    public double MaxX { get; set; }
    public double MaxY { get; set; }
    public double? WindFromDeg { get; set; }
    public double WindSpeed { get; set; }
    public double[] WindRose { get; set; }
    public ChartInset Chart { get; set; }
    public List<string> SideList { get; set; } = new();
    public string SideListTitle { get; set; }
    public string Note { get; set; }

    /// <summary>
    /// Takes the box of all circles (x ± r, y ± r), falls back to 0..10 when there are no items,
    /// then pads each side. Example: one item (5, 5, 2) with margin 3 gives 0..10.
    /// </summary>
    public void FitBounds(IEnumerable<(double X, double Y, double R)> items, double margin = 3)
    {
        MinX = MinY = double.MaxValue;
        MaxX = MaxY = double.MinValue;
        foreach (var (x, y, r) in items)
        {
            if (x - r < MinX) MinX = x - r;
            if (y - r < MinY) MinY = y - r;
            if (x + r > MaxX) MaxX = x + r;
            if (y + r > MaxY) MaxY = y + r;
        }
        if (MinX == double.MaxValue) { MinX = MinY = 0; MaxX = MaxY = 10; }
        MinX -= margin; MinY -= margin; MaxX += margin; MaxY += margin;
    }

    /// <summary>
    /// Giving scenes the same bounds and width gives them the same k, so montage panels share one
    /// scale.
    /// </summary>
    public void CopyBounds(PlanScene other)
    {
        MinX = other.MinX; MinY = other.MinY; MaxX = other.MaxX; MaxY = other.MaxY;
    }
}

/// <summary>
/// Per-tree values for one step: tree id -> value.
/// <see cref="ChartValue"/> feeds the chart.
/// </summary>
public sealed class PlantValueStep
{
    /// <summary>
    /// Dictionaries are keyed by tree id.
    /// </summary>
    public string Stamp { get; set; }
    public string Note { get; set; }
    /// <summary>Tree id -> step value.</summary>
    public Dictionary<int, double> Values { get; set; } = new();
    /// <summary>Color per tree for the step.</summary>
    public Dictionary<int, Rgb> Colors { get; set; } = new();
    /// <summary>Current crown radius per tree for the step.</summary>
    public Dictionary<int, double> Radius { get; set; } = new();
    public double? ChartValue { get; set; }
}
