using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Core.Wind;
using RevitLandscapePlugin.TestScene;

namespace RevitLandscapePlugin.Services
{
    // The tree wind-risk analysis: climate from the weather service / EPW / CSV, the structures from the
    // scene (hedges, greenhouses, house-like shade structures), the per-plant overrides, and the output
    // layers - a shelter map and a plan with a risk class on every tree.
    public static class WindAnalysisService
    {
        public const string Disclaimer = "Estimates for planning, not structural certification. Shelter curves assume flat ground; hills and "
                                       + "wind channelling between buildings need CFD.";

        internal const string Marker = "Wind: ";

        // ---- the climate and the shared HTTP client --------------------------------------------------------
        public static WindClimate? Current => SceneState.Current.WindClimate;

        public const string ShelterCaption = "What it shows: the wind at 2 m as a percentage of the open wind, averaged over the year by how often each "
            + "direction blows. Low values (pale) are sheltered by trees, hedges and structures upwind; 100 % (dark red) is open ground. Range "
            + "on this map: {stats}. Shelter curves are approximate (v1 table, flat ground).";

        // TLS 1.2 is enabled for older runtimes; requests time out after 120 s.
        internal static readonly HttpClient Http = CreateHttpClient();

        private static HttpClient CreateHttpClient()
        {
            // TLS 1.2 is added to the already-enabled protocols rather than replacing them. Any
            // exception is ignored so the client is still created.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch (Exception) { }
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("WelroVia/1.0 (landscape analysis add-in)");
            return client;
        }

        // ---- scene -> core objects -------------------------------------------------------------------------

        // The greenhouse whose footprint contains this point, or null: a tree inside one is out of the wind
        // and is reported as not rated.
        public static GreenhouseDef? GreenhouseAt(double x, double y)
            => SceneState.Current.Greenhouses.FirstOrDefault(g => g.Contains(x, y));

        public static List<WindTree> BuildTrees()
        {
            var scene = SceneState.Current;
            // An instance's age is taken at the analysis year offset; a negative age means it is
            // not planted yet at that offset.
            var yearOffset = scene.CurrentAnalysisYearOffset;
            var result = new List<WindTree>();
            foreach (var instance in scene.Instances)
            {
                var age = instance.AgeAt(yearOffset);
                if (age < 0) { continue; }                                      // 'Not planted yet'
                if (scene.AreaBoundariesByInstanceId.ContainsKey(instance.Id)) { continue; }
                if (!scene.Library.Contains(instance.SpeciesId)) { continue; }  // unknown species: nothing to load
                if (GreenhouseAt(instance.XMeters, instance.YMeters) is not null) { continue; }   // in a greenhouse: not rated
                var species = scene.Library.Get(instance.SpeciesId);
                var tree = new WindTree
                {
                    Id = instance.Id,
                    Label = CleanLabel(instance.Label),
                    X = instance.XMeters,
                    Y = instance.YMeters,
                    AgeYears = age,
                    Species = species,
                    State = GrowthModel.Compute(species, age),
                    Soil = scene.GetZoneForInstance(instance)?.Soil,
                };
                ApplyFieldData(tree, scene.FieldData);
                result.Add(tree);
            }
            return result;
        }

        // Layer the measured 'as grown' data and any recorded pruning onto a tree: the growth state, the
        // section factor and the annotations. extraPruning adds pruning that is not recorded.
        public static void ApplyFieldData(WindTree tree, ProjectFieldData? data,
            IEnumerable<PruningAction>? extraPruning = null)
        {
            // With no field data, there are no measurements and the recorded pruning list is
            // empty.
            var measured = data?.MeasuredOf(tree.Id);
            var pruning = (data?.PruningOf(tree.Id) ?? new List<PruningAction>())
                .Concat(extraPruning ?? Enumerable.Empty<PruningAction>()).ToList();
            // With neither measurements nor pruning, the tree keeps its modelled state, its
            // default section factor and Measured = false.
            if (measured is null && pruning.Count == 0) { return; }
            (tree.State, tree.SectionFactor, tree.OverrideNotes) = TreeOverrides.Apply(tree.State, measured, pruning);
            // Measured reflects only the measurements; pruning alone still leaves it false.
            tree.Measured = measured is not null;
        }

