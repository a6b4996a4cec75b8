namespace RevitLandscapePlugin.Core.Spatial
{
    /// <summary>
    /// One plant as the spatial demand model reads it: where it stands, its crown and root radii,
    /// its crop coefficient and leaf area, and the shape of its root water uptake.
    /// </summary>
    /// <param name="CanopyThickness">Where the root uptake peaks, as a share of the root radius
    /// out from the trunk (the r* of the Vrugt uptake shape).</param>
    /// <param name="CropHeightFactor">How fast the uptake fades outward from that peak (the p of
    /// the Vrugt uptake shape).</param>
    public sealed record SpatialPlant(
        int InstanceId,
        double XMeters,
        double YMeters,
        double CanopyRadiusMeters,
        double RootRadiusMeters,
        double CropCoefficient,
        double LeafAreaIndex,
        double CanopyThickness,
        double CropHeightFactor,
        double AnnualNitrogenKgPerYear);
}
