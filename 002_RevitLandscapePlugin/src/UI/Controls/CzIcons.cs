using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace RevitLandscapePlugin.UI.Controls;

/// <summary>
/// The line icons of the program, drawn on a 24-unit square and scaled to the size asked for.
/// The stroke takes the inherited text foreground, so an icon has the colour of the text around
/// it (a button's, a chip's, or what TextElement.Foreground sets on it or a parent).
/// </summary>
public static class CzIcons
{
    private static readonly Dictionary<string, string> Paths = new()
    {
        ["check"] = "M5,12.5 L10,17.5 L19,7",
        ["close"] = "M6,6 L18,18 M18,6 L6,18",
        ["chevron-down"] = "M6,9 L12,15 L18,9",
        ["chevron-up"] = "M6,15 L12,9 L18,15",
        ["chevron-left"] = "M15,6 L9,12 L15,18",
        ["chevron-right"] = "M9,6 L15,12 L9,18",
        ["clock"] = Circle(12, 12, 9) + " M12,7 L12,12 L15.5,14",
        ["history"] = "M4.6,9 A8,8 0 1 1 4,12 M4,5 L4.6,9 L8.6,8.5 M12,8 L12,12 L15,14",
        ["refresh"] = "M20,12 A8,8 0 1 1 17.7,6.3 M18,3 L18,7 L14,7",
        ["undo"] = "M9,7 L5,11 L9,15 M5,11 L15,11 A4.5,4.5 0 0 1 15,20 L12,20",
        ["redo"] = "M15,7 L19,11 L15,15 M19,11 L9,11 A4.5,4.5 0 0 0 9,20 L12,20",
        ["download"] = "M12,4 L12,15 M7,10 L12,15 L17,10 M5,19 L19,19",
        ["folder"] = "M3,6 L9,6 L11,9 L21,9 L21,19 L3,19 Z",
        ["globe"] = Circle(12, 12, 9) + " M3,12 L21,12 M12,3 A5,9 0 0 1 12,21 A5,9 0 0 1 12,3",
        ["help"] = Circle(12, 12, 9) + " M9.5,9.5 A2.5,2.5 0 1 1 12,12 L12,14 M12,17 L12,17.01",
        ["info"] = Circle(12, 12, 9) + " M12,11 L12,17 M12,7.5 L12,7.51",
        ["warning"] = "M12,3 L22,20 L2,20 Z M12,10 L12,14 M12,17 L12,17.01",
        ["layers"] = "M12,3 L21,8 L12,13 L3,8 Z M3,12 L12,17 L21,12 M3,16 L12,21 L21,16",
        ["moon"] = "M20,14.5 A8,8 0 1 1 9.5,4 A6.5,6.5 0 0 0 20,14.5 Z",
        ["play"] = "M8,5 L19,12 L8,19 Z",
        ["search"] = Circle(10.5, 10.5, 6.5) + " M15.5,15.5 L20,20",
        ["settings"] = Circle(12, 12, 3) + " " + Circle(12, 12, 7)
            + " M12,2.5 L12,5 M12,19 L12,21.5 M2.5,12 L5,12 M19,12 L21.5,12"
            + " M5.3,5.3 L7.1,7.1 M16.9,16.9 L18.7,18.7 M5.3,18.7 L7.1,16.9 M16.9,7.1 L18.7,5.3",
        ["site"] = "M12,21 C12,21 5,14 5,9.5 A7,7 0 0 1 19,9.5 C19,14 12,21 12,21 Z " + Circle(12, 9.5, 2.5),
        ["place"] = "M12,21 C12,21 5,14 5,9.5 A7,7 0 0 1 19,9.5 C19,14 12,21 12,21 Z M12,6.5 L12,12.5 M9,9.5 L15,9.5",
        ["climate"] = "M7,18 A4,4 0 0 1 7,10 A5.5,5.5 0 0 1 17.5,9 A4.5,4.5 0 0 1 17.5,18 Z",
        ["light"] = Circle(12, 12, 4) + " M12,2 L12,4.5 M12,19.5 L12,22 M2,12 L4.5,12 M19.5,12 L22,12"
            + " M4.9,4.9 L6.7,6.7 M17.3,17.3 L19.1,19.1 M4.9,19.1 L6.7,17.3 M17.3,6.7 L19.1,4.9",
        ["water"] = "M12,3 C12,3 5.5,10.5 5.5,14.5 A6.5,6.5 0 0 0 18.5,14.5 C18.5,10.5 12,3 12,3 Z",
        ["irrigation"] = "M3,6 L21,6 M7,6 L7,9 M17,6 L17,9"
            + " M7,12 C7,12 5,14.5 5,16 A2,2 0 0 0 9,16 C9,14.5 7,12 7,12 Z"
            + " M17,12 C17,12 15,14.5 15,16 A2,2 0 0 0 19,16 C19,14.5 17,12 17,12 Z",
        ["salinity"] = "M12,3 L19,7 L19,15 L12,19 L5,15 L5,7 Z M5,7 L12,11 L19,7 M12,11 L12,19",
        ["nutrients"] = "M9,3 L15,3 M10,3 L10,9 L5,19 L19,19 L14,9 L14,3 M7.5,14 L16.5,14",
        ["tolerance"] = "M10,14 L10,5 A2,2 0 0 1 14,5 L14,14 A4,4 0 1 1 10,14 Z M12,11 L12,17",
        ["wind"] = "M3,9 L15,9 A3,3 0 1 0 12,6 M3,13 L19,13 A3,3 0 1 1 16,16 M3,17 L10,17",
        ["pollination"] = Circle(12, 12, 2.5) + " " + Circle(12, 6.5, 3) + " " + Circle(12, 17.5, 3)
            + " " + Circle(6.5, 12, 3) + " " + Circle(17.5, 12, 3),
        ["collision"] = Circle(9, 12, 6) + " " + Circle(15, 12, 6),
        ["production"] = "M12,7 C9,5 4,6 4,12 C4,17 8,21 12,19.5 C16,21 20,17 20,12 C20,6 15,5 12,7 Z M12,7 C12,5 13,3.5 15,3",
        ["table"] = "M3,5 L21,5 L21,19 L3,19 Z M3,10 L21,10 M3,14.5 L21,14.5 M9,5 L9,19",
        ["budget"] = Circle(12, 12, 9) + " M14.5,8.5 C13.5,7.5 9.5,7.5 9.5,10 C9.5,12.5 14.5,11.5 14.5,14 C14.5,16.5 10.5,16.5 9.5,15.5 M12,6 L12,18",
        ["maintenance"] = "M9,3 L15,3 M12,3 L12,13 M8,13 L16,13 L16,17 A4,4 0 0 1 8,17 Z",
        ["image"] = "M3,5 L21,5 L21,19 L3,19 Z M3,16 L8,11 L13,16 L16,13 L21,18 " + Circle(16, 9, 1.5),
        ["eye"] = "M2,12 C5,6 19,6 22,12 C19,18 5,18 2,12 Z " + Circle(12, 12, 3),
        ["plant"] = "M12,21 L12,11 M12,11 C12,7 9,5 5,5 C5,9 8,11 12,11 Z M12,14 C12,10 15,8 19,8 C19,12 16,14 12,14 Z",
        ["tree"] = Circle(12, 9, 6) + " M12,15 L12,21 M9,21 L15,21",
        ["place-tree"] = Circle(10, 9, 5.5) + " M10,14.5 L10,21 M18,15 L18,21 M15,18 L21,18",
        ["rows"] = Circle(6, 7, 2.2) + " " + Circle(12, 7, 2.2) + " " + Circle(18, 7, 2.2) + " "
            + Circle(6, 15, 2.2) + " " + Circle(12, 15, 2.2) + " " + Circle(18, 15, 2.2) + " M3,11 L21,11 M3,19 L21,19",
        ["windbreak"] = Circle(6, 10, 3) + " " + Circle(12, 10, 3) + " " + Circle(18, 10, 3)
            + " M6,13 L6,17 M12,13 L12,17 M18,13 L18,17 M3,20 L21,20",
        ["planted-area"] = "M4,6 L20,4 L21,19 L5,20 Z " + Circle(9, 10, 1.3) + " " + Circle(15, 9, 1.3) + " "
            + Circle(10, 15, 1.3) + " " + Circle(16, 15, 1.3),
        ["crop-field"] = "M2,20 L22,20 M3,20 L8,5 M8,20 L10.5,5 M13,20 L13.5,5 M18,20 L16.5,5 M8,5 L16.5,5",
        ["greenhouse"] = "M3,20 L3,11 A9,7 0 0 1 21,11 L21,20 Z M12,4 L12,20 M3,13 L21,13",
        ["detect-tree"] = Circle(12, 10, 4) + " M12,14 L12,18 M3,8 L3,3 L8,3 M16,3 L21,3 L21,8 M21,16 L21,21 L16,21 M8,21 L3,21 L3,16",
        ["zone"] = "M4,7 L11,3 L20,6 L19,18 L8,21 L3,14 Z",
        ["select"] = "M5,3 L5,19 L9.5,15 L12.5,21 L15,20 L12,14 L18,14 Z",
        ["pan"] = "M12,3 L12,21 M3,12 L21,12 M9,6 L12,3 L15,6 M9,18 L12,21 L15,18 M6,9 L3,12 L6,15 M18,9 L21,12 L18,15",
        ["origin"] = Circle(12, 12, 6) + " M12,2 L12,8 M12,16 L12,22 M2,12 L8,12 M16,12 L22,12",
        ["measure"] = "M3,15 L15,3 L21,9 L9,21 Z M7,11 L9,13 M10,8 L12,10 M13,5 L15,7",
        ["analyze"] = "M4,20 L4,12 M9,20 L9,6 M14,20 L14,10 M19,20 L19,4 M3,20 L21,20",
        ["report"] = "M6,3 L14,3 L19,8 L19,21 L6,21 Z M14,3 L14,8 L19,8 M9,12 L16,12 M9,16 L16,16",
        ["farm"] = "M3,21 L3,10 L12,4 L21,10 L21,21 Z M9,21 L9,14 L15,14 L15,21 M9,14 L15,21 M15,14 L9,21",
        ["library"] = "M4,4 L8,4 L8,20 L4,20 Z M10,4 L14,4 L14,20 L10,20 Z M16,5 L19.5,4 L22,19 L18.5,20 Z",
        ["animal"] = Circle(12, 15, 4) + " " + Circle(6.5, 9, 1.8) + " " + Circle(10, 5.5, 1.8) + " "
            + Circle(14, 5.5, 1.8) + " " + Circle(17.5, 9, 1.8),
        ["design"] = "M4,20 L8,19 L19,8 L16,5 L5,16 Z M14,7 L17,10",
        ["summary"] = "M8,6 L20,6 M8,12 L20,12 M8,18 L20,18 M4,6 L4,6.01 M4,12 L4,12.01 M4,18 L4,18.01",
        ["front"] = "M5,3 L19,3 L19,21 L5,21 Z M8,8 L16,8 M8,11 L13,11",
        ["appendix"] = "M16,7 L16,16 A4,4 0 0 1 8,16 L8,6 A2.5,2.5 0 0 1 13,6 L13,15 A1,1 0 0 1 11,15 L11,8",
    };

