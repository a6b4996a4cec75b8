/*
 * Draws the logo as a frozen DrawingImage: a rounded square filled light or dark, then one ellipse
 * per dot-table entry, each dot's position and radius pulled toward the centre of a 120-unit
 * canvas by a fixed scale. Source builds the drawing and Create wraps it in a sized Image.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RevitLandscapePlugin.UI.Controls;

/// <summary>
/// Brand mark: a rounded square holding a diamond of colored dots, the dots scaled in toward the centre.
/// </summary>
public static class CzLogo
{
    /// <summary>
    /// Logical drawing size; the Image stretches the drawing to the requested size, so these units
    /// are not screen pixels.
    /// </summary>
    private const double Canvas = 120;
    private const double Corner = 26;
    private const double Scale = 0.82;

    /// <summary>
    /// Each entry holds centre X, Y and radius R in unscaled canvas units, plus a colour packed as
    /// 24-bit RGB.
    /// </summary>
    private static readonly (double X, double Y, double R, uint Rgb)[] Light =
    {
        (46, 18, 2.7, 0x43A047), (60, 18, 2.9, 0x43A047), (74, 18, 2.7, 0x43A047),
        (32, 32, 3.1, 0x43A047), (46, 32, 3.9, 0x2E7D32), (60, 32, 4.3, 0x2E7D32), (74, 32, 3.9, 0xFDD17A), (88, 32, 3.1, 0xF9A825),
        (18, 46, 2.7, 0x43A047), (32, 46, 3.9, 0x2E7D32), (46, 46, 5.1, 0x2E7D32), (60, 46, 5.6, 0x1B5E20),
        (74, 46, 5.1, 0x2E7D32), (88, 46, 3.9, 0xFDD17A), (102, 46, 2.7, 0x43A047),
        (18, 60, 2.9, 0xBC9A8C), (32, 60, 4.3, 0x2E7D32), (46, 60, 5.6, 0x1B5E20), (60, 60, 7.0, 0x1B5E20),
        (74, 60, 5.6, 0x1B5E20), (88, 60, 4.3, 0x2E7D32), (102, 60, 2.9, 0xA9CDF6),
        (18, 74, 2.7, 0xA1887F), (32, 74, 3.9, 0x795548), (46, 74, 5.1, 0x2E7D32), (60, 74, 5.6, 0x1B5E20),
        (74, 74, 5.1, 0x2E7D32), (88, 74, 3.9, 0x1E6FD9), (102, 74, 2.7, 0x6AA7F0),
        (32, 88, 3.1, 0x795548), (46, 88, 3.9, 0xBC9A8C), (60, 88, 4.3, 0x2E7D32), (74, 88, 3.9, 0x6AA7F0), (88, 88, 3.1, 0x1E6FD9),
        (46, 102, 2.7, 0x43A047), (60, 102, 2.9, 0x43A047), (74, 102, 2.7, 0x43A047),
    };

    private static readonly (double X, double Y, double R, uint Rgb)[] Dark =
    {
        (46, 18, 2.7, 0x43A047), (60, 18, 2.9, 0x43A047), (74, 18, 2.7, 0x43A047),
        (32, 32, 3.1, 0x43A047), (46, 32, 3.9, 0x2E7D32), (60, 32, 4.3, 0x2E7D32), (74, 32, 3.9, 0xFDD17A), (88, 32, 3.1, 0xF9A825),
        (18, 46, 2.7, 0x43A047), (32, 46, 3.9, 0x2E7D32), (46, 46, 5.1, 0x2E7D32), (60, 46, 5.6, 0x1B5E20),
        (74, 46, 5.1, 0x2E7D32), (88, 46, 3.9, 0xFDD17A), (102, 46, 2.7, 0x43A047),
        (18, 60, 2.9, 0xBC9A8C), (32, 60, 4.3, 0x2E7D32), (46, 60, 5.6, 0x1B5E20), (60, 60, 7.0, 0x1B5E20),
        (74, 60, 5.6, 0x1B5E20), (88, 60, 4.3, 0x2E7D32), (102, 60, 2.9, 0xA9CDF6),
        (18, 74, 2.7, 0xA1887F), (32, 74, 3.9, 0x795548), (46, 74, 5.1, 0x2E7D32), (60, 74, 5.6, 0x1B5E20),
        (74, 74, 5.1, 0x2E7D32), (88, 74, 3.9, 0x1E6FD9), (102, 74, 2.7, 0x6AA7F0),
        (32, 88, 3.1, 0x795548), (46, 88, 3.9, 0xBC9A8C), (60, 88, 4.3, 0x2E7D32), (74, 88, 3.9, 0x6AA7F0), (88, 88, 3.1, 0x1E6FD9),
        (46, 102, 2.7, 0x43A047), (60, 102, 2.9, 0x43A047), (74, 102, 2.7, 0x43A047),
    };

    private static SolidColorBrush Brush(uint rgb)
    {
        // Shifting by 16 and 8 and casting to byte extracts the red, green and blue bytes; bits
        // above the low 24 are dropped.
        var b = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        // A frozen brush is immutable, can be shared across threads and is cheaper for WPF to
        // render.
        b.Freeze();
        return b;
    }

    /// <param name="dark">Dark-theme twin: a dark corner fill in place of the white one.</param>
    public static DrawingImage Source(bool dark = false)
    {
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(Brush(dark ? 0x16_181Bu : 0xFFFFFFu), null,
            new RectangleGeometry(new Rect(0, 0, Canvas, Canvas), Corner, Corner)));
        var dotTable = dark ? Dark : Light;
        // Scaling about the centre c keeps the pattern centred: x = 18 is drawn at 60 + (18 − 60)
        // × 0.82 = 25.56, and radius 2.7 becomes about 2.21.
        const double c = Canvas / 2;
        foreach (var (x, y, r, rgb) in dotTable)
        {
            group.Children.Add(new GeometryDrawing(Brush(rgb), null,
                new EllipseGeometry(new Point(c + (x - c) * Scale, c + (y - c) * Scale), r * Scale, r * Scale)));
        }
        // Every call builds a new group of brushes and drawings; freezing the result lets it be
        // shared.
        var image = new DrawingImage(group);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// One size sets both width and height, matching the square canvas so the drawing keeps its
    /// proportions.
    /// </summary>
    public static Image Create(double size = 40, bool dark = false) => new()
    {
        Source = Source(dark),
        Width = size,
        Height = size,
        SnapsToDevicePixels = true
    };
}
