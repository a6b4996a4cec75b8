using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;

namespace RevitLandscapePlugin.Core.Site
{
    // Pure-math types for numbering planted rows and laying out row plantings.
    // They hold geometry and results so they are testable without a Revit session.

    /// <summary>
    /// Number rows and trees from plant positions in one pass: rows follow the planted
    /// line's own direction, and trees are ordered along their row.
    /// </summary>
    public static class RowNumbering
    {
        /// <param name="plants">Id, X, Y and block name of each tree; trees are grouped into blocks by name.</param>
        public static (Dictionary<int, TreeCode> codes, List<RowBlock> blocks) Assign(
            IEnumerable<(int id, double x, double y, string name)> plants)
        {
            var codes = new Dictionary<int, TreeCode>();
            var blocks = new List<RowBlock>();
            // Blocks are grouped by name (case-insensitive) and numbered in name order.
            // Unnamed trees fall into "Site".
            var byBlock = plants.GroupBy(p => string.IsNullOrWhiteSpace(p.name) ? "Site" : p.name.Trim(),
                                         StringComparer.OrdinalIgnoreCase)
                                .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase).ToList();
            int bi = 0;
            foreach (var ring in byBlock)
            {
                bi++;
                var trees = ring.ToList();
                var block = new RowBlock { Index = bi, Name = ring.Key };
                // Every tree id in the group is listed on the block, including coincident trees
                // that give no heading.
                block.Ids.AddRange(trees.Select(t => t.id));
                blocks.Add(block);

                // A lone tree has no neighbour to give a direction or spacing, so it gets row 1,
                // tree 1 and a fixed 4 m in-row spacing; RowSpacingM and RowBearingDeg keep their
                // defaults.
                if (trees.Count == 1)
                {
                    block.Rows = 1;
                    block.InRowSpacingM = 4.0;
                    codes[trees[0].id] = new TreeCode
                    {
                        Id = trees[0].id,
                        Block = bi,
                        BlockName = ring.Key,
                        Row = 1,
                        Tree = 1
                    };
                    continue;
                }

                // Row axis: each tree's nearest-neighbour direction is its row heading; the
                // circular mode of the headings is the block's row axis.
                var headings = new List<double>();
                var gaps = new List<double>();
                foreach (var p in trees)
                {
                    double best = double.MaxValue, dx = 0, dy = 0;
                    foreach (var q in trees)
                    {
                        // Trees are told apart by id, so two entries sharing an id never measure
                        // against each other, and the later one overwrites the earlier code.
                        if (q.id == p.id) continue;
                        double d = (q.x - p.x) * (q.x - p.x) + (q.y - p.y) * (q.y - p.y);
                        // Squared distances of 1e-6 or less count as the same spot, so stacked
                        // duplicates yield neither a zero gap nor an undefined heading.
                        if (d < best && d > 1e-6)
                        {
                            best = d;
                            dx = q.x - p.x;
                            dy = q.y - p.y;
                        }
                    }
                    // A tree whose only neighbours coincide with it adds no heading and no gap.
                    if (best == double.MaxValue) continue;
                    gaps.Add(Math.Sqrt(best));
                    double a = Math.Atan2(dy, dx);
                    // A row line has no sign, so headings fold into [0, π): -45 degrees becomes
                    // 135, and exactly 180 becomes 0.
                    if (a < 0) a += Math.PI;
                    if (a >= Math.PI) a -= Math.PI;
                    headings.Add(a);
                }

                double u = DominantAngle(headings);
                double cu = Math.Cos(u), su = Math.Sin(u);
                // Orient the row axis so its larger component is positive; trees are then numbered
                // from low to high X (or Y) whichever way the neighbour vectors pointed.
                if (Math.Abs(cu) >= Math.Abs(su) ? cu < 0 : su < 0) { cu = -cu; su = -su; }
                // The across axis is flipped so that its dominant component points along +X or +Y.
                double nx = -su, ny = cu;
                // flipV makes row 1 the row at the low-X or low-Y end of the across axis.
                bool flipV = Math.Abs(nx) > Math.Abs(ny) ? nx < 0 : ny < 0;

                // Across coordinate: a gap > ~0.45 × the median plant spacing from the current
                // row starts the next row. Along coordinate orders trees in each row.
                double spacing = Median(gaps);
                // Rows split at 45% of the median spacing with a 0.3 m floor: 4 m spacing gives
                // 1.8 m; if every tree coincides, spacing is 0 and the floor applies.
                double gap = Math.Max(0.3, spacing * 0.45);
                var ranked = trees
                    .Select(p => (id: p.id, a: p.x * cu + p.y * su, c: (flipV ? -1 : 1) * (-p.x * su + p.y * cu)))
                    .OrderBy(p => p.c).ToList();
                var perimeterRows = new List<List<(int id, double a, double c)>>();
                foreach (var r in ranked)
                {
                    // A tree is compared with the mean across position of the current row, not its
                    // last member, so a slightly wavy row stays whole; sorting by c keeps the
                    // difference non-negative.
                    if (perimeterRows.Count == 0 || r.c - perimeterRows[perimeterRows.Count - 1].Average(x => x.c) > gap)
                        perimeterRows.Add(new List<(int id, double a, double c)>());
                    perimeterRows[perimeterRows.Count - 1].Add(r);
                }
                for (int row = 0; row < perimeterRows.Count; row++)
                {
                    var ordered = perimeterRows[row].OrderBy(x => x.a).ToList();
                    for (int t = 0; t < ordered.Count; t++)
                        codes[ordered[t].id] = new TreeCode
                        {
                            Id = ordered[t].id,
                            Block = bi,
                            BlockName = ring.Key,
                            Row = row + 1,
                            Tree = t + 1
                        };
                }

                // Row spacing is the median step between row means: rows at 0, 5 and 10.5 give
                // steps 5 and 5.5, so 5.25.
                var rowV = perimeterRows.Select(r => r.Average(x => x.c)).ToList();
                block.Rows = perimeterRows.Count;
                block.InRowSpacingM = spacing;
                block.RowSpacingM = perimeterRows.Count > 1
                    ? Median(Enumerable.Range(1, rowV.Count - 1).Select(i => rowV[i] - rowV[i - 1]).ToList())
                    : 0;
                // Atan2(cu, su) measures from +Y toward +X: a row along +X reads 90, along +Y
                // reads 0.
                double deg = Math.Atan2(cu, su) * 180 / Math.PI;
                // C# % keeps the dividend's sign, hence the +180 before the second modulo: -30
                // becomes 150.
                block.RowBearingDeg = ((deg % 180) + 180) % 180;
            }

