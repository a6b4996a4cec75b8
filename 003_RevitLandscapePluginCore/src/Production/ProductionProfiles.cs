/*
 * Resolves a species' production data by stacking layers in a fixed order: the seed species entry
 * (falling back to the parent's binomial), the seed cultivar entry, the library parent, then the
 * species' own data. Each layer goes over the previous one through Merge. Merge and Overlay
 * reflect over public writable properties and work on a JSON round-tripped copy of the lower
 * layer. CrossCheck compares stand density times peak yield per tree against the stated
 * per-hectare yield range.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Production
{
    public static class ProductionProfiles
    {
        /// <summary>
        /// Default options shared by both Clone helpers.
        /// </summary>
        private static readonly JsonSerializerOptions CloneOptions = new JsonSerializerOptions();

        public static string Binomial(string scientificName)
        {
            if (string.IsNullOrWhiteSpace(scientificName)) return null;
            // Everything from the first quote mark onward is cut, then the rest is split on
            // spaces. Example: "Malus x domestica 'Gala'" gives [Malus, x, domestica], which
            // becomes "Malus domestica".
            var head = Regex.Replace(scientificName, @"['""‘’].*$", string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Dropping hybrid markers lets "Malus × domestica" and "Malus domestica" match. Words
            // after the second are discarded.
            var parts = head.Where(w =>
                    w != "x" &&
                    w != "×")
                .Take(2);
            return string.Join(" ", parts);
        }

        public static string CultivarOf(PlantSpeciesData species)
        {
            // A quoted cultivar in the scientific name takes priority over Variety.
            var quoted = Regex.Match(species?.ScientificName ?? string.Empty, @"['‘’""]([^'‘’""]+)['‘’""]");
            if (quoted.Success) return quoted.Groups[1].Value.Trim();
            var variety = species?.Variety?.Trim();
            if (string.IsNullOrEmpty(variety)) return null;
            var paren = variety.IndexOf('(');
            // Only text before the first "(" is kept, so "Bramley (cooking)" becomes "Bramley". A
            // "(" at index 0 returns the whole variety.
            return paren > 0 ? variety.Substring(0, paren).Trim() : variety;
        }

        public static ResolvedProduction Resolve(PlantSpeciesData species, Func<string, PlantSpeciesData> byId = null, ProductionSeed seed = null)
        {
            if (species == null) return null;
            // Plants marked male get no production data at all.
            if (string.Equals(species.Pollination?.PlantSex, "male", StringComparison.OrdinalIgnoreCase)) return null;
            seed = seed ?? ProductionSeed.Default;

            var binomial = Binomial(species.ScientificName);
            var cultivar = CultivarOf(species);
            var resolved = new ResolvedProduction { SpeciesId = species.Id, Binomial = binomial, Cultivar = cultivar };

            ProductionData merged = null;

            // The parent is looked up only when Inherits is set and byId is supplied.
            var parent = species.Production?.Inherits != null ? byId?.Invoke(species.Production.Inherits) : null;
            var parentBinomial = parent != null ? Binomial(parent.ScientificName) : null;
            var speciesEntry = seed.SpeciesOf(binomial) ?? (parentBinomial != null ? seed.SpeciesOf(parentBinomial) : null);
            if (speciesEntry?.Production != null) { merged = Merge(merged, speciesEntry.Production); resolved.Layers.Add("Reference: " + (speciesEntry.Name ?? speciesEntry.ScientificName)); }

            // The cultivar is matched only under the species' own binomial, never the parent's.
            var cultivarEntry = seed.CultivarOf(binomial, cultivar);
            if (cultivarEntry?.Production != null) { merged = Merge(merged, cultivarEntry.Production); resolved.Layers.Add("Reference: " + cultivarEntry.Cultivar); }

            // A parent with the same Id is skipped so the species' own data is not applied twice.
            if (parent?.Production != null && parent.Id != species.Id) { merged = Merge(merged, parent.Production); resolved.Layers.Add("Library: " + parent.Id); }
            if (species.Production != null) { merged = Merge(merged, species.Production); resolved.Layers.Add("Library: " + species.Id); }

            // Merge ORs Productive, so any one productive layer is enough. Null is returned when
            // no layer applied.
            if (merged == null || !merged.Productive) return null;
            resolved.Data = merged;
            return resolved;
        }

        public static ProductionData Merge(ProductionData under, ProductionData over)
        {
            // With one side null, a copy of the other is returned; with both null, the result is
            // null.
            if (over == null) return Clone(under);
            if (under == null) return Clone(over);

            var merged = Clone(under);
            foreach (var p in typeof(ProductionData).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite))
            {
                switch (p.Name)
                {
                    case nameof(ProductionData.Productive):
                        // OR means a later layer can never turn off productivity that an earlier
                        // one set.
                        merged.Productive = under.Productive || over.Productive;
                        break;
                    case nameof(ProductionData.Systems):
                        if (over.Systems == null) break;
                        merged.Systems = merged.Systems ?? new System.Collections.Generic.Dictionary<string, ManagementProfile>();
                        // Systems with the same key are combined property by property through
                        // Overlay; new keys are added.
                        foreach (var kv in over.Systems)
                            merged.Systems[kv.Key] = Overlay(merged.Systems.TryGetValue(kv.Key, out var existing) ? existing : null, kv.Value);
                        break;
                    case nameof(ProductionData.Products):
                        if (over.Products == null) break;
                        merged.Products = merged.Products ?? new System.Collections.Generic.List<ProductDef>();
                        foreach (var item in over.Products)
                        {
                            // Products are replaced whole by Id, and new Ids are appended.
                            var i = merged.Products.FindIndex(x => x.Id == item.Id);
                            if (i >= 0) merged.Products[i] = item; else merged.Products.Add(item);
                        }
                        break;
                    case nameof(ProductionData.HarvestRates):
                        if (over.HarvestRates == null) break;
                        merged.HarvestRates = merged.HarvestRates ?? new System.Collections.Generic.Dictionary<string, ProductionValue>();
                        // Each harvest-rate key from the upper layer replaces the lower entry
                        // wholesale.
                        foreach (var kv in over.HarvestRates) merged.HarvestRates[kv.Key] = kv.Value;
                        break;
                    case nameof(ProductionData.SourceIds):
                        if (over.SourceIds != null) merged.SourceIds = (merged.SourceIds ?? new System.Collections.Generic.List<string>()).Concat(over.SourceIds).Distinct().ToList();
                        break;
                    case nameof(ProductionData.PriceDefaults):
                        // Price defaults are concatenated without Distinct, so repeated entries
                        // accumulate across layers.
                        if (over.PriceDefaults != null) merged.PriceDefaults = (merged.PriceDefaults ?? new System.Collections.Generic.List<PriceDefault>()).Concat(over.PriceDefaults).ToList();
                        break;
                    case nameof(ProductionData.Notes):
                        if (over.Notes != null) merged.Notes = (merged.Notes ?? new System.Collections.Generic.List<string>()).Concat(over.Notes).Distinct().ToList();
                        break;
                    default:
                        var overValue = p.GetValue(over);
                        // The upper value wins unless it is null or an empty collection, so an
                        // empty list does not wipe the lower one. Non-nullable value types are
                        // never null, so the upper layer's value always replaces them.
                        if (overValue != null && !(overValue is System.Collections.ICollection c && c.Count == 0)) p.SetValue(merged, overValue);
                        break;
                }
            }
            return merged;
        }

        public static ManagementProfile Overlay(ManagementProfile under, ManagementProfile over)
        {
            if (over == null) return Clone(under);
            if (under == null) return Clone(over);
            var merged = Clone(under);
            foreach (var p in typeof(ManagementProfile).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite))
            {
                var v = p.GetValue(over);
                // ProductionValue and list values are cloned so the result shares none of them
                // with over. Unlike Merge, an empty list here does replace the lower one.
                if (v != null) p.SetValue(merged, v is ProductionValue || v is System.Collections.IList ? Clone(v, p.PropertyType) : v);
            }
            return merged;
        }

        public static string CrossCheck(ManagementProfile p)
        {
            var density = p?.DensityTreesHa?.Get(RangePick.Typ);
            var peak = p?.PeakYieldKgTree?.Get(RangePick.Typ);
            var yearly = p?.YieldTHa;
            // Null, meaning no complaint, whenever density, peak yield or the yearly range is
            // missing.
            if (density == null || peak == null || yearly == null || !yearly.HasValue) return null;
            // Expected t/ha = trees/ha × kg/tree × multiplier / 1000. Example: 400 × 50 × 1 / 1000
            // = 20.
            var expected = density.Value * peak.Value * (p.YieldMultiplier ?? 1) / 1000.0;
            var lo = yearly.Get(RangePick.Min) ?? 0;
            var hi = yearly.Get(RangePick.Max) ?? double.MaxValue;
            // The tolerance runs from half the minimum to 1.5 times the maximum. A missing minimum
            // counts as 0 and a missing maximum as unbounded. Example: 20 against 8–12 fails,
            // since 20 > 18.
            if (expected >= lo * 0.5 && expected <= hi * 1.5) return null;
            return string.Format("{0:0} trees/ha x {1:0.#} kg/tree = {2:0.#} t/ha, outside the {3:0.#}-{4:0.#} t/ha range",
                density.Value, peak.Value, expected, lo, hi);
        }

        /// <summary>
        /// Deep copy by serialising and deserialising; only what the serializer writes survives.
        /// </summary>
        private static T Clone<T>(T value) where T : class
            => value == null ? null : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, CloneOptions), CloneOptions);
        /// <summary>
        /// Non-generic form, used with the property's declared type.
        /// </summary>
        private static object Clone(object value, Type type)
            => JsonSerializer.Deserialize(JsonSerializer.Serialize(value, type, CloneOptions), type, CloneOptions);
    }
}
