/*
 * Holds the bundled feed data: feeds with their nutrient values, price and inclusion limits,
 * manure nutrient figures per species, and the figures for feed grown on the farm. The whole
 * library is deserialized from the embedded resource "feed-library.json" the first time Default is
 * read. It is then cached in a static field, so every caller shares one instance. Feed finds an
 * item by id within that list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Livestock
{
    // A feed's place in a ration. Forages build the roughage fraction; energy
    // and protein feeds round the ration up to the needs of the stage.
    public sealed class FeedItem
    {
        [JsonPropertyName("id")] public string Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("dm")] public double Dm { get; set; }
        // Metabolisable energy, MJ/kg DM; null where not fed to ruminants.
        [JsonPropertyName("me")] public double? Me { get; set; }
        [JsonPropertyName("cp")] public double Cp { get; set; }
        [JsonPropertyName("ca")] public double Ca { get; set; }
        // kcal of metabolisable energy per kg DM, for poultry.
        [JsonPropertyName("kcal")] public double? Kcal { get; set; }
        [JsonPropertyName("kind")] public string Kind { get; set; }
        // Maximum inclusion for ruminants and for poultry.
        [JsonPropertyName("max")] public double Max { get; set; }
        [JsonPropertyName("poultry_max")] public double PoultryMax { get; set; }
        [JsonPropertyName("price")] public double Price { get; set; }
        [JsonPropertyName("default")] public bool Default { get; set; }
        [JsonPropertyName("farm")] public bool FromFarm { get; set; }
        /// <summary>
        /// The match is exact and case-sensitive; any other kind value, or null, is not roughage.
        /// </summary>
        public bool Roughage => Kind == "roughage";
        /// <summary>
        /// Both conditions are needed: a feed with Me 11 but Max 0 is excluded from ruminant
        /// rations, as is one with Max 0.3 and no Me.
        /// </summary>
        public bool ForRuminants => Me.HasValue && Max > 0;
        /// <summary>
        /// Same rule for poultry: Kcal must be present and PoultryMax must be above 0.
        /// </summary>
        public bool ForPoultry => Kcal.HasValue && PoultryMax > 0;
    }

    public sealed class ManureFigures
    {
        [JsonPropertyName("sheep")] public NutrientKg Sheep { get; set; } = new NutrientKg();
        [JsonPropertyName("goat")] public NutrientKg Goat { get; set; } = new NutrientKg();
        [JsonPropertyName("cattle")] public NutrientKg Cattle { get; set; } = new NutrientKg();
        [JsonPropertyName("chicken")] public NutrientKg Chicken { get; set; } = new NutrientKg();
        [JsonPropertyName("price_tnd_per_kg")] public NutrientKg Price { get; set; } = new NutrientKg();
        [JsonPropertyName("confidence")] public string Confidence { get; set; }
        public NutrientKg Of(string species)
        {
            // An unknown or null species gets a new all-zero NutrientKg instead of a shared one,
            // so callers can change the result without touching the library. The Price entry
            // cannot be reached through this switch.
            switch (species) { case "sheep": return Sheep; case "goat": return Goat; case "cattle": return Cattle; case "chicken": return Chicken; default: return new NutrientKg(); }
        }
    }

    public sealed class NutrientKg
    {
        [JsonPropertyName("n")] public double N { get; set; }
        [JsonPropertyName("p2o5")] public double P2O5 { get; set; }
        [JsonPropertyName("k2o")] public double K2O { get; set; }
    }

    public sealed class FarmFeedFigures
    {
        [JsonPropertyName("pasture_kg_dm_per_ha_per_mm")] public double PastureKgDmPerHaPerMm { get; set; }
        [JsonPropertyName("pasture_used_share")] public double PastureUsedShare { get; set; }
        /// <summary>
        /// Twelve zeros unless the JSON supplies its own array, which then replaces this one
        /// entirely.
        /// </summary>
        [JsonPropertyName("pasture_month_share")] public double[] PastureMonthShare { get; set; } = new double[12];
        [JsonPropertyName("stubble_kg_dm_per_ha")] public double StubbleKgDmPerHa { get; set; }
        /// <summary>
        /// Empty by default, so when the key is omitted the code can loop over these arrays without
        /// a null check; the same holds for OlivePruningMonths.
        /// </summary>
        [JsonPropertyName("stubble_months")] public int[] StubbleMonths { get; set; } = new int[0];
        [JsonPropertyName("olive_pruning_kg_dm_per_tree")] public double OlivePruningKgDmPerTree { get; set; }
        [JsonPropertyName("olive_pruning_months")] public int[] OlivePruningMonths { get; set; } = new int[0];
        [JsonPropertyName("confidence")] public string Confidence { get; set; }
    }

    public sealed class FeedLibrary
    {
        [JsonPropertyName("feeds")] public List<FeedItem> Feeds { get; set; } = new List<FeedItem>();
        [JsonPropertyName("manure")] public ManureFigures Manure { get; set; } = new ManureFigures();
        [JsonPropertyName("farm")] public FarmFeedFigures Farm { get; set; } = new FarmFeedFigures();

        private static FeedLibrary _default;
        public static FeedLibrary Default
        {
            get
            {
                // After the first load, the cached instance is returned. Any change made to it is
                // therefore seen by every later caller of Default.
                if (_default != null) return _default;
                using (var stream = typeof(FeedLibrary).Assembly.GetManifestResourceStream("feed-library.json"))
                using (var reader = new StreamReader(stream))
                    _default = JsonSerializer.Deserialize<FeedLibrary>(reader.ReadToEnd());
                return _default;
            }
        }

        /// <summary>
        /// Returns the first feed whose id matches, or null when none does; with duplicate ids the
        /// later entries are never returned.
        /// </summary>
        public FeedItem Feed(string id) => Feeds.FirstOrDefault(f => f.Id == id);
    }
}