            return (codes, blocks);
        }

        /// <summary>
        /// The row heading: circular mode of the data. Each direction votes into 36
        /// ten-degree bins (neighbouring bins count at half weight), the winning bin is refined
        /// to the mean of the directions within ten degrees of it via the double-angle trick,
        /// and the cross gaps (~90 degrees off) are ignored by the closeness gate.
        /// </summary>
        public static double DominantAngle(IList<double> directions)
        {
            if (directions.Count == 0) return 0;
            const int n = 36;
            var bins = new int[n];
            foreach (double a in directions)
                bins[Math.Min(n - 1, (int)(a / Math.PI * n))]++;
            // Neighbour bins wrap because 0 and π are the same line; on a tie the lowest bin index
            // wins, since OrderByDescending is stable.
            double seed = Enumerable.Range(0, n)
                .OrderByDescending(i => bins[i] + 0.5 * (bins[(i + n - 1) % n] + bins[(i + 1) % n]))
                .First();
            double mode = (seed + 0.5) * Math.PI / n;
            double s = 0, c = 0;
            foreach (double a in directions)
            {
                double d = Math.Abs(a - mode);
                // Distance on the line circle: 179 and 1 degrees are 2 apart, not 178.
                d = Math.Min(d, Math.PI - d);
                if (d > 10 * Math.PI / 180) continue;
                // Doubling makes θ and θ+π the same vector, so 178 and 2 degrees average to 0
                // rather than 90.
                c += Math.Cos(2 * a);
                s += Math.Sin(2 * a);
            }
            // When no direction passes the gate or the doubled vectors cancel, fall back to the
            // bin centre.
            if (Math.Abs(c) + Math.Abs(s) < 1e-12) return mode;
            double refined = Math.Atan2(s, c) / 2;
            // Atan2/2 lies in (-π/2, π/2]; shift into [0, π) to match the input range.
            return refined < 0 ? refined + Math.PI : refined;
        }

        private static double Median(IList<double> v)
        {
            // Empty input gives 0; an even count averages the two middle values.
            if (v.Count == 0) return 0;
            var s = v.OrderBy(x => x).ToList();
            return s.Count % 2 == 1 ? s[s.Count / 2] : (s[s.Count / 2 - 1] + s[s.Count / 2]) / 2;
        }

