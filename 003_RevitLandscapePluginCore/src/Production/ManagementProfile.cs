using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Production
{
    /// <summary>
    /// The production values of one management system (rainfed, irrigated) of a species: bearing
    /// ages, peak yield, decline and lifespan as ranges, and the system's own adjustments. A
    /// system may be based on another one of the same species and override part of it.
    /// </summary>
    public sealed class ManagementProfile
    {
        /// <summary>Key of the system this one overlays.</summary>
        [JsonPropertyName("based_on")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string BasedOn { get; set; }

        [JsonPropertyName("first_harvest_age")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ProductionValue FirstHarvestAge { get; set; }

        [JsonPropertyName("full_production_age")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ProductionValue FullProductionAge { get; set; }

        [JsonPropertyName("peak_yield_kg_tree")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ProductionValue PeakYieldKgTree { get; set; }

        /// <summary>Used with the planting density when no per-tree peak is given.</summary>
        [JsonPropertyName("peak_yield_kg_ha")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ProductionValue PeakYieldKgHa { get; set; }

        /// <summary>Years at full production before the decline starts.</summary>
        [JsonPropertyName("plateau_years")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ProductionValue PlateauYears { get; set; }

        [JsonPropertyName("decline_start_age")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ProductionValue DeclineStartAge { get; set; }

        [JsonPropertyName("decline_rate_pct_year")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ProductionValue DeclineRatePctYear { get; set; }

        [JsonPropertyName("productive_lifespan_years")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ProductionValue ProductiveLifespanYears { get; set; }

        /// <summary>0 (regular) to 1 (a full off year every second year).</summary>
        [JsonPropertyName("alternate_bearing_factor")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ProductionValue AlternateBearing { get; set; }

        /// <summary>Planting density the yields refer to; also the cross-check.</summary>
        [JsonPropertyName("density_trees_ha")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ProductionValue DensityTreesHa { get; set; }

        /// <summary>Yield per hectare, for the cross-check of density times peak.</summary>
        [JsonPropertyName("yield_t_ha")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ProductionValue YieldTHa { get; set; }

        /// <summary>Water supply (share of the crop's demand) the values were measured under.</summary>
        [JsonPropertyName("reference_supply_ratio")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ProductionValue ReferenceSupplyRatio { get; set; }

        /// <summary>(age, share of the plateau) points; when given they shape the curve.</summary>
        [JsonPropertyName("age_curve")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<double[]> AgeCurve { get; set; }

        /// <summary>Where the age curve comes from: starts with "sourced", "derived" or anything else (an assumption).</summary>
        [JsonPropertyName("age_curve_status")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string AgeCurveStatus { get; set; }

        /// <summary>Replacement horizon; wins over the productive lifespan.</summary>
        [JsonPropertyName("economic_life_years")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? EconomicLifeYears { get; set; }

        [JsonPropertyName("yield_multiplier")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? YieldMultiplier { get; set; }

        /// <summary>Years added to every bearing age; negative brings bearing forward.</summary>
        [JsonPropertyName("first_harvest_shift_years")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? FirstHarvestShiftYears { get; set; }

        [JsonPropertyName("irrigation_required")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? IrrigationRequired { get; set; }

        [JsonPropertyName("allowed_cultivars")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string> AllowedCultivars { get; set; }

        /// <summary>Cultivars not suited to this system; a run warns when one is planted.</summary>
        [JsonPropertyName("warn_cultivars")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string> WarnCultivars { get; set; }

        [JsonPropertyName("note")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Note { get; set; }
    }

    /// <summary>The management system keys a production profile is given for.</summary>
    public static class ManagementSystems
    {
        public const string Rainfed = "rainfed";
        public const string Irrigated = "irrigated";

        public static readonly string[] All = { Rainfed, Irrigated };

        /// <summary>True for a system that is watered (any key naming irrigation).</summary>
        public static bool IsIrrigated(string system)
            => system != null && system.IndexOf("irrigat", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>"rainfed" reads "Rainfed"; underscores become spaces.</summary>
        public static string DisplayName(string system)
        {
            if (string.IsNullOrWhiteSpace(system)) return string.Empty;
            string s = system.Trim().Replace('_', ' ');
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }
    }
}
