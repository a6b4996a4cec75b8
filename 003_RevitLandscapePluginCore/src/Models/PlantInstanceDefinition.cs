using RevitLandscapePlugin.Core.Roots;

namespace RevitLandscapePlugin.Core.Models
{
    /// <summary>
    /// A single planted specimen with its position and planting age.
    /// </summary>
    public sealed class PlantInstanceDefinition
    {
        /// <summary>
        /// zMeters defaults to 0, ground at the reference level.
        /// </summary>
        public PlantInstanceDefinition(int id, string label, string speciesId, double xMeters, double yMeters, double plantedYearsAgo, double zMeters = 0.0)
        {
            Id = id;
            Label = label;
            SpeciesId = speciesId;
            XMeters = xMeters;
            YMeters = yMeters;
            PlantedYearsAgo = plantedYearsAgo;
            ZMeters = zMeters;
        }
        /// <summary>
        /// Id, position and planting age are fixed after construction. Zone, hedge and root limit
        /// stay settable.
        /// </summary>
        public int Id { get; }
        public string Label { get; }
        public string SpeciesId { get; }
        public double XMeters { get; }
        public double YMeters { get; }
        /// <summary>The elevation of the ground under this plant.</summary>
        public double ZMeters { get; }
        public double PlantedYearsAgo { get; }
        public string ZoneId { get; set; }
        public string HedgeId { get; set; }
        public int? HedgeIndex { get; set; }
        /// <summary>Rootable soil limit for this plant. Unset, the root is not cut.</summary>
        public RootSoilLimit RootSoil { get; set; }
        /// <summary>Age at the analysis year: planting age plus analysis year offset.</summary>
        public double AgeAt(double analysisYearOffset) => PlantedYearsAgo + analysisYearOffset;
    }
}
