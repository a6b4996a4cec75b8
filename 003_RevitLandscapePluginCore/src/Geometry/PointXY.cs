namespace RevitLandscapePlugin.Core.Geometry
{
    /// <summary>A point in the site plane, in metres east (X) and north (Y) of the origin.</summary>
    public readonly record struct PointXY(double X, double Y);
}
