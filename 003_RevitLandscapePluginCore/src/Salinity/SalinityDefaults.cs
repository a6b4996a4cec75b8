/*
 * Loads the salinity model's parameter set from a JSON resource embedded in the assembly and
 * exposes it as a tree of typed sections, plus a few lookup and conversion helpers. Default reads
 * and parses the resource on first use and caches the result. Parse deserializes with
 * System.Text.Json, then turns the raw texture and irrigation-method dictionaries into typed,
 * case-insensitive lookups, dropping keys that start with "_". MethodOf and TextureOf normalize a
 * name and apply at most one alias step before looking it up. TauFor and the nested Sodicity,
 * InfiltrationHazard and FoliarSettings classes hold the formulas. Methods and Textures stay empty
 * until Parse has run, either directly or through Default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Salinity
{
    /// <summary>
    /// The plugin-level defaults for the Simple Salt Balance, read from the salinity-defaults.json
    /// resource embedded in the assembly.
    /// </summary>
    public sealed class SalinityDefaults
    {
        /// <summary>
        /// Cache behind Default. It stays null until a resource read and parse succeed, so a failed
        /// first access throws and the next access tries again.
        /// </summary>
        private static SalinityDefaults _default;

        /// <summary>
        /// With no "layers" section the initializer applies: 6 layers over 1.2 m.
        /// </summary>
        [JsonPropertyName("layers")] public LayerSetup Layers { get; set; } = new LayerSetup();
        /// <summary>
        /// Sections without an initializer, such as this one and DrainageCoefficients, are null
        /// when the JSON omits them, and members that read them then throw.
        /// </summary>
        [JsonPropertyName("tds_to_ec")] public Factor TdsToEc { get; set; }
        [JsonPropertyName("rain_ec_dsm")] public ValueWithSource RainEc { get; set; }
        /// <summary>
        /// Kept as raw JSON so that entries whose key starts with "_" can hold notes of any shape;
        /// Parse converts the remaining entries into Textures.
        /// </summary>
        [JsonPropertyName("textures")] public Dictionary<string, JsonElement> TexturesRaw { get; set; }
        /// <summary>
        /// Uses the default case-sensitive comparer. TextureOf lowercases its input before the
        /// lookup, so alias keys only match when written in lower case.
        /// </summary>
        [JsonPropertyName("texture_aliases")] public Dictionary<string, string> TextureAliases { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Must name an entry in Textures, because TextureOf indexes it directly for any unknown
        /// soil class.
        /// </summary>
        [JsonPropertyName("default_texture")] public string DefaultTexture { get; set; } = "loam";
        [JsonPropertyName("drainage")] public Drainage DrainageCoefficients { get; set; }
        [JsonPropertyName("salt_transport")] public SaltTransport Transport { get; set; }
        [JsonPropertyName("root_distribution")] public Roots RootDistribution { get; set; }
        [JsonPropertyName("evaporation")] public Evaporation SoilEvaporation { get; set; }
        [JsonPropertyName("transpiration")] public Transpiration PlantTranspiration { get; set; }
        [JsonPropertyName("runoff")] public Runoff RainRunoff { get; set; }
        [JsonPropertyName("yield_response")] public YieldResponse Yield { get; set; }
        /// <summary>
        /// A "classes" entry in the JSON replaces the whole initializer dictionary rather than
        /// merging with it, so class keys it omits disappear.
        /// </summary>
        [JsonPropertyName("rating_fallback")] public RatingFallback Rating { get; set; } = new RatingFallback();
        [JsonPropertyName("salt_mass")] public SaltMass Salt { get; set; }
        [JsonPropertyName("minimum_watering")] public MinimumWatering MinimumWateringRule { get; set; } = new MinimumWatering();
        [JsonPropertyName("capillary_rise")] public CapillaryRise Capillary { get; set; } = new CapillaryRise();
        /// <summary>
        /// Handled like TexturesRaw, but optional: Parse skips it when it is null.
        /// </summary>
        [JsonPropertyName("irrigation_methods")] public Dictionary<string, JsonElement> MethodsRaw { get; set; }
        /// <summary>
        /// Keys must already be in the form MethodOf builds (lower case, underscores), since this
        /// dictionary compares them case-sensitively.
        /// </summary>
        [JsonPropertyName("irrigation_method_aliases")] public Dictionary<string, string> MethodAliases { get; set; } = new Dictionary<string, string>();
        [JsonPropertyName("leaching_irrigation")] public LeachingIrrigationSettings Leaching { get; set; } = new LeachingIrrigationSettings();
        [JsonPropertyName("ion_weights_mg_per_meq")] public IonWeights Ions { get; set; } = new IonWeights();
        [JsonPropertyName("sodicity")] public Sodicity Sodium { get; set; } = new Sodicity();
        [JsonPropertyName("infiltration_hazard")] public InfiltrationHazard Infiltration { get; set; } = new InfiltrationHazard();
        [JsonPropertyName("gypsum")] public Gypsum GypsumSettings { get; set; } = new Gypsum();
        [JsonPropertyName("ion_toxicity")] public IonToxicity Toxicity { get; set; } = new IonToxicity();
        [JsonPropertyName("water_quality_classes")] public WaterQualityClasses WaterClasses { get; set; } = new WaterQualityClasses();
        [JsonPropertyName("foliar")] public FoliarSettings Foliar { get; set; } = new FoliarSettings();
        [JsonPropertyName("growth_coupling")] public GrowthCoupling Growth { get; set; } = new GrowthCoupling();
        [JsonPropertyName("mortality")] public Mortality Death { get; set; } = new Mortality();
        [JsonPropertyName("stochastic_weather")] public StochasticWeather Weather { get; set; } = new StochasticWeather();

        /// <summary>Methods keyed by id from the raw dictionary (populated by Parse).</summary>
        [JsonIgnore] public Dictionary<string, IrrigationMethod> Methods { get; private set; } = new Dictionary<string, IrrigationMethod>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Textures keyed case-insensitively (populated by Parse).</summary>
        [JsonIgnore] public Dictionary<string, Texture> Textures { get; private set; } = new Dictionary<string, Texture>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Resolve a method id (applying aliases); null when unknown.</summary>
        public IrrigationMethod MethodOf(string method)
        {
            // Null becomes empty. For example, " Drip-Line " becomes "drip_line".
            string key = (method ?? string.Empty).Trim().ToLowerInvariant().Replace(' ', '_').Replace('-', '_');
            // Blank input returns null here instead of looking up an empty key.
            if (key.Length == 0) return null;
            // Only one alias step. The target is used as written, neither normalized nor resolved
            // through another alias, so it must name a Methods key exactly, apart from case.
            if (MethodAliases != null && MethodAliases.TryGetValue(key, out string alias)) key = alias;
            // Methods ignores case, so an alias target may differ from the stored key in case
            // only.
            return Methods.TryGetValue(key, out IrrigationMethod found) ? found : null;
        }

        /// <summary>Resolve a soil texture (aliases → graded texture classes), falling back to the default.</summary>
        public Texture TextureOf(string soilClass)
        {
            // Only trimmed and lowercased. Unlike MethodOf, spaces and hyphens are kept, and an
            // empty string is looked up like any other key.
            string key = (soilClass ?? string.Empty).Trim().ToLowerInvariant();
            // A single alias hop, as in MethodOf. The alias value is not normalized again.
            if (TextureAliases != null && TextureAliases.TryGetValue(key, out string alias)) key = alias;
            // Unknown keys fall back to DefaultTexture. If that key is missing too, the indexer
            // throws KeyNotFoundException, so this method never returns null.
            return Textures.TryGetValue(key, out Texture tex) ? tex : Textures[DefaultTexture];
        }

        /// <summary>Drainage coefficient tau for a layer from its Ksat: tau = a × Ksat^b, clamped to [0,1].</summary>
        public double TauFor(double ksatMmPerDay)
        {
            // A negative Ksat is treated as 0, so Pow never gets a negative base, which would give
            // NaN for a fractional exponent.
            double ksat = Math.Max(0d, ksatMmPerDay);
            // Example with a coefficient of 0.05 and an exponent of 0.5: Ksat 100 gives 0.05 × 10
            // = 0.5, and Ksat 1600 gives 2.0, which is clamped to 1. Requires the "drainage"
            // section.
            return Math.Max(0d, Math.Min(1d, DrainageCoefficients.TauCoefficient * Math.Pow(ksat, DrainageCoefficients.TauExponent)));
        }
        /// <summary>
        /// Hydraulic properties of one texture class, deserialized entry by entry from TexturesRaw.
        /// Fields an entry omits stay 0.
        /// </summary>
        public sealed class Texture
        {
            [JsonPropertyName("theta_sat")] public double ThetaSat { get; set; }
            [JsonPropertyName("theta_fc")] public double ThetaFc { get; set; }
            [JsonPropertyName("theta_wp")] public double ThetaWp { get; set; }
            [JsonPropertyName("ksat_mm_day")] public double KsatMmPerDay { get; set; }
        }
        /// <summary>
        /// Factor and ValueWithSource both pair a number with a note, but read the number from
        /// different JSON keys: "factor" and "value".
        /// </summary>
        public sealed class Factor { [JsonPropertyName("factor")] public double Value { get; set; } [JsonPropertyName("source")] public string Source { get; set; } }
        public sealed class ValueWithSource { [JsonPropertyName("value")] public double Value { get; set; } [JsonPropertyName("source")] public string Source { get; set; } }
        public sealed class LayerSetup { [JsonPropertyName("count")] public int Count { get; set; } = 6; [JsonPropertyName("depth_m")] public double DepthM { get; set; } = 1.2; }
        public sealed class Drainage { [JsonPropertyName("tau_coefficient")] public double TauCoefficient { get; set; } [JsonPropertyName("tau_exponent")] public double TauExponent { get; set; } }
        public sealed class SaltTransport { [JsonPropertyName("mixing_efficiency")] public double MixingEfficiency { get; set; } }
        /// <summary>
        /// No initializer, so Quarters is null when the section or key is missing.
        /// </summary>
        public sealed class Roots { [JsonPropertyName("quarters")] public double[] Quarters { get; set; } [JsonPropertyName("source")] public string Source { get; set; } }
        public sealed class Evaporation { [JsonPropertyName("ke_wet_bare_soil")] public double KeWetBareSoil { get; set; } [JsonPropertyName("air_dry_fraction_of_wp")] public double AirDryFractionOfWp { get; set; } }
        public sealed class Transpiration { [JsonPropertyName("kcb_offset_from_kc")] public double KcbOffsetFromKc { get; set; } [JsonPropertyName("depletion_fraction_p")] public double DepletionFractionP { get; set; } }
        public sealed class Runoff { [JsonPropertyName("rain_event_hours")] public double RainEventHours { get; set; } }
        public sealed class YieldResponse { [JsonPropertyName("ky_default")] public double KyDefault { get; set; } [JsonPropertyName("source")] public string Source { get; set; } }
        /// <summary>
        /// Maps each class key to a two-number array. The values below apply only when the JSON
        /// provides no "classes" entry.
        /// </summary>
        public sealed class RatingFallback
        {
            [JsonPropertyName("classes")] public Dictionary<string, double[]> Classes { get; set; } = new Dictionary<string, double[]>
            {
                ["S"] = new[] { 1.0, 20.0 }, ["MS"] = new[] { 2.0, 12.0 }, ["MT"] = new[] { 4.0, 8.0 }, ["T"] = new[] { 7.0, 5.0 },
            };
            /// <summary>
            /// Source properties throughout are free text kept with each section. None of the
            /// members shown here reads them.
            /// </summary>
            [JsonPropertyName("source")] public string Source { get; set; } = "WelroVia salinity spec v2 class defaults (to verify against FAO Annex 1 figure A1.1)";
        }
        public sealed class SaltMass { [JsonPropertyName("kg_per_ha_per_dsm_mm")] public double KgPerHaPerDsmMm { get; set; } }
        public sealed class MinimumWatering
        {
            /// <summary>
            /// 0.5 applies when the section or the key is absent.
            /// </summary>
            [JsonPropertyName("share_of_crop_need")] public double ShareOfCropNeed { get; set; } = 0.5;
            [JsonPropertyName("source")] public string Source { get; set; }
        }
        public sealed class CapillaryRise
        {
            /// <summary>
            /// 0.1 applies when the section or the key is absent.
            /// </summary>
            [JsonPropertyName("rate_per_day")] public double RatePerDay { get; set; } = 0.1;
            [JsonPropertyName("source")] public string Source { get; set; }
        }
        /// <summary>
        /// Parse builds one of these per non-underscore method entry. Fields the entry omits take
        /// the initializers here (efficiency 1.0, interval 7 days, and so on), while fields without
        /// one stay 0 or false.
        /// </summary>
        public sealed class IrrigationMethod
        {
            /// <summary>
            /// Not read from JSON. Parse copies the dictionary key here, so a method found through
            /// an alias or with different casing still carries the key it was stored under.
            /// </summary>
            [JsonIgnore] public string Key { get; set; }
            [JsonPropertyName("application_efficiency")] public double ApplicationEfficiency { get; set; } = 1.0;
            [JsonPropertyName("leaching_efficiency")] public double LeachingEfficiency { get; set; } = 0.9;
            [JsonPropertyName("surface_evap_factor")] public double SurfaceEvapFactor { get; set; } = 1.0;
            [JsonPropertyName("leaching_k")] public double LeachingK { get; set; } = 0.3;
            [JsonPropertyName("default_interval_days")] public int DefaultIntervalDays { get; set; } = 7;
            [JsonPropertyName("foliar_uptake")] public bool FoliarUptake { get; set; }
            [JsonPropertyName("foliar_factor")] public double FoliarFactor { get; set; }
            [JsonPropertyName("fw")] public double Fw { get; set; } = 1.0;
            [JsonPropertyName("lateral_share")] public double LateralShare { get; set; }
            [JsonPropertyName("k_lat")] public double KLat { get; set; }
            [JsonPropertyName("injection_depth_m")] public double InjectionDepthM { get; set; }
            [JsonPropertyName("capillary_upflow")] public bool CapillaryUpflow { get; set; }
        }

        /// <summary>Leaching-irrigation settings: period bounds, equilibrium conductivity and the
        /// design month.</summary>
        public sealed class LeachingIrrigationSettings
        {
            [JsonPropertyName("default_month")] public int DefaultMonth { get; set; } = 10;
            /// <summary>
            /// Per-day and total depth caps in mm. They default to 40 and 300 when absent.
            /// </summary>
            [JsonPropertyName("max_per_day_mm")] public double MaxPerDayMm { get; set; } = 40.0;
            [JsonPropertyName("max_depth_mm")] public double MaxDepthMm { get; set; } = 300.0;
            [JsonPropertyName("equilibrium_ece_per_ecw")] public double EquilibriumEcePerEcw { get; set; } = 0.5;
            [JsonPropertyName("source")] public string Source { get; set; }
        }

        /// <summary>Per-ion meq→mg conversion weights (mg per meq).</summary>
        public sealed class IonWeights
        {
            /// <summary>
            /// Multiplying a meq amount by its weight gives mg. For example, 2 meq of Na × 23.0 =
            /// 46 mg.
            /// </summary>
            [JsonPropertyName("na")] public double Na { get; set; } = 23.0;
            [JsonPropertyName("ca")] public double Ca { get; set; } = 20.04;
            [JsonPropertyName("mg")] public double Mg { get; set; } = 12.15;
            [JsonPropertyName("cl")] public double Cl { get; set; } = 35.45;
            [JsonPropertyName("hco3")] public double Hco3 { get; set; } = 61.02;
            [JsonPropertyName("so4")] public double So4 { get; set; } = 48.03;
            [JsonPropertyName("source")] public string Source { get; set; }
        }

        /// <summary>Sodicity: the SAR→ESP regression, ESP relaxation time, and the defaults for the
        /// sodicity fields.</summary>
        public sealed class Sodicity
        {
            /// <summary>
            /// The two coefficients of the linear SAR-to-ratio relation that EspFromSar and
            /// SarFromEsp both use. Changing either one shifts both directions together.
            /// </summary>
            [JsonPropertyName("esr_intercept")] public double EsrIntercept { get; set; } = -0.0126;
            [JsonPropertyName("esr_slope")] public double EsrSlope { get; set; } = 0.01475;
            [JsonPropertyName("esp_relaxation_days")] public double EspRelaxationDays { get; set; } = 365.0;
            [JsonPropertyName("default_initial_esp")] public double DefaultInitialEsp { get; set; } = 3.0;
            [JsonPropertyName("default_cec_cmol_kg")] public double DefaultCecCmolPerKg { get; set; } = 15.0;
            [JsonPropertyName("default_bulk_density")] public double DefaultBulkDensity { get; set; } = 1.4;
            /// <summary>Daily fraction of adsorbed Na exchanged for applied irrigation water's Ca.</summary>
            [JsonPropertyName("ca_exchange_rate_per_day")] public double CaExchangeRatePerDay { get; set; } = 0.2;
            [JsonPropertyName("source")] public string Source { get; set; }

            /// <summary>ESP (%) implied by SAR: 100·(a+b·SAR)/(1+a+b·SAR).</summary>
            public double EspFromSar(double sar)
            {
                // A negative SAR counts as 0, and a negative ratio is clamped to 0. With the
                // default negative intercept, any SAR below about 0.85 (0.0126 / 0.01475)
                // therefore gives ESP 0.
                double existing = Math.Max(0d, EsrIntercept + EsrSlope * Math.Max(0d, sar));
                // SAR 10 with the defaults: ratio = −0.0126 + 0.1475 = 0.1349, and ESP = 13.49 /
                // 1.1349 ≈ 11.9. The result always lies in [0, 100).
                return 100.0 * existing / (1.0 + existing);
            }

            /// <summary>Inverse of EspFromSar: the SAR that would yield this ESP (%), clamped to [0, 99).</summary>
            public double SarFromEsp(double esp)
            {
                // Capping at 99 keeps the denominator below at 1 or more.
                double bounded = Math.Max(0d, Math.Min(99.0, esp));
                // Undoes the percent step of EspFromSar. ESP 11.89 gives 11.89 / 88.11 ≈ 0.1349.
                double ratio = bounded / (100.0 - bounded);
                // Continuing the example: (0.1349 + 0.0126) / 0.01475 = 10. At ESP 0 this returns
                // about 0.85 with the defaults, not 0, because EspFromSar maps that whole low
                // range to 0.
                return Math.Max(0d, (ratio - EsrIntercept) / EsrSlope);
            }
        }

        /// <summary>One band of the infiltration-hazard rating: the SAR limit of the band and the EC
        /// boundaries of its linear factor ramp.</summary>
        public sealed class HazardBand
        {
            /// <summary>
            /// An inclusive upper limit: BandFor picks a band when sar &lt;= SarMax.
            /// </summary>
            [JsonPropertyName("sar_max")] public double SarMax { get; set; }
            /// <summary>
            /// At or below this EC, Factor returns FactorSevere.
            /// </summary>
            [JsonPropertyName("ec_severe_below")] public double EcSevereBelow { get; set; }
            /// <summary>
            /// At or above this EC, Factor returns 1.
            /// </summary>
            [JsonPropertyName("ec_none_above")] public double EcNoneAbove { get; set; }
        }

        /// <summary>The infiltration-hazard (sodic-runoff) rating settings.</summary>
        public sealed class InfiltrationHazard
        {
            /// <summary>
            /// The lowest multiplier Factor can return. It defaults to 0.3.
            /// </summary>
            [JsonPropertyName("factor_severe")] public double FactorSevere { get; set; } = 0.3;
            /// <summary>
            /// List order matters. BandFor takes the first band whose SarMax covers the SAR, so
            /// bands must be sorted by ascending SarMax.
            /// </summary>
            [JsonPropertyName("bands")] public List<HazardBand> Bands { get; set; } = new List<HazardBand>();
            [JsonPropertyName("source")] public string Source { get; set; }

            /// <summary>The band a water's SAR falls in (bands are ascending upper limits); beyond the last band
            /// the last band applies, and null when there are no bands.</summary>
            public HazardBand BandFor(double sar) => Bands.FirstOrDefault(band => sar <= band.SarMax) ?? Bands.LastOrDefault();

            /// <summary>The infiltration multiplier in [FactorSevere, 1]: below the band's Severe EC it is
            /// SEVERE, at/above its None EC it is fully unaffected, and it ramps linearly between the two.</summary>
            public double Factor(double sar, double ec)
            {
                // Null only when Bands is empty, in which case the next line returns 1.
                HazardBand band = BandFor(sar);
                // Tested before the severe bound. If a band has EcNoneAbove ≤ EcSevereBelow, every
                // EC returns from one of the two tests, so the division below never sees a zero
                // span.
                if (band == null || ec >= band.EcNoneAbove) return 1d;
                if (ec <= band.EcSevereBelow) return FactorSevere;
                // With FactorSevere 0.3 and a band from 0.5 to 1.3, EC 0.9 gives 0.3 + 0.7 × 0.4 /
                // 0.8 = 0.65.
                return FactorSevere + (1d - FactorSevere) * (ec - band.EcSevereBelow) / (band.EcNoneAbove - band.EcSevereBelow);
            }
        }

        /// <summary>The optional gypsum (calcium sulphate) supplement injected into the irrigation water.</summary>
        public sealed class Gypsum
        {
            /// <summary>Ca concentration dissolved in the gypsum solution (meq/l).</summary>
            [JsonPropertyName("solution_ca_meq_l")] public double SolutionCaMeqPerL { get; set; } = 30.0;
            /// <summary>Dose parameter: kg/ha gypsum per mm applied.</summary>
            [JsonPropertyName("kg_per_ha_per_mm")] public double KgPerHaPerMm { get; set; } = 25.8;
            /// <summary>ECw (dS/m) of the gypsum solution.</summary>
            [JsonPropertyName("solution_ec_dsm")] public double SolutionEcDsPerM { get; set; } = 2.2;
            /// <summary>
            /// All three gypsum values keep their initializers when the JSON omits them.
            /// </summary>
            [JsonPropertyName("source")] public string Source { get; set; }
        }

        /// <summary>Cl / Na / B toxicity thresholds and the yield penalty per index unit above threshold.</summary>
        public sealed class IonToxicity
        {
            [JsonPropertyName("cl_threshold_meq_l")] public double ClThresholdMeqPerL { get; set; } = 10.0;
            [JsonPropertyName("na_threshold_meq_l")] public double NaThresholdMeqPerL { get; set; } = 10.0;
            [JsonPropertyName("b_threshold_mg_l")] public double BoronThresholdMgPerL { get; set; } = 1.0;
            /// <summary>
            /// Has no initializer, so it is 0 when omitted. The three thresholds above default to
            /// 10, 10 and 1.
            /// </summary>
            [JsonPropertyName("yield_penalty_per_index")] public double YieldPenaltyPerIndex { get; set; }
            [JsonPropertyName("source")] public string Source { get; set; }
        }

        /// <summary>One water-quality class's band limits: the "none" and "severe" boundaries.</summary>
        public sealed class ClassLimits
        {
            /// <summary>
            /// NoneBelow and SevereAbove have no defaults, so each is 0 when the JSON entry omits
            /// it.
            /// </summary>
            [JsonPropertyName("none_below")] public double NoneBelow { get; set; }
            [JsonPropertyName("severe_above")] public double SevereAbove { get; set; }
        }

        /// <summary>The band limits for every rated water-quality factor.</summary>
        public sealed class WaterQualityClasses
        {
            /// <summary>
            /// Each limit pair here is null when its key is missing, since none has an initializer.
            /// </summary>
            [JsonPropertyName("salinity_ecw")] public ClassLimits Salinity { get; set; }
            [JsonPropertyName("sar_surface")] public ClassLimits SarSurface { get; set; }
            [JsonPropertyName("na_sprinkler_meq")] public ClassLimits NaSprinkler { get; set; }
            [JsonPropertyName("cl_surface_meq")] public ClassLimits ClSurface { get; set; }
            [JsonPropertyName("cl_sprinkler_meq")] public ClassLimits ClSprinkler { get; set; }
            [JsonPropertyName("boron_mg_l")] public ClassLimits Boron { get; set; }
            [JsonPropertyName("hco3_sprinkler_meq")] public ClassLimits Hco3Sprinkler { get; set; }
            [JsonPropertyName("source")] public string Source { get; set; }
        }

        /// <summary>The foliar salt-stress check: per-class limits on the irrigation-water Cl or Na
        /// concentration, with adjustment factors for night, air humidity and frequent irrigation.</summary>
        public sealed class FoliarSettings
        {
            /// <summary>
            /// LimitFor trims and lowercases its input before the lookup, and this dictionary
            /// compares case-sensitively, so keys must be written in lower case.
            /// </summary>
            [JsonPropertyName("class_limits_meq_l")] public Dictionary<string, double> ClassLimits { get; set; } = new Dictionary<string, double>();
            /// <summary>
            /// LimitFor looks this value up exactly as written, without trimming or lowercasing, so
            /// it must match a ClassLimits key as-is.
            /// </summary>
            [JsonPropertyName("default_class")] public string DefaultClass { get; set; } = "moderately_sensitive";
            [JsonPropertyName("night_factor")] public double NightFactor { get; set; } = 0.5;
            [JsonPropertyName("dry_air_rh_below")] public double DryAirRhBelow { get; set; } = 30.0;
            [JsonPropertyName("dry_air_factor")] public double DryAirFactor { get; set; } = 1.5;
            [JsonPropertyName("humid_air_rh_above")] public double HumidAirRhAbove { get; set; } = 70.0;
            [JsonPropertyName("humid_air_factor")] public double HumidAirFactor { get; set; } = 0.7;
            /// <summary>
            /// A whole number of days, unlike the other factors.
            /// </summary>
            [JsonPropertyName("frequent_interval_days")] public int FrequentIntervalDays { get; set; } = 3;
            [JsonPropertyName("frequent_factor")] public double FrequentFactor { get; set; } = 1.3;
            /// <summary>Risk ratios keyed by irrigation method.</summary>
            [JsonPropertyName("risk_ratios")] public Dictionary<string, double> RiskRatios { get; set; } = new Dictionary<string, double>();
            [JsonPropertyName("source")] public string Source { get; set; }

            /// <summary>The foliar limit (meq/l) for a sensitivity class, falling back to the default
            /// class when the class is unknown, and to 10 when that is unknown too.</summary>
            public double LimitFor(string foliarClass) =>
                ClassLimits.TryGetValue((foliarClass ?? string.Empty).Trim().ToLowerInvariant(), out double limit)
                    ? limit
                    : (ClassLimits.TryGetValue(DefaultClass, out double fallback) ? fallback : 10.0);
        }

        /// <summary>Salinity growth coupling: the minimum crop coefficient.</summary>
        public sealed class GrowthCoupling
        {
            /// <summary>
            /// 0.15 applies when the section or key is absent.
            /// </summary>
            [JsonPropertyName("kc_min")] public double KcMin { get; set; } = 0.15;
            [JsonPropertyName("source")] public string Source { get; set; }
        }

        /// <summary>Salinity mortality: the dose coefficient and the factor applied to young plants.</summary>
        public sealed class Mortality
        {
            [JsonPropertyName("dose_coefficient")] public double DoseCoefficient { get; set; } = 0.002;
            [JsonPropertyName("young_age_years")] public double YoungAgeYears { get; set; } = 3.0;
            /// <summary>
            /// Mortality defaults: dose coefficient 0.002, an age limit of 3 years and a factor of
            /// 2.
            /// </summary>
            [JsonPropertyName("young_factor")] public double YoungFactor { get; set; } = 2.0;
            [JsonPropertyName("source")] public string Source { get; set; }
        }

        /// <summary>Stochastic Monte Carlo weather variability scales.</summary>
        public sealed class StochasticWeather
        {
            /// <summary>
            /// Defaults for the weather variability scales, used key by key when the JSON omits
            /// them.
            /// </summary>
            [JsonPropertyName("cv_annual_rain")] public double CvAnnualRain { get; set; } = 0.35;
            [JsonPropertyName("cv_monthly_rain")] public double CvMonthlyRain { get; set; } = 0.6;
            [JsonPropertyName("mean_event_mm")] public double MeanEventMm { get; set; } = 10.0;
            [JsonPropertyName("cv_et0")] public double CvEt0 { get; set; } = 0.05;
            [JsonPropertyName("source")] public string Source { get; set; }
        }

        /// <summary>The embedded default blob (salinity-defaults.json).</summary>
        public static SalinityDefaults Default
        {
            get
            {
                // Later calls return the cached instance without reading the resource again.
                if (_default != null) return _default;
                // The resource is looked up in the assembly that defines this class, not in the
                // calling assembly.
                Assembly assembly = typeof(SalinityDefaults).Assembly;
                // The manifest resource name must match this string exactly, or the stream is
                // null.
                using (Stream stream = assembly.GetManifestResourceStream("salinity-defaults.json"))
                {
                    // Fails loudly instead of caching a half-built object.
                    if (stream == null) throw new InvalidOperationException("salinity-defaults.json is not embedded");
                    // Reads the whole resource and assigns the cache only after Parse returns.
                    using (var reader = new StreamReader(stream)) _default = Parse(reader.ReadToEnd());
                }
                return _default;
            }
        }

        /// <summary>Parse the defaults JSON, turning the raw textures/methods dictionaries into typed
        /// entries (the raw keys with a `_` prefix are comments and are dropped).</summary>
        public static SalinityDefaults Parse(string json)
        {
            // Default options: keys are matched case-sensitively against the JsonPropertyName
            // attributes, and unknown keys are ignored.
            var defaults = JsonSerializer.Deserialize<SalinityDefaults>(json);
            // The "textures" section is required. It is iterated without a null check, so JSON
            // without it fails here.
            foreach (var raw in defaults.TexturesRaw)
            {
                // Keys starting with "_" are notes and become no texture.
                if (raw.Key.StartsWith("_", StringComparison.Ordinal)) continue;
                // Textures ignores case, so keys that differ only in case overwrite each other,
                // and the later entry wins.
                defaults.Textures[raw.Key] = JsonSerializer.Deserialize<Texture>(raw.Value.GetRawText());
            }
            // Optional section. Without it, Methods stays empty and MethodOf returns null for
            // every input.
            if (defaults.MethodsRaw != null)
            {
                foreach (var raw in defaults.MethodsRaw)
                {
                    if (raw.Key.StartsWith("_", StringComparison.Ordinal)) continue;
                    // Each entry is deserialized on its own, so the IrrigationMethod initializers
                    // fill in any field the entry omits.
                    var method = JsonSerializer.Deserialize<IrrigationMethod>(raw.Value.GetRawText());
                    // Key is ignored by the serializer, so it is set from the dictionary key here.
                    method.Key = raw.Key;
                    defaults.Methods[raw.Key] = method;
                }
            }
            // The instance is returned fully populated, so both Default and direct callers get
            // filled Textures and Methods.
            return defaults;
        }
    }
}
