/*
 * Describes a species' tolerance of temperature swings and one month's scored swing. The swing
 * limit comes from an explicit maximum, or else from the tolerance class through ClassDefault.
 * Stage names mark when the plant is sensitive.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Tolerance
{
    public sealed class ThermalShockTolerance : ToleranceMeta
    {
        public const string Young = "young";
        public const string Flowering = "flowering";
        public const string FruitSet = "fruit_set";

        [JsonPropertyName("max_swing_c")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? MaxSwingC { get; set; }

        [JsonPropertyName("class")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ToleranceClass { get; set; }

        [JsonPropertyName("sensitive_stages")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string> SensitiveStages { get; set; }

        /// <summary>The limit a plant carries without saying one, by its band.</summary>
        public static double? ClassDefault(string toleranceClass)
        {
            // Class names are trimmed and compared without regard to case, so " Medium " gives 18.
            // A null or unknown class gives null.
            switch ((toleranceClass ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "high":   return 25;
                case "medium": return 18;
                case "low":    return 12;
                default:       return null;
            }
        }

        /// <summary>
        /// An explicit MaxSwingC always wins. With none and class low, the limit is 12 and
        /// LimitFromClass is true.
        /// </summary>
        [JsonIgnore]
        public double? EffectiveLimitC => MaxSwingC ?? ClassDefault(ToleranceClass);

        [JsonIgnore]
        public bool LimitFromClass => !MaxSwingC.HasValue && ClassDefault(ToleranceClass).HasValue;

        /// <summary>
        /// Only the three members declared here are checked, so inherited meta data alone leaves it
        /// empty. A class that ClassDefault does not know still makes it non-empty.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty =>
            !MaxSwingC.HasValue && string.IsNullOrWhiteSpace(ToleranceClass)
            && (SensitiveStages == null || SensitiveStages.Count == 0);

        public bool IsSensitive(string stage)
        {
            // A null stage list means no stage is sensitive; stage names match ignoring case.
            if (SensitiveStages == null) return false;
            foreach (var s in SensitiveStages)
                if (string.Equals(s, stage, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }

    public sealed class ThermalShockMonth
    {
        public int Month { get; set; }
        public double SwingC { get; set; }

        /// <summary>How far past the limit that swing is, in degrees.</summary>
        public double ExcessC { get; set; }

        public string Stage { get; set; }
        public ToleranceLevel Level { get; set; }
    }
}
