/*
 * Holds the root-growth tunables: canonical root-type keys, per-type radius and depth defaults,
 * soil-interaction limits, bulk-density thresholds per texture group, and collision-seal
 * percentages. Each property maps to a snake_case JSON key, and its initializer supplies the
 * default kept when that key is absent from the JSON. Root-type lookups pass through
 * RootTypes.Normalize, so RootTypeTable.Get and RootTypeTableAccess.Defaults accept loosely
 * written type names. Defaults reads its table from Tolerance.ToleranceConversions.LoadDefault()
 * each time it is called.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Roots
{
    // ---- Root tunables (SITE_DATA_AND_SOIL_SPEC.md §20) -------------------- root scalars/tables

    /// <summary>Canonical root-type keys (SITE_DATA_AND_SOIL_SPEC.md §20.1).</summary>
    public static class RootTypes
    {
        public const string Taproot = "taproot";
        public const string Heart = "heart";
        public const string Surface = "surface";
        public const string Fibrous = "fibrous";

        /// <summary>
        /// Normalize scans this list in order and returns the matching canonical constant, so
        /// callers get one of these four instances or null.
        /// </summary>
        public static readonly IReadOnlyList<string> All =
            new[] { Taproot, Heart, Surface, Fibrous };

        /// <summary>Normalize a free-text root type; null when unrecognized.</summary>
        public static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Strips underscores, spaces and hyphens before lowercasing, so "Tap_Root" and
            // "TAP-ROOT" both become "taproot". "Surface Root" becomes "surfaceroot", matches no
            // key and yields null.
            string v = value.Replace("_", "").Replace(" ", "").Replace("-", "").ToLowerInvariant();
            foreach (var key in All) if (key == v) return key;
            return null;
        }
    }

    /// <summary>Per-type root defaults (§20.2).</summary>
    public sealed class RootTypeDefaults
    {
        [JsonPropertyName("radius_ratio")] public double RadiusRatio { get; set; }
        [JsonPropertyName("depth_m")] public double DepthM { get; set; }
    }

    /// <summary>The four root-type defaults (§20.2).</summary>
    public sealed class RootTypeTable
    {
        /// <summary>
        /// Each row pairs a radius ratio with a depth in metres. The surface row is the widest
        /// (2.5) and the shallowest (0.6 m), while the taproot row is narrow (1.0) and deep (2.0
        /// m).
        /// </summary>
        [JsonPropertyName("taproot")]
        public RootTypeDefaults Taproot { get; set; } = new RootTypeDefaults { RadiusRatio = 1.0, DepthM = 2.0 };
        [JsonPropertyName("heart")]
        public RootTypeDefaults Heart { get; set; } = new RootTypeDefaults { RadiusRatio = 1.5, DepthM = 1.2 };
        [JsonPropertyName("surface")]
        public RootTypeDefaults Surface { get; set; } = new RootTypeDefaults { RadiusRatio = 2.5, DepthM = 0.6 };
        [JsonPropertyName("fibrous")]
        public RootTypeDefaults Fibrous { get; set; } = new RootTypeDefaults { RadiusRatio = 0.8, DepthM = 0.8 };

        /// <summary>The defaults row for a root type key; null for an unknown key.</summary>
        public RootTypeDefaults Get(string type)
        {
            // Null, blank and unrecognized types all normalize to null and fall through to the
            // default case.
            switch (RootTypes.Normalize(type))
            {
                case RootTypes.Taproot: return Taproot;
                case RootTypes.Heart: return Heart;
                case RootTypes.Surface: return Surface;
                case RootTypes.Fibrous: return Fibrous;
                default: return null;
            }
        }
    }

    /// <summary>Root soil-interaction limits (§20.3).</summary>
    public sealed class RootSoilSettings
    {
        [JsonPropertyName("topsoil_depth_m")] public double TopsoilDepthM { get; set; } = 0.4;
        [JsonPropertyName("waterlog_depth_m")] public double WaterlogDepthM { get; set; } = 0.3;
        [JsonPropertyName("poor_drain_depth_m")] public double PoorDrainDepthM { get; set; } = 0.6;
        [JsonPropertyName("max_spread_factor")] public double MaxSpreadFactor { get; set; } = 1.5;
        [JsonPropertyName("soil_depth_tol_fraction")] public double SoilDepthTolFraction { get; set; } = 0.6;
        [JsonPropertyName("soil_depth_lethal_fraction")] public double SoilDepthLethalFraction { get; set; } = 0.3;
    }

    /// <summary>One texture-group bulk-density threshold row (§20.4).</summary>
    public sealed class BulkDensityThreshold
    {
        public BulkDensityThreshold() { }

        [JsonPropertyName("loose")] public double Loose { get; set; }
        [JsonPropertyName("compacted")] public double Compacted { get; set; }
    }

    /// <summary>Bulk-density thresholds per texture group (§20.4).</summary>
    public sealed class BulkDensityTable
    {
        [JsonPropertyName("coarse")]
        public BulkDensityThreshold Coarse { get; set; } = new BulkDensityThreshold { Loose = 1.6, Compacted = 1.8 };
        [JsonPropertyName("medium")]
        public BulkDensityThreshold Medium { get; set; } = new BulkDensityThreshold { Loose = 1.4, Compacted = 1.65 };
        [JsonPropertyName("fine")]
        public BulkDensityThreshold Fine { get; set; } = new BulkDensityThreshold { Loose = 1.1, Compacted = 1.47 };

        /// <summary>The threshold row for a texture group key; the medium row for any other group.</summary>
        public BulkDensityThreshold Get(string textureGroup)
        {
            // The match is exact and case-sensitive with no normalization, so "Coarse", "FINE" or
            // null all return the Medium row.
            switch (textureGroup)
            {
                case "coarse": return Coarse;
                case "fine": return Fine;
                default: return Medium;
            }
        }
    }

    /// <summary>Root collision-seal thresholds, percent of the bole-ring perimeter (§20.5).</summary>
    public sealed class RootCollisionThresholds
    {
        /// <summary>
        /// Ascending percent thresholds. With the defaults, 30 % falls at or beyond orange but
        /// below red, assuming callers compare upward.
        /// </summary>
        [JsonPropertyName("yellow_pct")] public double YellowPct { get; set; } = 10.0;
        [JsonPropertyName("orange_pct")] public double OrangePct { get; set; } = 25.0;
        [JsonPropertyName("red_pct")] public double RedPct { get; set; } = 50.0;
    }

    public static class RootTypeTableAccess
    {
        /// <summary>The effective defaults for a root's type; null for an unknown or unset type.</summary>
        public static RootTypeDefaults Defaults(RootData root)
        {
            // A null root or a blank type short-circuits before the configuration is loaded.
            if (root == null || string.IsNullOrWhiteSpace(root.Type)) return null;
            // Get normalizes the type again, so a type that is set but unrecognized also returns
            // null.
            return Tolerance.ToleranceConversions.LoadDefault().RootTypes.Get(root.Type);
        }
    }
}
