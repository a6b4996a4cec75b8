/*
 * Builds the frames of a plan-view animation of plants growing over a list of years. For each
 * year, every plant that is already planted is sized with GrowthModel, checked for overlaps with
 * Conflicts when collisions are on, measured for canopy cover with CanopyCover, and drawn into a
 * PlanScene with its obstacles, legend, chart and notes. The view bounds are fitted once and
 * copied into every frame, so the view does not move between frames. State carried across years
 * makes each conflict reported only in the first year it appears, and keeps a plant red from that
 * year on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;

namespace RevitLandscapePlugin.Core.Animation
{
    public static class GrowthAnimation
    {
        /// <summary>
        /// Red marks plants in conflict; crowns are otherwise Green with a Dark outline.
        /// </summary>
        private static readonly Rgb Red = Rgb.Hex("#c5221f");
        private static readonly Rgb Green = Rgb.Hex("#6aa84f");
        private static readonly Rgb Dark = new Rgb(40, 70, 40);

        /// <summary>
        /// Collisions is off by default. Tolerance, in metres, is subtracted from each overlap
        /// threshold, so an overlap smaller than it is not reported.
        /// </summary>
        public sealed class Options
        {
            public bool Collisions { get; set; }
            public bool ShowRoots { get; set; } = true;
            public double Tolerance { get; set; } = 0.05;          // m
            public bool CanopyChart { get; set; } = true;
        }

        public static List<AnimationFrame> Frames(
            IReadOnlyList<GrowthPlant> plants,
            IReadOnlyList<GrowthObstacle> obstacles,
            IReadOnlyList<List<PointXY>> siteOutlines,
            IReadOnlyList<double> years,
            Options options = null,
            IProgress<AnimationProgress> progress = null,
            System.Threading.CancellationToken cancel = default(System.Threading.CancellationToken))
        {
            options = options ?? new Options();
            obstacles = obstacles ?? new List<GrowthObstacle>();
            var frames = new List<AnimationFrame>();
            // With no plants or no years there are no frames and no progress reports.
            if (plants.Count == 0 || years.Count == 0) { return frames; }

            // Bounds come from each plant's size at the largest year, with age clamped at 0. The
            // root radius counts only when roots are drawn. Obstacle and outline points are added
            // with zero radius.
            double lastYear = years.Max();
            var stable = new PlanScene();
            stable.FitBounds(
                plants.Select(p =>
                {
                    var last = GrowthModel.Compute(p.Species, Math.Max(0.0, p.AgeAtStart + lastYear));
                    return (p.X, p.Y, R: Math.Max(last.FoliageWidthM / 2.0, options.ShowRoots ? last.RootRadiusM : 0.0));
                })
                .Concat(obstacles.SelectMany(o => o.Points.Select(pt => (pt.X, pt.Y, 0.0))))
                .Concat((siteOutlines ?? new List<List<PointXY>>()).SelectMany(o => o.Select(pt => (pt.X, pt.Y, 0.0)))), 3.0);

            // seenConflicts holds conflict keys across all years, conflictYear maps a plant id to
            // its first conflict year, and cover keeps one percentage per year processed so far.
            var conflicts = new List<GrowthConflict>();
            var seenConflicts = new HashSet<string>();
            var conflictYear = new Dictionary<int, int>();
            var cover = new List<double>();
            // A null site makes CanopyCover sample the fitted bounds instead of the outlines.
            IReadOnlyList<List<PointXY>> site = siteOutlines != null && siteOutlines.Count > 0 ? siteOutlines : null;

            for (int yi = 0; yi < years.Count; yi++)
            {
                // Cancellation is checked once per year, before that year's frame is built.
                cancel.ThrowIfCancellationRequested();
                double year = years[yi];

                // State of each plant in this year; a sapling appears in the year it is planted.
                var sized = plants.Where(p => p.AgeAtStart + year >= 0.0)
                    .Select(p =>
                    {
                        // Radii are floored at 0.1 so a new sapling still shows and grid cell
                        // sizes stay positive.
                        var s = GrowthModel.Compute(p.Species, p.AgeAtStart + year);
                        return (Plant: p, Crown: Math.Max(0.1, s.FoliageWidthM / 2.0),
                            Root: Math.Max(0.1, s.RootRadiusM));
                    }).ToList();

                if (options.Collisions)
                {
                    foreach (var c in Conflicts(sized, obstacles, options.Tolerance))
                    {
                        if (!seenConflicts.Add(c.Key)) { continue; }       // report each pair once
                        // Math.Round rounds halves to even, so year 2.5 is reported as 2 and year
                        // 3.5 as 4.
                        c.Year = (int)Math.Round(year);
                        c.Text = c.Text.Replace("{Y}", "Year " + c.Year.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        conflicts.Add(c);
                        foreach (int id in c.PlantIds)
                        {
                            // Only the first year is kept for each plant, so later conflicts do
                            // not change when it turned red.
                            if (!conflictYear.ContainsKey(id)) { conflictYear[id] = c.Year; }
                        }
                    }
                }
                // Cover uses crowns only; roots never count toward it.
                cover.Add(CanopyCover(sized.Select(s => (s.Plant.X, s.Plant.Y, s.Crown)).ToList(), site, stable));

                // The frame.
                var f = new PlanScene();
                f.CopyBounds(stable);
                f.SiteOutlines = siteOutlines != null ? siteOutlines.ToList() : new List<List<PointXY>>();
                foreach (var o in obstacles)
                {
                    // Closed building or foundation outlines are drawn as buildings. Every other
                    // obstacle becomes a stroked shape with no fill, blue for pipes and grey
                    // otherwise.
                    if (o.Closed && (o.Kind == "building" || o.Kind == "foundation")) { f.Buildings.Add(o.Points); continue; }
                    f.Shapes.Add(new SceneShape { Points = o.Points, Closed = o.Closed, Fill = null,
                        Stroke = o.Kind == "pipe" ? new Rgb(30, 111, 217) : new Rgb(90, 90, 90), StrokeWidth = 3.0 });
                }
                foreach (var s in sized)
                {
                    // conflictYear holds conflicts from this and all earlier years, so a plant
                    // stays red in every later frame.
                    bool hit = conflictYear.ContainsKey(s.Plant.Id);
                    f.Crowns.Add(new SceneCrown
                    {
                        X = s.Plant.X, Y = s.Plant.Y, Radius = s.Crown,
                        Fill = hit ? Red : Green, FillAlpha = 0.7,
                        Outline = hit ? Red : Dark, OutlineWidth = hit ? 2 : 1,
                        OuterDashedRadius = options.ShowRoots ? s.Root : (double?)null
                    });
                }
                f.LegendTitle = options.Collisions ? "Growth and collisions" : "Growth";
                f.Legend.Add(new SceneLegendItem(Green, "Crown"));
                if (options.ShowRoots) { f.Legend.Add(new SceneLegendItem(new Rgb(121, 85, 72), "Roots (dashed)")); }  // brownish
                if (options.Collisions) { f.Legend.Add(new SceneLegendItem(Red, "Colliding (from the first year)")); }
                // The chart receives a copy of the values so far, with Current pointing at this
                // year's value.
                if (options.CanopyChart) { f.Chart = new ChartInset { Title = "Canopy cover %", Values = cover.ToList(),
                    Current = cover.Count - 1, Color = new Rgb(46, 125, 50) }; }
                if (options.Collisions) { f.SideListTitle = "Collisions"; f.SideList = conflicts.Select(c => c.Text).ToList(); }
                // Only the final frame gets a summary note. It reports the earliest conflict year
                // and how many distinct plants were involved.
                if (yi == years.Count - 1)
                {
                    f.Note = options.Collisions
                        ? (conflicts.Count == 0
                            ? "No collision up to year " + ((int)year) + "."
                            : string.Format("{0} conflict(s); the first in year {1} ({2} plants).",
                                conflicts.Count, conflicts.Min(c => c.Year), conflictYear.Count))
                        : string.Format("Canopy cover {0:0} % in year {1}.", cover.Last(), (int)year);
                }

                frames.Add(new AnimationFrame { Time = year, Stamp = "Year " + year.ToString("0", System.Globalization.CultureInfo.InvariantCulture), Scene = f });
                // Progress counts frames from 1 up to years.Count.
                if (progress != null) { progress.Report(new AnimationProgress("Computing", yi + 1, years.Count)); }
            }

            // The final frame is held for 1.5 s.
            if (frames.Count > 0) { frames[frames.Count - 1].HoldSeconds = 1.5; }
            return frames;
        }

        /// <summary>All plant pairs and plant/obstacle pairs whose crowns or roots overlap.</summary>
        public static List<GrowthConflict> Conflicts(
            IReadOnlyList<(GrowthPlant Plant, double Crown, double Root)> sized,
            IReadOnlyList<GrowthObstacle> obstacles,
            double tolerance)
        {
            // Returns every overlap found in this one state, with no removal of duplicates. A key
            // is built from the plant ids, or from the id and the obstacle name, so the caller can
            // recognise the same conflict in other years. Text keeps a {Y} placeholder for the
            // caller to fill in.
            var result = new List<GrowthConflict>();
            if (sized.Count == 0) { return result; }

            // Grid on the largest crown or root diameter.
            double cell = Math.Max(1.0, sized.Max(s => Math.Max(s.Crown, s.Root)) * 2.0);
            // The cell is twice the largest radius, and at least 1. Two plants can only overlap if
            // they are at most that far apart, so they lie in neighbouring cells. For example, a
            // largest radius of 3 gives a cell of 6, and plants at x=5 and x=10 fall in cells 0
            // and 1.
            var grid = new Dictionary<(long, long), List<int>>();
            for (int i = 0; i < sized.Count; i++)
            {
                var key = ((long)Math.Floor(sized[i].Plant.X / cell), (long)Math.Floor(sized[i].Plant.Y / cell));
                List<int> list;
                if (!grid.TryGetValue(key, out list)) { grid[key] = list = new List<int>(); }
                list.Add(i);
            }

            for (int i = 0; i < sized.Count; i++)
            {
                var a = sized[i];
                long kx = (long)Math.Floor(a.Plant.X / cell), ky = (long)Math.Floor(a.Plant.Y / cell);
                for (long dx = kx - 1; dx <= kx + 1; dx++)
                for (long dy = ky - 1; dy <= ky + 1; dy++)
                {
                    List<int> cellList;
                    if (!grid.TryGetValue((dx, dy), out cellList)) { continue; }
                    foreach (int j in cellList)
                    {
                        // Skipping j <= i also skips a plant paired with itself.
                        if (j <= i) { continue; }                       // each pair once
                        var b = sized[j];
                        double d = Math.Sqrt((a.Plant.X - b.Plant.X) * (a.Plant.X - b.Plant.X)
                                           + (a.Plant.Y - b.Plant.Y) * (a.Plant.Y - b.Plant.Y));
                        // The ids are ordered so the key and the text are the same whichever plant
                        // comes first in the list.
                        var p1 = a.Plant.Id < b.Plant.Id ? a.Plant : b.Plant;
                        var p2 = a.Plant.Id < b.Plant.Id ? b.Plant : a.Plant;
                        // For crowns of 2 and 1.5 with a tolerance of 0.05, a conflict needs d <
                        // 3.45.
                        if (d < (a.Crown + b.Crown) - tolerance)
                        {
                            result.Add(new GrowthConflict { Key = "crown:" + p1.Id + ":" + p2.Id,
                                Text = "{Y} - " + p1.Label + " and " + p2.Label + ": crowns touch" });
                            result[result.Count - 1].PlantIds.Add(p1.Id);
                            result[result.Count - 1].PlantIds.Add(p2.Id);
                        }
                        if (d < (a.Root + b.Root) - tolerance)
                        {
                            result.Add(new GrowthConflict { Key = "root:" + p1.Id + ":" + p2.Id,
                                Text = "{Y} - " + p1.Label + " and " + p2.Label + ": roots overlap" });
                            result[result.Count - 1].PlantIds.Add(p1.Id);
                            result[result.Count - 1].PlantIds.Add(p2.Id);
                        }
                    }
                }

                // Obstacles are tested against every plant directly, without the grid.
                foreach (var o in obstacles)
                {
                    // An obstacle with fewer than two points has no segment and is ignored.
                    if (o.Points.Count < 2) { continue; }
                    bool inside = false;
                    if (o.Closed && o.Points.Count >= 3)
                    {
                        // A plant inside a closed polygon gets distance 0, so any crown or root
                        // larger than the tolerance hits it.
                        inside = PolygonGeometry.Contains(o.Points, a.Plant.X, a.Plant.Y);
                    }
                    double dist = inside ? 0.0 : DistanceTo(o, a.Plant.X, a.Plant.Y);
                    if (o.HitByCrowns && dist < a.Crown - tolerance)
                    {
                        result.Add(new GrowthConflict { Key = "crown:" + a.Plant.Id + ":" + o.Name,
                            Text = "{Y} - " + a.Plant.Label + " crown reaches " + o.Kind + " " + o.Name });
                        result[result.Count - 1].PlantIds.Add(a.Plant.Id);
                    }
                    // Roots are never reported against buildings.
                    if (o.HitByRoots && o.Kind != "building" && dist < a.Root - tolerance)
                    {
                        result.Add(new GrowthConflict { Key = "root:" + a.Plant.Id + ":" + o.Name,
                            Text = "{Y} - " + a.Plant.Label + " roots reach " + o.Kind + " " + o.Name });
                        result[result.Count - 1].PlantIds.Add(a.Plant.Id);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the shortest distance from the point to the obstacle's segments. A closed
        /// obstacle includes the segment from the last point back to the first, through the modulo.
        /// A zero-length segment is measured to its start point. For segment (0,0)-(4,0) and point
        /// (6,3), t is clamped from 1.5 to 1, giving a distance of 3.61.
        /// </summary>
        private static double DistanceTo(GrowthObstacle o, double x, double y)
        {
            double best = double.MaxValue;
            for (int i = 0; i < (o.Closed ? o.Points.Count : o.Points.Count - 1); i++)
            {
                var p1 = o.Points[i];
                var p2 = o.Points[(i + 1) % o.Points.Count];
                double vx = p2.X - p1.X, vy = p2.Y - p1.Y;
                double len = vx * vx + vy * vy;
                double t = len < 1e-12 ? 0.0 : Math.Max(0.0, Math.Min(1.0, ((x - p1.X) * vx + (y - p1.Y) * vy) / len));
                double dx = p1.X + t * vx - x, dy = p1.Y + t * vy - y;
                best = Math.Min(best, Math.Sqrt(dx * dx + dy * dy));
            }
            return best;
        }

        /// <summary>Share of the space covered by at least one crown, in percent. A grid: the space is small.</summary>
        public static double CanopyCover(IReadOnlyList<(double X, double Y, double R)> crowns,
            IReadOnlyList<List<PointXY>> site, PlanScene bounds)
        {
            // Sampling covers the scene bounds, or the extent of all site outline points when a
            // site is given.
            double minX = bounds.MinX, minY = bounds.MinY, maxX = bounds.MaxX, maxY = bounds.MaxY;
            if (site != null)
            {
                minX = site.SelectMany(s => s).Min(p => p.X); maxX = site.SelectMany(s => s).Max(p => p.X);
                minY = site.SelectMany(s => s).Min(p => p.Y); maxY = site.SelectMany(s => s).Max(p => p.Y);
            }
            // The longer side gets about 120 samples. A 60 m by 30 m area gives a cell of 0.5 and
            // roughly 120 by 60 samples. A zero-size area returns 0.
            double cell = Math.Max((maxX - minX) / 120.0, (maxY - minY) / 120.0);
            if (cell <= 0.0) { return 0.0; }
            var grid = new Dictionary<(long, long), List<int>>();
            // The crown grid uses the largest radius as its cell, so any crown that covers a
            // sample has its centre in the sample's cell or a neighbouring one.
            double cellSize = crowns.Count == 0 ? 1.0 : Math.Max(0.1, crowns.Max(c => c.R));
            for (int i = 0; i < crowns.Count; i++)
            {
                var key = ((long)Math.Floor(crowns[i].X / cellSize), (long)Math.Floor(crowns[i].Y / cellSize));
                List<int> list;
                if (!grid.TryGetValue(key, out list)) { grid[key] = list = new List<int>(); }
                list.Add(i);
            }
            int inSite = 0, covered = 0;
            // Samples sit at the cell centres.
            for (double y = minY + cell / 2.0; y < maxY; y += cell)
            {
                for (double x = minX + cell / 2.0; x < maxX; x += cell)
                {
                    // With a site, a sample counts only if it lies inside some outline of at least
                    // three points.
                    if (site != null && !site.Any(s => s.Count >= 3 && PolygonGeometry.Contains(s, x, y))) { continue; }
                    inSite++;
                    long kx = (long)Math.Floor(x / cellSize), ky = (long)Math.Floor(y / cellSize);
                    bool found = false;
                    for (long dx = kx - 1; dx <= kx + 1 && !found; dx++)
                        for (long dy = ky - 1; dy <= ky + 1 && !found; dy++)
                        {
                            List<int> list;
                            if (!grid.TryGetValue((dx, dy), out list)) { continue; }
                            foreach (int i in list)
                            {
                                var c = crowns[i];
                                if ((c.X - x) * (c.X - x) + (c.Y - y) * (c.Y - y) <= c.R * c.R) { found = true; break; }
                            }
                        }
                    if (found) { covered++; }
                }
            }
            // The result is the percentage of counted samples covered by at least one crown, or 0
            // when no sample was counted.
            return inSite > 0 ? 100.0 * covered / inSite : 0.0;
        }
    }
}
