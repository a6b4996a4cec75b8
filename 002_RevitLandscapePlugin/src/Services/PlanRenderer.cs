using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RevitLandscapePlugin.Core.Animation;
using RevitLandscapePlugin.Core.Geometry;
using CorePlan = RevitLandscapePlugin.Core.Animation.PlanRenderer;
using CoreScene = RevitLandscapePlugin.Core.Animation.PlanScene;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// Writes a <see cref="PlanScene"/> as a PNG plan through the Core plan renderer (scale bar,
/// north arrow, legend). The report services fill the scene in site metres: fields, structures,
/// hedges and irrigation zones, then the crowns, with collision pairs and emitters on top. The
/// satellite base map goes under the map in colour when <see cref="PlanScene.Satellite"/> is set,
/// otherwise grey and faded when the base-map mode puts it under plans.
/// </summary>
public static class PlanRenderer
{
    private static readonly Rgb HedgeFill = Rgb.Hex("#6aa84f");
    private static readonly Rgb HedgeEdge = Rgb.Hex("#38761d");
    private static readonly Rgb Emitter = Rgb.Hex("#1e6fd9");
    // The collision legend of the report: canopies collide, no collision.
    private static readonly Rgb CanopyFill = Rgb.Hex("#e8710a");
    private static readonly Rgb CanopyRing = Rgb.Hex("#9a4a00");
    private static readonly Rgb QuietFill = Rgb.Hex("#969ca4");
    private static readonly Rgb QuietRing = Rgb.Hex("#787e86");

    public static void Render(PlanScene scene, string path)
    {
        var plan = ToCore(scene);
        // The report's chosen resolution widens the image (clamped to 1-4 like the other maps).
        int width = (int)Math.Round(CorePlan.DesignWidth * Math.Max(1d, Math.Min(MapResolution.Scale, 4d)));
        width += width % 2;
        var image = CorePlan.Render(plan, string.Empty, string.Empty, width);
        var layer = BaseMapUnderlay.Current;
        if (layer != null && (scene.Satellite || BaseMapUnderlay.ForPlans))
            Underlay(image, plan, width, layer, scene.Satellite);
        PngWriter.Write(path, image);
    }

    private static CoreScene ToCore(PlanScene s)
    {
        var plan = new CoreScene();
        var extent = new List<(double X, double Y, double R)>();
        void Span(IEnumerable<PointXY> points) { foreach (var p in points) extent.Add((p.X, p.Y, 0)); }

        foreach (var field in s.Fields) { plan.SiteOutlines.Add(field.ToList()); Span(field); }
        foreach (var structure in s.Structures) { plan.Buildings.Add(structure.ToList()); Span(structure); }
        foreach (var zone in s.IrrigationZones)
        {
            var stroke = Rgb.Hex(zone.StrokeHex);
            // The irrigation plan puts the zone's id in the fill slot: anything that is not a
            // colour fills with the outline colour.
            var fill = IsHex(zone.FillHex) ? Rgb.Hex(zone.FillHex) : stroke;
            plan.ShapesUnderCrowns.Add(new SceneShape
            {
                Points = zone.Points.ToList(), Fill = fill, FillAlpha = 0.22, Stroke = stroke, StrokeWidth = 2, Dashed = zone.Dashed,
            });
            Span(zone.Points);
        }
        foreach (var hedge in s.Hedges)
        {
            var band = Band(hedge.X0, hedge.Y0, hedge.X1, hedge.Y1, hedge.Width);
            plan.ShapesUnderCrowns.Add(new SceneShape { Points = band, Fill = HedgeFill, Stroke = HedgeEdge, StrokeWidth = 1 });
            Span(band);
        }

        foreach (var p in s.Plants)
        {
            var crown = new SceneCrown { X = p.X, Y = p.Y, Radius = p.CanopyRadius, Fill = Rgb.Hex(p.FillHex), Outline = Rgb.Hex(p.RingHex) };
            if (s.CollisionMode)
            {
                // Colliding canopies are orange, the rest grey; overlapping roots get a dashed root
                // zone in the colour of their worst rating.
                crown.Fill = p.FoliageCollision ? CanopyFill : QuietFill;
                crown.Outline = p.FoliageCollision ? CanopyRing : QuietRing;
                if (p.RootCollision)
                {
                    crown.OuterDashedRadius = p.RootRadius;
                    if (IsHex(p.RootRatingHex)) crown.OuterColor = Rgb.Hex(p.RootRatingHex!);
                }
            }
            plan.Crowns.Add(crown);
            extent.Add((p.X, p.Y, Math.Max(p.CanopyRadius, crown.OuterDashedRadius ?? 0)));
        }

        // A dashed line joins each colliding pair, in the root rating colour for root pairs.
        var at = s.Plants.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
        foreach (var (a, b, roots) in s.CollisionPairs)
        {
            if (!at.TryGetValue(a, out var pa) || !at.TryGetValue(b, out var pb)) continue;
            var colour = roots && s.RootPairHex.TryGetValue((a, b), out var hex) && IsHex(hex) ? Rgb.Hex(hex) : CanopyRing;
            plan.Shapes.Add(new SceneShape
            {
                Points = new List<PointXY> { new(pa.X, pa.Y), new(pb.X, pb.Y) }, Closed = false, Stroke = colour, StrokeWidth = 1.5, Dashed = true,
            });
        }
        foreach (var (x, y, r) in s.EmitterRings)
        {
            plan.Shapes.Add(new SceneShape { Points = Circle(x, y, r), Stroke = Emitter, StrokeWidth = 1, Dashed = true });
            extent.Add((x, y, r));
        }
        foreach (var (x, y) in s.EmitterDots)
            plan.Shapes.Add(new SceneShape { Points = Circle(x, y, 0.12), Fill = Emitter, Stroke = null });

        // The species legend: one row per group, in the group's first plant colour. Collision and
        // irrigation plans are keyed by the report itself.
        if (!s.CollisionMode && !s.IrrigationMode)
            foreach (var g in s.Plants.Where(p => p.Group != null).GroupBy(p => p.Group))
                plan.Legend.Add(new SceneLegendItem(Rgb.Hex(g.First().FillHex), g.First().GroupName ?? g.Key!));

        plan.FitBounds(extent);
        return plan;
    }

