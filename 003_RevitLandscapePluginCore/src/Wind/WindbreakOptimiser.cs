using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Wind
{
    /// <summary>
    /// Inputs for the Windbreak Optimiser.
    /// </summary>
    public sealed class WindbreakSearch
    {
        /// <summary>Areas the windbreak may be placed in.</summary>
        public List<List<PointXY>> AllowedAreas { get; set; }

        /// <summary>A line the windbreak may be placed along.</summary>
        public List<PointXY> AllowedLine { get; set; }

        /// <summary>Candidate species.</summary>
        public List<PlantSpeciesData> Species { get; set; } = new List<PlantSpeciesData>();

        /// <summary>Model age of the candidate planting, in years.</summary>
        public double AgeYears { get; set; } = 5.0;

        /// <summary>Longest line the site could support (m).</summary>
        public double MaxLengthM { get; set; } = 150;

        /// <summary>How many sectors to optimise for.</summary>
        public int Sectors { get; set; } = 3;

        /// <summary>
        /// How many positions along each boundary are tried for a line's start and end.
        /// </summary>
        public int PositionsPerEdge { get; set; } = 5;

        /// <summary>Offset of the candidate line from the site edge (m).</summary>
        public double SetbackM { get; set; } = 3;

        /// <summary>Spacing between plants, as a fraction of their width. 1 gives a continuous belt.</summary>
        public double SpacingFactor { get; set; } = 0.8;

        /// <summary>Top candidates kept per sector.</summary>
        public int Top { get; set; } = 5;
    }

    /// <summary>One candidate windbreak.</summary>
    public sealed class WindbreakOption
    {
        public int Rank { get; set; }
        public int Sector { get; set; }
        public PlantSpeciesData Species { get; set; }
        public List<PointXY> Path { get; set; } = new List<PointXY>();
        public List<PointXY> Plants { get; set; } = new List<PointXY>();

        /// <summary>Age in years the candidate was sized at.</summary>
        public double AgeYears { get; set; }

        /// <summary>Height used for shelter calculation (m).</summary>
        public double HeightM { get; set; }
        public double Porosity { get; set; }
        public double SpacingM { get; set; }

        public Dictionary<int, WindRiskClass> ClassesAfter { get; set; } = new Dictionary<int, WindRiskClass>();
        public int RedBefore { get; set; }
        public int RedAfter { get; set; }
        public int OrangeBefore { get; set; }
        public int OrangeAfter { get; set; }
        public int Improved { get; set; }
        public int Worsened { get; set; }

        /// <summary>Net reduction in Red + Orange plants.</summary>
        public int AtRiskRemoved => RedBefore + OrangeBefore - RedAfter - OrangeAfter;

        /// <summary>
        /// Sum of segment lengths. Example: (0,0), (3,4), (3,10) gives 5 + 6 = 11 m. Fewer than two
        /// points gives 0.
        /// </summary>
        public double LengthM
        {
            get
            {
                if (Path.Count < 2) return 0;
                return Enumerable.Range(1, Path.Count - 1)
                    .Sum(i => Math.Sqrt((Path[i].X - Path[i - 1].X) * (Path[i].X - Path[i - 1].X)
                                      + (Path[i].Y - Path[i - 1].Y) * (Path[i].Y - Path[i - 1].Y)));
            }
        }

        /// <summary>Human summary: plain English with numbers.</summary>
        public string Describe()
        {
            var ci = CultureInfo.InvariantCulture;
            // Invariant culture keeps the decimal point fixed. The name falls back to the species
            // id, and length is rounded to whole metres with Math.Round's default to-even rule.
            return string.Format(ci, "{0} m of {1} ({2} plants, {3:0.#} m high at {4:0} years, porosity {5:0} %) on the {6} edge: red {7} -> {8}, orange {9} -> {10}",
                Math.Round(LengthM), Species?.CommonName ?? Species?.Id,
                Plants.Count, HeightM, AgeYears, Porosity * 100.0,
                WindClimate.SectorName(Sector), RedBefore, RedAfter, OrangeBefore, OrangeAfter);
        }
    }
}
