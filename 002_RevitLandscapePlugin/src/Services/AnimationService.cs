/*
 * Turns the current scene state into animation frames. Prepare runs on the calling thread: it
 * reads SceneState.Current, checks the inputs needed for the requested AnimationKind, fills in a
 * default job title and returns a FrameWork delegate. The caller runs that delegate later, passing
 * progress and cancellation. The shadow, pollination, growth and wind-risk cases do their heavy
 * work inside the delegate. The water and maintenance cases build their monthly steps during
 * Prepare, over the tree and building layout that PlantSetup gathers.
 */
using System.Globalization;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Animation;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Maintenance;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Core.Water;
using RevitLandscapePlugin.Core.Wind;
using RevitLandscapePlugin.TestScene;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// Builds animation frames (the pure computation side). The scene capture is supplied by the
/// caller as <see cref="Capture3DHook"/>.
/// </summary>
public static class AnimationService
{
    /// <summary>Growth-animation obstacles - trees stop where these occupy the ground. Left null,
    /// the shade structures and greenhouses are used.</summary>
    public static Func<List<GrowthObstacle>>? ObstaclesHook;

    /// <summary>Captures a 3-D animation; when <c>Capture3DHook</c> is set it is used (the Revit
    /// plugin points it at the active view). Left null there is no 3-D site capture.</summary>
    public static Func<AnimationRequest, IProgress<AnimationProgress>?, CancellationToken, List<AnimationFrame>>? Capture3DHook;

    /// <summary>The synthetic scene's structures, as growth-animation obstacles.</summary>
    public static List<GrowthObstacle> StructureObstacles()
    {
        // Greenhouses come first and shade structures after them, all of kind "building". A null
        // name falls back to a generic label, and each footprint is copied into a new list.
        var runtime = SceneState.Current;
        var obstacles = runtime.Greenhouses.Select(g => new GrowthObstacle
        {
            Name = g.Name ?? "greenhouse", Kind = "building",
            Points = g.Footprint.ToList()
        }).ToList();
        obstacles.AddRange(runtime.ShadeStructures.Select(sh => new GrowthObstacle
        {
            Name = sh.Name ?? "shade structure", Kind = "building",
            Points = sh.Footprint.ToList()
        }));
        return obstacles;
    }