        public static List<WindBarrier> BuildBarriers()
        {
            var scene = SceneState.Current;
            var barriers = new List<WindBarrier>();
            foreach (var hedge in scene.Hedges)
            {
                // Every hedge gets the same porosity, 0.3, whatever its species.
                barriers.Add(WindBarrier.Hedge(hedge.X0Meters, hedge.Y0Meters, hedge.X1Meters, hedge.Y1Meters, hedge.HeightMeters, 0.3));
            }
            foreach (var greenhouse in scene.Greenhouses)
            {
                // Greenhouses are treated as near-solid (porosity 0.02). A missing or zero height
                // counts as 3.5 m.
                barriers.Add(WindBarrier.Structure(greenhouse.Footprint,
                    greenhouse.HeightMeters > 0 ? greenhouse.HeightMeters : 3.5, 0.02));
            }
            foreach (var shade in scene.ShadeStructures)
            {
                // A null Type counts as empty and is skipped. The case-insensitive substring test
                // also matches names that merely contain "house".
                if ((shade.Type ?? string.Empty).IndexOf("house", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;   // pergolas and arbours are open to the wind; they barely shelter anything
                }
                // Porosity is the unshaded share, floored at 0.05: 80 % shading gives 0.2, while
                // 100 % (or anything above it) would give 0 or less and becomes 0.05. A missing or
                // zero height counts as 3.0 m.
                barriers.Add(WindBarrier.Structure(shade.Footprint, shade.HeightMeters > 0 ? shade.HeightMeters : 3.0,
                    Math.Max(0.05, 1 - shade.ShadingPercent / 100.0)));
            }
            return barriers;
        }

        // The windbreak the report assumes has been built: the configured species if there is one, otherwise
        // a generic 8 m hedge of porosity 0.3. Returns its maturity height, porosity and common name; the
        // placement pass lives in WindRiskAnalyzer.SuggestWindbreak.
        public static (double heightM, double porosity, string? name) WindbreakSpecies()
        {
            var scene = SceneState.Current;
            var id = scene.WindbreakSpeciesId;
            if (!string.IsNullOrEmpty(id) && scene.Library.Contains(id))
            {
                var species = scene.Library.Get(id);
                // Maturity years are floored at 1, so a species with 0 maturity years is evaluated
                // at age 1.
                var mature = GrowthModel.Compute(species, Math.Max(1, species.MaturityYears));
                var resolved = WindRiskAnalyzer.Resolve(species, mature);
                // The windbreak height is the taller of trunk height and foliage height.
                return (Math.Max(mature.TrunkHeightM, mature.FoliageHeightM), resolved.Porosity, species.CommonName);
            }
            // No usable configured species: a generic 8 m hedge with porosity 0.3.
            return (8, 0.3, null);
        }

        public static WindRiskRun Run()
        {
            // Without a loaded climate nothing can be rated, so the run stops here with a message
            // that points to the climate dialog.
            var climate = Current
                          ?? throw new InvalidOperationException("No wind climate yet - open Wind Climate (Analyze > Wind & Pollination) first.");
            var trees = BuildTrees();
            var barriers = BuildBarriers();
            var run = WindRiskAnalyzer.Analyze(trees, barriers, climate);
            // Instances with an area boundary are excluded here the same way BuildTrees excludes
            // them.
            var inGreenhouse = SceneState.Current.Instances.Count(i => GreenhouseAt(i.XMeters, i.YMeters) is not null
                                                                       && !SceneState.Current.AreaBoundariesByInstanceId.ContainsKey(i.Id));
            if (inGreenhouse > 0)
            {
                // Inserted at index 0 so the greenhouse note comes before the notes from the
                // analyzer. Each distinct inside air speed is listed once.
                run.Notes.Insert(0, $"{inGreenhouse} plant(s) inside greenhouses are out of the wind (inside air "
                                    + $"{string.Join(", ", SceneState.Current.Greenhouses.Select(g => g.InsideAirSpeedMs.ToString("0.#", CultureInfo.InvariantCulture)).Distinct())} m/s) "
                                    + "and are not rated.");
            }
            var (hedgeHeight, hedgePorosity, hedgeName) = WindbreakSpecies();
            // A failed windbreak suggestion becomes a note instead of failing the run;
            // run.Windbreak then keeps the value it had before.
            try
            {
                run.Windbreak = WindRiskAnalyzer.SuggestWindbreak(trees, barriers, climate, run, hedgeHeight, hedgePorosity, hedgeName);
            }
            catch (Exception ex) { run.Notes.Add("The windbreak hint could not be computed: " + ex.Message); }
            run.Notes.Add("Directions use the model's plan axes (Y = north). If the project is rotated from true north, the wind rose is rotated with it.");
            // The disclaimer is always the last note.
            run.Notes.Add(Disclaimer);
            return run;
        }

        public static string NewOutputDirectory(string prefix)
        {
            // Named by local time to the second, so two calls with the same prefix within one
            // second return the same directory.
            return Path.Combine(Path.GetTempPath(), "RevitLandscapePlugin_WindReports", $"{prefix}_{DateTime.Now:yyyyMMdd_HHmmss}");
        }

        // ---- the shelter map -------------------------------------------------------------------------------

        // The site grid around the trees and structures - origin, grid cells along x and y, and the cell
        // size - shared with the production layer.
        public static (double x0, double y0, int nx, int ny, double cell) SiteGrid(
            IEnumerable<(double x, double y, double radius)> footprints, double margin = 10)
            => ProductionShared.SiteGrid(footprints, margin);

        // The shelter field: trees as porosity barriers (with their leaf-off porosity and months) plus the
        // hedges and structures, evaluated over the site grid against the wind climate. Writes a PNG and an
        // SVG of the map. Returns the PNG path; null when there are no trees.
        public static string? ExportShelterMap(WindRiskRun run, string outputDirectory)
        {
            var trees = BuildTrees();
            // Also returns null when the run carries no climate.
            if (trees.Count == 0 || run.Climate is null) { return null; }
            Directory.CreateDirectory(outputDirectory);
            // ToDictionary throws on a repeated Id, so tree Ids must be unique within the scene.
            var resolved = trees.ToDictionary(t => t.Id, t => WindRiskAnalyzer.Resolve(t.Species, t.State));
            var field = new ShelterField(
                trees.Select(t => WindBarrier.Tree(t.Id, t.X, t.Y, t.CrownWidth / 2, t.Height,
                    resolved[t.Id].Porosity, resolved[t.Id].PorosityLeafOff, resolved[t.Id].LeafOffMonths))
                .Concat(BuildBarriers()).ToList());
            // Each tree's footprint radius is half its crown width. The grid uses the default 10 m
            // margin.
            var (x0, y0, nx, ny, cell) = SiteGrid(trees.Select(t => (t.X, t.Y, t.CrownWidth / 2)));
            var shelter = WindRiskAnalyzer.ShelterGrid(field, run.Climate, x0, y0, nx, ny, cell, null, out var mask);
            var overlays = trees.Select(t => new SpatialHeatMapRenderer.Overlay(t.X, t.Y, t.CrownWidth / 2, 0)).ToList();
            var options = SpatialHeatMapRenderer.SceneOptions(ShelterCaption, RedFlags(run), "wind_shelter");
            // Value labels go every four cells but never closer than 4 m apart: a 0.5 m cell gives
            // 4 m, a 2 m cell gives 8 m.
            options.ValueLabelStepMeters = Math.Max(4.0, cell * 4);
            if (run.Windbreak is not null)
            {
                // The outlines are copied into a new list and the windbreak segment is added to
                // the copy.
                var outlines = options.Outlines?.ToList() ?? new List<IReadOnlyList<PointXY>>();
                outlines.Add(new List<PointXY> { run.Windbreak.Start, run.Windbreak.End });
                options.Outlines = outlines;
            }
            var path = Path.Combine(outputDirectory, "wind_shelter.png");
            SpatialHeatMapRenderer.RenderGrid(nx, ny, mask, cell, x0, y0, shelter,
                "Wind shelter - % of the open wind at 2 m", "%", MapPalette.HeatScale, overlays, path, 100, options: options);
            SpatialHeatMapRenderer.RenderGridSvg(nx, ny, mask, cell, x0, y0, shelter,
                "Wind shelter - % of the open wind at 2 m", "%", MapPalette.HeatScale, overlays,
                Path.ChangeExtension(path, ".svg"), 100, options: options);
            return path;
        }

        // The red-class trees, flagged on the shelter map.
        private static List<SpatialHeatMapRenderer.PlantFlag> RedFlags(WindRiskRun run) =>
            run.Rows.Where(r => r.Class == WindRiskClass.Red)
                .Select(r => new SpatialHeatMapRenderer.PlantFlag(r.X, r.Y, 197, 34, 31))
                .ToList();

        // ---- the CSV ---------------------------------------------------------------------------------------

        public static string ExportCsv(WindRiskRun run, string outputDirectory)
        {
            Directory.CreateDirectory(outputDirectory);
            var path = Path.Combine(outputDirectory, "wind-risk.csv");
            var text = new StringBuilder();
            text.AppendLine("Plant,Species,Age (y),Height (m),Risk class,Mode,Failure mode,Critical wind at crown (m/s),Critical open wind 10 m (m/s),"
                            + "Worst direction,Shelter worst direction (%),Ratio to design wind,Hours per year above,Missing library fields,X (m),Y (m)");
            // Rows are ordered by descending numeric class value, then by the lowest critical open
            // wind first within a class.
            foreach (var row in run.Rows.OrderByDescending(r => (int)r.Class).ThenBy(r => r.MinCws10))
            {
                text.Append(Csv(row.Label)).Append(',')
                    .Append(Csv(row.SpeciesName)).Append(',')
                    .Append(F(row.AgeYears, "0.#")).Append(',')
                    .Append(F(row.HeightM, "0.0")).Append(',')
                    .Append(Csv(WindRiskClasses.Label(row.Class))).Append(',')
                    .Append(row.Mode).Append(',')
                    .Append(Csv(row.FailureMode)).Append(',')
                    .Append(F(row.CrownCriticalSpeed, "0.0")).Append(',')
                    .Append(F(row.MinCws10, "0.0")).Append(',')
                    .Append(WindClimate.SectorName(row.WorstSector)).Append(',')
                    .Append(F(row.ShelterBySector[row.WorstSector] * 100, "0")).Append(',')
                    .Append(F(row.Ratio, "0.00")).Append(',')
                    .Append(F(row.HoursPerYear, "0.##")).Append(',')
                    .Append(Csv(string.Join("; ", row.Missing))).Append(',')
                    .Append(F(row.X, "0.##")).Append(',')
                    .AppendLine(F(row.Y, "0.##"));
            }
            // The UTF-8 byte-order mark lets spreadsheet programs recognise non-ASCII labels as
            // UTF-8.
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(true));
            return path;
        }

