using System;
using System.Globalization;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Tolerance
{
    /// <summary>
    /// Provenance carried by every tolerance band — where it came from, how sure we are of it, and
    /// whether it was derived rather than taken from the source.
    /// </summary>
    public class ToleranceMeta
    {
        [JsonPropertyName("source"),     JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string Source { get; set; }
        [JsonPropertyName("source_ref"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string SourceRef { get; set; }
        [JsonPropertyName("confidence"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string Confidence { get; set; }
        /// <summary>
        /// WhenWritingDefault leaves out "derived": false, so only derived bands carry the key.
        /// </summary>
        [JsonPropertyName("derived"),    JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool Derived { get; set; }

        /// <summary>True when the band was derived or its confidence is only estimated.</summary>
        [JsonIgnore]
        public bool IsUncertain => Derived || string.Equals(Confidence, "estimated", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The four-level tolerance band of ONE numeric growth factor.
    ///
    /// <para>Six thresholds: lethal_min, tol_min, opt_min, opt_max, tol_max, lethal_max, taken as
    /// absolute sensor-scale values. Missing ones fall back to the nearest given edge.</para>
    ///
    /// <para>Where a study gives yield against a threshold (Maas-Hoffman), the colour follows the
    /// relative yield: yellow down to the conversions' yellow minimum yield, orange down to the
    /// orange minimum yield, red below.</para>
    /// </summary>
    public sealed class NumericTolerance : ToleranceMeta
    {
        [JsonPropertyName("lethal_min"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? LethalMin { get; set; }
        [JsonPropertyName("tol_min"),    JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? TolMin { get; set; }
        [JsonPropertyName("opt_min"),    JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? OptMin { get; set; }
        [JsonPropertyName("opt_max"),    JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? OptMax { get; set; }
        [JsonPropertyName("tol_max"),    JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? TolMax { get; set; }
        [JsonPropertyName("lethal_max"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? LethalMax { get; set; }

        // Maas-Hoffman: full yield up to Threshold, then relative yield falls by Slope % per unit.
        [JsonPropertyName("model"),     JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string Model { get; set; }
        [JsonPropertyName("threshold"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? Threshold { get; set; }
        [JsonPropertyName("slope"),     JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? Slope { get; set; }

        /// <summary>
        /// Underscores, hyphens and case are ignored, so "Maas_Hoffman" and "maas-hoffman" both
        /// match.
        /// </summary>
        [JsonIgnore] public bool IsMaasHoffman =>
            !string.IsNullOrEmpty(Model) && Model.Replace("_", "").Replace("-", "")
                .Equals("maashoffman", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Any single edge is enough. Missing edges on a side fall back to the nearest given one.
        /// </summary>
        [JsonIgnore] public bool HasSixThresholds =>
            LethalMin != null || TolMin != null || OptMin != null || OptMax != null || TolMax != null || LethalMax != null;

        /// <summary>
        /// When the model is Maas-Hoffman, any six-threshold values are ignored, and the band needs
        /// both threshold and slope to count as data.
        /// </summary>
        [JsonIgnore] public bool HasData => IsMaasHoffman ? (Threshold != null && Slope != null) : HasSixThresholds;

        /// <summary>A per-evaluation copy — the library is a shared immutable snapshot.</summary>
        public NumericTolerance Clone() => (NumericTolerance)MemberwiseClone();

        /// <summary>
        /// Colours a site value against the species' band.
        /// <paramref name="side"/> says which way is the bad way: both, high only or low only.
        /// </summary>
        public ToleranceFactorResult Evaluate(double value, string factorName, string unit, ToleranceSide side, ToleranceConversions conversions)
        {
            if (!HasData) return ToleranceFactorResult.NoData($"{factorName}: no tolerance data for this species");

            if (IsMaasHoffman)
                return EvaluateMaasHoffman(value, factorName, unit, conversions);

            // The ignored side is forced to Green, so it can never be the worst.
            var low = side == ToleranceSide.HighOnly ? Side.Ok : EvaluateLow(value);
            var high = side == ToleranceSide.LowOnly ? Side.Ok : EvaluateHigh(value);
            // This relies on ToleranceLevel values rising with severity. On a tie the low side is
            // kept.
            var worst = high.Level > low.Level ? high : low;

            string v = Fmt(value), u = string.IsNullOrEmpty(unit) ? string.Empty : " " + unit;
            string text = worst.Level switch
            {
                ToleranceLevel.Green => $"{factorName} {v}{u} OK",
                ToleranceLevel.Yellow => $"{factorName} {v}{u} {worst.Comparator} optimal {Fmt(worst.OptEdge)} (tolerated {Fmt(worst.TolEdge)}) - Yellow",
                ToleranceLevel.Orange => $"{factorName} {v}{u} {worst.Comparator} tolerated {Fmt(worst.TolEdge)} {(worst.LimitUnknown ? "(limit unknown)" : $"(limit {Fmt(worst.LethalEdge)})")} - Orange",
                _ => $"{factorName} {v}{u} beyond survival limit {Fmt(worst.LethalEdge)} - Red",
            };
            return new ToleranceFactorResult(worst.Level, text, IsUncertain, worst.LimitUnknown);
        }

        // ---- shapes ----------------------------------------------------------------------------

        private struct Side
        {
            public ToleranceLevel Level;
            public bool LimitUnknown;
            public string Comparator;
            public double OptEdge, TolEdge, LethalEdge;   // LethalEdge is NaN when not set on this side
            public static readonly Side Ok = new Side { Level = ToleranceLevel.Green };
        }

        // Value below optimum is the problem (cold, low salinity); value above the optimum is fine.
        private Side EvaluateLow(double v)
        {
            // The fallbacks collapse the bands. With only TolMin = 5, opt = tol = 5, so v = 3 goes
            // straight to Orange with the limit unknown. With only LethalMin, anything below it is
            // Red with no Yellow or Orange.
            double opt = OptMin ?? TolMin ?? LethalMin ?? double.NaN;
            if (double.IsNaN(opt)) return Side.Ok;
            double tol = TolMin ?? opt;                              // below tolerated = orange
            var s = new Side { Comparator = "<", OptEdge = opt, TolEdge = tol, LethalEdge = LethalMin ?? double.NaN };
            // A value exactly on an edge gets the better level.
            if (v >= opt) s.Level = ToleranceLevel.Green;
            else if (v >= tol) s.Level = ToleranceLevel.Yellow;
            else if (LethalMin == null) { s.Level = ToleranceLevel.Orange; s.LimitUnknown = true; }
            else s.Level = v >= LethalMin.Value ? ToleranceLevel.Orange : ToleranceLevel.Red;
            return s;
        }

        // Value above the optimum is the problem (heat, high salinity); value below the optimum is fine.
        private Side EvaluateHigh(double v)
        {
            double opt = OptMax ?? TolMax ?? LethalMax ?? double.NaN;
            if (double.IsNaN(opt)) return Side.Ok;
            double tol = TolMax ?? opt;                              // above tolerated = orange
            var s = new Side { Comparator = ">", OptEdge = opt, TolEdge = tol, LethalEdge = LethalMax ?? double.NaN };
            if (v <= opt) s.Level = ToleranceLevel.Green;
            else if (v <= tol) s.Level = ToleranceLevel.Yellow;
            else if (LethalMax == null) { s.Level = ToleranceLevel.Orange; s.LimitUnknown = true; }
            else s.Level = v <= LethalMax.Value ? ToleranceLevel.Orange : ToleranceLevel.Red;
            return s;
        }

        // ---- Maas-Hoffman: yield decline past a threshold --------------------------------------

        /// <summary>Relative yield (%) at this salinity, Maas-Hoffman: 100 − (value − threshold) · slope.</summary>
        public double RelativeYieldPercent(double value)
        {
            // At or below the threshold the yield is full. Above it, the result is clamped to
            // 0–100. Threshold 4, slope 10, value 7 gives 100 − 30 = 70 %.
            if (Threshold == null || Slope == null || value <= Threshold.Value) return 100.0;
            return Math.Max(0.0, Math.Min(100.0, 100.0 - Slope.Value * (value - Threshold.Value)));
        }

        private ToleranceFactorResult EvaluateMaasHoffman(double value, string factorName, string unit, ToleranceConversions conversions)
        {
            // A null conversions falls back to the defaults, so the yield cut-offs always exist.
            var conv = conversions ?? ToleranceConversions.LoadDefault();
            double yield = RelativeYieldPercent(value);
            ToleranceLevel level;
            // Green is decided by the threshold, not the yield. A value just past the threshold is
            // at least Yellow even when the yield still reads 100 %.
            if (value <= Threshold.Value) level = ToleranceLevel.Green;
            else if (yield >= conv.MaasHoffman.YellowMinYield) level = ToleranceLevel.Yellow;
            else if (yield >= conv.MaasHoffman.OrangeMinYield) level = ToleranceLevel.Orange;
            else level = ToleranceLevel.Red;

            string u = string.IsNullOrEmpty(unit) ? string.Empty : " " + unit;
            string text = level == ToleranceLevel.Green
                ? $"{factorName} {Fmt(value)}{u} OK (at or below threshold {Fmt(Threshold.Value)})"
                : $"{factorName} {Fmt(value)}{u} > threshold {Fmt(Threshold.Value)}: relative yield {yield:0}% - {ToleranceLevels.Label(level)}";
            return new ToleranceFactorResult(level, text, IsUncertain);
        }

        /// <summary>
        /// The same model as six thresholds, for the display. Yield = 100 − (v − threshold) · slope
        /// puts opt at the threshold, tol where yield reaches the yellow minimum yield and lethal
        /// where it reaches the orange minimum yield.
        /// </summary>
        public NumericTolerance ToSixThresholds(ToleranceConversions conversions)
        {
            var conv = conversions ?? ToleranceConversions.LoadDefault();
            // A zero or negative slope would give infinite or reversed edges, so the band is
            // copied unchanged instead.
            if (!IsMaasHoffman || Threshold == null || Slope == null || Slope.Value <= 0) return Clone();

            var out6 = new NumericTolerance
            {
                OptMax = Threshold.Value,
                TolMax = Threshold.Value + (100.0 - conv.MaasHoffman.YellowMinYield) / Slope.Value,
                LethalMax = Threshold.Value + (100.0 - conv.MaasHoffman.OrangeMinYield) / Slope.Value,
                Source = Source, SourceRef = SourceRef, Confidence = Confidence, Derived = true,
            };
            return out6;
        }

        /// <summary>
        /// Invariant culture with at most two decimals, so 2.5 prints as "2.5" and 3.0 as "3".
        /// </summary>
        private static string Fmt(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
