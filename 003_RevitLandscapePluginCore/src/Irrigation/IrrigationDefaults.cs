using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Tolerance;

namespace RevitLandscapePlugin.Core.Irrigation;

/// <summary>
/// The irrigation engine's tuning/configuration document. The engine math reads its agronomic
/// constants from here; the property initializers are the built-in defaults.
/// </summary>
public sealed class IrrigationDefaults
{
    private static IrrigationDefaults? _default;

    /// <summary>The document embedded in the Core assembly (<c>irrigation-defaults.json</c>), loaded once.</summary>
    public static IrrigationDefaults LoadDefault()
    {
        // The first successful load is cached and shared by every later caller, so callers must
        // not mutate the returned instance.
        if (_default != null) return _default;
        using Stream? stream = typeof(IrrigationDefaults).Assembly.GetManifestResourceStream("irrigation-defaults.json");
        // A missing resource throws instead of falling back to the initializers, and nothing is
        // cached, so the next call tries again.
        if (stream == null) throw new InvalidOperationException("Embedded irrigation-defaults.json is missing from the Core assembly.");
        using var sr = new StreamReader(stream);
        _default = FromJson(sr.ReadToEnd());
        return _default;
    }

    /// <summary>
    /// Property names are matched case-sensitively. A JSON literal null yields an instance with the
    /// built-in defaults.
    /// </summary>
    public static IrrigationDefaults FromJson(string json) =>
        JsonSerializer.Deserialize<IrrigationDefaults>(json) ?? new IrrigationDefaults();

    /// <summary>Effective max root depth (m) for an area fill: the species' own depth, else a per-type default. Estimated when the species has no usable depth.</summary>
    public double AreaFillRootDepth(PlantSpeciesData? species, out bool estimated)
    {
        // A zero, negative or missing depth counts as unusable and falls through to the per-type
        // table.
        double depth = species?.Root?.DepthAtMaturityM ?? 0;
        if (depth > 0) { estimated = false; return depth; }
        estimated = true;
        // The lookup order is the lower-cased type (a missing type looks up the empty key), then
        // "default", then 0.3 m. Non-numeric entries are skipped.
        string t = (species?.Type ?? string.Empty).ToLowerInvariant();
        JsonElement v;
        return AreaFillRootDepthRaw.TryGetValue(t, out v) && v.ValueKind == JsonValueKind.Number
               ? v.GetDouble()
               : (AreaFillRootDepthRaw.TryGetValue("default", out v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0.3);
    }

    /// <summary>Soil-texture block for a project soil class. Aliases first; unknown/empty class falls back to the default texture and flags the element estimated.</summary>
    public SoilTextureDefaults Soil(string? soilClass, out string textureUsed, out bool estimatedFallback)
    {
        // The key can be null here, which is why every later use checks for it.
        string key = SoilClasses.Normalize(soilClass);
        estimatedFallback = false;
        // Aliases are followed one level only. An aliased class is flagged estimated even when its
        // target texture exists.
        if (key != null && SoilAliasesRaw.TryGetValue(key, out JsonElement alias) && alias.ValueKind == JsonValueKind.String)
        {
            key = alias.GetString();
            estimatedFallback = true;   // alias-mapped
        }
        // Keys starting with '_' are never chosen as a texture, even when they exist in the table.
        if (key == null || !SoilTexturesRaw.ContainsKey(key) || key.StartsWith("_", StringComparison.Ordinal))
        {
            key = DefaultSoilTexture;
            estimatedFallback = true;
        }
        textureUsed = key;
        // DefaultSoilTexture must be a key in soil_textures, or this indexer throws. Each call
        // deserializes a fresh object.
        return JsonSerializer.Deserialize<SoilTextureDefaults>(SoilTexturesRaw[key].GetRawText())!;
    }

    /// <summary>Wetted diameter (m) at a given flow — D₄·(q/4)^exponent.</summary>
    public double WettedDiameter(SoilTextureDefaults soil, double flowLph) =>
        soil.WettedDiameter4LphM * Math.Pow(Math.Max(0.1, flowLph) / 4.0, WettedDiameterFlowExponent);

    /// <summary>Water-need class name for Kc.</summary>
    public string WaterNeedClass(double kc)
    {
        // Each bound is an exclusive upper limit and the bounds must ascend. A Kc exactly equal to
        // LowMax is "moderate".
        if (kc < KcClasses.VeryLowMax) return "very low";
        if (kc < KcClasses.LowMax) return "low";
        if (kc < KcClasses.ModerateMax) return "moderate";
        return "high";
    }

    /// <summary>Root depth band label.</summary>
    public string RootDepthBand(double rootDepthM)
    {
        if (rootDepthM < RootDepthBands.ShallowMax) return "shallow";
        // DeepMin itself still counts as "medium". Only depths above it are "deep".
        if (rootDepthM <= RootDepthBands.DeepMin) return "medium";
        return "deep";
    }

    // -------------------------------------------------------------- raw nested for off-schema blocks
    [JsonPropertyName("area_fill_root_depth_m")] public Dictionary<string, JsonElement> AreaFillRootDepthRaw { get; set; } = new();
    /// <summary>
    /// These blocks are kept as raw JsonElement dictionaries so that arbitrary keys survive
    /// deserialization and are read on demand.
    /// </summary>
    [JsonPropertyName("soil_textures")] public Dictionary<string, JsonElement> SoilTexturesRaw { get; set; } = new();
    [JsonPropertyName("soil_aliases")] public Dictionary<string, JsonElement> SoilAliasesRaw { get; set; } = new();

    // -------------------------------------------------------------- top-level tunables
    [JsonPropertyName("default_soil_texture")] public string DefaultSoilTexture { get; set; } = "loam";
    /// <summary>
    /// An exponent of 0.5 makes the diameter grow with the square root of flow. With 16 L/h that
    /// gives (16/4)^0.5 = 2 × the 4 L/h diameter.
    /// </summary>
    [JsonPropertyName("wetted_diameter_flow_exponent")] public double WettedDiameterFlowExponent { get; set; } = 0.5;
    /// <summary>
    /// The order here is irrelevant because EmitterDesigner sorts the list. It must not be empty.
    /// </summary>
    [JsonPropertyName("emitter_flows_lph")] public List<double> EmitterFlowsLph { get; set; } = new() { 2, 4, 8, 16 };
    [JsonPropertyName("kc_classes")] public KcClassSettings KcClasses { get; set; } = new();
    [JsonPropertyName("root_depth_bands_m")] public RootDepthBands RootDepthBands { get; set; } = new();
    [JsonPropertyName("sun_min_light_percent")] public double SunMinLightPercent { get; set; } = 60.0;
    [JsonPropertyName("methods")] public MethodSettings Methods { get; set; } = new();
    [JsonPropertyName("salinity")] public SalinitySettings Salinity { get; set; } = new();
    [JsonPropertyName("emitters")] public EmitterSettings Emitters { get; set; } = new();
    [JsonPropertyName("schedule")] public ScheduleSettings Schedule { get; set; } = new();
    [JsonPropertyName("system")] public SystemSettings System { get; set; } = new();
    [JsonPropertyName("fertigation")] public FertigationSettings Fertigation { get; set; } = new();

    public sealed class FertigationSettings
    {
        [JsonPropertyName("n_density_ratio_flag")] public double NDensityRatioFlag { get; set; } = 2.0;
    }
}
