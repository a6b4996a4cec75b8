using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Animation;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Light;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Solar;
using RevitLandscapePlugin.TestScene;

namespace RevitLandscapePlugin.Services
{
    /// <summary>
    /// Plugin adapter: builds renderer data from test scene state and computes shadow coverage.
    /// </summary>
    public static class ShadowAnalysisService
    {
        /// <summary>Display name of the shade-coverage overlay material.</summary>
        internal const string ShadowCoverageMaterialName = "Landscape Shadow Coverage";
        /// <summary>Name prefix of the shade-coverage overlay discs.</summary>
        internal const string ShadowCoverageNamePrefix = "LandscapeAnalysis_ShadowCoverage_";

        public const int MaxShadowCoverageDiscs = 500;

        /// <summary>Union of the season months of all species in the last Analyze run.</summary>
        public static List<int> LastSeasonMonths { get; private set; } = new List<int>();

        /// <summary>
        /// A missing scene or site gives latitude 0.0.
        /// </summary>
        public static double GetSiteLatitudeDegrees() => SceneState.Current?.Site()?.Item1 ?? 0.0;

        /// <summary>
        /// A missing scene or site gives longitude 0.0, which also makes the derived time-zone
        /// offset 0.
        /// </summary>
        public static double GetSiteLongitudeDegrees() => SceneState.Current?.Site()?.Item2 ?? 0.0;

        /// <summary>All greenhouses and shade structures as shade slabs.</summary>
        public static List<ShadeSlab> BuildShadeSlabs() => BuildShadeSlabs(_ => true);

        /// <summary>Greenhouses and free-standing shade structures as shade slabs, each filtering
        /// the sun by its own transmittance.</summary>
        /// <param name="Exists">True when the element still exists in the scene.</param>
        /// <returns>Shade slabs in scene order (greenhouses, then shade structures).</returns>
        internal static List<ShadeSlab> BuildShadeSlabs(Func<int, bool> Exists)
        {
            // SceneState.Current must be set, because it is dereferenced without a null check.
            var scene = SceneState.Current;
            var slabs = new List<ShadeSlab>();

            // Slab height is the roof top, base Z plus height. Greenhouses come first, then shade
            // structures, each filtered by Exists.
            foreach (var gh in scene.Greenhouses.Where(g => Exists(g.Id)))
                slabs.Add(new ShadeSlab(gh.Id, gh.Footprint, gh.ZMeters + gh.HeightMeters, gh.Transmittance));

            foreach (var s in scene.ShadeStructures.Where(s => Exists(s.Id)))
                slabs.Add(new ShadeSlab(s.Id, s.Footprint, s.ZMeters + s.HeightMeters, s.Transmittance));

            return slabs;
        }

        /// <summary>
        /// Core shadow analysis: how many hours of direct sun each plant receives on the given date.
        /// </summary>
        public static List<UnderShadedResult> Analyze(double analysisYearOffset, DateTime date, out List<ShadowAnalyzer.ShadowCoverageDisc> coverage, out (double Sunrise, double Sunset) daylightWindow, bool includeStructures = true)
        {
            var scene = SceneState.Current;
            var library = scene.Library;
            double latitude = GetSiteLatitudeDegrees();
            double longitude = GetSiteLongitudeDegrees();
            // The sunrise and sunset window depends only on latitude and day of year, not on
            // longitude.
            daylightWindow = SolarPosition.ComputeSunriseSunsetHours(latitude, date.DayOfYear);

            ShadowAnalyzer.Analyze(scene.Instances, library.Species,
                analysisYearOffset, latitude, date, out coverage, 1.0, NonCasterInstanceIds());

            var receivers = scene.Instances;

            // Area-boundary zones are not casters, so they never shade themselves or others.
            var excludedIds = new HashSet<int>(NonCasterInstanceIds());
            var site = new LightSite
            {
                LatitudeDegrees = latitude,
                LongitudeDegrees = longitude,
                TimezoneOffsetHours = System.Math.Round(longitude / 15.0),
            };
            ClimateService.ApplyTo(site);
            var crowns = new List<Crown>();
            var receivers3d = new List<LightReceiver>();
            var needByInstanceId = new Dictionary<int, LightNeed>();
            var speciesByInstanceId = new Dictionary<int, PlantSpeciesData>();
            var seasonByCode = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);

