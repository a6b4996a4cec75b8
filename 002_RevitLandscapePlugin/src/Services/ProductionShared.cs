using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Production;

namespace RevitLandscapePlugin.Services
{
    /// <summary>
    /// What the two Production surfaces share: one engine run, one assumption register, one
    /// snapshot recipe. The HTML map and the command path must produce the same forecast and the
    /// same audit entry, or the two surfaces would disagree about production - so neither keeps
    /// its own copy of any of this.
    /// </summary>
    public static class ProductionShared
    {
        /// <summary>
        /// Shown under every yield map, as drawn by ExportYieldMap; it describes the crop as spread
        /// over each tree's ground radius.
        /// </summary>
        public const string MapCaption =
            "Forecast fresh harvest in t/ha: each tree's crop spread over the ground it occupies "
          + "(half the distance to its nearest neighbour). An estimate from the library's yield "
          + "curves and the site factors.";

        // ----- who produces ----------------------------------------------------------------

        public static bool IsProductive(PlantSpeciesData? species, PlantLibrary library)
        {
            // A missing species never produces. Otherwise a tree produces if the library resolves
            // a production profile for it or its species carries a non-empty yield curve.
            if (species == null) return false;
            var profile = ProductionProfiles.Resolve(species, library.Get);
            return profile != null || (species.Impacts?.YieldCurve is { Count: > 0 });
        }

        public static ProductionEngine.Context Context(
            ProjectProductionData data, Func<string, PlantSpeciesData?> species)
            => new ProductionEngine.Context { Project = data, SpeciesById = species };

        public static List<ProductionForecast> RunAll(
            ProductionGather g, ProjectProductionData data, Func<string, PlantSpeciesData?> species)
            => ProductionEngine.RunAll(g.Plants, Context(data, species));

        // ----- the audit trail -------------------------------------------------------------

        public static ForecastRecord Snapshot(ProductionForecast f, ProjectProductionData data)
        {
            // The fingerprint covers only these inputs. Two forecasts with the same scenario,
            // start, horizon, zone settings and assumptions get the same hash whatever they
            // output.
            var payload = JsonSerializer.Serialize(new
            {
                scenario = f.Scenario,
                startYear = data.StartYear,
                horizon = data.HorizonYears,
                zoneSystems = data.ZoneSystems,
                zoneManagementLevels = data.ZoneManagementLevels,
                assumptions = f.Assumptions
            });
            string hash;
            // The hash is the first 16 hex characters (64 bits) of SHA-256 over the UTF-8 JSON, so
            // it follows the serializer's field order.
            using (var sha = SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(payload))).Replace("-", "").Substring(0, 16);

            // SiteKg is copied with ToList, so later changes to the forecast's array do not
            // rewrite the stored record.
            var record = new ForecastRecord
            {
                CreatedAt = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                ScenarioId = f.Scenario?.Id,
                StartYear = f.StartYear,
                InputsJson = payload,
                InputsHash = hash,
                SiteKgByYear = f.SiteKg.ToList()
            };
            // Every snapshot is appended to the project's forecasts; calling twice records two
            // entries.
            data.Forecasts.Add(record);
            return record;
        }

        // ----- where the map draws ---------------------------------------------------------

        /// <summary>
        /// The grid covering every tree's footprint, reaching <paramref name="margin"/> past the
        /// outermost one.
        /// </summary>
        /// <param name="footprints">One (x, y, footprint radius) per tree.</param>
        public static (double minX, double minY, int columns, int rows, double cell) SiteGrid(
            IEnumerable<(double x, double y, double footprint)> footprints, double margin = 10.0)
        {
            var trees = footprints.ToList();
            // With no trees, a single 2 m cell at the origin.
            if (trees.Count == 0) return (0, 0, 1, 1, 2.0);
            var minX = trees.Min(p => p.x - p.footprint) - margin;
            var maxX = trees.Max(p => p.x + p.footprint) + margin;
            var minY = trees.Min(p => p.y - p.footprint) - margin;
            var maxY = trees.Max(p => p.y + p.footprint) + margin;

            // Keep the grid small enough that building it never stalls the panel, however
            // large the project is. The cell only grows.
            var cell = 2.0;
            // Each pass grows the cell by 1.25 until the cell count is at most 10,000. A 400 x 300
            // m extent takes 2, 2.5, 3.125, then 3.90625 m, giving 103 x 77 = 7,931 cells.
            while (true)
            {
                var columns = Math.Max(1, (int)Math.Ceiling((maxX - minX) / cell));
                var rows = Math.Max(1, (int)Math.Ceiling((maxY - minY) / cell));
                // Multiplied as long so a fine cell on a huge site cannot overflow int before the
                // check.
                if ((long)columns * rows <= 10000) return (minX, minY, rows, columns, cell);
                cell *= 1.25;
            }
        }

