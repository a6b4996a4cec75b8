using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Irrigation;
using RevitLandscapePlugin.Core.Site;

namespace RevitLandscapePlugin.Core.Salinity
{
    /// <summary>
    /// The soil-salinity tab for a whole project — every zone the site has, since each
    /// zone is a separate crop with its own soil, water, weather and irrigation.
    ///
    /// A "unit" = one zone × one species × one hydrozone (× irrigation method). The group is decided
    /// by the few attributes that change the salt balance (Hanks 1983); a parameterized family would
    /// multiply the unit count with no change of answer. So a site of N such units is N ordinary
    /// <see cref="SalinityEngine"/> runs.
    /// </summary>
    public static class SalinitySite
    {
        /// <param name="zones">Project zones.</param>
        /// <param name="plants">The project's plants (each carries its zone and hydrozone).</param>
        /// <param name="species">Species lookup — id → data with its salinity tolerance.</param>
        /// <param name="climate">Monthly climate (ET0 + rain) from the project weather file.</param>
        /// <param name="designSchedules">Optional per-zone design programs (§8.9) — calibrated.</param>
        public static SalinitySiteRun Run(SalinityScenario scenario, IList<SiteZone> zones,
            IList<SalinityPlant> plants, Func<string, Models.PlantSpeciesData> species,
            IList<MonthlyClimate> climate, IDictionary<string, ZoneSchedule> designSchedules = null,
            string lang = null, SalinityDefaults d = null)
        {
            // With no defaults given, the shared SalinityDefaults.Default is used for every zone
            // and unit in this run.
            d = d ?? SalinityDefaults.Default;
            var run = new SalinitySiteRun { Scenario = scenario };

            // Fewer than 12 climate rows ends the run with no units at all, only this note, so
            // callers must read Notes before Units.
            if (climate == null || climate.Count < 12)
            {
                run.Notes.Add("No monthly climate (ET0 and rain) - import climate data first.");
                return run;
            }

            var zoneList = zones?.ToList() ?? new List<SiteZone>();
            // Ids match case-insensitively. An unknown or null zone id falls back to the first
            // zone, and with no zones at all the result is null, which the unit shows as "Site".
            SiteZone ZoneOf(string id) => zoneList.FirstOrDefault(z =>
                string.Equals(z.Id, id, StringComparison.OrdinalIgnoreCase)) ?? zoneList.FirstOrDefault();

            // Plants whose species lookup returns null are dropped here and leave no skipped unit
            // behind. The key uses the resolved zone id, so plants with unknown zones merge into
            // the first zone's units. A null hydrozone or method groups with an empty one.
            var groups = plants
                .Where(p => species(p.SpeciesId) != null)
                .GroupBy(p => (
                    ZoneId: ZoneOf(p.ZoneId)?.Id ?? string.Empty,
                    SpeciesId: p.SpeciesId,
                    Hydrozone: p.HydrozoneId ?? string.Empty,
                    Method: p.Method ?? string.Empty));

            foreach (var g in groups)
            {
                var zone = ZoneOf(g.Key.ZoneId);
                var spec = species(g.Key.SpeciesId);
                var group = g.ToList();

                // GroundArea measures each plant against every plant on the site, not only this
                // group.
                var unit = new SalinityUnit
                {
                    ZoneId = zone?.Id, ZoneName = zone?.Name ?? "Site",
                    SpeciesId = spec.Id, SpeciesName = spec.CommonName ?? spec.Id, VarietyName = spec.Variety,
                    MeanAge = group.Average(p => p.AgeYears),
                    GroundAreaPerPlantM2 = GroundArea(group, plants)
                };
                // The unit is added before the water and tolerance checks, so skipped units still
                // appear, with their Skipped text set.
                unit.PlantIds.AddRange(group.Select(p => p.Id));
                run.Units.Add(unit);

                var water = IrrigationWater.From(zone?.Water, d);
                if (water == null)
                {
                    unit.Skipped = "No irrigation water test (EC or TDS) for this zone.";
                    continue;
                }
                // Mixing (§5.7 #2) — a share of other source water.
                if (scenario.BlendShare > 0)
                    water = IrrigationWater.Blend(water,
                        new IrrigationWater { EcwDsPerM = scenario.BlendWaterEc }, scenario.BlendShare);

                unit.Response = SalinityChecks.ResponseFor(spec, null, d);
                if (unit.Response == null)
                {
                    unit.Skipped = "No salinity tolerance for this species in the library.";
                    continue;
                }
                // A scenario method overrides every group. Otherwise an empty or exactly "auto"
                // method (case-sensitive) becomes "drip".
                unit.Method = scenario.Method ?? (string.IsNullOrEmpty(g.Key.Method) || g.Key.Method == "auto"
                    ? "drip" : g.Key.Method);

                // Design program is calibrated; rule-based is the labelled fallback (§8.9 #7).
                IrrigationSchedule schedule;
                // The design program is looked up by the group's hydrozone id, and only when that
                // id is non-empty. Any miss falls through to the rule-based schedule.
                if (scenario.UseDesignProgram && designSchedules != null &&
                    !string.IsNullOrEmpty(g.Key.Hydrozone) &&
                    designSchedules.TryGetValue(g.Key.Hydrozone, out var program))
                {
                    schedule = IrrigationSchedule.FromDesign(program);
                    unit.ScheduleSource = "design program";
                }
                else
                {
                    schedule = new IrrigationSchedule
                    {
                        Mode = IrrigationMode.RuleBased,
                        TargetLeachingFraction = scenario.TargetLeachingFraction,
                        Months = IrrigationMonths(climate)
                    };
                    unit.ScheduleSource = "rule-based";
                }

                // End-of-season leaching pass (§5.7 #3) — same flow and lead rules.
                if (scenario.Leaching)
                    schedule.Leaching = new LeachingIrrigation
                    {
                        Month = scenario.LeachingMonth,
                        Water = scenario.LeachingWaterEc.HasValue
                            ? new IrrigationWater { EcwDsPerM = scenario.LeachingWaterEc.Value } : null
                    };

                var input = new SalinityRunInput
                {
                    Soil = SoilColumn.From(zone?.Soil, d),
                    Water = water,
                    Weather = DailyWeather.FromMonthlyNormals(climate.ToList(),
                        scenario.Years, 10.0),
                    Irrigation = schedule,
                    Response = unit.Response,
                    Method = unit.Method,
                    GypsiferousSoil = zone?.Soil?.Layers?.Any(l => l?.HasGypsum == true) == true
                };
                input.YieldModel = scenario.YieldModel;
                input.Growth = new CropGrowth
                {
                    Species = spec,
                    StartAge = unit.MeanAge,
                    GroundAreaPerPlantM2 = unit.GroundAreaPerPlantM2
                };
                // Measurements are keyed by zone id and are only attached when a zone was
                // resolved.
                if (zone != null && scenario.Measurements != null &&
                    scenario.Measurements.TryGetValue(zone.Id, out var obs))
                    input.Measurements.AddRange(obs);
                // Applications fall in October, starting in year 1. A step of zero or less counts
                // as 1, so with 10 years every 3 years they land in years 1, 4, 7 and 10.
                if (scenario.GypsumTonsPerHa > 0)
                    for (int y = 1; y <= scenario.Years; y += System.Math.Max(1, scenario.GypsumEveryYears))
                        input.Gypsum.Add(new GypsumApplication { Year = y, Month = 10,
                            TonsPerHa = scenario.GypsumTonsPerHa });
                unit.Input = input;
                unit.Result = scenario.Runs > 1
                    ? SalinityEnsemble.Run(input, climate, scenario.Years, scenario.Runs, scenario.Seed, d)
                    : Single(input, d);

                // Alerts are judged on the median run only, even when an ensemble was run.
                unit.Alerts.AddRange(SalinityAlerts.For(unit.Result.Median, unit.Response,
                    schedule, lang));
            }
            return run;
        }