            // Each species' light season is looked up once; when it has no months the
            // analysed month stands in.
            foreach (var instance in receivers)
            {
                // Plants with a negative age at this offset are not yet planted. They are neither
                // casters nor receivers and get no result.
                double age = instance.AgeAt(analysisYearOffset);
                if (age < 0) continue;

                var species = library.Get(instance.SpeciesId);
                speciesByInstanceId[instance.Id] = species;
                var state = GrowthModel.Compute(species, age);
                var cyl = PlantGeometry.FoliageCylinder(instance, state);

                // Zones are left out as casters but still added below as receivers, so they
                // receive light and appear in the results.
                if (!excludedIds.Contains(instance.Id))
                    crowns.Add(BuildCrown(instance, species, state, cyl));

                // Receivers sample light at the top of the foliage cylinder, over the crown
                // radius.
                receivers3d.Add(new LightReceiver(instance.Id, instance.XMeters, instance.YMeters,
                    cyl.ZTopMeters, cyl.RadiusMeters, instance.Id));

                // Seasons are cached per species code, ignoring case, so instances of one species
                // share one season list. LightSeason.Months runs once per species.
                if (!seasonByCode.TryGetValue(species.Id, out var seasonMonths))
                {
                    // Monthly mean temperatures come from the site climate.
                    seasonMonths = LightSeason.Months(species, ClimateService.MeanTempC, latitude);
                    // An empty season would give nothing to assess, so the analysed month is used
                    // instead.
                    if (seasonMonths.Count == 0)
                        seasonMonths = new List<int> { date.Month };
                    seasonByCode[species.Id] = seasonMonths;
                }

                needByInstanceId[instance.Id] = BuildLightNeed(species, seasonMonths);
            }

            // When any season spans more than one month, each month is assessed on its 21st.
            var lightResults = LightAnalyzer.Assess(
                receivers3d, crowns, site, needByInstanceId,
                seasonByCode.Values.Any(v => v.Count > 1) ? 21 : date.Day,
                includeStructures ? BuildShadeSlabs() : null);

            // Record the union of all species' season months.
            LastSeasonMonths = seasonByCode.Values.SelectMany(v => v).Distinct().OrderBy(m => m).ToList();

            // Each result's InstanceId is used as a key in needByInstanceId and
            // speciesByInstanceId. Both maps hold only receivers that passed the age check, so any
            // other id throws KeyNotFoundException.
            return lightResults
                .Select(r => new UnderShadedResult(
                    r.InstanceId,
                    r.SunHoursMedian,
                    needByInstanceId[r.InstanceId].MinSunHoursPerDay,
                    r.PossibleHoursMedian,
                    r.ShadedByInstanceIds,
                    r.DliMedian,
                    needByInstanceId[r.InstanceId].MinDliMolPerM2Day,
                    speciesByInstanceId[r.InstanceId].MaxDirectSunHoursPerDay,
                    r.DappledHoursMedian,
                    r.PctSunMedian,
                    r.AfternoonSunHoursMedian,
                    r.PaclMedian,
                    r.Verdict,
                    r.VerdictReason))
                .ToList();
        }

        /// <summary>Build the input for the shadow animation: every scene plant as a porous
        /// crown, the shade slabs, and a ground grid covering the scene.</summary>
        /// <param name="stepMinutes">Simulation time step in minutes.</param>
        public static ShadowAnimationInput BuildAnimationInput(double analysisYearOffset, double stepMinutes)
        {
            var scene = SceneState.Current;
            var receivers = scene.Instances;
            var library = scene.Library;
            double latitude = GetSiteLatitudeDegrees();
            double longitude = GetSiteLongitudeDegrees();
            var site = new LightSite
            {
                LatitudeDegrees = latitude,
                LongitudeDegrees = longitude,
                TimezoneOffsetHours = System.Math.Round(longitude / 15.0),
                TimeStepMinutes = stepMinutes,
                SkyRings = 4,
                SkySectors = 12,
            };
            ClimateService.ApplyTo(site);

            var excludedIds = new HashSet<int>(NonCasterInstanceIds());
            var crowns = new List<Crown>();
            var plants = new List<ShadowPlant>();
            foreach (var instance in receivers)
            {
                double age = instance.AgeAt(analysisYearOffset);
                // Unlike Analyze, this skips instances whose species is missing from the library
                // instead of calling Get on them.
                if (age < 0 || !library.Contains(instance.SpeciesId)) continue;
                var species = library.Get(instance.SpeciesId);
                var state = GrowthModel.Compute(species, age);
                var cyl = PlantGeometry.FoliageCylinder(instance, state);
                // Area-boundary guard: zones are not casters.
                if (!excludedIds.Contains(instance.Id))
                    crowns.Add(BuildCrown(instance, species, state, cyl));
                // Zones are not animated as plants, although their positions still shape the grid
                // below.
                if (!SceneState.Current.AreaBoundariesByInstanceId.ContainsKey(instance.Id))
                    plants.Add(new ShadowPlant
                    {
                        Id = instance.Id,
                        Label = instance.Label,
                        X = instance.XMeters,
                        Y = instance.YMeters,
                        CrownRadius = cyl.RadiusMeters,
                        Height = cyl.ZTopMeters - instance.ZMeters,
                        MinSunHours = species.MinDirectSunHoursPerDay,
                    });
            }

            // Greenhouses and free-standing shade structures cast too, at their own transmittance.
            var slabs = BuildShadeSlabs();
            // The grid is built from all scene instances, including unplanted ones and unknown
            // species, so it covers every placed position.
            var grid = BuildSceneGrid(receivers, slabs);

            return new ShadowAnimationInput
            {
                OriginX = grid.MinX,
                OriginY = grid.MinY,
                Cell = grid.CellSize,
                Rows = grid.Rows,
                Cols = grid.Cols,
                Points = grid.Points,
                Crowns = crowns,
                Slabs = slabs,
                Site = site,
                Plants = plants,
                Year = DateTime.Today.Year,
                Buildings = scene.Greenhouses.Select(g => g.Footprint.ToList()).ToList(),
                SiteOutlines = scene.Zones.Where(z => z.HasBoundary).Select(z => z.Boundary.ToList()).ToList(),
            };
        }

