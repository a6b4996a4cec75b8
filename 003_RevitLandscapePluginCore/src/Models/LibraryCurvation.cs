/*
 * Turns one library JSON entry into a PlantSpeciesData row plus its library metadata.
 * FromServiceJson parses the text, copies the _library and _sources blocks into a
 * ServiceEntryInfo, removes the excluded paths, drops both metadata blocks, sets the id,
 * deserializes, and then fills any missing sub-objects and sizes through Defaults. The removals
 * happen on the JSON tree before deserialization, so excluded values never reach the row.
 * ImpactData holds optional derived values that are written only when set, and its Interpolate
 * reads a value off an age curve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using RevitLandscapePlugin.Core.Roots;

namespace RevitLandscapePlugin.Core.Models
{
    /// <summary>
    /// Derived data that is not part of the published species schema.
    /// Fields that are absent are left out when written.
    /// </summary>
    public sealed class ImpactData
    {
        /// <summary>
        /// Every property here is nullable and skipped when null on write, so an unset value is
        /// left out of the output rather than written as zero or empty.
        /// </summary>
        [JsonPropertyName("allergy_rating")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? AllergyRating { get; set; }
        [JsonPropertyName("allergy_rating_source")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string AllergyRatingSource { get; set; }

        [JsonPropertyName("allometry_type")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string AllometryType { get; set; }
        [JsonPropertyName("allometry_a")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? AllometryA { get; set; }
        [JsonPropertyName("allometry_b")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? AllometryB { get; set; }

        [JsonPropertyName("interception_storage_mm")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? InterceptionStorageMm { get; set; }

        /// <summary>
        /// Only a null list is left out; an empty list is still written as [].
        /// </summary>
        [JsonPropertyName("leaf_drop_months")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<int> LeafDropMonths { get; set; }
        [JsonPropertyName("litter_kg_per_m2_year")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? LitterKgPerM2Year { get; set; }

        [JsonPropertyName("fruit_drop_months")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<int> FruitDropMonths { get; set; }
        [JsonPropertyName("fruit_drop_kg_per_m2_year")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? FruitDropKgPerM2Year { get; set; }
        [JsonPropertyName("messy_fruit")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? MessyFruit { get; set; }
        [JsonPropertyName("flammability_class")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string FlammabilityClass { get; set; }

        [JsonPropertyName("yield_curve")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<AgeValue> YieldCurve { get; set; }

        [JsonPropertyName("sources")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, FieldSource> Sources { get; set; }

        /// <summary>True when no field is set.</summary>
        [JsonIgnore]
        public bool IsEmpty
        {
            get
            {
                // Whitespace-only strings and empty lists count as unset here, although the
                // serializer would still write them.
                return AllergyRating == null && string.IsNullOrWhiteSpace(AllergyRatingSource)
                    && string.IsNullOrWhiteSpace(AllometryType) && AllometryA == null && AllometryB == null
                    && InterceptionStorageMm == null
                    && (LeafDropMonths == null || LeafDropMonths.Count == 0) && LitterKgPerM2Year == null
                    && (FruitDropMonths == null || FruitDropMonths.Count == 0) && FruitDropKgPerM2Year == null
                    && MessyFruit == null && string.IsNullOrWhiteSpace(FlammabilityClass)
                    && (YieldCurve == null || YieldCurve.Count == 0)
                    && (Sources == null || Sources.Count == 0);
            }
        }

        /// <summary>Linear interpolation over the yield/growth curve. The last value is held.</summary>
        public static double? Interpolate(List<AgeValue> curve, double age)
        {
            // A null or empty curve gives null, not zero, so callers can tell "no curve" from a
            // zero value.
            if (curve == null || curve.Count == 0) return null;
            // Sorts a copy, so the points may arrive in any order and the caller's list is left as
            // it is.
            var points = curve.OrderBy(p => p.AgeYears).ToList();
            // Ages at or before the first point are clamped to the first value.
            if (age <= points[0].AgeYears) return points[0].Value;
            for (int i = 1; i < points.Count; i++)
            {
                if (age <= points[i].AgeYears)
                {
                    var a = points[i - 1];
                    var b = points[i];
                    // The floor on the span stops a division by zero when two points share an age.
                    var span = Math.Max(1e-9, b.AgeYears - a.AgeYears);
                    var t = (age - a.AgeYears) / span;
                    // Example: points (0 y, 0) and (10 y, 50) at age 4 give t = 0.4 and a value of
                    // 0 + 50 × 0.4 = 20.
                    return a.Value + (b.Value - a.Value) * t;
                }
            }
            // Past the last point, the last value is held instead of extrapolating.
            return points[points.Count - 1].Value;
        }
    }

    /// <summary>
    /// The _library block of a service response or a downloaded file, with
    /// the per-field citations of its _sources block.
    /// </summary>
    public sealed class ServiceEntryInfo
    {
        public string EntryId { get; set; }
        /// <summary>
        /// Stays 0 when the _library block or its version key is missing.
        /// </summary>
        public int Version { get; set; }
        public string Status { get; set; }
        public string Label { get; set; }
        /// <summary>Per field: the cited address, the cited text and the confidence.</summary>
        public Dictionary<string, (string Url, string CitedText, string Confidence)> Sources { get; } =
            new Dictionary<string, (string, string, string)>();
    }

    public static class LibraryImport
    {
        /// <summary>
        /// Turns one service entry (or one downloaded library file) into a
        /// PlantSpeciesData row.
        /// </summary>
        public static (PlantSpeciesData Row, ServiceEntryInfo Library) FromServiceJson(string json,
            ICollection<string> excludedPaths = null, string localId = null)
        {
            // A JSON literal null becomes a FormatException here; non-object JSON fails in
            // AsObject instead.
            var node = JsonNode.Parse(json)?.AsObject() ?? throw new FormatException("Not a library entry.");

            var library = new ServiceEntryInfo();
            if (node["_library"] is JsonObject lib)
            {
                // A missing key gives null, but a key whose value is not a JSON string makes
                // GetValue throw.
                library.EntryId = lib["entry_id"]?.GetValue<string>();
                library.Version = lib["version"]?.GetValue<int>() ?? 0;
                library.Status = lib["status"]?.GetValue<string>();
                library.Label = lib["label"]?.GetValue<string>();
            }
            if (node["_sources"] is JsonObject src)
            {
                foreach (var kv in src)
                {
                    // A cell that is not an object is still recorded, as a tuple of three nulls.
                    var cell = kv.Value as JsonObject;
                    library.Sources[kv.Key] = (
                        cell?["url"]?.GetValue<string>(),
                        cell?["cited_text"]?.GetValue<string>(),
                        cell?["confidence"]?.GetValue<string>());
                }
            }

            // Each excluded path is dotted, such as "trunk.height_at_maturity_m", and removes that
            // nested property before deserialization.
            foreach (var path in excludedPaths ?? Array.Empty<string>())
                Remove(node, path);
            if (node["_data_quality"] is JsonObject dq)
            {
                // Here the whole path string is used as a single key of the _data_quality map, so
                // its note for that field goes as well.
                foreach (var k in (excludedPaths ?? Array.Empty<string>()).ToList()) dq.Remove(k);
            }
            node.Remove("_library");
            node.Remove("_sources");
            // The id is taken, in order, from localId, the entry id, the id already in the JSON,
            // and finally the literal "researched".
            node["id"] = localId ?? library.EntryId ?? node["id"]?.GetValue<string>() ?? "researched";

            var row = JsonSerializer.Deserialize<PlantSpeciesData>(node.ToJsonString()) ?? throw new FormatException("Not a library entry.");
            // The three sub-objects are created before Defaults, which dereferences them without
            // null checks.
            row.Trunk = row.Trunk ?? new TrunkData();
            row.Foliage = row.Foliage ?? new FoliageData();
            row.Root = row.Root ?? new RootData();
            Defaults(row);

            row.DataQuality = row.DataQuality ?? new Dictionary<string, string>();
            // Example: entry "abc", version 3, no label, status "draft" gives "abc v3 (draft)".
            // This replaces any "_library" note that came with the data.
            row.DataQuality["_library"] = $"{library.EntryId} v{library.Version} ({library.Label ?? library.Status})";
            row.Operations = row.Operations ?? new List<PlantOperationData>();
            row.DormantMonths = row.DormantMonths ?? new List<int>();

            return (row, library);
        }

        /// <summary>
        /// Fills only values that are zero or negative. The order matters, because later defaults
        /// derive from the trunk's mature height. With everything unset: height 5, planting height
        /// min(1.5, 1.25) = 1.25, diameter max(5, 20) = 20, crown width max(1, 3.5) = 3.5, crown
        /// height 3, crown planting width min(0.8, 0.7) = 0.7, crown planting height min(1, 0.875)
        /// = 0.875, and root radius 3.5 × 0.75 = 2.625.
        /// </summary>
        private static void Defaults(PlantSpeciesData s)
        {
            if (s.Trunk.HeightAtMaturityM <= 0) s.Trunk.HeightAtMaturityM = 5;
            if (s.Trunk.HeightAtPlantingM <= 0) s.Trunk.HeightAtPlantingM = Math.Min(1.5, s.Trunk.HeightAtMaturityM * 0.25);
            if (s.Trunk.DiameterAtMaturityCm <= 0) s.Trunk.DiameterAtMaturityCm = Math.Max(5, s.Trunk.HeightAtMaturityM * 4);
            if (s.Trunk.DiameterAtPlantingCm <= 0) s.Trunk.DiameterAtPlantingCm = 2;
            if (s.Foliage.WidthAtMaturityM <= 0) s.Foliage.WidthAtMaturityM = Math.Max(1, s.Trunk.HeightAtMaturityM * 0.7);
            if (s.Foliage.HeightAtMaturityM <= 0) s.Foliage.HeightAtMaturityM = s.Trunk.HeightAtMaturityM * 0.6;
            if (s.Foliage.WidthAtPlantingM <= 0) s.Foliage.WidthAtPlantingM = Math.Min(0.8, s.Foliage.WidthAtMaturityM * 0.2);
            if (s.Foliage.HeightAtPlantingM <= 0) s.Foliage.HeightAtPlantingM = Math.Min(1, s.Trunk.HeightAtPlantingM * 0.7);
            if (s.Foliage.DensityAtPlanting <= 0) s.Foliage.DensityAtPlanting = 0.5;
            if (s.Foliage.DensityAtMaturity <= 0) s.Foliage.DensityAtMaturity = 0.6;
            if (s.Root.RadiusAtMaturityM <= 0) s.Root.RadiusAtMaturityM = s.Foliage.WidthAtMaturityM * 0.75;
            if (s.Root.DepthAtMaturityM <= 0) s.Root.DepthAtMaturityM = 1.5;
            if (s.Root.RadiusAtPlantingM <= 0) s.Root.RadiusAtPlantingM = 0.3;
            if (s.Root.DepthAtPlantingM <= 0) s.Root.DepthAtPlantingM = 0.4;
            if (s.MaturityYears <= 0) s.MaturityYears = 15;
            if (s.LifespanYears <= 0) s.LifespanYears = 80;
            // Falls back to the scientific name, and then to the id, when there is no common name.
            if (string.IsNullOrEmpty(s.CommonName)) s.CommonName = s.ScientificName ?? s.Id;
        }

        /// <summary>
        /// Walks the dotted path one segment at a time and returns quietly if any segment is
        /// missing or is not an object; only the last segment is removed.
        /// </summary>
        private static void Remove(JsonObject root, string path)
        {
            var parts = path.Split('.');
            JsonObject node = root;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                node = node[parts[i]] as JsonObject;
                if (node == null) return;
            }
            node.Remove(parts[parts.Length - 1]);
        }
    }
}
