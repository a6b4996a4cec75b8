using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Reporting
{
    /// <summary>Headless, deterministic placement for plan labels; nothing here
    /// draws. Same inputs → same layout.</summary>
    public static class PlanLabelLayout
    {
        /// <summary>Lay the fact text out. If enough labels fit without collisions at
        /// full size, every plant is labelled individually. Otherwise flagged plants
        /// are placed first, same-group clusters of at least MinBlockSize collapse to
        /// one BLOCK label near their centroid, and the remaining plants are labelled
        /// only where they fit cleanly.</summary>
        /// <param name="plants">Labelled plants; ids arrive in row-major placement order.</param>
        /// <param name="measure">Returns the rendered (width, height) of text at a font size.</param>
        public static List<PlanLabel> Layout(IReadOnlyList<PlanLabelPlant> plants,
                                             Func<string, double, (double W, double H)> measure,
                                             PlanLabelOptions options = null)
        {
            options = options ?? new PlanLabelOptions();
            double K = options.K;
            double fullFont = options.PlantFontPx * K;
            // The order is flagged first, then top to bottom, then left to right. This order alone
            // decides who claims contested space, so the layout is reproducible.
            var work = plants
                .Where(p => !string.IsNullOrEmpty(p.Label))
                .OrderByDescending(p => p.Flagged).ThenBy(p => p.Y).ThenBy(p => p.X).ToList();
            if (work.Count == 0) return new List<PlanLabel>();

            // The cell size has a floor of 32 so small fonts don't explode the number of cells per
            // box.
            var dots = new BoxIndex(Math.Max(32.0, fullFont * 3.0));
            // Every plant's dot is an obstacle, including plants without a label.
            foreach (var p in plants)
                dots.Add(new Box(p.X - p.DotRadius, p.Y - p.DotRadius, 2 * p.DotRadius, 2 * p.DotRadius), p.Id);

            // ---- Pass 1: strict only — no collisions with dots or other labels.
            // Overlaps are expected on a dense spec; the pass-2/3 rungs handle them. ----
            var placed = new BoxIndex(Math.Max(32.0, fullFont * 3.0));
            var fit = new Dictionary<int, PlanLabel>();
            foreach (var p in work)
            {
                var m = measure(p.Label, fullFont);
                var pl = Place(p, m.W, m.H, K, placed, dots, strictOnly: true);
                if (pl == null) continue;
                pl.Lines.Add(p.Label);
                pl.FontPx = fullFont;
                fit[p.Id] = pl;
                placed.Add(Bounds(pl), p.Id);
            }
            var list = new List<PlanLabel>();
            // Example: MinFitShare 0.8 with 50 labels needs 40 strict fits to keep pass 1.
            if (fit.Count >= options.MinFitShare * work.Count)
            {
                list.AddRange(fit.Values);
                // label the rest (the misfits) at their least-overlapping spot
                foreach (var p in work.Where(p => !fit.ContainsKey(p.Id)))
                {
                    var m = measure(p.Label, fullFont);
                    // Loose placement never returns null; misfits still get their
                    // least-overlapping spot.
                    var pl = Place(p, m.W, m.H, K, placed, dots, strictOnly: false);
                    pl.Lines.Add(p.Label);
                    pl.FontPx = fullFont;
                    placed.Add(Bounds(pl), p.Id);
                    list.Add(pl);
                }
                return list;
            }

            // ---- Pass 2: too few strict fits. Flagged plants go first, then every
            // same-group cluster big enough becomes one block label. ----
            placed = new BoxIndex(Math.Max(32.0, fullFont * 3.0));
            // Flagged plants are the fact table's reason for existing, so they get
            // first claim on the space; dots barely count against them here.
            var flagged = work.Where(p => p.Flagged).ToList();
            var flaggedFit = new List<(PlanLabelPlant p, PlanLabel l)>();
            var flaggedBoxes = new BoxIndex(Math.Max(32.0, fullFont * 3.0));
            foreach (var p in flagged)
            {
                var m = measure(p.Label, fullFont);
                // Flagged labels are collected in their own index so a rejected set leaves
                // `placed` empty. With dotWeight 0.0001, one dot overlap of 400 px² adds only
                // about 0.04, so dots rarely block a flagged label.
                var pl = Place(p, m.W, m.H, K, flaggedBoxes, dots, strictOnly: true, dotWeight: 0.0001);
                if (pl == null) continue;
                pl.Lines.Add(p.Label);
                pl.FontPx = fullFont;
                flaggedBoxes.Add(Bounds(pl), p.Id);
                flaggedFit.Add((p, pl));
            }
            // If too few flagged labels fit, all are dropped. Those flagged plants then compete as
            // ordinary singles in pass 3.
            bool keepFlagged = flagged.Count > 0
                && flaggedFit.Count >= options.MinFitShare * flagged.Count;
            if (keepFlagged)
            {
                foreach (var (p, pl) in flaggedFit)
                {
                    placed.Add(Bounds(pl), p.Id);
                    list.Add(pl);
                }
            }
            double blockFont = options.BlockFontPx * K;
            var skipSingles = new List<PlanLabelPlant>();
            // Clusters come from all plants, including unlabelled ones. Bigger clusters place
            // first and get first claim on space.
            foreach (var cluster in Clusters(plants).OrderByDescending(c => c.Count))
            {
                if (cluster.Count < options.MinBlockSize) { skipSingles.AddRange(cluster); continue; }
                var rep = cluster[0];
                var ids = cluster.Select(p => p.Id).OrderBy(i => i).ToList();
                var lines = new List<string>
                {
                    string.Format("{0} \u00d7{1}",
                        string.IsNullOrWhiteSpace(rep.GroupName) ? rep.Group : rep.GroupName,
                        cluster.Count)
                };
                // The id line is added only when the compact form does not contain "more".
                string compact = ReportAssembler.CompactIds(ids, 2);
                if (!compact.Contains("more")) lines.Add(compact);
                var sizes = lines.Select(l => measure(l, blockFont)).ToList();
                double bw = sizes.Max(s => s.W) + 8 * K;
                double bh = sizes.Sum(s => s.H) + 4 * K;
                double cx = cluster.Average(p => p.X), cy = cluster.Average(p => p.Y);
                // The block is anchored on the plant nearest the centroid rather than the centroid
                // itself, which can lie off every plant.
                var anchor = cluster.OrderBy(p => (p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy)).First();
                var best = (X: anchor.X - bw / 2, Y: anchor.Y - bh / 2);
                double bestO = double.MaxValue;
                foreach (var off in BlockOffsets(bw, bh))
                {
                    var box = Clamp(new Box(anchor.X - bw / 2 + off.X, anchor.Y - bh / 2 + off.Y, bw, bh), options.Bounds);
                    // Blocks score only against labels and blocks already placed, not dots. Each
                    // pixel of offset adds 0.001, so among equal overlaps the nearer spot wins.
                    double o = placed.Overlap(box, -1) + 0.001 * Math.Abs(off.X) + 0.001 * Math.Abs(off.Y);
                    if (o < bestO) { bestO = o; best = (box.X, box.Y); if (o < 0.5) break; }
                }
                var block = new PlanLabel
                {
                    Kind = PlanLabelKind.Block, Lines = lines,
                    FontPx = blockFont, X = best.X, Y = best.Y, W = bw, H = bh,
                    Count = cluster.Count
                };
                // Owner -1 is never skipped by Overlap, so blocks always count against later
                // labels.
                placed.Add(Bounds(block), -1);
                list.Add(block);
            }
            // ---- Pass 3: plants outside any cluster block get a label only where
            // strict placement succeeds. ----
            foreach (var p in skipSingles.Where(p => !string.IsNullOrEmpty(p.Label) && !(keepFlagged && p.Flagged)))
            {
                var m = measure(p.Label, fullFont);
                var pl = Place(p, m.W, m.H, K, placed, dots, strictOnly: true);
                if (pl == null) continue;
                pl.Lines.Add(p.Label);
                pl.FontPx = fullFont;
                placed.Add(Bounds(pl), p.Id);
                list.Add(pl);
            }
            return list;
        }

        /// <summary>
        /// The centre comes first, then 4 rings of 8 offsets, 33 in all. Horizontal steps of 0.6·w
        /// mean neighbouring horizontal candidates overlap.
        /// </summary>
        private static IEnumerable<(double X, double Y)> BlockOffsets(double w, double h)
        {
            yield return (0, 0);
            for (int ring = 1; ring <= 4; ring++)
            {
                yield return (0, ring * h); yield return (0, -ring * h);
                yield return (ring * w * 0.6, 0); yield return (-ring * w * 0.6, 0);
                yield return (ring * w * 0.6, ring * h); yield return (-ring * w * 0.6, -ring * h);
                yield return (ring * w * 0.6, -ring * h); yield return (-ring * w * 0.6, ring * h);
            }
        }

        private static Box Bounds(PlanLabel l) => new Box(l.X, l.Y, l.W, l.H);

        private static Box Clamp(Box box, (double X, double Y, double W, double H)? area)
        {
            if (area == null) return box;
            var a = area.Value;
            // Max is applied last, so a box wider or taller than the area is pinned to its left or
            // top edge. Example: area X 0, W 100, box W 120 at X 30 gives X 0.
            double x = Math.Max(a.X, Math.Min(box.X, a.X + a.W - box.W));
            double y = Math.Max(a.Y, Math.Min(box.Y, a.Y + a.H - box.H));
            return new Box(x, y, box.W, box.H);
        }

        /// <summary>Candidate spots are tried in priority order and the EARLIEST one
        /// that stays clear wins: centred on the dot's axis for large canopies, then
        /// ring by ring around the canopy. With strictOnly set, only collision-free
        /// placements are accepted (null otherwise).</summary>
        private static PlanLabel Place(PlanLabelPlant p, double w, double h, double k,
                                       BoxIndex placed, BoxIndex dots, bool strictOnly,
                                       double dotWeight = 1.0)
        {
            double cr = p.CanopyRadius;
            var cands = new List<(double X, double Y, int Ring)>();
            // large canopies: centred on the dot first, before any ring candidate
            if (cr >= 16 * k)
                for (int i = 0; i < 4; i++)
                    cands.Add((p.X - w / 2, p.Y + 5 * k + i * h * 0.9, 0));
            // Strict placement tries 2 rings (20 spots), loose tries 5.
            int maxRing = strictOnly ? 2 : 5;
            for (int ring = 0; ring < maxRing; ring++)
            {
                // Example: k 1, canopy 10, h 12 gives ring 0 d = 13 and diag 9.36, then ring 1 d =
                // 22.6.
                double d = Math.Max(cr, 4 * k) + 3 * k + ring * h * 0.8, diag = d * 0.72;
                cands.Add((p.X + d, p.Y - h - k, ring));
                cands.Add((p.X + d, p.Y + k * 0.5, ring));
                cands.Add((p.X - d - w, p.Y - h - k, ring));
                cands.Add((p.X - d - w, p.Y + k * 0.5, ring));
                cands.Add((p.X - w / 2, p.Y - d - h, ring));
                cands.Add((p.X - w / 2, p.Y + d, ring));
                cands.Add((p.X + diag, p.Y - diag - h, ring));
                cands.Add((p.X - diag - w, p.Y - diag - h, ring));
                cands.Add((p.X + diag, p.Y + diag, ring));
                cands.Add((p.X - diag - w, p.Y + diag, ring));
            }
            // The list is never empty because maxRing is at least 2. The first candidate always
            // replaces best, since bestScore starts at MaxValue.
            var best = cands[0];
            double bestScore = double.MaxValue;
            foreach (var c in cands)
            {
                var box = new Box(c.X, c.Y, w, h);
                // a GAP around the box so two printed labels never touch edges —
                // pixel-adjacency reads as one long word at plan view
                var gap = new Box(c.X - k, c.Y - k * 0.5, w + 2 * k, h + k);
                // The ring term only orders overlapping candidates in loose mode. A clear
                // candidate already breaks out above. Passing p.Id means the plant's own dot is
                // never an obstacle.
                double o = placed.Overlap(gap, -1) + dotWeight * dots.Overlap(box, p.Id) + c.Ring * 0.01;
                if (o < bestScore) { bestScore = o; best = c; if (o < 0.5) break; }
            }
            // Below 0.5 means no label or dot overlap at all, since each hit adds at least 1. Ring
            // penalties top out at 0.04, so they never push a clear spot over.
            if (strictOnly && bestScore >= 0.5) return null;
            var pl = new PlanLabel { Kind = PlanLabelKind.Plant, X = best.X, Y = best.Y, W = w, H = h };
            // leader when the settled label sits far from its own dot (and that
            // isn't the plain centred ring-0 placement)
            double ddx = best.X + w / 2 - p.X, ddy = best.Y + h / 2 - p.Y;
            // Example: k 1, canopy 10, h 12 draws a leader once the label centre is more than 29.2
            // from the dot.
            if (Math.Sqrt(ddx * ddx + ddy * ddy) > Math.Max(cr, 4 * k) + h * 1.6 &&
                !(cr >= 16 * k && best.Ring == 0))
            { pl.LeaderX = p.X; pl.LeaderY = p.Y; }
            return pl;
        }

        /// <summary>Split same-group plants into plant-blocks: union-find over plants
        /// closer than a link distance derived from the group's median neighbour
        /// spacings, grid-accelerated.</summary>
        internal static List<List<PlanLabelPlant>> Clusters(IReadOnlyList<PlanLabelPlant> plants)
        {
            var clusters = new List<List<PlanLabelPlant>>();
            // Grouping ignores case, and a null group joins the empty one.
            foreach (var g in plants.GroupBy(p => p.Group ?? string.Empty, StringComparer.OrdinalIgnoreCase))
            {
                var list = g.ToList();
                if (list.Count == 1) { clusters.Add(list); continue; }
                var dist = NeighbourDistances(list);
                double dx0 = Median(dist.Select(d => d.Dx));
                double dy0 = Median(dist.Select(d => d.Dy));
                // Example: dx0 10, dy0 14 gives link max(16, 17.5) = 17.5. The 1e-6 floor avoids
                // dividing by zero when all plants coincide.
                double link = Math.Max(1e-6, Math.Max(dx0 * 1.6, dy0 * 1.25));

                var parent = Enumerable.Range(0, list.Count).ToArray();
                // This uses path halving, so repeated finds stay short.
                int Find(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }

                var grid = new Dictionary<(long, long), List<int>>();
                for (int i = 0; i < list.Count; i++)
                {
                    // Cells are link-sized, so any pair within link lies in adjacent cells and a
                    // 3×3 scan finds it.
                    var key = ((long)Math.Floor(list[i].X / link), (long)Math.Floor(list[i].Y / link));
                    if (!grid.TryGetValue(key, out var bucket)) grid[key] = bucket = new List<int>();
                    bucket.Add(i);
                }
                for (int i = 0; i < list.Count; i++)
                {
                    var key = ((long)Math.Floor(list[i].X / link), (long)Math.Floor(list[i].Y / link));
                    for (long gx = key.Item1 - 1; gx <= key.Item1 + 1; gx++)
                        for (long gy = key.Item2 - 1; gy <= key.Item2 + 1; gy++)
                        {
                            if (!grid.TryGetValue((gx, gy), out var bucket)) continue;
                            foreach (var j in bucket)
                            {
                                // Each pair is tested once.
                                if (j <= i) continue;
                                double dx = list[i].X - list[j].X, dy = list[i].Y - list[j].Y;
                                if (dx * dx + dy * dy > link * link) continue;
                                parent[Find(i)] = Find(j);
                            }
                        }
                }
                clusters.AddRange(list.Select((_, i) => new { i, root = Find(i) })
                    .GroupBy(x => x.root, x => list[x.i])
                    .Select(grp => grp.ToList()));
            }
            return clusters;

            double Median(IEnumerable<double> values)
            {
                var sorted = values.Where(v => !double.IsNaN(v)).OrderBy(v => v).ToList();
                if (sorted.Count == 0) return 0;
                // An even count takes the upper middle value. NaNs are dropped, and an empty set
                // gives 0.
                return sorted[sorted.Count / 2];
            }
        }

        // Per plant: the nearest-neighbour distance and the nearest distance to a
        // neighbour lying across that direction, so a row pitch and a column pitch
        // both show. Grid-accelerated: rings widen until a candidate shows up, then
        // two more rings are scanned — no full distance matrix.
        private static List<(double Dx, double Dy)> NeighbourDistances(List<PlanLabelPlant> list)
        {
            double minX = list.Min(p => p.X), maxX = list.Max(p => p.X);
            double minY = list.Min(p => p.Y), maxY = list.Max(p => p.Y);
            // The floor of 1 keeps the cell size positive when plants lie on one line. Example: a
            // 100×100 extent with 25 plants gives a cell of 40.
            double area = Math.Max(1, (maxX - minX) * (maxY - minY));
            double cellSize = Math.Max(1, Math.Sqrt(area / list.Count) * 2);

            var grid = new Dictionary<(long, long), List<int>>();
            for (int i = 0; i < list.Count; i++)
            {
                var key = ((long)Math.Floor(list[i].X / cellSize), (long)Math.Floor(list[i].Y / cellSize));
                if (!grid.TryGetValue(key, out var bucket)) grid[key] = bucket = new List<int>();
                bucket.Add(i);
            }
            // This is enough rings to reach every plant from any cell.
            int maxRing = (int)Math.Ceiling(Math.Max(maxX - minX, maxY - minY) / cellSize) + 1;
            List<(double Dx, double Dy)> result = new List<(double, double)>(list.Count);
            var cand = new List<(double Dist, double Dx, double Dy)>();
            for (int i = 0; i < list.Count; i++)
            {
                var key = ((long)Math.Floor(list[i].X / cellSize), (long)Math.Floor(list[i].Y / cellSize));
                cand.Clear();
                double found = double.MaxValue;
                int limit = maxRing;
                for (int ring = 0; ring <= Math.Min(limit, maxRing); ring++)
                {
                    for (long gx = key.Item1 - ring; gx <= key.Item1 + ring; gx++)
                        for (long gy = key.Item2 - ring; gy <= key.Item2 + ring; gy++)
                        {
                            // Only the shell cells of this ring are visited; inner rings were
                            // already scanned.
                            if (Math.Max(Math.Abs(gx - key.Item1), Math.Abs(gy - key.Item2)) != ring) continue;
                            if (!grid.TryGetValue((gx, gy), out var bucket)) continue;
                            foreach (var j in bucket)
                            {
                                if (j == i) continue;
                                double dX = list[j].X - list[i].X, dY = list[j].Y - list[i].Y;
                                double dist = Math.Sqrt(dX * dX + dY * dY);
                                cand.Add((dist, dX, dY));
                                if (dist < found) found = dist;
                            }
                        }
                    // once a candidate lies within this ring, two more rings are enough
                    if (limit == maxRing && found <= ring * cellSize) limit = ring + 2;
                }
                // A plant with no neighbour gives a 0 nearest distance and a NaN cross distance,
                // which Median ignores.
                if (cand.Count == 0) { result.Add((0, double.NaN)); continue; }
                var nearest = cand.OrderBy(n => n.Dist).First();
                // The cross neighbour must lie more than about 45° off the nearest direction.
                // Coincident plants (distance 0) are excluded.
                double dx = cand.Where(n => n.Dist > 0 && Math.Abs((n.Dx * nearest.Dx + n.Dy * nearest.Dy) / (n.Dist * Math.Max(nearest.Dist, 1e-9))) < 0.7072)
                                .Min(n => (double?)n.Dist) ?? double.NaN;
                result.Add((nearest.Dist, dx));
            }
            return result;
        }

        /// <summary>Small box index with box→owner filtering: any number of placed
        /// label boxes, query = overlap area SUMMED over distinct placed boxes.</summary>
        private sealed class BoxIndex
        {
            private readonly double _cell;
            private readonly Dictionary<(long, long), List<int>> _cells = new Dictionary<(long, long), List<int>>();
            private readonly List<(Box Box, int Owner)> _boxes = new List<(Box, int)>();
            public BoxIndex(double cell) { _cell = cell; }

            public void Add(Box box, int owner)
            {
                int idx = _boxes.Count;
                _boxes.Add((box, owner));
                foreach (var k in Keys(box))
                {
                    if (!_cells.TryGetValue(k, out var list)) _cells[k] = list = new List<int>();
                    list.Add(idx);
                }
            }

            /// <summary>Summed overlap area with every placed box except those owned by
            /// <paramref name="skipOwner"/> (pass -1 to count everything).</summary>
            public double Overlap(Box box, int skipOwner)
            {
                // A box spanning several cells is counted once per placed box.
                var seen = new HashSet<int>();
                double total = 0;
                foreach (var k in Keys(box))
                    if (_cells.TryGetValue(k, out var list))
                        foreach (var i in list)
                            if (!seen.Add(i)) continue;
                            else
                            {
                                var other = _boxes[i];
                                // skipOwner >= 0 keeps a query for -1 from skipping every block.
                                if (other.Owner == skipOwner && skipOwner >= 0) continue;
                                double ix = Math.Min(box.X + box.W, other.Box.X + other.Box.W) - Math.Max(box.X, other.Box.X);
                                double iy = Math.Min(box.Y + box.H, other.Box.Y + other.Box.H) - Math.Max(box.Y, other.Box.Y);
                                // The +1 makes any real intersection score at least 1, so a total
                                // below 0.5 means "touches nothing". Edge contact (ix or iy
                                // exactly 0) is not counted.
                                if (ix > 0 && iy > 0) total += ix * iy + 1;
                            }
                return total;
            }

            private IEnumerable<(long, long)> Keys(Box box)
            {
                // The far edge is inclusive, so a box ending exactly on a cell line also registers
                // in the next cell.
                long x0 = (long)Math.Floor(box.X / _cell), x1 = (long)Math.Floor((box.X + box.W) / _cell);
                long y0 = (long)Math.Floor(box.Y / _cell), y1 = (long)Math.Floor((box.Y + box.H) / _cell);
                for (long x = x0; x <= x1; x++) for (long y = y0; y <= y1; y++) yield return (x, y);
            }
        }

        private readonly struct Box
        {
            public readonly double X, Y, W, H;
            public Box(double x, double y, double w, double h) { X = x; Y = y; W = w; H = h; }
        }
    }
}