        /// <summary>Build a Core Crown from an instance, its growth state and foliage cylinder:
        /// centre and half-height from the cylinder, clumping from the species, and a per-month
        /// foliage factor that drops to the dormant factor in dormant months.</summary>
        private static Crown BuildCrown(PlantInstanceDefinition instance, PlantSpeciesData species,
            GrowthState state, CylinderVolume foliage)
        {
            double r = foliage.RadiusMeters;
            // The half-height is clamped to 1 cm so that a flat foliage cylinder still gives a
            // crown with thickness. For example, a top and bottom both at 2.0 m gives 0.01.
            double halfHeight = System.Math.Max((foliage.ZTopMeters - foliage.ZBottomMeters) / 2.0, 0.01);
            double zc = (foliage.ZTopMeters + foliage.ZBottomMeters) / 2.0;
            var lai = new double[12];
            for (int m = 0; m < 12; m++)
            {
                // DormantMonths holds months 1 to 12, while lai is indexed 0 to 11, so lai[0] is
                // January. When DormantMonths is null, every month keeps factor 1.0.
                bool dormant = species.DormantMonths != null && species.DormantMonths.Contains(m + 1);
                lai[m] = dormant ? species.DormantFoliageFactor : 1.0;
            }
            // The per-month array holds foliage factors. The leaf area index itself is passed
            // separately from the growth state.
            return new Crown(instance.Id, instance.XMeters, instance.YMeters, zc, r, halfHeight,
                state.LeafAreaIndex, species.Foliage.FoliageClumpingFactor, lai);
        }

        /// <summary>Build a Core LightNeed from a species: minimum and maximum direct-sun hours
        /// (no maximum means 24 h), the DLI its light requirement needs, and its season months.</summary>
        private static LightNeed BuildLightNeed(PlantSpeciesData species, List<int> seasonMonths)
        {
            double min = species.MinDirectSunHoursPerDay;
            // A maximum of zero or less means no limit, so it is treated as the whole day of 24 h.
            double max = species.MaxDirectSunHoursPerDay > 0
                ? species.MaxDirectSunHoursPerDay
                : 24.0;
            double dli = ShadowAnalyzer.RequiredDliMolPerM2Day(species.LightRequirement);
            return new LightNeed(min, max, 24.0, dli, 1000.0, seasonMonths);
        }

        // --- Thin wrappers over the Core layer for the plugin commands ---------------

        /// <summary>
        /// Shadow-coverage disc footprints for every scene plant at the given hour.
        /// </summary>
        public static List<ShadowAnalyzer.ShadowCoverageDisc> ComputeInstantShadowCoverage(double analysisYearOffset, DateTime date, double hour)
        {
            var scene = SceneState.Current;
            // Instant discs are positioned from latitude only. Longitude is not passed.
            return ShadowAnalyzer.ComputeInstantShadowDiscs(
                scene.Instances,
                scene.Library.Species,
                analysisYearOffset,
                GetSiteLatitudeDegrees(),
                date,
                hour,
                NonCasterInstanceIds());
        }

        /// <summary>
        /// Area-boundary guard: instances whose footprint is a flat zone.
        /// Zones are on-ground sample points, not crown casters.
        /// </summary>
        private static List<int> NonCasterInstanceIds()
        {
            var scene = SceneState.Current;
            return scene.Instances
                .Where(i => scene.TryGetAreaBoundary(i.Id, out _))
                .Select(i => i.Id)
                .ToList();
        }

