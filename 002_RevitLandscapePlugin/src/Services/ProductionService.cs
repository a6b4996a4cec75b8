/*
 * Builds production forecasts for the current scene. Gather walks the scene instances once and
 * keeps those whose species has a production profile or a yield curve, recording each one's age
 * and adult crown. It then fills each plant's site factors from local tree density, greenhouses
 * and the tolerance, salinity, water, pollination and competition analyses, with the scene's
 * analysis year set to the window start while they run. RunAll and the export helpers hand the
 * gather on to ProductionShared, and QuickForecast reuses the site factors of the last gather.
 * LastGather and LastForecasts hold the most recent results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.TestScene;
using static RevitLandscapePlugin.Core.Production.YieldMap;

namespace RevitLandscapePlugin.Services
{
    public static class ProductionService
    {
        public const string MapCaption =
            "Forecast fresh harvest in t/ha: each tree's crop spread over the ground it occupies (half the distance to its nearest neighbour). An estimate from the library's yield curves and the site factors.";

        /// <summary>
        /// Read on every access, so it follows whichever scene SceneState.Current holds at that
        /// moment.
        /// </summary>
        public static ProjectProductionData Data => SceneState.Current.Production;

        /// <summary>
        /// Assigned on both of Gather's return paths; QuickForecast takes site factors from it when
        /// it is set.
        /// </summary>
        public static ProductionGather LastGather { get; private set; }
        /// <summary>
        /// Assigned only by RunAll.
        /// </summary>
        public static List<ProductionForecast> LastForecasts { get; private set; }

        /// <summary>StartYear relative to today (the project window reads as an offset).</summary>
        public static double StartOffset =>
            Data.StartYear - System.DateTime.Today.Year;

        /// <summary>
        /// SpeciesById looks up the library each time it is called, not when the context is built,
        /// and it returns null instead of throwing when no library is loaded or the id is missing.
        /// </summary>
        public static ProductionEngine.Context Context()
        {
            return new ProductionEngine.Context
            {
                Project = Data,
                SpeciesById = id => SceneState.Current.Library != null && SceneState.Current.Library.Contains(id)
                    ? SceneState.Current.Library.Get(id) : null,
            };
        }

        // ---------------------------------------------------------------
        // Gather: everything the yield model needs from the scene, once.
        // ---------------------------------------------------------------

        public static ProductionGather Gather(IProgress<string> progress = null)
        {
            var s = SceneState.Current;
            // The library loads lazily and is stored on the scene, so later calls reuse it.
            if (s.Library == null) s.Library = PlantLibraryLoader.Load();
            var lib = s.Library;

            var g = new ProductionGather();
            // When zone ids repeat, the last name wins.
            foreach (var z in s.Zones) g.ZoneNames[z.Id] = z.Name;

            // A start year five years ahead gives 5 and a past start year gives a negative value,
            // which the analysis calls below clamp to 0.
            var windowStart = StartOffset;

            foreach (var inst in s.Instances)
            {
                // Area boundary instances and species missing from the library are skipped.
                if (s.AreaBoundariesByInstanceId.ContainsKey(inst.Id)) continue;
                if (!lib.Contains(inst.SpeciesId)) continue;

                var sp = lib.Get(inst.SpeciesId);
                // fruit, or at least a production profile of its own
                if (ProductionProfiles.Resolve(sp, lib.Get, null) == null
                    && (sp.Impacts?.YieldCurve == null || sp.Impacts.YieldCurve.Count == 0))
                    continue;

                // Real age at the window start, floored at 0 for plants that are not planted yet.
                var ageReal = Math.Max(0, s.RealAgeAt(inst, windowStart));
                // Growth is computed at no less than maturity, so spacing uses the adult crown
                // even for young trees, while AgeAtStart keeps the real age. For example, with
                // maturity 8 and real age 3, the crown comes from age 8 and AgeAtStart is 3.
                var age = Math.Max(ageReal, sp.MaturityYears); // mature = full capacity
                var state = GrowthModel.Compute(sp, age);

                g.Plants.Add(new ProductionPlantInput
                {
                    InstanceId = inst.Id,
                    Label = WindAnalysisService.CleanLabel(inst.Label),
                    SpeciesId = inst.SpeciesId,
                    ZoneId = s.GetZoneForInstance(inst)?.Id,
                    AgeAtStart = ageReal,
                });
                // Each tree shares its Id with a plant input, which the density and greenhouse
                // steps rely on to find that plant in siteById.
                g.Trees.Add(new Tree
                {
                    Id = inst.Id,
                    X = inst.XMeters,
                    Y = inst.YMeters,
                    // matured foliage width = the tree's own spread
                    CrownRadiusM = state.FoliageWidthM / 2.0,
                });
            }

            // Returning here skips every analysis, and the note explains the empty result.
            if (g.Plants.Count == 0)
            {
                g.Notes.Add("No plant has production data (Plant Library > Production, or a reference profile such as olive).");
                return LastGather = g;
            }

            // ToDictionary throws on duplicate instance ids. Factors written through this map land
            // on the same plant objects held in g.Plants.
            var siteById = g.Plants.ToDictionary(p => p.InstanceId);

            // --- geometry-derived factors ---
            foreach (var kv in YieldMap.LocalDensity(g.Trees))
                siteById[kv.Key].Site.LocalDensityTreesHa = kv.Value;

            // A tree is flagged as in a greenhouse when one is found at its position.
            foreach (var t in g.Trees)
                siteById[t.Id].Site.InGreenhouse = WindAnalysisService.GreenhouseAt(t.X, t.Y) != null;

            // --- analysis factors: run them once, at the window start, and
            // take their factors. Each run restores plant state when it ends. ---
            var savedYear = s.CurrentAnalysisYearOffset;
            // The finally block restores the scene's analysis year even if something throws
            // outside the inner catches.
            try
            {
                // When the project start lies in the past, the analyses run at today, offset 0.
                s.CurrentAnalysisYearOffset = Math.Max(0.0, windowStart);

                progress?.Report("Tolerance (soil, climate, light, chilling)...");
                try
                {
                    // Rows for instances that were not gathered are ignored. Factors reported as
                    // NoData stay unset, and the others are stored by key as lowercase level
                    // names.
                    foreach (var row in ToleranceAnalysisService.Run(true).Rows)
                    {
                        if (!siteById.TryGetValue(row.InstanceId, out var p)) continue;
                        foreach (var f in row.Result.PerFactor)
                            if (f.Value != Core.Tolerance.ToleranceLevel.NoData)
                                p.Site.Tolerance[f.Key] = f.Value.ToString().ToLowerInvariant();
                        p.Site.SoilDepthM = row.Site?.UsableDepthM;
                        p.Site.ChillWeeksBelow12C = row.Site?.WeeksBelow12C;
                        p.Site.ChillHours = row.Site?.ChillHours;
                    }
                    g.Analyses.Add("tolerance");
                }
                catch (Exception ex) { g.Notes.Add("Tolerance not applied: " + ex.Message); }

                try
                {
                    // Reuses the last salinity run when there is one, otherwise tries a default
                    // run; if that gives null, no salinity factor is set.
                    var sal = SalinitySimulationService.LastRun ?? SalinitySimulationService.RunDefaultIfWaterTested();
                    if (sal != null)
                    {
                        int applied = 0;
                        foreach (var p in g.Plants)
                        {
                            var u = sal.UnitOf(p.InstanceId);
                            var yrs = u?.Result?.Median?.Years;
                            if (yrs == null || yrs.Count == 0) continue;
                            // Simulation years start at 1, so year 1 maps to the simulation's
                            // StartYear. Each year's factor is the product of the salt and ion
                            // relative yields, for example 0.9 × 0.8 = 0.72.
                            p.Site.SalinityYieldByYear = yrs.ToDictionary(
                                y => sal.StartYear + y.Year - 1,
                                y => y.RelativeYieldSalt * y.RelativeYieldIon);
                            p.Site.SalinityYieldIsProxy = u.Response?.IsProxy == true;
                            applied++;
                        }
                        // Salinity counts as applied only when at least one plant received a
                        // series.
                        if (applied > 0) g.Analyses.Add("salinity");
                    }
                }
                catch (Exception ex) { g.Notes.Add("Salinity simulation not applied: " + ex.Message); }

                progress?.Report("Water (rainfall against the need)...");
                try
                {
                    // Only the first item of the returned tuple is used.
                    var nys = WaterAnalysisService.ComputeFullYear(Math.Max(0.0, windowStart), 0.75).Item1;
                    // Annual sums, then per plant over the years.
                    var needYear = new Dictionary<int, double>();
                    var rainYear = new Dictionary<int, double>();
                    foreach (var w in nys)
                        foreach (var n in w.PerInstance)
                        {
                            // Need and rain accumulate per instance over all entries. Rain counts
                            // only up to that entry's need, so a surplus in one entry never
                            // offsets a shortfall in another: 150 L of rain against 100 L of need
                            // adds just 100.
                            needYear[n.InstanceId] = (needYear.TryGetValue(n.InstanceId, out var a) ? a : 0) + n.GrossEtcLiters;
                            rainYear[n.InstanceId] = (rainYear.TryGetValue(n.InstanceId, out var b2) ? b2 : 0) + Math.Min(n.GrossEtcLiters, n.EffectiveRainfallLiters);
                        }
                    // Plants with no need entry or zero need get no ratio. For example, 600 L of
                    // counted rain against 800 L of need gives 0.75.
                    foreach (var p in g.Plants)
                        if (needYear.TryGetValue(p.InstanceId, out var need) && need > 0)
                            p.Site.RainfedSupplyRatio = Math.Min(1.5, rainYear[p.InstanceId] / need);
                    g.Analyses.Add("water");
                }
                catch (Exception ex) { g.Notes.Add("No water supply data (rainfed trees get no water factor): " + ex.Message); }

                progress?.Report("Pollination...");
                try
                {
                    // Only receiving plants (Receiver or Both) are considered, and rows classed
                    // NotRated leave coverage unset.
                    foreach (var row in PollinationService.Run(true).Rows.Where(r =>
                             r.Role == Core.Pollination.PollinationRole.Receiver
                          || r.Role == Core.Pollination.PollinationRole.Both))
                    {
                        if (!siteById.TryGetValue(row.Id, out var p) || row.Class == Core.Pollination.CoverageClass.NotRated) continue;
                        p.Site.PollinationCoverage = row.CoverageIndex;
                    }
                    g.Analyses.Add("pollination");
                }
                catch (Exception) { /* no plants / no loaded set -> stays accommodating */ }

                progress?.Report("Competition (crowns and roots at maturity)...");
                try
                {
                    // projected to mid-life, where the crown and the root zone have
                    // reached their full adult size
                    var collisions = PlantCollisionService.Analyze(Math.Max(0.0, windowStart) + 15.0);
                    // Only pairs that collide at the projected year count.
                    foreach (var c in collisions.Where(x => x.CollidesAtSelectedYear))
                    {
                        // above ground what collides is the canopies; below ground, the
                        // roots -- which collide wherever the crowns do, so the floor is
                        // that of the crown overlap, never less
                        double overlap = c.Type == Core.Collision.CollisionType.Foliage
                            ? c.OverlapPercent / 100.0 : 0.25;
                        // Each plant keeps the largest overlap over all its collisions, capped at
                        // 1. A 40% foliage overlap gives 0.4, and a non-foliage collision gives
                        // 0.25 unless a larger value is already set.
                        foreach (var id in new[] { c.InstanceAId, c.InstanceBId })
                            if (siteById.TryGetValue(id, out var p))
                                p.Site.CompetitionOverlap = Math.Min(1.0,
                                    Math.Max(p.Site.CompetitionOverlap ?? 0, overlap));
                    }
                    g.Analyses.Add("collision");
                }
                catch (Exception ex) { g.Notes.Add("Competition not applied: " + ex.Message); }
            }
            finally { s.CurrentAnalysisYearOffset = savedYear; }

            // The other analyses only add a note when they fail, but tolerance also gets one here
            // because its factors cover several inputs.
            if (!g.Analyses.Contains("tolerance"))
                g.Notes.Add("Without the tolerance analysis, soil, climate, light and chilling are not counted.");

            return LastGather = g;
        }

        /// <summary>
        /// Quick forecast of every library plant at the given analysis offset, in the
        /// "typical" scenario (the central one without overrides). Site factors come
        /// from the last gather when there is one. Null when no plant is forecast.
        /// </summary>
        public static ProductionForecast QuickForecast(double analysisYearOffset, int horizon, int? startYear = null,
            double ageShift = 0.0)
        {
            var s = SceneState.Current;
            var lib = s.Library ?? (s.Library = PlantLibraryLoader.Load());
            // When no gather has run, this is null and every plant gets fresh default site
            // factors.
            var siteById = LastGather?.Plants.ToDictionary(p => p.InstanceId);

            var plants = new List<ProductionPlantInput>();
            // Unlike Gather, this keeps every library plant whether or not it has production data.
            // The age is the real age plus ageShift, with no floor at 0.
            foreach (var inst in s.Instances)
            {
                if (s.AreaBoundariesByInstanceId.ContainsKey(inst.Id)) continue;
                if (!lib.Contains(inst.SpeciesId)) continue;
                plants.Add(new ProductionPlantInput
                {
                    InstanceId = inst.Id,
                    Label = WindAnalysisService.CleanLabel(inst.Label),
                    SpeciesId = inst.SpeciesId,
                    ZoneId = s.GetZoneForInstance(inst)?.Id,
                    AgeAtStart = s.RealAgeAt(inst, analysisYearOffset) + ageShift,
                    Site = siteById != null && siteById.TryGetValue(inst.Id, out var p) ? p.Site : new PlantSiteFactors(),
                });
            }

            var data = Data;
            // Copies the project settings with its own start year and horizon, so the stored
            // project data keeps its values, while the plant and scenario lists stay shared. The
            // horizon is at least 1, and an offset of 2.6 puts the start three years after the
            // current year.
            var big = new ProjectProductionData
            {
                StartYear = startYear ?? System.DateTime.Today.Year + (int)Math.Round(analysisYearOffset),
                HorizonYears = Math.Max(1, horizon),
                OnYear = data.OnYear,
                Currency = data.Currency,
                ZoneSystems = data.ZoneSystems,
                ZoneManagementLevels = data.ZoneManagementLevels,
                DefaultManagementLevel = data.DefaultManagementLevel,
                ZoneHarvestMethods = data.ZoneHarvestMethods,
                DefaultHarvestMethod = data.DefaultHarvestMethod,
                Plants = data.Plants,
                Scenarios = data.Scenarios,
            };
            // Picks the first typical-range scenario that has no system override and no cultivar
            // swap; if there is none, it falls back to a bare typical scenario.
            var typical = data.Scenarios.FirstOrDefault(sc =>
                sc.Pick == RangePick.Typ && sc.SystemOverride == null && sc.CultivarSwap.Count == 0)
                ?? new ProductionScenario { Id = "typical", Name = "Typical" };

            var ctx = Context();
            ctx.Project = big;
            var f = ProductionEngine.Run(plants, typical, ctx);
            // Null when no plant received a forecast.
            return f.Plants.Count > 0 ? f : null;
        }

        // ---------------------------------------------------------------
        // Run + exports
        // ---------------------------------------------------------------

        /// <summary>Non-null: the models ran, and their results. See <see cref="ProductionShared.RunAll"/>.</summary>
        public static List<ProductionForecast> RunAll(ProductionGather g)
        {
            // The result is also kept in LastForecasts for later snapshots and exports.
            LastForecasts = ProductionShared.RunAll(g, Data, Context().SpeciesById);
            return LastForecasts;
        }
        public static ForecastRecord Snapshot(ProductionForecast f)
        {
            return ProductionShared.Snapshot(f, Data);
        }
        public static (double OriginX, double OriginY, int Cols, int Rows, double S) Grid(ProductionGather g)
            => ProductionShared.Grid(g);
        public static double MaxTha(ProductionForecast f, ProductionGather g)
            => ProductionShared.MaxTha(f, g);
        public static string ExportYieldMap(ProductionForecast f, ProductionGather g, int yearIndex, string outputDirectory,
            double? fixedMax = null, string reportKey = null)
        {
            return ProductionShared.ExportYieldMap(f, g, yearIndex, outputDirectory, fixedMax, reportKey);
        }
    }
}
