/*
 * Holds the result of testing one pair of plant instances for one collision type: collision at the
 * selected year, the first colliding year offset, and centre distance. CollisionAnalyzer sets
 * OverlapPercent and Rating only for root pairs, so foliage results keep their defaults.
 */
using System;

namespace RevitLandscapePlugin.Core.Collision
{
    public sealed class CollisionPairResult
    {
        public CollisionPairResult(int instanceAId, int instanceBId, CollisionType type, bool collidesAtSelectedYear, double? firstCollisionYearOffsetFromNow)
        {
            InstanceAId = instanceAId;
            InstanceBId = instanceBId;
            Type = type;
            CollidesAtSelectedYear = collidesAtSelectedYear;
            FirstCollisionYearOffsetFromNow = firstCollisionYearOffsetFromNow;
        }

        public int InstanceAId { get; }
        public int InstanceBId { get; }
        public CollisionType Type { get; }
        public bool CollidesAtSelectedYear { get; }
        /// <summary>
        /// Null when the stepped search from year zero to the horizon found no collision; this
        /// drives CollidesWithinHorizon.
        /// </summary>
        public double? FirstCollisionYearOffsetFromNow { get; }
        public double DistanceMeters { get; set; }
        public bool CollidesWithinHorizon => FirstCollisionYearOffsetFromNow.HasValue;

        /// <summary>Root zone overlap as a 0-100% percentage (volumetric).</summary>
        public double OverlapPercent { get; set; }

        /// <summary>Final root collision rating against the project thresholds.</summary>
        public RootCollisionRating Rating { get; set; }
    }
}
