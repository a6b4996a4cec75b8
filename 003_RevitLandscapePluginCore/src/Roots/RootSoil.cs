using System;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Core.Tolerance;

namespace RevitLandscapePlugin.Core.Roots
{
    /// <summary>
    /// How the soil/site conditions change a condition's pooled root zone. Why
    /// this is its own step after the two-part geometry (RootGeometry.cs): the
    /// geometry says how roots spread from the crown/die-back line
    /// ("root_spread_from_crown_or_dieback_edge"/"root_depth_from_crown_or_dieback_edge"
    /// in tolerance_conversions.yaml); soil only ever makes the root depth shallower,
    /// never deeper — a tolerance row can't out-perform its own growing conditions.
    /// </summary>
    public static class RootSoil
    {
        /// <summary>
        /// Classify how compacted a <see cref="SoilProfile"/> really is, from its explicit
        /// <c>compaction</c> class when set, otherwise from the lab <c>bulk_density</c>
        /// measurement compared against the texture-group threshold table in
        /// tolerance_conversions.yaml (textures without their own group fall back to "medium").
        /// Returns null when there's neither an explicit class nor any bulk-density data.
        /// </summary>
        public static string? ClassifyCompaction(SoilProfile? soil, ToleranceConversions? conversions = null)
        {
            if (soil == null) return null;
            // An explicit compaction class, once normalized, takes precedence over any
            // bulk-density reading.
            string? normalized = SoilCompaction.Normalize(soil.Compaction);
            if (normalized != null) return normalized;
            if (!soil.BulkDensityGPerCm3.HasValue) return null; // nothing even available to compute one from
            ToleranceConversions conv = conversions ?? ToleranceConversions.LoadDefault();
            string group = conv.TextureGroupOf(soil.SoilClass) ?? "medium";
            BulkDensityThreshold threshold = conv.BulkDensity.Get(group);
            double g = soil.BulkDensityGPerCm3.Value;
            // Both comparisons are strict, so a density exactly on either threshold counts as
            // "normal".
            if (g < threshold.Loose) return "loose";
            if (g > threshold.Compacted) return "compacted";
            return "normal";
        }

        /// <summary>
        /// Resolve the site's constraints into one limit, or null if there's none.
        /// usable_depth (<see cref="SoilProfile.UsableDepthM"/>, from extracted site-survey data),
        /// compacted soil, and waterlogged or poorly drained soil each propose a depth; the
        /// shallowest one wins and its reason is kept.
        /// </summary>
        public static RootSoilLimit? ResolveLimit(SoilProfile? soil, bool widen, ToleranceConversions? conversions = null)
        {
            if (soil == null) return null;
            ToleranceConversions conv = conversions ?? ToleranceConversions.LoadDefault();
            RootSoilSettings s = conv.RootSoil;
            double? limit = null;
            string? reason = null;
            // Keeps only the shallowest proposal. On a tie the earlier reason stays, so usable
            // depth beats compaction, and compaction beats drainage.
            void Consider(double depth, string why)
            {
                if (!limit.HasValue || depth < limit.Value)
                {
                    limit = depth;
                    reason = why;
                }
            }
            // A zero or negative usable depth is ignored rather than treated as a limit.
            if (soil.UsableDepthM.HasValue && soil.UsableDepthM.Value > 0)
            {
                Consider(soil.UsableDepthM.Value, $"Rock, hardpan or water table at {soil.UsableDepthM.Value:0.##} m");
            }
            if (ClassifyCompaction(soil, conv) == "compacted")
            {
                Consider(s.TopsoilDepthM, $"Compacted soil (roots stay in the top {s.TopsoilDepthM:0.##} m)");
            }
            string? drainage = SoilDrainage.Normalize(soil.Drainage);
            // Waterlogged and poor drainage exclude each other, so at most one drainage depth is
            // proposed.
            if (drainage == "waterlogged")
            {
                Consider(s.WaterlogDepthM, $"Waterlogged soil (roots stay in the top {s.WaterlogDepthM:0.##} m)");
            }
            else if (drainage == "poor")
            {
                Consider(s.PoorDrainDepthM, $"Poorly drained soil (roots stay in the top {s.PoorDrainDepthM:0.##} m)");
            }
            // Widen and MaxSpreadFactor are carried on the limit so Adjust needs no settings of
            // its own.
            return limit.HasValue ? new RootSoilLimit { DepthLimitM = limit.Value, Reason = reason, Widen = widen, MaxSpreadFactor = s.MaxSpreadFactor } : null;
        }

        /// <summary>
        /// Clamp the root depth to the limit (never below 0.05 m), and — only when
        /// <see cref="RootSoilLimit.Widen"/> is set — widen the spread to conserve the roots that
        /// were lost: the radius scales by sqrt(oldDepth/newDepth), capped at max_spread_factor.
        /// Leaves the geometry alone when there's no limit, no depth, or the depth is already
        /// within the limit.
        /// </summary>
        public static RootGeometryResult Adjust(double radius0M, double depth0M, RootSoilLimit? limit)
        {
            // A limit equal to the current depth counts as within it and returns the geometry
            // unchanged and unflagged.
            if (limit == null || depth0M <= 0 || limit.DepthLimitM >= depth0M)
                return new RootGeometryResult(radius0M, depth0M, false, null);
            // The 0.05 m floor keeps a zero or negative limit from dividing by zero in the spread
            // factor.
            double newDepth = Math.Max(0.05, limit.DepthLimitM);
            double newRadius = radius0M;
            if (limit.Widen)
            {
                // Example: depth 1.2 m cut to 0.3 m gives sqrt(4) = 2. With max_spread_factor 1.5
                // the factor is 1.5, so a 2 m radius becomes 3 m. The cap is never below 1.
                double factor = Math.Min(Math.Sqrt(depth0M / newDepth), Math.Max(1.0, limit.MaxSpreadFactor));
                newRadius = radius0M * factor;
            }
            return new RootGeometryResult(newRadius, newDepth, true, limit.Reason);
        }
    }
}
