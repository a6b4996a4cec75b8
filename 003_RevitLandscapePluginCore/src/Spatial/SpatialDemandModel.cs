using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;

namespace RevitLandscapePlugin.Core.Spatial
{
    /// <summary>
    /// Water and nitrogen demand of a region cell by cell.
    /// <para>Demand (A): ET0 × the cell's Kc. The ground cover's Kc is blended with each crown over
    /// the cell, weighted by the light the crown intercepts (Beer-Lambert, 1 − e^(−k·LAI), k = 0.5):
    /// a crown with a high Kc raises demand, a low-Kc crown lowers it because it shades the grass.
    /// Each owner (the ground or a plant) keeps its share of the cell's water use.</para>
    /// <para>Uptake (B): each plant's use is drawn from its root zone with the Vrugt (2001) radial
    /// shape (1 − r/R)·e^(−p·|r*/R − r/R|); the ground cover's use stays in its cell.</para>
    /// <para>Competition (C): root systems reaching each cell, the ground cover counting as one.</para>
    /// <para>Nitrogen (E): the ground cover's rate, plus each plant's yearly need spread evenly over its
    /// root zone and raised by the share the ground cover captures there.</para>
    /// </summary>
    public static class SpatialDemandModel
    {
        private const double LightExtinction = 0.5;
        private const int MaxCells = 250_000;

