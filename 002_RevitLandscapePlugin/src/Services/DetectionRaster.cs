using System.Windows.Media;
using System.Windows.Media.Imaging;
using RevitLandscapePlugin.Core.Geometry;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// A fixed-scale 8-bit raster of one contained view crop: the single image every parallel detector reads.
/// </summary>
public sealed class DetectionRaster
{
    /// <summary>
    /// Width*Height*3 bytes in RGB order, with rows running from top to bottom.
    /// </summary>
    public byte[] Rgb { get; set; } = null!;
    public int Width { get; set; }
    public int Height { get; set; }
    public double MetersPerPixel { get; set; }

    /// <summary>World X of the left edge.</summary>
    public double MinX { get; set; }

    /// <summary>World Y of the TOP edge (raster rows run downward).</summary>
    public double MaxY { get; set; }

    /// <summary>The model-space outline the crop was clipped to, or null for the full margin box.</summary>
    public IReadOnlyList<PointXY>? Outline { get; set; }

    /// <summary>
    /// Y is flipped because rows run downward. Example: with MinX 10, MaxY 50 and 0.1 m per pixel,
    /// the point (12, 49) maps to pixel (20, 10).
    /// </summary>
    public (double X, double Y) ToPixel(double x, double y) => ((x - MinX) / MetersPerPixel, (MaxY - y) / MetersPerPixel);

    /// <summary>
    /// Takes pixel coordinates. With no outline, every pixel counts as inside.
    /// </summary>
    public bool Inside(double px, double py) => Outline == null
        ? true
        : PolygonGeometry.Contains(Outline, (px * MetersPerPixel) + MinX, MaxY - (py * MetersPerPixel));

    public (double X, double Y) ToModel(double px, double py) => (MinX + (px * MetersPerPixel), MaxY - (py * MetersPerPixel));

    public BitmapSource ToBitmap()
    {
        var image = BitmapSource.Create(Width, Height, 96, 96, PixelFormats.Rgb24, null, Rgb, Width * 3);
        // Frozen so that the bitmap can be read from other threads.
        image.Freeze();
        return image;
    }
}
