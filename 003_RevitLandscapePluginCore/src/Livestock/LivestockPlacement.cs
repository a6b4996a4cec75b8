using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;

namespace RevitLandscapePlugin.Core.Livestock
{
    // Where the animals are. An animal roams the whole yard that holds it — graze,
    // water, bed, all of it is one yard — so the *yard* carries the heads, not the
    // open-shed or barn structure inside it. Heads are apportioned to yards in
    // proportion to square metres, so an over-stocked yard reads as overcrowded at a
    // glance while the whole herd is never crammed into one small shelter.
    public static class LivestockPlacement
    {
        // The animals on site, one entry per yard, count-conserving: for each group,
        // its heads plus its young always sum to the head modelled on that day.
        public static List<PenHeads> ByPen(LivestockData data, DateTime day, bool night = false,
            AnimalLibrary library = null)
        {
            // A null library falls back to AnimalLibrary.Default, so callers may omit it.
            library = library ?? AnimalLibrary.Default;
            var result = new List<PenHeads>();
            if (data == null) return result;
            foreach (var g in data.Groups)
            {
                var breed = library.Breed(g.BreedId);
                // Yards with fewer than three boundary points have no area to share heads over and
                // are dropped.
                var yards = g.HousingIds.Select(data.Housing).Where(h => h != null && h.Boundary?.Count >= 3).ToList();
                if (breed.Item1 == null || yards.Count == 0) continue;

                // Daytime: the yard the animals are out in. Night: the yard they came in.
                // Own pasture is the fallback that keeps the maps coherent.
                var pasture = yards.Where(h => !HousingKinds.Roofed(h.Kind) || h.Kind == "open_shed").ToList();
                var barn = yards.Where(h => HousingKinds.Roofed(h.Kind)).ToList();
                // Night prefers roofed yards and falls back to pasture. Day does the reverse. A
                // group with any valid yard always has a carrier.
                var carriers = night ? barn.Count > 0 ? barn : pasture
                                     : pasture.Count > 0 ? pasture : barn;

                // LivestockHousingCheck.Heads is the one calculation that decides how
                // many the group holds on this day, so the map can never disagree with
                // the figures.
                var heads = LivestockHousingCheck.Heads(data, g, day, library);
                var herd = heads.Values.Sum();
                // Heads must return a "young" entry. The indexer throws if it is missing. The herd
                // total already includes the young.
                var young = heads["young"];
                if (herd <= 0) continue;                                // every animal has left the site

                // The 1 m² floor keeps a zero-area yard in the share and keeps the total above
                // zero.
                var weights = carriers.Select(h => Math.Max(1.0, LivestockHousingCheck.AreaM2(h))).ToList();
                var total = weights.Sum();
                var placedHead = herd;                                  // conserve the count across yards
                var placedYoung = young;
                for (var i = 0; i < carriers.Count; i++)
                {
                    var last = i == carriers.Count - 1;
                    // Each yard gets its rounded share and the last takes whatever is left, so the
                    // yards sum exactly to herd. For 10 head over three equal yards that gives 3,
                    // 3 and 4.
                    var h = last ? placedHead : (int)Math.Round(herd * weights[i] / total);
                    // A yard never holds more young than heads.
                    var y = last ? placedYoung : Math.Min(h, (int)Math.Round(young * weights[i] / total));
                    // Rounding up can overshoot what is left. For 5 head over eight equal yards,
                    // the first five take 1 each, and the sixth rounds to 1 but is clamped to 0.
                    h = Math.Min(h, placedHead);
                    y = Math.Min(y, Math.Min(h, placedYoung));
                    // Keep the young still to place no more than the heads still to place.
                    y = Math.Max(y, placedYoung - (placedHead - h));
                    placedHead -= h;
                    placedYoung -= y;
                    // Yards left with no heads are omitted, so a group can yield fewer entries
                    // than it has carriers.
                    if (h <= 0) continue;
                    result.Add(new PenHeads { Pen = carriers[i], Group = g, Species = breed.Item1, Heads = h, Young = y });
                }
            }
            return result;
        }

        // Scatter-plot points inside an outline: rejected points are resampled, so no
        // animal ever stands outside its own yard. Seeded so the same placement renders
        // the same map on every re-run.
        public static List<double[]> Spread(List<double[]> outline, int count, int seed, double margin = 0.6)
        {
            var result = new List<double[]>();
            if (outline == null || outline.Count < 3 || count <= 0) return result;
            var minX = outline.Min(p => p[0]); var maxX = outline.Max(p => p[0]);
            var minY = outline.Min(p => p[1]); var maxY = outline.Max(p => p[1]);
            // Never let the margin be the whole span of a thin yard: 0.6 m off *every*
            // wall takes 1.2 m out of each span and a 1 m yard has nowhere to stand.
            // Clamp it to a quarter of the smaller span — half of the span still survives.
            margin = Math.Min(margin, Math.Min((maxX - minX) / 4.0, (maxY - minY) / 4.0));
            var pts = outline.Select(p => new PointXY(p[0], p[1])).ToList();
            var rng = new Random(seed);
            // Attempts stop at 60 per wanted point, so a thin or L-shaped outline can return fewer
            // than count points.
            for (var tries = 0; result.Count < count && tries < count * 60; tries++)
            {
                // Each attempt draws x then y from the seeded sequence. Reordering the draws
                // changes every map for a given seed.
                var x = minX + margin + rng.NextDouble() * (maxX - minX - 2 * margin);
                var y = minY + margin + rng.NextDouble() * (maxY - minY - 2 * margin);
                if (PolygonGeometry.Contains(pts, x, y)) result.Add(new[] { Math.Round(x, 2), Math.Round(y, 2) });
            }
            return result;
        }
    }
}
