/*
 * Forecasts the yield of each plant, year by year over the project horizon, then calibrates it
 * against recorded harvests and sums it into site totals, product quantities and revenue. Run
 * makes two passes. The first resolves each plant's species, after any cultivar swap in the
 * scenario, to a production profile or a legacy curve. It then picks the management system, builds
 * a yield curve, combines the site factors and fills the smooth and bearing arrays. It also stores
 * a past-yield function for each plant. Calibrate needs those functions, and the second pass then
 * rewrites Kg around the calibrated curve before products, milestones and revenue are filled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Production
{
    /// <summary>
    /// Yield forecast per plant and per product over the project horizon.
    /// </summary>
    public static class ProductionEngine
    {
        /// <summary>
        /// Key and Analysis tag of the salinity factor; Run drops factors with this key from the
        /// combined site factor because salinity is applied per calendar year instead.
        /// </summary>
        public const string SalinityFactorKey = "salinity";

        /// <summary>
        /// Inputs of one run; Run replaces a null Context, Model or Project with defaults, so a
        /// caller may leave any of them unset.
        /// </summary>
        public sealed class Context
        {
            /// <summary>
            /// Source of the horizon, start year, currency, plant records, zone settings, scenarios
            /// and recorded harvests.
            /// </summary>
            public ProjectProductionData Project   { get; set; } = new ProjectProductionData();
            public ProductionModel       Model     { get; set; } = ProductionModel.Default;

            /// <summary>The plant database of the active project.</summary>
            public Func<string, PlantSpeciesData> SpeciesById { get; set; }

            /// <summary>
            /// Passed to profile resolution; its Sources map, or that of ProductionSeed.Default
            /// when null, turns a profile's source ids into references.
            /// </summary>
            public ProductionSeed Seed { get; set; }

            /// <summary>Planned operating cost per project year (project currency).</summary>
            public double[] OperatingCost { get; set; }
        }

        /// <summary>
        /// Returns one forecast for the given scenario; null plants count as none, and a null
        /// scenario falls back to the project's first typical-pick scenario, then to a new
        /// "typical" one.
        /// </summary>
        public static ProductionForecast Run(IEnumerable<ProductionPlantInput> plants,
            ProductionScenario scenario, Context ctx)
        {
            ctx       = ctx ?? new Context();
            var model = ctx.Model ?? ProductionModel.Default;
            var project = ctx.Project ?? new ProjectProductionData();
            // The project scenarios are searched only when no scenario is passed in.
            scenario  = scenario ?? project.Scenarios?.FirstOrDefault(s => s.Pick == RangePick.Typ)
                                 ?? new ProductionScenario { Id = "typical", Name = "Typical" };

            // At least one year is forecast, so every per-year array has one slot or more; a
            // horizon of 0 or less becomes 1.
            int horizon = Math.Max(1, project.HorizonYears);
            // Years runs from StartYear for horizon years, e.g. a start of 2025 with horizon 3
            // gives 2025, 2026, 2027.
            var result = new ProductionForecast
            {
                Scenario  = scenario,
                StartYear = project.StartYear,
                Horizon   = horizon,
                Years     = Enumerable.Range(project.StartYear, horizon).ToArray(),
                Currency  = project.Currency,
            };

            // Case-insensitive per-run cache. A null profile is stored too, so
            // ProductionProfiles.Resolve runs at most once per id, even when it finds nothing.
            var resolvedCache = new Dictionary<string, ResolvedProduction>(StringComparer.OrdinalIgnoreCase);
            ResolvedProduction Resolve(string id)
            {
                // A null id cannot be a dictionary key, so it returns null without caching.
                if (id == null) return null;
                if (resolvedCache.TryGetValue(id, out var r)) return r;
                return resolvedCache[id] = ProductionProfiles.Resolve(
                    ctx.SpeciesById?.Invoke(id), ctx.SpeciesById, ctx.Seed);
            }

            // Keys of assumption rows already written ("species|system", "|legacy", "|juv|",
            // "|rate|"), so each row appears once per run however many plants share it.
            var usedSystem = new HashSet<string>();
            // Keys of warnings already raised, prefixed by kind ("gh:", "nosys:", "cult:", "xc:",
            // "irr:"), so each warning is written once per species or species and system.
            var warnedFor  = new HashSet<string>();

            // product totals by product across all plants
            var products  = new Dictionary<string, ProductDef>();
            // Per product id, the yearly quantity summed over all plants, already converted to the
            // product's unit by ToUnit.
            var fruitKg   = new Dictionary<string, double[]>();
            // The family label of a product is the one written by the last plant that carries it.
            var productOf = new Dictionary<string, string>();   // product id -> species
            // Product definitions and family are parked per plant, because the quantities can only
            // be computed after calibration has fixed each plant's Kg.
            var productsOfPlant = new Dictionary<PlantForecast, (List<ProductDef> Defs, string Family)>();

            var srcs       = (ctx.Seed ?? ProductionSeed.Default).Sources ?? new Dictionary<string, SourceRef>();
            // Per plant, the modelled yield of a past calendar year; Calibrate compares these with
            // the recorded harvests.
            var pastModels = new Dictionary<PlantForecast, Func<int, double>>();

            // Holds the smallest end-of-life year found among the plants; it is written into the
            // milestones after Milestones() runs.
            int? latestReplacement = null;

            // First pass: everything except calibration, the final Kg and the product streams.
            foreach (var plant in plants ?? Enumerable.Empty<ProductionPlantInput>())
            {
                // The record may be null; every use below guards it with ?. or ??.
                var record         = project.RecordOf(plant.InstanceId);
                // Later lookups use the swapped id, so a cultivar swap changes the curve, factors,
                // assumptions and warnings, while InstanceId stays the same.
                string useSpeciesId = Swap(scenario, plant.SpeciesId);
                var resolved       = Resolve(useSpeciesId);
                // The raw library entry feeds the legacy curve, pollination, chill hours and
                // tolerances, even when a profile resolved.
                var libSpecies     = ctx.SpeciesById?.Invoke(useSpeciesId);
                // The legacy curve is read when no profile resolves, or when the one that does has no
                // systems (a species given only its harvest months).
                var legacy         = (resolved?.Data.Systems == null || resolved.Data.Systems.Count == 0) && libSpecies != null
                    ? libSpecies.Impacts?.YieldCurve : null;

                // A plant with neither a profile nor a non-empty legacy curve has nothing to
                // forecast and is listed as skipped.
                if (resolved == null && (legacy == null || legacy.Count == 0))
                {
                    result.SkippedPlants.Add(plant.InstanceId);
                    continue;
                }

                // management system
                string system = scenario.SystemOverride           // testing override wins
                              ?? record?.ManagementSystem          // recorded fact
                              ?? (plant.ZoneId != null && project.ZoneSystems != null
                                  && project.ZoneSystems.TryGetValue(plant.ZoneId, out var z) ? z : null)
                              ?? resolved?.DefaultSystem ?? "rainfed";

                // Inside a greenhouse no rain reaches the trees, so a greenhouse plant takes the
                // irrigated values when the library has them.
                if ((plant.Site?.InGreenhouse ?? false) && !ManagementSystems.IsIrrigated(system)
                    && resolved?.Data.Systems != null && resolved.Data.Systems.ContainsKey("irrigated"))
                {
                    // The switch happens only when the profile has an "irrigated" entry; otherwise
                    // the plant keeps its rainfed system even in a greenhouse.
                    system = "irrigated";
                    if (warnedFor.Add("gh:" + useSpeciesId))
                        result.Warnings.Add(useSpeciesId + ": inside a greenhouse no rain reaches the trees - "
                            + "its irrigated values are used");
                }

                // Null when no profile resolved; the legacy curve is then used.
                var management = resolved?.System(system);
                // A profile curve takes the scenario pick, the decline model, the plant's local
                // density, the on/off ratio and the model; a legacy curve takes only the pick and
                // the model.
                var curve      = management != null
                    ? YieldCurve.From(management, scenario.Pick, resolved.Data.DeclineModel,
                        plant.Site?.LocalDensityTreesHa, resolved.Data.OnOffRatio, model)
                    : YieldCurve.FromLegacy(legacy, scenario.Pick, model);

                // A curve that cannot be built also skips the plant.
                if (curve == null)
                {
                    result.SkippedPlants.Add(plant.InstanceId);
                    continue;
                }

                // Warnings, assumptions and sources below come only from a resolved profile;
                // legacy plants get their own assumption row further down.
                if (resolved != null)
                {
                    // The chosen system is missing from the profile; the warning names the
                    // profile's default system as the one that was used.
                    if (resolved.Data.Systems != null && !resolved.Data.Systems.ContainsKey(system)
                        && warnedFor.Add("nosys:" + useSpeciesId + system))
                        result.Warnings.Add(useSpeciesId + ": no '" + system + "' values in the library, the '"
                                            + resolved.DefaultSystem + "' system is used");

                    // Cultivar-suitability warning, with the profile note appended when the system
                    // has one.
                    if (resolved.WarnsIn(system) && warnedFor.Add("cult:" + useSpeciesId + system))
                        result.Warnings.Add(resolved.Cultivar + " is not suited to the "
                            + ManagementSystems.DisplayName(system) + " system"
                            + (management?.Note != null ? ": " + management.Note : string.Empty));

                    // cross-check of the library values of this system
                    var xc = ProductionProfiles.CrossCheck(management);
                    // CrossCheck returns a message, or null when the values of this system raise
                    // nothing.
                    if (xc != null && warnedFor.Add("xc:" + useSpeciesId + system))
                        result.Warnings.Add(useSpeciesId + " (" + system + "): " + xc);

                    // A library that holds both regimens should not put the irrigated peak
                    // below the rainfed one.
                    if (resolved.Data.Systems != null
                        && resolved.Data.Systems.ContainsKey("rainfed")
                        && resolved.Data.Systems.ContainsKey("irrigated")
                        && warnedFor.Add("irr:" + useSpeciesId))
                    {
                        // Both peaks are read at the typical pick with no decline model, density,
                        // on/off ratio or model, so only the library values are compared; a
                        // missing curve counts as 0 and then raises no warning.
                        var pr = resolved.System("rainfed");
                        var pi = resolved.System("irrigated");
                        double peakRfd = YieldCurve.From(pr, RangePick.Typ, null, null, null, null)?.PeakKg ?? 0;
                        double peakIrr = YieldCurve.From(pi, RangePick.Typ, null, null, null, null)?.PeakKg ?? 0;
                        if (peakIrr > 0 && peakIrr < peakRfd)
                            result.Warnings.Add(string.Format(
                                "{0}: the irrigated peak ({1:0.#} kg/tree) is below the rainfed one ({2:0.#} kg/tree) in the library - "
                                + "the values come from different studies or sites. Check them (Plant Library > Production).",
                                resolved.Cultivar ?? useSpeciesId, peakIrr, peakRfd));
                    }

                    // Lists the library values behind this species and system once, via
                    // AddAssumptions.
                    if (usedSystem.Add(useSpeciesId + "|" + system))
                        AddAssumptions(result.Assumptions, useSpeciesId, resolved, system, management);

                    // Sources are added once each, in the order first met.
                    foreach (var sid in resolved.Data.SourceIds ?? new List<string>())
                        if (srcs.TryGetValue(sid, out var s) && !result.Sources.Contains(s))
                            result.Sources.Add(s);
                }
                // A plant read from the legacy curve gets one low-confidence row per species
                // listing the curve's age and value points.
                if (management == null && usedSystem.Add(useSpeciesId + "|legacy"))
                {
                    result.Assumptions.Add(new ProductionAssumption
                    {
                        SpeciesId = useSpeciesId, Profile = "Library yield curve", System = system,
                        Field = "Yield curve (kg by age)",
                        Value = string.Join(", ", legacy.OrderBy(c => c.AgeYears)
                            .Select(c => string.Format("{0:0}y {1:0.#}", c.AgeYears, c.Value))),
                        Confidence = "L", NeedsReview = true,
                    });
                }

                // record adjustments for this instance
                var ev = record?.Events?.Where(e => e.Type == "grafting"
                        && !string.IsNullOrEmpty(e.NewSpeciesId)).OrderBy(e => e.Year).LastOrDefault();

                // Only the latest grafting event with a new species counts; the new species goes
                // through the same cultivar swap.
                var replacement = ev != null ? Resolve(Swap(scenario, ev.NewSpeciesId)) : null;
                // The replacement is read under the same system as the original plant.
                var replacementSys = replacement?.System(system);
                YieldCurve replacementCurve = null;
                if (ev != null)
                {
                    // If the grafted species has no values under this system, replacementCurve
                    // stays null and the old curve runs on past the graft year.
                    replacementCurve = replacementSys != null
                        ? YieldCurve.From(replacementSys, scenario.Pick,
                            replacement.Data.DeclineModel, plant.Site?.LocalDensityTreesHa,
                            replacement.Data.OnOffRatio, model)
                        : null;

                    // The assumption key uses the unswapped new species id, while the profile used
                    // was resolved from the swapped one.
                    if (replacement != null && usedSystem.Add(ev.NewSpeciesId + "|" + system))
                        AddAssumptions(result.Assumptions, ev.NewSpeciesId, replacement, system, replacementSys);
                }

                // Any value other than "seedling", "ungrafted" or "sucker" adds no extra juvenile
                // years.
                string propagation = record?.Propagation ?? "default";

                // An un-grafted plant and a grafted one develop the same way; an un-grafted one simply
                // takes its first crop a few seasons later. A plant from a root piece or sucker takes
                // the irrigated delay when it is watered or stands in a greenhouse.
                bool wateredSite = ManagementSystems.IsIrrigated(system) || (plant.Site?.InGreenhouse ?? false);

                // The extra years before bearing come from the plant's propagation; for a sucker
                // they also depend on whether the site is watered.
                var juvExtra = propagation == "seedling" ? resolved?.Data.SeedlingExtraJuvenileYears
                             : propagation == "ungrafted" ? resolved?.Data.UngraftedExtraJuvenileYears
                             : propagation == "sucker" ? (wateredSite ? resolved?.Data.SuckerExtraJuvenileYearsIrrigated : resolved?.Data.SuckerExtraJuvenileYearsRainfed)
                             : null;
                // The pick is reversed because more delay means less crop: a Max scenario takes
                // the Min delay and a Min scenario the Max, e.g. a 2–4 year range gives 2 under
                // Max and 4 under Min.
                double juvenileOffset = juvExtra?.Get(scenario.Pick == RangePick.Max ? RangePick.Min :
                                          scenario.Pick == RangePick.Min ? RangePick.Max : RangePick.Typ) ?? 0d;
                // The row is keyed by species, propagation and watering, so the rainfed and
                // irrigated sucker delays each get their own row.
                if (juvenileOffset > 0d && usedSystem.Add(useSpeciesId + "|juv|" + propagation + "|" + wateredSite))
                    result.Assumptions.Add(new ProductionAssumption
                    {
                        SpeciesId = useSpeciesId, Profile = string.Join(" + ", resolved.Layers), System = system,
                        Field = propagation == "seedling" ? "Extra years before bearing, seedling"
                              : propagation == "sucker" ? (wateredSite ? "Extra years before bearing, root piece / sucker (irrigated)" : "Extra years before bearing, root piece / sucker (rainfed)") : "Extra years before bearing, ungrafted",
                        Value = juvenileOffset.ToString("0.#", CultureInfo.InvariantCulture) + " yr",
                        Source = juvExtra.Source ?? juvExtra.Note, Confidence = juvExtra.Confidence,
                        NeedsReview = juvExtra.NeedsReview || (juvExtra.Confidence == null && juvExtra.Status != "sourced"),
                    });

                // Builds the site factors; the out values tell the dry-year logic whether a water
                // factor exists, whether supply is rainfed, and what supply the library values
                // were measured at.
                var factors = SiteFactors(plant.Site, libSpecies, resolved, management, system, scenario, model,
                    out double? waterFactor, out bool rainfedSupply, out double referenceSupply);

                // Management is applied on its own and salinity year by year, so neither
                // enters the combined site factor.
                var siteFactors = factors.Where(f => f.Key != "management"
                                                  && f.Key != SalinityFactorKey).ToList();

                // Salinity: the year by year salinity simulation of the forecast horizon,
                // applied to each calendar year of the model.
                var salt = plant.Site?.SalinityYieldByYear;

                // Management level is a scenario and a zone attribute, not plant knowledge;
                // an explicit level wins over anything calibration suggests.
                string level = scenario.ManagementLevel
                               ?? (plant.ZoneId != null && project.ZoneManagementLevels != null
                                   && project.ZoneManagementLevels.TryGetValue(plant.ZoneId, out var lv) ? lv : null)
                               ?? project.DefaultManagementLevel;

                // Built from the level chosen just above; it is added to Factors for display but
                // kept out of the combined site factor.
                var managementFactor = new ProductionFactor
                {
                    Key = "management", Label = "Management level",
                    Factor = model.ManagementFactor(level), Detail = level,
                    Analysis = "production",
                };
                factors.Add(managementFactor);

                // One number for the whole horizon, from every site factor except management and
                // salinity; dry years recompute it below.
                double combined = Combine(siteFactors.Select(f => f.Factor), model.CombinationExtraWeight);

                // Salinity by calendar year, clamped to 0–1. With {2026: 0.9, 2028: 0.8}, 2025 and
                // 2027 give 1 because they are not after the last key, while 2030 repeats 0.8.
                // With no map, every year gives 1.
                double CalendarFactor(int calendar) => salt == null || salt.Count == 0 ? 1d
                    : salt.TryGetValue(calendar, out var v) ? Math.Max(0d, Math.Min(1d, v))
                    : calendar <= salt.Keys.Max() ? 1d : Math.Max(0d, Math.Min(1d, salt[salt.Keys.Max()]));

                // Copied into locals so the PastKg closure reads fixed values.
                double managementFactorValue = managementFactor.Factor;
                // PastKg walks back from this age: at age 10 in a 2025 start with a 2-year
                // juvenile offset, 2022 is read at 10 − 2 − 3 = 5. It uses the original curve and
                // event factors but no salinity, bearing or dry years.
                double ageAtStart = plant.AgeAtStart;   // captured by the model for past years

                // The modelled yield of a past calendar year, used by the calibration.
                double PastKg(int calendarYear)
                    => curve.BaseKg(Math.Max(0, ageAtStart - juvenileOffset - (project.StartYear - calendarYear)), model)
                     * EventFactor(record, calendarYear) * combined * managementFactorValue;

                // Per-plant result. CombinedFactor includes management, and Limiting is the lowest
                // non-management factor below 1, or null when none is.
                var pf = new PlantForecast
                {
                    InstanceId = plant.InstanceId, Label = plant.Label, SpeciesId = useSpeciesId,
                    ZoneId = plant.ZoneId, System = system,
                    AgeEstimated = record?.AgeEstimated ?? false,
                    Kg = new double[horizon], BaseKg = new double[horizon],
                    Factors = factors,
                    // the management level shifts the level of the forecast, so it counts as a factor
                    CombinedFactor = combined * managementFactor.Factor,
                    Limiting = factors.Where(f => f.Key != "management" && f.Factor < 1d)
                        .OrderBy(f => f.Factor).FirstOrDefault(),
                    PeakKg = curve.PeakKg, Propagation = propagation,
                };
                // The record's on year wins over the project's; Calibrate may still replace it
                // when the record sets none.
                pf.OnYear         = record?.OnYear ?? project.OnYear;
                pf.SmoothKg       = new double[horizon];
                pf.BearingAmplitude = new double[horizon];
                // Stored for Calibrate, which runs after every plant is built.
                pastModels[pf] = PastKg;

                // The harvest method comes from the zone, then the project default, then "hand"; a
                // missing rate leaves HarvestRateKgPerHour null and the plant's labour uncounted.
                var harvestDef = resolved?.Data.HarvestRates;
                pf.HarvestMethod = (plant.ZoneId != null && project.ZoneHarvestMethods != null
                                   && project.ZoneHarvestMethods.TryGetValue(plant.ZoneId, out var zm)
                                   ? zm : null) ?? project.DefaultHarvestMethod ?? "hand";
                var harvestRate = harvestDef != null && harvestDef.TryGetValue(pf.HarvestMethod, out var _p) ? _p : null;
                pf.HarvestRateKgPerHour = harvestRate?.Get(scenario.Pick);
                pf.HarvestMonths        = resolved?.Data.HarvestMonths;
                pf.HarvestHours         = new double[horizon];

                // Once per species and method, shown as min / typ / max, or as a single value when
                // min equals max.
                if (harvestRate != null && usedSystem.Add(useSpeciesId + "|rate|" + pf.HarvestMethod))
                    result.Assumptions.Add(new ProductionAssumption
                    {
                        SpeciesId = useSpeciesId, Profile = string.Join(" + ", resolved.Layers), System = system,
                        Field = "Harvest rate, " + pf.HarvestMethod,
                        Value = (harvestRate.Min == harvestRate.Max ? R(harvestRate.Min)
                                 : R(harvestRate.Min) + " / " + R(harvestRate.Get(RangePick.Typ)) + " / " + R(harvestRate.Max))
                                + " kg per worker-hour",
                        Source = harvestRate.Source, Confidence = harvestRate.Confidence,
                        NeedsReview = harvestRate.NeedsReview || harvestRate.Confidence == null,
                    });

                // Fills the per-year arrays; Kg here is provisional and is rewritten after
                // calibration.
                for (int yi = 0; yi < horizon; yi++)
                {
                    int calendarYear = project.StartYear + yi;
                    // Age grows by one per year from the age at the project start.
                    double age = ageAtStart + yi;

                    YieldCurve activeCurve = curve;
                    // Age on the curve, less the extra juvenile years, never below 0.
                    double activeAge = Math.Max(0, age - juvenileOffset);
                    if (ev != null && replacementCurve != null && calendarYear >= ev.Year)
                    {
                        activeCurve = replacementCurve;
                        // From the graft year the new curve runs from the head-start age, e.g. 1
                        // year after grafting with a head start of 3 reads age 4.
                        activeAge   = (calendarYear - ev.Year) + model.GraftHeadStartYears;
                    }

                    // A rejuvenation event may move the age read on the decline part of the curve.
                    double declineAge = DeclineAge(activeAge, activeCurve, record, calendarYear, plant.AgeAtStart, project.StartYear);
                    double baseKg = activeCurve.BaseKg(declineAge, model);
                    // Before decline starts the plain age is used, so a rejuvenation can only
                    // change yields from the decline age on.
                    if (activeAge < activeCurve.DeclineStartAge) baseKg = activeCurve.BaseKg(activeAge, model);

                    // alternate bearing, where the scenario turns it on
                    double bearing = scenario.AlternateBearing
                        ? activeCurve.BearingFactor(activeAge, calendarYear, pf.OnYear, model) : 1d;

                    // Multiplies the yield drops of all non-grafting events still recovering in
                    // this year.
                    double eventFactor = EventFactor(record, calendarYear);

                    // Counts from the first forecast year: DryYearEvery 3 makes years 3, 6, 9 (yi
                    // 2, 5, 8) dry; 0 or less turns dry years off.
                    bool dryYear = scenario.DryYearEvery > 0 && (yi + 1) % scenario.DryYearEvery == 0;
                    // In a dry year only the water factor is recomputed, at the scenario's reduced
                    // supply, and the site factors are combined again.
                    double combinedThisYear = combined;

                    // a dry year cuts the water supply of rainfed plants, and of irrigated ones where the model says so
                    if (dryYear && (rainfedSupply || model.DryYearAffectsIrrigated) && waterFactor.HasValue)
                        combinedThisYear = Combine(siteFactors.Select(f => f.Key == "water"
                            ? WaterFactor(SupplyOf(f) * scenario.DryYearSupplyFactor, referenceSupply, resolved, model)
                            : f.Factor), model.CombinationExtraWeight);

                    // BaseKg is the curve value alone; SmoothKg adds events, site factors,
                    // salinity and management, and is floored at 0.
                    pf.BaseKg[yi]       = baseKg;
                    pf.SmoothKg[yi]     = Math.Max(0, baseKg * eventFactor * combinedThisYear * CalendarFactor(calendarYear) * managementFactor.Factor);
                    // Only the size of the swing from 1 is kept, as the second pass picks its
                    // direction from the on-year parity.
                    pf.BearingAmplitude[yi] = Math.Abs(bearing - 1d);
                    pf.Kg[yi]           = pf.SmoothKg[yi]*bearing;

                    // Milestones are set from the first year that meets each test and never
                    // overwritten; a condition not met in the horizon leaves them null.
                    if (!pf.FirstHarvestYear.HasValue && baseKg > 0d) pf.FirstHarvestYear = calendarYear;
                    if (!pf.FullProductionYear.HasValue && activeCurve.PeakKg > 0
                        && activeAge >= activeCurve.FullProductionAge) pf.FullProductionYear = calendarYear;
                    if (!pf.DeclineStartYear.HasValue && activeAge > activeCurve.DeclineStartAge
                        && activeCurve.DeclineStartAge < double.MaxValue) pf.DeclineStartYear = calendarYear;
                    if (!pf.EndOfLifeYear.HasValue && activeCurve.LifespanYears > 0
                        && activeAge >= activeCurve.LifespanYears) pf.EndOfLifeYear = calendarYear;
                }

                // Added before its product streams, which the second pass fills.
                result.Plants.Add(pf);

                // product streams of this plant, filled once the calibration is known
                productsOfPlant[pf] = (resolved?.Data.Products ?? new List<ProductDef>(), resolved?.Binomial ?? useSpeciesId);

                // Keeps the smallest end-of-life year among plants that reach one within the
                // horizon.
                if (pf.EndOfLifeYear.HasValue
                    && (!result.Milestones.ReplacementYear.HasValue || pf.EndOfLifeYear < result.Milestones.ReplacementYear)
                    && (!latestReplacement.HasValue || pf.EndOfLifeYear < latestReplacement.Value))
                    latestReplacement = pf.EndOfLifeYear;
            }

            // calibration against the recorded harvests
            Calibrate(result, project, pastModels, model,
                (plants ?? Enumerable.Empty<ProductionPlantInput>()).ToDictionary(p => p.InstanceId, p => p.AgeAtStart));

            // Second pass, after Calibrate has set each plant's Calibration and possibly its
            // OnYear.
            foreach (var pf in result.Plants)
            {
                for (int yi = 0; yi < horizon; yi++)
                {
                    // alternate bearing around the calibrated smooth curve
                    bool off = ((project.StartYear + yi - pf.OnYear) % 2 + 2) % 2 == 0;
                    // Years with the same parity as OnYear get +amplitude, the others −amplitude;
                    // with OnYear 2024 and amplitude 0.3, 2026 gives ×1.3 and 2025 ×0.7. The
                    // double modulo keeps negative differences non-negative.
                    pf.Kg[yi] = Math.Max(0d, pf.SmoothKg[yi] * pf.Calibration * (1d + (off ? 1 : -1) * pf.BearingAmplitude[yi]));
                    // Hours only where a positive rate is known; otherwise the year's hours stay
                    // 0.
                    if (pf.HarvestRateKgPerHour is double rate && rate > 0) pf.HarvestHours[yi] = pf.Kg[yi] / rate;
                }

                var (defs, family) = productsOfPlant[pf];

                // Each product's quantity is the plant's Kg times the product's share of the
                // fruit, converted to the product's unit.
                foreach (var pr in defs)
                {
                    // The first definition met for an id is kept for names and units.
                    if (!products.ContainsKey(pr.Id)) products[pr.Id] = pr;
                    productOf[pr.Id] = family;

                    if (!fruitKg.TryGetValue(pr.Id, out var acc)) fruitKg[pr.Id] = acc = new double[horizon];
                    // No ratio means the whole fruit goes to the product (100%).
                    double ratio = (pr.RatioPct?.Get(scenario.Pick) ?? 100d) / 100d;
                    for (int yi = 0; yi < horizon; yi++)
                        acc[yi] += ToUnit(pf.Kg[yi] * ratio, pr);
                }
            }

            // Site totals are plain sums over plants for each year.
            result.SiteKg = Enumerable.Range(0, horizon).Select(y => result.Plants.Sum(p => p.Kg[y])).ToArray();
            result.HarvestHours = Enumerable.Range(0, horizon).Select(y => result.Plants.Sum(p => p.HarvestHours[y])).ToArray();

            // Only plants that produce something and lack a rate trigger this warning.
            if (result.Plants.Any(p => p.Kg.Any(k => k > 0) && !p.HarvestRateKgPerHour.HasValue))
                result.Warnings.Add("Some plants have no harvest rate for their method in the library: "
                                  + "their harvest labour is not counted (Plant Library > Production > Harvest kg per worker-hour)");
            // SiteSmoothKg is the two-year moving average that Milestones reads.
            result.SiteSmoothKg = Smooth(result.SiteKg);
            // Milestones returns a new object, so ReplacementYear is written after it.
            result.Milestones   = Milestones(result);
            result.Milestones.ReplacementYear = latestReplacement;

            // warnings
            if (result.Plants.Count > 0 && result.Plants.All(p => p.Factors.All(f => f.Key != "water")))
                result.Warnings.Add("No water supply data: the water factor is not applied (run the water analysis)");

            // Formatter with one decimal, invariant culture, "-" for null; the harvest-rate
            // assumption above already calls it.
            string R(double? d) => d.HasValue
                ? d.Value.ToString("0.#", CultureInfo.InvariantCulture) : "-";

            // One series per product id, in the order the dictionary enumerates it.
            foreach (var kv in fruitKg)
            {
                var def = products[kv.Key];
                result.Products.Add(new ProductSeries
                {
                    ProductId = def.Id, Name = def.Name, Unit = def.Unit,
                    Quantity = kv.Value, ByProduct = def.ByProduct,
                    Family = productOf[def.Id], Group = def.SaleGroup, Additive = def.Additive,
                });
            }

            // Revenue is computed last, over the finished quantities and the planned operating
            // costs.
            Revenue.Apply(result, scenario, ctx.OperatingCost);
            return result;
        }

        // ------------------------------------------------------------------

        public static List<ProductionForecast> RunAll(IList<ProductionPlantInput> plants, Context ctx)
            => (ctx?.Project?.Scenarios ?? ProductionScenario.Defaults())
                .Select(s => Run(plants, s, ctx)).ToList();

        /// <summary>
        /// Returns the swap target when the scenario maps this id to a non-empty one; otherwise the
        /// id unchanged.
        /// </summary>
        private static string Swap(ProductionScenario scenario, string speciesId)
            => speciesId != null && scenario?.CultivarSwap != null
               && scenario.CultivarSwap.TryGetValue(speciesId, out var alt) && !string.IsNullOrEmpty(alt)
               ? alt : speciesId;

        // ------------------------------------------------------------------
        // Calibration against the farm's own harvests.
        // ------------------------------------------------------------------

        private static void Calibrate(ProductionForecast result, ProjectProductionData project,
            Dictionary<PlantForecast, Func<int, double>> pastModels, ProductionModel model,
            Dictionary<int, double> ageAtStart)
        {
            // Only records with a positive quantity and a readable year are used; none leaves
            // every Calibration untouched.
            var hs = (project.Harvests ?? new List<HarvestRecord>())
                .Where(h => h.Quantity > 0 && YearOf(h.Date) != null).ToList();
            if (hs.Count == 0) return;

            // One plant per record: each tree, or each zone with every tree in it.
            var withOwn = new HashSet<int>();

            // Its own records: each tree measured alone, at its own crop.
            foreach (var g in hs.Where(r => r.InstanceId != null).GroupBy(r => r.InstanceId.Value))
            {
                // A record naming a tree that is not in the forecast (e.g. a skipped plant) is
                // ignored.
                var pf = result.Plants.FirstOrDefault(x => x.InstanceId == g.Key);
                if (pf == null) continue;
                // Trees with their own records are left out of their zone's calibration.
                withOwn.Add(g.Key);
                // The tree is fitted to its own records alone.
                CalibrateGroup(new[] { pf }, g.Select(r => (YearOf(r.Date).Value, r.Quantity)).ToList(),
                    string.Format("{0} recorded harvest(s) of this tree", g.Count()));
            }

            // Harvests recorded against a zone are shared among the trees it held at the first
            // record, scaled to the number of trees it holds now.
            foreach (var g in hs.Where(r => r.InstanceId == null && r.ZoneId != null).GroupBy(r => r.ZoneId))
            {
                // Only trees already standing at the zone's first record count: with StartYear
                // 2025 and a first record in 2021, a tree needs an age above 4 at the start.
                int firstYear = g.Min(r => YearOf(r.Date).Value);
                var zone = result.Plants
                    .Where(x => x.ZoneId == g.Key && !withOwn.Contains(x.InstanceId)
                                && ageAtStart.TryGetValue(x.InstanceId, out var a) && a > project.StartYear - firstYear)
                    .ToList();
                // The zone's tree count today, the base for scaling recorded quantities.
                int treesNow = zone.Count;
                var now = g.Select(r =>
                {
                    double q = r.Quantity;
                    // A recorded quantity is scaled from the trees at record to the trees now,
                    // e.g. 120 kg from 10 trees with 8 now gives 96 kg.
                    if (r.TreesAtRecord is int n && n > 0 && treesNow > 0) q = r.Quantity * treesNow / n;
                    return (YearOf(r.Date).Value, q);
                }).ToList();

                // A zone with no qualifying trees is left uncalibrated.
                if (zone.Count > 0) CalibrateGroup(zone, now,
                    string.Format("{0} recorded harvest(s) of the zone", g.Count()));
            }

            // One ratio is fitted for the whole group, and each plant in it gets the same
            // calibration and, if found, the same on year.
            void CalibrateGroup(System.Collections.Generic.IReadOnlyList<PlantForecast> plants,
                List<(int year, double qty)> observed, string label)
            {
                // Quantities of one year are summed, then years are sorted oldest first.
                var byYear = observed.GroupBy(o => o.year)
                    .Select(g => (year: g.Key, qty: g.Sum(o => o.qty))).OrderBy(o => o.year).ToList();

                // The modelled group total for each observed year, summed over the plants' past
                // models.
                var model0 = byYear.Select(o => plants.Sum(pf =>
                    pastModels.TryGetValue(pf, out var f) ? f(o.year) : 0d)).ToList();

                // Without a positive modelled total there is nothing to scale, and the plants keep
                // their calibration.
                if (model0.Sum() <= 0) return;

                // Recorded total over modelled total, clamped to the model's range; e.g. 300 kg
                // recorded against 200 kg modelled gives 1.5 unless CalibrationMax is lower.
                double ratio = Math.Max(model.CalibrationMin,
                    Math.Min(model.CalibrationMax, byYear.Sum(o => o.qty) / model0.Sum()));

                // Two consecutive recorded years that differ strongly fix the on year
                // of alternate bearing.
                int? changeYear = null;
                // Pairs are checked from the newest back, and the first consecutive pair that
                // differs sets the on year.
                for (int i = byYear.Count - 1; i > 0 && changeYear == null; i--)
                {
                    if (byYear[i].year - byYear[i - 1].year != 1) continue;
                    // Each year is measured relative to the model, guarded against division by
                    // zero.
                    double a = byYear[i - 1].qty / Math.Max(1e-9, model0[i - 1]);
                    double b = byYear[i].qty / Math.Max(1e-9, model0[i]);
                    // A gap above 15% of the larger ratio marks the higher year as on; e.g. 1.3
                    // against 0.8 differs by 0.5 > 0.195.
                    if (Math.Abs(a - b) > 0.15 * Math.Max(a, b)) changeYear = a > b ? byYear[i - 1].year : byYear[i].year;
                }

                foreach (var pf in plants)
                {
                    pf.Calibration = ratio;
                    // An on year written in the plant's record is never overridden.
                    if (changeYear != null && project.RecordOf(pf.InstanceId)?.OnYear == null)
                        pf.OnYear = changeYear.Value;
                    // The calibration is also listed as a factor; it does not enter
                    // CombinedFactor.
                    pf.Factors.Add(new ProductionFactor
                    {
                        Key = "calibration", Label = "Calibration from recorded harvests",
                        Factor = ratio, Detail = label, Analysis = "records",
                    });
                }
            }
        }

        /// <summary>
        /// Stamps each harvest record with the size of the group it was taken from, on save -
        /// so a later change to the group cannot move what the record is compared against.
        /// Records of one tree are left alone; the engine measures those against the one tree.
        /// </summary>
        public static void NoteTreesAtRecord(System.Collections.Generic.IEnumerable<HarvestRecord> records,
            Func<string, int> treesInZone)
        {
            // Only zone records that have no tree count yet are stamped, so re-saving keeps the
            // first count.
            foreach (var r in records ?? Enumerable.Empty<HarvestRecord>())
                if (r.TreesAtRecord == null && r.InstanceId == null && r.ZoneId != null)
                {
                    // A zone reported with no trees leaves the record unstamped.
                    int n = treesInZone(r.ZoneId);
                    if (n > 0) r.TreesAtRecord = n;
                }
        }

        /// <summary>Four-digit year read out of a date written by hand ("2024-09", "2023").</summary>
        public static int? YearOf(string date)
        {
            // Reads the first four characters: "2024-09" gives 2024, while "24" or "abcd" gives
            // null.
            if (string.IsNullOrWhiteSpace(date) || date.Length < 4) return null;
            return int.TryParse(date.Substring(0, 4), out int y) ? (int?)y : null;
        }

        // ------------------------------------------------------------------

        /// <summary>
        /// The most restrictive factor governs; the rest soften it in proportion to their own
        /// shortfall.
        /// </summary>
        public static double Combine(IEnumerable<double> factors, double extraWeight)
        {
            // NaN values are dropped and negatives raised to 0; an empty list returns 1, so no
            // factor means no reduction.
            var f = factors.Where(x => !double.IsNaN(x)).Select(x => Math.Max(0, x)).ToList();
            if (f.Count == 0) return 1d;
            // Only the first occurrence of the minimum is taken as the limiting factor; an equal
            // second one is softened like the rest.
            double limiting = f.Min();
            int limIdx = f.IndexOf(limiting);
            double product = limiting;
            for (int i = 0; i < f.Count; i++)
                if (i != limIdx) product *= f[i] >= 1d ? f[i] : 1d - extraWeight * (1d - f[i]);
            return Math.Max(0d, product);
        }

        private static double DeclineAge(double age, YieldCurve c, PlantProductionRecord record,
                                         int calendar, double ageAtStart, int startYear)
        {
            // The latest rejuvenation up to this calendar year counts.
            var rej = record?.Events?.Where(e => e.Type == "rejuvenation" && e.Year <= calendar)
                                     .OrderBy(e => e.Year).LastOrDefault();
            // No rejuvenation, or a curve without decline, leaves the age unchanged.
            if (rej == null || c.DeclineStartAge >= double.MaxValue) return age;
            double ageAtEvent = ageAtStart + (rej.Year - startYear);
            // A rejuvenation made before decline started changes nothing.
            if (ageAtEvent <= c.DeclineStartAge) return age;
            // re-aged: the clock restarts at the decline entry age at the rejuvenation year
            return c.DeclineStartAge + Math.Max(0, age - ageAtEvent);
        }

        /// <summary>
        /// Yield share left by the plant's events in a calendar year; each event's drop fades
        /// linearly over its recovery years and the events multiply.
        /// </summary>
        public static double EventFactor(PlantProductionRecord record, int calendar)
        {
            double f = 1d;
            foreach (var e in record?.Events ?? Enumerable.Empty<ProductionEvent>())
            {
                // Grafting with a new species changes the curve in Run rather than scaling yield
                // here.
                if (e.Type == "grafting" && !string.IsNullOrEmpty(e.NewSpeciesId)) continue; // handled separately
                int since = calendar - e.Year;
                // At least one recovery year, so the drop always lasts its own year.
                int rec   = Math.Max(1, e.RecoveryYears);
                // E.g. Drop 0.5 over 2 years from 2026 gives 0.5 in 2026, 0.75 in 2027 and 1 from
                // 2028; years before the event are untouched.
                if (since >= 0 && since < rec)
                    f *= 1d - Math.Max(0, Math.Min(1, e.Drop)) * (1d - since / (double)rec);
            }
            return f;
        }

        // ------------------------------------------------------------------
        // Site factors
        // ------------------------------------------------------------------

        private static List<ProductionFactor> SiteFactors(PlantSiteFactors site,
            PlantSpeciesData species, ResolvedProduction resolved, ManagementProfile profile,
            string system, ProductionScenario scenario, ProductionModel model,
            out double? waterFactor, out bool rainfedSupply, out double referenceSupply)
        {
            // A null site gives a default one, so only the factors its defaults allow are
            // produced.
            site = site ?? new PlantSiteFactors();
            var factors = new List<ProductionFactor>();

            // tolerances the site answers directly are left to their own factors
            bool useSun   = site.SunRatio.HasValue;
            bool useChill = site.ChillWeeksBelow12C.HasValue || site.ChillHours.HasValue;
            bool useSalt  = site.SalinityYieldByYear != null && site.SalinityYieldByYear.Count > 0;

            foreach (var kv in site.Tolerance ?? new Dictionary<string, string>())
            {
                // Empty or "no_data" tolerance answers add no factor.
                if (kv.Value == null || kv.Value == "no_data") continue;
                if (useSalt && (kv.Key == "soil_salinity" || kv.Key == "water_salinity")) continue;
                if (useSun   && kv.Key == "light")    continue;
                if (useChill && kv.Key == "chilling") continue;
                // Rainfed plants skip the water-salinity tolerance.
                if (!ManagementSystems.IsIrrigated(system)   // water salinity only matters where the crop is irrigated
                    && kv.Key == "water_salinity") continue;

                // Each remaining tolerance becomes its own factor, valued by the model from the
                // species' tolerance class.
                factors.Add(new ProductionFactor
                {
                    Key    = "tolerance:" + kv.Key,
                    Label  = kv.Key,
                    Factor = model.ToleranceFactor(kv.Key, kv.Value),
                    Detail = kv.Value,
                    Analysis = "tolerance",
                });
            }

            if (useSalt)
            {
                // The displayed salinity factor is the average over the simulated years; Run
                // applies the yearly values instead.
                double byYear = site.SalinityYieldByYear.Values.Average();
                factors.Add(new ProductionFactor
                {
                    Key = SalinityFactorKey, Label = "Salinity", Factor = byYear,
                    Analysis = SalinityFactorKey, Value = byYear,
                    Detail = string.Format(
                        "salinity simulation: {0:0}% of the yield on average, {1:0}% in the worst year",
                        byYear * 100, site.SalinityYieldByYear.Values.Min() * 100)
                        + (site.SalinityYieldIsProxy ? " (growth-based proxy)" : string.Empty),
                });
            }

            // Stays null when no supply is known, which tells Run not to apply the dry-year
            // change.
            waterFactor = null;
            // A greenhouse plant is never treated as rainfed, even under a rainfed system.
            rainfedSupply = !ManagementSystems.IsIrrigated(system) && !site.InGreenhouse;
            // Rainfed supply comes from the site; irrigated supply is full minus the scenario
            // deficit clamped to 0–1, e.g. a deficit of 0.3 gives 0.7.
            double? supply = rainfedSupply ? site.RainfedSupplyRatio
                                           : (double?)(1d - Math.Max(0, Math.Min(1, scenario.IrrigationDeficit)));
            // The supply the library values stand for: the profile's typical value, else the
            // model's rainfed reference, else full supply for irrigated.
            referenceSupply = profile?.ReferenceSupplyRatio?.Get(RangePick.Typ)
                              ?? (rainfedSupply ? model.RainfedReferenceSupply : 1d);

            if (supply.HasValue)
            {
                // Relative to the reference supply, so a site matching the library conditions
                // reads about 1.
                waterFactor = WaterFactor(supply.Value, referenceSupply, resolved, model);
                factors.Add(new ProductionFactor
                {
                    Key = "water", Label = "Water supply",
                    Factor = waterFactor.Value, Analysis = "water", Value = supply,
                    Detail = rainfedSupply
                        ? string.Format(
                            "{0:0}% of the need, rainfed (library values at {1:0}%)",
                            supply.Value * 100, referenceSupply * 100)
                        : scenario.IrrigationDeficit > 0
                        ? string.Format(
                            "{0:0}% of the need, irrigated with a {1:0}% deficit (library values at {2:0}%)",
                            supply.Value * 100, scenario.IrrigationDeficit * 100, referenceSupply * 100)
                        : string.Format(
                            "{0:0}% of the need, irrigated (library values at {1:0}%)", supply.Value * 100, referenceSupply * 100),
                });
            }

            // Pollination: dioecious plants read their own coverage curve.
            bool dioecious = resolved?.Data.Dioecious
                             ?? string.Equals(species?.Pollination?.SexSystem, "dioecious", StringComparison.OrdinalIgnoreCase);
            // Hand-pollinated species get no pollination factor, whatever the coverage.
            bool handPurpose = string.Equals(species?.Pollination?.Vector, "hand", StringComparison.OrdinalIgnoreCase);
            // Dioecious plants read a separate coverage curve.
            if (site.PollinationCoverage.HasValue && !handPurpose)
                factors.Add(new ProductionFactor
                {
                    Key = "pollination", Label = "Pollination",
                    Factor = ProductionModel.Interpolate(
                        dioecious ? model.DioeciousCoverageCurve : model.PollinationCoverageCurve,
                        site.PollinationCoverage.Value),
                    Detail = string.Format("{0:0}% coverage", site.PollinationCoverage.Value * 100),
                    Analysis = "pollination",
                });

            // Sun: the deprived share is what the shading holds back.
            if (site.SunRatio.HasValue)
                factors.Add(new ProductionFactor
                {
                    Key = "shade", Label = "Shading",
                    Factor = ProductionModel.Interpolate(model.SunRatioCurve, site.SunRatio.Value),
                    Detail = string.Format("{0:0}% of the sun needed", site.SunRatio.Value * 100),
                    Analysis = "shadow",
                });

            // Competition: only where the plants stand denser than the library's reference density.
            var density = profile?.DensityTreesHa?.Get(RangePick.Max);
            // With no local or reference density, competition always applies; otherwise only above
            // 110% of the reference maximum, e.g. above 440 trees/ha when the maximum is 400.
            bool competes = site.LocalDensityTreesHa == null || density == null
                         || site.LocalDensityTreesHa.Value > density.Value * 1.1;
            if (site.CompetitionOverlap.HasValue && competes)
                factors.Add(new ProductionFactor
                {
                    Key = "competition", Label = "Competition", Factor = ProductionModel.Interpolate(
                        model.CompetitionOverlapCurve, site.CompetitionOverlap.Value),
                    Detail = string.Format("{0:0}% overlap", site.CompetitionOverlap.Value * 100),
                    Analysis = "collision",
                });

            // Winter chilling.
            if (Chilling(site, species, resolved, model) is ProductionFactor chill) factors.Add(chill);

            // Rainfed soil depth: a shallow profile cannot hold the summer plateau.
            if (rainfedSupply && site.SoilDepthM.HasValue && site.SoilDepthM.Value < model.ShallowSoilDepthM
                && resolved?.Data.ShallowSoilFactor != null)
                factors.Add(new ProductionFactor
                {
                    Key = "soil_depth", Label = "Shallow soil (rainfed)",
                    Factor = resolved.Data.ShallowSoilFactor.Get(scenario.Pick) ?? 1d,
                    Detail = string.Format("{0:0.##} m", site.SoilDepthM.Value),
                    Analysis = "tolerance",
                });

            // Management and calibration are not here; Run and Calibrate add them.
            return factors;
        }

        /// <summary>The chilling factor and how it was reached; null when the site leaves the requirement open.</summary>
        public static ProductionFactor Chilling(PlantSiteFactors site, PlantSpeciesData species,
            ResolvedProduction resolved, ProductionModel model)
        {
            // No known requirement or no site value yields no factor at all, not a factor of 1.
            var ratio = ChillRatio(site, species, resolved, out string detail);
            if (ratio == null) return null;
            return new ProductionFactor
            {
                Key = "chilling", Label = "Winter chilling",
                Factor = ProductionModel.Interpolate(model.ChillRatioCurve, ratio.Value), Detail = detail,
                Analysis = "climate",
            };
        }

        /// <returns>the ratio the chilling curve is read with, or null when no requirement is known.</returns>
        public static double? ChillRatio(PlantSiteFactors site, PlantSpeciesData species,
            ResolvedProduction resolved, out string detail)
        {
            // Weeks below 12 °C from the profile take precedence; chill hours from the species
            // entry are read only when that pair is not available.
            detail = null;
            double? needWeeks = resolved?.Data.ChillWeeksBelow12C?.Get(RangePick.Typ);
            if (needWeeks > 0 && site != null && site.ChillWeeksBelow12C.HasValue)
            {
                detail = string.Format("{0:0} of {1:0} weeks below 12 °C",
                    site.ChillWeeksBelow12C.Value, needWeeks.Value);
                // The ratio can exceed 1, e.g. 12 of 10 weeks gives 1.2; the chill curve decides
                // what that means.
                return site.ChillWeeksBelow12C.Value / needWeeks.Value;
            }

            var needHours = species?.ChillHoursNeeded;
            if (needHours > 0 && site != null && site.ChillHours.HasValue)
            {
                detail = string.Format("{0:0} of {1:0} chill hours",
                    site.ChillHours.Value, needHours.Value);
                return site.ChillHours.Value / needHours.Value;
            }
            return null;
        }

        /// <summary>
        /// Yield at the given supply relative to the yield at the supply the library values
        /// were measured under, capped by the model.
        /// </summary>
        public static double WaterFactor(double supply, double referenceSupply, ResolvedProduction resolved, ProductionModel model)
        {
            // The profile's own water–yield points are used when present, otherwise the model's
            // default curve.
            var points = resolved?.Data.WaterYieldCurve;
            var curve = points != null && points.Count > 0
                ? points.Select(p => new[] { p.Supply, p.Yield }).ToList()
                : model.DefaultWaterYieldCurve.ToList();

            double at = ProductionModel.Interpolate(curve, supply);
            double atFleetSupply = ProductionModel.Interpolate(curve, referenceSupply);
            // The yield at this supply over the yield at the reference supply, capped at
            // WaterFactorMax; if the reference yield is about 0 the raw yield is returned, to
            // avoid dividing by it.
            return atFleetSupply <= 1e-6 ? at : Math.Min(model.WaterFactorMax, at / atFleetSupply);
        }

        /// <summary>
        /// The water factor carries its supply in Value; a missing one counts as full supply.
        /// </summary>
        private static double SupplyOf(ProductionFactor water) => water.Value ?? 1d;

        /// <summary>
        /// Turns fruit kilograms into the product's unit: litres divide by KgPerL, defaulting to 1
        /// when unset or not positive, so 900 kg at 0.9 kg/L gives 1000 L; tonnes divide by 1000;
        /// any other unit stays in kg.
        /// </summary>
        public static double ToUnit(double kg, ProductDef product)
        {
            switch ((product?.Unit ?? "kg").ToLowerInvariant())
            {
                case "l": return kg / (product.KgPerL is double d && d > 0 ? d : 1d);
                case "t": return kg / 1000d;
                default:  return kg;
            }
        }

        /// <summary>
        /// Two-year moving average; the first year averages with the second instead, e.g. [0, 10,
        /// 20] gives [5, 5, 15].
        /// </summary>
        public static double[] Smooth(double[] kg)
        {
            var out1 = new double[kg.Length];
            for (int i = 0; i < kg.Length; i++)
                out1[i] = i == 0 ? kg.Length > 1 ? (kg[0] + kg[1]) / 2d : kg[0]
                                 : (kg[i] + kg[i - 1]) / 2d;   // average with the previous year
            return out1;
        }

        private static ProductionMilestones Milestones(ProductionForecast f)
        {
            var m = new ProductionMilestones();
            // FirstOrDefault yields (0, 0) when no year is positive, hence the v > 0 test.
            var first = f.SiteKg.Select((v, i) => (v, i)).FirstOrDefault(x => x.v > 0);
            if (first.v > 0) m.FirstHarvestYear = f.Years[first.i];

            // half of the eventual production: where the fleet would sit flat at full crop
            double full = f.Plants.Sum(p => p.PeakKg * p.CombinedFactor);
            // The half-production year is the first year the smoothed site curve reaches half of
            // the sum of peak kg times combined factor over all plants; with no positive target it
            // stays null.
            var smooth = f.SiteSmoothKg;
            if (full > 0)
                for (int i = 0; i < smooth.Length; i++)
                    if (smooth[i] >= full * 0.5) { m.HalfProductionYear = f.Years[i]; break; }

            // Full production is the latest plant's full-production year, and only when every
            // plant with a peak reaches it within the horizon.
            var mature = f.Plants.Where(p => p.PeakKg > 0).ToList();
            if (mature.Count > 0 && mature.All(p => p.FullProductionYear != null))
                m.FullProductionYear = mature.Max(p => p.FullProductionYear);

            // peak of the site curve
            if (smooth.Length > 0)
            {
                // The first maximum of the smoothed curve marks the peak; decline starts at the
                // first later year below 95% of it.
                double peak = smooth.Max();
                if (peak > 0)
                {
                    int i = Array.IndexOf(smooth, peak);
                    m.PeakYear = f.Years[i];
                    for (int j = i + 1; j < smooth.Length; j++)
                        if (smooth[j] < peak * 0.95) { m.DeclineStartYear = f.Years[j]; break; }
                }
            }
            return m;
        }

        /// <summary>
        /// Adds one assumption row per library value behind this species and system, marking rows
        /// for review when their confidence and status are missing.
        /// </summary>
        private static void AddAssumptions(List<ProductionAssumption> list, string speciesId, ResolvedProduction resolved,
                                           string system, ManagementProfile p)
        {
            // The local copy is captured by the Add helper and the object initialisers below.
            string system0 = system;
            string profile = string.Join(" + ", resolved.Layers);
            // Null or empty values add no row.
            void Add(string field, ProductionValue v, string unit = "")
            {
                if (v == null || !v.HasValue) return;
                // A single value when min equals max, min / typ / max when both ends exist,
                // otherwise the typical value alone.
                string value = v.Min == v.Max && v.Min.HasValue ? Fmt(v.Min)
                    : v.Min.HasValue && v.Max.HasValue
                        ? Fmt(v.Min) + " / " + Fmt(v.Get(RangePick.Typ)) + " / " + Fmt(v.Max)
                    : Fmt(v.Get(RangePick.Typ));
                list.Add(new ProductionAssumption
                {
                    SpeciesId = speciesId, Profile = profile, System = system0, Field = field, Value = value + unit,
                    Source = v.Source ?? v.Note, Confidence = v.Confidence, Status = v.Status,
                    NeedsReview = v.NeedsReview || (v.Confidence == null && v.Status == null),
                });
            }

            if (p != null)
            {
                // With an age curve, the plateau shares replace the full-production age row; the
                // status is cut down to sourced, derived or assumption, and only "assumption"
                // needs review.
                if (p.AgeCurve != null && p.AgeCurve.Count > 0)
                {
                    string status = p.AgeCurveStatus == null ? null
                        : p.AgeCurveStatus.StartsWith("sourced") ? "sourced"
                        : p.AgeCurveStatus.StartsWith("derived") ? "derived" : "assumption";
                    list.Add(new ProductionAssumption
                    {
                        SpeciesId = speciesId, Profile = profile, System = system0, Field = "Share of the plateau by age",
                        Value = string.Join(", ", p.AgeCurve.Where(q => q.Length >= 2)
                            .Select(q => q[0].ToString("0.#", CultureInfo.InvariantCulture) + " yr "
                                         + (q[1] * 100).ToString("0", CultureInfo.InvariantCulture) + "%")),
                        Source = p.AgeCurveStatus, Status = status,
                        NeedsReview = status == "assumption",
                    });
                    Add("First harvest age", p.FirstHarvestAge, " yr");
                }
                else { Add("First harvest age", p.FirstHarvestAge, " yr"); Add("Full production age", p.FullProductionAge, " yr"); }
                Add("Peak yield per tree", p.PeakYieldKgTree, " kg");
                Add("Peak yield per hectare", p.PeakYieldKgHa, " kg/ha");
                // The economic life is written as sourced with no source or confidence attached.
                if (p.EconomicLifeYears != null)
                    list.Add(new ProductionAssumption { SpeciesId = speciesId, Profile = profile, System = system0,
                        Field = "Economic life (replacement horizon)",
                        Value = p.EconomicLifeYears.Value.ToString("0", CultureInfo.InvariantCulture) + " yr",
                        Status = "sourced" });
                Add("Decline start age", p.DeclineStartAge, " yr");
                Add("Decline rate", p.DeclineRatePctYear, " %/yr");
                Add("Productive lifespan", p.ProductiveLifespanYears, " yr");
                Add("Alternate bearing", p.AlternateBearing, "");
                Add("Water supply the values were measured under", p.ReferenceSupplyRatio, "");
                Add("Density (cross-check)", p.DensityTreesHa, " trees/ha");
                Add("Yield (cross-check)", p.YieldTHa, " t/ha");
                // A system multiplier other than 1 or a first-harvest shift other than 0 is shown
                // as one low-confidence row, e.g. "x0.8 yield, +2 yr first harvest".
                if ((p.YieldMultiplier != null && Math.Abs(p.YieldMultiplier.Value - 1d) > 1e-9)
                    || (p.FirstHarvestShiftYears != null && p.FirstHarvestShiftYears.Value != 0))
                    list.Add(new ProductionAssumption
                    {
                        SpeciesId = speciesId, Profile = profile, System = system0, Field = "System adjustment",
                        Value = string.Format("x{0:0.##} yield, {1:+0;-0;0} yr first harvest",
                            p.YieldMultiplier ?? 1d, p.FirstHarvestShiftYears ?? 0),
                        Source = p.Note, Confidence = "L", NeedsReview = true,
                    });
            }

            // Products that take the whole fruit add no row.
            foreach (var d in resolved.Data.Products ?? new List<ProductDef>())
                if (d.RatioPct != null && d.RatioPct.Min != 100) Add(d.Name + " (% of fruit)", d.RatioPct, " %");

            // The water–yield curve is listed only when it has both points and a source.
            if (resolved.Data.WaterYieldCurveSource != null && resolved.Data.WaterYieldCurve != null)
                list.Add(new ProductionAssumption
                {
                    SpeciesId = speciesId, Profile = profile, System = system0, Field = "Water-yield curve",
                    Value = string.Join(", ", resolved.Data.WaterYieldCurve.Select(w =>
                        string.Format("{0:0}% → {1:0.##}", w.Supply * 100, w.Yield))),
                    Source = resolved.Data.WaterYieldCurveSource.Source,
                    Confidence = resolved.Data.WaterYieldCurveSource.Confidence,
                    NeedsReview = resolved.Data.WaterYieldCurveSource.NeedsReview,
                });

            // The profile's on/off ratio is listed only when the system gives no alternate-bearing
            // value.
            if (p?.AlternateBearing == null) Add("On / off year ratio", resolved.Data.OnOffRatio, "");
            Add("Chilling (weeks below 12 °C)", resolved.Data.ChillWeeksBelow12C, "");
            // The shallow-soil factor is listed only for non-irrigated systems, matching where
            // SiteFactors applies it.
            if (!ManagementSystems.IsIrrigated(system0))
                Add("Shallow soil factor (rainfed)", resolved.Data.ShallowSoilFactor, "");
            // With no source record, the harvest months row is marked for review.
            if (resolved.Data.HarvestMonths != null && resolved.Data.HarvestMonths.Count > 0)
                list.Add(new ProductionAssumption { SpeciesId = speciesId, Profile = profile, System = system0,
                    Field = "Harvest months", Value = string.Join(", ", resolved.Data.HarvestMonths),
                    Source = resolved.Data.HarvestMonthsSource?.Source,
                    Confidence = resolved.Data.HarvestMonthsSource?.Confidence,
                    NeedsReview = resolved.Data.HarvestMonthsSource?.NeedsReview ?? true });
        }

        /// <summary>
        /// Up to two decimals, invariant culture, "-" for null.
        /// </summary>
        internal static string Fmt(double? d) => d == null ? "-" : d.Value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
