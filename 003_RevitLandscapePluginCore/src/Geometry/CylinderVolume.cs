namespace RevitLandscapePlugin.Core.Geometry
{
    /// <summary>
    /// An upright cylinder in site metres: centre in plan, radius, and absolute bottom and top
    /// elevations. Plants are modelled as one for the crown and one for the root zone.
    /// </summary>
    public readonly struct CylinderVolume
    {
        public CylinderVolume(double centerXMeters, double centerYMeters, double radiusMeters,
                              double zBottomMeters, double zTopMeters)
        {
            CenterXMeters = centerXMeters;
            CenterYMeters = centerYMeters;
            RadiusMeters = radiusMeters;
            ZBottomMeters = zBottomMeters;
            ZTopMeters = zTopMeters;
        }

        public double CenterXMeters { get; }
        public double CenterYMeters { get; }
        public double RadiusMeters { get; }
        public double ZBottomMeters { get; }
        public double ZTopMeters { get; }

        public override string ToString() =>
            $"cylinder at ({CenterXMeters:0.##}, {CenterYMeters:0.##}) r {RadiusMeters:0.##} m, z {ZBottomMeters:0.##} to {ZTopMeters:0.##} m";
    }
}
