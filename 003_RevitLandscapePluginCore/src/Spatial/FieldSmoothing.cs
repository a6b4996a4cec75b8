using System;

namespace RevitLandscapePlugin.Core.Spatial
{
    /// <summary>Turns a cell grid into a smooth raster for drawing.</summary>
    public static class FieldSmoothing
    {
        /// <summary>
        /// Bilinear interpolation between the centres of the cells inside the mask, at
        /// <paramref name="scale"/> pixels per cell. The result is image-oriented: its row 0 is the
        /// grid's last (northern) row. A pixel over a cell outside the mask is NaN, and masked-out
        /// neighbours take no part in the blend, so a field's edge does not fade into its
        /// surroundings.
        /// </summary>
        public static double[,] Raster(double[,] grid, bool[,] mask, int scale)
        {
            int rows = grid.GetLength(0), cols = grid.GetLength(1);
            scale = Math.Max(1, scale);
            var output = new double[rows * scale, cols * scale];
            for (int pr = 0; pr < rows * scale; pr++)
            {
                // Grid coordinates of the pixel centre, rows measured northward.
                double gy = (rows * scale - pr - 0.5) / scale - 0.5;
                int cellRow = Math.Min(rows - 1, Math.Max(0, (int)Math.Floor(gy + 0.5)));
                int r0 = (int)Math.Floor(gy);
                double fy = gy - r0;
                for (int pc = 0; pc < cols * scale; pc++)
                {
                    double gx = (pc + 0.5) / scale - 0.5;
                    int cellCol = Math.Min(cols - 1, Math.Max(0, (int)Math.Floor(gx + 0.5)));
                    if (!mask[cellRow, cellCol]) { output[pr, pc] = double.NaN; continue; }
                    int c0 = (int)Math.Floor(gx);
                    double fx = gx - c0;
                    double sum = 0, weight = 0;
                    for (int dr = 0; dr <= 1; dr++)
                        for (int dc = 0; dc <= 1; dc++)
                        {
                            int r = r0 + dr, c = c0 + dc;
                            if (r < 0 || r >= rows || c < 0 || c >= cols || !mask[r, c]) continue;
                            double w = (dr == 0 ? 1 - fy : fy) * (dc == 0 ? 1 - fx : fx);
                            sum += w * grid[r, c];
                            weight += w;
                        }
                    output[pr, pc] = weight > 1e-12 ? sum / weight : grid[cellRow, cellCol];
                }
            }
            return output;
        }
    }
}
