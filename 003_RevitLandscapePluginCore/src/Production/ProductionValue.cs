using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Production
{
    /// <summary>Which end of a min / typical / max range a scenario reads.</summary>
    public enum RangePick
    {
        Min,
        Typ,
        Max,
    }

    /// <summary>
    /// One library value as a range with its evidence: minimum, typical and maximum, where it came
    /// from and how far it can be trusted. Any of the three numbers may be missing.
    /// </summary>
    public sealed class ProductionValue
    {
        [JsonPropertyName("min")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? Min { get; set; }

        [JsonPropertyName("typ")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? Typ { get; set; }

        [JsonPropertyName("max")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? Max { get; set; }

        /// <summary>Citation or source id.</summary>
        [JsonPropertyName("source")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Source { get; set; }

        [JsonPropertyName("note")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Note { get; set; }

        /// <summary>Worker judgement (high/medium/low, or H/M/L).</summary>
        [JsonPropertyName("confidence")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Confidence { get; set; }

        /// <summary>sourced / derived / assumption.</summary>
        [JsonPropertyName("status")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Status { get; set; }

        [JsonPropertyName("needs_review")]
        public bool NeedsReview { get; set; }

        /// <summary>True when at least one of the three numbers is set.</summary>
        [JsonIgnore]
        public bool HasValue => Min.HasValue || Typ.HasValue || Max.HasValue;

        /// <summary>
        /// The number for a pick. A missing typical value is the middle of min and max (or the one
        /// that is set); a missing end falls back to the typical value, then to the other end.
        /// Null when nothing is set.
        /// </summary>
        public double? Get(RangePick pick)
        {
            switch (pick)
            {
                case RangePick.Min:
                    return Min ?? Typ ?? Max;
                case RangePick.Max:
                    return Max ?? Typ ?? Min;
                default:
                    if (Typ.HasValue) return Typ;
                    if (Min.HasValue && Max.HasValue) return (Min.Value + Max.Value) / 2.0;
                    return Min ?? Max;
            }
        }
    }
}
