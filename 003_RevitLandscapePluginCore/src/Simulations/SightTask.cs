using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;

namespace RevitLandscapePlugin.Core.Simulations
{
    /// <summary>
    /// Sight lines / view screening: an observer at an eye height looking at a target height,
    /// checked over the years for plant crowns that cover the line.
    /// </summary>
    public sealed class SightObject
    {
        /// <summary>
        /// A fresh 32-hex-digit id for each new instance, replaced whenever a value is assigned.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; }
        /// <summary>What the observer looks at: a ring of the territory or a single point.</summary>
        public SightKind Kind { get; set; }
        /// <summary>Polygon corners.</summary>
        public List<PointXY> Points { get; set; } = new List<PointXY>();
        public double GroundZ { get; set; }
        /// <summary>Metres above the ground.</summary>
        public double HeightA { get; set; } = 1.6;
        /// <summary>Metres above the ground at the target.</summary>
        public double HeightB { get; set; } = 1.6;
        /// <summary>Full field of view in degrees.</summary>
        public double AngleDeg { get; set; } = 60;
        /// <summary>Direction of view in degrees: the centre of the sector.</summary>
        public double DirectionDeg { get; set; }
        /// <summary>Reach of the view, metres.</summary>
        public double RangeM { get; set; } = 30;
        /// <summary>Height band checked for cover, metres.</summary>
        public double BandLowM { get; set; } = 0.9;
        public double BandHighM { get; set; } = 2.4;
        /// <summary>Share allowed to be crown-covered; beyond it - "blocked".</summary>
        public double BlockedShare { get; set; } = 0.10;
    }

    /// <summary>One plant covering the line.</summary>
    public sealed class SightBlock
    {
        public int PlantId { get; set; }
        public string Label { get; set; }
        /// <summary>Which part of the plant covers the line.</summary>
        public string Part { get; set; }
        /// <summary>Rise of the line needed to clear this plant, metres.</summary>
        public double? LiftNeededM { get; set; }
    }

    public sealed class SightYear
    {
        public double Year { get; set; }
        public bool Blocked { get; set; }
        /// <summary>Share of the view covered.</summary>
        public double HiddenShare { get; set; }
        public List<SightBlock> Blockers { get; set; } = new List<SightBlock>();
    }

    public sealed class SightResult
    {
        public SightObject Sight { get; set; }

        /// <summary>
        /// Takes the first blocked entry in list order, so Years should run in ascending year. Null
        /// when no year is blocked.
        /// </summary>
        public double? FirstBlockedYear => Years.FirstOrDefault(y => y.Blocked)?.Year;
        /// <summary>
        /// Returns a new empty list when no year is blocked, so it is never null.
        /// </summary>
        public List<SightBlock> FirstBlockers => Years.FirstOrDefault(y => y.Blocked)?.Blockers ?? new List<SightBlock>();
        public List<SightYear> Years { get; set; } = new List<SightYear>();

        public string Describe()
        {
            if (!FirstBlockedYear.HasValue) return Sight.Name + ": stays clear over the years tested";
            // The year is shown without decimals. Distinct drops a plant repeated with the same
            // label and part. Sight must be set.
            return $"{Sight.Name}: blocked from year {FirstBlockedYear:0} by {string.Join(", ", FirstBlockers.Select(b => b.Label + " (" + b.Part + ")").Distinct())}";
        }
    }
}
