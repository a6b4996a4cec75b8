using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Irrigation
{
    /// <summary>Soil class defaults (spec 2.4). Measured texture, AWC and infiltration always
    /// win; these defaults are used only when a value is missing, and then the usage states
    /// that it was assumed.</summary>
    public sealed class SoilTextureDefaults
    {
        /// <summary>
        /// Defaults files use these JSON names. Changing an attribute string stops existing files
        /// from filling the property, while renaming the C# property does not.
        /// </summary>
        [JsonPropertyName("awc_mm_per_m")] public double AwcMmPerM { get; set; }
        /// <summary>Basic intake rate, mm/h.</summary>
        [JsonPropertyName("infiltration_mm_per_h")] public double InfiltrationMmPerH { get; set; }
        /// <summary>Wetted diameter of a 4 L/h point-source emitter on this soil, metres.</summary>
        [JsonPropertyName("wetted_diameter_4lph_m")] public double WettedDiameter4LphM { get; set; }
    }

    /// <summary>Class boundaries for the water-need classification: a published Kc is read
    /// against these bounds into a need class.</summary>
    public sealed class KcClassSettings
    {
        /// <summary>
        /// Upper bounds for the need classes, rising from class to class.
        /// </summary>
        [JsonPropertyName("very_low_max")] public double VeryLowMax { get; set; } = 0.10;
        [JsonPropertyName("low_max")] public double LowMax { get; set; } = 0.40;
        [JsonPropertyName("moderate_max")] public double ModerateMax { get; set; } = 0.70;
    }

    /// <summary>Root-depth bands: two plants with the same water need but 30 cm versus
    /// 1.2 m of rootzone cannot share an intended deficit or a depth.</summary>
    public sealed class RootDepthBands
    {
        [JsonPropertyName("shallow_max")] public double ShallowMax { get; set; } = 0.50;
        [JsonPropertyName("deep_min")] public double DeepMin { get; set; } = 1.20;
    }

    /// <summary>Per-method efficiency, representative precipitation rate, and the
    /// spray-versus-rotor width tie-break — a designer can override all of them from the
    /// defaults file.</summary>
    public sealed class MethodSettings
    {
        /// <summary>
        /// Keyed by method names such as drip, spray, rotor, subsurface_drip and bubbler. When
        /// zones are built, a method missing here is given an efficiency of 0.75.
        /// </summary>
        [JsonPropertyName("efficiency")] public Dictionary<string, double> Efficiency { get; set; } = new();
        [JsonPropertyName("precipitation_rate_mm_per_h")] public Dictionary<string, double> PrecipitationRateMmPerH { get; set; } = new();
        /// <summary>
        /// Compared with the narrowest estimated width among an area-fill zone's boundaries; a
        /// strictly narrower width gets spray heads.
        /// </summary>
        [JsonPropertyName("spray_max_width_m")] public double SprayMaxWidthM { get; set; } = 4.0;
    }

    /// <summary>Saline-water method limits and the leaching cap.</summary>
    public sealed class SalinitySettings
    {
        [JsonPropertyName("overhead_warn_ecw_dsm")] public double OverheadWarnEcw { get; set; } = 1.5;
        [JsonPropertyName("overhead_burn_ecw_dsm")] public double OverheadBurnEcw { get; set; } = 3.0;
        [JsonPropertyName("lr_cap")] public double LrCap { get; set; } = 0.4;
    }

    /// <summary>Target wetted fraction per plant kind, and its lower and upper bounds.</summary>
    public sealed class WettedFractionSettings
    {
        [JsonPropertyName("tree")] public double Tree { get; set; } = 0.4;
        [JsonPropertyName("shrub")] public double Shrub { get; set; } = 0.5;
        /// <summary>
        /// Min and Max bound the per-kind targets; the defaults, 0.4 and 0.5, both lie inside
        /// 0.33–0.67.
        /// </summary>
        [JsonPropertyName("min")] public double Min { get; set; } = 0.33;
        [JsonPropertyName("max")] public double Max { get; set; } = 0.67;
    }

    /// <summary>Minimum emitters per tree/shrub footprint.</summary>
    public sealed class MinEmitterSettings
    {
        [JsonPropertyName("tree")] public int Tree { get; set; } = 2;
        [JsonPropertyName("shrub")] public int Shrub { get; set; } = 1;
    }

    /// <summary>Maximum emitters per tree/shrub footprint.</summary>
    public sealed class MaxEmitterSettings
    {
        [JsonPropertyName("tree")] public int Tree { get; set; } = 16;
        [JsonPropertyName("shrub")] public int Shrub { get; set; } = 8;
    }

    /// <summary>Point-source emitter algorithm settings.</summary>
    public sealed class EmitterSettings
    {
        [JsonPropertyName("wetted_fraction")] public WettedFractionSettings WettedFraction { get; set; } = new WettedFractionSettings();
        [JsonPropertyName("min_emitters")] public MinEmitterSettings MinEmitters { get; set; } = new MinEmitterSettings();
        [JsonPropertyName("max_emitters")] public MaxEmitterSettings MaxEmitters { get; set; } = new MaxEmitterSettings();
        [JsonPropertyName("ring_min_spacing_m")] public double RingMinSpacingM { get; set; } = 0.4;
        [JsonPropertyName("ring_canopy_factor")] public double RingCanopyFactor { get; set; } = 0.6;
        [JsonPropertyName("ring_min_m")] public double RingMinM { get; set; } = 0.3;
        [JsonPropertyName("ring_root_factor_max")] public double RingRootFactorMax { get; set; } = 0.8;
    }

    /// <summary>Schedule and cycle settings: FAO-56 depletion fractions p with their bounds,
    /// the drip interval cap in days, and the soak time between cycles.</summary>
    public sealed class ScheduleSettings
    {
        [JsonPropertyName("p_table")] public Dictionary<string, double> PTable { get; set; } = new();
        [JsonPropertyName("p_min")] public double PMin { get; set; } = 0.10;
        [JsonPropertyName("p_max")] public double PMax { get; set; } = 0.80;
        [JsonPropertyName("drip_interval_cap_days")] public int DripIntervalCapDays { get; set; } = 3;
        [JsonPropertyName("cycle_soak_minutes")] public double CycleSoakMinutes { get; set; } = 30.0;
    }
}
