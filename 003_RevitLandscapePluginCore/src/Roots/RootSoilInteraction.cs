using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Site;

namespace RevitLandscapePlugin.Core.Roots
{
    // ---- Root-soil interaction (SITE_DATA_AND_SOIL_SPEC.md §17) -----------

    /// <summary>Soil compaction levels (§17.1.1). Internal codes, not display text.</summary>
    public static class SoilCompaction
    {
        public const string Loose = "loose";
        public const string Normal = "normal";
        public const string Compacted = "compacted";

        /// <summary>All compaction keys in load order.</summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> All =
            new[] { Loose, Normal, Compacted };

        /// <summary>Normalize a free-text compaction value; null when unrecognized.</summary>
        public static string Normalize(string value)
        {
            // Only surrounding whitespace and case are forgiven; inner spaces or hyphens make the
            // value unrecognized. Null and empty input give null.
            string v = (value ?? string.Empty).Trim().ToLowerInvariant();
            return System.Array.IndexOf(new[] { Loose, Normal, Compacted }, v) >= 0 ? v : null;
        }

        /// <summary>Display form of a key (first letter capitalized).</summary>
        public static string DisplayName(string key)
        {
            // Null or empty keys are returned as given.
            return string.IsNullOrEmpty(key) ? key : char.ToUpperInvariant(key[0]) + key.Substring(1);
        }
    }

    /// <summary>Soil drainage levels (§17.2.1). Internal codes, not display text.</summary>
    public static class SoilDrainage
    {
        public const string Good = "good";
        public const string Moderate = "moderate";
        public const string Poor = "poor";
        public const string Waterlogged = "waterlogged";

        /// <summary>All drainage keys in risk order.</summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> All =
            new[] { Good, Moderate, Poor, Waterlogged };

        /// <summary>Normalize a free-text drainage value; null when unrecognized.</summary>
        public static string Normalize(string value)
        {
            // Same rules as compaction: trim and lowercase only, and null for anything else.
            string v = (value ?? string.Empty).Trim().ToLowerInvariant();
            string[] keys = { Good, Moderate, Poor, Waterlogged };
            return System.Array.IndexOf(keys, v) >= 0 ? v : null;
        }

        /// <summary>Display form of a key (first letter capitalized).</summary>
        public static string DisplayName(string key)
        {
            return string.IsNullOrEmpty(key) ? key : char.ToUpperInvariant(key[0]) + key.Substring(1);
        }
    }

    /// <summary>
    /// Effective root depth limit (SITE_DATA_AND_SOIL_SPEC.md §17.2): the minimum of
    /// reachable physical depth and requested root depth, with observed poor drainage
    /// shortening the stay-alive depth.
    /// </summary>
    public sealed class RootSoilLimit
    {
        public double DepthLimitM { get; set; }

        public string Reason { get; set; }

        /// <summary>
        /// These defaults match the 1.5 max_spread_factor in RootSoilSettings.
        /// </summary>
        public bool Widen { get; set; } = true;

        public double MaxSpreadFactor { get; set; } = 1.5;

        /// <summary>
        /// Reason is not compared, so limits that differ only in their explanation count as the
        /// same. Numbers are equal within 1e-9.
        /// </summary>
        public bool SameAs(RootSoilLimit other)
        {
            return other != null
                && System.Math.Abs(DepthLimitM - other.DepthLimitM) < 1e-9
                && Widen == other.Widen
                && System.Math.Abs(MaxSpreadFactor - other.MaxSpreadFactor) < 1e-9;
        }
    }

    /// <summary>Result of projecting root geometry onto the soil column (§17.4).</summary>
    public readonly struct RootGeometryResult
    {
        public double RadiusM { get; }

        public double DepthM { get; }

        public bool Limited { get; }

        /// <summary>"ok" when unrestricted, otherwise "soil_depth", "drainage", or "compaction".</summary>
        public string Reason { get; }

        /// <summary>
        /// A default-constructed instance has Reason null rather than "ok".
        /// </summary>
        public RootGeometryResult(double radiusM, double depthM, bool limited, string reason)
        {
            RadiusM = radiusM;
            DepthM = depthM;
            Limited = limited;
            Reason = reason;
        }
    }
}
