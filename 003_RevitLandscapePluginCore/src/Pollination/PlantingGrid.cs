using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Pollination
{
    /// <summary>
    /// A tentative rectilinear grid (rows at a common angle, columns within rows) fitted to plantings that may
    /// not be perfectly straight - for patterning ("every 2nd tree in every 3rd row") and for the diagonal
    /// pattern. If the plantings are not square we find the angle of the principal rows, the row and tree
    /// spacing, and lay the rows out as close to straight as their actual positions allow.
    /// </summary>
    public sealed class PlantingGrid
    {
        public double RowAngleDeg { get; private set; }
        public double TreeSpacingM { get; private set; }
        public double RowSpacingM { get; private set; }
        public int Rows { get; private set; }
        public Dictionary<int, (int row, int col)> Cells { get; } = new Dictionary<int, (int, int)>();

        public static PlantingGrid Detect(IReadOnlyList<PollinationPlant> plants)
        {
            var grid = new PlantingGrid();
            if (plants.Count == 0) return grid;
            // A single tree gets cell (0, 0) with both spacings left at 0. An empty input gives no
            // cells and zero rows.
            if (plants.Count == 1) { grid.Cells[plants[0].Id] = (0, 0); grid.Rows = 1; return grid; }

            double x0 = plants.Min(p => p.X), y0 = plants.Min(p => p.Y);
            // The area is at least the longer side squared over the tree count, so a straight row
            // gets a cell size near its spacing, and it is floored at 1. For
            // example, 100 trees over 40 x 40 m give a 4 m guess.
            double width = plants.Max(p => p.X) - x0, height = plants.Max(p => p.Y) - y0;
            double area = Math.Max(1, Math.Max(width * height, Math.Max(width, height) * Math.Max(width, height) / plants.Count));
            double guess = Math.Max(0.5, Math.Sqrt(area / plants.Count));

            // 1) the principal line direction: each tree's nearest neighbour gives a direction; trees in the same
            //    row give the same value, so take the mode over 2-degree bins (and we fit one board at a time).
            var bucket = new Dictionary<(int, int), List<PollinationPlant>>();
            foreach (var p in plants)
            {
                var key = ((int)Math.Floor((p.X - x0) / guess), (int)Math.Floor((p.Y - y0) / guess));
                if (!bucket.TryGetValue(key, out var b)) bucket[key] = b = new List<PollinationPlant>();
                b.Add(p);
            }
            var neighbourDirs = new List<(double dx, double dist)>();
            foreach (var p in plants)
            {
                int kx = (int)Math.Floor((p.X - x0) / guess), ky = (int)Math.Floor((p.Y - y0) / guess);
                PollinationPlant nearest = null; double best = double.MaxValue;
                // Searches 1 to 4 rings of guess-sized cells and stops after the first ring that
                // yields a neighbour. A tree with none in reach adds no direction.
                for (int ring = 1; ring <= 4 && nearest == null; ring++)
                    for (int i = kx - ring; i <= kx + ring; i++)
                        for (int j = ky - ring; j <= ky + ring; j++)
                            if (bucket.TryGetValue((i, j), out var b))
                                foreach (var q in b)
                                    if (q.Id != p.Id)
                                    {
                                        double d = (q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y);
                                        // Squared distance above 1e-6 skips trees at the same
                                        // position, which would give no direction.
                                        if (d < best && d > 1e-6) { best = d; nearest = q; }
                                    }
                if (nearest != null)
                {
                    double ang = Math.Atan2(nearest.Y - p.Y, nearest.X - p.X) * 180.0 / Math.PI;
                    // Folds the direction into [0, 180) because a row and its reverse are the same
                    // line. For example, -30 becomes 150.
                    ang = (ang % 180 + 180) % 180;
                    neighbourDirs.Add((ang, Math.Sqrt(best)));
                }
            }
            var hist = new double[90];
            foreach (var nd in neighbourDirs) hist[(int)(nd.dx / 2) % 90]++;
            int mode = 0; double top = -1;
            for (int b = 0; b < 90; b++)
            {
                // Smoothed with 1-2-1 weights and wrapped, so bin 0 and bin 89 count as
                // neighbours: lines at 0 and 178 degrees are nearly the same. On a tie the lowest
                // bin wins.
                double h = hist[(b + 89) % 90] + 2 * hist[b] + hist[(b + 1) % 90];
                if (h > top) { top = h; mode = b; }
            }
            // The centre of the winning bin. For example, bin 5 gives 11 degrees.
            double coarse = mode * 2 + 1;
            // average angle (doubled) of the dominant direction, then distances along it as the spacing
            double cs = 0, sn = 0; var spacings = new List<double>();
            foreach (var nd in neighbourDirs)
            {
                // Keeps only directions within 6 degrees of the coarse mode, with wrap-around.
                if (Math.Abs(AngleDiff(nd.dx, coarse)) > 6) continue;
                // Angles are doubled before averaging so that lines at 179 and 1 degree average to
                // 0 rather than 90; the result is halved again after Atan2.
                cs += Math.Cos(2 * nd.dx * Math.PI / 180); sn += Math.Sin(2 * nd.dx * Math.PI / 180);
                spacings.Add(nd.dist);
            }
            double ang0 = (spacings.Count > 0 ? Math.Atan2(sn, cs) / 2 : coarse * Math.PI / 180);
            // ang0 can be negative; it is normalised only for display, and the unit vector stays
            // the same line either way.
            grid.RowAngleDeg = (ang0 * 180 / Math.PI % 180 + 180) % 180;
            spacings.Sort();
            // Upper median of the nearest-neighbour distances along the rows. It falls back to the
            // guess when none qualify.
            grid.TreeSpacingM = spacings.Count > 0 ? spacings[spacings.Count / 2] : guess;

            double ux = Math.Cos(ang0), uy = Math.Sin(ang0);
            // ax runs along the rows and perp across them; sorting by perp makes each row
            // contiguous.
            var along = plants.Select(p => (p.Id, ax: p.X * ux + p.Y * uy, perp: -p.X * uy + p.Y * ux)).OrderBy(c => c.perp).ToList();

            // 2) rows: a new row wherever the perpendicular coordinate jumps by more than half a spacing.
            double jump = 0.45 * grid.TreeSpacingM;
            var rowOf = new Dictionary<int, int>();
            var rowMean = new List<double>();
            int row = 0; double prev = along[0].perp, sum = 0; int cnt = 0;
            foreach (var c in along)
            {
                // Rows break where consecutive sorted trees are far apart, so a gradual drift
                // along one row never splits it. The first tree never breaks, so cnt is at least 1
                // here.
                if (c.perp - prev > jump) { rowMean.Add(sum / cnt); row++; sum = 0; cnt = 0; }
                rowOf[c.Id] = row; sum += c.perp; cnt++; prev = c.perp;
            }
            rowMean.Add(sum / Math.Max(1, cnt));
            grid.Rows = row + 1;
            // Average gap between the first and last row means. For example, rows at 0, 5 and 10
            // give 5 m. A single row uses the tree spacing.
            grid.RowSpacingM = rowMean.Count > 1 ? (rowMean[rowMean.Count - 1] - rowMean[0]) / (rowMean.Count - 1) : grid.TreeSpacingM;

            // 3) columns within each row: index along the row direction.
            double minAx = along.Min(c => c.ax);
            foreach (var c in along)
                grid.Cells[c.Id] = (rowOf[c.Id], (int)Math.Round((c.ax - minAx) / Math.Max(0.1, grid.TreeSpacingM)));
            return grid;
        }

        private static double AngleDiff(double a, double b)
        {
            // Signed difference between two line directions in (-90, 90]. For example, a=2 and
            // b=178 gives 4.
            double d = ((a - b) % 180 + 180) % 180;
            return d > 90 ? d - 180 : d;
        }
    }

    /// <summary>One pollinizer arrangement and what it achieves. Derived, so it always matches the model.</summary>
    public sealed class PatternOutcome
    {
        public PollinizerPreset Preset { get; set; }
        public string Name { get; set; }
        public HashSet<int> MaleIds { get; set; } = new HashSet<int>();
        public List<string> Notes { get; set; } = new List<string>();
        public List<(int id, bool convertToMale)> Changes { get; set; } = new List<(int, bool)>();
        public bool Best { get; set; }

        /// <summary>The calculated arrangements, so these can be listed up top; the named
        /// arrangements are the ones below.</summary>
        public bool Calculated => Preset == PollinizerPreset.UpwindBorder || Preset == PollinizerPreset.AddToCurrent;
        public int Males { get; set; }
        public int Females { get; set; }
        public double FemalesPerMale => Males > 0 ? (double)Females / Males : double.PositiveInfinity;
        public string RatioText => Males > 0 ? "1:" + FemalesPerMale.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) : "no males";
        public double CoveredShare { get; set; }   // share of females fully covered (CI >= 1)
        public double MinCi { get; set; }

        /// <summary>The wind/bloom-overlap analysis of this arrangement, kept so the plan view and the
        /// bar-chart graph can show what it achieves without re-deriving it.</summary>
        public PollinationRun Run { get; set; }
    }

    /// <summary>Pollinizer arrangements worth comparing at a nursery, each laid out on the same tentative grid
    /// and scored by the same wind and overlap maths as the live pollination run.</summary>
    public static class PollinizerPatterns
    {
        public static string NameOf(PollinizerPreset preset, int n, int m, int period, int shift)
        {
            switch (preset)
            {
                case PollinizerPreset.AddToCurrent: return "Calculated: keep current pollinizers, add the missing ones";
                case PollinizerPreset.UpwindBorder: return "Calculated: upwind edge + best fill";
                case PollinizerPreset.Diagonal: return string.Format("Diagonal (1 in {0}, shifted {1} per row)", period, shift);
                case PollinizerPreset.NthInMthRow: return "Every " + Ordinal(n) + " tree in every " + Ordinal(m) + " row";
                default: return "Custom (the model as it is)";
            }
        }
        private static string Ordinal(int n) => n == 3 ? "3rd" : n == 2 ? "2nd" : n == 1 ? n.ToString() : n + "th";

        /// <summary>Every n-th tree in every m-th row of the detected grid.</summary>
        public static HashSet<int> NthInMthRow(PlantingGrid grid, int n, int m)
        {
            n = Math.Max(1, n); m = Math.Max(1, m);
            // Takes the middle residue rather than 0, which centres the pattern. For example, m=3
            // picks rows 1, 4, 7 and n=2 picks columns 1, 3, 5.
            return new HashSet<int>(grid.Cells.Where(c => Mod(c.Value.row, m) == m / 2 && Mod(c.Value.col, n) == n / 2).Select(c => c.Key));
        }

        /// <summary>The diagonal pattern: one pollinizer per 'period' along a direction that advances
        /// 'shift' trees' width every row (so in every period rows, each column is visited once).</summary>
        public static HashSet<int> Diagonal(PlantingGrid grid, int period, int shift)
        {
            period = Math.Max(1, period);
            // Example with period 3 and shift 1: row 0 takes columns 1 and 4, row 1 takes 2 and 5,
            // row 2 takes 0 and 3.
            return new HashSet<int>(grid.Cells.Where(c => Mod(c.Value.col - shift * c.Value.row - period / 2, period) == 0).Select(c => c.Key));
        }

        private static int Mod(int a, int m) => ((a % m) + m) % m;

        /// <summary>A copy of the plants with the dropped markers assigned to the given arrangement.</summary>
        public static List<PollinationPlant> WithMales(IReadOnlyList<PollinationPlant> plants, IEnumerable<int> gridIds,
            ISet<int> maleIds, Models.PlantSpeciesData receiver, Models.PlantSpeciesData male)
        {
            var grid = new HashSet<int>(gridIds);
            // Only grid trees get a new object with a reassigned species. Every other plant is
            // passed through as the same instance.
            return plants.Select(p => grid.Contains(p.Id)
                ? new PollinationPlant
                {
                    Id = p.Id, Label = p.Label, X = p.X, Y = p.Y, HeightM = p.HeightM, CrownRadiusM = p.CrownRadiusM,
                    MatureCrownAreaM2 = p.MatureCrownAreaM2, Species = maleIds.Contains(p.Id) ? male : receiver
                }
                : p).ToList();
        }

        public static PatternOutcome Evaluate(PollinizerPreset preset, string name, IReadOnlyList<PollinationPlant> plants,
            IReadOnlyCollection<int> gridIds, ISet<int> maleIds, Models.PlantSpeciesData receiver, Models.PlantSpeciesData male,
            Wind.WindClimate climate)
        {
            var model = WithMales(plants, gridIds, maleIds, receiver, male);
            var run = PollinationAnalyzer.Analyze(model, climate);
            var outcome = Summarize(preset, name, run, receiver.Id, maleIds);
            // ToDictionary throws on duplicate ids, and every grid id must be present in plants.
            var byId = plants.ToDictionary(p => p.Id);
            foreach (int id in gridIds)
            {
                // Compared against the unmodified plants, so Changes lists the conversions needed
                // from the current layout.
                bool isMale = string.Equals(byId[id].Species?.Id, male.Id, StringComparison.OrdinalIgnoreCase);
                bool wantMale = maleIds.Contains(id);
                if (isMale != wantMale) outcome.Changes.Add((id, wantMale));
            }
            return outcome;
        }

        public static PatternOutcome Summarize(PollinizerPreset preset, string name, PollinationRun run, string receiverId, ISet<int> maleIds)
        {
            var farms = run.Rows.Where(r => (r.Role == PollinationRole.Receiver || r.Role == PollinationRole.Both)
                && string.Equals(r.SpeciesId, receiverId, StringComparison.OrdinalIgnoreCase)).ToList();
            return new PatternOutcome
            {
                Preset = preset,
                Name = name,
                Run = run,
                MaleIds = new HashSet<int>(maleIds),
                Males = maleIds.Count,
                Females = farms.Count,
                CoveredShare = farms.Count == 0 ? 0 : (double)farms.Count(r => r.CoverageIndex >= 1.0) / farms.Count,
                MinCi = farms.DefaultIfEmpty().Min(r => r?.CoverageIndex ?? 0)
            };
        }

        /// <summary>Among arrangements that fit the per-pollinizer ratio, the one with the best coverage; then
        /// the fewer pollinizers, then the higher worst case, then the calculated arrangements.</summary>
        public static PatternOutcome MarkBest(List<PatternOutcome> outcomes, int gridTrees, double ratioLimit)
        {
            foreach (var o in outcomes) o.Best = false;
            if (outcomes.Count == 0) return null;
            // Allows 10% slack plus rounding. For example, 200 trees at a limit of 8 allows 25 *
            // 1.1 + 0.5 = 28 pollinizers.
            double allowed = gridTrees / Math.Max(1.0, ratioLimit) * 1.1 + 0.5;
            var usable = outcomes.Where(o => o.Males > 0 && o.Males <= allowed).ToList();
            // If nothing fits the limit, any arrangement with pollinizers may win. Zero-pollinizer
            // arrangements never do.
            if (usable.Count == 0) usable = outcomes.Where(o => o.Males > 0).ToList();
            if (usable.Count == 0) return null;
            // Coverage is rounded to whole percent, so tiny coverage gains don't outrank using
            // fewer pollinizers.
            var best = usable.OrderByDescending(o => Math.Round(o.CoveredShare * 100))
                             .ThenBy(o => o.Males)
                             .ThenByDescending(o => o.MinCi)
                             .ThenByDescending(o => o.Calculated).First();
            best.Best = true;
            return best;
        }

        /// <summary>The other ways to set the pollinizers at these plantings, using the same chosen tree varieties and the
        /// same wind and overlap maths as the live run.</summary>
        public static List<PatternOutcome> CompareAll(PollinationRun current, string receiverSpeciesId,
            RevitLandscapePlugin.Core.Models.PlantSpeciesData male, Wind.WindClimate climate,
            int n, int m, int period, int shift, double ratioLimit, bool fillToRecommended)
        {
            var plants = current.Plants;
            string noun = PollinationAnalyzer.PollinizerNoun(male);
            var receiver = plants.Select(p => p.Species).FirstOrDefault(s => string.Equals(s?.Id, receiverSpeciesId, StringComparison.OrdinalIgnoreCase));
            var results = new List<PatternOutcome>();
            if (receiver == null || male == null) return results;

            // The grid is fitted only to receiver and pollinizer trees; other plants stay as they
            // are.
            var gridPlants = plants.Where(p => string.Equals(p.Species?.Id, receiverSpeciesId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Species?.Id, male.Id, StringComparison.OrdinalIgnoreCase)).ToList();
            var gridIds = gridPlants.Select(p => p.Id).ToList();
            var grid = PlantingGrid.Detect(gridPlants);
            string note = string.Format("Grid: {0} rows at {1:0} deg, trees {2:0.#} m apart, rows {3:0.#} m apart.",
                grid.Rows, grid.RowAngleDeg, grid.TreeSpacingM, grid.RowSpacingM);
            var currentMales = new HashSet<int>(gridPlants.Where(p => string.Equals(p.Species?.Id, male.Id, StringComparison.OrdinalIgnoreCase)).Select(p => p.Id));
            var custom = Summarize(PollinizerPreset.Custom, NameOf(PollinizerPreset.Custom, n, m, period, shift), current, receiverSpeciesId, currentMales);

            // propose pollinizers from scratch on the board with none placed
            var upwindProposal = PollinationAnalyzer.ProposeMales(PollinationAnalyzer.Analyze(WithMales(plants, gridIds, new HashSet<int>(), receiver, male), climate),
                receiverSpeciesId, male, ratioLimit, upwindRow: true, fillToRecommended);
            var attempt = new HashSet<int>(upwindProposal.Proposals
                .Where(p => p.ConvertInstanceId.HasValue).Select(p => p.ConvertInstanceId.Value));
            var upwind = Evaluate(PollinizerPreset.UpwindBorder, NameOf(PollinizerPreset.UpwindBorder, n, m, period, shift), plants, gridIds, attempt, receiver, male, climate);
            // Word boundaries leave "female" untouched; $1 keeps the plural.
            upwind.Notes.AddRange(upwindProposal.Notes
                .Select(x => noun == "male" ? x : System.Text.RegularExpressions.Regex.Replace(x, @"\bmale(s?)\b", noun + "$1")));
            results.Add(upwind);

            // "keep current pollinizers, add the missing ones" - only when some pollinizers are placed
            if (currentMales.Count > 0)
            {
                var addProposal = PollinationAnalyzer.ProposeMales(current, receiverSpeciesId, male, ratioLimit, upwindRow: false, fillToRecommended);
                var add = new HashSet<int>(currentMales.Concat(addProposal.Proposals.Where(p => p.ConvertInstanceId.HasValue).Select(p => p.ConvertInstanceId.Value)));
                // Listed only when the proposal adds at least one tree.
                if (add.Count > currentMales.Count)
                    results.Add(Evaluate(PollinizerPreset.AddToCurrent, NameOf(PollinizerPreset.AddToCurrent, n, m, period, shift), plants, gridIds, add, receiver, male, climate));
            }

            var nth = Evaluate(PollinizerPreset.NthInMthRow, NameOf(PollinizerPreset.NthInMthRow, n, m, period, shift), plants, gridIds, NthInMthRow(grid, n, m), receiver, male, climate);
            nth.Notes.Add(note);
            results.Add(nth);
            var diag = Evaluate(PollinizerPreset.Diagonal, NameOf(PollinizerPreset.Diagonal, n, m, period, shift), plants, gridIds, Diagonal(grid, period, shift), receiver, male, climate);
            diag.Notes.Add(note);
            results.Add(diag);
            results.Add(custom);
            MarkBest(results, gridIds.Count, ratioLimit);
            // results[0] is always the upwind arrangement, since it is added first.
            if (!PollinationAnalyzer.IsMaleTree(male)) results[0].Notes.Add(male.CommonName + " is a pollinizer variety: converted trees still bear fruit (of that variety).");
            return results;
        }
    }
}
