/*
 * Turns a maintenance schedule result and the shared scene into image files under the temp folder
 * "RevitLandscapePlugin_MaintenanceReports" and returns their paths. The heat-map export collects
 * crowns, area polygons and hedges from SceneState.Current and builds one padded grid over all of
 * them. It paints each feature's annual hours into two aligned layers and divides them by cell
 * area, then renders each layer as PNG and SVG. The bar chart groups operations by name and month,
 * and the crew chart reruns the workload service with and without the scene's restriction. Names
 * carry a second-resolution timestamp, so two exports in the same second reuse the same folder or
 * file name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Maintenance;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Spatial;
using RevitLandscapePlugin.TestScene;

namespace RevitLandscapePlugin.Services
{
    /// <summary>
    /// Maintenance heat maps (PNG with an SVG beside each), the stacked bar chart of hours per task category
    /// per month and the crew size lines without and with the scene's outdoor-hours restriction.
    /// </summary>
    public static class MaintenanceChartService
    {
        /// <summary>
        /// Index 0 is January, matching the op.Month - 1 indexing of the bar chart, and both charts
        /// use this array as x-axis labels.
        /// </summary>
        private static readonly string[] MonthNames =
        {
            "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"
        };

        /// <summary>Operation names counted in the tree-only intensity map.</summary>
        private static readonly HashSet<string> TreeRelevantCategories = new(StringComparer.OrdinalIgnoreCase)
        {
            "pruning", "harvest", "spraying", "soil", "leaves", "fruit care"
        };

        /// <summary>
        /// Caption printed with the intensity maps: what the map shows and how to read it.
        /// </summary>
        private const string IntensityCaption =
            "What it shows: the maintenance effort per square metre over a year - worker-hours per m2 per year, " +
            "summed over the tasks counted in this map (pruning, harvest, spraying, soil work, mowing ...). Colours use a log scale " +
            "from 0.01 to 10 worker-h/m2/yr, because a tightly tended shrub and a mown lawn differ by orders of magnitude.\n" +
            "Reading it: values are printed every metre; red = intensively worked (a lot of labour on a small " +
            "area), pale = rarely touched. Circles are crowns. Range on this map: {stats}.";

        /// <summary>
        /// Renders the all-tasks intensity map and the tree-tasks-only intensity map (worker-hours per m2 per year),
        /// each as PNG and SVG, into a timestamped folder under the temp directory, and returns the file paths.
        /// Returns an empty list when the scene has no crowns, areas or hedges.
        /// </summary>
        public static List<string> ExportSpatialHeatMaps(MaintenanceScheduleResult result)
        {
            // The scene singleton is read here, so the maps reflect the scene as it is at call
            // time, not as it was when the result was computed.
            SceneState scene = SceneState.Current;
            PlantLibrary library = scene.Library;
            double currentYearOffset = scene.CurrentAnalysisYearOffset;

            // Crown circles at the current analysis year; a plant with an area boundary is painted as its
            // polygon below instead.
            List<(int Id, double X, double Y, double R)> crowns = new();
            var overlays = new List<SpatialHeatMapRenderer.Overlay>();
            foreach (PlantInstanceDefinition instance in scene.Instances)
            {
                // A negative age means the plant does not exist yet at the analysis year, so it
                // adds no crown, overlay or extent.
                double age = instance.AgeAt(currentYearOffset);
                if (age < 0) continue;
                if (scene.TryGetAreaBoundary(instance.Id, out _)) continue;

                // The crown radius is the radius of the foliage cylinder from the species growth
                // state at this age.
                GrowthState growth = GrowthModel.Compute(library.Get(instance.SpeciesId), age);
                CylinderVolume cyl = PlantGeometry.FoliageCylinder(instance, growth);
                double extent = cyl.RadiusMeters;
                crowns.Add((instance.Id, instance.XMeters, instance.YMeters, extent));
                // Overlays are drawn on every map, including the tree-only ones, so all four files
                // show the same crown outlines.
                overlays.Add(new SpatialHeatMapRenderer.Overlay(instance.XMeters, instance.YMeters, extent, 0));
            }

            var areaPolygons = new List<(int Id, List<PointXY> Boundary)>();
            foreach (PlantInstanceDefinition instance in scene.Instances)
            {
                // A boundary needs at least three points to form a polygon; a plant whose boundary
                // has fewer points was also skipped as a crown above, so it is not painted.
                if (scene.TryGetAreaBoundary(instance.Id, out List<PointXY>? boundary) && boundary != null && boundary.Count >= 3)
                {
                    areaPolygons.Add((instance.Id, boundary));
                }
            }

            // The extent is half the hedge width plus a 0.5 m margin, so a 1.2 m wide hedge covers
            // 1.1 m on each side of its centre line.
            var hedges = scene.Hedges
                .Select(h => (h.Id, h.X0Meters, h.Y0Meters, h.X1Meters, h.Y1Meters, Extent: h.WidthMeters / 2 + 0.5))
                .ToList();

            // Returns before any folder name is built, so an empty scene writes nothing.
            if (crowns.Count == 0 && areaPolygons.Count == 0 && hedges.Count == 0) return new List<string>();

            // Hours of the tree-relevant operations per plant.
            var annualHoursForTreeCategories = result.Operations
                .Where(o => TreeRelevantCategories.Contains(o.OperationName))
                .GroupBy(o => o.InstanceId)
                .ToDictionary(g => g.Key, g => g.Sum(o => o.Hours));
            // Plants missing from the per-instance totals count as 0 hours, so they are painted
            // with no intensity but still shown.
            double HoursAll(int id) => result.AnnualHoursByInstance.TryGetValue(id, out double v) ? v : 0;
            // Tree hours are the per-instance sums over operation names in TreeRelevantCategories,
            // matched case-insensitively.
            double HoursTree(int id) => annualHoursForTreeCategories.TryGetValue(id, out double v) ? v : 0;

            // Plan extent over every crown, area and hedge, padded by 5 m on each side.
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            // The starting values MaxValue and MinValue make the first point set all four bounds.
            void Expand(double px, double py)
            {
                if (px < minX) minX = px;
                if (px > maxX) maxX = px;
                if (py < minY) minY = py;
                if (py > maxY) maxY = py;
            }
            foreach ((_, double x, double y, double r) in crowns)
            {
                // A crown contributes its bounding square, from centre minus radius to centre plus
                // radius.
                Expand(x - r, y - r);
                Expand(x + r, y + r);
            }
            foreach ((_, List<PointXY> boundary) in areaPolygons)
            {
                foreach (PointXY p in boundary) Expand(p.X, p.Y);
            }
            foreach ((_, double x0, double y0, double x1, double y1, _) in hedges)
            {
                Expand(x0, y0); Expand(x1, y1);
            }

            minX -= 5;
            minY -= 5;
            maxX += 5;
            maxY += 5;
            // The span floor keeps the cell-count division finite, and the 5 m padding already
            // makes each span at least 10 m.
            double spanX = Math.Max(1e-6, maxX - minX);
            double spanY = Math.Max(1e-6, maxY - minY);

            // ~0.5 m cells, coarsened until the grid holds at most 10,000 cells.
            double cell = 0.5;
            // Truncation means the grid can cover slightly less than the span; a 23.7 m span at
            // 0.5 m gives 47 columns.
            int cols = Math.Max(1, (int)(spanX / cell));
            int rows = Math.Max(1, (int)(spanY / cell));

            // Each pass grows the cell by 30 %; 100 m by 80 m goes 200×160, 153×123, 118×94 and
            // stops at 91×72 with cells of about 1.1 m. The long product avoids int overflow on
            // huge extents.
            while ((long)cols * rows > 10000L)
            {
                cell *= 1.3;
                cols = Math.Max(1, (int)(spanX / cell));
                rows = Math.Max(1, (int)(spanY / cell));
            }

            // Every cell is marked inside, so the renderers draw the whole rectangle with no
            // clipping.
            var insideMask = new bool[rows, cols];
            for (int ry = 0; ry < rows; ry++)
            {
                for (int cx = 0; cx < cols; cx++) insideMask[ry, cx] = true;
            }

            // One intensity layer for all tasks and one for the tree-relevant tasks only.
            double[,] intensityCircles = new double[rows, cols];
            double[,] intensityTree = new double[rows, cols];

            foreach ((int id, double x, double y, double r) in crowns)
            {
                // Both layers use the same grid origin, cell size and footprint, and only the
                // hours differ, so the two maps line up cell for cell.
                CoveragePainter.PaintCircle(intensityCircles, rows, cols, cell, minX, minY, x, y, r, HoursAll(id));
                CoveragePainter.PaintCircle(intensityTree, rows, cols, cell, minX, minY, x, y, r, HoursTree(id));
            }
            foreach ((int id, List<PointXY> boundary) in areaPolygons)
            {
                // The painter gets the polygon's bounding box, its box centre and a
                // point-in-polygon test for the cell positions it checks.
                double ptMinX = boundary.Min(q => q.X), ptMinY = boundary.Min(q => q.Y), ptMaxX = boundary.Max(q => q.X), ptMaxY = boundary.Max(q => q.Y);
                CoveragePainter.Paint(intensityCircles, rows, cols, cell, minX, minY, ptMinX, ptMinY, ptMaxX, ptMaxY, (ptMinX + ptMaxX) / 2, (ptMinY + ptMaxY) / 2, (cx, cy) => PolygonGeometry.Contains(boundary, cx, cy), HoursAll(id));
                CoveragePainter.Paint(intensityTree, rows, cols, cell, minX, minY, ptMinX, ptMinY, ptMaxX, ptMaxY, (ptMinX + ptMaxX) / 2, (ptMinY + ptMaxY) / 2, (cx, cy) => PolygonGeometry.Contains(boundary, cx, cy), HoursTree(id));
            }
            foreach ((int id, double x0, double y0, double x1, double y1, double extent) in hedges)
            {
                // The hedge box is the segment's box grown by the extent, and the test keeps
                // points within the extent of the segment, which forms a capsule shape.
                double segMinX = Math.Min(x0, x1) - extent, segMinY = Math.Min(y0, y1) - extent, segMaxX = Math.Max(x0, x1) + extent, segMaxY = Math.Max(y0, y1) + extent;
                CoveragePainter.Paint(intensityCircles, rows, cols, cell, minX, minY, segMinX, segMinY, segMaxX, segMaxY, (x0 + x1) / 2, (y0 + y1) / 2, (cx, cy) => DistanceToSegment(cx, cy, x0, y0, x1, y1) <= extent, HoursAll(id));
                CoveragePainter.Paint(intensityTree, rows, cols, cell, minX, minY, segMinX, segMinY, segMaxX, segMaxY, (x0 + x1) / 2, (y0 + y1) / 2, (cx, cy) => DistanceToSegment(cx, cy, x0, y0, x1, y1) <= extent, HoursTree(id));
            }
            // Hours per cell become hours per m2.
            foreach (double[,] layer in new[] { intensityCircles, intensityTree })
            {
                for (int ry = 0; ry < rows; ry++)
                {
                    // With 0.5 m cells the area is 0.25 m2, so 2 hours in a cell becomes 8
                    // worker-h/m2/yr.
                    for (int cx = 0; cx < cols; cx++) layer[ry, cx] /= cell * cell;
                }
            }

            string folder = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                "RevitLandscapePlugin_MaintenanceReports",
                $"SpatialHeatMap_{DateTime.Now:yyyyMMdd_HHmmss}");

            var paths = new List<string>();

            {
                string intensityPath = System.IO.Path.Combine(folder, "intensity_all_tasks.png");
                // The log scale of 0.01 to 10 must match the range stated in IntensityCaption.
                SpatialHeatMapRenderer.RenderGrid(
                    rows,
                    cols,
                    insideMask,
                    cell,
                    minX,
                    minY,
                    intensityCircles,
                    "All tasks - intervention intensity",
                    "worker-h/m2/yr",
                    MapPalette.HeatScale,
                    overlays,
                    intensityPath,
                    options: SpatialHeatMapRenderer.SceneOptions(IntensityCaption, null, "intensity_all"),
                    logScaleMin: 0.01,
                    logScaleMax: 10);
                paths.Add(intensityPath);

                // The SVG keeps the PNG's base name and gets the same grid, palette, overlays and
                // scale.
                string intensitySvgPath = System.IO.Path.ChangeExtension(intensityPath, ".svg");
                SpatialHeatMapRenderer.RenderGridSvg(
                    rows,
                    cols,
                    insideMask,
                    cell,
                    minX,
                    minY,
                    intensityCircles,
                    "All tasks - intervention intensity",
                    "worker-h/m2/yr",
                    MapPalette.HeatScale,
                    overlays,
                    intensitySvgPath,
                    logScaleMin: 0.01,
                    logScaleMax: 10,
                    options: SpatialHeatMapRenderer.SceneOptions(IntensityCaption, null, "intensity_all"));
                paths.Add(intensitySvgPath);
            }

            // Tree-relevant operations only.
            {
                // The tree map reuses the grid, mask and overlays and differs only in its layer,
                // title and file tag.
                string treeIntervPath = System.IO.Path.Combine(folder, "intensity_pruning_harvest_spraying_soil_leaves.png");
                SpatialHeatMapRenderer.RenderGrid(
                    rows,
                    cols,
                    insideMask,
                    cell,
                    minX,
                    minY,
                    intensityTree,
                    "Pruning, harvest, spraying, soil, leaves only - intervention intensity",
                    "worker-h/m2/yr",
                    MapPalette.HeatScale,
                    overlays,
                    treeIntervPath,
                    options: SpatialHeatMapRenderer.SceneOptions(IntensityCaption, null, "intensity_tree"),
                    logScaleMin: 0.01,
                    logScaleMax: 10);
                paths.Add(treeIntervPath);

                string treeIntervSvgPath = System.IO.Path.ChangeExtension(treeIntervPath, ".svg");
                SpatialHeatMapRenderer.RenderGridSvg(
                    rows,
                    cols,
                    insideMask,
                    cell,
                    minX,
                    minY,
                    intensityTree,
                    "Pruning, harvest, spraying, soil, leaves only - intervention intensity",
                    "worker-h/m2/yr",
                    MapPalette.HeatScale,
                    overlays,
                    treeIntervSvgPath,
                    logScaleMin: 0.01,
                    logScaleMax: 10,
                    options: SpatialHeatMapRenderer.SceneOptions(IntensityCaption, null, "intensity_tree"));
                paths.Add(treeIntervSvgPath);
            }

            // Paths are ordered as all-tasks PNG, all-tasks SVG, tree PNG, tree SVG.
            return paths;
        }

        /// <summary>
        /// Distance from the point (px, py) to the segment from (x0, y0) to (x1, y1).
        /// </summary>
        private static double DistanceToSegment(double px, double py, double x0, double y0, double x1, double y1)
        {
            // The projection parameter t is clamped to [0,1]. For the segment (0,0)-(4,0) and the
            // point (5,3), t = 20/16 = 1.25, which clamps to 1, giving the closest point (4,0) and
            // a distance of about 3.16. A segment of near-zero length uses t = 0, the distance to
            // its start point.
            double dx = x1 - x0, dy = y1 - y0;
            double lenSq = dx * dx + dy * dy;
            double t = lenSq > 1e-9 ? Math.Max(0, Math.Min(1, ((px - x0) * dx + (py - y0) * dy) / lenSq)) : 0;
            double cx = x0 + t * dx, cy = y0 + t * dy;
            double ex = px - cx, ey = py - cy;
            return Math.Sqrt(ex * ex + ey * ey);
        }

        /// <summary>Stacked bar chart of worker-hours per task category per month; null when there are no operations.</summary>
        public static string? ExportCategoryBarChart(MaintenanceScheduleResult result)
        {
            // Names that differ only by case are merged; Distinct keeps the first spelling met,
            // which becomes the legend label.
            List<string> categories = result.Operations
                .Select(o => o.OperationName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (categories.Count == 0) return null;

            List<double[]> series = categories
                .Select(category =>
                {
                    double[] monthly = new double[12];
                    // Every category rescans all operations, so the cost grows with categories
                    // times operations.
                    foreach (ScheduledOperation op in result.Operations.Where(o => string.Equals(o.OperationName, category, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Month must be 1 to 12; any other value throws an index error.
                        monthly[op.Month - 1] += op.Hours;
                    }
                    return monthly;
                })
                .ToList();

            string path = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                "RevitLandscapePlugin_MaintenanceReports",
                $"CategoryChart_{DateTime.Now:yyyyMMdd_HHmmss}.png");
            // The series list is built in category order, so each stack layer matches its legend
            // label.
            MaintenanceChartRenderer.RenderStackedBarChart(MonthNames, categories, series, "Monthly workload by category", "worker-hours / month", path);
            return path;
        }

        /// <summary>
        /// Line chart of workers needed per month without an outdoor-hours restriction and, when the scene has one,
        /// under that restriction, with the annual average FTE of the current result as reference line.
        /// </summary>
        public static string ExportCrewSizeChart(MaintenanceScheduleResult currentResult, MaintenanceWorkforceProfile? currentWorkforce)
        {
            // Without a workforce profile, 8 paid hours per day is assumed for both runs.
            double paidHoursPerDay = currentWorkforce?.PaidHoursPerDay ?? 8;
            // The baseline is a fresh workload run with no restriction; it does not reuse
            // currentResult.
            MaintenanceScheduleResult baseline = MaintenanceWorkloadService.RunWithWorkforce(MaintenanceWorkforceProfile.NoRestriction(paidHoursPerDay));
            HeatRestriction? restriction = SceneState.Current.HeatRestriction;

            var labels = new List<string> { "No outdoor-hours restriction" };
            var series = new List<double[]> { baseline.WorkersNeededByMonth };
            // The chart has one line, or two when the scene defines a restriction, and both runs
            // use the same paid hours.
            if (restriction is not null)
            {
                labels.Add(restriction.Describe());
                series.Add(MaintenanceWorkloadService.RunWithWorkforce(MaintenanceWorkforceProfile.WithHeatRestriction(paidHoursPerDay, restriction)).WorkersNeededByMonth);
            }

            string path = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                "RevitLandscapePlugin_MaintenanceReports",
                $"CrewSizeChart_{DateTime.Now:yyyyMMdd_HHmmss}.png");
            // The reference line comes from the caller's result, which may have used a different
            // workforce from both plotted runs.
            MaintenanceChartRenderer.RenderLineChart(
                MonthNames,
                labels,
                series,
                currentResult.FteAnnual,
                $"annual average FTE = {currentResult.FteAnnual:0.##}",
                "Crew size by month",
                "workers needed per working day",
                path);
            return path;
        }

        /// <summary>
        /// Heat maps, category bar chart and crew size chart; returns the paths of every file written.
        /// </summary>
        public static List<string> ExportAllCharts(MaintenanceScheduleResult result, MaintenanceWorkforceProfile? workforce)
        {
            // The heat-map list is extended in place, so paths are ordered as heat maps, bar
            // chart, then crew chart.
            var paths = ExportSpatialHeatMaps(result);

            string? categoryChart = ExportCategoryBarChart(result);
            if (categoryChart != null) paths.Add(categoryChart);

            string crewChart = ExportCrewSizeChart(result, workforce);
            if (crewChart != null) paths.Add(crewChart);

            return paths;
        }
    }
}