        /// <summary>
        /// Invariant culture gives '.' decimals, which cannot clash with the comma separator.
        /// </summary>
        internal static string F(double v, string format) => v.ToString(format, CultureInfo.InvariantCulture);

        internal static string Csv(string value)
        {
            value ??= string.Empty;
            // CSV quoting: the value is wrapped in quotes only when it contains a comma, a quote
            // or a line break, and inner quotes are doubled, e.g. a"b,c becomes "a""b,c". Null is
            // written as an empty field.
            return value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        internal static string CleanLabel(string label) => ProductionShared.CleanLabel(label);

        // The finished PNG: every evaluated tree at its canopy radius filled with the class colour and a dark
        // ring, labelled '#<id>' and grouped by species and class, plus the hedges, the greenhouse footprints
        // and - when one was suggested - the windbreak drawn as a hedge. Returns the PNG path.
        public static string? ExportRiskPlan(WindRiskRun run, string outputDirectory, ISet<int>? only = null)
        {
            Directory.CreateDirectory(outputDirectory);
            var plan = new PlanScene();
            // Trees are rebuilt from the current scene, so a row whose tree no longer qualifies
            // (moved into a greenhouse, not planted at the current year, species removed) is
            // skipped rather than drawn from stale data.
            var trees = BuildTrees().ToDictionary(t => t.Id);
            foreach (var row in run.Rows)
            {
                if (!trees.TryGetValue(row.Id, out var tree)) { continue; }
                // A null set means every row is drawn.
                if (only is not null && !only.Contains(row.Id)) { continue; }
                plan.Plants.Add(new PlanPlant
                {
                    Id = row.Id,
                    X = row.X,
                    Y = row.Y,
                    CanopyRadius = tree.CrownWidth / 2,
                    FillHex = WindRiskClasses.Hex(row.Class),
                    RingHex = "#1f2328",
                    Label = "#" + row.Id,
                    Group = row.SpeciesId + "|" + row.Class,
                    GroupName = row.SpeciesName + " (" + WindRiskClasses.Label(row.Class).ToLowerInvariant() + ")",
                });
            }
            foreach (var hedge in SceneState.Current.Hedges)
            {
                plan.Hedges.Add((hedge.X0Meters, hedge.Y0Meters, hedge.X1Meters, hedge.Y1Meters, hedge.WidthMeters));
            }
            foreach (var greenhouse in SceneState.Current.Greenhouses)
            {
                plan.Structures.Add(greenhouse.Footprint);
            }
            if (run.Windbreak is not null)
            {
                // The suggested windbreak is drawn as a hedge 1.5 m wide.
                plan.Hedges.Add((run.Windbreak.Start.X, run.Windbreak.Start.Y, run.Windbreak.End.X, run.Windbreak.End.Y, 1.5));
            }
            var path = Path.Combine(outputDirectory, "wind_risk.png");
            PlanRenderer.Render(plan, path);
            return path;
        }

        // ---- the weather -----------------------------------------------------------------------------------

        // ERA5 reanalysis from the Open-Meteo archive: the last ten full years of hourly wind speed,
        // direction and gusts at 10 m.
        public static async Task<WindClimate> FetchOnlineAsync(double latitude, double longitude)
        {
            // The last ten full calendar years: for a current year Y, the range is Y-10 through
            // Y-1 inclusive (start = end - 9).
            var end = DateTime.Now.Year - 1;
            var start = end - 9;
            // Invariant culture keeps '.' as the decimal separator in the query. Coordinates are
            // rounded to four decimals.
            var url = string.Format(CultureInfo.InvariantCulture,
                "https://archive-api.open-meteo.com/v1/archive?latitude={0:0.####}&longitude={1:0.####}"
                + "&start_date={2}-01-01&end_date={3}-12-31&hourly=wind_speed_10m,wind_direction_10m,wind_gusts_10m"
                + "&wind_speed_unit=ms&timezone=auto", latitude, longitude, start, end);
            // A fetcher supplied by the host is tried first; the direct request only runs when it returns nothing.
            var json = ClimateDownloader.Era5Json is null
                ? null
                : await ClimateDownloader.Era5Json(latitude, longitude).ConfigureAwait(false);
            // The direct request runs only when the host fetcher is absent or returned null. The
            // 120 s client timeout surfaces as TaskCanceledException, which is caught below.
            try { json ??= await Http.GetStringAsync(url).ConfigureAwait(false); }
            catch (HttpRequestException ex)
            {
                throw new InvalidOperationException(
                    "The weather service could not be reached (" + ex.Message
                    + "). Check the internet connection, or import an EPW / CSV file instead.", ex);
            }
            catch (TaskCanceledException)
            {
                // The original exception is not attached here, unlike the network-error case
                // above.
                throw new InvalidOperationException("The weather service did not answer in time. Try again, or import an EPW / CSV file instead.");
            }
            return WindClimateBuilder.ParseOpenMeteo(json, latitude, longitude);
        }

        // .epw as-is; everything else goes through the column-detecting CSV parser.
        public static WindClimate ImportFile(string path)
        {
            var text = File.ReadAllText(path);
            var name = Path.GetFileNameWithoutExtension(path);
            // The extension test ignores case. Any other extension, including none, goes to the
            // CSV parser.
            return path.EndsWith(".epw", StringComparison.OrdinalIgnoreCase)
                ? WindClimateBuilder.ParseEpw(text, name)
                : WindClimateBuilder.ParseCsv(text, name);
        }
    }

    public enum AnimationKind { ShadowDay, ShadowYear, ShadowCompare, Pollination, Growth, Collisions, WindRiskAges, WaterMonths, MaintenanceMonths }
}
