using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Pollination;

namespace RevitLandscapePlugin.Core.Simulations;

/// <summary>3.4 Cold-air drainage: a digital dam at every cold-air barrier, then a
/// depression fill that says where the air would pool, and by how much.</summary>
public static class FrostPockets
{
    /// <summary>
    /// Depth in metres to class. For example, 0.3 m gives class 2, and 0.75 m or more gives class
    /// 3.
    /// </summary>
    public static int ClassOf(double depth) =>
        depth < 0.05 ? 0 : depth < 0.25 ? 1 : depth < 0.75 ? 2 : 3;

    /// <summary>
    /// Any class outside 0-2 is labelled as a deep pool.
    /// </summary>
    public static string ClassLabel(int c) => c switch { 0 => "no pooling", 1 => "slight", 2 => "moderate", _ => "deep pool" };

    public static FrostResult Run(DemGrid dem, IReadOnlyList<ColdAirBarrier> barriers,
        IReadOnlyList<SimPlant> plants, IReadOnlyList<WeatherHour>? hours,
        double thresholdC = 0.0, double calmWindMs = 2.0)
    {
        var result = new FrostResult { Dem = dem };
        // Dams must be added before the flood, or the fill would ignore the barriers.
        result.Effective = Effective(dem, barriers);
        result.Filled = PriorityFlood(dem, result.Effective);

        // Pool depth only counts where there is no barrier: a strip-shaped barrier
        // wins its own cell and that is not a landscape hollow.
        var barrierCells = BarrierCells(dem, barriers);
        result.PoolDepth = new double[dem.Rows, dem.Cols];
        result.PoolClass = new int[dem.Rows, dem.Cols];
        for (int row = 0; row < dem.Rows; row++)
            for (int col = 0; col < dem.Cols; col++)
            {
                // Barrier cells keep depth 0 and class 0, and so risk 0.
                if (!dem.Inside(row, col) || barrierCells.Contains((row, col))) continue;
                // Depth is measured against the dammed surface, so the dam height itself never
                // counts as pooling.
                result.PoolDepth[row, col] = Math.Max(0.0, result.Filled[row, col] - result.Effective[row, col]);
                result.PoolClass[row, col] = ClassOf(result.PoolDepth[row, col]);
            }
        // Accumulation runs on the dammed surface, so flow is routed around the walls.
        result.FlowAccumulation = Accumulation(dem, result.Effective);

        var meta = result.Meta;
        bool haveWeather = hours != null && hours.Count > 0;
        if (!haveWeather) meta.Notes.Add("No hourly temperature (import an EPW file): frost hours unknown - the map shows pooling only.");

        // 3.4.2 Frost hours per month, and the same count per plant inside its bloom;
        // a cold night against a pool of cold air is one thing, an exposed ridge
        // on the same night is another, so the hours are multiplied by the
        // pooling class where the two meet.
        var frostByMonth = new double[13];
        // Months index the 13-slot array directly, with slot 0 unused. A month outside 0-12 would
        // throw.
        if (haveWeather)
            foreach (var h in hours!)
                if (h.TempC <= thresholdC && (double.IsNaN(h.WindMs) || h.WindMs < calmWindMs))
                    frostByMonth[h.Month]++;

        result.RiskIndex = new double[dem.Rows, dem.Cols];
        double yearHours = frostByMonth.Sum();
        for (int row = 0; row < dem.Rows; row++)
            for (int col = 0; col < dem.Cols; col++)
                result.RiskIndex[row, col] = result.PoolClass[row, col] * (haveWeather ? yearHours : 1.0);

        // Plants: read the pool where each one stands, and count the frost in
        // its own bloom when the file has a thermometer.
        foreach (var p in plants)
        {
            var (row, col) = dem.CellOf(p.X, p.Y);
            // A plant standing off the grid gets no entry in Plants at all.
            if (!dem.Inside(row, col)) continue;
            var receptive = Pollination.PollinationAnalyzer.ReceptiveMonths(p.Species, out bool _);
            // If no receptive months are known, shedding months stand in, and only then the whole
            // year.
            if (receptive.Count == 0)
                receptive = Pollination.PollinationAnalyzer.SheddingMonths(p.Species, out bool __);
            if (receptive.Count == 0) meta.MissingField(p.Name, "bloom months (whole year counted)");
            // Without weather, plantHours is 1, so RiskIndex equals the class and
            // FrostHoursInBloom is NaN.
            double plantHours = haveWeather
                ? (receptive.Count == 0 ? yearHours : receptive.Sum(m => frostByMonth[m]))
                : 1.0;
            double depth = result.PoolDepth[row, col];
            result.Plants.Add(new FrostPlantRisk
            {
                PlantId = p.Id,
                Label = p.Label,
                PoolDepthM = depth,
                PoolClass = ClassOf(depth),
                FrostHoursInBloom = haveWeather ? plantHours : double.NaN,
                RiskIndex = ClassOf(depth) * plantHours,
            });
        }
        meta.Notes.Add(
            $"Frost hour: {thresholdC:0.#} C or colder with wind below {calmWindMs:0.#} m/s. " +
            "Pooling classes: slight 0.05-0.25 m, moderate 0.25-0.75 m, deep above.");
        meta.Notes.Add("Qualitative: ranks the risk on this site from the terrain and barriers; it does not predict temperatures.");
        meta.Confidence = "low";
        return result;
    }

