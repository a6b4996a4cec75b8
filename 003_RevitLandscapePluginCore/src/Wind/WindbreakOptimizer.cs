using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Wind
{
    /// <summary>
    /// Mitigation search: candidate windbreak lines upwind of the at-risk trees, each a continuous
    /// row of the chosen species at its grown height, scored by a counterfactual re-run of the
    /// wind risk analysis.
    /// </summary>
    public static class WindbreakOptimizer
    {
        /// <summary>Synthetic tree ids for a hedge row are negative so they can never collide with a
        /// real project tree in the candidate set.</summary>
        public const int HedgeIdBase = -1000000;

        /// <summary>
        /// Rank screens. <paramref name="trees"/> are the protected scope; a screen only counts as
        /// mitigation if, with it in place, a previously at-risk tree drops to a lower class.
        /// </summary>
        public static List<WindbreakOption> Optimize(
            IReadOnlyList<WindTree> trees, IReadOnlyList<WindBarrier> otherBarriers,
            WindClimate climate, WindRiskRun before,
            WindbreakSearch search, WindRiskOptions? options = null)
        {
            // A missing options object falls back to the defaults; empty trees or species give an
            // empty result.
            options = options ?? new WindRiskOptions();
            var results = new List<WindbreakOption>();
            if (trees.Count == 0 || search.Species.Count == 0) return results;

            // At-risk targets: only red/orange trees can be removed by shielding, so they define where
            // a screen is worth building and the total the options are graded on.
            var beforeClass = before.Rows.ToDictionary(r => r.Id, r => r.Class);
            // Relies on the enum order: every class at or above Orange counts as at risk, and a
            // lower value is a safer class.
            var atRisk = before.Rows.Where(r => r.Class >= WindRiskClass.Orange).ToList();
            if (atRisk.Count == 0) return results;

            var byId = trees.ToDictionary(t => t.Id);
            // Sectors are ranked by how many at-risk trees have them as worst sector, ties by
            // climate frequency. At least one is always kept, so sectors[0] exists once atRisk is
            // non-empty.
            var sectors = atRisk
                .GroupBy(r => r.WorstSector)
                .OrderByDescending(g => g.Count())
                .ThenByDescending(g => climate.SectorFrequency[g.Key])
                .Select(g => g.Key)
                .Take(Math.Max(1, search.Sectors))
                .ToList();

            // Candidate lines: per wind sector, a line placed upwind of the at-risk trees sitting in
            // that sector, beyond the upwind-most crown of all trees plus the set-back. Its extent
            // along the line spans those trees, padded by the tallest one's height.
            var candidateLines = new List<(int Sector, PointXY A, PointXY B)>();
            // Only the leading sector's tag is used here, so the other ranked sectors produce no
            // lines of their own.
            if (search.AllowedLine != null && search.AllowedLine.Count >= 2)
            {
                // Restricted to an allowed polyline (e.g. a property boundary): consecutive points
                // form segments, each split into ≤ MaxLengthM windows. All of them are tagged with
                // the leading sector.
                for (int s = 1; s < search.AllowedLine.Count; s++)
                    foreach (var w in Windows(search.AllowedLine[s - 1], search.AllowedLine[s],
                        search.MaxLengthM, search.PositionsPerEdge))
                        candidateLines.Add((sectors[0], w.A, w.B));
            }
            else foreach (var sector in sectors)
            {
                double ux, uy;
                (ux, uy) = ShelterField.Upwind(sector);

                var atRiskInSector = atRisk.Where(r => r.WorstSector == sector).Select(r => byId[r.Id]).ToList();
                // The line sits beyond the furthest upwind crown edge of any tree, not only of the
                // at-risk trees, so it never cuts through a crown.
                var edge = trees.Max(t => t.X * ux + t.Y * uy + t.CrownWidth / 2.0) + search.SetbackM;

                // Along-line extent from the at-risk trees in this sector, padded by the tallest height.
                double loAlong = Math.Max(2.0, atRiskInSector.Max(t => t.Height));
                // atRiskInSector is never empty, because each sector came from grouping the
                // at-risk rows. lo and hi are cross-wind coordinates.
                double lo = atRiskInSector.Min(t => t.X * uy - t.Y * ux) - loAlong;
                double hi = atRiskInSector.Max(t => t.X * uy - t.Y * ux) + loAlong;

                foreach (var w in Windows(Point(edge, lo), Point(edge, hi), search.MaxLengthM, search.PositionsPerEdge))
                    candidateLines.Add((sector, w.A, w.B));

                // Maps (along-wind, cross-wind) back to plan. With ux=0, uy=1, Point(e, c) gives
                // (c, e), and a tree's cross-wind value is its X.
                PointXY Point(double along, double across) =>
                    new PointXY(along * ux + across * uy, along * uy - across * ux);
            }

            // A candidate must lie inside one allowed area: split each line at the polygon
            // boundary and keep the longest inside piece. Pieces shorter than 2 m are dropped.
            if (search.AllowedAreas != null && search.AllowedAreas.Count > 0)
            {
                candidateLines = candidateLines
                    .Select(l =>
                    {
                        var best = search.AllowedAreas
                            .SelectMany(a => Clip(a, l.A, l.B))
                            .OrderByDescending(p => Dist(p.A, p.B))
                            .FirstOrDefault();
                        // The longest piece across all allowed areas wins, even when pieces from
                        // different areas tie.
                        return (l.Sector, A: best.A, B: best.B);
                    })
                    .Where(l => Dist(l.A, l.B) >= 2.0)
                    .ToList();
            }

            // Every species is tried on every line, so one line can appear several times in the
            // results with different species.
            foreach (var species in search.Species.Where(s => s != null))
            {
                var grown = GrowthModel.Compute(species, search.AgeYears);
                var h = Math.Max(grown.TrunkHeightM, grown.FoliageHeightM);
                if (h <= 0.2) continue; // planting on the day it is modelled blocks nothing
                var resolved = WindRiskAnalyzer.Resolve(species, grown);
                // The spacing never drops below 0.3 m. For example, a 2 m foliage width × factor
                // 0.8 gives 1.6 m.
                var spacing = Math.Max(0.3, grown.FoliageWidthM * search.SpacingFactor);

                foreach (var (sector, A, B) in candidateLines)
                {
                    var contour = new List<PointXY> { A, B };
                    var layout = HedgeRowLayout.Compute(
                        contour, spacing, 1, 1, false, 0, 0, HedgeFitMode.FitEvenly, 600);
                    // A window too short to hold two plants is not a row.
                    if (layout.Points.Count < 2) continue;

                    var plants = layout.Points.Select(p => new PointXY(p.X, p.Y)).ToList();
                    var option = new WindbreakOption
                    {
                        Sector = sector,
                        Species = species,
                        AgeYears = search.AgeYears,
                        HeightM = h,
                        Porosity = resolved.Porosity,
                        SpacingM = spacing,
                        Path = contour,
                        Plants = plants,
                    };
                    Evaluate(option, trees, otherBarriers, climate, beforeClass, options);
                    if (option.AtRiskRemoved > 0) results.Add(option);
                }
            }

            // Rank order is at-risk trees removed, then reds removed, then fewest worsened, then
            // shortest length.
            var ranked = results
                .OrderByDescending(o => o.AtRiskRemoved)
                .ThenByDescending(o => o.RedBefore - o.RedAfter)
                .ThenBy(o => o.Worsened)       // a screen must not buy reds with oranges
                .ThenBy(o => o.LengthM)        // and the shortest/cheapest of equal effect wins
                .Take(Math.Max(1, search.Top))
                .ToList();
            // Ranks are 1-based in final order.
            for (int i = 0; i < ranked.Count; i++) ranked[i].Rank = i + 1;
            return ranked;
        }

        /// <summary>The option's plants as synthetic trees, for the counterfactual run.</summary>
        public static List<WindTree> HedgeTrees(WindbreakOption option) =>
            option.Plants.Select((p, i) => new WindTree
            {
                Id = HedgeIdBase - i,
                Label = "windbreak",
                X = p.X,
                Y = p.Y,
                AgeYears = option.AgeYears,
                Species = option.Species,
                State = GrowthModel.Compute(option.Species, option.AgeYears),
            }).ToList();

        /// <summary>
        /// Re-run the analysis with a candidate screen in place and score it. Only trees near enough
        /// to matter are re-simulated (within 30·H of the screen plus their crown radius).
        /// </summary>
        private static void Evaluate(
            WindbreakOption option, IReadOnlyList<WindTree> trees, IReadOnlyList<WindBarrier> others,
            WindClimate climate, Dictionary<int, WindRiskClass> before, WindRiskOptions options)
        {
            var hedge = HedgeTrees(option);
            // For example, H = 4 m gives a reach of 122 m, plus each tree's crown radius.
            var reach = 30.0 * option.HeightM + 2.0; // beyond this, no shading is even simulated
            var nearby = trees.Where(t => DistanceToPath(option.Path, t.X, t.Y) <=
                reach + t.CrownWidth / 2.0).ToList();

            var affectedIds = new HashSet<int>(nearby.Select(t => t.Id));
            // Re-run trees go in as subjects and are left out of the barrier list. Every other
            // tree and each hedge plant enters as a fixed barrier.
            var combined = (others ?? new List<WindBarrier>())
                .Concat(trees.Where(t => !affectedIds.Contains(t.Id)).Concat(hedge)
                    .Select(t =>
                    {
                        var resolved = WindRiskAnalyzer.Resolve(t.Species, t.State);
                        return WindBarrier.Tree(t.Id, t.X, t.Y, t.CrownWidth / 2.0, t.Height,
                            resolved.Porosity, resolved.PorosityLeafOff, resolved.LeafOffMonths);
                    }))
                .ToList();

            var after = WindRiskAnalyzer.Analyze(nearby, combined, climate, options);
            // Starts from the before classes so trees that were not re-run keep them, and the
            // counts cover the whole project.
            var beforeMap = new Dictionary<int, WindRiskClass>(before);
            foreach (var row in after.Rows) beforeMap[row.Id] = row.Class;
            option.ClassesAfter = beforeMap;
            option.RedBefore = before.Values.Count(c => c == WindRiskClass.Red);
            option.OrangeBefore = before.Values.Count(c => c == WindRiskClass.Orange);
            option.RedAfter = beforeMap.Values.Count(c => c == WindRiskClass.Red);
            option.OrangeAfter = beforeMap.Values.Count(c => c == WindRiskClass.Orange);
            // Every re-run tree id must already be a key in the before map, or this lookup throws.
            option.Improved = beforeMap.Count(kv => kv.Value < before[kv.Key]);
            option.Worsened = beforeMap.Count(kv => kv.Value > before[kv.Key]);
        }

        /// <summary>
        /// Splits a → b into <paramref name="count"/> windows of length maxLength, spread evenly from
        /// end to end (a single window is centred). A segment no longer than maxLength stays whole.
        /// </summary>
        private static IEnumerable<(PointXY A, PointXY B)> Windows(
            PointXY a, PointXY b, double maxLength, int count)
        {
            var length = Dist(a, b);
            // A non-positive maxLength also returns the segment whole.
            if (length <= maxLength || maxLength <= 0)
            {
                yield return (a, b);
                yield break;
            }
            count = Math.Max(1, count);
            for (int i = 0; i < count; i++)
            {
                // For example, length 100, max 40, count 3 gives t0 = 0, 0.3, 0.6, so the windows
                // are 0–40, 30–70 and 60–100 with overlap. With count 1 the window is 30–70.
                var t0 = count == 1 ? (length - maxLength) / 2 / length
                    : (length - maxLength) * i / (count - 1) / length;
                var t1 = t0 + maxLength / length;
                yield return (Lerp(a, b, t0), Lerp(a, b, t1));
            }
        }

        /// <summary>Splits segment a→b at every intersection with the polygon boundary and returns
        /// the pieces whose midpoint lies inside the polygon.</summary>
        public static List<(PointXY A, PointXY B)> Clip(IReadOnlyList<PointXY> polygon, PointXY a, PointXY b)
        {
            var ts = new List<double> { 0.0, 1.0 };
            int n = polygon.Count;
            for (int i = 0; i < n; i++)
            {
                var p = polygon[i];
                var q = polygon[(i + 1) % n];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double ex = q.X - p.X, ey = q.Y - p.Y;
                double denom = dx * ey - dy * ex;
                // Edges parallel to the segment are skipped.
                if (Math.Abs(denom) < 1e-12) continue;
                double t = ((p.X - a.X) * ey - (p.Y - a.Y) * ex) / denom;
                double u = ((p.X - a.X) * dy - (p.Y - a.Y) * dx) / denom;
                // t is the position along a→b and u along the polygon edge. The endpoints 0 and 1
                // are already in the list.
                if (t > 0 && t < 1 && u >= 0 && u <= 1) ts.Add(t);
            }
            ts.Sort();
            var pieces = new List<(PointXY A, PointXY B)>();
            for (int i = 1; i < ts.Count; i++)
            {
                // Drops zero-length pieces from a crossing counted twice at a shared vertex.
                if (ts[i] - ts[i - 1] < 1e-9) continue;
                var mid = Lerp(a, b, (ts[i] + ts[i - 1]) / 2);
                if (PolygonGeometry.Contains(polygon, mid.X, mid.Y))
                    pieces.Add((Lerp(a, b, ts[i - 1]), Lerp(a, b, ts[i])));
            }
            return pieces;
        }

        /// <summary>Shortest distance from a point to any segment of a polyline.</summary>
        public static double DistanceToPath(IReadOnlyList<PointXY> path, double x, double y)
        {
            // A path with fewer than two points returns double.MaxValue.
            double best = double.MaxValue;
            for (int i = 1; i < path.Count; i++)
            {
                var a = path[i - 1];
                var b = path[i];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double len2 = dx * dx + dy * dy;
                // A zero-length segment measures to its start point.
                double t = len2 < 1e-12 ? 0
                    : Math.Max(0, Math.Min(1, ((x - a.X) * dx + (y - a.Y) * dy) / len2));
                double cx = a.X + t * dx - x, cy = a.Y + t * dy - y;
                best = Math.Min(best, Math.Sqrt(cx * cx + cy * cy));
            }
            return best;
        }

        private static PointXY Lerp(PointXY a, PointXY b, double t) =>
            new PointXY(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

        private static double Dist(PointXY a, PointXY b) =>
            Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
    }
}
