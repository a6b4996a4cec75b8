using System.Collections.Generic;

namespace RevitLandscapePlugin.Core.Livestock
{
    /// <summary>
    /// A building or roofed shelter for the animals, drawn on the rendering like a fence.
    /// </summary>
    public sealed class LivestockHousing
    {
        public string Id { get; set; } = LivestockData.NewId("pen");
        public string Name { get; set; }
        public string Kind { get; set; } = "open_shed";
        /// <summary>
        /// May be null. Only a boundary with at least three points gets an area and a cost line.
        /// </summary>
        public List<double[]> Boundary { get; set; }
        /// <summary>Height of the walls.</summary>
        public double? HeightM { get; set; }
        public string Note { get; set; }
    }
}
