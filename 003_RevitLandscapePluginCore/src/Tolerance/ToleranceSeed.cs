/*
 * Supplies the species tolerance seed. Default lazily reads an embedded JSON resource once and
 * caches the result. Parse turns JSON into a seed and stamps every temperature and soil salinity
 * number as estimated reference data. For matches a species to its seed row by binomial and then
 * cultivar. Parse called directly builds a fresh, uncached seed from any JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Tolerance
{
    /// <summary>
    /// The packaged reference seed of species tolerances. Its numbers carry source
    /// <see cref="SourceKey"/> and confidence "estimated" on every record.
    /// </summary>
    public class ToleranceSeed
    {
        /// <summary>The note every reference-seed number carries.</summary>
        public const string SourceKey = "welrovia-reference";

        /// <summary>
        /// Cache behind Default; once it is set, even to an empty seed, the resource is not read
        /// again.
        /// </summary>
        private static ToleranceSeed _default;
        public static ToleranceSeed Default
        {
            get
            {
                if (_default != null) return _default;
                using (var shapes = typeof(ToleranceSeed).Assembly.GetManifestResourceStream(
                           "tolerance-seed.json"))
                {
                    // A missing resource gives an empty seed rather than an error, and that empty
                    // seed is cached like a real one.
                    if (shapes == null) return _default = new ToleranceSeed();
                    using (var reader = new StreamReader(shapes, System.Text.Encoding.UTF8))
                        return _default = Parse(reader.ReadToEnd());
                }
            }
        }

        public static ToleranceSeed Parse(string json)
        {
            // A JSON literal null deserializes to null and is replaced by an empty seed.
            var seed = JsonSerializer.Deserialize<ToleranceSeed>(json) ?? new ToleranceSeed();
            // Tag the numeric records as reference data, whatever the json says.
            foreach (var entry in seed.Species)
                foreach (var number in new[] { entry.TempMin, entry.TempMax, entry.SoilSalinity }
                             .Where(t => t != null))
                {
                    // Source and confidence are overwritten unconditionally, so whatever the JSON
                    // holds for these two fields never survives; absent blocks are skipped by the
                    // null filter above.
                    number.Source = SourceKey;
                    number.Confidence = "estimated";
                }
            return seed;
        }

        [JsonPropertyName("species")]
        public List<Entry> Species { get; set; } = new List<Entry>();

        // ── resolution ──────────────────────────────────────────────────────────

        /// <summary>
        /// The seed row for a species: same binomial, cultivar matching first and
        /// the cultivar-less species row as fallback. Null = unknown species.
        /// </summary>
        public Entry For(PlantSpeciesData species)
        {
            // Both the query and each row are reduced to a binomial by the same helper, so
            // comparisons ignore whatever that helper strips. A name that yields no binomial means
            // no row.
            var binomial = Production.ProductionProfiles.Binomial(species?.ScientificName);
            if (string.IsNullOrEmpty(binomial)) return null;
            var rows = Species
                .Where(e => string.Equals(
                    Production.ProductionProfiles.Binomial(e.ScientificName), binomial,
                    StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (rows.Count == 0) return null;
            var cultivar = Production.ProductionProfiles.CultivarOf(species);
            // With a cultivar, a case-insensitive cultivar match wins; otherwise, or when none
            // matches, the row with no cultivar is used. A species that has only cultivar rows,
            // none of them matching, therefore gives null.
            return (cultivar != null
                       ? rows.FirstOrDefault(e => string.Equals(e.Cultivar, cultivar,
                             StringComparison.OrdinalIgnoreCase))
                       : null)
                   ?? rows.FirstOrDefault(e => string.IsNullOrEmpty(e.Cultivar));
        }

        /// <summary>
        /// One seed row as read from JSON; only minimum temperature, maximum temperature and soil
        /// salinity carry numbers.
        /// </summary>
        public class Entry
        {
            [JsonPropertyName("scientific_name")] public string ScientificName { get; set; }
            [JsonPropertyName("cultivar")] public string Cultivar { get; set; }
            [JsonPropertyName("temp_min")] public NumericTolerance TempMin { get; set; }
            [JsonPropertyName("temp_max")] public NumericTolerance TempMax { get; set; }
            [JsonPropertyName("soil_salinity")] public NumericTolerance SoilSalinity { get; set; }
        }
    }
}
