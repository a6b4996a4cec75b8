using System.Collections.Generic;

namespace RevitLandscapePlugin.Core.Spatial
{
    /// <summary>
    /// The spatial demand of one region on a square-cell grid. Row r, column c is the cell whose
    /// centre lies at (OriginX + (c + 0.5)·cell, OriginY + (r + 0.5)·cell): rows run northward.
    /// Amounts are litres over the period (mm × m²); maps are per m² of the cell.
    /// </summary>
    public sealed class SpatialDemandResult
    {
        public int Rows { get; set; }
        public int Cols { get; set; }
        public double CellSizeMeters { get; set; }
        public double OriginXMeters { get; set; }
        public double OriginYMeters { get; set; }
        /// <summary>True for cells whose centre lies inside the region.</summary>
        public bool[,] Mask { get; set; }
        /// <summary>A: water demand, ET0 × the cell's blended Kc, mm over the period.</summary>
        public double[,] DemandMapA { get; set; }
        /// <summary>B: water drawn from the soil, each plant's use spread over its root zone, mm.</summary>
        public double[,] UptakeMapB { get; set; }
        /// <summary>C: root systems reaching the cell (the ground cover counts as one).</summary>
        public double[,] CompetitionMapC { get; set; }
        /// <summary>E: nitrogen to apply, kg N per m² per year.</summary>
        public double[,] NitrogenMapE { get; set; }
        /// <summary>The ground cover's own water use, litres.</summary>
        public double GroundTranspirationAmount { get; set; }
        /// <summary>What the ground cover needs beyond the effective rain, litres.</summary>
        public double GroundNetIrrigationAmount { get; set; }
        public double GroundNitrogenAppliedKgPerYear { get; set; }
        public List<SpatialPlantResult> PlantResults { get; set; } = new List<SpatialPlantResult>();
    }

    /// <summary>One plant's share of a region's demand.</summary>
    public sealed class SpatialPlantResult
    {
        public int InstanceId { get; set; }
        /// <summary>The plant's water use, litres over the period.</summary>
        public double TranspirationAmount { get; set; }
        /// <summary>Its use beyond the effective rain on its share of the ground, litres.</summary>
        public double NetIrrigationAmount { get; set; }
        public double NitrogenAppliedKgPerYear { get; set; }
    }
}
