/*
 * Resolves a species' salinity parameters by stacking the plant library's own salinity block over
 * rows from a bundled JSON table, field by field, and records a label for each layer used. The
 * table is loaded once from an embedded resource and cached in a static field. A missing resource
 * gives an empty table, so lookups find nothing. Row lookup matches the binomial and puts a
 * cultivar-specific row ahead of the general row. The file also defines scenario settings with a
 * Clone that copies the measurement dictionary, per-plant and per-(zone, species) records, and the
 * site run that filters units down to those actually simulated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Production;

namespace RevitLandscapePlugin.Core.Salinity
{
    /// <summary>Bundled reference table, asset salinity-seed.json, matched by scientific_name (+ cultivar). Everything read here is shown as "WelroVia reference seed, needs review", never as the result of a site experiment.</summary>
    public sealed class SalinitySeed
    {
        /// <summary>
        /// Cache filled by the first read of Default; it is also set when the resource is missing,
        /// so the lookup is not repeated.
        /// </summary>
        private static SalinitySeed _default;
        [JsonPropertyName("species")] public List<Entry> Species { get; set; } = new();

        public static SalinitySeed Default
        {
            get
            {
                if (_default != null) return _default;
                using (var s = typeof(SalinitySeed).Assembly.GetManifestResourceStream("salinity-seed.json"))
                {
                    // A missing resource is cached as an empty table, so every later RowsFor call
                    // yields nothing.
                    if (s is null) return _default = new SalinitySeed();
                    using (var reader = new StreamReader(s))
                        _default = Parse(reader.ReadToEnd());
                }
                return _default;
            }
        }

        /// <summary>
        /// JSON consisting of the literal null deserialises to null and is replaced by an empty
        /// table. Malformed JSON throws a JsonException.
        /// </summary>
        public static SalinitySeed Parse(string json) =>
            JsonSerializer.Deserialize<SalinitySeed>(json) ?? new SalinitySeed();

        /// <summary>
        /// Yields at most two rows, the cultivar row first and then the row with an empty cultivar,
        /// because Resolve lets earlier layers win each field. If the species' cultivar is X and
        /// the table holds rows for (binomial, X) and (binomial, empty), both are returned in that
        /// order. With no cultivar, only the general row is returned.
        /// </summary>
        public IEnumerable<Entry> RowsFor(PlantSpeciesData species)
        {
            string binomial = ProductionProfiles.Binomial(species?.ScientificName);
            // A null species or an empty binomial yields no rows at all.
            if (string.IsNullOrEmpty(binomial)) yield break;
            var rows = Species
                .Where(e => string.Equals(ProductionProfiles.Binomial(e.ScientificName), binomial, StringComparison.OrdinalIgnoreCase))
                .ToList();
            string cultivar = ProductionProfiles.CultivarOf(species);
            // When several rows share the same cultivar, FirstOrDefault keeps the one that comes
            // first in the file.
            var byCultivar = cultivar is null ? null : rows.FirstOrDefault(e =>
                string.Equals(e.Cultivar, cultivar, StringComparison.OrdinalIgnoreCase));
            if (byCultivar is not null) yield return byCultivar;
            var general = rows.FirstOrDefault(e => string.IsNullOrEmpty(e.Cultivar));
            if (general is not null) yield return general;
        }

        public sealed class Entry
        {
            [JsonPropertyName("scientific_name")] public string ScientificName { get; set; }
            [JsonPropertyName("cultivar")] public string Cultivar { get; set; }
            [JsonPropertyName("salinity")] public SalinityData Values { get; set; }
        }

        /// <summary>Attribute values are per-field. The plant library's own salinity block is the top layer, the bundled seed fills whatever the library leaves empty. Null field means unknown, not stored as a guessed number.</summary>
        public SalinityData Resolve(PlantSpeciesData species, List<string> sources = null)
        {
            // List order is priority order: the library block, then the cultivar seed row, then
            // the general seed row.
            var layers = new List<(SalinityData Data, string Source)>();
            // An empty library block is left out entirely, so it neither supplies values nor
            // appears among the sources.
            if (species?.Salinity is { IsEmpty: false })
                layers.Add((species.Salinity, "Plant library salinity block" + (string.IsNullOrWhiteSpace(species.Salinity.Source) ? "" : $" ({species.Salinity.Source})")));
            foreach (var row in RowsFor(species).Where(r => r.Values is not null))
                layers.Add((row.Values, "WelroVia reference seed, needs review" + (string.IsNullOrWhiteSpace(row.Values.Source) ? "" : $" ({row.Values.Source})")));
            // Returns the value from the earliest layer that has one. For example, if the library
            // EceThreshold is null, the cultivar row has 3.0 and the general row has 2.5, the
            // result is 3.0. If no layer has a value, it stays null.
            T? First<T>(Func<SalinityData, T?> get) where T : struct
            {
                foreach (var layer in layers)
                {
                    T? v = get(layer.Data);
                    if (v.HasValue) return v;
                }
                return null;
            }
            // Whitespace-only strings count as missing, so a lower layer can still supply the
            // value.
            string FirstS(Func<SalinityData, string> get)
            {
                foreach (var layer in layers)
                {
                    string v = get(layer.Data);
                    if (!string.IsNullOrWhiteSpace(v)) return v;
                }
                return null;
            }
            var merged = new SalinityData
            {
                EceThreshold = First(s => s.EceThreshold),
                SlopePercent = First(s => s.SlopePercent),
                ToleranceClass = FirstS(s => s.ToleranceClass),
                EceVegThreshold = First(s => s.EceVegThreshold),
                SlopeVegPercent = First(s => s.SlopeVegPercent),
                Ky = First(s => s.Ky),
                KcbMature = First(s => s.KcbMature),
                DepletionFraction = First(s => s.DepletionFraction),
                FoliarSensitivityClass = FirstS(s => s.FoliarSensitivityClass),
                ClToleranceMeqPerL = First(s => s.ClToleranceMeqPerL),
                NaToleranceMeqPerL = First(s => s.NaToleranceMeqPerL),
                BoronThresholdMgPerL = First(s => s.BoronThresholdMgPerL),
                EspTolerancePercent = First(s => s.EspTolerancePercent),
                MortalityEce = First(s => s.MortalityEce),
            };
            // Arrays and stage-limit collections are taken whole from the first layer that has a
            // non-empty one; they are never merged element by element.
            merged.RootDistribution = layers.Select(l => l.Data.RootDistribution).FirstOrDefault(v => v is not null && v.Length > 0);
            merged.Basis = FirstS(s => s.Basis);
            merged.StageLimits = layers.Select(l => l.Data.StageLimits).FirstOrDefault(v => v is not null && v.Count > 0);
            merged.Ec50 = First(s => s.Ec50);
            merged.SigmoidP = First(s => s.SigmoidP);
            merged.LeafToxicClPercent = First(s => s.LeafToxicClPercent);
            merged.LeafToxicNaPercent = First(s => s.LeafToxicNaPercent);
            merged.SarMax = First(s => s.SarMax);
            merged.RootstockExclusion = FirstS(s => s.RootstockExclusion);
            merged.Confidence = FirstS(s => s.Confidence);
            merged.SourceUrl = FirstS(s => s.SourceUrl);
            merged.SourceSetting = FirstS(s => s.SourceSetting);
            // Every layer's label is listed, even one that supplied no field. With no layers the
            // source is null and every merged field is null too.
            merged.Source = layers.Count == 0 ? null : string.Join("; ", layers.Select(l => l.Source));
            // The optional list receives the same labels in priority order.
            sources?.AddRange(layers.Select(l => l.Source));
            return merged;
        }
    }

    public sealed class SalinityScenario
    {
        public string Name { get; set; } = "A";
        public bool UseDesignProgram { get; set; } = true;
        public double TargetLeachingFraction { get; set; } = 0.15;
        public int LeachingMonth { get; set; } = 10;
        public string Method { get; set; }
        public double BlendWaterEc { get; set; } = 0.5;
        public double BlendShare { get; set; }
        public bool Leaching { get; set; }
        public double? LeachingWaterEc { get; set; }
        public double GypsumTonsPerHa { get; set; }
        public int GypsumEveryYears { get; set; } = 3;
        public SalinityYieldModel YieldModel { get; set; }
        public int Years { get; set; } = 20;
        public int Runs { get; set; } = 20;
        public int Seed { get; set; } = 1;
        /// <summary>Field measurements keyed by method, matched case-insensitively.</summary>
        public Dictionary<string, List<FieldMeasurement>> Measurements { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// MemberwiseClone is shallow, so only Measurements is replaced. Adding or removing keys on
        /// the copy leaves the original untouched, but the lists stored under each key are still
        /// shared.
        /// </summary>
        public SalinityScenario Clone()
        {
            var copy = (SalinityScenario)MemberwiseClone();
            // A null dictionary becomes an empty one, and the case-insensitive comparer is
            // reapplied whatever the source used.
            copy.Measurements = new Dictionary<string, List<FieldMeasurement>>(Measurements ?? new Dictionary<string, List<FieldMeasurement>>(), StringComparer.OrdinalIgnoreCase);
            return copy;
        }
    }

    /// <summary>One tree.</summary>
    public sealed class SalinityPlant
    {
        public int Id { get; set; }
        public string SpeciesId { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double AgeYears { get; set; }
        public string ZoneId { get; set; }
        public string Method { get; set; }
        public string HydrozoneId { get; set; }
    }

    /// <summary>One treatment: a distinct (zone, species) simulation whose result is shared by its plants.</summary>
    public sealed class SalinityUnit
    {
        public string ZoneId { get; set; }
        public string ZoneName { get; set; }
        public string SpeciesId { get; set; }
        public string SpeciesName { get; set; }
        /// <summary>The species' variety (cultivar), when the library names one.</summary>
        public string VarietyName { get; set; }
        public double MeanAge { get; set; }
        public double GroundAreaPerPlantM2 { get; set; }
        public string Method { get; set; }
        public string ScheduleSource { get; set; }
        public SalinityResponse Response { get; set; }
        public List<int> PlantIds { get; } = new();
        public SalinityRunInput Input { get; set; }
        public SalinityEnsembleResult Result { get; set; }
        public List<SalinityAlert> Alerts { get; } = new();
        public string Skipped { get; set; }
        public string Name => SpeciesName + " - " + ZoneName;
        /// <summary>True when no plant stands in the unit, so there is nothing to report.</summary>
        public bool IsEmpty => PlantIds.Count == 0;
    }

    /// <summary>Many treatments under one scenario; units that were skipped or have no result are left out of the simulated set.</summary>
    public sealed class SalinitySiteRun
    {
        public SalinityScenario Scenario { get; set; }
        public SalinitySiteRun Compare { get; set; }
        /// <summary>
        /// Taken from the local date at construction, not when the run is used.
        /// </summary>
        public int StartYear { get; set; } = System.DateTime.Today.Year;
        public List<SalinityUnit> Units { get; } = new();
        public List<string> Notes { get; } = new();
        /// <summary>
        /// Re-evaluated on each enumeration, so it reflects later changes to Skipped or Result.
        /// </summary>
        public IEnumerable<SalinityUnit> Simulated => Units.Where(u => u.Skipped is null && u.Result is not null);
        /// <summary>
        /// Returns null for a plant whose unit was skipped or has no result, or that belongs to no
        /// unit. A plant listed in two units resolves to the first one.
        /// </summary>
        public SalinityUnit UnitOf(int plantId) => Simulated.FirstOrDefault(u => u.PlantIds.Contains(plantId));
    }
}
