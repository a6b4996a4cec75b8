using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Budget
{
    /// <summary>The estimated account for one year.</summary>
    public sealed class IncomeYear
    {
        public int Year { get; set; }
        /// <summary>Cash that went out that year.</summary>
        public double Cost { get; set; }
        /// <summary>Estimated saleable output, kg. Zero for a year in which nothing is harvested.</summary>
        public double YieldKg { get; set; }
        /// <summary>Estimated weight of what has to be reaped, t.</summary>
        public double CropHarvestT { get; set; }
        /// <summary>Estimated sales from the crops the plan produces.</summary>
        public double? CropRevenue { get; set; }
        /// <summary>Estimated sales from the animals.</summary>
        public double? AnimalRevenue { get; set; }
        /// <summary>Cropping plus animal income.</summary>
        public double? Revenue { get; set; }
        /// <summary>Revenue less cost.</summary>
        public double? Net => Revenue.HasValue ? Revenue.Value - Cost : (double?)null;
        /// <summary><see cref="Net"/> added to the year or years before.</summary>
        public double? Cumulative { get; set; }
        /// <summary>Money laid out per kilogram of output; only where there is a yield, no
        /// harvest weight and no animal revenue.</summary>
        public double? CostPerKg => YieldKg > 0 && CropHarvestT <= 0 && !AnimalRevenue.HasValue ? Cost / YieldKg : (double?)null;
    }
    public sealed class IncomePlan
    {
        public List<IncomeYear> Years { get; set; } = new List<IncomeYear>();
        /// <summary>The year the cumulative net first turns positive.</summary>
        public int? PaybackYear { get; set; }
        public double CostPerTreePerYear { get; set; }
        public double CostPerHectarePerYear { get; set; }
        /// <summary>Crops that have no price, so the account is short.</summary>
        public List<string> CropsWithoutPrice { get; set; } = new List<string>();

        /// <summary>
        /// Fixed caption shown with the figures.
        /// </summary>
        public string Label => "estimate - depends on the yield model and the prices entered";
    }
}
