using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// Print-quality rendering of map visuals.
/// </summary>
public static class MapResolution
{
    /// <summary>
    /// Renders a Geo map visual to a bitmap at a higher raster density so print exports are
    /// not upscaled screenshots. Width/height are the visual's design size in device-independent
    /// pixels; the bitmap is rendered at <see cref="Scale"/>× that (clamped to 1–4), at 96·scale dpi.
    /// </summary>
    public static RenderTargetBitmap Render(Visual visual, int width, int height)
    {
        // Scale is clamped to 1–4. For example, 6 becomes 4 and 0.5 becomes 1. An 800×600 visual
        // at scale 2 renders as 1600×1200 at 192 dpi.
        var scale = Math.Max(1d, Math.Min(Scale, 4d));
        // This sets the mode on the caller's visual itself, and the setting stays after the
        // render.
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.NearestNeighbor);
        // The dpi rises with the pixel size so the visual's device-independent layout fills the
        // whole larger bitmap rather than only its top-left part.
        var bmp = new RenderTargetBitmap(
            (int)Math.Round(width * scale),
            (int)Math.Round(height * scale),
            96d * scale, 96d * scale, PixelFormats.Pbgra32);
        bmp.Render(visual);
        return bmp;
    }

    /// <summary>Export raster density multiplier (2 → roughly 192 dpi from 96-dpi layout units).</summary>
    public static double Scale { get; set; } = 2d;
}

/// <summary>
/// How the ModelView tab talks to the driver:
///   • ShowMapView  — Project a Geo map into the tab
///   • Close        — close the tab
/// </summary>
public sealed class ModelView
{
    public Action<Action<Exception>>? ShowMapView { get; set; }
    public Action<Action<string>, Action<Exception>>? ExportViewImage { get; set; }
    public Action<string, Action<Exception>>? Highlight { get; set; }
    public Action<object, Action<Exception>>? ShowRun { get; set; }
    /// <summary>Re-measures the model (Model tab "Refresh") for the given time spec.</summary>
    public Action<object, Action<Exception>>? Refresh { get; set; }
    /// <summary>Renders the collected Geo maps to image snapshots; callback receives the images,
    /// labelled by map.</summary>
    public Action<string, Action<System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>>, Action<Exception>>? ExportMapImages { get; set; }
    public Action? Close { get; set; }
}
