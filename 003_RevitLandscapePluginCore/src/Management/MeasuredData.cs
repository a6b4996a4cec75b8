using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Site;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// Measurements read back out of a farmer's log, turned into fixes for the model
    /// and a report line.
    ///
    /// A tree whose measured size differs from what the growth curve gives for its
    /// planted age is treated as vegetatively older or younger: the curve is shifted
    /// by the difference between the age at which it reaches the measured size and
    /// the age the trees really had on the day of the measurement.
    /// Soil and water tests replace the matching values of a zone's profiles.
    /// </summary>
    public static class MeasuredData
    {
        /// <summary>
        /// Below this a shift is dropped rather than recorded: a small discrepancy is
        /// measurement noise.
        /// </summary>
        private const double SmallShiftYears = 0.1;

        /// <summary>The bigger of height and the crown height - what a measured tree is compared by.</summary>
        public static double TreeHeightM(GrowthState s) => Math.Max(s.TrunkHeightM, s.FoliageHeightM);

        /// <summary>
        /// An observation column in a short format (0.##) and "" for an empty cell.
        /// </summary>
        public static string F(double? v, string format = "0.##") =>
            v?.ToString(format, CultureInfo.InvariantCulture) ?? string.Empty;

        /// <summary>
        /// The zone a plant is in: first by the zone it says it belongs to, then by
        /// which zone's boundary contains its point.
        /// </summary>
        public static string ZoneOf(ProjectPlant x, IEnumerable<ProjectZone> zones) =>
            !string.IsNullOrEmpty(x.ZoneId) ? x.ZoneId
                : zones.FirstOrDefault(b => b.Boundary != null && b.Boundary.Count >= 3
                    && Inside(b.Boundary, x.XMeters, x.YMeters))?.Id;

        /// <summary>Crossing count against a boundary ring [[x,y],...].</summary>
        private static bool Inside(List<double[]> ring, double x, double y)
        {
            bool inside = false;
            // j starts at the last vertex so the closing edge from last back to first is tested
            // too; the ring need not repeat its first point.
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                // An edge counts only when it straddles the horizontal through y, which also keeps
                // its y-difference from being zero in the division below.
                if ((ring[i][1] > y) != (ring[j][1] > y)
                    && x < (ring[j][0] - ring[i][0]) * (y - ring[i][1]) / (ring[j][1] - ring[i][1]) + ring[i][0])
                {
                    // Each crossing to the right of the point flips the result, so an odd count
                    // means inside.
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// The vegetative age at which a species' growth curve gives back the measured
        /// size, found by bisection between 0 and the species' maturity age.
        /// Height, crown width and trunk diameter are each solved on their own and the
        /// ages found are averaged; null when none of them can be solved.
        /// </summary>
        public static double? SizeAge(PlantSpeciesData species, double? heightM, double? crownM, double? trunkCm)
        {
            // At least one year, so the bisection interval is never empty when MaturityYears is
            // zero or negative.
            double maturity = Math.Max(1, species.MaturityYears);
            double? Solve(Func<GrowthState, double> size, double? target)
            {
                if (!target.HasValue || target.Value <= 0) return null;
                double lower = 0, upper = maturity;
                // The curve may shrink with age for some measure, so the direction is taken from
                // its two ends and the bisection test below flips with it.
                bool increasing = size(GrowthModel.Compute(species, maturity))
                    >= size(GrowthModel.Compute(species, 0));
                // A curve that gives no positive size even at maturity cannot be matched.
                if (size(GrowthModel.Compute(species, maturity)) <= 0) return null;
                // Forty halvings narrow the interval to maturity / 2^40, about 2.7e-11 years for a
                // 30-year maturity.
                for (int i = 0; i < 40; i++)
                {
                    double mid = (lower + upper) / 2;
                    // With an increasing curve a size still below the target means the answer lies
                    // above mid. A target outside the curve's range converges to 0 or to maturity.
                    if (size(GrowthModel.Compute(species, mid)) < target.Value == increasing) lower = mid;
                    else upper = mid;
                }
                return (lower + upper) / 2;
            }
            List<double> all = new[] {
                Solve(TreeHeightM, heightM), Solve(s => s.FoliageWidthM, crownM),
                Solve(s => s.TrunkDiameterM * 100, trunkCm) }
                .Where(a => a.HasValue).Select(a => a.Value).ToList();
            // Only the measures that could be solved are averaged, e.g. height at 4.0 and crown at
            // 5.0 years give 4.5.
            return all.Count == 0 ? null : (double?)all.Average();
        }

        /// <summary>A deep copy through a JSON round trip.</summary>
        private static T Copy<T>(T value) =>
            JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, (JsonSerializerOptions)null), (JsonSerializerOptions)null);

        /// <summary>
        /// The project's measured set turned into adjusted soil and water profiles per
        /// zone and per-plant age shifts, with notes for the report.
        /// `today` is the day the measurements are read at; measurements dated later
        /// or with an unreadable date are ignored.
        /// A species is looked up with `species`.
        /// </summary>
        public static MeasuredOverlay Build(WelroViaProject p, Func<string, PlantSpeciesData> species, DateTime today)
        {
            MeasuredOverlay overlay = new MeasuredOverlay();
            List<FarmMeasurement> entries = p.Management?.Measurements;
            if (entries == null || entries.Count == 0) return overlay;

            // a date that cannot be read makes the whole measurement unusable
            List<(FarmMeasurement m, DateTime? d)> dated = entries
                .Select(m => (m: m, d: ManagementDates.Parse(m.Date)))
                .Where(x => x.d != null && x.d.Value <= today)
                .OrderBy(x => x.d.Value).ToList();
            // Plants marked for removal and area plantings take no measurement.
            List<ProjectPlant> living = p.Plants
                .Where(x => x.Status != "remove" && x.AreaBoundary == null).ToList();

            // -- tree measurements, per zone --
            foreach (var group in dated.Where(x => x.m.Kind == "tree_size" && x.m.PlantId == null && x.m.ZoneId != null)
                         .GroupBy(x => x.m.ZoneId))
            {
                // Entries are ordered by date, so this is the latest measurement of the zone.
                var last = group.Last();
                var inZone = living.Where(x => MeasuredData.ZoneOf(x, p.Zones) == group.Key).ToList();
                // On a tie in count the species met first among the plants wins.
                var parts = inZone.GroupBy(x => x.SpeciesId).OrderByDescending(g => g.Count()).FirstOrDefault();
                PlantSpeciesData sp = parts == null ? null : species(parts.Key);
                // A zone without living plants, or a species that cannot be looked up, is skipped.
                if (sp == null) continue;
                string zone = p.Zones.FirstOrDefault(z => z.Id == group.Key)?.Name ?? group.Key;
                MeasuredData.Shift(overlay, parts.ToList(), sp, last.m, last.d.Value, today, zone);
                // only the zone's most planted species is shifted; the others are reported
                if (inZone.Count > parts.Count())
                {
                    overlay.Notes.Add(new ReviewMessage
                    {
                        Severity = "info", Zone = zone,
                        Template = "The measurement was applied to {0} only, the most planted species of the zone.",
                        Args = { sp.CommonName ?? sp.Id }
                    });
                }
            }

            // -- tree measurements, per specific plant --
            foreach (var group in dated.Where(x => x.m.Kind == "tree_size" && x.m.PlantId != null)
                         .GroupBy(x => x.m.PlantId.Value))
            {
                var last = group.Last();
                var plant = living.FirstOrDefault(x => x.Id == group.Key);
                PlantSpeciesData sp = plant == null ? null : species(plant.SpeciesId);
                if (sp == null) continue;
                MeasuredData.Shift(overlay, new List<ProjectPlant> { plant }, sp, last.m, last.d.Value, today, plant.Label);
            }

            // -- soil and water analyses, per zone --
            foreach (var z in p.Zones)
            {
                // The latest dated reading that has this key; readings lacking it do not hide
                // older ones that have it.
                double? Getter(string kind, string zone, string key) =>
                    dated.Where(x => x.m.Kind == kind && x.m.ZoneId == zone && x.m.Value(key) != null)
                        .Select(x => x.m.Value(key)).LastOrDefault();
                // a reading without a zone is the fallback for zones that have none of their own
                double? Any(string kind, string key) => Getter(kind, z.Id, key) ?? Getter(kind, null, key);

                double? soilPh = Any("soil_test", "ph");
                double? soilEc = Any("soil_test", "ec_ds_m");
                double? soilOm = Any("soil_test", "organic_pct");
                if (soilPh != null || soilEc != null || soilOm != null)
                {
                    if (z.Soil == null)
                    {
                        overlay.Notes.Add(new ReviewMessage { Severity = "info", Zone = z.Name,
                            Template = "This zone has no soil profile, so its soil test was not used." });
                    }
                    else
                    {
                        // The zone's own profile is left untouched; the overlay holds the adjusted
                        // copy.
                        SoilProfile adjusted = Copy<SoilProfile>(z.Soil);
                        if (soilPh != null) adjusted.PH = soilPh.Value;
                        if (soilEc != null) adjusted.SalinityEceDsPerM = soilEc;
                        if (soilOm != null) adjusted.OrganicMatterPercent = soilOm.Value;
                        overlay.Soils[z.Id] = adjusted;
                    }
                }
                double? wPh = Any("water_test", "ph");
                double? wEc = Any("water_test", "ec_ds_m");
                double? wNa = Any("water_test", "na_mg_l");
                double? wCl = Any("water_test", "cl_mg_l");
                if (wPh != null || wEc != null || wNa != null || wCl != null)
                {
                    if (z.Water == null)
                    {
                        overlay.Notes.Add(new ReviewMessage { Severity = "info", Zone = z.Name,
                            Template = "This zone has no water profile, so its water test was not used." });
                    }
                    else
                    {
                        IrrigationWaterProfile adjusted = Copy<IrrigationWaterProfile>(z.Water);
                        if (wPh != null) adjusted.PH = wPh.Value;
                        if (wEc != null) adjusted.ElectricalConductivityDsPerM = wEc.Value;
                        if (wNa != null) adjusted.SodiumPpm = wNa.Value;
                        if (wCl != null) adjusted.ChloridePpm = wCl.Value;
                        overlay.Waters[z.Id] = adjusted;
                    }
                }
            }
            return overlay;
        }

        /// <summary>
        /// One measurement of one set of trees: the age at which the growth curve gives
        /// the measured size, compared with the trees' real age on the day of the
        /// measurement, turned into an age shift. Where the measured size is explained
        /// by the planting itself, any earlier shift is removed.
        /// </summary>
        private static void Shift(MeasuredOverlay overlay, List<ProjectPlant> plants, PlantSpeciesData sp,
                                  FarmMeasurement m, DateTime day, DateTime today, string where)
        {
            double? ageNow = SizeAge(sp, m.Value("height_m"), m.Value("crown_width_m"), m.Value("trunk_cm"));
            if (ageNow == null) return;
            // Measured 730.5 days before today gives 2 years; trees planted 5 years ago were then
            // 3 years old, and a size age of 4.2 makes a shift of 1.2.
            double yearsOnNow = (today - day).TotalDays / 365.25;
            double plantedAge = plants.Average(x => x.PlantedYearsAgo) - yearsOnNow;
            // A negative planted age means the measurement predates planting. When trees were past
            // maturity and measure at full size, the flat curve gives no age to compare. The 0.01
            // allows for bisection stopping just short of maturity.
            if (plantedAge < 0 || (plantedAge >= sp.MaturityYears && ageNow.Value >= sp.MaturityYears - 0.01))
            {
                // the measured size is explained from planting now - a stale shift must not linger
                foreach (var x in plants) overlay.AgeShifts.Remove(x.Id);
                return;
            }
            double shift = ageNow.Value - plantedAge;
            foreach (var x in plants)
            {
                // A shift under the threshold also clears any shift left by an earlier
                // measurement.
                if (Math.Abs(shift) < SmallShiftYears) overlay.AgeShifts.Remove(x.Id);
                else overlay.AgeShifts[x.Id] = shift;
            }
            overlay.Notes.Add(new ReviewMessage
            {
                Severity = "info",
                Zone = where,
                Template = "Measured on {0}: these trees are sized like {1} years, their real age then being {2} years.",
                Args = { m.Date, MeasuredData.F(ageNow, "0.#"), MeasuredData.F(plantedAge, "0.#") }
            });
        }
    }
}
