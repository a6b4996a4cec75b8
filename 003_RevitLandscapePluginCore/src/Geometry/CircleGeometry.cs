using System;

namespace RevitLandscapePlugin.Core.Geometry
{
    public static class CircleGeometry
    {
        /// <summary>
        /// Area of the lens two circles of radii r1 and r2 share when their centres are d apart:
        /// 0 when they do not meet, the smaller circle's area when one lies inside the other.
        /// </summary>
        public static double IntersectionArea(double r1, double r2, double d)
        {
            if (r1 <= 0 || r2 <= 0) return 0;
            d = Math.Abs(d);
            if (d >= r1 + r2) return 0;
            double small = Math.Min(r1, r2);
            if (d <= Math.Abs(r1 - r2)) return Math.PI * small * small;

            double a1 = Math.Acos(Clamp(((d * d) + (r1 * r1) - (r2 * r2)) / (2 * d * r1)));
            double a2 = Math.Acos(Clamp(((d * d) + (r2 * r2) - (r1 * r1)) / (2 * d * r2)));
            double k = (-d + r1 + r2) * (d + r1 - r2) * (d - r1 + r2) * (d + r1 + r2);
            return (r1 * r1 * a1) + (r2 * r2 * a2) - (0.5 * Math.Sqrt(Math.Max(0, k)));
        }

        private static double Clamp(double v) => Math.Max(-1.0, Math.Min(1.0, v));
    }
}
