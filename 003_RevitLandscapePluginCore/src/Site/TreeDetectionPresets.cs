using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Site
{
    /// <summary>
    /// Per-tree expectation presets derived from a species' growth model: the crown-size
    /// window each age class may cover, and the age range it spans.
    /// </summary>
    public static class TreeDetectionPresets
    {
        /// <summary>Crown-size window one tree of this age class may cover.</summary>
        public static (double MinSqM, double MaxSqM) CrownRange(
            PlantSpeciesData species, TreeAgeClass age)
        {
            // Floors every foliage width at 0.3 m. It is called only after the null check below.
            double Width(double years) => System.Math.Max(0.3, GrowthModel.Compute(species, years).FoliageWidthM);
            if (species == null)
            {
                return (2.5, 12.0);
            }
            // A maturity under one year is treated as one year.
            double m = System.Math.Max(1.0, species.MaturityYears);
            double min;
            double max;
            switch (age)
            {
                case TreeAgeClass.Young: // seedling .. 40% of maturity
                    min = 0.7 * Width(0.0);
                    max = 1.3 * Width(0.4 * m);
                    break;
                case TreeAgeClass.Adult: // 40% .. 100%
                    min = 0.7 * Width(0.4 * m);
                    max = 1.3 * Width(m);
                    break;
                case TreeAgeClass.Old:   // past maturity
                    min = 0.5 * Width(m);     // looser bounds
                    max = 1.5 * Width(m);
                    break;
                default:                 // any other age class
                    min = 0.7 * Width(0.15 * m);
                    max = 1.3 * Width(m);
                    break;
            }
            // min is floored at 2.0, and max is kept at least 1.5 × min; both are then rounded to
            // one decimal. For example, Young with Width(0) = 0.3 and Width(0.4m) = 2.0: min goes
            // from 0.21 to 2.0, and max from 2.6 to 3.0.
            min = System.Math.Max(2.0, min);
            max = System.Math.Max(min * 1.5, max);
            return (System.Math.Round(min, 1), System.Math.Round(max, 1));
        }

        /// <summary>Age span (years) one tree of this class plausibly has.</summary>
        public static (double MinAge, double MaxAge) AgeRange(
            PlantSpeciesData species, TreeAgeClass age)
        {
            // A null species assumes 20 years to maturity. For example, 30 years gives Young 0–12,
            // Adult 12–30 and Old 30–200; neighbouring classes share their boundary age.
            double m = System.Math.Max(1.0, species?.MaturityYears ?? 20.0);
            switch (age)
            {
                case TreeAgeClass.Young: return (0.0, 0.4 * m);
                case TreeAgeClass.Adult: return (0.4 * m, m);
                case TreeAgeClass.Old: return (m, 200.0);
                default: return (0.0, m); // any other age class: 0 .. maturity
            }
        }
    }
}