        /// <summary>Runs the comparison scenario into the same result.</summary>
        public static SalinitySiteRun RunCompare(SalinitySiteRun a,
            SalinityScenario b, IList<SiteZone> zones,
            IList<SalinityPlant> plants, Func<string, Models.PlantSpeciesData> species,
            IList<MonthlyClimate> climate,
            IDictionary<string, ZoneSchedule> designSchedules = null,
            string lang = null, SalinityDefaults d = null)
        {
            // The comparison is stored on a and a itself is returned, so a must not be null.
            a.Compare = Run(b, zones, plants, species, climate, designSchedules, lang, d);
            return a;
        }

        /// <summary>
        /// Wraps one engine run in the ensemble shape, with one value per band, so callers read
        /// single and ensemble results alike. A null physiological age is stored as 0.
        /// </summary>
        private static SalinityEnsembleResult Single(SalinityRunInput input, SalinityDefaults d)
        {
            var run = SalinityEngine.Run(input, d);
            var ens = new SalinityEnsembleResult { Runs = 1, Median = run };
            foreach (var y in run.Years)
            {
                ens.Ece.Add(SalinityEnsemble.Band(y.Year, new[] { y.EceRootZone }));
                ens.Yield.Add(SalinityEnsemble.Band(y.Year, new[] { y.RelativeYield }));
                ens.Survival.Add(SalinityEnsemble.Band(y.Year, new[] { y.Survival }));
                ens.PhysiologicalAge.Add(SalinityEnsemble.Band(y.Year, new[] { y.PhysiologicalAge ?? 0 }));
            }
            return ens;
        }

        /// <summary>
        /// Months the system runs (§5.7 #12): where the month's ET0 × 0.6 exceeds its rainfall.
        /// </summary>
        public static HashSet<int> IrrigationMonths(IList<MonthlyClimate> climate)
        {
            var m = new HashSet<int>();
            foreach (var mc in climate)
                if (mc.Et0MmPerDay * DailyWeather.MonthDays[Math.Max(1, Math.Min(12, mc.Month)) - 1]
                    * 0.6 > mc.RainfallMm)
                    m.Add(mc.Month);
            return m;
        }

        /// <summary>
        /// Square metres of ground one plant of the group occupies — the mean nearest-neighbour
        /// distance squared (§6.3.1). Fewer than two plants has no neighbour to ask, so a generous
        /// default is returned.
        /// </summary>
        public static double GroundArea(IList<SalinityPlant> group,
            IList<SalinityPlant> all)
        {
            // The count checked is the whole site, not the group. A single plant on site gets 36
            // m².
            if (all.Count < 2) return 36.0;
            double nn = group.Select(p => all.Where(q => q.Id != p.Id)
                    .Min(q => Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y))))
                .Average();
            // Clamped to 4..400 m². A mean neighbour distance of 3 m gives 9 m², and 25 m gives
            // 625, capped to 400. Plants at the same spot give 0, raised to 4.
            return Math.Max(4, Math.Min(400, nn * nn));
        }
    }
}
