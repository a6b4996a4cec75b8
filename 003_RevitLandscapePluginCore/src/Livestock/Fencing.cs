/*
 * Models a drawn fence as a polyline of plan points and gives labels, default heights and map
 * colours keyed by the fence-kind string. A fence's length is the sum of straight segments between
 * consecutive points. Its height falls back to the kind's default when none is set.
 */
using System;
using System.Collections.Generic;

namespace RevitLandscapePlugin.Core.Livestock
{
    /// <summary>A linear enclosure: wire mesh for sheep and goats, electric or barbed wire for cattle, netting for poultry.</summary>
    public sealed class LivestockFence
    {
        public string Id { get; set; } = LivestockData.NewId("fence");
        public string Name { get; set; }
        public string Kind { get; set; } = FenceKinds.WireMesh;
        public List<double[]> Points { get; set; } = new List<double[]>();
        public double? HeightM { get; set; }
        /// <summary>Gaps left for the animals to go through; not fenced.</summary>
        public int Gates { get; set; }
        public string Note { get; set; }

        public double LengthM()
        {
            // Only the first two coordinates of each point count, and null or single-point lists
            // give 0. Example: (0,0),(3,4),(3,10) gives 5 + 6 = 11.
            double len = 0;
            for (int i = 1; i < (Points?.Count ?? 0); i++)
            {
                var dx = Points[i][0] - Points[i - 1][0];
                var dy = Points[i][1] - Points[i - 1][1];
                len += Math.Sqrt(dx * dx + dy * dy);
            }
            return len;
        }

        /// <summary>
        /// A set HeightM, even 0, takes precedence over the kind's default.
        /// </summary>
        public double Height => HeightM ?? FenceKinds.DefaultHeight(Kind);
    }

    public static class FenceKinds
    {
        public const string WireMesh = "wire_mesh", Electric = "electric", Barbed = "barbed",
                            ChainLink = "chain_link", Wood = "wood", Wall = "wall";
        public static readonly string[] All =
            { WireMesh, Electric, Barbed, ChainLink, Wood, Wall };

        public static string Label(string k) => k switch
        {
            WireMesh => "Wire mesh (sheep and goat netting)",
            Electric => "Electric fence",
            Barbed => "Barbed wire (cattle)",
            ChainLink => "Chain-link (poultry, against foxes and dogs)",
            Wood => "Wooden rails",
            Wall => "Wall (block or stone)",
            _ => k,
        };

        /// <summary>
        /// Kinds not listed here, wire mesh included, get 1.2 m.
        /// </summary>
        public static double DefaultHeight(string k) => k switch
        {
            Electric => 1.0,
            ChainLink => 1.8,
            Wall => 1.8,
            Barbed => 1.4,
            Wood => 1.4,
            _ => 1.2,
        };

        /// <summary>
        /// Kinds not listed here, wire mesh and chain-link included, share the last colour.
        /// </summary>
        public static string Color(string k) => k switch
        {
            Electric => "#fbc02d",
            Wall => "#9e9e9e",
            Wood => "#a1887f",
            Barbed => "#6d4c41",
            _ => "#5d4037",
        };
    }
}
