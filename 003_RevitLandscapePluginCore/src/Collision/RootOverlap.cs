/*
 * Rates how much two plants' cylindrical rooting volumes overlap and summarises the ratings per
 * plant. OverlapPercent turns two cylinders into a percentage of the smaller one's volume. Rate
 * maps that percentage to a band using the given thresholds or the default tolerance settings.
 * ColorHex and Label turn a band into display values. WorstPerPlant reduces pair results that are
 * root collisions at the selected year to one rating per plant id.
 */
namespace RevitLandscapePlugin.Core.Collision
{
    using System.Collections.Generic;
    using System.Linq;
    using Geometry;
    using Roots;
    using Tolerance;

    // Slice 13 — overlap between two plants' rooting volumes, and its rating.
    public static class RootOverlap
    {
        // Overlap volume (common cylindrical lens) as a percentage of the smaller plant's
        // own volume: 0 = side by side, 100 = inside the other plant's volume.
        public static double OverlapPercent(CylinderVolume a, CylinderVolume b)
        {
            double dx = a.CenterXMeters - b.CenterXMeters;
            double dy = a.CenterYMeters - b.CenterYMeters;
            // Only the horizontal distance between axes goes to the circle intersection; the
            // vertical relation is handled separately through heightOverlap.
            double centreDistance = System.Math.Sqrt(dx * dx + dy * dy);
            double hA = a.ZTopMeters - a.ZBottomMeters;
            double hB = b.ZTopMeters - b.ZBottomMeters;
            double heightOverlap = System.Math.Min(a.ZTopMeters, b.ZTopMeters)
                                 - System.Math.Max(a.ZBottomMeters, b.ZBottomMeters);
            // Vertically disjoint or zero-height cylinders share no volume, and returning here
            // keeps the later volume division away from zero.
            if (heightOverlap <= 0 || hA <= 0 || hB <= 0) return 0;

            double areaOverlap = CircleGeometry.IntersectionArea(a.RadiusMeters, b.RadiusMeters,
                                                                 centreDistance);
            if (areaOverlap <= 0) return 0;

            // The shared volume is the lens area times the shared height. Example: two cylinders
            // of radius 1 m and height 2 m on the same centre give π × 2 = 2π, equal to the
            // smaller volume, so 100 %.
            double volumeOverlap = areaOverlap * heightOverlap;
            double smaller = System.Math.Min(System.Math.PI * a.RadiusMeters * a.RadiusMeters * hA,
                                             System.Math.PI * b.RadiusMeters * b.RadiusMeters * hB);
            if (smaller <= 0) return 0;
            return System.Math.Min(100.0, 100.0 * volumeOverlap / smaller);
        }

        // Rating bands from the given thresholds, else the default tolerance settings.
        public static RootCollisionRating Rate(double overlapPercent,
                                               RootCollisionThresholds thresholds = null)
        {
            RootCollisionThresholds t = thresholds ?? ToleranceConversions.LoadDefault().RootCollision;
            // Bands are checked from the highest down, so a value meeting several thresholds gets
            // the highest one; e.g. with thresholds Red 50, Orange 25 and Yellow 10, an overlap of
            // 30 rates Orange.
            if (overlapPercent >= t.RedPct) return RootCollisionRating.Red;
            if (overlapPercent >= t.OrangePct) return RootCollisionRating.Orange;
            if (overlapPercent >= t.YellowPct) return RootCollisionRating.Yellow;
            return RootCollisionRating.Green;
        }

        // Display colour per rating (from the default tolerance settings, else a fixed fallback colour).
        public static string ColorHex(RootCollisionRating rating)
        {
            Dictionary<string, string> c = ToleranceConversions.LoadDefault().Colors;
            string key = rating == RootCollisionRating.Red ? "red"
                       : rating == RootCollisionRating.Orange ? "orange"
                       : rating == RootCollisionRating.Yellow ? "yellow" : "green";
            // A missing colour table or key gives the same fixed string whatever the rating.
            return c != null && c.TryGetValue(key, out string hex) ? hex : "#d7263d";
        }

        public static string Label(RootCollisionRating rating)
        {
            switch (rating)
            {
                case RootCollisionRating.Red: return "Red";
                case RootCollisionRating.Orange: return "Orange";
                case RootCollisionRating.Yellow: return "Yellow";
                default: return "Green";
            }
        }

        // Worst current rating per plant, for the plant → affected shapes / move analyses.
        public static Dictionary<int, RootCollisionRating> WorstPerPlant(
            IEnumerable<CollisionPairResult> results)
        {
            var worst = new Dictionary<int, RootCollisionRating>();
            foreach (CollisionPairResult r in results.Where(x => x.Type == CollisionType.Root
                                                                 && x.CollidesAtSelectedYear))
            {
                foreach (int id in new[] { r.InstanceAId, r.InstanceBId })
                {
                    // Both plants of a pair are updated; each keeps the rating with the larger
                    // enum value seen so far, and plants in no qualifying pair are absent from the
                    // result.
                    if (!worst.TryGetValue(id, out RootCollisionRating cur) || r.Rating > cur)
                        worst[id] = r.Rating;
                }
            }
            return worst;
        }
    }
}
