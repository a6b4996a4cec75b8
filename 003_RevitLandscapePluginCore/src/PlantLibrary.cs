using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Tolerance;

namespace RevitLandscapePlugin.Core
{
    /// <summary>
    /// In-memory collection of plant species, built from a plant library JSON file.
    /// </summary>
    public sealed class PlantLibrary
    {
        /// <summary>
        /// Keys are case-insensitive only when the dictionary comes from LoadFromJson. The
        /// constructor keeps whatever comparer it is handed.
        /// </summary>
        private readonly Dictionary<string, PlantSpeciesData> _byId;

        private PlantLibrary(Dictionary<string, PlantSpeciesData> byId)
        {
            _byId = byId;
        }

        /// <summary>
        /// This is a live view: AddOrReplace and Remove show through it.
        /// </summary>
        public IReadOnlyDictionary<string, PlantSpeciesData> Species => _byId;

        public PlantSpeciesData Get(string speciesId)
        {
            // An unknown id throws rather than returning null. Use Contains to test first.
            if (!_byId.TryGetValue(speciesId, out var sp))
                throw new KeyNotFoundException($"No species with id '{speciesId}' in the loaded plant library.");
            return sp;
        }

        public bool Contains(string speciesId) => _byId.ContainsKey(speciesId);

        /// <summary>
        /// Sanity-check every species' tolerance block. Returns a list of human-readable
        /// problems (empty list = everything parsed cleanly).
        /// </summary>
        public List<string> ValidateTolerance()
        {
            var problems = new List<string>();
            foreach (var sp in _byId.Values)
            {
                foreach (var p in ToleranceValidator.Validate(sp.Tolerance))
                    problems.Add($"{sp.Id}: {p}");
            }
            return problems;
        }

        /// <summary>
        /// Species whose foliage record carries no real leaf area index. Their crown
        /// shade and canopy transpiration are then estimated from crown density alone,
        /// and the user should be told.
        /// </summary>
        public List<string> ValidateFoliage()
        {
            var problems = new List<string>();
            foreach (var sp in _byId.Values)
            {
                // Species with no foliage block are skipped rather than reported.
                if (sp.Foliage != null && sp.Foliage.LeafAreaIndexAtMaturityM2M2 <= 0)
                    problems.Add($"{sp.Id}: no leaf_area_index_at_maturity - crown shade and canopy "
                               + $"water use are estimated from density "
                               + $"(LAI ~{GrowthModel.EffectiveLeafAreaIndexAtMaturity(sp):0.0}) until a real value is entered");
            }
            return problems;
        }

        /// <summary>Add (or replace) a species by id.</summary>
        public void AddOrReplace(PlantSpeciesData species)
        {
            // Replaces without warning. Under the case-insensitive comparer, an id differing only
            // in case replaces the existing entry.
            _byId[species.Id] = species;
        }

        /// <summary>Remove a species by id. Returns true if it was present.</summary>
        public bool Remove(string speciesId)
        {
            return _byId.Remove(speciesId);
        }

        public static PlantLibrary LoadFromJson(string json)
        {
            var file = JsonSerializer.Deserialize<PlantLibraryFile>(json);
            // A missing or null species array is rejected. An empty array is accepted and gives an
            // empty library.
            if (file?.Species == null)
                throw new InvalidOperationException("Plant library JSON did not contain a 'species' array.");

            // Ids that differ only in letter case collide, and the later record wins. A null id
            // makes the dictionary indexer throw.
            var byId = new Dictionary<string, PlantSpeciesData>(StringComparer.OrdinalIgnoreCase);
            foreach (var sp in file.Species)
            {
                // Last one wins on duplicate ids.
                byId[sp.Id] = sp;
            }
            return new PlantLibrary(byId);
        }

        public static PlantLibrary LoadFromFile(string filePath)
        {
            string json = File.ReadAllText(filePath);
            return LoadFromJson(json);
        }
    }
}
