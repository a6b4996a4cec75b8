using System.Linq;

namespace RevitLandscapePlugin.Core.Crops
{
    /// <summary>
    /// Everything known about one crop, as FAO-56 style values.
    /// </summary>
    public sealed class CropProfile
    {
        /// <summary>
        /// Key for CropCatalog.Get, the work table in CropEconomics and the price keys.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public string Group { get; set; } // cereals, forage, vegetables...
        /// <summary>
        /// Perennial spreads work by water use and bills seed only in the first year.
        /// </summary>
        public CropKind Kind { get; set; }

        /// <summary>Crop coefficient at the three growth stages (ini, mid, end), FAO-56.</summary>
        public double KcIni { get; set; }
        /// <summary>
        /// For perennials, KcIni and KcEnd are the lowest monthly Kc and KcMid is the highest.
        /// </summary>
        public double KcMid { get; set; }
        public double KcEnd { get; set; }

        /// <summary>
        /// Monthly crop coefficient for a perennial (months 1..12), which has no "season" but still uses water.
        /// </summary>
        public double[] MonthlyKc { get; set; }

        /// <summary>Days spent at each FAO-56 growth stage: initial, development, mid-season, late season.</summary>
        public int[] StageDays { get; set; }
        /// <summary>The season's length: the four stages added up, 0 without stage data.</summary>
        public int SeasonDays => StageDays?.Sum() ?? 0;
        public double MaxHeightM { get; set; }
        public double RootDepthM { get; set; }

        /// <summary>
        /// Salt tolerance, dS/m. Above the threshold the crop uses extra water to push salt
        /// past its roots (leaching fraction, FAO-29 Ayers).
        /// </summary>
        public double SaltThreshold { get; set; }
        public double SaltSlope { get; set; }

        /// <summary>
        /// True when the tolerance came from a general source rather than crop agronomy tables.
        /// Shown in the UI as an estimate.
        /// </summary>
        public bool SaltEstimated { get; set; }

        /// <summary>Expected yield at a good season. What "yield" means is in <see cref="YieldWhat"/>.</summary>
        public double YieldTPerHa { get; set; }
        /// <summary>What the tonnage is weight of, e.g. "t grain", "t dry matter". Surfaces use this.</summary>
        public string YieldWhat { get; set; } = "t";

        /// <summary>Nutrients removed by one tonne of harvested crop, kg/t. Economics reads these.</summary>
        public double NPerT { get; set; }
        /// <summary>
        /// kg per tonne of harvested crop, the same as NPerT.
        /// </summary>
        public double P2O5PerT { get; set; }
        public double K2OPerT { get; set; }

        /// <summary>Plant spacing: row to row, and along the row.</summary>
        public double RowSpacingM { get; set; }
        /// <summary>
        /// 0 in the catalogue for field crops and perennials.
        /// </summary>
        public double InRowSpacingM { get; set; }

        /// <summary>The month the crop is normally planted, as a default start date.</summary>
        public int SowingMonth { get; set; }

        /// <summary>
        /// Hex colour text, e.g. "#e0c068".
        /// </summary>
        public string Color { get; set; } // for the 2D symbol
    }
}
