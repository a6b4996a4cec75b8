/*
 * Describes a plant species library as it is read from and written to JSON with System.Text.Json.
 * A PlantLibraryFile holds a list of PlantSpeciesData records. Each record nests trunk, foliage
 * and root sizes at planting and at maturity, maintenance operations, and optional sections for
 * tolerance, wind, pollination, care, impacts, production and salinity. Attributes map each
 * property to a snake_case key, and optional sections and nullable salinity values are left out of
 * written JSON when null. SpeciesTableRow has no JSON keys; it pairs a species with a row number,
 * a problem text and a list of fields.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Core.Tolerance;

namespace RevitLandscapePlugin.Core.Models;

/// <summary>
/// One species record. Plain double properties are not nullable, so a key missing from the JSON
/// reads as 0 and cannot be told apart from a stored zero. String, list, dictionary and
/// nested-object properties without an initializer read as null when their key is absent, and that
/// includes Operations.
/// </summary>
public class PlantSpeciesData
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("common_name")]
    public string CommonName { get; set; }

    [JsonPropertyName("scientific_name")]
    public string ScientificName { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("family")]
    public string Family { get; set; }

    [JsonPropertyName("variety")]
    public string Variety { get; set; }

    [JsonPropertyName("climatic_zone")]
    public string ClimaticZone { get; set; }

    [JsonPropertyName("maturity_years")]
    public double MaturityYears { get; set; }

    [JsonPropertyName("lifespan_years")]
    public double LifespanYears { get; set; }

    /// <summary>
    /// Trunk, Foliage and Root have no initializer and no skip-when-null attribute, so a record
    /// without these keys reads them as null, and writing such a record emits the null according to
    /// the serializer options.
    /// </summary>
    [JsonPropertyName("trunk")]
    public TrunkData Trunk { get; set; }

    [JsonPropertyName("foliage")]
    public FoliageData Foliage { get; set; }

    [JsonPropertyName("root")]
    public RootData Root { get; set; }

    [JsonPropertyName("light_requirement")]
    public string LightRequirement { get; set; }

    /// <summary>
    /// The minimum and maximum sun hours are two independent doubles; each defaults to 0 when its
    /// key is absent.
    /// </summary>
    [JsonPropertyName("min_direct_sun_hours_per_day")]
    public double MinDirectSunHoursPerDay { get; set; }

    [JsonPropertyName("max_direct_sun_hours_per_day")]
    public double MaxDirectSunHoursPerDay { get; set; }

    [JsonPropertyName("water_need_liters_per_week_mature")]
    public double WaterNeedLitersPerWeekMature { get; set; }

    [JsonPropertyName("crop_coefficient_mature")]
    public double CropCoefficientMature { get; set; }

    [JsonPropertyName("crop_coefficient_young")]
    public double CropCoefficientYoung { get; set; }

    [JsonPropertyName("chill_hours_needed")]
    public double ChillHoursNeeded { get; set; }

    [JsonPropertyName("humidity_need")]
    public string HumidityNeed { get; set; }

    [JsonPropertyName("max_wind_speed_resistance_kmh")]
    public double MaxWindSpeedResistanceKmh { get; set; }

    [JsonPropertyName("nitrogen_need")]
    public string NitrogenNeed { get; set; }

    [JsonPropertyName("phosphorus_need")]
    public string PhosphorusNeed { get; set; }

    [JsonPropertyName("potassium_need")]
    public string PotassiumNeed { get; set; }

    [JsonPropertyName("calcium_need")]
    public string CalciumNeed { get; set; }

    [JsonPropertyName("magnesium_need")]
    public string MagnesiumNeed { get; set; }

    [JsonPropertyName("iron_need")]
    public string IronNeed { get; set; }

    /// <summary>
    /// Boolean flags read as false when their key is missing, so a missing flag looks the same as
    /// an explicit false.
    /// </summary>
    [JsonPropertyName("needs_aeration")]
    public bool NeedsAeration { get; set; }

    [JsonPropertyName("salt_resistance")]
    public string SaltResistance { get; set; }

    [JsonPropertyName("needs_mulching")]
    public bool NeedsMulching { get; set; }

    [JsonPropertyName("leaf_fall_behavior")]
    public string LeafFallBehavior { get; set; }

    [JsonPropertyName("flowering_period")]
    public string FloweringPeriod { get; set; }

    [JsonPropertyName("fruiting_period")]
    public string FruitingPeriod { get; set; }

    /// <summary>
    /// The three pH values are separate doubles, and none is range-checked here. A record lacking
    /// all three keys reads 0 for each.
    /// </summary>
    [JsonPropertyName("soil_ph_min")]
    public double SoilPhMin { get; set; }

    [JsonPropertyName("soil_ph_max")]
    public double SoilPhMax { get; set; }

    [JsonPropertyName("soil_ph_optimal")]
    public double SoilPhOptimal { get; set; }

    /// <summary>
    /// Initialised to an empty list, so a record read without "dormant_months" yields an empty list
    /// rather than null.
    /// </summary>
    [JsonPropertyName("dormant_months")]
    public List<int> DormantMonths { get; set; } = new();

    /// <summary>
    /// Defaults to 1.0 when the key is absent from the JSON, instead of the 0 that other missing
    /// doubles get.
    /// </summary>
    [JsonPropertyName("dormant_foliage_factor")]
    public double DormantFoliageFactor { get; set; } = 1.0;

    /// <summary>
    /// This section and the six after it are written only when set. When the key is absent on read
    /// they stay null, so callers must check them before use.
    /// </summary>
    [JsonPropertyName("tolerance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SpeciesTolerance Tolerance { get; set; }

    [JsonPropertyName("wind")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WindData Wind { get; set; }

    [JsonPropertyName("pollination")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PollinationData Pollination { get; set; }

    [JsonPropertyName("care")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CareData Care { get; set; }

    [JsonPropertyName("impacts")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImpactData Impacts { get; set; }

    [JsonPropertyName("production")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProductionData Production { get; set; }

    [JsonPropertyName("salinity")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SalinityData Salinity { get; set; }

    /// <summary>Maintenance Opex operations (mechanical, fertilization, etc.) with timing. One plant = one type; multiple operations can be listed.</summary>
    [JsonPropertyName("operations")]
    public List<PlantOperationData> Operations { get; set; }

    /// <summary>
    /// DataQuality has no skip-when-null attribute, so a null value follows the serializer options
    /// on write. ValueSources, just below, is omitted when null.
    /// </summary>
    [JsonPropertyName("_data_quality")]
    public Dictionary<string, string> DataQuality { get; set; }

    [JsonPropertyName("_value_sources")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, FieldSource> ValueSources { get; set; }

    [JsonPropertyName("image_path")]
    public string ImagePath { get; set; }
}

/// <summary>
/// Trunk sizes at planting and at maturity, with diameters keyed in centimetres and heights in
/// metres. Missing keys read as 0.
/// </summary>
public sealed class TrunkData
{
    [JsonPropertyName("diameter_at_planting_cm")]
    public double DiameterAtPlantingCm { get; set; }

    [JsonPropertyName("diameter_at_maturity_cm")]
    public double DiameterAtMaturityCm { get; set; }

    [JsonPropertyName("height_at_planting_m")]
    public double HeightAtPlantingM { get; set; }

    [JsonPropertyName("height_at_maturity_m")]
    public double HeightAtMaturityM { get; set; }
}

/// <summary>
/// Crown size and density at planting and at maturity. FoliageClumpingFactor starts at 0.8 and
/// keeps that value when its key is absent, while LeafAreaIndexAtMaturityM2M2 and the other doubles
/// fall back to 0.
/// </summary>
public sealed class FoliageData
{
    [JsonPropertyName("height_at_planting_m")]
    public double HeightAtPlantingM { get; set; }

    [JsonPropertyName("height_at_maturity_m")]
    public double HeightAtMaturityM { get; set; }

    [JsonPropertyName("width_at_planting_m")]
    public double WidthAtPlantingM { get; set; }

    [JsonPropertyName("width_at_maturity_m")]
    public double WidthAtMaturityM { get; set; }

    [JsonPropertyName("density_at_planting")]
    public double DensityAtPlanting { get; set; }

    /// <summary>
    /// Like the planting density, this reads as 0 when the key is missing.
    /// </summary>
    [JsonPropertyName("density_at_maturity")]
    public double DensityAtMaturity { get; set; }

    /// <summary>Leaf Area Index (LAI, m²/m²). Used by radiation model: intercepted = 1 - exp(-k × LAI).</summary>
    [JsonPropertyName("leaf_area_index_at_maturity")]
    public double LeafAreaIndexAtMaturityM2M2 { get; set; }

    /// <summary>Beer–Lambert clumping factor (FAO-56 Eq 84). 0.7 for clumped orchard crowns, 1.0 for homogeneous canopy.</summary>
    [JsonPropertyName("foliage_clumping_factor")]
    public double FoliageClumpingFactor { get; set; } = 0.8;
}

/// <summary>
/// Root spread and depth at planting and at maturity. Type is written only when non-null.
/// </summary>
public sealed class RootData
{
    [JsonPropertyName("type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Type { get; set; }

    [JsonPropertyName("radius_at_planting_m")]
    public double RadiusAtPlantingM { get; set; }

    [JsonPropertyName("radius_at_maturity_m")]
    public double RadiusAtMaturityM { get; set; }

    [JsonPropertyName("depth_at_planting_m")]
    public double DepthAtPlantingM { get; set; }

    [JsonPropertyName("depth_at_maturity_m")]
    public double DepthAtMaturityM { get; set; }
}

/// <summary>One maintenance operation (Opex) for a plant type, with timing (months 1–12).</summary>
public sealed class PlantOperationData
{
    /// <summary>
    /// PlantOperationData values are not validated here. HoursPerPlant reads as 0 when absent, and
    /// so does MachineryHoursPerPlant, through its explicit initializer.
    /// </summary>
    [JsonPropertyName("operation")]
    public string Operation { get; set; }

    /// <summary>
    /// Unlike DormantMonths this list has no initializer, so an operation without a "months" key
    /// reads Months as null. Entries outside 1–12 are accepted as written.
    /// </summary>
    [JsonPropertyName("months")]
    public List<int> Months { get; set; }

    /// <summary>Manual hours per plant for this occurrence (labour).</summary>
    [JsonPropertyName("hours_per_plant")]
    public double HoursPerPlant { get; set; }

    /// <summary>Machinery hours per plant for this occurrence.</summary>
    [JsonPropertyName("machinery_hours_per_plant")]
    public double MachineryHoursPerPlant { get; set; } = 0;
}

/// <summary>
/// Root object of a library file, shaped as {"species": [ ... ]}. Species is null when that key is
/// missing.
/// </summary>
public sealed class PlantLibraryFile
{
    /// <summary>
    /// Each element is deserialized as a full PlantSpeciesData, with the defaults described on that
    /// class.
    /// </summary>
    [JsonPropertyName("species")]
    public List<PlantSpeciesData> Species { get; set; }
}

/// <summary>
/// Every numeric value here is nullable, so an absent key stays null and differs from a stored 0.
/// Every property is written only when non-null.
/// </summary>
public sealed class SalinityData
{
    [JsonPropertyName("ece_threshold")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? EceThreshold { get; set; }

    /// <summary>
    /// The property name and the JSON key differ. Renaming the property leaves files unaffected,
    /// but changing the attribute string breaks reading existing files.
    /// </summary>
    [JsonPropertyName("slope_b")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? SlopePercent { get; set; }

    [JsonPropertyName("tolerance_class")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ToleranceClass { get; set; }

    [JsonPropertyName("ece_veg_threshold")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? EceVegThreshold { get; set; }

    /// <summary>
    /// Vegetative threshold and slope pair with "ece_veg_threshold" the same way EceThreshold and
    /// SlopePercent pair with "ece_threshold" and "slope_b".
    /// </summary>
    [JsonPropertyName("slope_veg")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? SlopeVegPercent { get; set; }

    [JsonPropertyName("ky")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Ky { get; set; }

    [JsonPropertyName("kcb_mature")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? KcbMature { get; set; }

    [JsonPropertyName("depletion_fraction_p")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? DepletionFraction { get; set; }

    [JsonPropertyName("foliar_sensitivity_class")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string FoliarSensitivityClass { get; set; }

    [JsonPropertyName("cl_tolerance_meq_l")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? ClToleranceMeqPerL { get; set; }

    [JsonPropertyName("na_tolerance_meq_l")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? NaToleranceMeqPerL { get; set; }

    [JsonPropertyName("b_threshold_mg_l")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? BoronThresholdMgPerL { get; set; }

    [JsonPropertyName("esp_tolerance_pct")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? EspTolerancePercent { get; set; }

    [JsonPropertyName("mortality_ece")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? MortalityEce { get; set; }

    /// <summary>
    /// Stored as a plain array. IsEmpty treats a null array and a zero-length array alike.
    /// </summary>
    [JsonPropertyName("root_distribution")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double[] RootDistribution { get; set; }

    // ── Full Maas-Hoffman pipeline parameters ───────────────────────────────
    [JsonPropertyName("basis")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Basis { get; set; }

    /// <summary>
    /// Each entry pairs a stage name with a maximum ECe; see SalinityStageLimit.
    /// </summary>
    [JsonPropertyName("stage_limits")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<SalinityStageLimit> StageLimits { get; set; }

    [JsonPropertyName("ec50")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Ec50 { get; set; }

    [JsonPropertyName("sigmoid_p")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? SigmoidP { get; set; }

    [JsonPropertyName("leaf_toxic_cl_pct")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? LeafToxicClPercent { get; set; }

    [JsonPropertyName("leaf_toxic_na_pct")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? LeafToxicNaPercent { get; set; }

    [JsonPropertyName("sar_max")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? SarMax { get; set; }

    [JsonPropertyName("rootstock_cl_na_exclusion")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string RootstockExclusion { get; set; }

    [JsonPropertyName("confidence")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Confidence { get; set; }

    [JsonPropertyName("source_url")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string SourceUrl { get; set; }

    [JsonPropertyName("source_setting")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string SourceSetting { get; set; }

    [JsonPropertyName("source")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Source { get; set; }

    /// <summary>
    /// True only when all 27 JSON-mapped properties carry nothing. Numbers and classes must be
    /// null, lists and arrays null or empty, and strings null, empty or whitespace. For example,
    /// ToleranceClass = "  " with an empty StageLimits list is still empty, but setting Ky = 0
    /// makes it non-empty because 0 is not null. The [JsonIgnore] attribute keeps this computed
    /// value out of written JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty =>
        EceThreshold == null && SlopePercent == null && string.IsNullOrWhiteSpace(ToleranceClass)
        && EceVegThreshold == null && SlopeVegPercent == null
        && Ky == null && KcbMature == null && DepletionFraction == null
        && string.IsNullOrWhiteSpace(FoliarSensitivityClass)
        && ClToleranceMeqPerL == null && NaToleranceMeqPerL == null && BoronThresholdMgPerL == null
        && EspTolerancePercent == null
        && MortalityEce == null
        && (RootDistribution == null || RootDistribution.Length == 0)
        && string.IsNullOrWhiteSpace(Source) && string.IsNullOrWhiteSpace(Basis)
        && (StageLimits == null || StageLimits.Count == 0)
        && Ec50 == null && SigmoidP == null
        && LeafToxicClPercent == null && LeafToxicNaPercent == null
        && SarMax == null && string.IsNullOrWhiteSpace(RootstockExclusion)
        && string.IsNullOrWhiteSpace(Confidence) && string.IsNullOrWhiteSpace(SourceUrl)
        && string.IsNullOrWhiteSpace(SourceSetting);
}

/// <summary>
/// MaxEce is a plain double, so an entry read without "max_ece" gets 0. Stage reads as null when
/// its key is missing.
/// </summary>
public sealed class SalinityStageLimit
{
    [JsonPropertyName("stage")]
    public string Stage { get; set; }

    [JsonPropertyName("max_ece")]
    public double MaxEce { get; set; }
}

/// <summary>
/// Has no JSON key attributes. If this class is serialized, its keys follow the property names and
/// the serializer's naming policy.
/// </summary>
public sealed class SpeciesTableRow
{
    public int Row { get; set; }
    public PlantSpeciesData Species { get; set; }
    public string Problem { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can add fields without a null check.
    /// </summary>
    public List<AiAnswerField> Fields { get; set; } = new();
}
