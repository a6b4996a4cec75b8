using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Tolerance
{
    /// <summary>
    /// Visual classification of a species for a site: the worst level across the
    /// evaluated factors, each factor's level, and why.
    /// </summary>
    public sealed class ToleranceResult
    {
        /// <summary>Worst level across evaluated factors; NoData if nothing could be evaluated.</summary>
        public ToleranceLevel Overall { get; set; } = ToleranceLevel.NoData;

        /// <summary>Factor key -> level.</summary>
        public Dictionary<string, ToleranceLevel> PerFactor { get; } = new Dictionary<string, ToleranceLevel>();

        /// <summary>Factor key -> human reason (e.g. "pH 5.2 below range 6.0-7.2").</summary>
        public Dictionary<string, string> Reasons { get; } = new Dictionary<string, string>();

        /// <summary>Factor key -> full explanation (breaks, value, reason), for the inspector.</summary>
        public Dictionary<string, object> Details { get; } = new Dictionary<string, object>();

        /// <summary>Factors that were evaluated but whose inputs look uncertain.</summary>
        public HashSet<string> UncertainFactors { get; } = new HashSet<string>();

        /// <summary>Factors whose result was limited by a limit that is not known.</summary>
        public HashSet<string> LimitUnknownFactors { get; } = new HashSet<string>();

        /// <summary>True when at least one factor had no data (so "Green" means "as far as known").</summary>
        public bool Incomplete { get; set; }

        /// <summary>
        /// An unknown key reads as NoData, the same as a factor that was evaluated but could not be
        /// rated.
        /// </summary>
        public ToleranceLevel LevelOf(string factorKey)
            => PerFactor.TryGetValue(factorKey, out var l) ? l : ToleranceLevel.NoData;

        /// <summary>The daily temperature swing against the sudden-change threshold, when evaluated.</summary>
        public ThermalShockAssessment ThermalShock
            => Details.TryGetValue("thermal_shock", out var d) ? d as ThermalShockAssessment : null;

        /// <summary>
        /// One line suitable for a tag or tooltip: for each non-Green factor its
        /// reason, worst first (e.g. "Soil pH 5.2 below 6.0-7.2; Min temp -8C").
        /// </summary>
        public string ReasonSummary()
        {
            // Green and NoData are dropped first, so sorting by the enum value orders the
            // remaining factors from Red down to Yellow. The Reasons indexer throws when a factor
            // is in PerFactor without a reason; ToleranceEvaluator always writes both.
            var parts = PerFactor
                .Where(kv => kv.Value != ToleranceLevel.Green && kv.Value != ToleranceLevel.NoData)
                .OrderByDescending(kv => (int)kv.Value)
                .Select(kv => Reasons[kv.Key])
                .ToList();

            // With nothing to list, NoData overall means no factor could be rated, and anything
            // else means every rated factor is Green.
            var summary = parts.Count > 0
                ? string.Join("; ", parts)
                : Overall == ToleranceLevel.NoData ? "No tolerance data" : "All evaluated factors OK";

            // The suffix is skipped when Overall is NoData, because "No tolerance data" already
            // says that nothing was known.
            if (Incomplete && Overall != ToleranceLevel.NoData)
                summary += " (incomplete data)";
            return summary;
        }
    }
}
