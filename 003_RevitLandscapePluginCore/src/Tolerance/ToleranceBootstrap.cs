/*
 * Builds the tolerance profile a species is checked against, and holds the conversion tables used
 * to fill its gaps. Effective starts from the library values field by field, then fills only the
 * ones still null: first from the seed table, then from the production profile, the root data and
 * the plain library fields (pH range, salt resistance, humidity need, light requirement).
 * ToleranceConversions is deserialized from an embedded JSON resource once and cached in a static
 * field. Its From* methods clone a table entry and mark it derived, so the shared tables are left
 * unchanged.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Core.Roots;

namespace RevitLandscapePlugin.Core.Tolerance
{
    /// <summary>
    /// The species' effective tolerance: the library values, with gaps filled from the seed
    /// table, the production profile and the species' plain library fields.
    /// </summary>
    public static class ToleranceBootstrap
    {
        /// <summary>
        /// Precedence for each field is library value first, then seed, then a derived band. The
        /// chill values are the exception: they are always taken from the production profile and
        /// species fields.
        /// </summary>
        public static SpeciesTolerance Effective(PlantSpeciesData species, ToleranceConversions conversions = null)
        {
            // The defaults are loaded before the null-species check, so a missing embedded
            // resource throws even for a null species.
            ToleranceConversions conv = conversions ?? ToleranceConversions.LoadDefault();
            SpeciesTolerance library = species?.Tolerance;
            // Only the library's own fields are carried over here. The chill fields start unset
            // and are filled further down.
            var effective = new SpeciesTolerance
            {
                SoilType = library?.SoilType,
                SoilTypeMeta = library?.SoilTypeMeta,
                SoilDepth = library?.SoilDepth,
                Drainage = library?.Drainage,
                DrainageMeta = library?.DrainageMeta,
                Compaction = library?.Compaction,
                CompactionMeta = library?.CompactionMeta,
                SoilPh = library?.SoilPh,
                SoilSalinity = library?.SoilSalinity,
                WaterSalinity = library?.WaterSalinity,
                Light = library?.Light,
                LightLabel = library?.LightLabel,
                TempMin = library?.TempMin,
                TempMax = library?.TempMax,
                Humidity = library?.Humidity,
                ThermalShock = library?.ThermalShock,
                SaltSpray = library?.SaltSpray,
                Sources = library?.Sources,
            };
            // With no species there is no library either, so every field comes back null.
            if (species == null)
                return effective;

            // The seed fills only the two temperature limits and soil salinity. The ?? operators
            // keep any library value that is already there.
            ToleranceSeed.Entry seed = ToleranceSeed.Default.For(species);
            if (seed != null)
            {
                effective.TempMin = effective.TempMin ?? seed.TempMin;
                effective.TempMax = effective.TempMax ?? seed.TempMax;
                effective.SoilSalinity = effective.SoilSalinity ?? seed.SoilSalinity;
            }

            // Chill weeks use the typical value of the resolved production profile and stay null
            // when no profile or chill entry exists. Chill hours of zero or less count as unknown.
            ProductionValue chill = ProductionProfiles.Resolve(species, null, null)?.Data.ChillWeeksBelow12C;
            effective.ChillWeeksNeeded = chill?.Get(RangePick.Typ);
            effective.ChillSource = chill?.Source;
            effective.ChillHoursNeeded = species.ChillHoursNeeded > 0 ? species.ChillHoursNeeded : (double?)null;

            // A derived depth band prefers the species' own root depth at maturity, then the
            // root-type default. A depth of 0 leaves SoilDepth null.
            if (effective.SoilDepth == null)
            {
                double depth = species.Root != null && species.Root.DepthAtMaturityM > 0
                    ? species.Root.DepthAtMaturityM
                    : RootTypeTableAccess.Defaults(species.Root)?.DepthM ?? 0;
                // OptMin is the full root depth, and the tolerated and lethal minimums are that
                // depth scaled by the RootSoil fractions from the conversion tables.
                if (depth > 0)
                    effective.SoilDepth = new NumericTolerance
                    {
                        OptMin = depth,
                        TolMin = depth * conv.RootSoil.SoilDepthTolFraction,
                        LethalMin = depth * conv.RootSoil.SoilDepthLethalFraction,
                        Source = species.Root.DepthAtMaturityM > 0 ? "derived:root_depth_at_maturity" : "derived:root_type_default",
                        Confidence = "estimated",
                        Derived = true,
                    };
            }

            // This needs a positive minimum and a maximum strictly above it. A range such as 0–0
            // or 6–6 produces no pH band.
            if (effective.SoilPh == null && species.SoilPhMin > 0 && species.SoilPhMax > species.SoilPhMin)
            {
                double optMin = species.SoilPhMin;
                double optMax = species.SoilPhMax;
                // An optimal pH inside the range narrows the optimum to ±0.5 around it, clipped to
                // the range. Example: min 5.5, max 7.5, optimal 7.2 gives an optimum of 6.7–7.5.
                // An optimal outside the range, such as 0, makes the whole range optimal.
                if (species.SoilPhOptimal >= species.SoilPhMin && species.SoilPhOptimal <= species.SoilPhMax)
                {
                    optMin = Math.Max(species.SoilPhMin, species.SoilPhOptimal - 0.5);
                    optMax = Math.Min(species.SoilPhMax, species.SoilPhOptimal + 0.5);
                }
                effective.SoilPh = new NumericTolerance
                {
                    TolMin = species.SoilPhMin,
                    OptMin = optMin,
                    OptMax = optMax,
                    TolMax = species.SoilPhMax,
                    Source = "library:soil_ph_min/max/optimal",
                    Confidence = "estimated",
                    Derived = true,
                };
            }

            // This runs only if neither the library nor the seed supplied soil salinity.
            if (effective.SoilSalinity == null && !string.IsNullOrWhiteSpace(species.SaltResistance))
            {
                NumericTolerance salinity = conv.FromSalinityClass(species.SaltResistance);
                if (salinity != null)
                {
                    // These assignments replace the "conversion:salinity_class" source and
                    // "medium" confidence set by Derive, so the result points back to the library
                    // field.
                    salinity.Source = "library:salt_resistance";
                    salinity.Confidence = "estimated";
                    effective.SoilSalinity = salinity;
                }
            }

            if (effective.Humidity == null && !string.IsNullOrWhiteSpace(species.HumidityNeed))
            {
                NumericTolerance humidity = conv.FromHumidityLabel(species.HumidityNeed);
                if (humidity != null)
                {
                    humidity.Source = "library:humidity_need";
                    humidity.Confidence = "estimated";
                    effective.Humidity = humidity;
                }
            }

            // Only the label is copied, and only when the conversion table recognizes it. No
            // numeric Light band is built here.
            if (effective.Light == null && string.IsNullOrEmpty(effective.LightLabel)
                && !string.IsNullOrWhiteSpace(species.LightRequirement)
                && conv.FromLightLabel(species.LightRequirement) != null)
                effective.LightLabel = species.LightRequirement;

            return effective;
        }
    }

    /// <summary>Maas & Hoffman cutoffs: relative yield (percent) bounding the color bands.</summary>
    public sealed class MaasHoffmanCutoffs
    {
        /// <summary>
        /// When a key is absent from the JSON, the deserializer leaves the initializer value in
        /// place, so these defaults still apply.
        /// </summary>
        [JsonPropertyName("yellow_min_yield")]
        public double YellowMinYield { get; set; } = 90;      // below this: orange
        [JsonPropertyName("orange_min_yield")]
        public double OrangeMinYield { get; set; } = 75;      // below this: red
    }

    /// <summary>USDA hardiness offsets from the lethal limit.</summary>
    public sealed class UsdaHardinessSettings
    {
        /// <summary>
        /// These offsets are added to the lethal minimum in ColdLimitFromLethalMinC. Example with
        /// the defaults: lethal −20 °C gives TolMin −17 and OptMin −12.
        /// </summary>
        [JsonPropertyName("tol_offset_c")]
        public double TolOffsetC { get; set; } = 3;
        [JsonPropertyName("opt_offset_c")]
        public double OptOffsetC { get; set; } = 8;
    }

    /// <summary>Ellenberg indicator values -> tolerance bands.</summary>
    public sealed class EllenbergTables
    {
        /// <summary>
        /// Keys are indicator values as strings, because the Ellenberg lookups use int.ToString().
        /// </summary>
        [JsonPropertyName("light")]
        public System.Collections.Generic.Dictionary<string, NumericTolerance> Light { get; set; }
            = new System.Collections.Generic.Dictionary<string, NumericTolerance>();
        [JsonPropertyName("reaction")]
        public System.Collections.Generic.Dictionary<string, NumericTolerance> Reaction { get; set; }
            = new System.Collections.Generic.Dictionary<string, NumericTolerance>();
        /// <summary>
        /// Maps an indicator value to a salinity-class name, which FromEllenbergSalinity then
        /// resolves through FromSalinityClass.
        /// </summary>
        [JsonPropertyName("salinity")]
        public System.Collections.Generic.Dictionary<string, string> Salinity { get; set; }
            = new System.Collections.Generic.Dictionary<string, string>();
    }

    /// <summary>
    /// Fallback tolerance conversions, embedded in the Core assembly.
    /// Every derived value stands in for a missing species number and the UI must
    /// show that it is estimated. Sources: Maas & Hoffman salinity bands; USDA hardiness
    /// zones; Ellenberg L/R/S; conventional pH bands.
    /// </summary>
    public sealed class ToleranceConversions
    {
        /// <summary>
        /// Set by the first LoadDefault call and returned unchanged to every later caller. Any
        /// change to this instance is therefore seen everywhere it is used.
        /// </summary>
        static ToleranceConversions _default;

        [JsonPropertyName("version")]
        public int Version { get; set; }
        [JsonPropertyName("colors")]
        public System.Collections.Generic.Dictionary<string, string> Colors { get; set; }
            = new System.Collections.Generic.Dictionary<string, string>();
        [JsonPropertyName("maas_hoffman")]
        public MaasHoffmanCutoffs MaasHoffman { get; set; } = new MaasHoffmanCutoffs();
        /// <summary>
        /// Used only by DeriveWaterSalinity. A value of zero or less stops any water band from
        /// being derived.
        /// </summary>
        [JsonPropertyName("leaching_factor")]
        public double LeachingFactor { get; set; } = 1.5;     // soil -> water demand
        /// <summary>
        /// Values should be keys of SalinityClasses. An alias that points elsewhere makes
        /// FromSalinityClass return null.
        /// </summary>
        [JsonPropertyName("class_aliases")]
        public System.Collections.Generic.Dictionary<string, string> ClassAliases { get; set; }
            = new System.Collections.Generic.Dictionary<string, string>();
        [JsonPropertyName("salinity_classes")]
        public System.Collections.Generic.Dictionary<string, NumericTolerance> SalinityClasses { get; set; }
            = new System.Collections.Generic.Dictionary<string, NumericTolerance>();
        [JsonPropertyName("light_labels")]
        public System.Collections.Generic.Dictionary<string, NumericTolerance> LightLabels { get; set; }
            = new System.Collections.Generic.Dictionary<string, NumericTolerance>();
        [JsonPropertyName("humidity_labels")]
        public System.Collections.Generic.Dictionary<string, NumericTolerance> HumidityLabels { get; set; }
            = new System.Collections.Generic.Dictionary<string, NumericTolerance>();
        /// <summary>
        /// SoilRatingsFromTextures treats the enumeration order of these keys as a sequence in
        /// which neighbouring groups are one step apart.
        /// </summary>
        [JsonPropertyName("soil_texture_groups")]
        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> SoilTextureGroups { get; set; }
            = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();
        [JsonPropertyName("usda_hardiness")]
        public UsdaHardinessSettings UsdaHardiness { get; set; } = new UsdaHardinessSettings();
        [JsonPropertyName("ellenberg")]
        public EllenbergTables Ellenberg { get; set; } = new EllenbergTables();
        [JsonPropertyName("root_types")]
        public RootTypeTable RootTypes { get; set; } = new RootTypeTable();
        [JsonPropertyName("root_soil")]
        public RootSoilSettings RootSoil { get; set; } = new RootSoilSettings();
        [JsonPropertyName("bulk_density")]
        public BulkDensityTable BulkDensity { get; set; } = new BulkDensityTable();
        [JsonPropertyName("root_collision")]
        public RootCollisionThresholds RootCollision { get; set; } = new RootCollisionThresholds();

        /// <summary>Default tables: the embedded copy of the Core assembly.</summary>
        public static ToleranceConversions LoadDefault()
        {
            if (_default != null) return _default;
            // GetManifestResourceStream matches the name exactly and returns null when no resource
            // has it, which the check below turns into an exception.
            const string resource = "tolerance-conversions.json";
            using (Stream stream = typeof(ToleranceConversions).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null)
                    throw new InvalidOperationException("Embedded " + resource + " is missing from the Core assembly.");
                using (var reader = new StreamReader(stream))
                    _default = FromJson(reader.ReadToEnd());
            }
            return _default;
        }

        /// <summary>
        /// A JSON literal null deserializes to null, so a default instance is returned in its
        /// place.
        /// </summary>
        public static ToleranceConversions FromJson(string json)
            => System.Text.Json.JsonSerializer.Deserialize<ToleranceConversions>(json) ?? new ToleranceConversions();

        /// <summary>
        /// Example: " Very High" becomes "very_high" and "4-8" becomes "4_8". Null becomes an empty
        /// string.
        /// </summary>
        static string NormKey(string value) => (value ?? "").Trim().ToLowerInvariant().Replace(" ", "_").Replace("-", "_");

        /// <summary>Resolve a salinity-class name or a conductivity bracket ("4-8", "very high").</summary>
        public string ResolveSalinityClass(string value)
        {
            // Lookup order is an exact normalized class name, then an alias keyed by the raw
            // lower-case text (such as "4-8"), then an alias keyed by the normalized text ("4_8").
            // It returns null when none match.
            string key = NormKey(value);
            if (SalinityClasses.ContainsKey(key)) return key;
            string raw = (value ?? "").Trim().ToLowerInvariant();
            return ClassAliases.TryGetValue(raw, out string mapped) || ClassAliases.TryGetValue(key, out mapped) ? mapped : null;
        }

        /// <summary>
        /// The template is cloned so the shared table entry is never changed. A source or
        /// confidence already stored in the template wins over the defaults passed in.
        /// </summary>
        static NumericTolerance Derive(NumericTolerance template, string source, string confidence)
        {
            NumericTolerance clone = template.Clone();
            clone.Derived = true;
            clone.Source = clone.Source ?? source;
            clone.Confidence = clone.Confidence ?? confidence;
            return clone;
        }

        public NumericTolerance FromSalinityClass(string value)
        {
            string klass = ResolveSalinityClass(value);
            return klass != null && SalinityClasses.TryGetValue(klass, out NumericTolerance t)
                ? Derive(t, "conversion:salinity_class", "medium") : null;
        }

        public NumericTolerance FromLightLabel(string label) =>
            LightLabels.TryGetValue(NormKey(label), out NumericTolerance t) ? Derive(t, "conversion:light_label", "low") : null;

        public NumericTolerance FromHumidityLabel(string label) =>
            HumidityLabels.TryGetValue(NormKey(label), out NumericTolerance t) ? Derive(t, "conversion:humidity_label", "low") : null;

        public NumericTolerance FromUsdaZone(string zone)
        {
            // Takes the first one- or two-digit number followed by a or b, so "Zone 7b" gives 7
            // and b. A zone with no letter, such as "7", returns null.
            var m = System.Text.RegularExpressions.Regex.Match(zone ?? "", @"(\d{1,2})\s*([abAB])");
            if (!m.Success) return null;
            // The group matched digits only, so the parse cannot fail.
            int num = int.Parse(m.Groups[1].Value);
            if (num < 1 || num > 13) return null;
            bool b = char.ToLowerInvariant(m.Groups[2].Value[0]) == 'b';
            // Each zone is 10 °F wider than the last, starting at −60 °F for 1a, and the b half
            // adds 5 °F. Example 7b: −60 + 60 + 5 = 5 °F, which is (5 − 32) × 5/9 = −15 °C. With
            // the default offsets that gives TolMin −12 and OptMin −7.
            double lethalF = -60 + 10 * (num - 1) + (b ? 5 : 0);
            double lethalC = (lethalF - 32) * 5 / 9;
            var cold = ColdLimitFromLethalMinC(lethalC);      // hardiness is a minimum: "min above"
            cold.Source = "usda-hardiness";
            return cold;
        }

        /// <summary>Lethal minimum (degC) -> the "min above" cold band, using the UsdaHardiness
        /// offsets.</summary>
        public NumericTolerance ColdLimitFromLethalMinC(double lethalMinC) => new NumericTolerance
        {
            LethalMin = lethalMinC,
            TolMin = lethalMinC + UsdaHardiness.TolOffsetC,
            OptMin = lethalMinC + UsdaHardiness.OptOffsetC,
            Derived = true, Confidence = "medium",
        };

        public NumericTolerance FromEllenbergLight(int value) =>
            Ellenberg.Light.TryGetValue(value.ToString(), out NumericTolerance t) ? Derive(t, "ellenberg", "low") : null;

        public NumericTolerance FromEllenbergReaction(int value) =>
            Ellenberg.Reaction.TryGetValue(value.ToString(), out NumericTolerance t) ? Derive(t, "ellenberg", "low") : null;

        /// <summary>
        /// The salinity table yields a class name rather than a band, so the result passes through
        /// alias resolution and takes the salinity-class source and confidence.
        /// </summary>
        public NumericTolerance FromEllenbergSalinity(int value) =>
            Ellenberg.Salinity.TryGetValue(value.ToString(), out string klass) ? FromSalinityClass(klass) : null;

        /// <summary>Soil-group name of an exact soil class, or null.</summary>
        public string TextureGroupOf(string soilClass)
        {
            // The group lists are compared with the normalized class, so they must hold names in
            // normalized form. The first group that contains the class wins.
            string normalized = SoilClasses.Normalize(soilClass);
            if (normalized == null) return null;
            foreach (var pair in SoilTextureGroups)
                if (pair.Value.Contains(normalized)) return pair.Key;
            return null;
        }

        /// <summary>Texture ratings 0-2 for all classes: the distance in groups to the nearest
        /// group the species tolerates, capped at 2.</summary>
        public System.Collections.Generic.Dictionary<string, int> SoilRatingsFromTextures(System.Collections.Generic.IEnumerable<string> adaptedGroups)
        {
            // Example with groups A, B, C, D and only B adapted: A 1, B 0, C 1, D 2.
            var groupOrder = new System.Collections.Generic.List<string>(SoilTextureGroups.Keys);
            var adapted = new System.Collections.Generic.HashSet<int>();
            foreach (string group in adaptedGroups ?? System.Linq.Enumerable.Empty<string>())
            {
                // Adapted group names are normalized before the case-insensitive match. Names
                // matching no group are ignored.
                int index = groupOrder.FindIndex(k => string.Equals(k, NormKey(group), StringComparison.OrdinalIgnoreCase));
                if (index >= 0) adapted.Add(index);
            }
            var ratings = new System.Collections.Generic.Dictionary<string, int>();
            // When no group is recognized, the ratings are empty rather than all 2.
            if (adapted.Count == 0) return ratings;
            for (int i = 0; i < groupOrder.Count; i++)
            {
                int distance = int.MaxValue;
                foreach (int a in adapted) distance = Math.Min(distance, Math.Abs(a - i));
                int rating = distance == 0 ? 0 : (distance == 1 ? 1 : 2);
                // A soil class listed in two groups keeps the rating of the group enumerated
                // later.
                foreach (string soilClass in SoilTextureGroups[groupOrder[i]])
                    ratings[soilClass] = rating;
            }
            return ratings;
        }

        /// <summary>Extract bands -> irrigation-water band (leaching factor).</summary>
        public NumericTolerance DeriveWaterSalinity(NumericTolerance soilSalinity)
        {
            // Returns null when the soil band has no data or when leaching is disabled.
            if (soilSalinity == null || !soilSalinity.HasData || LeachingFactor <= 0) return null;
            double f = LeachingFactor;
            NumericTolerance w = soilSalinity.Clone();
            w.Derived = true;
            if (w.IsMaasHoffman)
            {
                // Threshold divides, slope multiplies: a soil slope percent is a drop in yield per
                // unit above the threshold; in water terms each unit costs `f` times as much.
                w.Threshold = soilSalinity.Threshold / f;
                // Example with factor 1.5: a soil threshold of 3 becomes 2, and a slope of 10
                // %/unit becomes 15 %/unit.
                w.Slope = soilSalinity.Slope * f;
            }
            else
            {
                // Every bound is divided by the same factor. Example with 1.5: TolMax 6 becomes 4
                // and OptMax 3 becomes 2.
                w.LethalMin = soilSalinity.LethalMin / f;
                w.TolMin = soilSalinity.TolMin / f;
                w.OptMin = soilSalinity.OptMin / f;
                w.OptMax = soilSalinity.OptMax / f;
                w.TolMax = soilSalinity.TolMax / f;
                w.LethalMax = soilSalinity.LethalMax / f;
            }
            return w;
        }
    }
}
