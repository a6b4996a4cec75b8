using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;

namespace RevitLandscapePlugin.Core.Cad;

/// <summary>
/// Joins loose pieces into closed loops and counts the chains that could not be closed, so the
/// loader can tell the difference between "nothing on this layer" and "the outline is not closed".
/// </summary>
public static class CadLoopAssembler
{
    public sealed class Result
    {
        public System.Collections.Generic.List<System.Collections.Generic.List<RevitLandscapePlugin.Core.Geometry.PointXY>> Closed { get; } = new();
        public int LeftOver { get; set; }
    }

    /// <summary>
    /// Joins pieces end to end, so a field layer that is not already made of one polyline is
    /// put back together first.
    /// </summary>
    public static Result Assemble(
        System.Collections.Generic.IEnumerable<System.Collections.Generic.IReadOnlyList<RevitLandscapePlugin.Core.Geometry.PointXY>> pieces,
        double toleranceM)
    {
        var result = new Result();
        // Null pieces and pieces with fewer than two points are dropped and never counted in
        // LeftOver. ToList copies each piece, so the Reverse calls below never touch the caller's
        // lists.
        var open = pieces.Where(p => p != null && p.Count >= 2)
                         .Select(p => p.ToList())
                         .ToList();
        while (open.Count > 0)
        {
            var chain = open[0];
            open.RemoveAt(0);
            bool grew = true;
            // A chain stops growing once its ends meet, so a piece that is already closed is never
            // extended. Pieces are taken greedily in input order, so where three or more pieces
            // meet at one point, the order decides which ones join.
            while (grew && !Meets(chain[0], chain[chain.Count - 1], toleranceM))
            {
                grew = false;
                for (int i = 0; i < open.Count; i++)
                {
                    var p = open[i];
                    var tail = chain[chain.Count - 1];
                    var head = chain[0];
                    if (Meets(tail, p[0], toleranceM))
                    {
                        // The shared joint point is skipped so it is not stored twice.
                        chain.AddRange(p.Skip(1));
                    }
                    else if (Meets(tail, p[p.Count - 1], toleranceM))
                    {
                        p.Reverse();
                        chain.AddRange(p.Skip(1));
                    }
                    else if (Meets(head, p[p.Count - 1], toleranceM))
                    {
                        chain.InsertRange(0, p.Take(p.Count - 1));
                    }
                    else if (Meets(head, p[0], toleranceM))
                    {
                        p.Reverse();
                        chain.InsertRange(0, p.Take(p.Count - 1));
                    }
                    else continue;
                    open.RemoveAt(i);
                    grew = true;
                    // Head and tail have moved, so the scan starts again from the first remaining
                    // piece.
                    break;
                }
            }
            // The closing point repeats the first point, so 4 points is the smallest possible
            // triangle. The repeat is removed, so Closed loops never end on their start point.
            if (chain.Count >= 4 && Meets(chain[0], chain[chain.Count - 1], toleranceM))
            {
                chain.RemoveAt(chain.Count - 1);
                result.Closed.Add(chain);
            }
            else result.LeftOver++;
        }
        return result;
    }

    /// <summary>
    /// The tolerance is checked per axis, which makes a square rather than a circle. With 0.01, two
    /// points up to about 0.014 apart diagonally still meet.
    /// </summary>
    private static bool Meets(RevitLandscapePlugin.Core.Geometry.PointXY a, RevitLandscapePlugin.Core.Geometry.PointXY b, double tolerance)
        => System.Math.Abs(a.X - b.X) <= tolerance && System.Math.Abs(a.Y - b.Y) <= tolerance;
}
