using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Livestock
{
    /// <summary>
    /// The bundled animal library, read via <see cref="Bundled"/>. The default is the bundled library
    /// with the user's values laid over it; <see cref="Reload"/> rebuilds the default after the user
    /// changes a value.
    /// </summary>
    public sealed class AnimalLibrary
    {
        /// <summary>
        /// Both caches live for the process. Reload clears only _default, so the bundled copy is
        /// parsed once.
        /// </summary>
        static AnimalLibrary _default;
        static AnimalLibrary _bundled;

        /// <summary>The read-only library as shipped.</summary>
        public static AnimalLibrary Bundled
        {
            get
            {
                if (_bundled != null) return _bundled;
                // The resource is looked up by this exact manifest name.
                using (var s = typeof(AnimalLibrary).Assembly.GetManifestResourceStream("animal-library.json"))
                using (var r = new StreamReader(s))
                    _bundled = JsonSerializer.Deserialize<AnimalLibrary>(r.ReadToEnd());
                return _bundled;
            }
        }

        /// <summary>The library the product uses: bundled, with the user's values applied.
        /// Any failure — a corrupt user file, a missing manifest resource — falls back to
        /// <see cref="Bundled"/>.</summary>
        public static AnimalLibrary Default
        {
            get
            {
                if (_default != null) return _default;
                try
                {
                    // Built once and then cached until Reload.
                    _default = AnimalUserLibrary.Load().Apply(Bundled);
                }
                catch (Exception)
                {
                    // After a failure Default is the very object Bundled returns, so changing one
                    // changes the other.
                    _default = Bundled;
                }
                return _default;
            }
        }

        /// <summary>Drop the cached <see cref="Default"/> so the next read rebuilds it with the
        /// user's current values applied — call after the user changes the library.</summary>
        public static void Reload() => _default = null;

        /// <summary>
        /// Ordinal match on the first species with this id; null when none has it.
        /// </summary>
        public AnimalSpecies SpeciesById(string id) => Species.FirstOrDefault(s => s.Id == id);
        /// <summary>Breeds do not carry their species id, so a breed is found by scanning every species
        /// until one claims it. Returns both, or nulls.</summary>
        public (AnimalSpecies Species, AnimalBreed Breed) Breed(string breedId)
        {
            // If two species list the same breed id, the first in list order wins.
            foreach (var s in Species)
            {
                var b = s.Breeds.FirstOrDefault(x => x.Id == breedId);
                if (b != null) return (s, b);
            }
            return (null, null);
        }
        /// <summary>
        /// An unknown key comes back as itself, and a null key stays null.
        /// </summary>
        public string SourceText(string key) => key != null && Sources.TryGetValue(key, out var t) ? t : key;

        /// <summary>
        /// The JSON names are fixed by these attributes. C# properties can be renamed freely, but
        /// changing an attribute string stops existing files from loading the value.
        /// </summary>
        [JsonPropertyName("sources")] public Dictionary<string, string> Sources { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// The initialisers give an empty collection when the key is absent. An explicit JSON null
        /// still sets null.
        /// </summary>
        [JsonPropertyName("species")] public List<AnimalSpecies> Species { get; set; } = new List<AnimalSpecies>();
    }

    /// <summary>The four stock classes.</summary>
    public static class AnimalClasses
    {
        public const string Female = "female";
        public const string Male = "male";
        public const string Young = "young";
        public const string Replacement = "replacement";
        /// <summary>
        /// Order used wherever the classes are listed.
        /// </summary>
        public static readonly string[] All = { Female, Male, Young, Replacement };
    }

    public sealed class AnimalSpecies
    {
        [JsonPropertyName("id")] public string Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("name_fr")] public string NameFr { get; set; }
        [JsonPropertyName("name_ar")] public string NameAr { get; set; }
        /// <summary>A dot colour per species.</summary>
        [JsonPropertyName("color")] public string Color { get; set; }
        /// <summary>Livestock-unit weight of one head.</summary>
        [JsonPropertyName("livestock_unit")] public double LivestockUnit { get; set; }
        /// <summary>Minimum temperature, °C, for the cold rule on births.</summary>
        [JsonPropertyName("cold_birth_tmin_c")] public double ColdBirthTminC { get; set; }
        /// <summary>Rainfall, mm, for the mud rule.</summary>
        [JsonPropertyName("rain_mud_mm")] public double RainMudMm { get; set; }
        [JsonPropertyName("rain_roof")] public bool RainRoof { get; set; }
        /// <summary>Grazing head per hectare per 100 mm of rainfall.</summary>
        [JsonPropertyName("pasture_head_per_ha_per_100mm")] public double PastureHeadPerHaPer100Mm { get; set; }
        /// <summary>Display labels of the stock classes, keyed by class. Absent entries fall back to
        /// the class name.</summary>
        [JsonPropertyName("classes")] public Dictionary<string, string> Classes { get; set; } = new Dictionary<string, string>();
        [JsonPropertyName("space")] public AnimalSpace Space { get; set; } = new AnimalSpace();
        /// <summary>Trough or rail, metres per head. Keyed by class, like <see cref="Space"/>.</summary>
        [JsonPropertyName("feeder_m")] public Dictionary<string, double> FeederM { get; set; } = new Dictionary<string, double>();
        [JsonPropertyName("water_l_day")] public AnimalWater Water { get; set; } = new AnimalWater();
        /// <summary>Drinking-water TDS limits, g/l.</summary>
        [JsonPropertyName("water_tds_gl")] public WaterQualityLimits WaterTds { get; set; } = new WaterQualityLimits();
        [JsonPropertyName("heat")] public HeatLimits Heat { get; set; } = new HeatLimits();
        [JsonPropertyName("reproduction")] public Reproduction Reproduction { get; set; } = new Reproduction();
        [JsonPropertyName("breeds")] public List<AnimalBreed> Breeds { get; set; } = new List<AnimalBreed>();
        [JsonPropertyName("nutrition")] public AnimalNutrition Nutrition { get; set; } = new AnimalNutrition();
        [JsonPropertyName("herd")] public HerdFigures Herd { get; set; } = new HerdFigures();

        /// <summary>The display name of a stock class — the library's own label when it gives one.</summary>
        public string ClassName(string cls) => Classes != null && cls != null && Classes.TryGetValue(cls, out var n) ? n : cls;
        /// <summary>
        /// Exact, case-sensitive match on the id.
        /// </summary>
        public bool IsPoultry => Id == "chicken";
    }

    public sealed class AnimalSpace
    {
        /// <summary>classKey → m².</summary>
        [JsonPropertyName("inside")] public Dictionary<string, double> Inside { get; set; } = new Dictionary<string, double>();
        [JsonPropertyName("yard")] public Dictionary<string, double> Yard { get; set; } = new Dictionary<string, double>();
        [JsonPropertyName("source")] public string Source { get; set; }
        [JsonPropertyName("confidence")] public string Confidence { get; set; }
    }

    public sealed class AnimalWater
    {
        /// <summary>
        /// Litres a day, as the JSON key says, in cool and in hot weather.
        /// </summary>
        [JsonPropertyName("cool")] public double Cool { get; set; }
        [JsonPropertyName("hot")] public double Hot { get; set; }
        [JsonPropertyName("source")] public string Source { get; set; }
        [JsonPropertyName("confidence")] public string Confidence { get; set; }
    }

    public sealed class WaterQualityLimits
    {
        [JsonPropertyName("good")] public double Good { get; set; }
        [JsonPropertyName("ok")] public double Ok { get; set; }
        [JsonPropertyName("max")] public double Max { get; set; }
        [JsonPropertyName("source")] public string Source { get; set; }
        [JsonPropertyName("confidence")] public string Confidence { get; set; }
    }
}
