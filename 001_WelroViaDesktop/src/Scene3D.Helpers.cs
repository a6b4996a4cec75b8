/*
 * Shared helpers for the 3-D scene code: translation and invariant-culture number formatting for
 * labels, polygon area from coordinate pairs, and picking one month's wind rose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WelroVia;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Viewer3D;
using RevitLandscapePlugin.Services;
using Tr = RevitLandscapePlugin.Services.Tr;
namespace WelroVia.Desktop
{
    public static partial class Scene3D
    {
        internal static string Text(string s) => Tr.T(s);
        internal static string Number(double v, string fmt = "#,##0") => v.ToString(fmt, CultureInfo.InvariantCulture);
        /// <summary>
        /// Uses only the first two values of each point as X and Y; fewer than three points gives
        /// 0.
        /// </summary>
        internal static double Area(List<double[]> b)
        {
            if (b == null || b.Count < 3) return 0;
            return PolygonGeometry.AbsoluteArea(b.Select(q => new PointXY(q[0], q[1])).ToList());
        }
        /// <summary>
        /// Returns the month's row only when it exists and its frequencies sum above zero,
        /// otherwise null, so callers can chain fallbacks with ??.
        /// </summary>
        private static double[] DayFreq(double[][] rows, ref int month) =>
            rows != null && rows.Length > month && rows[month] != null && rows[month].Sum() > 0 ? rows[month] : null;
    }
}