    /// <summary>3.4.4 A barrier that would be added next spring: did it put a plant in a pool.</summary>
    public static List<FrostPlantRisk> NewPoolsFromBarrier(DemGrid dem,
        IReadOnlyList<ColdAirBarrier> barriers, ColdAirBarrier added, IReadOnlyList<SimPlant> plants)
    {
        // Both runs omit weather, so only pool classes are compared.
        var before = Run(dem, barriers, plants, null).Plants;
        var after = Run(dem, barriers.Concat(new[] { added }).ToList(), plants, null).Plants;
        // A plant with no earlier entry is treated as class 0. Only plants whose class rose are
        // returned.
        return after.Where(a => a.PoolClass > (before.FirstOrDefault(b => b.PlantId == a.PlantId)?.PoolClass ?? 0)).ToList();
    }

    /// <summary>All barriers at once: the elementwise maximum of their dams.</summary>
    public static double[,] Effective(DemGrid dem, IReadOnlyList<ColdAirBarrier> barriers)
    {
        // The dam is built on a copy, so dem.Z is left unchanged.
        var z = (double[,])dem.Z.Clone();
        foreach (var b in barriers ?? new List<ColdAirBarrier>())
        {
            // Porosity is clamped to 0-1. For example, a 2 m hedge with porosity 0.25 acts as a
            // 1.5 m dam.
            double dam = b.HeightM * (1.0 - Math.Max(0.0, Math.Min(1.0, b.Porosity))); // porous: meshy or wide gaps: the air leaks through
            foreach (var (r, c) in Cells(dem, b))
                if (dem.Inside(r, c)) z[r, c] = Math.Max(z[r, c], dem.Z[r, c] + dam);
        }
        return z;
    }

    private static HashSet<(int, int)> BarrierCells(DemGrid dem, IReadOnlyList<ColdAirBarrier> barriers)
    {
        var set = new HashSet<(int, int)>();
        foreach (var b in barriers ?? new List<ColdAirBarrier>())
            if (b.HeightM * (1.0 - b.Porosity) > 0.01)
                foreach (var c in Cells(dem, b)) set.Add(c);
        return set;
    }

    /// <summary>Cells a barrier line passes over (a few samples per cell).</summary>
    private static IEnumerable<(int, int)> Cells(DemGrid dem, ColdAirBarrier b)
    {
        var set = new HashSet<(int, int)>();
        // A path with fewer than two points marks no cells.
        for (int i = 1; i < b.Path.Count; i++)
        {
            PointXY a = b.Path[i - 1], c = b.Path[i];
            double len = Math.Sqrt((c.X - a.X) * (c.X - a.X) + (c.Y - a.Y) * (c.Y - a.Y));
            // Sampling every quarter cell; n is at least 1, so a zero-length segment still marks
            // its endpoint.
            int n = Math.Max(1, (int)Math.Ceiling(len / (dem.Cell / 4.0)));
            (int r, int cL)? prev = null;
            for (int k = 0; k <= n; k++)
            {
                var cell = dem.CellOf(a.X + (c.X - a.X) * k / n, a.Y + (c.Y - a.Y) * k / n);
                // On a diagonal step, the corner cell is added as well. The flood moves through 8
                // neighbours, so a diagonal-only line would let air leak through between two dam
                // cells.
                if (prev is { } p && p.r != cell.Item1 && p.cL != cell.Item2) set.Add((p.r, cell.Item2)); // no diagonal gaps
                set.Add(cell);
                prev = cell;
            }
        }
        return set;
    }

