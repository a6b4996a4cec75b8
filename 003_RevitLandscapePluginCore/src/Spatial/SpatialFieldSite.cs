using System;

namespace RevitLandscapePlugin.Core.Spatial
{
    /// <summary>The period's climate and the ground layer of one field or open-ground region.</summary>
    public sealed class SpatialFieldSite
    {
        /// <summary>Reference evapotranspiration over the period, mm.</summary>
        public double Et0Amount { get; set; }
        /// <summary>Effective rain over the period, mm.</summary>
        public double RainfallEffectiveAmount { get; set; }
        /// <summary>Crop coefficient of the ground cover (grass); 0 for bare ground.</summary>
        public double GroundKc { get; set; }
        /// <summary>Nitrogen the ground cover needs, kg N per m² per year.</summary>
        public double GroundNitrogenRateKgPerSqMPerYear { get; set; }
        /// <summary>Factor on ET0 at a point (shade structures lower it); null means 1 everywhere.</summary>
        public Func<double, double, double>? EvaporativeFactorAt { get; set; }
    }
}
