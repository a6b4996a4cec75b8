using System.Collections.Generic;
using RevitLandscapePlugin.Core.Geometry;

namespace RevitLandscapePlugin.Core.Animation
{
    public sealed class GrowthPlant
    {
        public int Id { get; set; }

        public string Label { get; set; }

        public double X { get; set; }

        public double Y { get; set; }

        public Models.PlantSpeciesData Species { get; set; }

        /// <summary>Years already on the plant when the animation starts.</summary>
        public double AgeAtStart { get; set; }
    }

    public sealed class GrowthObstacle
    {
        public string Name { get; set; }

        public string Kind { get; set; }

        public List<PointXY> Points { get; set; } = new List<PointXY>();

        /// <summary>
        /// This defaults to true, so a building stops roots unless it is marked open.
        /// </summary>
        public bool Closed { get; set; } = true;

        /// <summary>Crowns stop at buildings and walls; roots stop at everything but an open building outline.</summary>
        public bool HitByCrowns => Kind == "building" || Kind == "wall";

        /// <summary>
        /// Kind is compared exactly and case-sensitively. A null or unknown Kind is ignored by
        /// crowns but still stops roots.
        /// </summary>
        public bool HitByRoots => Kind != "building" || Closed;
    }

    public sealed class GrowthConflict
    {
        public int Year { get; set; }

        public string Key { get; set; }

        public string Text { get; set; }

        public List<int> PlantIds { get; set; } = new List<int>();
    }
}