        public static SpatialDemandResult Run(IReadOnlyList<PointXY> polygon, IReadOnlyList<SpatialPlant> plants,
            SpatialFieldSite site, double cellSizeMeters)
        {
            plants = plants ?? Array.Empty<SpatialPlant>();
            site = site ?? new SpatialFieldSite();
            double minX = polygon.Min(p => p.X), maxX = polygon.Max(p => p.X);
            double minY = polygon.Min(p => p.Y), maxY = polygon.Max(p => p.Y);
            double cell = cellSizeMeters > 0 ? cellSizeMeters : 0.25;
            int cols, rows;
            // Coarsen until the grid stays a manageable size.
            while (true)
            {
                cols = Math.Max(1, (int)Math.Ceiling((maxX - minX) / cell));
                rows = Math.Max(1, (int)Math.Ceiling((maxY - minY) / cell));
                if ((long)rows * cols <= MaxCells) break;
                cell *= 1.25;
            }
            double area = cell * cell;
            double X(int c) => minX + (c + 0.5) * cell;
            double Y(int r) => minY + (r + 0.5) * cell;

            var mask = new bool[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    mask[r, c] = PolygonGeometry.Contains(polygon, X(c), Y(r));

            var demand = new double[rows, cols];
            var uptake = new double[rows, cols];
            var competition = new double[rows, cols];
            var nitrogen = new double[rows, cols];
            var groundShare = new double[rows, cols];
            bool hasGround = site.GroundKc > 0;

            // Crowns are laid from the smallest to the largest, so a large tree sits over the shrubs under it.
            var order = plants.Select((p, i) => i).OrderBy(i => plants[i].CanopyRadiusMeters).ToList();
            var plantUse = new double[plants.Count];
            var plantNet = new double[plants.Count];
            double groundUse = 0, groundNet = 0, groundNitrogen = 0;
            var shares = new Dictionary<int, double>();

            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    if (!mask[r, c]) continue;
                    double x = X(c), y = Y(r);
                    double factor = site.EvaporativeFactorAt?.Invoke(x, y) ?? 1.0;
                    double et0 = site.Et0Amount * factor;
                    // Kc share per owner: the ground first, then each crown over the cell intercepting
                    // its part of the light left.
                    double ground = site.GroundKc;
                    shares.Clear();
                    foreach (int i in order)
                    {
                        var p = plants[i];
                        double dx = x - p.XMeters, dy = y - p.YMeters;
                        if (dx * dx + dy * dy > p.CanopyRadiusMeters * p.CanopyRadiusMeters) continue;
                        double intercepted = 1 - Math.Exp(-LightExtinction * Math.Max(0, p.LeafAreaIndex));
                        ground *= 1 - intercepted;
                        foreach (var k in shares.Keys.ToList()) shares[k] *= 1 - intercepted;
                        shares[i] = intercepted * p.CropCoefficient;
                    }
                    double kc = ground + shares.Values.Sum();
                    double cellDemand = et0 * kc;
                    demand[r, c] = cellDemand;
                    double cellNet = Math.Max(0, cellDemand - site.RainfallEffectiveAmount);
                    groundUse += et0 * ground * area;
                    if (kc > 0) groundNet += cellNet * ground / kc * area;
                    foreach (var kv in shares)
                    {
                        plantUse[kv.Key] += et0 * kv.Value * area;
                        if (kc > 0) plantNet[kv.Key] += cellNet * kv.Value / kc * area;
                    }
                    groundShare[r, c] = kc > 0 ? ground / kc : (hasGround ? 1 : 0);
                    // The ground cover's own use stays in its cell.
                    uptake[r, c] += et0 * ground;
                    competition[r, c] = hasGround ? 1 : 0;
                    nitrogen[r, c] = site.GroundNitrogenRateKgPerSqMPerYear;
                    groundNitrogen += site.GroundNitrogenRateKgPerSqMPerYear * area;
                }

            var results = new List<SpatialPlantResult>();
            for (int i = 0; i < plants.Count; i++)
            {
                var p = plants[i];
                double radius = Math.Max(p.RootRadiusMeters, 1e-6);
                int c0 = Math.Max(0, (int)Math.Floor((p.XMeters - radius - minX) / cell));
                int c1 = Math.Min(cols - 1, (int)Math.Floor((p.XMeters + radius - minX) / cell));
                int r0 = Math.Max(0, (int)Math.Floor((p.YMeters - radius - minY) / cell));
                int r1 = Math.Min(rows - 1, (int)Math.Floor((p.YMeters + radius - minY) / cell));
                var cells = new List<(int R, int C, double W)>();
                for (int r = r0; r <= r1; r++)
                    for (int c = c0; c <= c1; c++)
                    {
                        if (!mask[r, c]) continue;
                        double d = Math.Sqrt((X(c) - p.XMeters) * (X(c) - p.XMeters) + (Y(r) - p.YMeters) * (Y(r) - p.YMeters));
                        if (d > radius) continue;
                        double rel = d / radius;
                        double w = (1 - rel) * Math.Exp(-Math.Max(0, p.CropHeightFactor) * Math.Abs(p.CanopyThickness - rel));
                        cells.Add((r, c, w));
                    }
                // A root zone smaller than a cell draws from the cell under the trunk.
                if (cells.Count == 0)
                {
                    int rc = (int)Math.Floor((p.YMeters - minY) / cell), cc = (int)Math.Floor((p.XMeters - minX) / cell);
                    if (rc >= 0 && rc < rows && cc >= 0 && cc < cols && mask[rc, cc]) cells.Add((rc, cc, 1));
                }
                double total = cells.Sum(t => t.W);
                double nApplied = 0;
                if (total > 0)
                {
                    double perM2 = p.AnnualNitrogenKgPerYear / (cells.Count * area);
                    foreach (var (r, c, w) in cells)
                    {
                        uptake[r, c] += plantUse[i] * w / total / area;
                        competition[r, c] += 1;
                        // What the ground cover captures in the cell is added, so the plant still gets its dose.
                        double captured = hasGround ? Math.Min(0.8, groundShare[r, c]) : 0;
                        double applied = perM2 / (1 - captured);
                        nitrogen[r, c] += applied;
                        nApplied += applied * area;
                    }
                }
                results.Add(new SpatialPlantResult
                {
                    InstanceId = p.InstanceId,
                    TranspirationAmount = plantUse[i],
                    NetIrrigationAmount = plantNet[i],
                    NitrogenAppliedKgPerYear = nApplied,
                });
            }

            return new SpatialDemandResult
            {
                Rows = rows, Cols = cols, CellSizeMeters = cell, OriginXMeters = minX, OriginYMeters = minY,
                Mask = mask, DemandMapA = demand, UptakeMapB = uptake, CompetitionMapC = competition, NitrogenMapE = nitrogen,
                GroundTranspirationAmount = groundUse,
                GroundNetIrrigationAmount = groundNet,
                GroundNitrogenAppliedKgPerYear = groundNitrogen,
                PlantResults = results,
            };
        }
    }
}
