using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Production
{
    /// <summary>
    /// Production data for one species or profile. Every numeric value is a
    /// <see cref="ProductionValue"/> — the library's unit of evidence.
    /// </summary>
    public sealed class ProductionData
    {
        /// <summary>
        /// Every property marked WhenWritingNull is left out of the written JSON while null, so a
        /// key absent from the file and a null value read back the same way.
        /// </summary>
        [JsonPropertyName("inherits")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Inherits { get; set; }

        /// <summary>
        /// This is always written because it has no ignore condition. A file that omits the key
        /// keeps the initializer's true, so only an explicit false marks a profile as not
        /// productive.
        /// </summary>
        [JsonPropertyName("productive")]
        public bool Productive { get; set; } = true;

        /// <summary>Management system to use when a zone specifies none.</summary>
        [JsonPropertyName("default_system")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string DefaultSystem { get; set; }

        /// <summary>
        /// Calendar months (1-12) in which fruit or seed is gathered.
        /// </summary>
        [JsonPropertyName("harvest_months")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<int> HarvestMonths { get; set; }

        /// <summary>
        /// Each "_source" companion holds the evidence for the value beside it. It is a separate
        /// property, so clearing the value does not clear its source.
        /// </summary>
        [JsonPropertyName("harvest_months_source")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ProductionValue HarvestMonthsSource { get; set; }

        [JsonPropertyName("systems")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, ManagementProfile> Systems { get; set; }

        /// <summary>
        /// Yield response to water supply; the species-level default.
        /// </summary>
        [JsonPropertyName("water_yield_curve")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<WaterYieldPoint> WaterYieldCurve { get; set; }

        [JsonPropertyName("water_yield_curve_source")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ProductionValue WaterYieldCurveSource { get; set; }

        [JsonPropertyName("products")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<ProductDef> Products { get; set; }

        /// <summary>
        /// The JSON key "rainfall_memory" differs from the property name. Files are matched by the
        /// key, so renaming the property is harmless, but changing the key orphans stored data.
        /// </summary>
        [JsonPropertyName("rainfall_memory")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ProductionValue RainfallMemoryCurrentYear { get; set; }

        [JsonPropertyName("chill_weeks_below_12c")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ProductionValue ChillWeeksBelow12C { get; set; }

        [JsonPropertyName("shallow_soil_factor")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ProductionValue ShallowSoilFactor { get; set; }

        [JsonPropertyName("decline_model")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string DeclineModel { get; set; }

        /// <summary>
        /// Harvest rate in kg of the species' primary product per worker-hour,
        /// keyed by method ("hand", "assisted", "mechanical"). When present the
        /// harvest hours come out of the forecast; when absent the data carries
        /// no rate and the hours point is shown as missing information.
        /// </summary>
        [JsonPropertyName("harvest_kg_per_worker_hour")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, ProductionValue> HarvestRates { get; set; }

        /// <summary>
        /// Nullable, so a missing pass count stays distinct from zero passes.
        /// </summary>
        [JsonPropertyName("harvest_passes")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? HarvestPasses { get; set; }

        [JsonPropertyName("on_off_ratio")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ProductionValue OnOffRatio { get; set; }

        [JsonPropertyName("seedling_extra_juvenile_years")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ProductionValue SeedlingExtraJuvenileYears { get; set; }

        [JsonPropertyName("ungrafted_extra_juvenile_years")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ProductionValue UngraftedExtraJuvenileYears { get; set; }

        [JsonPropertyName("sucker_extra_juvenile_years_irrigated")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ProductionValue SuckerExtraJuvenileYearsIrrigated { get; set; }

        [JsonPropertyName("sucker_extra_juvenile_years_rainfed")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ProductionValue SuckerExtraJuvenileYearsRainfed { get; set; }

        /// <summary>
        /// Null means not stated, which is not the same as false.
        /// </summary>
        [JsonPropertyName("dioecious")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? Dioecious { get; set; }

        [JsonPropertyName("price_defaults")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<PriceDefault> PriceDefaults { get; set; }

        [JsonPropertyName("source_ids")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string> SourceIds { get; set; }

        /// <summary>Worker judgement on the species (high/medium/low).</summary>
        [JsonPropertyName("confidence")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Confidence { get; set; }

        [JsonPropertyName("vigor")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Vigor { get; set; }

        [JsonPropertyName("region")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Region { get; set; }

        [JsonPropertyName("notes")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string> Notes { get; set; }

        /// <summary>
        /// True only while Productive is still true and no modelling field is set; an empty list
        /// counts as unset just like null. Confidence, notes, price defaults, source ids, harvest
        /// passes, dioecious and the two "_source" companions are not consulted, so a profile
        /// holding only those still reports empty.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty =>
            Productive &&
            Inherits == null &&
            DefaultSystem == null &&
            (HarvestMonths == null || HarvestMonths.Count == 0) &&
            (Systems == null || Systems.Count == 0) &&
            (Products == null || Products.Count == 0) &&
            (WaterYieldCurve == null || WaterYieldCurve.Count == 0) &&
            RainfallMemoryCurrentYear == null &&
            (HarvestRates == null || HarvestRates.Count == 0) &&
            OnOffRatio == null &&
            SeedlingExtraJuvenileYears == null &&
            UngraftedExtraJuvenileYears == null &&
            SuckerExtraJuvenileYearsIrrigated == null &&
            SuckerExtraJuvenileYearsRainfed == null &&
            ChillWeeksBelow12C == null &&
            ShallowSoilFactor == null &&
            DeclineModel == null &&
            Vigor == null &&
            Region == null;
    }

    /// <summary>How a plant is gathered; drives both hours and quality.</summary>
    public static class HarvestMethods
    {
        /// <summary>
        /// These strings are what gets stored and what keys ProductionData.HarvestRates. Changing a
        /// value orphans saved zone methods and rate entries written with the old one.
        /// </summary>
        public const string Hand = "hand";
        public const string Assisted = "assisted";
        public const string Mechanical = "mechanical";
        /// <summary>
        /// All lists every constant in a fixed order; a new method must be added here as well as
        /// declared.
        /// </summary>
        public static readonly string[] All = { Hand, Assisted, Mechanical };
    }

    /// <summary>Where an instance came from, for field-age estimation.</summary>
    public static class PlantOrigins
    {
        /// <summary>
        /// Plain string constants; nothing here checks that a stored origin is one of them.
        /// </summary>
        public const string NewPlanting = "new";
        public const string Existing = "existing";
        public const string Grafted = "grafted";
        public const string Rejuvenated = "rejuvenated";
        public static readonly string[] All = { NewPlanting, Existing, Grafted, Rejuvenated };
    }

    /// <summary>
    /// A point event on a plant's production timeline.
    /// </summary>
    public sealed class ProductionEvent
    {
        /// <summary>
        /// Type is free text, and nothing in this class ties NewSpeciesId to a particular type. An
        /// event created without values assumes 0.8 lost and a 2-year recovery: a plant at 100 kg
        /// falls to 20 kg in the shock year.
        /// </summary>
        public string Type { get; set; }
        public int Year { get; set; }
        public string NewSpeciesId { get; set; }
        /// <summary>Fraction lost in the shock year (0-1).</summary>
        public double Drop { get; set; } = 0.8;
        /// <summary>Years to return to baseline after a shock.</summary>
        public int RecoveryYears { get; set; } = 2;
        public string Note { get; set; }
    }

    /// <summary>
    /// Mutable, editor-owned facts about one plant instance — the JSON sidecar
    /// that Revit's strict parameter types cannot hold: how it came to be, how
    /// it is managed, and its history. Defaults outside an override silently
    /// fall back to the zone, so a zone edit still reaches every plant that did
    /// not choose differently.
    /// </summary>
    public sealed class PlantProductionRecord
    {
        /// <summary>The PlantInstance's ElementId.</summary>
        public int InstanceId { get; set; }
        /// <summary>
        /// Free text; this class does not check it against PlantOrigins.All.
        /// </summary>
        public string Origin { get; set; }
        public string ManagementSystem { get; set; }
        public int? OnYear { get; set; }
        public bool AgeEstimated { get; set; }
        public string Propagation { get; set; }
        /// <summary>
        /// Starts as an empty list so events can be appended without a null check. A JSON file with
        /// an explicit null here still deserialises to null.
        /// </summary>
        public List<ProductionEvent> Events { get; set; } = new List<ProductionEvent>();
    }

    /// <summary>
    /// One harvest gathering — the finest relevant grain. Quantity and quality
    /// split into rows because each sells on its own price. 40 kg of olives
    /// harvested in two passes is 15 kg of grade A and 25 kg of grade B: one row
    /// per quality.
    /// </summary>
    public sealed class HarvestRecord
    {
        /// <summary>
        /// Every construction gets a fresh 32-hex-digit id. Deserialising overwrites it when the
        /// JSON has an Id, so a record saved without one gets a new id on each load.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Date { get; set; }
        /// <summary>Present when the gathering names the plant; a whole zone passes without it.</summary>
        public int? InstanceId { get; set; }
        public string ZoneId { get; set; }
        public string ProductId { get; set; }
        /// <summary>
        /// Measured in Unit, which defaults to "kg"; the quantity is kilograms only when Unit says
        /// so.
        /// </summary>
        public double Quantity { get; set; }
        public string Unit { get; set; } = "kg";
        public string Quality { get; set; }
        /// <summary>
        /// Nullable, so an unpriced gathering differs from one sold at zero; the amount is in
        /// Currency.
        /// </summary>
        public double? PriceReceived { get; set; }
        public string Currency { get; set; }
        /// <summary>
        /// Field crates the load went into, and the crew and lot it belongs to.
        /// Optional ground truth — a record without them still compares in weight.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? Crates { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string WorkerId { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string LotNo { get; set; }
        /// <summary>Trees on the record — the denominator that turns kg into yield per tree.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? TreesAtRecord { get; set; }
        public string Note { get; set; }
    }

    /// <summary>
    /// One product of a forecast: the scenario's pick, scaled by its price, with
    /// the plants kept so "why is this number what it is" stays answerable.
    /// Additive products are summed for revenue; a flagged subset of one is not.
    /// </summary>
    public sealed class ProductSeries
    {
        public string ProductId { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public double[] Quantity { get; set; }
        public string Family { get; set; }
        public string Group { get; set; }
        /// <summary>False for a flagged subset; summing it with its whole double-counts.</summary>
        public bool Additive { get; set; }
        public double[] Revenue { get; set; }
        public double[] CumulativeRevenue { get; set; }
        /// <summary>Price actually used — the scenario's, else the record's, else null.</summary>
        public double? Price { get; set; }
        /// <summary>
        /// Kept as a paid product but reported apart from the harvest: a
        /// by-product sold on its own, or a seed-for-selling lot. Revenue is
        /// unchanged. Mirrors ProductDef.ByProduct.
        /// </summary>
        public bool ByProduct { get; set; }
        /// <summary>
        /// A main product (a family representative) counts toward the site
        /// headline total; additive extras (seeds, leaves) and the within-group
        /// entries count in their family but not the headline, so the headline
        /// is not double-counted.
        /// </summary>
        public bool Counted { get; set; } = true;
    }

    /// <summary>What the audit page prints about one species.</summary>
    public sealed class ProductionAssumption
    {
        public string SpeciesId { get; set; }
        public string Profile { get; set; }
        public string System { get; set; }
        public string Field { get; set; }
        public string Value { get; set; }
        public string Source { get; set; }
        public string Confidence { get; set; }
        public string Status { get; set; }
        public bool NeedsReview { get; set; }
    }

    public sealed class ProductionMilestones
    {
        /// <summary>
        /// Each milestone stays null when not set, so a missing milestone cannot be confused with a
        /// real year.
        /// </summary>
        public int? FirstHarvestYear { get; set; }
        public int? HalfProductionYear { get; set; }
        public int? FullProductionYear { get; set; }
        public int? PeakYear { get; set; }
        public int? DeclineStartYear { get; set; }
        public int? ReplacementYear { get; set; }
    }

    /// <summary>The full result of a run, ready for a report, a chart or a page.</summary>
    public sealed class ProductionForecast
    {
        public ProductionScenario Scenario { get; set; }
        public int StartYear { get; set; }
        public int Horizon { get; set; }
        public int[] Years { get; set; }
        public List<PlantForecast> Plants { get; set; } = new List<PlantForecast>();
        public List<int> SkippedPlants { get; set; } = new List<int>();
        public double[] SiteKg { get; set; }
        public double[] SiteSmoothKg { get; set; }
        public double[] HarvestHours { get; set; }
        public List<ProductSeries> Products { get; set; } = new List<ProductSeries>();
        public double[] Revenue { get; set; }
        public double[] CumulativeRevenue { get; set; }
        public double[] OperatingCost { get; set; }
        public double[] Net { get; set; }
        public string Currency { get; set; }
        public ProductionMilestones Milestones { get; set; } = new ProductionMilestones();
        public List<ProductionAssumption> Assumptions { get; set; } = new List<ProductionAssumption>();
        public List<string> Warnings { get; set; } = new List<string>();
        public List<SourceRef> Sources { get; set; } = new List<SourceRef>();

        /// <summary>Sum a dimension over plants — for the grouped charts.</summary>
        public Dictionary<string, double[]> By(Func<PlantForecast, string> key)
        {
            var groups = new Dictionary<string, double[]>();
            // With no plants the result is empty, and a key that no plant returns never appears.
            foreach (var p in Plants)
            {
                // A null key is grouped under the empty string, since Dictionary rejects null
                // keys.
                var g = key(p) ?? string.Empty;
                double[] tot;
                if (!groups.TryGetValue(g, out tot)) { tot = new double[Horizon]; groups[g] = tot; }
                // This reads p.Kg[0] to p.Kg[Horizon-1], so each plant's Kg must be at least
                // Horizon long; later entries are ignored. Two plants keyed "olive" with Kg [1, 2]
                // and [3, 4] give [4, 6].
                for (var y = 0; y < Horizon; y++) tot[y] += p.Kg[y];
            }
            return groups;
        }

        /// <summary>
        /// The factor that removes most supply for the most plants. What the
        /// worker reads first: of the site's limiting yield, how much is each
        /// factor responsible for.
        /// </summary>
        public List<KeyValuePair<string, double>> LimitingSummary()
        {
            // Each plant contributes only its single limiting factor, applied to its whole BaseKg
            // (before calibration) across every year.
            var byFactor = new Dictionary<string, double>();
            foreach (var p in Plants)
            {
                // A missing factor, or one at 1 or above, removes nothing and is skipped.
                if (p.Limiting == null || p.Limiting.Factor >= 1) continue;
                var baseTotal = 0.0;
                for (var y = 0; y < p.BaseKg.Length; y++) baseTotal += p.BaseKg[y];
                // Example: BaseKg totalling 100 kg with a factor of 0.7 counts 30 kg against that
                // factor's key.
                var lost = baseTotal * (1 - p.Limiting.Factor);
                byFactor[p.Limiting.Key] = (byFactor.TryGetValue(p.Limiting.Key, out var c) ? c : 0.0) + lost;
            }
            // Largest loss first; a key that limits no plant does not appear.
            return byFactor.OrderByDescending(kv => kv.Value).ToList();
        }
    }
}