    /// <summary>Validates on the calling thread and returns the work that builds the frames.</summary>
    public static FrameWork Prepare(AnimationRequest request)
    {
        var runtime = SceneState.Current;
        // Loads the plant library once if it is missing. GrowthPlants and PlantSetup call
        // runtime.Library.Contains and Get, so this must run before either of them.
        runtime.Library ??= PlantLibraryLoader.Load();
        var offset = runtime.CurrentAnalysisYearOffset;
        var job = request.Job;
        switch (request.Kind)
        {
            case AnimationKind.ShadowDay:
            {
                var input = ShadowAnalysisService.BuildAnimationInput(offset, request.StepMinutes);
                // ??= keeps a title the caller already set. With the invariant culture a date
                // gives a title such as "Shadows - 21 June".
                job.Title ??= "Shadows - " + request.Date.ToString("d MMMM", CultureInfo.InvariantCulture);
                return (p, c) => ShadowAnimation.DayFrames(input, request.Date, request.StepMinutes, p, c);
            }
            case AnimationKind.ShadowYear:
            {
                // The year view always samples at 15 minutes and ignores request.StepMinutes.
                var input = ShadowAnalysisService.BuildAnimationInput(offset, 15.0);
                job.Title ??= "Direct-sun hours through the year";
                return (p, c) => ShadowAnimation.YearFrames(input, p, c);
            }
            case AnimationKind.ShadowCompare:
            {
                var input = ShadowAnalysisService.BuildAnimationInput(offset, request.StepMinutes);
                job.Title ??= "Shadows at the solstices and equinoxes";
                return (p, c) => ShadowAnimation.CompareFrames(input, request.StepMinutes, p, c);
            }
            case AnimationKind.Pollination:
            {
                // Throws before any frame work starts when the run has no main receiving species,
                // so the caller sees the error on its own thread.
                var run = PollinationService.Run(true);
                var species = PollinationService.MainReceiverSpecies(run)
                    ?? throw new InvalidOperationException("No wind-pollinated receiving tree in the model (Check Wind Pollination first).");
                var climate = WindAnalysisService.Current;
                job.Title ??= "Pollen spread - " + run.Models[species].SpeciesName;
                // A plain assignment rather than ??=, so any hold time the request carried is
                // replaced by zero.
                job.HoldLastSeconds = 0;
                return (p, c) => PollinationAnimation.Frames(run, species, climate,
                    new PollinationAnimation.Options { StepHours = request.PollinationStepHours }, p, c);
            }
            case AnimationKind.Growth:
            case AnimationKind.Collisions:
            {
                var plants = GrowthPlants(offset);
                // For Collisions the hook's list is used, and StructureObstacles is the fallback
                // when the hook is unset or returns null. Growth runs with no obstacles at all.
                var obstacles = request.Kind == AnimationKind.Collisions
                    ? ObstaclesHook?.Invoke() ?? StructureObstacles()
                    : new List<GrowthObstacle>();
                var outlines = runtime.Zones.Where(z => z.HasBoundary)
                    .Select(z => z.Boundary.ToList()).ToList();
                var years = Years(request);
                job.Title ??= request.Kind == AnimationKind.Collisions ? "Collisions over the years" : "Growth over the years";
                var options = new GrowthAnimation.Options { Collisions = request.Kind == AnimationKind.Collisions };
                return (p, c) => GrowthAnimation.Frames(plants, obstacles, outlines, years, options, p, c);
            }
            case AnimationKind.WindRiskAges:
            {
                // Unlike the pollination case, wind risk refuses to start without a wind climate.
                var climate = WindAnalysisService.Current
                    ?? throw new InvalidOperationException("No wind climate yet - open Wind Climate first.");
                var trees = WindAnalysisService.BuildTrees();
                var barriers = WindAnalysisService.BuildBarriers();
                var data = runtime.FieldData;
                var years = Years(request);
                job.Title ??= "Wind risk as the trees grow";
                return (p, c) => WindRiskFrames(trees, barriers, climate, data, years, p, c);
            }
            case AnimationKind.WaterMonths:
            {
                // Only the first item of the returned tuple, the weekly results, is used here.
                var result = WaterAnalysisService.ComputeFullYear(offset, 0.75).Item1;
                var schedule = ClimateService.RequireSchedule();
                var setup = PlantSetup();
                setup.Scale = ColorScales.Water;
                setup.Units = "L/wk";
                setup.LegendTitle = "Water need (average week)";
                setup.ChartTitle = "Rainfall mm";
                var steps = new List<PlantValueStep>();
                for (var m = 1; m <= 12; m++)
                {
                    // Each week is assigned to a month through the climate schedule. A month with
                    // no weeks is skipped, so the animation can have fewer than 12 steps.
                    var weeks = result.Where(w => schedule.GetMonthForWeek(w.WeekIndex) == m).ToList();
                    if (weeks.Count == 0) continue;
                    var step = new PlantValueStep
                    {
                        Stamp = new DateTime(2001, m, 1).ToString("MMMM", CultureInfo.InvariantCulture),
                        ChartValue = weeks.Sum(w => w.RainfallMm)
                    };
                    // Each tree's value is its average applied water per week across the month's
                    // weeks, while the chart shows the month's summed rainfall.
                    foreach (var byTree in weeks.SelectMany(w => w.PerInstance).GroupBy(r => r.InstanceId))
                        step.Values[byTree.Key] = byTree.Average(r => r.AppliedWaterLiters);
                    // The site total is averaged per week and divided by 1000 to give m3. An
                    // average of 4,250 L shows as "4.3 m3".
                    step.Note = $"Site total {weeks.Average(w => w.SiteTotalAppliedWaterLiters) / 1000:0.#} m3 per week";
                    steps.Add(step);
                }
                job.Title ??= "Water need by month";
                return (p, c) => PlantValueAnimation.Frames(setup, steps);
            }
            default:
            {
                var run = MaintenanceWorkloadService.Analyze();
                var setup = PlantSetup();
                setup.Scale = ColorScales.Heat;
                setup.Units = "h";
                setup.LegendTitle = "Labour hours this month";
                setup.ChartTitle = "Site hours";
                var steps = new List<PlantValueStep>();
                for (var m = 1; m <= 12; m++)
                {
                    // Unlike the water case, every month yields a step even when it has no
                    // operations. The chart then reads MonthlyTotalHours at index m - 1.
                    var month = run.Operations.Where(o => o.Month == m).ToList();
                    var step = new PlantValueStep
                    {
                        Stamp = new DateTime(2001, m, 1).ToString("MMMM", CultureInfo.InvariantCulture),
                        ChartValue = run.MonthlyTotalHours[m - 1]
                    };
                    foreach (var byTree in month.GroupBy(o => o.InstanceId)) step.Values[byTree.Key] = byTree.Sum(o => o.Hours);
                    // Ranks operation names by their summed hours in the month and keeps the top
                    // three for the note.
                    var top = month.GroupBy(o => o.OperationName)
                        .OrderByDescending(g => g.Sum(o => o.Hours)).Take(3).Select(g => g.Key);
                    step.Note = month.Count == 0 ? "No task this month." : $"{run.MonthlyTotalHours[m - 1]:0} h - {string.Join(", ", top)}";
                    steps.Add(step);
                }
                job.Title ??= "Maintenance calendar";
                // The steps are already built above, so this delegate ignores its progress and
                // cancellation arguments.
                return (p, c) => PlantValueAnimation.Frames(setup, steps);
            }
        }
    }

