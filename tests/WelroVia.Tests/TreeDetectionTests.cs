using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Services;

namespace WelroVia.Tests;

/// <summary>
/// Detect trees: MainWindow.DetectTrees reads the image into a DetectionRaster with
/// TreeDetectionService.BuildRaster, which decodes it with WPF; the raster is made here instead,
/// and the rest runs as DetectTreesWindow runs it (Detect, then ToModel for each tree kept).
/// </summary>
public class TreeDetectionTests
{
    /// <summary>30 x 30 m of bare soil at 0.1 m a pixel, its top left corner at site (100, 50),
    /// with 3 m crowns at the given pixel centres.</summary>
    private static DetectionRaster Orchard(IEnumerable<(int X, int Y)> crowns, IReadOnlyList<PointXY>? outline = null)
    {
        const int size = 300;
        var rgb = new byte[size * size * 3];
        var centres = crowns.ToList();
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                bool crown = centres.Any(c => (x - c.X) * (x - c.X) + (y - c.Y) * (y - c.Y) <= 15 * 15);
                var (r, g, b) = crown ? (40, 105, 35) : (170, 140, 100);
                int i = (y * size + x) * 3;
                (rgb[i], rgb[i + 1], rgb[i + 2]) = ((byte)r, (byte)g, (byte)b);
            }
        return new DetectionRaster { Rgb = rgb, Width = size, Height = size, MetersPerPixel = 0.1, MinX = 100, MaxY = 50, Outline = outline };
    }

    private static readonly (int, int)[] Grid = { (60, 60), (150, 60), (240, 60), (60, 150), (150, 150), (240, 150), (60, 240), (150, 240), (240, 240) };

    [Fact]
    public void Crowns_in_the_image_become_trees_at_their_site_positions()
    {
        var raster = Orchard(Grid);

        var (trees, _, _) = TreeDetectionService.Detect(raster, new TreeDetectionOptions { MinDiameterM = 2, MaxDiameterM = 4.5 }, false);

        var found = trees.Select(t => raster.ToModel(t.X, t.Y)).OrderBy(p => -p.Y).ThenBy(p => p.X).ToList();
        Assert.Equal(9, found.Count);
        Assert.Equal(106, found[0].X, 0);          // pixel (60, 60): 6 m right of 100, 6 m below 50
        Assert.Equal(44, found[0].Y, 0);
        Assert.Equal(124, found[8].X, 0);          // pixel (240, 240)
        Assert.Equal(26, found[8].Y, 0);
        Assert.All(trees, t => Assert.InRange(2 * t.RadiusPx * raster.MetersPerPixel, 2, 4.5));
    }

    [Fact]
    public void Only_the_trees_inside_the_drawn_outline_are_kept_and_a_gap_in_regular_rows_is_marked()
    {
        // Rows 5 m apart both ways (pixels 50 to 250); the outline holds the four left columns
        // (site x 100 to 122.5), and the crown at pixel (150, 150) is missing.
        var outline = new List<PointXY> { new(100, 20), new(122.5, 20), new(122.5, 50), new(100, 50) };
        var rows = from x in new[] { 50, 100, 150, 200, 250 } from y in new[] { 50, 100, 150, 200, 250 } where (x, y) != (150, 150) select (x, y);
        var raster = Orchard(rows, outline);

        var (trees, orchard, _) = TreeDetectionService.Detect(raster, new TreeDetectionOptions { MinDiameterM = 2, MaxDiameterM = 4.5 }, true);

        Assert.Equal(19, trees.Count(t => !t.Missing && !t.FromGrid));
        Assert.All(trees, t => Assert.InRange(raster.ToModel(t.X, t.Y).X, 100, 122.5));
        Assert.NotNull(orchard);
        var gap = Assert.Single(trees, t => t.Missing || t.FromGrid);
        Assert.Equal((115, 35), (Math.Round(raster.ToModel(gap.X, gap.Y).X), Math.Round(raster.ToModel(gap.X, gap.Y).Y)));
    }
}
