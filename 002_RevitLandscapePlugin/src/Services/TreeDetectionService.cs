/*
 * Loads a base-map layer image and resamples it into a north-up RGB raster covering the layer's
 * world bounds, or a requested rectangle clipped to them. Tree detection then runs on that raster.
 * BuildRaster must run first, because its DetectionRaster carries the pixel size, origin and
 * optional outline that Detect relies on. Detect uses the outline to drop trees outside the
 * polygon, both before and after the optional orchard-row fitting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Site;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// Turns a base-map layer image into a detection raster and finds the trees in it,
/// optionally fitting them to regular orchard rows.
/// </summary>
public static class TreeDetectionService
{
    /// <summary>
    /// Upper limit on W*H for the output raster; larger areas are sampled more coarsely.
    /// </summary>
    private const double MaxRasterPixels = 1.6e7;

    public static DetectionRaster BuildRaster(BaseMapUnderlay.Layer layer, (double x, double y, double w, double h)? rect,
        System.Collections.Generic.IReadOnlyList<PointXY>? outline = null)
    {
        var src = new System.Windows.Media.Imaging.BitmapImage();
        src.BeginInit();
        src.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        src.UriSource = new Uri(layer.Path);
        src.EndInit();
        var bmp = new System.Windows.Media.Imaging.FormatConvertedBitmap(src, System.Windows.Media.PixelFormats.Rgb24, null, 0);
        int w0 = bmp.PixelWidth, h0 = bmp.PixelHeight;
        byte[] full = new byte[w0 * h0 * 3];
        bmp.CopyPixels(full, w0 * 3, 0);
        // Metres per source pixel, taken from the width and used for both axes.
        double natMpp = layer.WidthM / w0;

        // World bounds of the layer, or the requested rectangle clipped to them.
        double cos = Math.Cos(layer.Rotation), sin = Math.Sin(layer.Rotation);
        double wminX = double.MaxValue, wminY = double.MaxValue, wmaxX = double.MinValue, wmaxY = double.MinValue;
        // Rotates the four layer corners to find the axis-aligned world box around the rotated
        // image.
        foreach (var (cx, cy) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
        {
            double lx = cx * layer.WidthM / 2, ly = cy * layer.HeightM / 2;
            double x = layer.CenterX + lx * cos - ly * sin, y = layer.CenterY + lx * sin + ly * cos;
            wminX = Math.Min(wminX, x); wmaxX = Math.Max(wmaxX, x);
            wminY = Math.Min(wminY, y); wmaxY = Math.Max(wmaxY, y);
        }
        var (minX, minY, maxX, maxY) = rect ?? (wminX, wminY, wmaxX, wmaxY);
        minX = Math.Max(minX, wminX); maxX = Math.Min(maxX, wmaxX);
        minY = Math.Max(minY, wminY); maxY = Math.Min(maxY, wmaxY);
        // A rectangle that misses the layer gives negative spans, so it also returns null here, as
        // does any side under 2 m.
        if (maxX - minX < 2 || maxY - minY < 2) return null;

        double mpp = natMpp;
        while ((maxX - minX) / mpp * ((maxY - minY) / mpp) > MaxRasterPixels) mpp *= 1.25;
        int W = (int)Math.Ceiling((maxX - minX) / mpp);
        int H = (int)Math.Ceiling((maxY - minY) / mpp);
        var rgb = new byte[W * H * 3];

        for (int j = 0; j < H; j++)
        {
            // Rows go from the top edge down, sampling at pixel centres.
            double wy = maxY - (j + 0.5) * mpp;
            for (int i = 0; i < W; i++)
            {
                double wx = minX + (i + 0.5) * mpp;
                double dx = wx - layer.CenterX, dy = wy - layer.CenterY;
                // Inverse rotation into layer-local metres; the image y axis is flipped below.
                double px = dx * cos + dy * sin, py = -dx * sin + dy * cos;
                int pix = (int)(w0 / 2.0 + px / natMpp), piy = (int)(h0 / 2.0 - py / natMpp);
                var oi = (j * W + i) * 3;
                if (pix < 0 || piy < 0 || pix >= w0 || piy >= h0)
                {
                    // Samples that fall outside the source image are painted mid grey.
                    rgb[oi] = rgb[oi + 1] = rgb[oi + 2] = 200;
                    continue;
                }
                int si = (piy * w0 + pix) * 3;
                rgb[oi] = full[si]; rgb[oi + 1] = full[si + 1]; rgb[oi + 2] = full[si + 2];
            }
        }
        var raster = new DetectionRaster { Rgb = rgb, Width = W, Height = H, MetersPerPixel = mpp, MinX = minX, MaxY = maxY, Outline = outline };
        // Ground outside the drawn polygon never joins a detected object.
        if (outline != null && outline.Count >= 3)
        {
            bool[] inside = new bool[W * H];
            long sumR = 0, sumG = 0, sumB = 0, count = 0;
            for (int j = 0; j < H; j++)
                for (int i = 0; i < W; i++)
                    if (raster.Inside(i + 0.5, j + 0.5))
                    {
                        inside[j * W + i] = true;
                        int oi = (j * W + i) * 3;
                        sumR += rgb[oi]; sumG += rgb[oi + 1]; sumB += rgb[oi + 2]; count++;
                    }
            if (count > 0)
            {
                // Outside is filled with the mean inside colour.
                byte r = (byte)(sumR / count), g = (byte)(sumG / count), b = (byte)(sumB / count);
                for (int p = 0; p < inside.Length; p++)
                    if (!inside[p]) { rgb[p * 3] = r; rgb[p * 3 + 1] = g; rgb[p * 3 + 2] = b; }
            }
        }
        return raster;
    }

    public static (List<DetectedTree> trees, OrchardLayout orchard, string? note) Detect(
        DetectionRaster raster, TreeDetectionOptions options, bool regularRows)
    {
        var result = TreeDetector.Analyze(raster.Rgb, raster.Width, raster.Height, raster.MetersPerPixel, options);
        // Filtering before OrchardGrid.Apply means only trees inside the outline feed the row fit.
        if (raster.Outline != null) result.Trees.RemoveAll(t => !raster.Inside(t.X, t.Y));
        string? note = null;
        var orchard = regularRows ? OrchardGrid.Apply(result, raster.MetersPerPixel, out note) : null;
        // Detected trees were already filtered, so this pass only removes missing or grid-made
        // trees that the fit placed outside the outline.
        if (raster.Outline != null) result.Trees.RemoveAll(t => (t.Missing || t.FromGrid) && !raster.Inside(t.X, t.Y));
        return (result.Trees, orchard, note);
    }
}