    /// <summary>
    /// The deferred frame computation that Prepare returns. It takes an optional progress sink and
    /// a cancellation token.
    /// </summary>
    public delegate List<AnimationFrame> FrameWork(IProgress<AnimationProgress>? progress, CancellationToken cancel);

    /// <summary>The year range as evenly spaced animation steps.</summary>
    public static List<double> Years(AnimationRequest r)
    {
        var list = new List<double>();
        // The step is at least one year. The 1e-6 margin stops floating-point drift from dropping
        // YearTo. From 0 to 10 with step 2.5 gives 0, 2.5, 5, 7.5, 10. A step of 0.5 is raised to
        // 1. If YearFrom is above YearTo the list is empty.
        var step = Math.Max(1.0, r.YearStep);
        for (var y = r.YearFrom; y <= r.YearTo + 1e-6; y += step) list.Add(y);
        return list;
    }

    private static List<GrowthPlant> GrowthPlants(double offset)
    {
        var runtime = SceneState.Current;
        // Keeps instances whose species is in the library and that are not keys of
        // AreaBoundariesByInstanceId. AgeAtStart may be negative here, because no age filter is
        // applied.
        return runtime.Instances
            .Where(i => runtime.Library.Contains(i.SpeciesId) && !runtime.AreaBoundariesByInstanceId.ContainsKey(i.Id))
            .Select(i => new GrowthPlant
            {
                Id = i.Id, Label = WindAnalysisService.CleanLabel(i.Label),
                X = i.XMeters, Y = i.YMeters, Species = runtime.Library.Get(i.SpeciesId), AgeAtStart = i.AgeAt(offset)
            }).ToList();
    }

