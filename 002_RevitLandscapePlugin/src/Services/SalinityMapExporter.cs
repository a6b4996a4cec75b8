/*
 * Turns one year of a salinity run into a raster map written as a PNG and an SVG. Each plant that
 * has a salinity unit and species data becomes a disc sized by the growth model at its
 * physiological age and valued by median ECe or by percentage yield loss. A grid over the discs'
 * bounds is then filled, each cell taking the value of the nearest covering disc centre, and cells
 * outside every disc are marked empty. Both renderers get the same grid, palette, scale top and
 * overlays, and the PNG path is returned, or null when there is no run or no plant could be
 * mapped.
 */
using System.IO;
using System.Windows;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Salinity;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// Exports one year of the salinity run as a PNG and an SVG map: each crown
/// coloured by its group's simulated root-zone ECe that year, or
/// - yieldLoss - by the share of the yield lost to salt.
/// </summary>
public static class SalinityMapExporter
{
    /// <summary>
    /// Map keys handed to SpatialHeatMapRenderer.SceneOptions, one for each map kind.
    /// </summary>
    public const string EceMapKey = "salinity_ece";
    public const string YieldMapKey = "salinity_yield";

    public static string? Export(
        SalinitySiteRun? run,
        IEnumerable<(int Id, double X, double Y, string SpeciesId, double YearZero)> plants,
        Func<string, PlantSpeciesData?> species,
        double yearOffset,
        int yearIndex,
        bool yieldLoss,
        string? outputDirectory,
        bool yearInTitle = true)
    {
        if (run == null)
        {
            return null;
        }
        var marks = new List<(double X, double Y, double Radius, double Value)>();
        foreach (var p in plants)
        {
            SalinityUnit? unit = run.UnitOf(p.Id);
            PlantSpeciesData? data = species(p.SpeciesId);
            if (unit == null || data == null)
            {
                continue;
            }
            // The year index is clamped into the Ece rows: with 10 rows, yearIndex 12 uses row 9
            // and -1 uses row 0.
            int k = Math.Max(0, Math.Min(unit.Result.Ece.Count - 1, yearIndex));
            // The median physiological age is used when present and positive; otherwise age is
            // counted from YearZero, e.g. YearZero 2, offset 3, k 0 gives 6.
            double physAgeMed = unit.Result.PhysiologicalAge.Count > k && unit.Result.PhysiologicalAge[k].P50 > 0
                ? unit.Result.PhysiologicalAge[k].P50
                : p.YearZero + yearOffset + k + 1;
            const double minCanopyRadiusM = 0.6; // small-specimen floor
            // The crown radius is half the modelled foliage width, floored at 0.6 m so small
            // plants still show.
            double radius = Math.Max(minCanopyRadiusM, GrowthModel.Compute(data, physAgeMed).FoliageWidthM / 2);
            SalinityYear? row = unit.Result.Median?.Years is { } yrs && k < yrs.Count ? yrs[k] : null;
            // Yield loss comes from the median-rainfall year row as the product of the salt and
            // ion relative yields, else from the P50 yield: 0.9 × 0.95 = 0.855 gives 14.5 %.
            double value = yieldLoss
                ? (1.0 - (row != null ? row.RelativeYieldSalt * row.RelativeYieldIon : unit.Result.Yield[k].P50)) * 100
                : unit.Result.Ece[k].P50;
            marks.Add((p.X, p.Y, radius, value));
        }
        if (marks.Count == 0)
        {
            return null;
        }
        // Without an output directory, a folder under the temp path is named from the current
        // local time.
        string dir = outputDirectory ?? Path.Combine(Path.GetTempPath(), "WelroVia", "Salinity_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        // A 2 m margin around the outermost crowns.
        const double margin = 2d;
        double minX = marks.Min(t => t.X - t.Radius) - margin, minY = marks.Min(t => t.Y - t.Radius) - margin;
        double maxX = marks.Max(t => t.X + t.Radius) + margin, maxY = marks.Max(t => t.Y + t.Radius) + margin;
        // About 300 x 300 cells, but no finer than half the smallest crown
        // radius (at most 1 m).
        double cc = Math.Max(Math.Sqrt((maxX - minX) * (maxY - minY) / 90000d),
            Math.Min(1d, marks.Min(t => t.Radius) / 2));
        // Bounds of 120 × 75 m give sqrt(9000 / 90000) ≈ 0.316; with a smallest radius of 0.6 the
        // floor is 0.3, so cc ≈ 0.316 m, w = 380 and h = 238.
        int w = Math.Max(1, (int)Math.Ceiling((maxX - minX) / cc));
        int h = Math.Max(1, (int)Math.Ceiling((maxY - minY) / cc));
        var grid = new double[h, w];
        var inside = new bool[h, w];
        for (int r = 0; r < h; r++)
        {
            for (int c = 0; c < w; c++)
            {
                // Each cell is sampled at its centre.
                double x = minX + (c + 0.5) * cc, y = minY + (r + 0.5) * cc;
                double bestD = double.MaxValue;
                foreach (var m in marks)
                {
                    double d = (m.X - x) * (m.X - x) + (m.Y - y) * (m.Y - y);
                    // d is a squared distance, compared with the squared radius; where crowns
                    // overlap, the nearest centre sets the value.
                    if (d <= m.Radius * m.Radius && d < bestD)
                    {
                        bestD = d;
                        grid[r, c] = m.Value;
                    }
                }
                // Cells under no crown are flagged outside, and their grid value stays 0.
                inside[r, c] = bestD < double.MaxValue;
            }
        }
        // The calendar year names both the title and the file.
        int calendarYear = run.StartYear + yearIndex;
        string title = yieldLoss
            ? (yearInTitle ? $"Yield loss from salt, {calendarYear} (scenario {run.Scenario.Name})" : "Yield loss from salt (scenario " + run.Scenario.Name + ")")
            : (yearInTitle ? $"Root-zone salinity ECe, {calendarYear} (scenario {run.Scenario.Name})" : "Root-zone salinity ECe (scenario " + run.Scenario.Name + ")");
        string folder = dir;
        System.IO.Directory.CreateDirectory(folder);
        string path = System.IO.Path.Combine(folder, (yieldLoss ? "salinity_yield_" : "salinity_ece_") + calendarYear + ".png");
        var opts = SpatialHeatMapRenderer.SceneOptions(yieldLoss
                ? "Each crown is coloured with the share of the yield its group loses to salt in that year (median rainfall), in the FAO steps: green none, yellow up to 10 %, orange up to 25 %, red up to 50 %, dark red more (not viable). Blank crowns: no water test or no salinity data."
                : "Each crown is coloured with its group's simulated root-zone ECe in that year (median rainfall): species x soil zone x irrigation. Blank crowns: no water test or no salinity data.",
            null, yieldLoss ? YieldMapKey : EceMapKey);
        var scene = marks.Select(t => new SpatialHeatMapRenderer.Overlay(t.X, t.Y, t.Radius, 0)).ToList();
        // Yield loss uses a fixed 0 to 100 % scale; ECe uses its maximum rounded up, with 4 as the
        // least: a maximum of 6.2 gives 7, and 2.5 gives 4.
        double top = yieldLoss ? 100d : Math.Max(4, Math.Ceiling(marks.Max(t => t.Value)));
        IReadOnlyList<System.Windows.Media.Color> palette = yieldLoss ? MapPalette.YieldClassScale : MapPalette.HeatScale;
        SpatialHeatMapRenderer.RenderGrid(h, w, inside, cc, minX, minY, grid, title, yieldLoss ? "%" : "dS/m", palette, scene, path, top, null, null, opts);
        // The SVG is written beside the PNG under the same name.
        SpatialHeatMapRenderer.RenderGridSvg(h, w, inside, cc, minX, minY, grid, title, yieldLoss ? "%" : "dS/m", palette, scene,
            System.IO.Path.ChangeExtension(path, ".svg"), top, null, null, opts);
        return path;
    }
}
