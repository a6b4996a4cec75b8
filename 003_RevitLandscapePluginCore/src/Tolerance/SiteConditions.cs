using System.Collections.Generic;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Tolerance
{
    /// <summary>
    /// What we know about the ground the plant is going into.
    /// </summary>
    public sealed class SiteConditions
    {
        // ---- soils ----
        public string SoilType { get; set; }
        /// <summary>
        /// Figures stay null unless set; PlantFinder relies on this to evaluate one factor per
        /// instance.
        /// </summary>
        public double? SoilPh { get; set; }
        public double? UsableDepthM { get; set; }
        public string Drainage { get; set; }
        public string Compaction { get; set; }
        public double? SoilSalinityEce { get; set; }

        /// <summary>dS/m.</summary>
        public double? WaterSalinityEcw { get; set; }

        // ---- light ----
        public double? LightPercent { get; set; }

        // ---- climate, by month ----
        public double? TempMinC { get; set; }
        public double? TempMaxC { get; set; }
        /// <summary>
        /// PlantFinder sets both humidity ends, copying one into the other when only one is given.
        /// </summary>
        public double? HumidityMinPercent { get; set; }
        public double? HumidityMaxPercent { get; set; }
        public double?[] MonthlySwingC { get; set; }

        public bool SwingFromMeans { get; set; }

        /// <summary>
        /// PlantFinder sets both chill figures together; either may be null.
        /// </summary>
        public double? ChillHours { get; set; }
        public double? WeeksBelow12C { get; set; }

        public bool ChillFromMeans { get; set; }

        public bool IsCovered { get; set; }

        // ---- provenance ----
        public Dictionary<int, string> SensitiveMonths { get; set; } = new Dictionary<int, string>();
        public string ZoneName { get; set; }

        /// <summary>Which factor came from where.</summary>
        public Dictionary<string, string> ValueSources { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Get-only and created with the instance, so never null.
        /// </summary>
        public List<string> Notes { get; } = new List<string>();

        /// <summary>The source recorded for a factor, by the value's own key.</summary>
        public string SourceOf(string factorKey) =>
            ValueSources.TryGetValue(factorKey, out var s) ? s : null;
    }
}