    private static readonly Dictionary<string, Geometry> Parsed = new();

    /// <summary>True when an icon of that name is drawn here.</summary>
    public static bool Has(string name) => name != null && Paths.ContainsKey(name);

    /// <summary>
    /// The icon at size × size pixels. A name that is not drawn here gives a plain circle, so a
    /// typo shows as a dot rather than a hole in the layout.
    /// </summary>
    public static FrameworkElement Create(string name, double size)
    {
        if (!Parsed.TryGetValue(name ?? string.Empty, out var geometry))
        {
            geometry = Geometry.Parse(Has(name) ? Paths[name] : Circle(12, 12, 4));
            geometry.Freeze();
            if (Has(name)) Parsed[name] = geometry;
        }
        var path = new Path
        {
            Data = geometry,
            StrokeThickness = 1.8,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        };
        // The stroke follows the inherited text colour of wherever the icon is put.
        path.SetBinding(Shape.StrokeProperty, new Binding
        {
            Path = new PropertyPath(TextElement.ForegroundProperty),
            RelativeSource = RelativeSource.Self,
        });
        var square = new Grid { Width = 24, Height = 24 };
        square.Children.Add(path);
        return new Viewbox { Width = size, Height = size, Child = square, SnapsToDevicePixels = true };
    }

    /// <summary>A full circle as two half arcs, in path syntax.</summary>
    private static string Circle(double cx, double cy, double r) => string.Format(CultureInfo.InvariantCulture,
        "M{0},{1} A{2},{2} 0 1 0 {3},{1} A{2},{2} 0 1 0 {0},{1} Z", cx - r, cy, r, cx + r);
}
