using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Wind
{
    /// <summary>An upwind wind barrier that can shelter a plant.</summary>
    public sealed class WindBarrier
    {
        public int Id { get; set; } = -1;
        public WindBarrierKind Kind { get; set; }

        /// <summary>Height above the ground in m.</summary>
        public double Height { get; set; }

        /// <summary>Tree position, in site coordinates (m).</summary>
        public double X { get; set; }
        public double Y { get; set; }

        /// <summary>Tree crown radius in m.</summary>
        public double Radius { get; set; }

        /// <summary>Hedge centre line (two points) or structure outline (three or more).</summary>
        public List<PointXY> Path { get; set; }

        /// <summary>Porosity (0 = solid, 1 = open) during the growing season.</summary>
        public double Porosity { get; set; } = 0.50;
        /// <summary>Porosity after a deciduous tree has shed its foliage.</summary>
        public double PorosityLeafOff { get; set; } = 0.80;

        /// <summary>Months (1-12) when the foliage is gone.</summary>
        public HashSet<int> LeafOffMonths { get; set; } = new HashSet<int>();

        /// <summary>Porosity in a given month, applying deciduous leaf-off if set.</summary>
        public double PorosityIn(int month)
        {
            // Month 0 or below, the default in ShelterField.Ratio, always gives the growing-season
            // porosity.
            return (month >= 1 && LeafOffMonths.Contains(month)) ? PorosityLeafOff : Porosity;
        }

        /// <summary>A single tree: circular horizontal cross-section (crown radius).</summary>
        public static WindBarrier Tree(int id, double x, double y, double radius, double height,
                                       double porosity, double porosityLeafOff, IEnumerable<int> leafOff)
        {
            return new WindBarrier
            {
                Id = id, Kind = WindBarrierKind.Tree,
                X = x, Y = y, Radius = radius, Height = height,
                Porosity = porosity, PorosityLeafOff = porosityLeafOff,
                LeafOffMonths = new HashSet<int>(leafOff ?? Enumerable.Empty<int>())
            };
        }

        /// <summary>A uniformly planted hedge from (<paramref name="x0"/>,<paramref name="y0"/>) to (<paramref name="x1"/>,<paramref name="y1"/>).</summary>
        public static WindBarrier Hedge(double x0, double y0, double x1, double y1, double height,
                                        double porosity)
        {
            // Leaf-off porosity equals porosity and no leaf-off months are set, so the month never
            // changes a hedge.
            return new WindBarrier
            {
                Kind = WindBarrierKind.Hedge,
                Path = new List<PointXY> { new PointXY(x0, y0), new PointXY(x1, y1) },
                Height = height, Porosity = porosity, PorosityLeafOff = porosity
            };
        }

        /// <summary>A constructed structure - building or solid fence - from an outline.</summary>
        public static WindBarrier Structure(IReadOnlyList<PointXY> outline, double height,
                                            double porosity)
        {
            // The outline is copied into a new list. Three or more points are treated as a closed
            // polygon by FirstHit, two as an open line.
            return new WindBarrier
            {
                Kind = WindBarrierKind.Structure,
                Path = outline.ToList(),
                Height = height, Porosity = porosity, PorosityLeafOff = porosity
            };
        }
    }

    /// <summary>
    /// Wind velocity ratio leeward of a porous barrier, as a function of the distance
    /// in barrier heights (x/h) and the barrier's porosity, interpolated on a table.
    /// </summary>
    public sealed class ShelterTable
    {
        /// <summary>x/h axis, ascending.</summary>
        public double[] XOverH { get; set; } = { 0, 3, 5, 10, 15, 20, 30 };

        /// <summary>Porosity axis, ascending: 0.1, 0.45, 0.8 (solid / semipermeable / highly permeable).</summary>
        public double[] Porosities { get; set; } = { 0.10, 0.45, 0.80 };

        /// <summary>Ratio rows, one per porosity, on the x/h grid above.</summary>
        public double[][] Ratios { get; set; } = new[]
        {
            new double[] { 0.40, 0.25, 0.35, 0.75, 0.92, 0.98, 1.00 },
            new double[] { 0.70, 0.45, 0.50, 0.70, 0.85, 0.95, 1.00 },
            new double[] { 0.95, 0.90, 0.90, 0.95, 0.98, 1.00, 1.00 },
        };

        /// <summary>At or beyond this distance in heights the wind speed ratio is 1.</summary>
        public double MaxXOverH => XOverH[XOverH.Length - 1];

        /// <summary>Wind velocity ratio at distance <paramref name="xOverH"/> leeward of a barrier of the given porosity.</summary>
        public double Ratio(double xOverH, double porosity)
        {
            // Points upwind of the barrier, or at or beyond the last grid distance (30 heights by
            // default), get no shelter.
            if (xOverH < 0 || xOverH >= MaxXOverH) return 1.0;
            // Porosity outside the axis is clamped to its end rows, 0.1 to 0.8 by default.
            double p = Math.Max(Porosities[0], Math.Min(Porosities[Porosities.Length - 1], porosity));
            int lo = 0;
            while (lo < Porosities.Length - 2 && p > Porosities[lo + 1]) lo++;
            // Needs an ascending axis with at least two entries. Example: porosity 0.6 gives lo 1
            // and t = 0.15 / 0.35 ≈ 0.43.
            double t = (p - Porosities[lo]) / (Porosities[lo + 1] - Porosities[lo]);
            double a = Along(Ratios[lo], xOverH);
            double b = Along(Ratios[lo + 1], xOverH);
            return a + (b - a) * t;
        }

        private double Along(double[] row, double x)
        {
            int i = 0;
            while (i < XOverH.Length - 2 && x > XOverH[i + 1]) i++;
            // Example on the 0.45 row: x/h 4 gives i 1 and f 0.5, so the ratio is 0.475. Clamping
            // f keeps values outside the grid at the end value.
            double f = (x - XOverH[i]) / (XOverH[i + 1] - XOverH[i]);
            return row[i] + (row[i + 1] - row[i]) * Math.Max(0, Math.Min(1, f));
        }

        public static ShelterTable Default { get; } = new ShelterTable();
    }

    /// <summary>
    /// All wind barriers on a site, answering "how much do they shelter this point from
    /// the wind of this sector?". Barriers lower than MinBarrierHeightShare of the
    /// point's height are ignored.
    /// </summary>
    public sealed class ShelterField
    {
        private readonly List<WindBarrier> _trees;
        private readonly List<WindBarrier> _long;   // hedges and structures
        private readonly ShelterTable _table;

        /// <summary>
        /// One index per sector of the 16-sector rose, so the sector argument must be 0 to 15.
        /// </summary>
        private readonly SectorIndex[] _index = new SectorIndex[WindClimate.SectorCount];

        /// <summary>
        /// A barrier counts as shelter only when it reaches at least this share of the
        /// point's height.
        /// </summary>
        public double MinBarrierHeightShare { get; set; } = 0.5;

        public ShelterField(IEnumerable<WindBarrier> barriers, ShelterTable table = null)
        {
            var all = barriers.ToList();
            // Trees with no height or crown radius, and hedges or structures with fewer than two
            // points, are dropped and never give shelter.
            _trees = all.Where(b => b.Kind == WindBarrierKind.Tree && b.Height > 0 && b.Radius > 0).ToList();
            _long = all.Where(b => b.Kind != WindBarrierKind.Tree && b.Height > 0 && b.Path != null && b.Path.Count >= 2).ToList();
            _table = table ?? ShelterTable.Default;
            for (int s = 0; s < WindClimate.SectorCount; s++) _index[s] = new SectorIndex(_trees, s);
        }

        /// <summary>
        /// Builds a new list on each call and holds only the barriers that survived the filters.
        /// </summary>
        public IReadOnlyList<WindBarrier> Barriers => _trees.Concat(_long).ToList();

        /// <summary>The upwind direction of a 16-sector wind rose sector: (ux, uy) unit vector.</summary>
        public static (double ux, double uy) Upwind(int sector)
        {
            // The sector angle is a bearing turned from +Y toward +X, so 0° gives the unit vector
            // (0, 1).
            double r = WindClimate.SectorCenterDeg(sector) * Math.PI / 180.0;
            return (Math.Sin(r), Math.Cos(r));
        }

        /// <summary>
        /// Lowest wind speed ratio any barrier upwind of the point gives, and that
        /// barrier - 1 and null when no barrier helps.
        /// </summary>
        public (double Ratio, WindBarrier Barrier) Ratio(double x, double y, double pointHeight,
                                                         int sector, int month = 0, int excludeId = -1)
        {
            double best = 1.0;
            WindBarrier bestBarrier = null;
            var (ux, uy) = Upwind(sector);
            // Projections onto the wind direction and its cross wind.
            double px = x * ux + y * uy;
            // These are the same projections SectorIndex sorts by, so the index lookup and the
            // exact test below agree.
            double cy = x * uy - y * ux;
            double minH = pointHeight * MinBarrierHeightShare;
            foreach (var b in _index[sector].Across(cy))
            {
                // excludeId lets the tree being assessed skip sheltering itself.
                if (b.Id == excludeId || b.Height < minH) continue;
                // Distance upwind from the point to the crown centre. Zero or less means the tree
                // is not upwind.
                double ahead = b.X * ux + b.Y * uy - px;
                if (ahead <= 0) continue;
                // Cross-section test: the point must lie within the crown's cross-wind extent.
                double across = Math.Abs(b.X * uy - b.Y * ux - cy);
                // The crown covers a cross-wind band of width 2 × radius. The upwind distance is
                // still measured to the centre, not the crown edge.
                if (across > b.Radius) continue;
                // Example: 20 m ahead of a 10 m tree gives x/h 2.
                double r = _table.Ratio(ahead / b.Height, b.PorosityIn(month));
                if (r < best) { best = r; bestBarrier = b; }
            }
            foreach (var b in _long)
            {
                if (b.Height < minH) continue;
                var x1 = FirstHit(x, y, ux, uy, b);
                if (x1 == null) continue;
                // For hedges and structures, distance is measured to the first edge the upwind ray
                // crosses.
                double r = _table.Ratio(x1.Value / b.Height, b.PorosityIn(month));
                if (r < best) { best = r; bestBarrier = b; }
            }
            return (best, bestBarrier);
        }

        /// <summary>
        /// Distance from (x, y) along the upwind ray to the nearest edge of b - for a
        /// closed structure a point inside it gets no hit.
        /// </summary>
        private static double? FirstHit(double x, double y, double ux, double uy, WindBarrier b)
        {
            double? best = null;
            var p = b.Path;
            int segCount = p.Count;
            // Structures with three or more points also test the closing segment from the last
            // point back to the first. Hedges stay open.
            bool closed = b.Kind == WindBarrierKind.Structure && segCount >= 3;
            int n = closed ? segCount : segCount - 1;
            for (int i = 0; i < n; i++)
            {
                var a = p[i];
                var c = p[(i + 1) % segCount];
                var t = RaySegment(x, y, ux, uy, a.X, a.Y, c.X, c.Y);
                // The 1e-6 floor skips a hit at the point itself, for example a point lying on the
                // barrier line.
                if (t != null && t.Value > 1e-6 && (best == null || t.Value < best.Value)) best = t;
            }
            // A point inside a closed outline gets no shelter from that structure, even though its
            // edges were hit.
            if (closed && PolygonGeometry.Contains(p, x, y)) return null;
            return best;
        }

        /// <summary>Ray (o + t*(dx,dy)) vs segment; t of the hit with the segment inclusive.</summary>
        private static double? RaySegment(double ox, double oy, double dx, double dy,
                                          double ax, double ay, double bx, double by)
        {
            double sx = bx - ax, sy = by - ay;
            double denom = dx * sy - dy * sx;
            // A ray parallel to the segment never hits it.
            if (Math.Abs(denom) < 1e-12) return null;
            double t = ((ax - ox) * sy - (ay - oy) * sx) / denom;
            double u = ((ax - ox) * dy - (ay - oy) * dx) / denom;
            // The segment ends are included (u of 0 or 1). Hits at or behind the ray origin are
            // not.
            if (t <= 0 || u < 0 || u > 1) return null;
            return t;
        }

        /// <summary>
        /// Trees for one sector, sorted by the low edge of their cross-wind extent, so
        /// the ratio loop only visits crowns that can cover the point. Built once per sector.
        /// </summary>
        private sealed class SectorIndex
        {
            private readonly WindBarrier[] _sorted;
            private readonly double[] _low;        // ascending: each barrier's low cross-wind edge
            private readonly double _maxWidth;      // diameter of the widest crown

            public SectorIndex(List<WindBarrier> trees, int sector)
            {
                var (ux, uy) = ShelterField.Upwind(sector);
                // Sort key is the low cross-wind edge, centre minus radius, the same value stored
                // in _low.
                _sorted = trees.OrderBy(t => t.X * uy - t.Y * ux - t.Radius).ToArray();
                _low = _sorted.Select(t => t.X * uy - t.Y * ux - t.Radius).ToArray();
                _maxWidth = trees.Count == 0 ? 0 : trees.Max(t => 2 * t.Radius);
            }

            /// <summary>
            /// Barriers whose cross-wind extent can reach the cross-wind coordinate b:
            /// low edge between b minus the widest crown and b.
            /// </summary>
            public IEnumerable<WindBarrier> Across(double b)
            {
                // A crown covering b has its low edge between b − 2r and b, so starting at b minus
                // the widest diameter misses none. Callers still apply the exact cross-section
                // test.
                int start = LowerBound(b - _maxWidth);
                for (int k = start; k < _sorted.Length && _low[k] <= b; k++) yield return _sorted[k];
            }

            private int LowerBound(double value)
            {
                int lo = 0, hi = _low.Length;
                // Returns the first index whose low edge is at least the value, or the length if
                // there is none.
                while (lo < hi) { int mid = (lo + hi) / 2; if (_low[mid] < value) lo = mid + 1; else hi = mid; }
                return lo;
            }
        }
    }
}
