/*
 * Looks for species values that contradict each other and returns one LibraryIssue per
 * contradiction, or an empty list for a null row or a clean one. It checks the growth and root
 * size pairs through the local Grow, then lifespan against maturity, the sun-hour range and the
 * soil pH range. It then compares the typical rain-fed and irrigated yield peaks that
 * ProductionProfiles resolves, using byId to look up other rows. A value of zero or less counts as
 * unset throughout, so a pair with either side unset is never flagged.
 */
using System;
using System.Collections.Generic;
using RevitLandscapePlugin.Core.Production;

namespace RevitLandscapePlugin.Core.Models
{
    /// <summary>One thing someone should check: plain and short, one row, one action.</summary>
    public sealed class LibraryIssue
    {
        /// <summary>
        /// Check sets this to one of "growth", "roots", "water", "culture" or "production".
        /// </summary>
        public string Section { get; set; }
        public string Title { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// Dotted paths of the values involved; for size pairs the mature path comes first.
        /// </summary>
        public List<string> Fields { get; set; } = new List<string>();
    }

    public static class LibraryValidation
    {
        /// <summary>
        /// What to check next. Wrong numbers are not checkable from here — the
        /// source check is the only answer to those — so this looks for the
        /// numbers that are wrong by their own inside: a maximum below its
        /// minimum, an irrigated forecast below the rain-fed one, a life
        /// shorter than growing up.
        /// </summary>
        public static List<LibraryIssue> Check(PlantSpeciesData s, Func<string, PlantSpeciesData> byId = null)
        {
            var issues = new List<LibraryIssue>();
            if (s == null) return issues;

            // A missing sub-object turns both values into 0, so its pair is skipped rather than
            // flagged. Example: 2 cm at planting and 1.5 cm at maturity raises an issue.
            Grow("growth", "Trunk diameter", s.Trunk?.DiameterAtPlantingCm ?? 0, s.Trunk?.DiameterAtMaturityCm ?? 0, "trunk.diameter_at_planting_cm", "trunk.diameter_at_maturity_cm");
            Grow("growth", "Trunk height", s.Trunk?.HeightAtPlantingM ?? 0, s.Trunk?.HeightAtMaturityM ?? 0, "trunk.height_at_planting_m", "trunk.height_at_maturity_m");
            Grow("growth", "Crown height", s.Foliage?.HeightAtPlantingM ?? 0, s.Foliage?.HeightAtMaturityM ?? 0, "foliage.height_at_planting_m", "foliage.height_at_maturity_m");
            Grow("growth", "Crown width", s.Foliage?.WidthAtPlantingM ?? 0, s.Foliage?.WidthAtMaturityM ?? 0, "foliage.width_at_planting_m", "foliage.width_at_maturity_m");
            Grow("roots", "Root radius", s.Root?.RadiusAtPlantingM ?? 0, s.Root?.RadiusAtMaturityM ?? 0, "root.radius_at_planting_m", "root.radius_at_maturity_m");
            Grow("roots", "Root depth", s.Root?.DepthAtPlantingM ?? 0, s.Root?.DepthAtMaturityM ?? 0, "root.depth_at_planting_m", "root.depth_at_maturity_m");

            // Example: a lifespan of 10 y with 15 y to maturity raises an issue.
            if (s.MaturityYears > 0 && s.LifespanYears > 0 && s.LifespanYears < s.MaturityYears)
                issues.Add(new LibraryIssue { Section = "growth", Title = "It lives shorter than it takes to grow up.", Fields = { "lifespan_years", "maturity_years" },
                    Reason = $"Lifespan {s.LifespanYears:0.#} y is below the {s.MaturityYears:0.#} y to full size: the timeline would remove it before it is grown." });

            if (s.MinDirectSunHoursPerDay > 0 && s.MaxDirectSunHoursPerDay > 0 && s.MaxDirectSunHoursPerDay < s.MinDirectSunHoursPerDay)
                issues.Add(new LibraryIssue { Section = "water", Title = "Most sun is below the least sun.", Fields = { "max_direct_sun_hours_per_day", "min_direct_sun_hours_per_day" },
                    Reason = $"It needs at least {s.MinDirectSunHoursPerDay:0.#} h but tolerates at most {s.MaxDirectSunHoursPerDay:0.#} h: no place can suit it in the light analysis." });

            if (s.SoilPhMin > 0 && s.SoilPhMax > 0)
            {
                // The optimum is only checked against a valid range, so an inverted range gives
                // one issue, not two.
                if (s.SoilPhMax < s.SoilPhMin)
                    issues.Add(new LibraryIssue { Section = "culture", Title = "Soil pH maximum is below the minimum.", Fields = { "soil_ph_max", "soil_ph_min" },
                        Reason = $"pH {s.SoilPhMin:0.#} to {s.SoilPhMax:0.#} is not a range: the tolerance check cannot rate the soil." });
                else if (s.SoilPhOptimal > 0 && (s.SoilPhOptimal < s.SoilPhMin || s.SoilPhOptimal > s.SoilPhMax))
                    issues.Add(new LibraryIssue { Section = "culture", Title = "The best soil pH is outside its range.", Fields = { "soil_ph_optimal" },
                        Reason = $"pH {s.SoilPhOptimal:0.#} is outside {s.SoilPhMin:0.#}-{s.SoilPhMax:0.#}." });
            }

            ResolvedProduction production = null;
            // Any failure to resolve production is swallowed, and the yield comparison is then
            // skipped.
            try { production = ProductionProfiles.Resolve(s, byId); } catch (Exception) { }
            var systems = production?.Data.Systems;
            // The comparison runs only when both systems are present.
            if (systems != null && systems.ContainsKey("rainfed") && systems.ContainsKey("irrigated"))
            {
                // A system that yields no curve counts as a peak of 0.
                var dry = YieldCurve.From(production.System("rainfed"), RangePick.Typ)?.PeakKg ?? 0;
                var wet = YieldCurve.From(production.System("irrigated"), RangePick.Typ)?.PeakKg ?? 0;
                // An irrigated peak of 0 is taken as unknown and skipped. Example: rain-fed 40 kg
                // and irrigated 30 kg raises an issue.
                if (wet > 0 && wet < dry)
                    issues.Add(new LibraryIssue { Section = "production", Title = "Irrigated is lower than rain-fed.", Fields = { "production.irrigated.peak", "production.rainfed.peak" },
                        Reason = $"The irrigated peak ({wet:0.#} kg/tree) is below the rain-fed one ({dry:0.#} kg/tree): the two values come from different studies or sites. Check them before you trust the forecast." });
            }
            return issues;

            // A local function that adds to the shared issues list, so it must be declared inside
            // Check.
            void Grow(string section, string what, double planting, double mature, string plantingPath, string maturePath)
            {
                if (planting > 0 && mature > 0 && mature < planting)
                    issues.Add(new LibraryIssue { Section = section, Title = $"{what} at maturity is smaller than at planting.", Fields = { maturePath, plantingPath },
                        Reason = $"The plant would shrink as it grows ({planting:0.##} at planting, {mature:0.##} at maturity): every analysis grows it between the two." });
            }
        }
    }
}
