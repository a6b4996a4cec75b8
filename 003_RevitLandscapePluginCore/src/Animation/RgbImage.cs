/*
 * Holds an RGB raster as one byte array, three bytes per pixel in row-major order, and draws
 * shapes into it. Shape drawing ends in Set, which skips pixels outside the image and blends by
 * alpha, so shapes may run past the edges. The public shape methods multiply coordinates by Zoom
 * and hand pixel values to private Raw variants. StrokeRect and StrokePolygon go through FillRect
 * and Line, so they are scaled once. Downsample and Blit work on raw pixels and ignore Zoom.
 */
using System;
using System.Collections.Generic;
using RevitLandscapePlugin.Core.Geometry;

namespace RevitLandscapePlugin.Core.Animation
{
    /// <summary>A small RGB drawing surface with a top-left origin and Y down, backed by a byte array.
    /// The shape-drawing coordinates are scaled by Zoom.</summary>
    public sealed class RgbImage
    {
        /// <summary>The factor the shape-drawing calls multiply their coordinates and sizes by.</summary>
        public double Zoom { get; set; } = 1.0;

        public RgbImage(int width, int height, Rgb? fill = null)
        {
            // Sizes are clamped to at least 1, so the buffer is never empty; a 4×2 image gets 24
            // bytes, all zero (black) until Clear runs.
            Width = Math.Max(1, width); Height = Math.Max(1, height);
            Pixels = new byte[Width * Height * 3];
            if (fill.HasValue) Clear(fill.Value);
        }

        public int Width { get; }
        public int Height { get; }

        /// <summary>Average blocks of factor×factor source pixels into one output pixel.</summary>
        public RgbImage Downsample(int factor)
        {
            // A factor of 1 or less returns this same instance, not a copy, so writing to the
            // result also changes this image.
            if (factor <= 1) return this;
            // Integer division drops partial blocks at the right and bottom: a 10×7 image with
            // factor 3 becomes 3×2, and the last column and row are not read.
            int w = Width / factor, h = Height / factor;
            var b = new RgbImage(w, h);
            int area = factor * factor;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int r = 0, g = 0, bl = 0;
                    for (int yy = 0; yy < factor; yy++)
                    {
                        // i starts at the left pixel of row yy inside the block, and the inner
                        // loop steps 3 bytes per pixel across factor pixels.
                        int i = ((y * factor + yy) * Width + x * factor) * 3;
                        for (int xx = 0; xx < factor; xx++, i += 3) { r += Pixels[i]; g += Pixels[i + 1]; bl += Pixels[i + 2]; }
                    }
                    int o = (y * w + x) * 3;
                    // Adding area/2 before dividing rounds to nearest: with factor 2, a red sum of
                    // 5 gives (5 + 2) / 4 = 1.
                    b.Pixels[o] = (byte)((r + area / 2) / area);
                    b.Pixels[o + 1] = (byte)((g + area / 2) / area);
                    b.Pixels[o + 2] = (byte)((bl + area / 2) / area);
                }
            return b;
        }
        public byte[] Pixels { get; }

        public void Clear(Rgb c)
        {
            for (int i = 0; i < Pixels.Length; i += 3) { Pixels[i] = c.R; Pixels[i + 1] = c.G; Pixels[i + 2] = c.B; }
        }

        public Rgb Get(int x, int y)
        {
            int i = (y * Width + x) * 3;
            return new Rgb(Pixels[i], Pixels[i + 1], Pixels[i + 2]);
        }

        public void Set(int x, int y, Rgb c, double alpha = 1.0)
        {
            // The uint cast turns negative coordinates into huge values, so one comparison rejects
            // both sides of each axis.
            if ((uint)x >= (uint)Width || (uint)y >= (uint)Height) return;
            int i = (y * Width + x) * 3;
            // Below full alpha the pixel moves linearly toward c: alpha 0.25 from 200 toward 0
            // gives 200 + (0 − 200) × 0.25 = 150.
            if (alpha >= 1.0) { Pixels[i] = c.R; Pixels[i + 1] = c.G; Pixels[i + 2] = c.B; return; }
            if (alpha <= 0) return;
            Pixels[i]     = (byte)Math.Round(Pixels[i]     + (c.R - Pixels[i])     * alpha);
            Pixels[i + 1] = (byte)Math.Round(Pixels[i + 1] + (c.G - Pixels[i + 1]) * alpha);
            Pixels[i + 2] = (byte)Math.Round(Pixels[i + 2] + (c.B - Pixels[i + 2]) * alpha);
        }

