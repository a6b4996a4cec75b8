/*
 * Finds tree crowns in an RGB image by building a darkness-plus-greenness depth map at reduced
 * resolution, blurring it at a ladder of scales, and keeping difference-of-Gaussians maxima whose
 * scale fits the accepted crown radii. Peaks are thinned by distance, then pairs linked by
 * unbroken canopy on the finest blur are merged into one tree. Positions and radii are scaled back
 * to full-image pixels, and the finest blur is returned as the canopy index.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Site
{
  public static class TreeDetector
  {
    // Ratio between successive blur scales.
    private const double ScaleStep = 1.22;

    public static List<DetectedTree> Detect(
        byte[] rgb, int width, int height, double metersPerPixel,
        TreeDetectionOptions options = null)
    {
      return Analyze(rgb, width, height, metersPerPixel, options).Trees;
    }

    public static TreeDetectionResult Analyze(
        byte[] rgb, int width, int height, double metersPerPixel,
        TreeDetectionOptions options = null)
    {
      options = options ?? new TreeDetectionOptions();
      if (rgb == null || width < 8 || height < 8 || metersPerPixel <= 0)
        return new TreeDetectionResult();

      double rMin = Math.Max(0.5, options.MinDiameterM / 2.0);
      double rMax = Math.Max(rMin * 1.3, options.MaxDiameterM / 2.0);
      // Shrinks the image so the smallest accepted radius still spans about three work pixels: a 3
      // m minimum diameter at 0.1 m per pixel gives 1.5 / 0.1 / 3 = 5; the loop then caps the work
      // image at 4 million pixels.
      int factor = Math.Max(1, (int)Math.Floor(rMin / metersPerPixel / 3.0));
      while ((long)(width / factor) * (height / factor) > 4_000_000) factor++;
      // Integer division drops any partial block at the right and bottom edges.
      int w = width / factor, h = height / factor;
      double work = metersPerPixel * factor;

      var lum = new float[w * h];
      var index = new float[w * h];
      for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
          double r = 0, g = 0, b = 0;
          for (int dy = 0; dy < factor; dy++)
          {
            // Assumes tightly packed 3-byte pixels with a row stride of width * 3.
            int row = ((y * factor + dy) * width) * 3;
            for (int dx = 0; dx < factor; dx++)
            {
              int p = row + (x * factor + dx) * 3;
              r += rgb[p]; g += rgb[p + 1]; b += rgb[p + 2];
            }
          }
          int n = factor * factor;
          r /= n; g /= n; b /= n;
          lum[y * w + x] = (float)(0.299 * r + 0.587 * g + 0.114 * b);
          // The +1 avoids division by zero on black; pure green gives about 1.99 and pure red
          // about -1.
          index[y * w + x] = (float)((2.0 * g - r - b) / (r + g + b + 1.0));
        }

      // Tree cores read as darker than their surrounding canopy; a greenness bonus keeps
      // vegetation on dark asphalt visible. One smooth of each channel covers every scale.
      float[] local = Blur(lum, w, h, 2.5 * rMax / work);
      float[] gLocal = Blur(index, w, h, 2.5 * rMax / work);
      float[] depth = new float[lum.Length];
      for (int i = 0; i < depth.Length; i++)
      {
        // Relative darkness against the neighbourhood; the floor of 20 keeps very dark
        // surroundings from inflating the ratio.
        float domeness = (local[i] - lum[i]) / Math.Max(20f, local[i]);
        float greenness = index[i] - gLocal[i];
        depth[i] = Math.Max(0f, domeness + 1.5f * Math.Max(0f, greenness));
      }

      // Growing scales from one step below the smallest accepted radius to one step above
      // the largest accepted one.
      var sigmas = new List<double>();
      // Uses sigma = radius / sqrt(2); with rMin 1.5 m and 0.5 m work pixels the first sigma is
      // 1.5 / 1.414 / 0.5 / 1.22, about 1.74.
      for (double s = rMin / Math.Sqrt(2) / work / ScaleStep;
           s <= rMax / Math.Sqrt(2) / work * ScaleStep; s *= ScaleStep)
        sigmas.Add(s);
      var stack = sigmas.Select(s => Blur(depth, w, h, s)).ToList();
      // One extra, larger blur so each sigma has a partner for its difference layer, leaving the
      // stack one entry longer than sigmas.
      stack.Add(Blur(depth, w, h, sigmas[sigmas.Count - 1] * ScaleStep));

      // About 4.55, so each layer reads as the change per relative scale step and one threshold
      // serves every scale.
      const float norm = (float)(1.0 / (ScaleStep - 1));
      var dog = new List<float[]>();
      for (int i = 0; i < sigmas.Count; i++)
      {
        var d = new float[w * h];
        var a = stack[i];
        var b = stack[i + 1];
        for (int j = 0; j < d.Length; j++) d[j] = (a[j] - b[j]) * norm;
        dog.Add(d);
      }

      // Sensitivity is clamped to [0, 1]: 0 gives 0.45 and 1 gives about 0.12, so higher
      // sensitivity accepts weaker peaks.
      float threshold = (float)(0.45 * Math.Pow(0.27, Clamp(options.Sensitivity, 0, 1)));
      var smallest = stack[0];

      var peaks = new List<Peak>();
      // The first and last layers are skipped because IsPeak compares against the layers on both
      // sides.
      for (int k = 1; k < dog.Count - 1; k++)
      {
        float[] layer = dog[k];
        double radiusPx = sigmas[k] * Math.Sqrt(2);
        // Only scales whose radius in metres lies within 0.9 rMin to 1.1 rMax can produce peaks.
        if (radiusPx * work < rMin * 0.9 || radiusPx * work > rMax * 1.1) continue;
        // The one-pixel border is skipped so the 3x3 neighbourhood stays inside the image.
        for (int y = 1; y < h - 1; y++)
          for (int x = 1; x < w - 1; x++)
          {
            float v = layer[y * w + x];
            if (v < threshold || !IsPeak(dog, k, x, y, w, v)) continue;
            if (smallest[y * w + x] < 0.06f) continue; // too little canopy response
            peaks.Add(new Peak
            {
              X = x + 0.5, Y = y + 0.5, R = radiusPx, Score = v,
              Green = index[y * w + x] - gLocal[y * w + x], Index = smallest[y * w + x]
            });
          }
      }

      // Keep the stronger of any two peaks closer than three quarters of the larger radius.
      var kept = new List<Peak>();
      // Greedy: strongest first, so a weaker peak near an already kept one is dropped.
      foreach (var p in peaks.OrderByDescending(p => p.Score))
        if (!kept.Any(q => Dist(p, q) < 0.75 * Math.Max(p.R, q.R))) kept.Add(p);

      // A closed crown can split into two nearby peaks. Where the smooth canopy connects
      // them on one line, they are merged into one tree; where it dips, they remain
      // separate touching crowns.
      var used = new HashSet<Peak>();
      var trees = new List<DetectedTree>();
      double maxLabelPx = rMax / work;
      foreach (Peak p in kept)
      {
        if (used.Contains(p)) continue;
        used.Add(p);
        Peak match = null;
        double best = double.MaxValue;
        foreach (Peak q in kept)
        {
          if (used.Contains(q)) continue;
          double d = Dist(p, q);
          // A partner must be within 2.6 times the summed radii, within twice the largest allowed
          // radius, and nearer than the best so far.
          if (d > 2.6 * (p.R + q.R) || d > 2 * maxLabelPx || d >= best) continue;
          if (!Joined(smallest, w, p, q)) continue;
          match = q; best = d;
        }

        Peak label = p;
        double radius = p.R;
        if (match != null)
        {
          used.Add(match);
          // Position comes from the greener peak; with radii 4 and 5 at distance 14 the radius is
          // max(5, (14 + 4 + 5) / 4 = 5.75), capped at maxLabelPx.
          label = match.Green > p.Green ? match : p;
          radius = Math.Min(
              maxLabelPx, Math.Max(Math.Max(p.R, match.R), (best + p.R + match.R) / 4));
        }
        // Multiplying by factor converts work-pixel units back to full-image pixels.
        trees.Add(new DetectedTree
        {
          X = label.X * factor,
          Y = label.Y * factor,
          RadiusPx = radius * factor,
          Score = Math.Max(p.Score, match != null ? match.Score : 0)
        });
      }

      return new TreeDetectionResult
      {
        Trees = trees,
        Index = smallest,
        Factor = factor,
        WorkWidth = w,
        WorkHeight = h
      };
    }

    private sealed class Peak
    {
      public double X, Y, R, Score, Green, Index;
    }

    private static double Dist(Peak a, Peak b)
    {
      return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    }

    // Two peaks belong to one closed crown when every sampled point on the line between
    // their centers keeps a canopy response close to that of the weaker peak.
    private static bool Joined(float[] index, int w, Peak a, Peak b)
    {
      // Joining needs 55% of the weaker peak's index; below 0.05 the peaks are never joined.
      double level = 0.55 * Math.Min(a.Index, b.Index);
      if (level < 0.05) return false;
      int height = index.Length / w;
      // Samples the 11 interior points at twelfths of the line, truncated to pixel indices.
      for (int i = 1; i < 12; i++)
      {
        double t = i / 12.0;
        int px = (int)(a.X + (b.X - a.X) * t);
        int py = (int)(a.Y + (b.Y - a.Y) * t);
        if (px < 0 || py < 0 || px >= w || py >= height) return false;
        if (index[py * w + px] < level) return false;
      }
      return true;
    }

    // A DoG maximum must not be exceeded by any neighbour in its own scale or in the
    // adjacent smaller and larger scales.
    private static bool IsPeak(List<float[]> dog, int k, int x, int y, int w, float v)
    {
      for (int o = k - 1; o <= k + 1; o++)
      {
        float[] layer = dog[o];
        for (int dy = -1; dy <= 1; dy++)
          for (int dx = -1; dx <= 1; dx++)
          {
            if (o == k && dx == 0 && dy == 0) continue;
            if (layer[(y + dy) * w + (x + dx)] > v) return false;
          }
      }
      return true;
    }

    // Gaussian blur as three successive box filters.
    public static float[] Blur(float[] src, int w, int h, double sigma)
    {
      // Tiny sigmas return a copy, so callers may modify the result without touching src.
      if (sigma < 0.3) return (float[])src.Clone();
      // The box radius comes out close to sigma: sigma 4 gives sqrt(65) / 2, about 4.03, so r = 4.
      int r = Math.Max(1, (int)Math.Round(Math.Sqrt(3 * sigma * sigma * 4 / 3.0 + 1) / 2));
      var a = (float[])src.Clone();
      var b = new float[a.Length];
      for (int pass = 0; pass < 3; pass++)
      {
        // Horizontal into b, then vertical back into a, so each pass leaves its result in a.
        BoxH(a, b, w, h, r);
        BoxV(b, a, w, h, r);
      }
      return a;
    }

    private static void BoxH(float[] src, float[] dst, int w, int h, int r)
    {
      int k = 2 * r + 1;
      for (int y = 0; y < h; y++)
      {
        var row = y * w;
        double acc = 0;
        // Indices are clamped, so pixels beyond the edge repeat the border value; the loop below
        // slides the window by adding the entering pixel and removing the leaving one.
        for (int x = -r; x <= r; x++) acc += src[row + Math.Min(w - 1, Math.Max(0, x))];
        for (int x = 0; x < w; x++)
        {
          dst[row + x] = (float)(acc / k);
          acc += src[row + Math.Min(w - 1, x + r + 1)] - src[row + Math.Max(0, x - r)];
        }
      }
    }

    private static void BoxV(float[] src, float[] dst, int w, int h, int r)
    {
      int k = 2 * r + 1;
      for (int x = 0; x < w; x++)
      {
        double acc = 0;
        for (int y = -r; y <= r; y++) acc += src[Math.Min(h - 1, Math.Max(0, y)) * w + x];
        for (int y = 0; y < h; y++)
        {
          dst[y * w + x] = (float)(acc / k);
          acc += src[Math.Min(h - 1, y + r + 1) * w + x] - src[Math.Max(0, y - r) * w + x];
        }
      }
    }

    private static double Clamp(double v, double lo, double hi)
    {
      return v < lo ? lo : (v > hi ? hi : v);
    }
  }
}