        /// <summary>
        /// Top of the ground cover: the tallest live plant (trunk or foliage) among the
        /// area-boundary zones at the current scene year plus a 2 cm margin, or 0 when there
        /// is none.
        /// </summary>
        internal static double GroundCoverTopMeters()
        {
            var scene = SceneState.Current;
            double top = 0.0;
            foreach (var inst in scene.Instances)
            {
                if (!scene.TryGetAreaBoundary(inst.Id, out _)) continue;
                if (!scene.Library.Contains(inst.SpeciesId)) continue;
                double age = inst.AgeAt(scene.CurrentAnalysisYearOffset);
                if (age < 0) continue;
                var state = GrowthModel.Compute(scene.Library.Get(inst.SpeciesId), age);
                // The larger of trunk height and foliage height counts, and only zones with a
                // known species and a non-negative age at the current scene offset are included.
                top = System.Math.Max(top, System.Math.Max(state.TrunkHeightM, state.FoliageHeightM));
            }

            // A 2 cm margin is added above the tallest zone plant, so 0.30 m gives 0.32 m. With no
            // such plants, or all heights at zero, the result is 0.
            return top > 0.0 ? top + 0.02 : 0.0;
        }

        /// <summary>
        /// Write the shadow summary as an HTML report.
        /// Returns the full path to the generated report.
        /// </summary>
        public static string ExportHtmlReport(DateTime date, double analysisYearOffset, List<UnderShadedResult> results, (double Sunrise, double Sunset) daylightWindow)
        {
            // ToDictionary throws on duplicate instance ids. Every result id and every ShadedBy id
            // must exist in the scene, or the label lookups below throw.
            var idToLabel = SceneState.Current.Instances.ToDictionary(i => i.Id, i => i.Label);

            var rows = results.OrderBy(r => idToLabel[r.InstanceId]).Select(r => new ShadowReportRow
            {
                PlantLabel = idToLabel[r.InstanceId],
                ReceivedSunHours = r.ReceivedSunHours,
                ShadedHours = r.ShadedHours,
                RequiredSunHours = r.RequiredSunHours,
                SunFraction = r.SunFraction,
                IsUnderShaded = r.IsUnderShaded,
                ShadedByLabels = string.Join(", ", r.ShadedByInstanceIds.Select(id => idToLabel[id])),
                ReceivedDliMolPerM2Day = r.ReceivedDliMolPerM2Day,
                RequiredDliMolPerM2Day = r.RequiredDliMolPerM2Day,
                IsLightDeficientByDli = r.IsLightDeficientByDli,
                IsOverExposed = r.IsOverExposed,
            }).ToList();

            // The folder name has one-second resolution, so reports written within the same second
            // share a folder.
            var tempDir = Path.Combine(Path.GetTempPath(), "RevitLandscapePlugin_ShadowReports", $"Report_{DateTime.Now:yyyyMMdd_HHmmss}");

            return ShadowHtmlReportBuilder.Build(tempDir, "Landscape Shadow Analysis Report", DateTime.Now, date, analysisYearOffset, rows, daylightWindow);
        }