        public void FillRect(double x0, double y0, double x1, double y1, Rgb c, double alpha = 1.0)
        {
            FillRectRaw(x0 * Zoom, y0 * Zoom, x1 * Zoom, y1 * Zoom, c, alpha);
        }

        private void FillRectRaw(double x0, double y0, double x1, double y1, Rgb c, double alpha)
        {
            // Floor and ceiling widen the span outward, and Min/Max let corners come in any order:
            // x from 3.5 to 1.2 fills columns 1, 2 and 3.
            int lo = (int)Math.Floor(Math.Min(x0, x1)), hi = (int)Math.Ceiling(Math.Max(x0, x1));
            int yl = (int)Math.Floor(Math.Min(y0, y1)), yh = (int)Math.Ceiling(Math.Max(y0, y1));
            for (int y = Math.Max(0, yl); y < Math.Min(Height, yh); y++)
                for (int x = Math.Max(0, lo); x < Math.Min(Width, hi); x++)
                    Set(x, y, c, alpha);
        }

        public void StrokeRect(double x0, double y0, double x1, double y1, Rgb c, double width = 1)
        {
            // Four bands of the given thickness sit inside the edges. Width is passed unscaled
            // because FillRect zooms it with the corners. No alpha is passed, so the bands are
            // opaque.
            FillRect(x0, y0, x1, y0 + width, c);
            FillRect(x0, y1 - width, x1, y1, c);
            FillRect(x0, y0, x0 + width, y1, c);
            FillRect(x1 - width, y0, x1, y1, c);
        }

        public void FillCircle(double cx, double cy, double r, Rgb c, double alpha = 1.0)
        {
            FillCircleRaw(cx * Zoom, cy * Zoom, r * Zoom, c, alpha);
        }

        private void FillCircleRaw(double cx, double cy, double r, Rgb c, double alpha)
        {
            if (r <= 0) return;
            for (int y = (int)Math.Floor(cy - r); y <= (int)Math.Ceiling(cy + r); y++)
            {
                if (y < 0 || y >= Height) continue;
                // Each row is tested at its centre, y + 0.5, and half is half the chord there. For
                // r = 3, cy = 3 and row 3: dy = 0.5, half ≈ 2.96, so x runs from round(0.04) = 0
                // up to round(5.96) = 6, giving columns 0–5.
                double dy = y + 0.5 - cy, d = r * r - dy * dy;
                if (d < 0) continue;
                double half = Math.Sqrt(d);
                for (int x = (int)Math.Round(cx - half); x < (int)Math.Round(cx + half); x++)
                    Set(x, y, c, alpha);
            }
        }

        public void StrokeCircle(double cx, double cy, double r, Rgb c, double width = 1, bool dashed = false)
        {
            StrokeCircleRaw(cx * Zoom, cy * Zoom, r * Zoom, c, width * Zoom, dashed);
        }

        private void StrokeCircleRaw(double cx, double cy, double r, Rgb c, double width, bool dashed)
        {
            if (r <= 0) return;
            // About 1.5 samples per pixel of circumference, with at least 24: r = 10 gives
            // (int)94.2 = 94 samples.
            int dashes = Math.Max(24, (int)(r * 2 * Math.PI * 1.5));
            for (int i = 0; i < dashes; i++)
            {
                // i * 24 / dashes sorts the samples into 24 equal arcs; skipping the odd arcs
                // leaves 12 dashes.
                if (dashed && i * 24 / dashes % 2 == 1) continue;
                double a = 2 * Math.PI * i / dashes, x = cx + r * Math.Cos(a), y = cy + r * Math.Sin(a);
                // Thin strokes plot one pixel per sample; thicker ones stamp an opaque disc whose
                // diameter is the width.
                if (width <= 1.2) Set((int)Math.Floor(x), (int)Math.Floor(y), c);
                else FillCircleRaw(x, y, width / 2, c, 1);
            }
        }

