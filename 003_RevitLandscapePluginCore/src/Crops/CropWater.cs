using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Budget;

namespace RevitLandscapePlugin.Core.Crops
{
    /// <summary>What the crop inputs need to know about the crop's own place: irrigation method and analysed water/soil salinity.</summary>
    public sealed class CropInput
    {
        public CropProfile Crop { get; set; }
        public double AreaM2 { get; set; }
        /// <summary>
        /// Any value other than "sprinkler" or "furrow" is watered as drip by
        /// CropIrrigation.MethodOf.
        /// </summary>
        public string Irrigation { get; set; } = "drip";
        public int SowingMonth { get; set; }
        /// <summary>Day of the sowing month.</summary>
        public int SowingDay { get; set; } = 1;
        public double RowSpacingM { get; set; }
        public double InRowSpacingM { get; set; }

        /// <summary>Yield the grower expects, in tonnes a hectare.</summary>
        public double? YieldTPerHa { get; set; }

        public double? SoilEce { get; set; }
        public double? WaterEc { get; set; }

        /// <summary>True for a site in the southern hemisphere.</summary>
        public bool SouthernHemisphere { get; set; }
    }

    /// <summary>
    /// Month runs 1..12, because Spread indexes arrays with Month − 1.
    /// </summary>
    public sealed class CropMonth
    {
        public int Year { get; set; }
        public int Month { get; set; }
        /// <summary>
        /// Days the crop stands in the field that month. Spread weights its hours by this.
        /// </summary>
        public int Days { get; set; }
        public double Kc { get; set; }
        public double Et0Mm { get; set; }
        public double EtcMm { get; set; }
        public double RainMm { get; set; }
        public double EffectiveRainMm { get; set; }
        public double NetIrrigationMm { get; set; }
        /// <summary>
        /// Gross volume, which already includes the method efficiency and leaching.
        /// </summary>
        public double GrossM3 { get; set; }
    }

    /// <summary>
    /// One crop's water and nutrient demand for a season.
    /// </summary>
    public sealed class CropSeasonResult
    {
        /// <summary>
        /// Spread reads the year and month of Sowing and Harvest to place those shares.
        /// </summary>
        public DateTime Sowing { get; set; }
        public DateTime Harvest { get; set; }
        /// <summary>
        /// With no months, Spread adds nothing and every total below is 0.
        /// </summary>
        public List<CropMonth> Months { get; } = new List<CropMonth>();

        /// <summary>
        /// These totals are summed from Months on every read.
        /// </summary>
        public double EtcMm => Months.Sum(m => m.EtcMm);
        public double EffectiveRainMm => Months.Sum(m => m.EffectiveRainMm);
        public double NetIrrigationMm => Months.Sum(m => m.NetIrrigationMm);
        public double GrossM3 => Months.Sum(m => m.GrossM3);
        public double Efficiency { get; set; }
        public double LeachingFraction { get; set; }
        /// <summary>Salinity in the root zone including the leaching fraction — what hurts the crop.</summary>
        public double RootZoneEce { get; set; }
        /// <summary>Yield multiplier in (0,1]: 1 = full yield, &lt;1 = the crop will lose strength from salt and/or from being short of water.</summary>
        public double SaltFactor { get; set; } = 1;
        /// <summary>
        /// Same range as SaltFactor, (0, 1], with 1 meaning no loss.
        /// </summary>
        public double WaterFactor { get; set; } = 1;

        public double YieldT { get; set; }
        public double NitrogenKg { get; set; }
        public double PhosphateKg { get; set; }
        public double PotashKg { get; set; }
        public double Plants { get; set; }
        public List<string> Notes { get; } = new List<string>();
    }
}
