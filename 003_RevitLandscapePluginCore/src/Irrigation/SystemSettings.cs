/*
 * Typed settings for the JSON "system" block, covering the watering window, per-valve flow cap,
 * storage days and an optional filtration note; each initializer is the value used when its key is
 * absent.
 */
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Irrigation;

/// <summary>System-level defaults (the <c>system</c> block).</summary>
public sealed class SystemSettings
{
    [JsonPropertyName("watering_window_h")] public double WateringWindowH { get; set; } = 8.0;
    [JsonPropertyName("max_flow_per_valve_m3h")] public double MaxFlowPerValveM3h { get; set; } = 3.0;
    [JsonPropertyName("storage_days")] public double StorageDays { get; set; } = 1.0;
    [JsonPropertyName("filtration_note")] public string? FiltrationNote { get; set; }
}