        /// <summary>
        /// Ground grid covering every scene instance, padded 5 m, to roughly 0.5 m cells (coarser
        /// if needed to stay under the shared 8 000-cell cap). Shared by the spatial heat maps, the
        /// season shadow maps and the animation so they cover the same region at the same resolution.
        /// </summary>
        private static SceneGrid BuildSceneGrid(IReadOnlyList<PlantInstanceDefinition> instances, IReadOnlyList<ShadeSlab> slabs)
        {
            // An empty instances list centres the grid on the origin. The exporters return early
            // on an empty scene, but BuildAnimationInput has no such check. A single plant with
            // no zones gives a 10 m by 10 m area.
            double minX = instances.Select(i => i.XMeters).DefaultIfEmpty(0.0).Min() - 5.0;
            double maxX = instances.Select(i => i.XMeters).DefaultIfEmpty(0.0).Max() + 5.0;
            double minY = instances.Select(i => i.YMeters).DefaultIfEmpty(0.0).Min() - 5.0;
            double maxY = instances.Select(i => i.YMeters).DefaultIfEmpty(0.0).Max() + 5.0;

            // Area-boundary zones and shade-slab footprints widen the grid, padded 1 m.
            foreach (var boundary in SceneState.Current.AreaBoundariesByInstanceId.Values.Cast<IEnumerable<PointXY>>().Concat(slabs.Select(s => s.Footprint)))
            {
                foreach (var p in boundary)
                {
                    minX = System.Math.Min(minX, p.X - 1.0);
                    maxX = System.Math.Max(maxX, p.X + 1.0);
                    minY = System.Math.Min(minY, p.Y - 1.0);
                    maxY = System.Math.Max(maxY, p.Y + 1.0);
                }
            }

            double width = System.Math.Max(1e-6, maxX - minX);
            double depth = System.Math.Max(1e-6, maxY - minY);
            double cellSize = 0.5;
            int cols = System.Math.Max(1, (int)System.Math.Ceiling(width / cellSize));
            int rows = System.Math.Max(1, (int)System.Math.Ceiling(depth / cellSize));
            // The cell grows by 25 % until the grid fits the 8 000-cell cap, and the long product
            // cannot overflow. For example, 60 m by 40 m at 0.5 m gives 120 by 80 = 9 600 cells.
            // At 0.625 m it gives 96 by 64 = 6 144 cells, so the loop stops.
            while ((long)cols * rows > 8000)
            {
                cellSize *= 1.25;
                cols = System.Math.Max(1, (int)System.Math.Ceiling(width / cellSize));
                rows = System.Math.Max(1, (int)System.Math.Ceiling(depth / cellSize));
            }

            // (x, y, sample height 0.4 m, no instance), row-major.
            var points = new List<(double X, double Y, double ZTop, int InstanceId)>(rows * cols);
            // Points are row-major with cell centres at +0.5 cell, so cell (row, col) is index row
            // * cols + col. MetricGrid and the season loop read results back with that index.
            for (int row = 0; row < rows; row++)
                for (int col = 0; col < cols; col++)
                    points.Add((minX + (col + 0.5) * cellSize, minY + (row + 0.5) * cellSize, 0.4, -1));

            return new SceneGrid
            {
                Cols = cols,
                Rows = rows,
                CellSize = cellSize,
                MinX = minX,
                MinY = minY,
                Points = points,
            };
        }

        /// <summary>Scene-level ground grid (X/Y origin, cell size, cols, rows, row-major
        /// points) shared by spatial heat maps and season shadow maps.</summary>
        private sealed class SceneGrid
        {
            public double MinX { get; set; }
            public double MinY { get; set; }
            public double CellSize { get; set; }
            public int Cols { get; set; }
            public int Rows { get; set; }
            public List<(double X, double Y, double ZTop, int InstanceId)> Points { get; set; }
        }

