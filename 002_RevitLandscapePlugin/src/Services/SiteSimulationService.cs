/*
 * Runs eight site analyses on the current scene and turns each result into a SimRun holding report
 * lines, a plan map, CSV text, animation frames and, for some analyses, an Apply action that
 * writes back to the model or to the field data. Run loads the plant library when it is missing,
 * collects plants through Plants, then hands off to one private method per SimKind. Those methods
 * read their inputs from SceneState.Current and its SimulationInputs, call the matching core
 * analysis, and draw through Base, Drawn and Layer. Base and Drawn use the same crown-size test,
 * so crowns can be paired with plants by their position in the list. The parsed EPW is cached in
 * two static fields keyed by file path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Animation;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Pollination;
using RevitLandscapePlugin.Core.Simulations;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Core.Water;
using RevitLandscapePlugin.Core.Wind;
using RevitLandscapePlugin.TestScene;

namespace RevitLandscapePlugin.Services;

/// <summary>The shared simulation module: eight analyses over the plants,
/// the site model, the wind/shade fields and the EPW. Each run returns an
/// animated <see cref="SimRun"/>.</summary>
public static class SiteSimulationService
{
    /// <summary>
    /// Cached EPW rows, valid only for the file path held in _weatherPath. Both fields are set
    /// together in Weather.
    /// </summary>
    private static List<WeatherHour>? _weather;
    private static string? _weatherPath;

    /// <summary>
    /// Display name for each analysis. The discard arm covers Yield and any other SimKind value,
    /// which matches the default branch in Run.
    /// </summary>
    public static string Label(SimKind k) => k switch
    {
        SimKind.Allergy => "S1 Pollen allergy exposure",
        SimKind.Sightlines => "S2 Sightlines over time",
        SimKind.Benefits => "S3 Ecosystem benefits",
        SimKind.Frost => "S4 Frost pockets (qualitative)",
        SimKind.HeatComfort => "S5 Heat comfort, UTCI (simplified)",
        SimKind.Litter => "S6 Leaf and fruit litter",
        SimKind.Fire => "S7 Fire risk near buildings",
        _ => "S8 Yield forecast (opens Production)",
    };

    /// <summary>
    /// Read from SceneState.Current on each access, so every analysis sees the scene that is
    /// current at the time of the call rather than a copy taken earlier.
    /// </summary>
    private static SimulationInputs Inputs => SceneState.Current.SimulationInputs;

    /// <summary>The current plants, with the pruning actions and the
    /// per-instance measurements of the tree follow-up applied to the age
    /// model.</summary>
    public static List<SimPlant> Plants()
    {
        // The analysis year offset is read once, so every plant in the list is aged to the same
        // point in time.
        var runtime = SceneState.Current;
        double year = runtime.CurrentAnalysisYearOffset;
        var list = new List<SimPlant>();
        foreach (var i in runtime.Instances)
        {
            // Instances that carry an area boundary are left out, as are instances whose species
            // is not in the library, because those have no growth model.
            if (runtime.AreaBoundariesByInstanceId.ContainsKey(i.Id))
                continue;
            if (!runtime.Library.Contains(i.SpeciesId))
                continue;
            // FieldData may be null. In that case both measured and pruning fall back to "none",
            // and the plant gets no Adjust delegate.
            var measured = runtime.FieldData?.MeasuredOf(i.Id);
            var pruning = runtime.FieldData?.PruningOf(i.Id)
                ?? new List<PruningAction>();
            // Adjust stays null unless the tree has a measurement or at least one pruning action.
            // When it is set, the delegate runs TreeOverrides.Apply on each growth state and keeps
            // only the state part of its tuple.
            list.Add(new SimPlant
            {
                Id = i.Id,
                Label = WindAnalysisService.CleanLabel(i.Label),
                X = i.XMeters, Y = i.YMeters, Z = i.ZMeters,
                Species = runtime.Library.Get(i.SpeciesId),
                AgeYears = i.AgeAt(year),
                Adjust = measured == null && pruning.Count == 0
                    ? null
                    : (Func<GrowthState, GrowthState>)(s =>
                        TreeOverrides.Apply(s, measured, pruning).state)
            });
        }
        return list;
    }

    /// <summary>The parsed EPW of the current file, cached.</summary>
    public static List<WeatherHour> Weather()
    {
        // A missing, empty or nonexistent path gives a fresh empty list and leaves the cache as it
        // is. Callers treat an empty list as "no EPW".
        string? path = Inputs.EpwPath;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return new List<WeatherHour>();
        // The file is parsed again only when the path differs from the cached one. Changes to the
        // file at the same path are not read while the path stays the same.
        if (_weatherPath != path)
        {
            _weather = WeatherHour.ParseEpw(File.ReadAllText(path));
            _weatherPath = path;
        }
        return _weather!;
    }

    /// <summary>Barriers for the cold-air drainage: hedges and hedge rows
    /// along their lines, greenhouses and buildings along their closed
    /// outlines.</summary>
    public static List<ColdAirBarrier> ColdBarriers()
    {
        var runtime = SceneState.Current;
        // Drawn hedges become two-point barriers with a fixed porosity of 0.3 and their drawn
        // height.
        var list = runtime.Hedges.Select(h => new ColdAirBarrier
        {
            Name = h.Label, HeightM = h.HeightMeters, Porosity = 0.3,
            Path = { new PointXY(h.X0Meters, h.Y0Meters), new PointXY(h.X1Meters, h.Y1Meters) }
        }).ToList();
        foreach (var hr in runtime.HedgeRows)
        {
            if (!runtime.Library.Contains(hr.SpeciesId)) continue;
            var sp = runtime.Library.Get(hr.SpeciesId);
            // A hedge row takes its age from the first instance linked to its HedgeId, aged to the
            // analysis year. If no instance is linked, it uses the row's age at planting.
            var inst = runtime.Instances.FirstOrDefault(i => i.HedgeId == hr.HedgeId);
            var st = GrowthModel.Compute(sp, inst?.AgeAt(runtime.CurrentAnalysisYearOffset)
                                             ?? hr.AgeAtPlantingYears);
            // The row's porosity comes from the wind analyzer's resolved values for its species
            // and growth state. Its height is the larger of trunk and foliage height.
            var res = WindRiskAnalyzer.Resolve(sp, st);
            list.Add(new ColdAirBarrier
            {
                Name = hr.Name, HeightM = Math.Max(st.TrunkHeightM, st.FoliageHeightM),
                Porosity = res.Porosity, Path = hr.Path.ToList()
            });
        }
        // Greenhouses are solid barriers. A height of zero or less becomes 3 m. The footprint is
        // closed by appending its first point again, which requires at least one footprint point.
        foreach (var g in runtime.Greenhouses)
            list.Add(new ColdAirBarrier
            {
                Name = g.Name, HeightM = g.HeightMeters > 0 ? g.HeightMeters : 3.0,
                Porosity = 0,
                Path = g.Footprint.Concat(new[] { g.Footprint[0] }).ToList()
            });
        // Buildings are also solid and are at least 2.5 m high. Their polygon is closed the same
        // way as greenhouse footprints.
        foreach (var b in Inputs.Buildings())
            list.Add(new ColdAirBarrier
            {
                Name = b.Name, HeightM = Math.Max(2.5, b.HeightM), Porosity = 0,
                Path = b.Polygon.Concat(new[] { b.Polygon[0] }).ToList()
            });
        return list;
    }

    /// <summary>Declared enclosures: buildings then greenhouses. Both feed
    /// the benefits and fire analyses.</summary>
    public static List<SimZone> AllBuildings()
    {
        // Greenhouse ids get a "gh" prefix so they do not collide with building ids. Their Type is
        // set to "building" so Base draws them in the building layer.
        var runtime = SceneState.Current;
        return Inputs.Buildings()
            .Concat(runtime.Greenhouses.Select(g => new SimZone
            {
                Id = "gh" + g.Id, Name = g.Name ?? "greenhouse", Type = "building",
                HeightM = g.HeightMeters, Polygon = g.Footprint.ToList()
            })).ToList();
    }

    public static SimRun Run(SimKind kind, SimOptions o)
    {
        var runtime = SceneState.Current;
        // The library has to be loaded before Plants runs, because Plants calls Library.Contains
        // and Library.Get on every instance.
        runtime.Library ??= PlantLibraryLoader.Load();
        var plants = Plants();
        // Every analysis needs at least one plant, so an empty model stops here with a message for
        // the user.
        if (plants.Count == 0)
            throw new InvalidOperationException("No plants in the model.");
        switch (kind)
        {
            case SimKind.Allergy: return Allergy(plants, o);
            case SimKind.Sightlines: return Sight(plants, o);
            case SimKind.Benefits: return Benefits(plants, o);
            case SimKind.Frost: return Frost(plants, o);
            case SimKind.HeatComfort: return Comfort(plants, o);
            case SimKind.Litter: return Litter(plants);
            case SimKind.Fire: return Fire(plants, o);
            // The default branch serves Yield and any kind that is not listed above.
            default: return Yield(plants, o);
        }
    }

    // ------------------------------------------------ shared presentation

    private static Core.Animation.PlanScene Base(IReadOnlyList<SimPlant> plants, double year = 0,
                                  IEnumerable<SimZone>? zones = null)
    {
        var scene = new Core.Animation.PlanScene();
        // A null zones argument counts as no zones. The list is materialised because it is read
        // twice: once for the bounds and once for drawing.
        var zs = (zones ?? Enumerable.Empty<SimZone>()).ToList();
        // Bounds cover each plant's crown at the given year offset, with a radius of at least 0.5,
        // plus every zone vertex with radius 0.
        scene.FitBounds(plants.Select(p => (p.X, p.Y,
                Math.Max(0.5, p.StateAt(p.AgeYears + year).FoliageWidthM / 2)))
            .Concat(zs.SelectMany(z => z.Polygon.Select(q => (q.X, q.Y, 0.0)))), 4);
        // Outlines of scene zones that have a boundary are drawn on every map, independent of the
        // zones argument.
        scene.SiteOutlines = SceneState.Current.Zones.Where(z => z.HasBoundary)
            .Select(z => z.Boundary.ToList()).ToList();
        foreach (var z in zs)
        {
            // Zones typed "building" go to the building layer. All other zones, such as receptors,
            // are drawn as dashed, unfilled purple outlines.
            if (z.Type == "building")
                scene.Buildings.Add(z.Polygon);
            else
                scene.Shapes.Add(new SceneShape
                {
                    Points = z.Polygon, Fill = null,
                    Stroke = new Rgb(106, 27, 154), StrokeWidth = 2.5, Dashed = true
                });
        }
        foreach (var p in plants)
        {
            // Crowns with a radius of 0.05 or less, for example plants not yet grown at that year,
            // are skipped. Drawn must keep exactly this test so its order matches scene.Crowns.
            double r = p.StateAt(p.AgeYears + year).FoliageWidthM / 2;
            if (r > 0.05)
                scene.Crowns.Add(new SceneCrown { X = p.X, Y = p.Y, Radius = r,
                    Fill = new Rgb(170, 200, 160), FillAlpha = 0.6 });
        }
        return scene;
    }

    /// <summary>The plants that <see cref="Base"/> draws a crown for at the
    /// given year, in the order of the scene's crowns.</summary>
    private static IEnumerable<SimPlant> Drawn(IReadOnlyList<SimPlant> plants, double year = 0)
        => plants.Where(p => p.StateAt(p.AgeYears + year).FoliageWidthM / 2 > 0.05);

    /// <summary>
    /// Copies the grid's origin, cell size and dimensions into a GridLayer, so the values array
    /// must be sized Rows by Cols.
    /// </summary>
    private static GridLayer Layer(SimGrid g, double[,] values,
                                   IReadOnlyList<Rgb> scale, double min, double max,
                                   string units) => new()
    {
        OriginX = g.OriginX, OriginY = g.OriginY, Cell = g.Cell,
        Rows = g.Rows, Cols = g.Cols, Values = values,
        Scale = scale, Min = min, Max = max, Units = units
    };

    /// <summary>
    /// Writes one CSV line per row. Doubles use the invariant culture with up to three decimals, so
    /// 3.14159 becomes 3.142 and 2.0 becomes 2. Every other value goes through ToString and Q.
    /// </summary>
    private static string Csv(IEnumerable<IEnumerable<object>> rows)
    {
        var sb = new StringBuilder();
        foreach (var r in rows)
            sb.AppendLine(string.Join(",", r.Select(v => v is double d
                ? d.ToString("0.###", CultureInfo.InvariantCulture) : Q(v?.ToString()))));
        return sb.ToString();
    }

    /// <summary>
    /// Null and empty values become an empty field. A value containing a comma, a quote or a
    /// newline is wrapped in quotes with inner quotes doubled, so a"b becomes "a""b".
    /// </summary>
    private static string Q(string? s)
        => string.IsNullOrEmpty(s) ? string.Empty
            : s.IndexOfAny(new[] { ',', '"', '\n' }) < 0 ? s
            : "\"" + s.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Month names come from the invariant culture, so reports do not depend on the machine's
    /// locale. The month must be 1 to 13.
    /// </summary>
    private static string MonthName(int m)
        => CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(m);

    // ----------------------------------------------------- S1 allergy

    private static SimRun Allergy(List<SimPlant> plants, SimOptions o)
    {
        // Receptors are required because exposure is reported per receptor zone. Without any, the
        // run stops with a hint on how to create them.
        var receptors = Inputs.Receptors();
        if (receptors.Count == 0)
            throw new InvalidOperationException(
                "Draw at least one receptor zone (playground, terrace, window, entrance) first, or auto-tag Rooms / Areas.");
        var climate = WindAnalysisService.Current;
        // Months chosen in the options take priority. Otherwise the configured allergy months are
        // used, and an empty list is labelled "year" in the legend.
        var months = o.Months.Count > 0 ? o.Months : Inputs.AllergyMonths;
        var result = AllergyExposure.Run(plants, receptors, climate, months, 3);

        var run = new SimRun { Kind = SimKind.Allergy, Meta = result.Meta,
            MapTitle = "Pollen allergy exposure" };
        var library = SceneState.Current.Library.Species.Values.ToList();
        var swaps = new List<SwapSuggestion>();
        // For each receptor the report gives the peak month and up to three top emitters, followed
        // by its suggested swaps. A plant can appear in the swaps of several receptors.
        foreach (var r in result.Receptors)
        {
            run.Lines.Add($"{r.Zone.Name} ({r.Zone.Type}): peak {r.Peak:0.00} in " +
                          $"{MonthName(r.PeakMonth)}; top emitters " +
                          string.Join(", ", r.TopEmitters.Take(3).Select(e => $"{e.Label} {e.Exposure:0.00}")));
            foreach (var s in AllergyExposure.SuggestSwaps(plants, r.Zone, climate,
                         library, months, 3))
            {
                swaps.Add(s);
                run.Lines.Add($"   swap {s.Label} -> {s.To.CommonName} ({s.Why}): " +
                              $"{s.ExposureBefore:0.00} -> {s.ExposureAfter:0.00}");
            }
        }
        // Exposure is zero at every receptor when no plant has an allergy rating or none blooms in
        // the chosen months. The user is told both possible causes.
        if (receptors.Count > 0 && result.Receptors.All(r => r.Peak <= 0))
            run.Lines.Add("No exposure: no plant has an allergy rating in the library, or none blooms in the period.");

        var scene = Base(plants, zones: receptors);
        // The colour range has an upper bound of at least 0.5, so a nearly empty raster is not
        // stretched to full heat.
        scene.Grid = Layer(result.Grid, result.Raster, ColorScales.Heat, 0,
            Math.Max(0.5, MaxOf(result.Raster)), string.Empty);
        scene.LegendTitle = "Exposure index (" + (months.Count == 0 ? "year"
            : string.Join(",", months.Select(MonthName))) + ")";
        // Crowns carry no plant id, so emitting plants are matched to crowns by exact X and Y.
        // Every emission key must be an id in plants, otherwise First throws.
        foreach (var c in scene.Crowns.Where(c => result.Emission.Any(kv =>
                     plants.First(p => p.Id == kv.Key).X == c.X
                     && plants.First(p => p.Id == kv.Key).Y == c.Y)))
        {
            c.Fill = Rgb.Hex("#c5221f");
            c.FillAlpha = 0.5;
        }
        scene.Legend.Add(new SceneLegendItem(Rgb.Hex("#c5221f"), "Emitter in the period"));
        run.Map = scene;

        // CSV header is Receptor, Type and the twelve month names, followed by one row per
        // receptor with its twelve monthly values.
        run.Csv = Csv(new[] { new[] { (object)"Receptor", "Type" }
                .Concat(Enumerable.Range(1, 12).Select(m => (object)MonthName(m))) }
            .Concat(result.Receptors.Select(r => new[] { (object)r.Zone.Name, r.Zone.Type }
                .Concat(r.ByMonth.Select(v => (object)v)))));
        // The frames are built only when requested. Each one reruns the analysis for a single
        // month.
        run.Frames = () => Enumerable.Range(1, 12).Select(m =>
        {
            var r1 = AllergyExposure.Run(plants, receptors, climate, new[] { m }, 3);
            var f = Base(plants, zones: receptors);
            f.Grid = Layer(r1.Grid, r1.Raster, ColorScales.Heat, 0,
                Math.Max(0.5, MaxOf(result.Raster)), string.Empty);
            f.LegendTitle = "Pollen exposure index";
            // A fixed date in month m is used only to format the full month name.
            return new AnimationFrame { Stamp = new DateTime(2001, m, 1).ToString("MMMM", CultureInfo.InvariantCulture), Scene = f };
        }).ToList();

        if (swaps.Count > 0)
        {
            run.ApplyLabel = $"Apply the {swaps.Count} swap(s)";
            // Swaps are grouped by target species so each species change is one host call.
            // Distinct removes plants listed under more than one receptor. The callbacks passed in
            // do nothing.
            run.Apply = () =>
            {
                foreach (var g in swaps.GroupBy(s => s.To.Id))
                    WelroViaHost.Current.ChangeSpecies(g.Select(s => s.PlantId).Distinct().ToList(),
                        g.First().To, (_, _) => { }, _ => { });
            };
        }
        return run;
    }

    private static double MaxOf(double[,] a)
    {
        // Starts at 0 and skips NaN cells, so a raster with no positive value gives 0.
        double m = 0;
        foreach (double v in a)
            if (!double.IsNaN(v) && v > m) m = v;
        return m;
    }

    // -------------------------------------------- S2 sightlines over time

    private static SimRun Sight(List<SimPlant> plants, SimOptions o)
    {
        var sights = Inputs.SightObjects();
        if (sights.Count == 0)
            throw new InvalidOperationException(
                "Draw a sight line, a camera cone or a junction triangle first.");
        var years = o.Years();
        // Every sight object is evaluated for each year in the options.
        var results = Sightlines.Run(plants, sights, years);

        var run = new SimRun { Kind = SimKind.Sightlines,
            Meta = new SimulationMeta { Name = "Sightlines over time", Mode = "simplified", Confidence = "medium" },
            MapTitle = "Sightlines" };
        // Crown lift per plant id, to be written back later by RecordLifts.
        var lifts = new Dictionary<int, double>();
        foreach (var r in results)
        {
            run.Lines.Add(r.Describe());
            foreach (var b in r.FirstBlockers)
            {
                run.Lines.Add($"   {b.Label}: {Sightlines.LiftText(b)}");
                // For each first blocker, this is the largest lift required in any blocked year of
                // this sight line, or 0 if none is given. Across sight lines the largest value is
                // kept. For example, 0.8 m and 1.2 m on one line and 1.5 m on another give 1.5 m.
                double lift = r.Years.Where(y => y.Blocked).SelectMany(y => y.Blockers)
                    .Where(x => x.PlantId == b.PlantId && x.LiftNeededM != null)
                    .Select(x => x.LiftNeededM!.Value).DefaultIfEmpty(0).Max();
                if (b.LiftNeededM != null && lift > 0)
                    lifts[b.PlantId] = Math.Max(lifts.TryGetValue(b.PlantId, out var prev)
                        ? prev : 0, lift);
            }
        }
        run.Meta.Notes.Add("Crowns are the age model's cylinders (lowest branch to top); a cone counts as blocked when more than 10 % of its rays are hidden.");

        // Builds the map for one year offset. It is used for the static map and for every
        // animation frame.
        Func<double, Core.Animation.PlanScene> frame = year =>
        {
            var scene = Base(plants, year);
            // Only plants that block a line in this exact year are tinted. Matching by equality
            // works because the years come from the same list passed to Sightlines.Run.
            var blockedIds = new HashSet<int>(results.SelectMany(r =>
                r.Years.Where(y => y.Year == year && y.Blocked)
                 .SelectMany(y => y.Blockers.Select(b => b.PlantId))));
            // crowns of plants that block a line are tinted
            foreach (var (p, c) in Drawn(plants, year).Zip(scene.Crowns, (p, c) => (p, c)))
                if (blockedIds.Contains(p.Id))
                {
                    c.Fill = Rgb.Hex("#c5221f");
                    c.FillAlpha = 0.7;
                }
            foreach (var r in results)
            {
                // A line with no result for this year is drawn as clear. At most 40 rays are drawn
                // per sight object.
                bool blocked = r.Years.FirstOrDefault(y => y.Year == year)?.Blocked == true;
                var stroke = blocked ? Rgb.Hex("#c5221f") : Rgb.Hex("#1e6fd9");
                foreach (var ((ox, oy, oh), (tx, ty, th)) in Sightlines.Rays(r.Sight).Take(40))
                    scene.Shapes.Add(new SceneShape
                    {
                        Points = { new PointXY(ox, oy), new PointXY(tx, ty) },
                        Closed = false, Stroke = stroke, StrokeWidth = 1.5
                    });
            }
            scene.Legend.Add(new SceneLegendItem(Rgb.Hex("#1e6fd9"), "View clear"));
            scene.Legend.Add(new SceneLegendItem(Rgb.Hex("#c5221f"), "View blocked / blocking plant"));
            scene.SideListTitle = "First year blocked";
            // Lines first blocked at or before the frame's year show that year. All others read
            // "clear".
            scene.SideList = results.Select(r => r.FirstBlockedYear is double fb && fb <= year
                ? $"Year {r.FirstBlockedYear:0} - {r.Sight.Name}" : r.Sight.Name + ": clear").ToList();
            return scene;
        };
        // The static map shows the last simulated year, so o.Years must not be empty.
        run.Map = frame(years.Last());
        run.Csv = Csv(new[] { new object[] { "Sight", "Year", "Blocked", "Hidden share", "Blockers" } }
            .Concat(results.SelectMany(r => r.Years.Select(y => new object[]
            {
                r.Sight.Name, y.Year, y.Blocked ? "yes" : "no", y.HiddenShare,
                string.Join("; ", y.Blockers.Select(b => b.Label + " " + Sightlines.LiftText(b)))
            }))));
        run.Frames = () => years.Select(y => new AnimationFrame
            { Stamp = "Year " + y.ToString("0", CultureInfo.InvariantCulture), Scene = frame(y) }).ToList();
        // The Apply action is offered only when at least one blocking tree has a positive lift.
        if (lifts.Count > 0)
        {
            run.ApplyLabel = $"Record the crown lifts ({lifts.Count} trees) as pruning tasks";
            run.Apply = () => SiteSimulationService.RecordLifts(lifts, "sightline");
        }
        return run;
    }

    /// <summary>Writes crown lifts as a pruning action per tree plus a
    /// care task due in two weeks (the S2 "create pruning task" action).</summary>
    public static void RecordLifts(Dictionary<int, double> lifts, string why)
    {
        var runtime = SceneState.Current;
        // All actions and the task are due two weeks from today and formatted as ISO dates.
        string date = DateTime.Today.AddDays(14).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var hours = new Dictionary<string, double>();
        foreach (var kv in lifts)
        {
            var inst = runtime.Instances.FirstOrDefault(i => i.Id == kv.Key);
            // Ids with no instance or with an unknown species are skipped. The care task below
            // still lists every key of lifts in InstanceIds, while HoursPerTree holds only the
            // trees handled here.
            if (inst == null || !runtime.Library.Contains(inst.SpeciesId)) continue;
            var sp = runtime.Library.Get(inst.SpeciesId);
            var st = GrowthModel.Compute(sp, inst.AgeAt(runtime.CurrentAnalysisYearOffset));
            // Crew hours are half of the pruning-hours estimate for the tree's current growth
            // state. The lift is stored rounded to 0.1 m.
            double h = TreeOverrides.PruningHours(sp, st).hours;
            hours[kv.Key.ToString(CultureInfo.InvariantCulture)] = h * 0.5;
            // GetOrAdd creates the tree's field record when it does not exist yet. One pruning
            // action is appended per call, so running Apply twice records the lift twice.
            runtime.FieldData.GetOrAdd(kv.Key).Pruning.Add(new PruningAction
            {
                Date = date, CrownLiftM = Math.Round(kv.Value, 1), CrewHours = h * 0.5,
                Note = "crown lift for " + why
            });
        }
        // A single care task groups every tree lifted in this call, with hours keyed by the
        // invariant string form of each id.
        runtime.FieldData.CareTasks.Add(new CareTask
        {
            Name = "Crown lift (" + why + ")", Category = "pruning", Date = date,
            InstanceIds = lifts.Keys.ToList(), HoursPerTree = hours,
            Source = why + " simulation"
        });
    }

    // -------------------------------------------------- S3 benefits

    private static SimRun Benefits(List<SimPlant> plants, SimOptions o)
    {
        var years = o.Years();
        var rain = new List<double>();
        try
        {
            // Weeks with 0.1 mm of rain or less are left out. If the schedule cannot be obtained,
            // the exception is swallowed and rain stays empty.
            var water = ClimateService.RequireSchedule();
            for (int w = 1; w <= 52; w++)
            {
                double mm = water.GetWeeklyRainfallMm(w);
                if (mm > 0.1) rain.Add(mm);
            }
        }
        catch (Exception) { /* no climate data: rain skipped */ }

        var result = EcosystemBenefits.Run(plants, years, rain);
        // An empty rain list means interception was not computed, and the note tells the user why.
        if (rain.Count == 0)
            result.Meta.Notes.Add("No climate data (Setup > Climate Data): rain interception not computed.");
        var run = new SimRun { Kind = SimKind.Benefits, Meta = result.Meta,
            MapTitle = "CO2 stored per tree", Csv = result.Csv() };
        // Reports the first, middle and last year. For years 0, 5, 10 and 15 the middle index is
        // 2, giving 0, 10 and 15. Distinct drops repeats when fewer than three years are given.
        // Kilograms and litres are divided by 1000 to give tonnes and cubic metres.
        foreach (double y in new[] { years.First(), years[years.Count / 2], years.Last() }.Distinct())
            run.Lines.Add($"Year {y:0}: CO2 stored {result.SiteCo2Kg(y) / 1000:0.0} t, " +
                          $"rain intercepted {result.SiteInterceptedLiters(y) / 1000:0.0} m3 per year");

        // S3: shade on buildings (kWh savings need building data; shade
        // hours and shaded area are reported)
        var zones = AllBuildings();
        // Shade is computed for June, July and August only when buildings or greenhouses exist,
        // using crowns built for the current analysis year.
        if (zones.Count > 0)
        {
            var input = ShadowAnalysisService.BuildAnimationInput(
                SceneState.Current.CurrentAnalysisYearOffset, 30);
            foreach (var b in EcosystemBenefits.ShadeOnBuildings(zones, input.Crowns,
                         input.Site, new[] { 6, 7, 8 }))
                run.Lines.Add($"{b.Building.Name}: tree shade {b.WallShadeHoursPerDay:0.0} h/day on the walls, " +
                              $"{b.RoofShadeHoursPerDay:0.0} h/day on the roof (June-August); roof shaded at 15:00: {b.RoofShadedAreaM2At15:0} m2");
            result.Meta.Notes.Add("Shade on buildings: shade hours and shaded area only - kWh savings need building data (v2).");
        }

        // Marker radii here come from each plant's current state, with a floor of 0.4. Each step
        // below overrides them per year.
        var setup = new PlantValueAnimation.Setup
        {
            Plants = plants.Select(p => (p.Id, p.X, p.Y,
                Math.Max(0.4, p.State.FoliageWidthM / 2))).ToList(),
            Scale = ColorScales.Heat, Units = "kg CO2",
            LegendTitle = "CO2 stored per tree", ChartTitle = "Site CO2 (t)",
            ChartBars = false, ChartColor = new Rgb(46, 125, 50),
            Buildings = zones.Select(b => b.Polygon).ToList()
        };
        // Each year's values include only trees with a CO2 entry for that year. Radii include only
        // plants whose age at that year is zero or more, so plants not yet planted are left out.
        var steps = years.Select(y => new PlantValueStep
        {
            Stamp = "Year " + y.ToString("0", CultureInfo.InvariantCulture),
            ChartValue = result.SiteCo2Kg(y) / 1000,
            Values = result.Trees.Where(t => t.Years.Any(v => v.Year == y))
                .ToDictionary(t => t.PlantId, t => t.Years.First(v => v.Year == y).Co2Kg),
            Radius = plants.Where(p => p.AgeYears + y >= 0)
                .ToDictionary(p => p.Id, p => Math.Max(0.4, p.StateAt(p.AgeYears + y).FoliageWidthM / 2)),
            Note = $"{result.SiteCo2Kg(y) / 1000:0.0} t CO2 stored"
        }).ToList();
        // The frames are built once and the same list is returned on every request. The static map
        // is the last frame, which requires at least one year.
        var frames = PlantValueAnimation.Frames(setup, steps);
        run.Map = frames.Last().Scene;
        run.Frames = () => frames;
        return run;
    }

    // ------------------------------------------------- S4 frost pockets

    private static SimRun Frost(List<SimPlant> plants, SimOptions o)
    {
        // Frost needs terrain for its slopes. The error message depends on whether the host is the
        // standalone app or Revit.
        var dem = WelroViaHost.Current.Terrain(1.5)
            ?? throw new InvalidOperationException(WelroViaHost.Current.Name == "App"
                ? "No terrain: the app has no ground levels yet (frost needs the slope; run it in Revit with a toposolid)."
                : "No terrain: the model has no toposolid / topography surface to read.");
        var weather = Weather();
        // An empty EPW list still runs the analysis. In that case frost hours are NaN and the
        // report notes they are unknown.
        var result = FrostPockets.Run(dem, ColdBarriers(), plants, weather, o.FrostThresholdC, 2);
        var run = new SimRun { Kind = SimKind.Frost, Meta = result.Meta, MapTitle = "Cold-air pooling (qualitative)" };
        // Only plants in a pool class above 0 are listed, highest risk first, and the report shows
        // up to 15 of them.
        var deep = result.Plants.Where(p => p.PoolClass > 0)
            .OrderByDescending(p => p.RiskIndex).ToList();
        run.Lines.Add($"{deep.Count} of {result.Plants.Count} plants stand in a cold-air pool" +
                      (weather.Count == 0 ? " (no EPW: frost hours unknown)." : "."));
        foreach (var p in deep.Take(15))
            run.Lines.Add($"   {p.Label}: {FrostPockets.ClassLabel(p.PoolClass)} ({p.PoolDepthM:0.00} m), " +
                          $"{(double.IsNaN(p.FrostHoursInBloom) ? "-" : p.FrostHoursInBloom.ToString("0"))} frost hours in bloom");

        // The grid reuses the terrain's geometry, so PoolDepth and the mask line up cell for cell
        // with the DEM.
        var grid = new SimGrid { OriginX = dem.OriginX, OriginY = dem.OriginY,
            Cell = dem.Cell, Rows = dem.Rows, Cols = dem.Cols };
        // fill scales pool depth from 0 (no pooling) to 1 (full depth), which animates cold air
        // collecting over the night.
        Func<double, Core.Animation.PlanScene> frame = fill =>
        {
            var scene = Base(plants);
            // The map bounds are widened to the whole terrain, so pools away from any plant stay
            // visible.
            scene.MinX = Math.Min(scene.MinX, dem.OriginX); scene.MinY = Math.Min(scene.MinY, dem.OriginY);
            scene.MaxX = Math.Max(scene.MaxX, dem.OriginX + dem.Cols * dem.Cell);
            scene.MaxY = Math.Max(scene.MaxY, dem.OriginY + dem.Rows * dem.Cell);
            var v = new double[dem.Rows, dem.Cols];
            var mask = new bool[dem.Rows, dem.Cols];
            for (int r = 0; r < dem.Rows; r++)
                for (int c = 0; c < dem.Cols; c++)
                {
                    v[r, c] = result.PoolDepth[r, c] * fill;
                    // Cells outside the terrain are masked out so they are not painted.
                    mask[r, c] = dem.Inside(r, c);
                }
            scene.Grid = Layer(grid, v, ColorScales.Water, 0, 1, "m");
            scene.Grid.Mask = mask;
            scene.LegendTitle = "Cold-air pool depth";
            var classOf = result.Plants.ToDictionary(p => p.PlantId, p => p.PoolClass);
            // Crowns are tinted only once fill exceeds 0.3. Class 2 and above show red and class 1
            // shows orange.
            foreach (var (p, c) in Drawn(plants).Zip(scene.Crowns, (p, c) => (p, c)))
                if (classOf.TryGetValue(p.Id, out int cls) && cls > 0 && fill > 0.3)
                {
                    c.Fill = cls >= 2 ? Rgb.Hex("#c5221f") : Rgb.Hex("#e8710a");
                    c.FillAlpha = 0.8;
                }
            // Barriers are recomputed for every frame, so hedge heights follow the current
            // analysis year.
            foreach (var b in ColdBarriers())
                scene.Shapes.Add(new SceneShape { Points = b.Path, Closed = false,
                    Stroke = new Rgb(46, 125, 50), StrokeWidth = 3 });
            scene.Legend.Add(new SceneLegendItem(Rgb.Hex("#c5221f"), "Moderate / deep pool"));
            scene.Legend.Add(new SceneLegendItem(Rgb.Hex("#e8710a"), "Slight pool"));
            scene.Note = "Qualitative - ranks the risk, does not predict temperatures.";
            return scene;
        };
        run.Map = frame(1);
        run.Csv = Csv(new[] { new object[] { "Plant", "Pool depth (m)", "Pool class", "Frost hours in bloom", "Risk index" } }
            .Concat(result.Plants.Select(p => new object[] { p.Label, p.PoolDepthM,
                FrostPockets.ClassLabel(p.PoolClass),
                p.FrostHoursInBloom, p.RiskIndex })));
        // Thirteen frames run from 18:00 to 06:00 while fill rises in twelfths. For example, h = 8
        // is stamped 02:00 with fill 0.667. Crowns are tinted from h = 4 (22:00, fill 0.333)
        // onward.
        run.Frames = () => Enumerable.Range(0, 13).Select(h => new AnimationFrame
        {
            Stamp = ((18 + h) % 24).ToString("00", CultureInfo.InvariantCulture) + ":00",
            Scene = frame(h / 12.0)
        }).ToList();
        return run;
    }

    // -------------------------------------------- S5 heat comfort UTCI

    private static SimRun Comfort(List<SimPlant> plants, SimOptions o)
    {
        var weather = Weather();
        // The EPW's hottest hour is used only when it is asked for and the file has an afternoon
        // hour with a known temperature. Otherwise the hour from the options is used.
        var hour = (o.HottestFromEpw ? ComfortHour.Hottest(weather) : null) ?? o.Weather;
        var input = ShadowAnalysisService.BuildAnimationInput(
            SceneState.Current.CurrentAnalysisYearOffset, 30);
        var grid = SimGrid.Around(plants.Select(p => (p.X, p.Y)), 6, 2, 2500);
        var climate = WindAnalysisService.Current;
        ShelterField? shelter = null;
        if (climate != null)
        {
            // hour may be the options' own object, so filling in a NaN wind direction with the
            // dominant sector's centre also writes into o.Weather.
            hour.WindFromDeg = double.IsNaN(hour.WindFromDeg)
                ? WindClimate.SectorCenterDeg(climate.DominantSector) : hour.WindFromDeg;
            var treeObs = WindAnalysisService.BuildTrees();
            // Shelter comes from the wind module's trees, with porosity for leaf-on and leaf-off,
            // plus its barriers. Without a wind climate, shelter stays null.
            shelter = new ShelterField(
                treeObs.Select(t =>
                {
                    var res = WindRiskAnalyzer.Resolve(t.Species, t.State);
                    return WindBarrier.Tree(t.Id, t.X, t.Y, t.CrownWidth / 2, t.Height,
                        res.Porosity, res.PorosityLeafOff, res.LeafOffMonths);
                })
                .Concat(WindAnalysisService.BuildBarriers()), null);
        }
        var result = HeatComfort.Run(grid, input.Crowns, input.Slabs, input.Site, hour, shelter);

        var run = new SimRun { Kind = SimKind.HeatComfort, Meta = result.Meta, MapTitle = "UTCI (simplified)" };
        var values = new List<double>();
        var benefit = new List<double>();
        // NaN cells are left out of both the UTCI range and the tree-benefit list.
        for (int r = 0; r < grid.Rows; r++)
            for (int c = 0; c < grid.Cols; c++)
            {
                if (!double.IsNaN(result.Utci[r, c])) values.Add(result.Utci[r, c]);
                if (!double.IsNaN(result.Difference(r, c))) benefit.Add(result.Difference(r, c));
            }
        // The day is capped at 28 so the date exists in every month. A hour object that differs by
        // reference from o.Weather means the hottest EPW hour was used.
        run.Lines.Add($"{new DateTime(2001, hour.Month, Math.Min(28, hour.Day)):d MMM} {hour.Hour:0.#} h: " +
                      $"air {hour.AirTempC:0.#} C, RH {hour.RhPercent:0} %, wind {hour.Wind10Ms:0.#} m/s" +
                      (hour != o.Weather ? " (hottest afternoon of the EPW)" : string.Empty));
        // The benefit shown is the most negative difference with its sign flipped, or 0 when there
        // is none.
        if (values.Count > 0)
            run.Lines.Add($"UTCI {values.Min():0.0} to {values.Max():0.0} C " +
                          $"({Utci.StressCategory(values.Min())} to {Utci.StressCategory(values.Max())}); " +
                          $"trees lower it by up to {-benefit.DefaultIfEmpty().Min():0.0} C.");

        var scene = Base(plants);
        // Colours run from 26 C to 46 C. Values outside that range fall at the ends of the scale.
        scene.Grid = Layer(grid, result.Utci, ColorScales.Heat, 26, 46, "C");
        scene.LegendTitle = "UTCI, C (26 no stress - 46 very strong heat stress)";
        run.Map = scene;
        run.Csv = Csv(new[] { new object[] { "X", "Y", "UTCI (C)", "UTCI without trees (C)", "Tmrt (C)", "Shade", "Stress" } }
            .Concat(Enumerable.Range(0, grid.Rows).SelectMany(r => Enumerable.Range(0, grid.Cols)
                .Select(c => new object[] { grid.X(c), grid.Y(r), result.Utci[r, c],
                    result.UtciWithoutTrees[r, c], result.Tmrt[r, c],
                    result.Shaded[r, c] ? "yes" : "no", Utci.StressCategory(result.Utci[r, c]) }))));
        // The frames are built lazily and rerun the comfort model for each half hour from 07:30 to
        // 19:30, giving 13 frames.
        run.Frames = () =>
        {
            var frames = new List<AnimationFrame>();
            // The EPW hours of the chosen day are indexed by hour number. Without a matching EPW
            // row, a frame keeps the chosen hour's weather and has no GHI set.
            var byHour = weather.Where(w => w.Month == hour.Month && w.Day == hour.Day)
                .ToDictionary(w => w.Hour);
            // daytime hours 07-19, with EPW weather when it exists
            for (int hh = 7; hh <= 19; hh++)
            {
                var h2 = new ComfortHour { Month = hour.Month, Day = hour.Day, Hour = hh + 0.5,
                    AirTempC = hour.AirTempC, RhPercent = hour.RhPercent,
                    Wind10Ms = hour.Wind10Ms, WindFromDeg = hour.WindFromDeg };
                if (byHour.TryGetValue(hh, out var w1))
                {
                    h2.AirTempC = w1.TempC;
                    // NaN humidity or wind in the EPW row falls back to the chosen hour's value.
                    // Air temperature and GHI are always taken from the row.
                    h2.RhPercent = double.IsNaN(w1.RhPercent) ? h2.RhPercent : w1.RhPercent;
                    h2.Wind10Ms = double.IsNaN(w1.WindMs) ? h2.Wind10Ms : w1.WindMs;
                    h2.GhiWm2 = w1.GhiWm2;
                }
                var r1 = HeatComfort.Run(grid, input.Crowns, input.Slabs, input.Site, h2, shelter);
                var f = Base(plants);
                f.Grid = Layer(grid, r1.Utci, ColorScales.Heat, 26, 46, "C");
                f.LegendTitle = "UTCI, C";
                f.Note = $"Air {h2.AirTempC:0.#} C";
                frames.Add(new AnimationFrame { Stamp = $"{hh:00}:30", Scene = f });
            }
            return frames;
        };
        return run;
    }

    // ----------------------------------------------- S6 leaf / fruit litter

    private static SimRun Litter(List<SimPlant> plants)
    {
        var targets = Inputs.Targets();
        if (targets.Count == 0)
            throw new InvalidOperationException(
                "Draw the targets first (pool, paving, roof / gutter, drain), or auto-tag Floors / Rooms.");
        // Litter is computed per target. The wind climate may be null.
        var result = LitterSimulation.Run(plants, targets, WindAnalysisService.Current, 3);
        var run = new SimRun { Kind = SimKind.Litter, Meta = result.Meta, MapTitle = "Litter on targets (kg / year)" };
        foreach (var t in result.Targets)
            run.Lines.Add($"{t.Target.Name} ({t.Target.Type}): {t.KgByMonth.Sum():0.#} kg/yr, " +
                          $"peak {MonthName(t.PeakMonth)} ({t.KgByMonth.Max():0.#} kg), " +
                          $"{t.CleaningHoursByMonth.Sum():0.#} cleaning h/yr" +
                          (t.MessyTrees.Count > 0 ? "; messy fruit over it: " +
                           string.Join(", ", t.MessyTrees) : string.Empty));

        // Month 0 shows annual totals. Months 1 to 12 index KgByMonth at month - 1.
        Func<int, Core.Animation.PlanScene> frame = month =>
        {
            var scene = Base(plants);
            // Colours are scaled to the largest target value in this view, with a minimum of 0.1
            // so the division never uses zero. Targets of 4 kg and 10 kg give fractions 0.4 and
            // 1.0.
            double max = Math.Max(0.1, result.Targets.Max(t =>
                month == 0 ? t.KgByMonth.Sum() : t.KgByMonth.Max()));
            foreach (var t in result.Targets)
            {
                double v = month == 0 ? t.KgByMonth.Sum() : t.KgByMonth[month - 1];
                // Targets are drawn under the crowns so the trees above them stay visible.
                scene.ShapesUnderCrowns.Add(new SceneShape
                {
                    Points = t.Target.Polygon,
                    Fill = ColorScales.Interpolate(ColorScales.Heat, v / max),
                    FillAlpha = 0.9, Stroke = new Rgb(60, 60, 60)
                });
            }
            scene.LegendTitle = month == 0 ? "Litter, kg per year" : "Litter this month";
            scene.Legend.Add(new SceneLegendItem(ColorScales.Heat[0], "little"));
            // The legend takes entries 0 and 5 of the heat scale, so that scale needs at least six
            // colours.
            scene.Legend.Add(new SceneLegendItem(ColorScales.Heat[5], $"{max:0.#} kg"));
            scene.SideListTitle = "kg on each target";
            scene.SideList = result.Targets.Select(t => $"{t.Target.Name}: {(month == 0 ? t.KgByMonth.Sum() : t.KgByMonth[month - 1]):0.#} kg").ToList();
            return scene;
        };
        run.Map = frame(0);
        run.Csv = Csv(new[] { new[] { (object)"Target", "Type" }
                .Concat(Enumerable.Range(1, 12).Select(m => (object)(MonthName(m) + " kg")))
                .Concat(new object[] { "Cleaning h/yr", "Messy fruit trees" }) }
            .Concat(result.Targets.Select(t => new[] { (object)t.Target.Name, t.Target.Type }
                .Concat(t.KgByMonth.Select(v => (object)v))
                .Concat(new object[] { t.CleaningHoursByMonth.Sum(), string.Join("; ", t.MessyTrees) }))));
        run.Frames = () => Enumerable.Range(1, 12).Select(m => new AnimationFrame
            { Stamp = new DateTime(2001, m, 1).ToString("MMMM", CultureInfo.InvariantCulture), Scene = frame(m) }).ToList();
        // The action is offered only when some target receives litter during the year.
        if (result.Targets.Any(t => t.KgByMonth.Sum() > 0))
        {
            run.ApplyLabel = "Add the cleaning to the labour schedule";
            run.Apply = () =>
            {
                // Tasks are dated on the 15th of each month in the current calendar year.
                int year = DateTime.Today.Year;
                for (int m = 1; m <= 12; m++)
                {
                    var perTree = new Dictionary<string, double>();
                    foreach (var t in result.Targets)
                    {
                        if (t.KgByMonth[m - 1] <= 0) continue;
                        // A target's monthly cleaning hours are split across trees by each tree's
                        // share of that target's litter. With 2 h in May and trees of 30 kg and 10
                        // kg, they get 1.5 h and 0.5 h. The 1e-9 floor avoids dividing by zero.
                        double sum = t.KgByTree.Values.Sum();
                        foreach (var kv in t.KgByTree)
                        {
                            string k = kv.Key.ToString(CultureInfo.InvariantCulture);
                            perTree.TryGetValue(k, out double prev);
                            perTree[k] = prev + t.CleaningHoursByMonth[m - 1] * kv.Value
                                / Math.Max(1e-9, sum);
                        }
                    }
                    // Months where no target receives litter add no task. The other months each
                    // add one task, with hours summed over all targets.
                    if (perTree.Count == 0) continue;
                    SceneState.Current.FieldData.CareTasks.Add(new CareTask
                    {
                        Name = "Litter cleaning (pools, paving, gutters)", Category = "leaves",
                        Date = new DateTime(year, m, 15).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        InstanceIds = perTree.Keys.Select(k => int.Parse(k, CultureInfo.InvariantCulture)).ToList(),
                        HoursPerTree = perTree, Source = "litter simulation (3 min/kg)"
                    });
                }
            };
        }
        return run;
    }

    // --------------------------------------------- S7 fire risk near buildings

    private static SimRun Fire(List<SimPlant> plants, SimOptions o)
    {
        // Greenhouses count as buildings here, so a greenhouse alone is enough to run the fire
        // analysis.
        var buildings = AllBuildings();
        if (buildings.Count == 0)
            throw new InvalidOperationException("Draw the building footprints first (zone type 'building').");
        var years = o.Years();
        var result = FireRisk.Run(plants, buildings, years, Inputs.Fire);
        var run = new SimRun { Kind = SimKind.Fire, Meta = result.Meta, MapTitle = "Fire risk near buildings" };
        run.Lines.Add(result.Flags.Count == 0
            ? $"No flag up to year {years.Last():0}."
            : $"{result.Flags.Count} flag(s):");
        // Flags are listed in order of the year they first appear, up to 40 lines.
        foreach (var f in result.Flags.OrderBy(f => f.FirstYear).Take(40))
            run.Lines.Add("   " + f.Text);

        Func<double, Core.Animation.PlanScene> frame = year =>
        {
            var scene = Base(plants, year, buildings);
            // A plant is tinted once any of its flags has appeared by the frame's year.
            var flagged = new HashSet<int>(result.Flags.Where(f => f.FirstYear <= year).Select(f => f.PlantId));
            foreach (var (p, c) in Drawn(plants, year).Zip(scene.Crowns, (p, c) => (p, c)))
                if (flagged.Contains(p.Id))
                {
                    c.Fill = Rgb.Hex("#c5221f");
                    c.FillAlpha = 0.75;
                }
            // fuel zone outlines around each building, unfilled
            foreach (var b in buildings)
                foreach (var (dist, color) in new[] { (Inputs.Fire.ImmediateM, Rgb.Hex("#c5221f")),
                             (Inputs.Fire.IntermediateM, Rgb.Hex("#e8710a")),
                             (Inputs.Fire.ExtendedM, Rgb.Hex("#f2c94c")) })
                    scene.ShapesUnderCrowns.Add(new SceneShape
                    {
                        Points = Offset(b.Polygon, dist), Stroke = color,
                        StrokeWidth = 1.5, Dashed = true
                    });
            // The legend distances come from the same Inputs.Fire values used for the outlines.
            scene.Legend.Add(new SceneLegendItem(Rgb.Hex("#c5221f"), $"Immediate zone {Inputs.Fire.ImmediateM:0.#} m / flagged"));
            scene.Legend.Add(new SceneLegendItem(Rgb.Hex("#e8710a"), $"Intermediate {Inputs.Fire.IntermediateM:0.#} m"));
            scene.Legend.Add(new SceneLegendItem(Rgb.Hex("#f2c94c"), $"Extended {Inputs.Fire.ExtendedM:0.#} m"));
            scene.SideListTitle = "Flags";
            scene.SideList = result.Flags.Where(f => f.FirstYear <= year).Select(f => f.Text).ToList();
            return scene;
        };
        // The static map shows the last year, when the most flags are active.
        run.Map = frame(years.Last());
        run.Csv = Csv(new[] { new object[] { "First year", "Plant", "Building", "Flag", "Text" } }
            .Concat(result.Flags.Select(f => new object[] { f.FirstYear, f.Label, f.Building, f.Kind, f.Text })));
        run.Frames = () => years.Select(y => new AnimationFrame
            { Stamp = "Year " + y.ToString("0", CultureInfo.InvariantCulture), Scene = frame(y) }).ToList();
        return run;
    }

    /// <summary>Outward offset of the polygon's convex outline by
    /// <paramref name="d"/> metres, sampled every 5 degrees around the
    /// centroid; used for the fuel zone lines.</summary>
    private static List<PointXY> Offset(List<PointXY> polygon, double d)
    {
        // For each of 72 directions spaced 5 degrees apart, the farthest vertex projection from
        // the centroid is found and the point is pushed d further out. For a 10 by 10 square
        // centred on the centroid with d = 3, this gives 8 m at 0 degrees and about 10.07 m at 45
        // degrees.
        var c = PolygonGeometry.Centroid(polygon);
        var list = new List<PointXY>();
        for (int i = 0; i < 72; i++)
        {
            double a = i * 5 * Math.PI / 180;
            double dx = Math.Cos(a), dy = Math.Sin(a);
            double maxDot = polygon.Max(p => (p.X - c.X) * dx + (p.Y - c.Y) * dy);
            list.Add(new PointXY(c.X + (maxDot + d) * dx, c.Y + (maxDot + d) * dy));
        }
        return list;
    }

    // --------------------------------------------- S8 yield forecast

    private static SimRun Yield(List<SimPlant> plants, SimOptions o)
    {
        var runtime = SceneState.Current;
        var seasons = o.Years();
        Dictionary<int, double>? pollination = null;
        // Only plants acting as pollen sources feed in their coverage index. Any failure leaves
        // pollination null for YieldForecast.
        try
        {
            // coverage index of the pollinator plants from the pollination model
            pollination = PollinationService.Run(false).Rows
                .Where(r => r.Role == PollinationRole.Source || r.Role == PollinationRole.Both)
                .ToDictionary(r => r.Id, r => r.CoverageIndex);
        }
        catch (Exception) { /* no pollination data */ }
        Dictionary<int, int>? frost = null;
        // With terrain, pool classes are computed with a 0 C threshold. Without terrain, frost
        // stays null and a note records a frost factor of 1.
        var dem = WelroViaHost.Current.Terrain(1.5);
        if (dem != null)
        {
            frost = FrostPockets.Run(dem, ColdBarriers(), plants, Weather(), 0, 2).Plants
                .ToDictionary(p => p.PlantId, p => p.PoolClass);
        }
        // A tree's block is the name of its instance's zone, or "site". The lookup uses First, so
        // every plant id must be an instance id, which holds because Plants builds the list from
        // Instances.
        var result = YieldForecast.Run(plants, seasons,
            id => runtime.GetZoneForInstance(runtime.Instances.First(i => i.Id == id))?.Name ?? "site",
            pollination, frost, null, null, runtime.FieldData.Events, DateTime.Today.Year);
        if (dem == null) result.Meta.Notes.Add("No terrain: frost factor 1.");
        result.Meta.Notes.Add("No water deficit per tree from the water module yet: water factor 1.");
        var run = new SimRun { Kind = SimKind.Yield, Meta = result.Meta, MapTitle = "Yield forecast" };
        // Blocks are reported for the first, middle and last season. A season offset s is shown as
        // the current calendar year plus s.
        foreach (var (block, s, y, n) in result.ByBlock()
            .Where(x => x.Item2 == seasons.First() || x.Item2 == seasons.Last() || x.Item2 == seasons[seasons.Count / 2]))
            run.Lines.Add($"{block}, season {DateTime.Today.Year + s:0}: {y:0} kg from {n} trees (estimate)");
        if (result.Trees.Count == 0)
            run.Lines.Add("No plant has a potential yield curve in the library.");

        var setup = new PlantValueAnimation.Setup
        {
            Plants = plants.Select(p => (p.Id, p.X, p.Y,
                Math.Max(0.4, p.State.FoliageWidthM / 2))).ToList(),
            Scale = ColorScales.Heat, Units = "kg", LegendTitle = "Yield per tree (estimate)",
            ChartTitle = "Site yield, t", ChartBars = true,
            ChartColor = new Rgb(46, 125, 50)
        };
        // Each season's step holds the yield per tree in kilograms and the site total in tonnes
        // for the chart.
        var steps = seasons.Select(s => new PlantValueStep
        {
            Stamp = "Season " + (DateTime.Today.Year + s).ToString("0", CultureInfo.InvariantCulture),
            Values = result.Trees.Where(t => t.Season == s).ToDictionary(t => t.PlantId, t => t.YieldKg),
            ChartValue = result.Trees.Where(t => t.Season == s).Sum(t => t.YieldKg) / 1000
        }).ToList();
        var frames = PlantValueAnimation.Frames(setup, steps);
        // If no frames are produced, the map falls back to the plain base plan.
        run.Map = frames.Count > 0 ? frames.Last().Scene : Base(plants);
        run.Frames = () => frames;
        // The CSV shows each factor that multiplies a tree's potential, next to the final yield
        // and the season as a calendar year.
        run.Csv = Csv(new[] { new object[] { "Plant", "Block", "Season", "Potential (kg)",
                "Pollination factor", "Frost factor", "Water factor", "Calibration", "Yield (kg)" } }
            .Concat(result.Trees.Select(t => new object[] { t.Label, t.Block,
                DateTime.Today.Year + t.Season, t.PotentialKg, t.PollinationFactor,
                t.FrostFactor, t.WaterFactor, t.CalibrationFactor, t.YieldKg })));
        return run;
    }
}
