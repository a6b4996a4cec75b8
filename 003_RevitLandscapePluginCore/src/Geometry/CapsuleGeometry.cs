using System;

namespace RevitLandscapePlugin.Core.Geometry
{
    /// <summary>
    /// A capsule is a segment widened by a radius: a point lies inside when its distance to the
    /// segment is below the radius.
    /// </summary>
    public static class CapsuleGeometry
    {
        /// <summary>Distance in the plane from point (px, py) to the segment (ax, ay)-(bx, by).</summary>
        public static double DistanceToSegment(double px, double py, double ax, double ay, double bx, double by)
        {
            double dx = bx - ax, dy = by - ay;
            double lengthSq = (dx * dx) + (dy * dy);
            // A zero-length segment is a point.
            double t = lengthSq <= 0 ? 0 : (((px - ax) * dx) + ((py - ay) * dy)) / lengthSq;
            t = Math.Max(0, Math.Min(1, t));
            double cx = ax + (t * dx) - px, cy = ay + (t * dy) - py;
            return Math.Sqrt((cx * cx) + (cy * cy));
        }
    }
}
