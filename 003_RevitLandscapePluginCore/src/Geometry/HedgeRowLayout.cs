using System;
using System.Collections.Generic;

namespace RevitLandscapePlugin.Core.Geometry
{
    /// <summary>
    /// The fit mode as a stored project number (ProjectHedgeRow.Fit), with the same values as
    /// <see cref="HedgeFitMode"/>.
    /// </summary>
    public static class HedgeRowFit
    {
        public const int Fixed = (int)HedgeFitMode.FixedSpacing;
        public const int Expand = (int)HedgeFitMode.FitEvenly;
    }

    /// <summary>One plant centre of a row layout: its row across the hedge (0 first) and its
    /// position along that row (0 first).</summary>
    public readonly record struct HedgeRowPoint(double X, double Y, int Row, int Index);

    /// <summary>What <see cref="HedgeRowLayout.Compute"/> placed along the line.</summary>
    public sealed class HedgeRowLayoutResult
    {
        public List<HedgeRowPoint> Points { get; } = new List<HedgeRowPoint>();

        /// <summary>Length of the drawn line, offsets included.</summary>
        public double PathLengthMeters { get; set; }

        /// <summary>The spacing the plants got along a row; differs from the asked one when fitted evenly.</summary>
        public double EffectiveSpacingMeters { get; set; }

        /// <summary>True when the plant cap cut a row short.</summary>
        public bool Capped { get; set; }

        /// <summary>Why no plants were placed, or what the cap did; empty otherwise.</summary>
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Places plant centres along a polyline: one or more parallel rows, centred on the line and
    /// <c>rowSpacing</c> apart, from <c>startOffset</c> after its start to <c>endOffset</c> before
    /// its end. Staggered rows shift every second row by half a spacing.
    /// </summary>
    public static class HedgeRowLayout
    {
        public static HedgeRowLayoutResult Compute(IReadOnlyList<PointXY> path, double spacing, int rows,
            double rowSpacing, bool staggered, double startOffset, double endOffset, HedgeFitMode fit, int maxPlants)
        {
            var result = new HedgeRowLayoutResult();
            if (path == null || path.Count < 2)
            {
                result.Message = "The line needs at least two points.";
                return result;
            }

            var cumulative = new double[path.Count];
            for (int i = 1; i < path.Count; i++)
            {
                cumulative[i] = cumulative[i - 1] + Dist(path[i - 1], path[i]);
            }
            double length = cumulative[path.Count - 1];
            result.PathLengthMeters = length;
            if (length <= 0)
            {
                result.Message = "The line has no length.";
                return result;
            }
            if (spacing <= 0)
            {
                result.Message = "The spacing must be more than 0 m.";
                return result;
            }

            double start = Math.Max(0, startOffset);
            double end = length - Math.Max(0, endOffset);
            double usable = end - start;
            if (usable < 0)
            {
                result.Message = $"The start and end offsets ({start:0.##} m and {Math.Max(0, endOffset):0.##} m) leave nothing of the {length:0.##} m line.";
                return result;
            }

            int cap = Math.Max(1, Math.Min(maxPlants, HedgeRowLimits.MaxPlants));
            int count;
            double step;
            if (fit == HedgeFitMode.FitEvenly)
            {
                // As many gaps as the asked spacing fits best, spread from end to end.
                count = (int)Math.Min(int.MaxValue - 1, Math.Round(usable / spacing)) + 1;
                if (count > cap) { count = cap; result.Capped = true; }
                step = count > 1 ? usable / (count - 1) : 0;
            }
            else
            {
                count = (int)Math.Min(int.MaxValue - 1, Math.Floor((usable / spacing) + 1e-9)) + 1;
                if (count > cap) { count = cap; result.Capped = true; }
                step = spacing;
            }
            result.EffectiveSpacingMeters = count > 1 ? step : spacing;
            if (result.Capped)
            {
                result.Message = $"Capped at {cap} plants per row; the rest of the line is left empty"
                    + (fit == HedgeFitMode.FitEvenly ? " and the spacing widened." : ".");
            }

            int rowCount = Math.Max(1, rows);
            for (int r = 0; r < rowCount; r++)
            {
                // Rows sit either side of the line, the middle one (for an odd count) on it.
                double across = (r - ((rowCount - 1) / 2.0)) * rowSpacing;
                double shift = staggered && r % 2 == 1 && count > 1 ? step / 2.0 : 0;
                int index = 0;
                for (int k = 0; k < count; k++)
                {
                    // A single fitted plant stands in the middle of the usable stretch.
                    double along = count == 1 && fit == HedgeFitMode.FitEvenly ? start + (usable / 2.0) : start + (k * step) + shift;
                    if (along > end + 1e-9) break;
                    var (x, y) = PointAt(path, cumulative, along, across);
                    result.Points.Add(new HedgeRowPoint(x, y, r, index++));
                }
            }
            return result;
        }

        /// <summary>The point <paramref name="along"/> metres down the line, moved
        /// <paramref name="across"/> metres to the left of the segment it lies on.</summary>
        private static (double X, double Y) PointAt(IReadOnlyList<PointXY> path, double[] cumulative, double along, double across)
        {
            int seg = 1;
            while (seg < path.Count - 1 && cumulative[seg] < along) seg++;
            PointXY a = path[seg - 1], b = path[seg];
            double segLength = cumulative[seg] - cumulative[seg - 1];
            // Repeated points give zero-length segments; move on to one with a direction.
            while (segLength <= 0 && seg < path.Count - 1)
            {
                seg++;
                a = path[seg - 1]; b = path[seg];
                segLength = cumulative[seg] - cumulative[seg - 1];
            }
            double t = segLength > 0 ? Math.Max(0, Math.Min(1, (along - cumulative[seg - 1]) / segLength)) : 0;
            double ux = segLength > 0 ? (b.X - a.X) / segLength : 0;
            double uy = segLength > 0 ? (b.Y - a.Y) / segLength : 0;
            double x = a.X + ((b.X - a.X) * t) - (uy * across);
            double y = a.Y + ((b.Y - a.Y) * t) + (ux * across);
            return (x, y);
        }

        private static double Dist(PointXY a, PointXY b) => Math.Sqrt(((b.X - a.X) * (b.X - a.X)) + ((b.Y - a.Y) * (b.Y - a.Y)));
    }
}