        /// <summary>Scanline fill by the even-odd rule, so an outline with a hole fills as a ring.</summary>
        public void FillPolygon(IReadOnlyList<PointXY> poly, Rgb c, double alpha = 1.0)
        {
            if (poly == null || poly.Count < 3) return;
            // Scaling goes into a new list, so the caller's points are left untouched.
            if (Zoom != 1.0)
            {
                double z = Zoom;
                var scaled = new List<PointXY>(poly.Count);
                foreach (PointXY p in poly) scaled.Add(new PointXY(p.X * z, p.Y * z));
                poly = scaled;
            }
            double minY = double.MaxValue, maxY = double.MinValue;
            foreach (PointXY p in poly) { minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y); }
            var xs = new List<double>();
            for (int y = Math.Max(0, (int)Math.Floor(minY)); y <= Math.Min(Height - 1, (int)Math.Ceiling(maxY)); y++)
            {
                double sy = y + 0.5;
                xs.Clear();
                // j trails i, so each edge is visited, including the closing edge from the last
                // point back to the first.
                for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                {
                    PointXY a = poly[i], b = poly[j];
                    // An edge counts only when its ends lie on opposite sides of the scanline. The
                    // strict > counts a vertex on the line once, and horizontal edges never count,
                    // so the division never sees b.Y == a.Y.
                    if (a.Y > sy != b.Y > sy) xs.Add(a.X + (sy - a.Y) / (b.Y - a.Y) * (b.X - a.X));
                }
                xs.Sort();
                // Sorted crossings are filled in pairs, first to second, third to fourth; an odd
                // leftover crossing is ignored.
                for (int k = 0; k + 1 < xs.Count; k += 2)
                    for (int x = (int)Math.Round(xs[k]); x < (int)Math.Round(xs[k + 1]); x++)
                        Set(x, y, c, alpha);
            }
        }

        public void Line(double x0, double y0, double x1, double y1, Rgb c, double width = 1,
            bool dashed = false, double alpha = 1.0)
        {
            // Dashes are 6 plan units long, scaled by Zoom like the width.
            LineRaw(x0 * Zoom, y0 * Zoom, x1 * Zoom, y1 * Zoom, c, width * Zoom, dashed, alpha, 6 * Zoom);
        }

        private void LineRaw(double x0, double y0, double x1, double y1, Rgb c, double width, bool dashed,
            double alpha, double dash)
        {
            double length = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
            // Samples are spaced at most half the width apart, but no closer than 0.5 pixels, so
            // stamps overlap into a solid stroke: length 10 at width 1 gives 20 steps. i runs up
            // to steps, so both ends get drawn.
            int steps = Math.Max(1, (int)Math.Ceiling(length / Math.Max(0.5, width * 0.5)));
            for (int i = 0; i <= steps; i++)
            {
                double t = (double)i / steps;
                // The dash index comes from the distance along the line, and odd dashes are
                // skipped.
                if (dashed && (int)(t * length / dash) % 2 == 1) continue;
                double x = x0 + (x1 - x0) * t, y = y0 + (y1 - y0) * t;
                if (width <= 1.01) Set((int)Math.Round(x), (int)Math.Round(y), c, alpha);
                else FillCircleRaw(x, y, width / 2, c, alpha);
            }
        }

        public void StrokePolygon(IReadOnlyList<PointXY> poly, Rgb c, double width = 1,
            bool closed = true, bool dashed = false)
        {
            if (poly == null || poly.Count < 2) return;
            // Open polylines stop one edge short, so there is no closing edge; for closed ones the
            // modulo wraps the last edge to point 0.
            int n = closed ? poly.Count : poly.Count - 1;
            for (int i = 0; i < n; i++)
            {
                PointXY a = poly[i], b = poly[(i + 1) % poly.Count];
                // Coordinates go out unscaled because Line applies Zoom.
                Line(a.X, a.Y, b.X, b.Y, c, width, dashed);
            }
        }

        public int Text(string text, int x, int y, Rgb c, int scale = 2) => BitmapFont.Draw(this, text, x, y, c, scale);

        /// <summary>Copy source onto this image with its top-left corner at (x, y), clipped to bounds.</summary>
        public void Blit(RgbImage source, int x, int y)
        {
            for (int yy = 0; yy < source.Height; yy++)
            {
                int dy = y + yy; if (dy < 0 || dy >= Height) continue;
                for (int xx = 0; xx < source.Width; xx++)
                {
                    int dx = x + xx; if (dx < 0 || dx >= Width) continue;
                    // Whole pixels are copied without blending; any pixel landing outside this
                    // image is skipped on its own.
                    Array.Copy(source.Pixels, (yy * source.Width + xx) * 3, Pixels, (dy * Width + dx) * 3, 3);
                }
            }
        }
    }
}