    /// <summary>Trees, buildings and the site boundary for the value-maps animations.</summary>
    private static PlantValueAnimation.Setup PlantSetup()
    {
        var runtime = SceneState.Current;
        var offset = runtime.CurrentAnalysisYearOffset;
        var setup = new PlantValueAnimation.Setup
        {
            SiteOutlines = runtime.Zones.Where(z => z.HasBoundary).Select(z => z.Boundary.ToList()).ToList()
        };
        foreach (var inst in runtime.Instances.Where(i => runtime.Library.Contains(i.SpeciesId) && !runtime.AreaBoundariesByInstanceId.ContainsKey(i.Id)))
        {
            // Instances with a negative age at the analysis offset are left out of the value maps.
            var age = inst.AgeAt(offset);
            if (age < 0) continue;
            var state = GrowthModel.Compute(runtime.Library.Get(inst.SpeciesId), age);
            // The drawn radius is half the foliage width with a 0.4 m floor. A width of 0.6 m
            // gives 0.3 m, which is raised to 0.4 m.
            setup.Plants.Add((inst.Id, inst.XMeters, inst.YMeters, Math.Max(0.4, state.FoliageWidthM / 2.0)));
        }
        // Only greenhouse footprints are drawn as buildings; shade structures are not added here.
        setup.Buildings = runtime.Greenhouses.Select(g => g.Footprint.ToList()).ToList();
        return setup;
    }

    private static List<AnimationFrame> WindRiskFrames(List<WindTree> baseTrees, List<WindBarrier> barriers,
        WindClimate climate, ProjectFieldData? data, List<double> years, IProgress<AnimationProgress>? progress, CancellationToken cancel)
    {
        // The legend has one entry for each WindRiskClass value, coloured by that class's hex
        // colour. The chart uses the Red class colour.
        var setup = new PlantValueAnimation.Setup
        {
            Plants = baseTrees.Select(t => (t.Id, t.X, t.Y, Math.Max(0.4, t.CrownWidth / 2.0))).ToList(),
            LegendTitle = "Wind risk",
            Legend = Enum.GetValues(typeof(WindRiskClass)).Cast<WindRiskClass>()
                .Select(c => new SceneLegendItem(Rgb.Hex(WindRiskClasses.Hex(c)), WindRiskClasses.Label(c))).ToList(),
            ChartTitle = "Trees at risk",
            ChartColor = Rgb.Hex(WindRiskClasses.Hex(WindRiskClass.Red))
        };
        var steps = new List<PlantValueStep>();
        for (var i = 0; i < years.Count; i++)
        {
            // Cancellation is checked once per year, before that year's analysis.
            cancel.ThrowIfCancellationRequested();
            // Each year builds fresh WindTree copies at the shifted age, so the base trees are
            // never changed. A tree aged -3 at year offset 2 stays out, because its shifted age is
            // -1.
            var trees = baseTrees.Where(t => t.AgeYears + years[i] >= 0).Select(t =>
            {
                var tree = new WindTree { Id = t.Id, Label = t.Label, X = t.X, Y = t.Y,
                    AgeYears = t.AgeYears + years[i], Species = t.Species, Soil = t.Soil,
                    State = GrowthModel.Compute(t.Species, t.AgeYears + years[i]) };
                // Field data is applied to each copy after its growth state is computed.
                WindAnalysisService.ApplyFieldData(tree, data);
                return tree;
            }).ToList();
            // Each year's trees get their own analysis against the same barriers and climate.
            var result = WindRiskAnalyzer.Analyze(trees, barriers, climate);
            var step = new PlantValueStep { Stamp = "Year " + years[i].ToString("0", CultureInfo.InvariantCulture) };
            foreach (var row in result.Rows) step.Colors[row.Id] = Rgb.Hex(WindRiskClasses.Hex(row.Class));
            // The radius follows each year's crown width, so trees visibly grow from frame to
            // frame.
            foreach (var tree in trees) step.Radius[tree.Id] = Math.Max(0.4, tree.CrownWidth / 2.0);
            // Relies on enum order: Orange and every class after it count as at risk.
            var atRisk = result.Rows.Count(r => r.Class >= WindRiskClass.Orange);
            step.ChartValue = atRisk;
            step.Note = $"{atRisk} of {result.Rows.Count} trees at risk or likely damaged.";
            steps.Add(step);
            // Reports progress after each year, for example 3 of 10 once the third year is done.
            progress?.Report(new AnimationProgress("Computing", i + 1, years.Count));
        }
        // Frames are built only after every year's step has been computed.
        return PlantValueAnimation.Frames(setup, steps);
    }
}
