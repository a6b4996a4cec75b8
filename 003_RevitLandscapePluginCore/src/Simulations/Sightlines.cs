using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;

namespace RevitLandscapePlugin.Core.Simulations
{
    /// <summary>View corridors. For every year it grows the plants in the project and tests
    /// whether chosen sightlines stay clear. Grown plants block a view; for a crown in the way the
    /// answer is the crown lift that keeps the view clear.</summary>
    public static class Sightlines
    {
        public const double LiftMargin = 0.2;

        /// <summary>One timeline of sightlines per object.</summary>
        public static List<SightResult> Run(
            IReadOnlyList<SimPlant> plants, IReadOnlyList<SightObject> sights, IReadOnlyList<double> years)
        {
            var results = sights.Select(s => new SightResult { Sight = s }).ToList();
            foreach (double year in years)
            {
                // Plants whose age in this year is negative are not yet planted and are left out.
                // Volumes are built once per year and shared by every sightline.
                var volumes = plants
                    .Where(p => p.AgeYears + year >= 0)
                    .Select(p => (p, PlantVolumes.Of(p, p.StateAt(p.AgeYears + year))))
                    .ToList();
                foreach (var r in results) r.Years.Add(Test(r.Sight, volumes, year));
            }
            return results;
        }

        public static SightYear Test(
            SightObject sight, IReadOnlyList<(SimPlant Plant, PlantVolumes Volumes)> volumes, double year)
        {
            var row = new SightYear { Year = year };
            var blockers = new Dictionary<int, SightBlock>();
            var rays = Rays(sight);
            var hiddenRays = 0;

            foreach (var ray in rays)
            {
                bool anyHit = false;
                foreach (var (plant, volumes0) in volumes)
                {
                    var hit = Hit(ray.A, ray.B, volumes0);
                    if (hit is null) continue;
                    anyHit = true;
                    // The hit height is the highest point of the ray inside the crown, so raising
                    // the crown bottom above it by LiftMargin clears that ray. A crown bottom at
                    // 1.5 m and an eye ray at 1.6 m need 0.1 + 0.2 = 0.3 m.
                    double? lift = hit.Value.part == "crown"
                        ? hit.Value.z - volumes0.CrownBottom + LiftMargin
                        : (double?)null;

                    // Each plant has one entry across all rays. A trunk hit on any ray turns the
                    // entry into a trunk block with no lift. Later crown hits only raise the lift
                    // while the entry still has one.
                    if (!blockers.TryGetValue(plant.Id, out var block))
                        blockers[plant.Id] = new SightBlock
                        {
                            PlantId = plant.Id, Label = plant.Label, Part = hit.Value.part, LiftNeededM = lift
                        };
                    else if (hit.Value.part == "trunk")
                    {
                        block.Part = "trunk";     // a trunk in the view cannot be fixed by pruning
                        block.LiftNeededM = null;
                    }
                    else if (block.LiftNeededM.HasValue && lift > block.LiftNeededM) block.LiftNeededM = lift;
                }
                // A ray counts once however many plants cut it, so HiddenShare stays between 0 and
                // 1.
                if (anyHit) hiddenRays++;
            }

            row.HiddenShare = rays.Count == 0 ? 0 : (double)hiddenRays / rays.Count;
            // A cone tolerates hidden rays up to BlockedShare. The epsilon stops a share equal to
            // it from counting as blocked through rounding. Lines and bands are blocked by a
            // single hidden ray.
            row.Blocked = sight.Kind == SightKind.Cone ? row.HiddenShare > sight.BlockedShare + 1e-9 : hiddenRays > 0;
            row.Blockers = blockers.Values.ToList();
            return row;
        }

