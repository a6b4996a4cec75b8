using System;

namespace RevitLandscapePlugin.Core.Tolerance
{
    /// <summary>Helpers for combining tolerance levels across factors.</summary>
    public static class ToleranceLevels
    {
        /// <summary>The more stressing of two levels (NoData is neutral).</summary>
        public static ToleranceLevel Worst(ToleranceLevel a, ToleranceLevel b)
        {
            // NoData is neutral, so a factor with no data never lowers or hides a rated one; two
            // NoData values give NoData.
            if (a == ToleranceLevel.NoData) return b;
            if (b == ToleranceLevel.NoData) return a;
            // This relies on the enum values rising from Green through Red.
            return (ToleranceLevel)Math.Max((int)a, (int)b);
        }

        /// <summary>
        /// These labels form the " - Red"/" - Orange"/" - Yellow" suffixes that
        /// ToleranceExplainer.Strip cuts off, so renaming one breaks the parsing.
        /// </summary>
        public static string Label(ToleranceLevel level)
        {
            switch (level)
            {
                case ToleranceLevel.Green: return "Green";
                case ToleranceLevel.Yellow: return "Yellow";
                case ToleranceLevel.Orange: return "Orange";
                case ToleranceLevel.Red: return "Red";
                default: return "No data";
            }
        }
    }

    /// <summary>Result of evaluating one factor for a species/site pair.</summary>
    public sealed class ToleranceFactorResult
    {
        public ToleranceFactorResult(ToleranceLevel level, string reason,
                                     bool uncertain = false, bool limitUnknown = false)
        {
            Level = level;
            // A null reason becomes empty, so consumers can use Reason without a null check.
            Reason = reason ?? string.Empty;
            Uncertain = uncertain;
            LimitUnknown = limitUnknown;
        }

        public ToleranceLevel Level { get; }

        /// <summary>Human reason, e.g. "Soil pH 5.2 below range 6.0-7.2".</summary>
        public string Reason { get; }

        /// <summary>Optional structured detail for the inspector.</summary>
        public object Detail { get; set; }

        /// <summary>True when an input looks unreliable.</summary>
        public bool Uncertain { get; }

        /// <summary>True when a needed limit is not known.</summary>
        public bool LimitUnknown { get; }

        /// <summary>
        /// A NoData result never carries the Uncertain or LimitUnknown flags.
        /// </summary>
        public static ToleranceFactorResult NoData(string reason)
            => new ToleranceFactorResult(ToleranceLevel.NoData, reason);
    }
}
