/*
 * Holds one species' tolerance record as it is read from and written to JSON under snake_case
 * names. It has numeric bands, string-keyed integer tables with their meta objects, and free-text
 * fields. Every serialized member is left out when null, so an absent JSON field and a null
 * property mean the same thing. The chill members are never serialized and must be filled in code
 * after loading. IsEmpty reports whether any serialized data is present.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Tolerance
{
    /// <summary>
    /// PlantSpeciesData.Tolerance, one to one.
    /// </summary>
    public sealed class SpeciesTolerance
    {
        /// <summary>
        /// An empty table counts as absent in IsEmpty, the same as a null one.
        /// </summary>
        [JsonPropertyName("soil_type")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, int> SoilType { get; set; }

        [JsonPropertyName("soil_type_meta")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ToleranceMeta SoilTypeMeta { get; set; }

        [JsonPropertyName("soil_depth")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public NumericTolerance SoilDepth { get; set; }

        [JsonPropertyName("drainage")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, int> Drainage { get; set; }

        [JsonPropertyName("drainage_meta")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ToleranceMeta DrainageMeta { get; set; }

        [JsonPropertyName("compaction")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, int> Compaction { get; set; }

        [JsonPropertyName("compaction_meta")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ToleranceMeta CompactionMeta { get; set; }

        [JsonPropertyName("soil_ph")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public NumericTolerance SoilPh { get; set; }

        [JsonPropertyName("soil_salinity")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public NumericTolerance SoilSalinity { get; set; }

        [JsonPropertyName("water_salinity")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public NumericTolerance WaterSalinity { get; set; }

        [JsonPropertyName("light")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public NumericTolerance Light { get; set; }

        /// <summary>
        /// A label alone, with no light band, is enough to make the record non-empty.
        /// </summary>
        [JsonPropertyName("light_label")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string LightLabel { get; set; }

        [JsonPropertyName("temp_min")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public NumericTolerance TempMin { get; set; }

        [JsonPropertyName("temp_max")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public NumericTolerance TempMax { get; set; }

        [JsonPropertyName("thermal_shock")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ThermalShockTolerance ThermalShock { get; set; }

        [JsonPropertyName("humidity")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public NumericTolerance Humidity { get; set; }

        [JsonPropertyName("salt_spray")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string SaltSpray { get; set; }

        /// <summary>
        /// Sources alone keep IsEmpty false, even when no tolerance values are present.
        /// </summary>
        [JsonPropertyName("sources")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string> Sources { get; set; }

        /// <summary>
        /// JSON ignores these chill figures in both directions, so they live only in memory and
        /// read as null after deserializing.
        /// </summary>
        [JsonIgnore]
        public double? ChillHoursNeeded { get; set; }

        [JsonIgnore]
        public double? ChillWeeksNeeded { get; set; }

        /// <summary>What the chill figures came from.</summary>
        [JsonIgnore]
        public string ChillSource { get; set; }

        /// <summary>
        /// Empty dictionaries, lists and strings count as absent. Thermal shock counts only when
        /// its own IsEmpty is false. The three meta objects and the chill members are not checked,
        /// so a record holding only those is still empty.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty =>
            SoilDepth == null && (Drainage == null || Drainage.Count == 0)
            && (Compaction == null || Compaction.Count == 0)
            && (SoilType == null || SoilType.Count == 0)
            && SoilPh == null && SoilSalinity == null && WaterSalinity == null
            && Light == null && string.IsNullOrEmpty(LightLabel) && TempMin == null
            && TempMax == null && Humidity == null && string.IsNullOrEmpty(SaltSpray)
            && (Sources == null || Sources.Count == 0)
            && (ThermalShock == null || ThermalShock.IsEmpty);
    }
}
