using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Wind
{
    /// <summary>
    /// A measured tree's observed form, correcting the modelled growth state, plus the
    /// breaking-strength factor of a hollow stem and pruning hours.
    /// </summary>
    public static class TreeOverrides
    {
        /// <summary>
        /// Hollow ratio (inner radius / stem radius) in [0, 1], or null - from measured
        /// residual wall thickness when given, else from defect_section_percent (% of
        /// stem cross-section that is absent; the radius ratio is the square root of
        /// that area share).
        /// </summary>
        public static double? HollowRatio(MeasuredTree m, double dbhM)
        {
            if (m == null) return null;
            if (m.ResidualWallCm.HasValue)
            {
                // Stem radius comes from the record, else half the measured DBH, else half the
                // modelled diameter converted to cm. Example: DBH 40 cm gives R 20; a 5 cm wall
                // gives a ratio of 0.75.
                double r = m.StemRadiusCm ?? (m.DbhCm.HasValue ? m.DbhCm.Value / 2.0 : dbhM * 100.0 / 2.0);
                if (r <= 0) return null;
                return Math.Max(0.0, Math.Min(1.0, (r - m.ResidualWallCm.Value) / r));
            }
            if (m.DefectSectionPercent.HasValue && m.DefectSectionPercent.Value > 0)
                return Math.Sqrt(Math.Max(0.0, Math.Min(100.0, m.DefectSectionPercent.Value)) / 100.0);
            return null;
        }

        /// <summary>
        /// Breaking-strength multiplier for the surviving wall of a hollow stem: the
        /// section modulus ratio of a hollow to a solid circular section,
        /// 1 - (r_inner/R)^4.
        /// </summary>
        public static double SectionFactor(double hollowRatio)
        {
            // Example: ratio 0.5 gives 1 − 0.0625 = 0.9375. Ratio 0.75 gives about 0.68.
            return 1.0 - Math.Pow(Math.Max(0.0, Math.Min(1.0, hollowRatio)), 4.0);
        }

        /// <summary>
        /// The modelled growth state with a measured tree's observed form imprinted:
        /// crown height/width and stem from records, plus the hollow section factor.
        /// Every imprint appends an audit line describing what it overrode.
        /// </summary>
        public static (GrowthState state, double sectionFactor, List<string> audit) Apply(
            GrowthState modelled, MeasuredTree measured, IEnumerable<PruningAction> pruning)
        {
            var audit = new List<string>();
            double height = Math.Max(modelled.TrunkHeightM, modelled.FoliageHeightM);
            // Crown height starts between 0.1 m and the overall height.
            double crownH = Math.Max(0.1, Math.Min(modelled.FoliageHeightM, height));
            double crownW = modelled.FoliageWidthM;
            double trunkD = modelled.TrunkDiameterM;
            double section = 1.0;

            if (measured != null)
            {
                if (measured.HeightM.HasValue && measured.HeightM.Value > 0)
                { height = measured.HeightM.Value; audit.Add(F("measured height {0:0.#} m", height)); }

                if (measured.DbhCm.HasValue && measured.DbhCm.Value > 0)
                { trunkD = measured.DbhCm.Value / 100.0; audit.Add(F("measured DBH {0:0} cm", measured.DbhCm.Value)); }

                if (measured.CrownWidthM.HasValue && measured.CrownWidthM.Value > 0)
                { crownW = measured.CrownWidthM.Value; audit.Add(F("measured crown width {0:0.#} m", crownW)); }
                if (measured.CrownHeightM.HasValue && measured.CrownHeightM.Value > 0)
                { crownH = measured.CrownHeightM.Value; audit.Add(F("measured crown height {0:0.#} m", crownH)); }
                // Applied after the measured height, so a measured crown can never stand taller
                // than the tree.
                crownH = Math.Min(crownH, height);

                // trunkD already holds the measured DBH when one is given, so the modelled
                // diameter is only the last fallback.
                var hollow = HollowRatio(measured, trunkD);
                if (hollow.HasValue && hollow.Value > 0)
                {
                    section = SectionFactor(hollow.Value);
                    audit.Add(F("central hollow {0:0} % of the radius: breaking strength x {1:0.00} (1 - (r_inner/R)^4)",
                                hollow.Value * 100.0, section));
                }
            }

            // A crown reduction percentage is taken as an area share, so its square root
            // scales crown height and width; a crown lift shortens the crown.
            foreach (var action in pruning ?? Enumerable.Empty<PruningAction>())
            {
                if (action.CrownReductionPercent > 0)
                {
                    // Example: a 36% reduction keeps sqrt(0.64) = 0.8 of the crown height and
                    // width. The 0.05 floor keeps at least about 0.22 even at 100%.
                    double keep = Math.Sqrt(Math.Max(0.05, 1.0 - action.CrownReductionPercent / 100.0));
                    double newH = crownH * keep;
                    // A reduction lowers the overall height by the crown height lost, so the crown
                    // base stays where it was.
                    height -= crownH - newH;
                    crownH = newH;
                    crownW *= keep;
                }
                // A lift raises the crown base but leaves the overall height unchanged. The crown
                // keeps at least 0.1 m.
                if (action.CrownLiftM > 0) crownH = Math.Max(0.1, crownH - action.CrownLiftM);
                if (!string.IsNullOrEmpty(action.Describe)) audit.Add("pruned: " + action.Describe
                    + (string.IsNullOrEmpty(action.Date) ? string.Empty : " (" + action.Date + ")"));
            }

            // The trunk-height slot carries the overall height and the foliage-height slot carries
            // the crown height. Density, roots, crop coefficient and LAI are carried through
            // unchanged.
            var state = new GrowthState(trunkD, height, crownH, crownW,
                                        modelled.FoliageDensity, modelled.RootRadiusM, modelled.RootDepthM,
                                        modelled.CropCoefficient, modelled.LeafAreaIndex);
            return (state, section, audit);
        }

        /// <summary>Pruning hours and where the figure came from: pruning_hours_by_size, else a library pruning operation, else the DBH model.</summary>
        public static (double hours, string source) PruningHours(PlantSpeciesData species, GrowthState state)
        {
            double size = Math.Max(state.TrunkHeightM, state.FoliageHeightM);
            var bySize = CareData.ForHeight(species?.Care?.PruningHoursBySize, size);
            if (bySize.HasValue) return (bySize.Value, "library pruning hours by size");

            var op = species?.Operations?.FirstOrDefault(o =>
                (o.Operation ?? string.Empty).IndexOf("prun", StringComparison.OrdinalIgnoreCase) >= 0);
            if (op != null && op.HoursPerPlant > 0) return (op.HoursPerPlant, "library pruning operation");

            // Miller & Sylvester pruning model, DBH in inches: minutes = -15.12 + 6.00 * DBH.
            double dbhIn = state.TrunkDiameterM / 0.0254;
            // Example: a 0.3 m trunk is about 11.8 in, giving about 55.7 min, or 0.93 h. The
            // 10-minute floor gives small trees about 0.17 h.
            return (Math.Max(10.0, -15.12 + 6.00 * dbhIn) / 60.0, "DBH model (Miller & Sylvester), approximate");
        }

        private static string F(string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }
    }
}