    /// <summary>Priority-flood (Barnes et al. 2014): every cell gets the height of the
    /// lowest way out. Border cells drain, so flow to the border gives the depth zero.</summary>
    public static double[,] PriorityFlood(DemGrid dem, double[,] z)
    {
        var filled = new double[dem.Rows, dem.Cols];
        var done = new bool[dem.Rows, dem.Cols];
        // Row and column follow the height in the key, so cells of equal height stay distinct and
        // none is dropped as a duplicate.
        var queue = new SortedSet<(double z, int r, int c)>();
        for (int r = 0; r < dem.Rows; r++)
            for (int c = 0; c < dem.Cols; c++)
            {
                // Cells outside the site are NaN and marked done, so the flood never enters them.
                if (!dem.Inside(r, c)) { done[r, c] = true; filled[r, c] = double.NaN; continue; }
                // Cells on the grid edge, or beside an outside cell, drain. They seed the flood at
                // their own height.
                if (r == 0 || c == 0 || r == dem.Rows - 1 || c == dem.Cols - 1 || !dem.Inside(r - 1, c) || !dem.Inside(r + 1, c) || !dem.Inside(r, c - 1) || !dem.Inside(r, c + 1))
                {
                    filled[r, c] = z[r, c]; done[r, c] = true;
                    queue.Add((z[r, c], r, c));
                }
            }
        while (queue.Count > 0)
        {
            // The lowest open cell is always expanded first. This is what makes each fill level
            // the lowest way out.
            var cell = queue.Min!;
            queue.Remove(cell);
            for (int dr = -1; dr <= 1; dr++)
                for (int dc = -1; dc <= 1; dc++)
                {
                    if (dr == 0 && dc == 0) continue;
                    int r = cell.r + dr, c = cell.c + dc;
                    if (r < 0 || c < 0 || r >= dem.Rows || c >= dem.Cols || done[r, c]) continue;
                    done[r, c] = true;
                    // The fill never lowers terrain. A cell below its parent is raised to the
                    // parent's level.
                    filled[r, c] = Math.Max(z[r, c], cell.z);
                    queue.Add((filled[r, c], r, c));
                }
        }
        return filled;
    }

    /// <summary>Steepest-descent flow accumulation: +1 per cell that drains through.</summary>
    public static int[,] Accumulation(DemGrid dem, double[,] z)
    {
        var acc = new int[dem.Rows, dem.Cols];
        var cells = new List<(int r, int c)>();
        for (int r = 0; r < dem.Rows; r++)
            for (int c = 0; c < dem.Cols; c++)
                if (dem.Inside(r, c)) { cells.Add((r, c)); acc[r, c] = 1; }
        foreach (var cell in cells.OrderByDescending(x => z[x.r, x.c])) // highest first: a cell is complete before it passes on
        {
            var (sr, sc) = (-1, -1);
            // Only a strictly positive drop passes flow on. Flats and pits keep their count, and
            // the order among equal heights does not matter.
            double best = 0;
            for (int dr = -1; dr <= 1; dr++)
                for (int dc = -1; dc <= 1; dc++)
                {
                    if (dr == 0 && dc == 0 || !dem.Inside(cell.r + dr, cell.c + dc)) continue;
                    // Diagonal drops are divided by √2 to account for the longer step. For
                    // example, a 1 m drop diagonally counts as about 0.71.
                    double drop = (z[cell.r, cell.c] - z[cell.r + dr, cell.c + dc]) / ((dr != 0 && dc != 0) ? Math.Sqrt(2) : 1);
                    if (drop > best) { best = drop; (sr, sc) = (cell.r + dr, cell.c + dc); }
                }
            if (sr >= 0) acc[sr, sc] += acc[cell.r, cell.c];
        }
        return acc;
    }
}
