using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Text.RegularExpressions;
using RevitLandscapePlugin.Core.Viewer3D;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// Collects rendered legend maps, keyed by title, and turns them into layers for the 3-D viewer.
/// </summary>
public static class Viewer3DMapSink
{
    public static void Clear() => Maps.Clear();

    /// <summary>
    /// A sorted snapshot, so later Record or Clear calls do not affect a list already returned.
    /// </summary>
    public static IReadOnlyList<Entry> All
        => Maps.Values.OrderBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>Stores one picture under its legend title; a repeated title replaces, so
    /// recording the same legend again never stacks duplicates.</summary>
    public static void Record(string title, string units, IReadOnlyList<Color> scale, BitmapSource raster,
        Color outside, double minX, double minY, double widthM, double heightM, string minLabel, string maxLabel)
    {
        // Invalid input is ignored without any signal to the caller.
        if (string.IsNullOrWhiteSpace(title) || raster == null || widthM <= 0 || heightM <= 0) return;
        Maps[title.Trim()] = new Entry
        {
            Title = title.Trim(),
            Units = units,
            MinLabel = minLabel,
            MaxLabel = maxLabel,
            Colors = scale.Select(c => $"#{c.R:x2}{c.G:x2}{c.B:x2}").ToList(),
            Raster = raster,
            Outside = outside,
            MinX = minX,
            MinY = minY,
            WidthM = widthM,
            HeightM = heightM,
            At = DateTime.Now,
        };
    }

    /// <summary>A legend's name without its numbered "- field N" / "- open ground N" suffix,
    /// so pictures of one quantity share a title.</summary>
    public static string BaseTitle(string title) =>
        Regex.Replace(title ?? string.Empty, @"\s+-\s+(field|open ground)\s+\d+", string.Empty, RegexOptions.IgnoreCase).Trim();

    /// <summary>The stored pictures as the viewer's layers: one per quantity, its legend taken
    /// from the picture with the highest maximum label.</summary>
    public static List<Viewer3DMap> ToViewerMaps(IEnumerable<Entry> entries, string? lang = null)
        => ToViewerMaps(entries.Select(e => (e, (double?)null)), lang);

    /// <summary>Entries are grouped by quantity and lift; a group's lift becomes the layer's offset.</summary>
    public static List<Viewer3DMap> ToViewerMaps(IEnumerable<(Entry Entry, double? Lift)> entries, string? lang)
    {
        var maps = new List<Viewer3DMap>();
        foreach (var group in entries
            .GroupBy(e => (Title: BaseTitle(e.Entry.Title).ToLowerInvariant(), e.Lift))
            .OrderBy(g => BaseTitle(g.First().Entry.Title), StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(g => g.Key.Lift ?? -1))
        {
            var pictures = group.Select(g => g.Entry).ToList();
            // A MaxLabel that does not parse as an invariant number ranks as 0. On ties the first
            // picture in input order wins.
            var top = pictures.OrderByDescending(p => double.TryParse(p.MaxLabel, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0).First();
            var map = new Viewer3DMap
            {
                Title = Viewer3DText.Title(BaseTitle(pictures[0].Title), lang),
                Units = Viewer3DText.Units(top.Units, lang),
                MinLabel = top.MinLabel,
                MaxLabel = top.MaxLabel,
                Colors = top.Colors,
                Offset = group.Key.Lift,
            };
            foreach (var p in pictures) map.Images.Add(ToViewerImage(p));
            maps.Add(map);
        }
        return maps;
    }

    /// <summary>Picture + extent in the scene's own metres, as a PNG data URI.</summary>
    private static Viewer3DImage ToViewerImage(Entry e)
    {
        // Pixels matching the outside colour become transparent; the rest fade in with
        // their distance from the scale's first colour.
        var src = new FormatConvertedBitmap(e.Raster, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        int W = src.PixelWidth, H = src.PixelHeight;
        var px = new byte[W * H * 4];
        src.CopyPixels(px, W * 4, 0);
        // Parses back the "#rrggbb" form written by Record. With no colours, white is used.
        Color inside = e.Colors is { Count: > 0 } ? (Color)ColorConverter.ConvertFromString(e.Colors[0]) : Colors.White;
        int Diff(int o, Color c) => Math.Max(Math.Abs(px[o] - c.B), Math.Max(Math.Abs(px[o + 1] - c.G), Math.Abs(px[o + 2] - c.R)));
        for (int o = 0; o < px.Length; o += 4)
        {
            double dOut = Diff(o, e.Outside), dIn = Diff(o, inside);
            // Difference is the largest channel gap. A pixel within 6 of the outside colour
            // becomes fully transparent. Otherwise opacity rises from 0 at dIn 4 to 1 at dIn 18,
            // so dIn 11 gives 0.5.
            double gone = dOut <= 6 ? 0 : Math.Max(0, Math.Min(1, (dIn - 4d) / 14d));
            px[o + 3] = (byte)(px[o + 3] * gone);
        }
        var masked = BitmapSource.Create(W, H, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, px, W * 4);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(masked));
        using var mem = new MemoryStream();
        encoder.Save(mem);
        return new Viewer3DImage
        {
            DataUri = "data:image/png;base64," + Convert.ToBase64String(mem.ToArray()),
            CenterX = e.MinX + e.WidthM / 2,
            CenterY = e.MinY + e.HeightM / 2,
            Width = e.WidthM,
            Height = e.HeightM,
        };
    }

    /// <summary>Invariant number formatting with fewer decimals for larger values.</summary>
    public static string Num(double v) => v.ToString(Math.Abs(v) >= 100 ? "0" : Math.Abs(v) >= 10 ? "0.#" : "0.##", CultureInfo.InvariantCulture);

    public sealed class Entry
    {
        public string? Title, Units, MinLabel, MaxLabel;
        public List<string>? Colors;
        public BitmapSource? Raster;
        public Color Outside;
        public double MinX, MinY, WidthM, HeightM;
        public DateTime At;
    }

    /// <summary>
    /// Shared for the whole process. Keys are trimmed titles, compared ignoring case.
    /// </summary>
    private static readonly Dictionary<string, Entry> Maps = new(StringComparer.OrdinalIgnoreCase);
}
