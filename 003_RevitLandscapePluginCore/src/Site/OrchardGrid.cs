using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Site
{
    /// <summary>
    /// Orchards are set out in straight rows, so the planting geometry hangs together once
    /// the rows can be seen. This finds two perpendicular families of rows, projects every
    /// crown onto them, fills the crowns the detector missed, and reports the points that
    /// fit nowhere.
    /// </summary>
    public static class OrchardGrid
    {
        /// <summary>
        /// Fits one grid to the detected crowns and fills the gaps inside its rows.
        /// <para/>
        /// One grid angle, one pair of spacings, one offset per row and one across the rows.
        /// The angle comes from the vectors between each clear crown and its nearest neighbours.
        /// <para/>
        /// Refuses - rather than guess - when fewer than 6 crowns fit one grid or when fewer
        /// than half of the clear crowns do: a paddock of several orchard blocks does not fit
        /// one grid, and the honest result is "search one block". Every grid tried is listed
        /// in Candidates.
        /// </summary>
        public static OrchardLayout Apply(TreeDetectionResult result, double metersPerPixel)
            => Apply(result, metersPerPixel, out _);

        /// <summary>Same, saying why - so the panel status can say more than "no rows".</summary>
        public static OrchardLayout Apply(TreeDetectionResult result, double metersPerPixel, out string reason)
        {
            reason = null;
            var trees = result.Trees;
            if (trees.Count < 8)
            {
                reason = "too few trees to see rows";
                return null;
            }

            var scores = trees.Select(t => t.Score).OrderBy(x => x).ToList();
            // This is half the 90th-percentile score. With 11 crowns the index is (int)(0.9 × 10)
            // = 9, the second highest.
            var cut = 0.5 * scores[(int)(0.9 * (scores.Count - 1))];
            var strong = trees.Where(t => t.Score >= cut).ToList();
            // Fewer than 6 clear crowns are too few to give an angle, so all crowns are used
            // instead.
            if (strong.Count < 6) strong = trees;

            // Image Y grows downward, so dy is negated to measure angles in a y-up frame. Rot
            // negates y the same way.
            var vectors = new List<(double dx, double dy)>();
            foreach (var t in strong)
                foreach (var o in strong.Where(o => o != t).OrderBy(o => D2(o, t)).Take(8))
                    vectors.Add((o.X - t.X, -(o.Y - t.Y)));

            var hist = new double[90];
            foreach (var (dx, dy) in vectors)
            {
                // Reversed vectors and the perpendicular row family fold into the same range [0,
                // 90), so one peak serves both families. For example, 135° and -45° both land in
                // bin 45.
                var a = ((Math.Atan2(dy, dx) * 180 / Math.PI) % 90 + 90) % 90;
                // Near neighbours weigh more. Max(1, ...) keeps two crowns at the same point from
                // dividing by zero.
                hist[(int)a % 90] += 1.0 / Math.Max(1, Math.Sqrt(dx * dx + dy * dy));
            }
            var smooth = new double[90];
            // The kernel weights are 1,2,3,2,1 and wrap at 90, so a peak near 0° also gathers
            // votes near 89°.
            for (int i = 0; i < 90; i++)
                for (int k = -2; k <= 2; k++)
                    smooth[i] += hist[(i + k + 90) % 90] * (3 - Math.Abs(k));

            var peaks = Enumerable.Range(0, 90)
                .Where(i => smooth[i] > 0 && smooth[i] >= smooth[(i - 1 + 90) % 90] && smooth[i] >= smooth[(i + 1) % 90])
                .OrderByDescending(i => smooth[i]).Take(3).ToList();

            // Candidates is static, so it holds only the grids of the latest Apply.
            Candidates.Clear();
            Fit best = null;
            foreach (int b0 in peaks)
            {
                // Start from the bin centre, then shift by the mean deviation of vectors within
                // 4°.
                double theta = b0 + 0.5;
                var devs = vectors.Select(v => ((Math.Atan2(v.dy, v.dx) * 180 / Math.PI) % 90 + 90) % 90)
                                  .Where(a => Math.Abs(Wrap90(a - theta)) < 4).ToList();
                if (devs.Count > 0) theta += devs.Average(a => Wrap90(a - theta));

                // Either family can be the rows. Starting at theta + 90 swaps which spacing
                // becomes A.
                foreach (double start in new[] { theta, theta + 90 })
                {
                    var fit = TryFit(trees, strong, vectors, start);
                    Candidates.Add(fit == null
                        ? $"{start:0}: none"
                        : $"{start:0}: a {fit.A * metersPerPixel:0.0} b {fit.B * metersPerPixel:0.0} cells {fit.Cells.Count} off {fit.Off.Count} res {fit.Residual:0}");
                    // More cells wins. On a tie, the smaller summed residual wins.
                    if (fit != null && (best == null || fit.Cells.Count > best.Cells.Count ||
                        (fit.Cells.Count == best.Cells.Count && fit.Residual < best.Residual)))
                        best = fit;
                }
            }

            // Only crowns in strong count toward the half-of-strong test.
            int onGrid = best == null ? 0 : best.Cells.Values.Count(t => strong.Contains(t));
            if (best == null || best.Cells.Count < 6 || onGrid < 0.5 * strong.Count)
            {
                reason = best == null
                    ? "no clear rows"
                    : $"only {onGrid} of {strong.Count} clear crowns fit one grid (rows at {best.Angle:0}°, {best.A * metersPerPixel:0.0} x {best.B * metersPerPixel:0.0} m) - several blocks? search one block at a time";
                return null;
            }
            // Off-grid flags are set only once a grid is accepted. A refusal leaves every crown
            // unflagged.
            foreach (var t in best.Off) t.OffGrid = true;

            var layout = new OrchardLayout
            {
                SpacingAlongM = best.A * metersPerPixel,
                SpacingAcrossM = best.B * metersPerPixel,
                AngleDeg = ((best.Angle % 180) + 180) % 180,
                OnGrid = best.Cells.Count,
                OffGrid = best.Off.Count
            };

            // pull every crown halfway onto its node, then fill the gaps inside each row
            var cells = best.Cells;
            // Cells hold the same DetectedTree objects as result.Trees, so this moves the detected
            // crowns themselves, each halfway toward its node.
            foreach (var k in cells)
            {
                var (px, py) = best.ToImage(best.RowU(k.Key.j) + k.Key.i * best.A, best.V0 + k.Key.j * best.B);
                k.Value.X += (px - k.Value.X) / 2;
                k.Value.Y += (py - k.Value.Y) / 2;
            }
            double cellRadius = Median(cells.Values.Select(t => t.RadiusPx));
            // The threshold is 45% of the median IndexNear at on-grid crowns, never below 0.05. A
            // median of 0.4 gives 0.18, and one of 0.1 gives 0.05.
            double strongThr = Math.Max(0.05, 0.45 * Median(cells.Values.Select(t => result.IndexNear(t.X, t.Y, 0.5 * t.RadiusPx))));
            // Only gaps strictly between a row's first and last cell are filled. Rows are never
            // extended past their ends.
            var rows2 = cells.GroupBy(k => k.Key.j).ToDictionary(g => g.Key, g =>
                (min: g.Min(k => k.Key.i), max: g.Max(k => k.Key.i)));
            foreach (var kv in rows2)
                for (int i = kv.Value.min + 1; i < kv.Value.max; i++)
                    if (!cells.ContainsKey((i, kv.Key)))
                    {
                        var (px, py) = best.ToImage(best.RowU(kv.Key) + i * best.A, best.V0 + kv.Key * best.B);
                        bool found = result.IndexNear(px, py, 0.6 * cellRadius) >= strongThr;
                        // Score 0 keeps inferred crowns from ever counting as clear.
                        var inferred = new DetectedTree { X = px, Y = py, RadiusPx = cellRadius, Score = 0,
                            FromGrid = found, Missing = !found };
                        // trees is result.Trees, so inferred crowns join the detection result.
                        trees.Add(inferred);
                        cells[(i, kv.Key)] = inferred;
                        if (found) layout.Filled++; else layout.Missing++;
                    }
            return layout;
        }

        // ---- work in the grid's own frame: rows of spacing a (along), spacing b (across) ----

        /// <summary>
        /// A single shared phase cannot hold rows that are set out slightly apart, so each
        /// row gets its own offset along the rows. Spacing, the grid angle and the offset
        /// across the rows stay global.
        /// </summary>
        private static Fit TryFit(List<DetectedTree> trees, List<DetectedTree> strong,
            List<(double dx, double dy)> vectors, double angleDeg)
        {
            var fit = new Fit
            {
                Angle = angleDeg,
                Cos = Math.Cos(angleDeg * Math.PI / 180),
                Sin = Math.Sin(angleDeg * Math.PI / 180)
            };

            var ortho = new List<double>();
            var along = new List<double>();
            foreach (var (dx, dy) in vectors)
            {
                double u = dx * fit.Cos + dy * fit.Sin;
                double v = -dx * fit.Sin + dy * fit.Cos;
                // Vectors within about 14° of the grid direction (|v| < 0.25|u|) give along-row
                // distances in ortho. All others give across distances.
                if (Math.Abs(v) < 0.25 * Math.Abs(u)) ortho.Add(Math.Abs(u)); else along.Add(Math.Abs(v));
            }
            if (ortho.Count < 4 || along.Count < 4) return null;

            // With a lower quartile of 5 px only distances under 7 px count, so a 10 px second
            // neighbour does not raise A.
            var duSorted = ortho.OrderBy(x => x).ToList();
            // spacing comes from the short end of the neighbour distances, not their typical value
            fit.A = Median(ortho.Where(x => x < 1.4 * duSorted[duSorted.Count / 4]));
            // Across distances under a quarter of A are dropped, so they cannot drag B down.
            var dv = along.Where(x => x > 0.25 * fit.A).OrderBy(x => x).ToList();
            if (dv.Count < 4) return null;
            fit.B = Median(dv.Where(x => x < 1.4 * dv[dv.Count / 4]));
            if (fit.A < 3 || fit.B < 3) return null;

            var rot = trees.Select(t => (tree: t, r: fit.Rot(t.X, t.Y))).ToList();
            // settle the phases on the clear crowns only
            var strongSet = new HashSet<DetectedTree>(strong);

            fit.U0 = Phase(rot.Where(r => strongSet.Contains(r.tree)).Select(r => r.r.Item1), fit.A);
            fit.V0 = Phase(rot.Where(r => strongSet.Contains(r.tree)).Select(r => r.r.Item2), fit.B);
            // Every crown goes to its nearest row, but only those within 0.3 B of the row line set
            // its offset. With fewer than 3, the row falls back to U0.
            foreach (var row in rot.GroupBy(r => (int)Math.Round((r.r.Item2 - fit.V0) / fit.B)))
            {
                var us = row.Where(r => Math.Abs(r.r.Item2 - (fit.V0 + row.Key * fit.B)) < 0.3 * fit.B)
                            .Select(r => r.r.Item1).ToList();
                fit.RowOffset[row.Key] = us.Count >= 3 ? Phase(us, fit.A) : fit.U0;
            }

            // For example, with A at 20 px and B at 30 px, a crown more than 6 px from its node is
            // off grid.
            double mark = 0.3 * Math.Min(fit.A, fit.B);
            foreach (var (t, p) in rot)
            {
                int j = (int)Math.Round((p.Item2 - fit.V0) / fit.B);
                double ru = fit.RowU(j);
                int i = (int)Math.Round((p.Item1 - ru) / fit.A);
                // off the nearest node by the raw residual, not its phase-wrapped image
                double resRaw = p.Item1 - (ru + i * fit.A);
                double resAcross = p.Item2 - (fit.V0 + j * fit.B);
                double res = Math.Sqrt(resRaw * resRaw + resAcross * resAcross);
                if (res > mark) { fit.Off.Add(t); continue; }

                fit.Residual += res;
                // When two crowns share a node, the higher score keeps it (the earlier one on a
                // tie) and the other goes to Off. Both residuals stay in the sum.
                if (fit.Cells.TryGetValue((i, j), out var prior))
                {
                    fit.Off.Add(prior.Score >= t.Score ? t : prior);
                    fit.Cells[(i, j)] = prior.Score >= t.Score ? prior : t;
                }
                else fit.Cells[(i, j)] = t;
            }

            // drop rows of fewer than three cells, and cells with no neighbour within two places in their row
            foreach (var row in fit.Cells.Keys.GroupBy(k => k.j).ToList())
            {
                // cols is taken before any removal, so neighbours are judged against the whole row
                // as it was.
                var cols = row.Select(k => k.i).OrderBy(x => x).ToList();
                foreach (int i in cols)
                    if (cols.Count < 3 || !cols.Any(o => o != i && Math.Abs(o - i) <= 2))
                    {
                        fit.Off.Add(fit.Cells[(i, row.Key)]);
                        fit.Cells.Remove((i, row.Key));
                    }
            }
            return fit;
        }

        /// <summary>Circular mean phase in (-period/2, period/2]: the offset that makes on-grid points agree.</summary>
        private static double Phase(IEnumerable<double> values, double period)
        {
            // s sums cosines and c sums sines. An empty sequence gives Atan2(0, 0) = 0.
            double s = 0, c = 0;
            foreach (var v in values)
            {
                var t = 2 * Math.PI * v / period;
                s += Math.Cos(t);
                c += Math.Sin(t);
            }
            // This is a circular mean: 9.5 and 10.5 with period 10 give 0, where a plain mean of
            // the wrapped 9.5 and 0.5 gives 5.
            var phase = Math.Atan2(c, s) / (2 * Math.PI) * period;
            return phase;
        }

        private sealed class Fit
        {
            public double Angle, Cos, Sin, A, B, V0, U0, Residual;
            public Dictionary<int, double> RowOffset = new Dictionary<int, double>();
            public Dictionary<(int i, int j), DetectedTree> Cells = new Dictionary<(int i, int j), DetectedTree>();
            public HashSet<DetectedTree> Off = new HashSet<DetectedTree>();

            /// <summary>
            /// This maps image coordinates (y down) into the grid frame, with u along the rows and
            /// v across. ToImage is its exact inverse.
            /// </summary>
            public (double, double) Rot(double x, double y) => (x * Cos + -y * Sin, -x * Sin + -y * Cos);
            public (double, double) ToImage(double u, double v) => (u * Cos - v * Sin, -(u * Sin + v * Cos));
            public double RowU(int j) => RowOffset.TryGetValue(j, out double o) ? o : U0;
        }

        private static double D2(DetectedTree a, DetectedTree b) => (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);
        /// <summary>
        /// Folds an angle difference into [-45, 45].
        /// </summary>
        private static double Wrap90(double d) => d > 45 ? d - 90 : d < -45 ? d + 90 : d;
        private static double Median(IEnumerable<double> values)
        {
            var s = values.OrderBy(v => v).ToList();
            // Even counts give the upper median ({1,2,3,4} gives 3). An empty sequence gives 0.
            return s.Count == 0 ? 0 : s[s.Count / 2];
        }

        /// <summary>One line per grid angle tried by the last Apply, spacings in metres.</summary>
        public static readonly List<string> Candidates = new List<string>();
    }
}