        /// <summary>
        /// Locale-invariant number formatting ("0.#": 6 not 6.0, 7.5 stays 7.5), so the
        /// output reads back the same whatever the current culture's decimal separator.
        /// </summary>
        public static string Num(double v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Trees laid out inside a closed outline: a square grid along a row bearing, clipped
    /// to the outline and kept a margin away from its edge. Pure geometry; the UI supplies
    /// the bearing.
    /// </summary>
    public static class RowPlanting
    {
        /// <summary>Reduce a bearing or axis direction to the equivalent line, in [0, 180).</summary>
        public static double Normalize(double bearingDeg) => ((bearingDeg % 180) + 180) % 180;

        /// <summary>The longest edge of a closed outline, as a bearing in [0, 180). A line and its
        /// 180-degree rotation describe one layout, hence the modulo.</summary>
        public static double LongestEdgeBearingDeg(IReadOnlyList<PointXY> outline)
        {
            if (outline == null || outline.Count < 2) return 0;
            double best = -1, bearing = 0;
            // The modulo closes the ring with the last-to-first edge; because of <=, equal lengths
            // keep the first edge found.
            for (int i = 0; i < outline.Count; i++)
            {
                var a = outline[i];
                var b = outline[(i + 1) % outline.Count];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double len2 = dx * dx + dy * dy;
                if (len2 <= best) continue;
                best = len2;
                // Atan2(dx, dy) is a bearing from +Y toward +X, as in RowNumbering: an edge along
                // +X reads 90.
                bearing = Math.Atan2(dx, dy) * 180 / Math.PI;
            }
            return Normalize(bearing);
        }

        /// <summary>
        /// Square-grid trees spaced <paramref name="rowSpacingM"/> across and
        /// <paramref name="treeSpacingM"/> along the rows at <paramref name="bearingDeg"/>,
        /// with every other row shifted by half a tree spacing when <paramref name="offsetRows"/> is on.
        /// The grid is built in a local frame around the outline's centroid whose along axis
        /// follows the bearing and whose across axis is perpendicular to it.
        /// </summary>
        /// <param name="outline">Closed field outline.</param>
        /// <param name="edgeMarginM">Keep-off distance from the outline; default: half the smaller spacing.</param>
        public static List<PointXY> Grid(
            IReadOnlyList<PointXY> outline,
            double rowSpacingM,
            double treeSpacingM,
            double bearingDeg,
            bool offsetRows = false,
            double edgeMarginM = -1)
        {
            var result = new List<PointXY>();
            // Fewer than three points, or a spacing of 0.1 m or less, gives an empty list.
            if (outline == null || outline.Count < 3 || rowSpacingM <= 0.1 || treeSpacingM <= 0.1)
                return result;
            // Any negative margin selects the default, while 0 is honoured; spacings 5 and 4 give
            // a 2 m default margin.
            double margin = edgeMarginM >= 0 ? edgeMarginM : Math.Min(rowSpacingM, treeSpacingM) / 2.0;
            double r = bearingDeg * Math.PI / 180.0;
            // Along axis follows the bearing; across axis is perpendicular to it.
            double sinA = Math.Sin(r), cosA = Math.Cos(r);
            // The across axis (cos r, -sin r) is the along axis (sin r, cos r) turned 90 degrees;
            // at bearing 0 rows run along +Y and step along +X.
            double cosC = Math.Cos(r), sinC = -Math.Sin(r);
            var c = PolygonGeometry.Centroid(outline);
            double minT = double.MaxValue, maxT = double.MinValue, minL = double.MaxValue, maxL = double.MinValue;
            // Project the outline onto both axes for the grid's extent; the grid starts one margin
            // in from the minimum, not at the centroid.
            foreach (var p in outline)
            {
                double u = p.X - c.X, v = p.Y - c.Y;
                double t = u * sinA + v * cosA;
                double ln = u * cosC + v * sinC;
                minT = Math.Min(minT, t); maxT = Math.Max(maxT, t);
                minL = Math.Min(minL, ln); maxL = Math.Max(maxL, ln);
            }
            int rowIndex = 0;
            // The 1e-9 slack keeps a row landing exactly on the far margin from being lost to
            // accumulated rounding.
            for (double l = minL + margin; l <= maxL - margin + 1e-9; l += rowSpacingM, rowIndex++)
            {
                double shift = offsetRows && rowIndex % 2 == 1 ? treeSpacingM / 2.0 : 0.0;
                for (double t = minT + margin + shift; t <= maxT - margin + 1e-9; t += treeSpacingM)
                {
                    double x = c.X + t * sinA + l * cosC;
                    double y = c.Y + t * cosA + l * sinC;
                    // The extent is a bounding box, so points outside a non-rectangular outline
                    // are dropped here.
                    if (!PolygonGeometry.Contains(outline, x, y)) continue;
                    // The extent margin says nothing about corners off-axis; accept only
                    // plants that keep the margin to the real boundary.
                    if (PolygonGeometry.DistanceToBoundary(outline, x, y) < margin - 1e-6)
                        continue;
                    result.Add(new PointXY(x, y));
                    // The check follows the Add, so up to 50,001 points can be returned.
                    if (result.Count > 50_000) return result; // safety against absurd spacing
                }
            }
            return result;
        }
    }
}
