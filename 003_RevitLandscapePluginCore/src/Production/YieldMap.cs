/*
 * Spatial helpers over tree positions, bucketed into 10-unit grid cells for neighbour search.
 * GroundRadii gives each tree a footprint radius from half its nearest-neighbour distance, bounded
 * by its crown. LocalDensity estimates trees per hectare from the mean distance to up to four
 * nearby trees. Grid paints per-tree kilograms into a raster and normalises by cell area.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Production
{
    public static class YieldMap
    {
        public sealed class Tree
        {
            public int Id { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
            public double CrownRadiusM { get; set; }
        }

        public static Dictionary<int, double> GroundRadii(IReadOnlyList<Tree> trees)
        {
            var radii = new Dictionary<int, double>();
            // Cell key is the floored X/10 and Y/10. Trees that share an Id are never counted as
            // each other's neighbours.
            var grid = trees.GroupBy(t => ((int)Math.Floor(t.X / 10), (int)Math.Floor(t.Y / 10))).ToDictionary(g => g.Key, g => g.ToList());
            foreach (var tree in trees)
            {
                var cx = (int)Math.Floor(tree.X / 10);
                var cy = (int)Math.Floor(tree.Y / 10);
                var nearest = double.MaxValue;
                // Rings grow from 1 to 6 cells and stop after the first ring that finds any
                // neighbour. A tree with none within 6 cells is treated as isolated.
                for (int ring = 1; ring <= 6 && nearest == double.MaxValue; ring++)
                    for (int dx = -ring; dx <= ring; dx++)
                        for (int dy = -ring; dy <= ring; dy++)
                            if (grid.TryGetValue((cx + dx, cy + dy), out var others))
                                foreach (var other in others)
                                    if (other.Id != tree.Id)
                                    {
                                        var d = Math.Sqrt((other.X - tree.X) * (other.X - tree.X) + (other.Y - tree.Y) * (other.Y - tree.Y));
                                        if (d < nearest) nearest = d;
                                    }
                var own = Math.Max(1, tree.CrownRadiusM);
                // Example: crown 2 and nearest 10 give half-distance 5. min(5, 6) is 5, so the
                // radius is 5. An isolated tree uses its own crown.
                var shared = nearest == double.MaxValue ? own : nearest / 2;
                // Capped at three crown radii and floored at 1.
                radii[tree.Id] = Math.Max(1, Math.Min(shared, own * 3));
            }
            return radii;
        }

        public static Dictionary<int, double> LocalDensity(IReadOnlyList<Tree> trees)
        {
            var densities = new Dictionary<int, double>();
            var grid = trees.GroupBy(t => ((int)Math.Floor(t.X / 10), (int)Math.Floor(t.Y / 10))).ToDictionary(g => g.Key, g => g.ToList());
            // Three rings of 10-unit cells reach past the 30-unit cutoff from anywhere in the
            // tree's own cell.
            const int ring = 3;
            const int also = 4;
            const double maxDistance = 30.0;
            foreach (var tree in trees)
            {
                var cx = (int)Math.Floor(tree.X / 10);
                var cy = (int)Math.Floor(tree.Y / 10);
                var near = new List<double>();
                for (int dx = -ring; dx <= ring; dx++)
                    for (int dy = -ring; dy <= ring; dy++)
                        if (grid.TryGetValue((cx + dx, cy + dy), out var others))
                            foreach (var other in others)
                                if (other.Id != tree.Id)
                                {
                                    var d = Math.Sqrt((other.X - tree.X) * (other.X - tree.X) + (other.Y - tree.Y) * (other.Y - tree.Y));
                                    // Neighbours within 0.05 are treated as coincident points and
                                    // ignored.
                                    if (d <= maxDistance && d > 0.05) near.Add(d);
                                }
                // Trees with no neighbour in range get no entry.
                if (near.Count == 0) continue;
                var mean = near.OrderBy(d => d).Take(also).Average();
                // Treats the trees as a square grid at the mean spacing. Example: a mean of 5
                // gives 10000 / 25 = 400.
                densities[tree.Id] = 10000.0 / (mean * mean);
            }
            return densities;
        }

        public static (double[,] TreesPerHa, bool[,] HasTrees) Grid(IReadOnlyList<Tree> trees, IReadOnlyDictionary<int, double> kgById, IReadOnlyDictionary<int, double> radii, double minX, double minY, int rows, int cols, double cell)
        {
            var metres = new double[rows, cols];
            var weight = new double[rows, cols];
            foreach (var tree in trees)
            {
                // Trees without a radius are skipped. A missing kg value stays 0, so the tree
                // still marks coverage.
                if (!radii.TryGetValue(tree.Id, out var r)) continue;
                kgById.TryGetValue(tree.Id, out var kg);
                Spatial.CoveragePainter.PaintCircle(metres, rows, cols, cell, minX, minY, tree.X, tree.Y, r, kg);
                Spatial.CoveragePainter.PaintCircle(weight, rows, cols, cell, minX, minY, tree.X, tree.Y, r, 1);
            }
            var density = new double[rows, cols];
            var has = new bool[rows, cols];
            for (int row = 0; row < rows; row++)
                for (int col = 0; col < cols; col++)
                {
                    has[row, col] = weight[row, col] > 0;
                    // Uncovered cells are NaN. Dividing by cell area and multiplying by 10 turns
                    // kg per square metre into t/ha when the cell size is in metres.
                    density[row, col] = has[row, col] ? metres[row, col] / (cell * cell) * 10.0 : double.NaN;
                }
            return (density, has);
        }
    }
}