        /// <summary>
        /// Every tree counts as at least 1 m across, and the grid reaches 6 m past the outermost
        /// footprint.
        /// </summary>
        public static (double minX, double minY, int columns, int rows, double cell) Grid(ProductionGather g)
            => SiteGrid(g.Trees.Select(t => (t.X, t.Y, Math.Max(1.0, t.CrownRadiusM))), 6.0);

        /// <summary>The strongest per-m² crop anywhere on the site over the peak, first and last
        /// years, or 0.1 when nothing fruits. This is the ceiling both maps scale a SINGLE year by.</summary>
        public static double MaxTha(ProductionForecast f, ProductionGather g)
        {
            var (minX, minY, rows, columns, cell) = Grid(g);
            var grounds = YieldMap.GroundRadii(g.Trees);
            double max = 0;
            // Only the peak, last and first years are sampled. Distinct avoids building the same
            // year's grid twice, as when the peak is the first year.
            int peak = Array.IndexOf(f.SiteKg, f.SiteKg.Max());
            foreach (int y in new[] { peak, f.Horizon - 1, 0 }.Distinct())
            {
                var kg = f.Plants.ToDictionary(p => p.InstanceId, p => p.Kg[y]);
                var (kilograms, uniform) = YieldMap.Grid(
                    g.Trees, kg, grounds, minX, minY, rows, columns, cell);
                for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                    if (uniform[r, c] && kilograms[r, c] > max) max = kilograms[r, c];
            }
            // The 0.1 floor keeps the colour scale from collapsing to zero when nothing fruits.
            return Math.Max(0.1, max);
        }

        /// <summary>
        /// Render one year of the forecast as a crop map, PNG + SVG. <paramref name="fixedMax"/>
        /// pins the colour scale so two years - a before/after pair - are drawn on one ruler.
        /// </summary>
        public static string ExportYieldMap(
            ProductionForecast f, ProductionGather g, int yearIndex, string outputDirectory,
            double? fixedMax = null, string? reportKey = null)
        {
            System.IO.Directory.CreateDirectory(outputDirectory);
            var (minX, minY, rows, columns, cell) = Grid(g);
            var grounds = YieldMap.GroundRadii(g.Trees);
            var kg = f.Plants.ToDictionary(p => p.InstanceId, p => p.Kg[yearIndex]);
            var (grid, uniform) = YieldMap.Grid(
                g.Trees, kg, grounds, minX, minY, rows, columns, cell);

            // Cells not flagged uniform are drawn as zero, which matches MaxTha counting only
            // uniform cells toward the ceiling.
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                    if (!uniform[r, c]) grid[r, c] = 0;

            // Crown outlines are drawn at least 0.3 m across so small trees stay visible.
            var overlays = g.Trees.Select(t => new SpatialHeatMapRenderer.Overlay(t.X, t.Y, Math.Max(0.3, t.CrownRadiusM), 0)).ToList();
            var options = SpatialHeatMapRenderer.SceneOptions(MapCaption, null, reportKey);
            // Value labels go every six cells but never closer than 8 m; a 2 m cell labels every
            // 12 m.
            options.ValueLabelStepMeters = Math.Max(8.0, cell * 6);
            // The year shown is one-based; the index is zero-based.
            var title = $"Yield {f.Years[yearIndex]} (year {yearIndex + 1}) - {f.Scenario?.Name}";
            // Named by scenario id and calendar year, so a second export of the same year
            // overwrites the first.
            var pngPath = System.IO.Path.Combine(outputDirectory, $"yield_{f.Scenario?.Id}_{f.Years[yearIndex]}.png");
            SpatialHeatMapRenderer.RenderGrid(
                rows, columns, uniform, cell, minX, minY, grid, title, "t/ha",
                MapPalette.HeatScale, overlays, pngPath, fixedMax, options: options);
            // The SVG shares the PNG's grid, scale and options so the two files show the same map.
            SpatialHeatMapRenderer.RenderGridSvg(
                rows, columns, uniform, cell, minX, minY, grid, title, "t/ha",
                MapPalette.HeatScale, overlays, System.IO.Path.ChangeExtension(pngPath, ".svg"),
                fixedMax, options: options);
            return pngPath;
        }

        /// <summary>
        /// Cells are labelled with trees. The row "Urban-Cherry (placed) 4.9" meant "a tree of
        /// this species" and read as though the tree WAS named that.
        /// </summary>
        public static string CleanLabel(string? label) => (label ?? "").Replace(" (placed)", "").Trim();
    }
}