        /// <summary>Sample rays of one sightline, as world (x,y,z) points.</summary>
        public static List<((double X, double Y, double Z) A, (double X, double Y, double Z) B)> Rays(SightObject s)
        {
            var rays = new List<((double X, double Y, double Z) A, (double X, double Y, double Z) B)>();
            if (s.Points.Count == 0) return rays;
            switch (s.Kind)
            {
                case SightKind.Line:
                    // an eye-level line is sampled by the segment itself
                    if (s.Points.Count >= 2)
                        rays.Add(((s.Points[0].X, s.Points[0].Y, s.GroundZ + s.HeightA),
                                  (s.Points[1].X, s.Points[1].Y, s.GroundZ + s.HeightB)));
                    break;
                case SightKind.Cone:
                    var eye = s.Points[0];
                    const int slices = 20;
                    for (int k = 0; k <= slices; k++)
                    {
                        // Azimuth runs clockwise from +Y, since sine feeds X and cosine feeds Y.
                        // The 21 rays include both edges, so DirectionDeg 0 with AngleDeg 60 gives
                        // -30° to +30° in 3° steps.
                        double az = (s.DirectionDeg - s.AngleDeg / 2 + (s.AngleDeg * k / slices)) * Math.PI / 180;
                        rays.Add(((eye.X, eye.Y, s.GroundZ + s.HeightA),
                                  (eye.X + s.RangeM * Math.Sin(az), eye.Y + s.RangeM * Math.Cos(az), s.GroundZ + s.HeightA)));
                    }
                    break;
                default:
                    // Fewer than three points give no rays. Four heights of 12 rays each make 48.
                    if (s.Points.Count >= 3)
                    {
                        var a = s.Points[0]; var b = s.Points[1]; var c = s.Points[2];
                        const int bands = 3, across = 10;
                        for (int band = 0; band <= bands; band++)
                        {
                            // The four heights are evenly spaced, so the defaults give 0.9, 1.4,
                            // 1.9 and 2.4 m above ground.
                            double z = s.GroundZ + s.BandLowM + (s.BandHighM - s.BandLowM) * band / bands;
                            for (int i = 0; i <= across; i++)
                            {
                                // At t = 0 both ends sit on the first point, making a zero-length
                                // ray that Overlap handles as a point.
                                double t = (double)i / across;
                                var p = Lerp(a, b, t); var q = Lerp(a, c, t);
                                rays.Add(((p.X, p.Y, z), (q.X, q.Y, z)));       // across the strip at this height
                            }
                            rays.Add(((b.X, b.Y, z), (c.X, c.Y, z)));           // along the view
                        }
                    }
                    break;
            }
            return rays;
        }

        private static PointXY Lerp(PointXY a, PointXY b, double t) => new PointXY(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

        /// <summary>Where a segment meets a tree volume: (part, top height of the segment within that part).</summary>
        public static (string part, double z)? Hit(
            (double X, double Y, double Z) a, (double X, double Y, double Z) b, PlantVolumes v)
        {
            var trunk = Overlap(a, b, v.X, v.Y, v.TrunkRadius, v.CrownBottom > 0 ? Math.Min(v.CrownBottom, v.CrownTop) : v.CrownTop, double.NegativeInfinity);
            // Trunk is tested first, so a segment touching both trunk and crown reports trunk.
            if (trunk.HasValue) return ("trunk", trunk.Value);
            var crown = Overlap(a, b, v.X, v.Y, v.CrownRadius, v.CrownTop, v.CrownBottom);
            return crown.HasValue ? ("crown", crown.Value) : ((string part, double z)?)null;
        }

        /// <summary>The part of the segment lying inside a vertical cylinder, as the top height the
        /// part reaches, or null when the segment misses it.</summary>
        private static double? Overlap(
            (double X, double Y, double Z) a, (double X, double Y, double Z) b,
            double cx, double cy, double radius, double top, double bottom)
        {
            // A crown with no width never blocks.
            if (radius <= 0) return null;
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double ox = a.X - cx, oy = a.Y - cy;
            double qa = dx * dx + dy * dy, qb = 2 * (ox * dx + oy * dy), qc = ox * ox + oy * oy - radius * radius;
            double t0, t1;
            // A segment with no length in plan is either inside along its whole length or not at
            // all, decided by its start point.
            if (qa < 1e-12)
            {
                if (qc > 0) return null;
                t0 = 0; t1 = 1;
            }
            else
            {
                double disc = qb * qb - 4 * qa * qc;
                if (disc < 0) return null;
                double root = Math.Sqrt(disc);
                // The roots are clipped to the segment, so an overlap lying beyond either end is
                // dropped.
                t0 = Math.Max(0, (-qb - root) / (2 * qa));
                t1 = Math.Min(1, (-qb + root) / (2 * qa));
                if (t0 > t1) return null;
            }
            double za = a.Z + (b.Z - a.Z) * t0, zb = a.Z + (b.Z - a.Z) * t1;
            double lowest = Math.Min(za, zb), top2 = Math.Max(za, zb);
            if (top2 < bottom || lowest > top) return null;
            return Math.Min(top2, top);                  // where the inside part tops out, capped at the cylinder top
        }

        /// <summary>The crown lift that would clear the view, or a note when the trunk is in the way
        /// (pruning does not help).</summary>
        public static string LiftText(SightBlock b) =>
            b.LiftNeededM is null
                ? "trunk in the view - move or remove the plant"
                : "crown lift " + b.LiftNeededM.Value.ToString("0.0", CultureInfo.InvariantCulture) + " m";
    }
}