        /// <summary>
        /// Spatial light heat maps from the porous-crown LightAnalyzer: direct-sun hours on
        /// June 21 and December 21 and the Daily Light Integral on the analysed date, each as a
        /// PNG plus SVG. Greenhouses and shade structures filter the sun by their own transmittance.
        /// Returns the written file paths.
        /// </summary>
        /// <param name="results">Per-plant results from the Check Shadow run (or null). They are
        /// flagged on the plants of the DLI map: orange for over-exposed, red for under-shaded or
        /// lacking light, yellow for marginal. The ground colours stay pure light readings.</param>
        public static List<string> ExportSpatialHeatMaps(double analysisYearOffset, DateTime date, List<UnderShadedResult> results = null)
        {
            var scene = SceneState.Current;
            var instances = scene.Instances;
            if (instances.Count == 0) return new List<string>();

            var library = scene.Library;
            double latitude = GetSiteLatitudeDegrees();
            double longitude = GetSiteLongitudeDegrees();
            var site = new LightSite
            {
                LatitudeDegrees = latitude,
                LongitudeDegrees = longitude,
                TimezoneOffsetHours = System.Math.Round(longitude / 15.0),
                TimeStepMinutes = 15.0,
                SkyRings = 4,
                SkySectors = 12,
            };
            ClimateService.ApplyTo(site);

            var excludedIds = new HashSet<int>(NonCasterInstanceIds());
            var crowns = new List<Crown>();
            foreach (var instance in instances)
            {
                double age = instance.AgeAt(analysisYearOffset);
                if (age < 0 || excludedIds.Contains(instance.Id)) continue;
                var species = library.Get(instance.SpeciesId);
                var state = GrowthModel.Compute(species, age);
                var cyl = PlantGeometry.FoliageCylinder(instance, state);
                crowns.Add(BuildCrown(instance, species, state, cyl));
            }

            var slabs = BuildShadeSlabs();
            var grid = BuildSceneGrid(instances, slabs);
            double cellSize = grid.CellSize, minX = grid.MinX, minY = grid.MinY;
            int cols = grid.Cols, rows = grid.Rows;
            var points = grid.Points;

            // Solstice maps are keyed by month and assessed on the 21st.
            var perMonth = LightAnalyzer.AnalyzePoints(points, crowns, site, new List<int> { 6, 12 }, 21, null, slabs);
            // This is kept separate from the solstice run because the analysed date can fall on
            // any day. A June date other than the 21st would give different values.
            var perDate = LightAnalyzer.AnalyzePoints(points, crowns, site, new List<int> { date.Month }, date.Day, null, slabs);

            // forAnalysedDate reads the analysed-date run. Otherwise the value is read from the
            // June or December solstice run by month.
            double[,] MetricGrid(Func<LightMonthMetrics, double> selector, int month, bool forAnalysedDate = false)
            {
                var values = new double[rows, cols];
                var source = forAnalysedDate ? perDate[month] : perMonth[month];
                for (int i = 0; i < rows; i++)
                    for (int j = 0; j < cols; j++)
                        values[i, j] = selector(source[i * cols + j]);
                return values;
            }

            // Every cell is marked true, so the whole grid is drawn.
            var mask = new bool[rows, cols];
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                    mask[i, j] = true;

            var overlays = crowns.Select(cr => new SpatialHeatMapRenderer.Overlay(cr.XMeters, cr.YMeters, cr.AMeters, cr.AMeters)).ToList();
            string outDir = Path.Combine(Path.GetTempPath(), "RevitLandscapePlugin_ShadowReports", $"SpatialHeatMap_{DateTime.Now:yyyyMMdd_HHmmss}");
            // With null results, FlagsFor returns an empty list and the DLI map shows no flags.
            var flags = FlagsFor(results, instances);

            string structuresNote = slabs.Count > 0
                ? $"{slabs.Count} shade structure/greenhouse roof(s) counted (dashed outline): each filters the sun by its own shading - a 50 % net gives half an hour of sun per hour."
                : "No shade structure or greenhouse is in the scene, so none is counted.";
            // This is not an interpolated string, so "{stats}" stays literal in the caption text
            // passed to SceneOptions.
            string sunCaption = "What it shows: the hours of direct sun each spot of ground receives over the whole day, sampled every 15 minutes from sunrise to sunset (only minutes when the sun is strong enough to count as sunshine). Trees are porous crowns: a leaf-rich crown blocks most of the beam, a thin one lets some through. "
                + structuresNote
                + "\nReading it: values are printed every metre; the scale runs from 0 h (dark grey, shaded all day) to 15 h (yellow, full sun). Circles are crowns. This ground-level map is for one fixed date; plants are rated on the Check Shadow results table. Range on this map: {stats}.";
            string dliCaption = "What it shows: the Daily Light Integral on the analysed date - all the light (direct + sky) that reaches each spot in one day, in mol of photosynthetic photons per m2. Open ground here is the maximum; under a crown it drops because leaves absorb light.\nFlags on plants (rated on the table values for this date): YELLOW = marginal, ORANGE = over-exposed (more sun than the species tolerates), RED = under-shaded / not enough light. No flag = suitable. "
                + structuresNote
                + " Range on this map: {stats}.";

            var sunOptions = SpatialHeatMapRenderer.SceneOptions(sunCaption, null, "sun_june");
            var winterOptions = SpatialHeatMapRenderer.SceneOptions(sunCaption, null, "sun_december");
            var dliOptions = SpatialHeatMapRenderer.SceneOptions(dliCaption, flags, "dli");

            string summer = Path.Combine(outDir, "sun_hours_june21.png");
            SpatialHeatMapRenderer.RenderGrid(rows, cols, mask, cellSize, minX, minY, MetricGrid(
                    m => m.SunHours, 6), "Direct-sun hours, June 21", "h", MapPalette.SunScale, overlays, summer,
                15.0, null, null, sunOptions);
            string summerSvg = Path.ChangeExtension(summer, ".svg");
            SpatialHeatMapRenderer.RenderGridSvg(rows, cols, mask, cellSize, minX, minY, MetricGrid(
                    m => m.SunHours, 6), "Direct-sun hours, June 21", "h", MapPalette.SunScale, overlays, summerSvg,
                15.0, null, null, sunOptions);

            string winter = Path.Combine(outDir, "sun_hours_december21.png");
            SpatialHeatMapRenderer.RenderGrid(rows, cols, mask, cellSize, minX, minY, MetricGrid(
                    m => m.SunHours, 12), "Direct-sun hours, December 21", "h", MapPalette.SunScale, overlays, winter,
                15.0, null, null, winterOptions);
            string winterSvg = Path.ChangeExtension(winter, ".svg");
            SpatialHeatMapRenderer.RenderGridSvg(rows, cols, mask, cellSize, minX, minY, MetricGrid(
                    m => m.SunHours, 12), "Direct-sun hours, December 21", "h", MapPalette.SunScale, overlays, winterSvg,
                15.0, null, null, winterOptions);

            string dliTitle = $"Daily Light Integral, {date:MMM} {date.Day} (mol/m2/day)";
            // The DLI file is named by month and day, so its name changes with the analysed date.
            string dli = Path.Combine(outDir, $"dli_{date:MMdd}.png");
            SpatialHeatMapRenderer.RenderGrid(rows, cols, mask, cellSize, minX, minY, MetricGrid(
                m => m.DliMolPerM2Day, date.Month, true), dliTitle, "mol/m2/d", MapPalette.HeatScale, overlays, dli,
                null, null, null, dliOptions);
            string dliSvg = Path.ChangeExtension(dli, ".svg");
            SpatialHeatMapRenderer.RenderGridSvg(rows, cols, mask, cellSize, minX, minY, MetricGrid(
                m => m.DliMolPerM2Day, date.Month, true), dliTitle, "mol/m2/d", MapPalette.HeatScale, overlays, dliSvg,
                null, null, null, dliOptions);

            return new List<string> { summer, summerSvg, winter, winterSvg, dli, dliSvg };
        }

