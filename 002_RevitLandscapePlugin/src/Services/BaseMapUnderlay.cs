using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// The project's satellite base map, placed in site metres, drawn under the report's maps.
/// The host sets <see cref="Current"/> when a scene is prepared; <see cref="Mode"/> is the
/// user's choice (0 off, 1 under plans only, 2 under plans and heat maps), kept in the UI settings.
/// </summary>
public static class BaseMapUnderlay
{
    /// <summary>An image file and where it lies on the site: its centre and size in metres and
    /// its rotation in radians (counter-clockwise, image top toward +Y when zero).</summary>
    public sealed class Layer
    {
        public string Path { get; set; } = string.Empty;
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public double WidthM { get; set; }
        public double HeightM { get; set; }
        public double Rotation { get; set; }
    }

    /// <summary>The base map of the current scene; null when the project has none.</summary>
    public static Layer? Current { get; private set; }

    /// <summary>Sets (or with null clears) the base map of the current scene.</summary>
    public static void Use(Layer? layer) => Current = layer;

    public static Layer FromImage(string path, double centerX, double centerY, double widthM, double heightM, double rotation)
        => new Layer { Path = path, CenterX = centerX, CenterY = centerY, WidthM = widthM, HeightM = heightM, Rotation = rotation };

    /// <summary>0 off, 1 under plans only, 2 under plans and heat maps.</summary>
    public static int Mode
    {
        get => UiSettingsService.GetBaseMapUnderlayMode();
        set => UiSettingsService.SetBaseMapUnderlayMode(value);
    }

    /// <summary>True when a base map exists and the mode puts it under heat maps too.</summary>
    public static bool ForHeatMaps => Current != null && Mode >= 2;

    /// <summary>True when a base map exists and the mode puts it under the plans.</summary>
    public static bool ForPlans => Current != null && Mode >= 1;

    /// <summary>The layer's image in colour, decoded in full; null when the file cannot be read.</summary>
    public static BitmapSource? Colour(Layer layer)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad decodes during EndInit, so the file is not held open afterwards.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(layer.Path);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or FormatException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Draws the layer grey and faded under a map. <paramref name="map"/> turns site metres into
    /// drawing coordinates (Y down), <paramref name="pixelsPerMeter"/> is that map's scale, and
    /// nothing is drawn outside <paramref name="clip"/>.
    /// </summary>
    public static void Draw(DrawingContext dc, Layer layer, Func<double, double, Point> map, double pixelsPerMeter, Rect clip)
    {
        var colour = Colour(layer);
        if (colour == null) return;
        var grey = new FormatConvertedBitmap(colour, PixelFormats.Gray8, null, 0);
        var centre = map(layer.CenterX, layer.CenterY);
        double w = layer.WidthM * pixelsPerMeter, h = layer.HeightM * pixelsPerMeter;
        dc.PushClip(new RectangleGeometry(clip));
        // With Y pointing down on screen, a counter-clockwise site rotation turns the image the
        // other way round.
        dc.PushTransform(new RotateTransform(-layer.Rotation * 180 / Math.PI, centre.X, centre.Y));
        dc.PushOpacity(0.45);
        dc.DrawImage(grey, new Rect(centre.X - w / 2, centre.Y - h / 2, w, h));
        dc.Pop();
        dc.Pop();
        dc.Pop();
    }
}