    private static bool IsHex(string? s) =>
        s is { Length: 7 } && s[0] == '#' && s.Skip(1).All(Uri.IsHexDigit);

    /// <summary>The rectangle of a hedge: its centre line from (x0, y0) to (x1, y1), width wide.</summary>
    private static List<PointXY> Band(double x0, double y0, double x1, double y1, double width)
    {
        double len = Math.Max(1e-9, Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0)));
        double nx = -(y1 - y0) / len * width / 2, ny = (x1 - x0) / len * width / 2;
        return new List<PointXY> { new(x0 + nx, y0 + ny), new(x1 + nx, y1 + ny), new(x1 - nx, y1 - ny), new(x0 - nx, y0 - ny) };
    }

    private static List<PointXY> Circle(double x, double y, double r)
    {
        var points = new List<PointXY>();
        for (int i = 0; i < 32; i++)
            points.Add(new PointXY(x + r * Math.Cos(i * Math.PI / 16), y + r * Math.Sin(i * Math.PI / 16)));
        return points;
    }

    /// <summary>
    /// Paints the base map into the blank (paper-white) pixels of the map window, so every drawn
    /// feature stays on top: in colour for the satellite cover, grey and faded otherwise.
    /// </summary>
    private static void Underlay(RgbImage image, CoreScene plan, int width, BaseMapUnderlay.Layer layer, bool colour)
    {
        var source = BaseMapUnderlay.Colour(layer);
        if (source == null) return;
        var rgb = new FormatConvertedBitmap(source, PixelFormats.Rgb24, null, 0);
        int w0 = rgb.PixelWidth, h0 = rgb.PixelHeight;
        var pixels = new byte[w0 * h0 * 3];
        rgb.CopyPixels(pixels, w0 * 3, 0);

        // The Core renderer lays a plan out at no more than DesignWidth and scales it up to width.
        int native = Math.Min(width, CorePlan.DesignWidth);
        native += native % 2;
        double scale = (double)width / native, k = CorePlan.Layout(plan, native).K;
        int left = (int)(CorePlan.Margin * scale), top = (int)(CorePlan.HeaderHeight * scale);
        int right = Math.Min(image.Width, (int)Math.Round((CorePlan.Margin + (plan.MaxX - plan.MinX) * k) * scale));
        int bottom = Math.Min(image.Height, (int)Math.Round((CorePlan.HeaderHeight + (plan.MaxY - plan.MinY) * k) * scale));
        double cos = Math.Cos(layer.Rotation), sin = Math.Sin(layer.Rotation);
        for (int py = top; py < bottom; py++)
            for (int px = left; px < right; px++)
            {
                int i = (py * image.Width + px) * 3;
                if (image.Pixels[i] != 255 || image.Pixels[i + 1] != 255 || image.Pixels[i + 2] != 255) continue;
                // Site metres of the pixel centre, turned into the layer's own frame.
                double dx = plan.MinX + ((px + 0.5) / scale - CorePlan.Margin) / k - layer.CenterX;
                double dy = plan.MaxY - ((py + 0.5) / scale - CorePlan.HeaderHeight) / k - layer.CenterY;
                double lx = dx * cos + dy * sin, ly = -dx * sin + dy * cos;
                int ix = (int)Math.Floor(w0 / 2.0 + lx / layer.WidthM * w0), iy = (int)Math.Floor(h0 / 2.0 - ly / layer.HeightM * h0);
                if (ix < 0 || iy < 0 || ix >= w0 || iy >= h0) continue;
                int j = (iy * w0 + ix) * 3;
                var c = new Rgb(pixels[j], pixels[j + 1], pixels[j + 2]);
                if (!colour)
                {
                    byte grey = (byte)Math.Round(0.299 * c.R + 0.587 * c.G + 0.114 * c.B);
                    c = new Rgb(grey, grey, grey).Mix(Rgb.White, 0.55);
                }
                image.Set(px, py, c);
            }
    }
}
