using System.Collections.Generic;
using RevitLandscapePlugin.Core.Geometry;

namespace RevitLandscapePlugin.Core.Light
{
    /// <summary>Geographic and sun-model settings of a project, with one clearness index
    /// per month.</summary>
    public sealed class LightSite
    {
        public double LatitudeDegrees { get; set; } = 35.77;
        public double LongitudeDegrees { get; set; } = 10.83;
        public double TimezoneOffsetHours { get; set; } = 1.0;
        /// <summary>
        /// Twelve entries, one per month, each a clearness index between 0 and 1.
        /// </summary>
        public double[] ClearnessIndexByMonth { get; set; } =
            { 0.50, 0.53, 0.56, 0.58, 0.62, 0.66, 0.68, 0.66, 0.61, 0.56, 0.51, 0.48 };
        public double TimeStepMinutes { get; set; } = 10.0;
        /// <summary>Sunlight, W/m² on the plane: above it, a full sunny hour for the WMO rating.</summary>
        public double WmoBrightThresholdWPerM2 { get; set; } = 120.0;
        /// <summary>A point is "in sun" above this direct-sun transmittance.</summary>
        public double SunTransmittanceThreshold { get; set; } = 0.5;
        /// <summary>A point is "shaded" below this direct-sun transmittance; the band in between
        /// is dappled shade, which is not comfortably either.</summary>
        public double DappleTransmittanceThreshold { get; set; } = 0.15;
        public double LeafProjectionG { get; set; } = 0.5;
        public double ParMicromolPerJoule { get; set; } = 2.1;
        /// <summary>The sky-dome subdivision: rings and sectors.</summary>
        public int SkyRings { get; set; } = 6;
        public int SkySectors { get; set; } = 16;
    }

    /// <summary>A translucent overhead shade, such as a roof overhang or an arbor: a plan
    /// footprint at a height with a radiation transmittance.</summary>
    public sealed class ShadeSlab
    {
        public int Id { get; }
        public List<PointXY> Footprint { get; }
        /// <summary>Base height above the datum.</summary>
        public double ZMeters { get; }
        /// <summary>Radiation transmittance, clamped to [0,1].</summary>
        public double Transmittance { get; }

        public ShadeSlab(int id, IReadOnlyList<PointXY> footprint, double zMeters, double transmittance)
        {
            Id = id;
            // Copied, so later changes to the caller's list do not move the slab's outline.
            Footprint = new List<PointXY>(footprint);
            ZMeters = zMeters;
            Transmittance = transmittance < 0.0 ? 0.0 : transmittance > 1.0 ? 1.0 : transmittance;
        }

        /// <summary>Share of the reference evapotranspiration that is driven by radiation.</summary>
        public const double RadiationShareOfEt = 0.75;

        /// <summary>The share of the reference evapotranspiration a plant at (x,y) still has,
        /// after the overhead covers the site leaves: 1 where no cover is, 1 − 0.75·(1 − τ)
        /// over each covered footprint (multiplicative for stacked layers).</summary>
        public static double EvaporativeDemandFactorAt(IReadOnlyList<ShadeSlab>? slabs, double x, double y)
        {
            double factor = 1.0;
            // With no slabs, the plant keeps its full demand.
            if (slabs == null) return factor;
            foreach (ShadeSlab slab in slabs)
            {
                // Fewer than three points enclose no area, so such a footprint covers nothing.
                if (slab.Footprint.Count < 3
                    || !PolygonGeometry.Contains(slab.Footprint, x, y))
                {
                    continue;
                }

                // Only the radiation share is cut, so even an opaque slab (τ = 0) leaves 0.25.
                // Example: τ = 0.4 gives 1 − 0.75·0.6 = 0.55, and two such layers stacked give
                // 0.55·0.55 ≈ 0.30.
                factor *= 1.0 - RadiationShareOfEt * (1.0 - slab.Transmittance);
            }
            return factor;
        }
    }
}
