using System;

namespace RevitLandscapePlugin.Core.Spatial
{
    /// <summary>
    /// Spreads an amount evenly over the grid cells a shape covers (a cell belongs to the shape
    /// when its centre does). Row r is y = minY + (r + 0.5)·cell, column c is x = minX + (c + 0.5)·cell.
    /// A shape smaller than a cell, which holds no cell centre, puts the whole amount in the cell
    /// under its centre, so nothing is lost.
    /// </summary>
    public static class CoveragePainter
    {
        public static void Paint(double[,] layer, int rows, int cols, double cell, double minX, double minY,
            double shapeMinX, double shapeMinY, double shapeMaxX, double shapeMaxY,
            double centerX, double centerY, Func<double, double, bool> inside, double amount)
        {
            if (cell <= 0 || rows <= 0 || cols <= 0) return;
            int c0 = Math.Max(0, (int)Math.Floor((shapeMinX - minX) / cell));
            int c1 = Math.Min(cols - 1, (int)Math.Floor((shapeMaxX - minX) / cell));
            int r0 = Math.Max(0, (int)Math.Floor((shapeMinY - minY) / cell));
            int r1 = Math.Min(rows - 1, (int)Math.Floor((shapeMaxY - minY) / cell));
            int count = 0;
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                    if (inside(minX + (c + 0.5) * cell, minY + (r + 0.5) * cell)) count++;
            if (count == 0)
            {
                int rc = (int)Math.Floor((centerY - minY) / cell), cc = (int)Math.Floor((centerX - minX) / cell);
                if (rc >= 0 && rc < rows && cc >= 0 && cc < cols) layer[rc, cc] += amount;
                return;
            }
            double share = amount / count;
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                    if (inside(minX + (c + 0.5) * cell, minY + (r + 0.5) * cell)) layer[r, c] += share;
        }

        /// <summary>A circle of radius <paramref name="radius"/> about (x, y).</summary>
        public static void PaintCircle(double[,] layer, int rows, int cols, double cell, double minX, double minY,
            double x, double y, double radius, double amount)
        {
            double r2 = radius * radius;
            Paint(layer, rows, cols, cell, minX, minY, x - radius, y - radius, x + radius, y + radius, x, y,
                (px, py) => (px - x) * (px - x) + (py - y) * (py - y) <= r2, amount);
        }
    }
}
