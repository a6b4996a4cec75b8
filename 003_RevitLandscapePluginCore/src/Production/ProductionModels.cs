/*
 * Loads reference production data from a JSON seed embedded in the assembly and finds entries by
 * binomial, or by binomial plus cultivar. ResolvedProduction wraps already-merged ProductionData.
 * It turns a management-system key into one profile by walking the BasedOn chain and stacking the
 * layers with ProductionProfiles.Overlay. Seed lookups normalise each entry's scientific name
 * through ProductionProfiles.Binomial and compare case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Production
{
    public sealed class ProductionSeed
    {
        [System.Text.Json.Serialization.JsonPropertyName("species")]
        public List<Entry> Species { get; set; } = new List<Entry>();

        [System.Text.Json.Serialization.JsonPropertyName("cultivars")]
        public List<Entry> Cultivars { get; set; } = new List<Entry>();

        [System.Text.Json.Serialization.JsonPropertyName("sources")]
        public Dictionary<string, SourceRef> Sources { get; set; } = new Dictionary<string, SourceRef>();

        public sealed class Entry
        {
            [System.Text.Json.Serialization.JsonPropertyName("scientific_name")]
            public string ScientificName { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("cultivar")]
            public string Cultivar { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("name")]
            public string Name { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("production")]
            public ProductionData Production { get; set; }
        }

        /// <summary>
        /// Filled on first access to Default; later reads return the same instance.
        /// </summary>
        private static ProductionSeed _default;
        public static ProductionSeed Default
        {
            get
            {
                if (_default != null) return _default;
                using (var s = typeof(ProductionSeed).Assembly.GetManifestResourceStream("production-seed.json"))
                {
                    // When the resource is absent, an empty seed is cached, so later reads do not
                    // look again.
                    if (s == null) return _default = new ProductionSeed();
                    using (var r = new System.IO.StreamReader(s))
                        _default = Parse(r.ReadToEnd());
                }
                return _default;
            }
        }

        public static ProductionSeed Parse(string json)
        {
            // A JSON literal null deserialises to null and is replaced by an empty seed; malformed
            // JSON throws.
            return System.Text.Json.JsonSerializer.Deserialize<ProductionSeed>(json) ?? new ProductionSeed();
        }

        public Entry SpeciesOf(string binomial)
        {
            // Returns the first match in seed order. A null binomial matches entries whose
            // scientific name is blank, because Binomial returns null for those.
            return Species.FirstOrDefault(e => string.Equals(ProductionProfiles.Binomial(e.ScientificName), binomial, StringComparison.OrdinalIgnoreCase));
        }

        public Entry CultivarOf(string binomial, string cultivar)
        {
            // A blank cultivar returns null without scanning the list. Both sides are trimmed
            // before the case-insensitive compare.
            if (string.IsNullOrWhiteSpace(cultivar)) return null;
            return Cultivars.FirstOrDefault(e =>
                string.Equals(ProductionProfiles.Binomial(e.ScientificName), binomial, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(e.Cultivar?.Trim(), cultivar.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class ResolvedProduction
    {
        public string SpeciesId { get; set; }
        public string Binomial { get; set; }
        public string Cultivar { get; set; }
        public ProductionData Data { get; set; }
        public List<string> Layers { get; set; } = new List<string>();

        /// <summary>
        /// Fallback order is the explicit DefaultSystem, then the first key in dictionary order,
        /// then "rainfed". Data must be set before this is read.
        /// </summary>
        public string DefaultSystem => Data.DefaultSystem ?? Data.Systems?.Keys.FirstOrDefault() ?? "rainfed";

        public IEnumerable<string> SystemKeys => Data.Systems?.Keys ?? Enumerable.Empty<string>();

        public ManagementProfile System(string key)
        {
            if (Data.Systems == null || Data.Systems.Count == 0) return null;
            // A null or unknown key falls back to the default system when that key exists,
            // otherwise to the first key.
            if (key == null || !Data.Systems.ContainsKey(key))
                key = Data.Systems.ContainsKey(DefaultSystem) ? DefaultSystem : Data.Systems.Keys.First();

            // The chain runs from the requested profile up through BasedOn. The seen set stops a
            // cycle, and a BasedOn naming a missing key ends the chain. Example: "irrigated" based
            // on "rainfed" gives [irrigated, rainfed], reversed to [rainfed, irrigated], so
            // irrigated values are laid over rainfed.
            var chain = new List<ManagementProfile>();
            var seen = new HashSet<string>();
            var cursor = key;
            while (cursor != null && seen.Add(cursor) && Data.Systems.TryGetValue(cursor, out var current))
            {
                chain.Add(current);
                cursor = current.BasedOn;
            }
            chain.Reverse();

            ManagementProfile merged = null;
            foreach (var layer in chain) merged = ProductionProfiles.Overlay(merged, layer);
            // The result reports the requested profile's own BasedOn rather than whatever value
            // the overlays left.
            if (merged != null) merged.BasedOn = Data.Systems[key].BasedOn;
            return merged;
        }

        public bool WarnsIn(string systemKey)
        {
            var s = System(systemKey);
            // True only when the resolved system lists this cultivar, compared case-insensitively.
            // A null cultivar never warns.
            return s?.WarnCultivars != null && Cultivar != null && s.WarnCultivars.Any(c => string.Equals(c, Cultivar, StringComparison.OrdinalIgnoreCase));
        }
    }
}