        /// <summary>Plant flags for a map: orange for over-exposed, red for under-shaded or
        /// lacking light, yellow for marginal. Zones are not flagged.</summary>
        private static List<SpatialHeatMapRenderer.PlantFlag> FlagsFor(List<UnderShadedResult> results, IReadOnlyList<PlantInstanceDefinition> instances)
        {
            var flags = new List<SpatialHeatMapRenderer.PlantFlag>();
            if (results == null) return flags;

            var byId = instances.ToDictionary(i => i.Id);
            foreach (var result in results)
            {
                // Results for instances no longer in the scene are skipped.
                if (!byId.TryGetValue(result.InstanceId, out var instance)) continue;
                // Zones are never flagged, even when they have a result.
                if (SceneState.Current.TryGetAreaBoundary(instance.Id, out _)) continue;

                // Over-exposure takes precedence. A plant that is both over-exposed and
                // under-shaded gets only the orange flag, and each plant gets at most one flag.
                if (result.IsOverExposed)
                    flags.Add(new SpatialHeatMapRenderer.PlantFlag(instance.XMeters, instance.YMeters, 240, 130, 20));
                else if (result.IsUnderShaded || result.IsLightDeficientByDli || result.Verdict == LightVerdict.Unsuitable)
                    flags.Add(new SpatialHeatMapRenderer.PlantFlag(instance.XMeters, instance.YMeters, 215, 40, 40));
                else if (result.Verdict == LightVerdict.Marginal)
                    flags.Add(new SpatialHeatMapRenderer.PlantFlag(instance.XMeters, instance.YMeters, 245, 210, 40));
            }
            return flags;
        }

        /// <summary>The four season dates of a year (equinoxes and solstices) with their label
        /// and map key; the solstice labels follow the hemisphere.</summary>
        public static List<(DateTime Date, string Label, string Key)> SeasonDates(double latitudeDegrees, int year)
        {
            // Latitude 0 counts as northern.
            bool northern = latitudeDegrees >= 0.0;
            return new List<(DateTime Date, string Label, string Key)>
            {
                (new DateTime(year, 3, 21), "equinox", "shadow_mar"),
                (new DateTime(year, 6, 21), northern ? "longest day" : "shortest day", "shadow_jun"),
                (new DateTime(year, 9, 21), "equinox", "shadow_sep"),
                (new DateTime(year, 12, 21), northern ? "shortest day" : "longest day", "shadow_dec"),
            };
        }

