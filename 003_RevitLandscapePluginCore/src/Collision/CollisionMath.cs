using System;
using RevitLandscapePlugin.Core.Geometry;

namespace RevitLandscapePlugin.Core.Collision
{
    public static class CollisionMath
    {
        /// <summary>
        /// Two upright cylinders intersect when the line between their centres is shorter than the
        /// sum of their radii and their vertical extents share some height. Touching does not count.
        /// </summary>
        public static bool CylindersOverlap(CylinderVolume a, CylinderVolume b)
        {
            double dx = a.CenterXMeters - b.CenterXMeters;
            double dy = a.CenterYMeters - b.CenterYMeters;
            double reach = a.RadiusMeters + b.RadiusMeters;
            if (reach <= 0 || (dx * dx) + (dy * dy) >= reach * reach) return false;
            return Math.Min(a.ZTopMeters, b.ZTopMeters) > Math.Max(a.ZBottomMeters, b.ZBottomMeters);
        }
    }
}
