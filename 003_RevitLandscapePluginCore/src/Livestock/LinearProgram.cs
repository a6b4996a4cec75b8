using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Livestock
{
    /// <summary>
    /// A tiny linear-programming solver (two-phase simplex, double precision):
    ///   minimize   c·x   subject to   A·x &lt;= b   with x >= 0
    /// Returns null when the problem is infeasible or unbounded.
    /// </summary>
    public sealed class LinearProgram
    {
        /// <summary>
        /// Number of decision variables, fixed by the cost vector; every row passed in must have
        /// this many coefficients.
        /// </summary>
        private readonly int _n;
        private readonly double[] _c;
        private readonly List<(double[] a, double b)> _rows = new();
        private const double Eps = 1e-9;

        public LinearProgram(double[] cost)
        {
            // Cost and rows are copied, so later changes to the caller's arrays do not affect a
            // later Solve.
            _c = (double[])cost.Clone();
            _n = cost.Length;
        }

        public void AtMost(double[] a, double b) => _rows.Add(((double[])a.Clone(), b));
        /// <summary>
        /// a·x &gt;= b is stored as -a·x &lt;= -b, so every row is kept in the &lt;= form.
        /// </summary>
        public void AtLeast(double[] a, double b) => _rows.Add((a.Select(v => -v).ToArray(), -b));

        /// <summary>The optimal x, or null when there is no feasible solution.</summary>
        public double[] Solve()
        {
            // One slack per row; rows with a negative right side are negated and get an
            // artificial variable as their basic variable instead of the slack.
            int m = _rows.Count, n = _n;
            int artificials = Enumerable.Range(0, m).Count(i => _rows[i].b < 0);
            // Columns: n variables, m slacks, one per artificial, and the right-hand side last.
            int width = n + m + artificials + 1;
            var t = new double[m + 1, width];
            var basis = new int[m];
            int art = 0;

            for (int i = 0; i < m; i++)
            {
                var (a, b) = _rows[i];
                // A row with a negative right side is negated so the right side becomes
                // non-negative; its slack then has coefficient -1 and cannot start in the basis.
                double sign = b < 0 ? -1 : 1;
                for (int j = 0; j < n; j++) t[i, j] = sign * a[j];
                t[i, n + i] = sign;
                t[i, width - 1] = sign * b;
                if (b < 0)
                {
                    t[i, n + m + art] = 1;
                    basis[i] = n + m + art;
                    art++;
                }
                else
                {
                    basis[i] = n + i;
                }
            }

            // Phase 1 when artificials exist: minimize their sum to find a basic feasible point.
            if (artificials > 0)
            {
                // Phase-1 objective row: cost 1 on each artificial. Subtracting the artificial
                // rows zeroes their reduced costs, and the last cell becomes minus their sum.
                for (int j = 0; j < width; j++) t[m, j] = 0;
                for (int k = 0; k < artificials; k++) t[m, n + m + k] = 1;
                for (int i = 0; i < m; i++)
                    if (basis[i] >= n + m)
                        for (int j = 0; j < width; j++) t[m, j] -= t[i, j];
                if (!Run(t, basis, m, width - 1)) return null;
                // After phase 1 the last cell holds minus the remaining sum of artificials;
                // anything above 1e-7 means no feasible point.
                if (-t[m, width - 1] > 1e-7) return null;   // artificials did not reach zero
                // Drive any artificial still basic (on a zero row) out while possible.
                for (int i = 0; i < m; i++)
                {
                    if (basis[i] < n + m) continue;
                    // FirstOrDefault gives 0 when no column qualifies, so the next line checks the
                    // entry again before pivoting.
                    int enter = Enumerable.Range(0, n + m).FirstOrDefault(j => Math.Abs(t[i, j]) > Eps);
                    if (Math.Abs(t[i, enter]) > Eps) Pivot(t, basis, i, enter, m, width - 1);
                }
                // Zero the artificial columns so they cannot come back.
                for (int i = 0; i <= m; i++)
                    for (int k = 0; k < artificials; k++) t[i, n + m + k] = 0;
            }

            // Phase 2: the real objective.
            for (int j = 0; j < width; j++) t[m, j] = 0;
            for (int j = 0; j < n; j++) t[m, j] = _c[j];
            for (int i = 0; i < m; i++)
            {
                // Only basic decision variables carry cost; slacks and artificials cost nothing.
                double cb = basis[i] < n ? _c[basis[i]] : 0;
                if (cb != 0)
                    for (int j = 0; j < width; j++) t[m, j] -= cb * t[i, j];
            }
            // Artificial columns are excluded here, so they cannot re-enter in phase 2.
            if (!Run(t, basis, m, n + m)) return null;

            var x = new double[n];
            // Non-basic variables stay 0. Max(0, …) clamps tiny negatives left by rounding.
            for (int i = 0; i < m; i++) if (basis[i] < n) x[basis[i]] = Math.Max(0, t[i, width - 1]);
            return x;
        }

        /// <summary>The simplex loop. <paramref name="usable"/> columns may enter the basis.</summary>
        private static bool Run(double[,] t, int[] basis, int m, int usable)
        {
            int width = t.GetLength(1) - 1;
            for (var guard = 0; guard < 5000; guard++)
            {
                // Bland's rule: lowest-index improving column, lowest-index tied row — no cycling.
                int col = -1;
                for (int j = 0; j < usable; j++) if (t[m, j] < -1e-9) { col = j; break; }
                if (col < 0) return true;
                int row = -1;
                double best = double.MaxValue;
                for (int i = 0; i < m; i++)
                {
                    // Only positive entries limit the step; zero or negative entries would give no
                    // bound or a wrong one.
                    if (t[i, col] <= Eps) continue;
                    double ratio = t[i, width] / t[i, col];
                    if (ratio < best - Eps || (Math.Abs(ratio - best) <= Eps && row >= 0 && basis[i] < basis[row]))
                    { best = ratio; row = i; }
                }
                // No row limits the entering column, so the objective decreases without bound.
                if (row < 0) return false;   // unbounded
                Pivot(t, basis, row, col, m, width);
            }
            return true;
        }

        private static void Pivot(double[,] t, int[] basis, int row, int col, int m, int cols)
        {
            double p = t[row, col];
            // The pivot entry is above Eps from the ratio test, so this division is never by zero.
            for (int j = 0; j <= cols; j++) t[row, j] /= p;
            // The objective row is updated too (i runs up to m).
            for (int i = 0; i <= m; i++)
            {
                if (i == row) continue;
                double f = t[i, col];
                if (Math.Abs(f) < 1e-15) continue;
                for (int j = 0; j <= cols; j++) t[i, j] -= f * t[row, j];
            }
            basis[row] = col;
        }
    }
}