        /// <summary>Shade-hours maps (PNG plus SVG) for the four season dates, each flagging the
        /// plants the shadow analysis rates for that date. Returns the written file paths.</summary>
        public static List<string> ExportSeasonShadowMaps(double analysisYearOffset, int year, string outputDirectory = null)
        {
            var scene = SceneState.Current;
            var instances = scene.Instances;
            if (instances.Count == 0) return new List<string>();

            var library = scene.Library;
            double latitude = GetSiteLatitudeDegrees();
            double longitude = GetSiteLongitudeDegrees();
            var site = new LightSite
            {
                LatitudeDegrees = latitude,
                LongitudeDegrees = longitude,
                TimezoneOffsetHours = System.Math.Round(longitude / 15.0),
                TimeStepMinutes = 15.0,
                SkyRings = 4,
                SkySectors = 12,
            };
            ClimateService.ApplyTo(site);

            var excludedIds = new HashSet<int>(NonCasterInstanceIds());
            var crowns = new List<Crown>();
            foreach (var instance in instances)
            {
                double age = instance.AgeAt(analysisYearOffset);
                if (age < 0 || excludedIds.Contains(instance.Id)) continue;
                var species = library.Get(instance.SpeciesId);
                var state = GrowthModel.Compute(species, age);
                crowns.Add(BuildCrown(instance, species, state, PlantGeometry.FoliageCylinder(instance, state)));
            }

            var slabs = BuildShadeSlabs();
            var grid = BuildSceneGrid(instances, slabs);
            var mask = new bool[grid.Rows, grid.Cols];
            for (int i = 0; i < grid.Rows; i++)
                for (int j = 0; j < grid.Cols; j++)
                    mask[i, j] = true;

            var overlays = crowns.Select(cr => new SpatialHeatMapRenderer.Overlay(cr.XMeters, cr.YMeters, cr.AMeters, cr.AMeters)).ToList();
            // With no outputDirectory, a timestamped folder under the temp path is used.
            string outDir = outputDirectory ?? Path.Combine(Path.GetTempPath(), "RevitLandscapePlugin_ShadowReports", $"SeasonShadowMaps_{DateTime.Now:yyyyMMdd_HHmmss}");
            string structuresNote = slabs.Count > 0
                ? $" {slabs.Count} shade structure/greenhouse roof(s) counted (dashed outline): their shadow moves across the ground with the sun, and a net lets the share it transmits through."
                : " No shade structure or greenhouse is in the scene, so none is counted.";

            var files = new List<string>();
            foreach (var (seasonDate, label, key) in SeasonDates(latitude, year))
            {
                // Only the season date's own month is analysed, so the returned map is indexed by
                // that month.
                var metrics = LightAnalyzer.AnalyzePoints(grid.Points, crowns, site, new List<int> { seasonDate.Month }, seasonDate.Day, null, slabs)[seasonDate.Month];

                var shade = new double[grid.Rows, grid.Cols];
                double possibleMax = 0.0;
                for (int row = 0; row < grid.Rows; row++)
                {
                    for (int col = 0; col < grid.Cols; col++)
                    {
                        var cell = metrics[row * grid.Cols + col];
                        possibleMax = System.Math.Max(possibleMax, cell.PossibleHours);
                        // Shade is usable sun minus direct sun, floored at 0. For example, 12.5 h
                        // possible and 8 h of sun gives 4.5 h of shade.
                        shade[row, col] = System.Math.Max(0.0, cell.PossibleHours - cell.SunHours);
                    }
                }

                // A full Analyze run per season date rates the plants for that date, always with
                // structures included. Each run overwrites LastSeasonMonths, so after this export
                // it holds the months from the December run.
                var flags = FlagsFor(Analyze(analysisYearOffset, seasonDate, out _, out _, true), instances);
                int flagged = flags.Count;
                string title = $"Shade hours, {label} ({seasonDate:d MMM})";
                // The caption is built from pieces where only some are interpolated strings.
                // "{stats}" sits in a plain literal, so its braces reach the renderer unchanged.
                // Adding a $ to that piece would make it fail to compile or consume the
                // placeholder.
                string caption = $"What it shows: how many hours of the day each spot of ground is in shade on {seasonDate:d MMMM} ({label}), counted every 15 minutes between sunrise and sunset ({possibleMax:0.#} h of usable sun that day). "
                    + "Shade comes from tree crowns (a leafy crown blocks most of the beam, a thin one only some)."
                    + structuresNote
                    + "\nReading it: seen from directly above (plan, no perspective); values are printed every metre; pale = sunny all day, dark = shaded most of the day. The scale is the same on all four dates (0 to 15 h) so the seasons can be compared directly. Circles are crowns. "
                    + (flagged > 0
                        ? $"Flags on plants rated for this date: YELLOW = marginal, ORANGE = over-exposed, RED = under-shaded ({flagged} flagged). "
                        : "No plant is flagged on this date. ")
                    + "Range on this map: {stats}.";
                var options = SpatialHeatMapRenderer.SceneOptions(caption, flags, key);

                // Files are named by month and day, so four distinct names come from each year.
                string png = Path.Combine(outDir, $"shade_{seasonDate:MMdd}.png");
                SpatialHeatMapRenderer.RenderGrid(grid.Rows, grid.Cols, mask, grid.CellSize, grid.MinX, grid.MinY, shade,
                    title, "h", MapPalette.ShadeScale, overlays, png, 15.0, null, null, options);
                string svg = Path.ChangeExtension(png, ".svg");
                SpatialHeatMapRenderer.RenderGridSvg(grid.Rows, grid.Cols, mask, grid.CellSize, grid.MinX, grid.MinY, shade,
                    title, "h", MapPalette.ShadeScale, overlays, svg, 15.0, null, null, options);
                files.Add(png);
                files.Add(svg);
            }
            return files;
        }
    }
}
