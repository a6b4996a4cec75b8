/*
 * Connects the scene held in SceneState.Current to the collision analyzer and the HTML report
 * builder. Analyze drops plants that have an area boundary and runs CollisionAnalyzer on the rest.
 * ExportHtmlReport takes those results, keeps only the colliding pairs, orders them, maps each to
 * a PlantCollisionRow, and hands them to the builder in a new temp folder. Labels are looked up by
 * instance id in the current scene, so the results passed to export need to come from that same
 * scene.
 */
using RevitLandscapePlugin.Core.Collision;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Roots;
using RevitLandscapePlugin.TestScene;
using System.IO;

using JsonException = System.Text.Json.JsonException;
using JsonNode = System.Text.Json.Nodes.JsonNode;
using JsonObject = System.Text.Json.Nodes.JsonObject;
using JsonSerializerOptions = System.Text.Json.JsonSerializerOptions;
using JsonValue = System.Text.Json.Nodes.JsonValue;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// Thin UI-callable surface for the collision report, using the TestScene's
/// current scene.
/// </summary>
public static class PlantCollisionService
{
    public static List<CollisionPairResult> Analyze(double analysisYearOffset)
    {
        // A new analyzer is built on every call from the scene's species library.
        var analyzer = new CollisionAnalyzer(SceneState.Current.Library.Species);

        // Plants with a user-drawn area boundary are left out of the
        // collision analysis.
        var analyzableInstances = SceneState.Current.Instances
            .Where(i => !SceneState.Current.AreaBoundariesByInstanceId.ContainsKey(i.Id))
            .ToList();

        return analyzer.Analyze(analyzableInstances, analysisYearOffset);
    }

    /// <summary>
    /// Writes the colliding (now or within the horizon) pairs to an HTML
    /// report in a timestamped temp folder and returns the report's path.
    /// </summary>
    public static string ExportHtmlReport(double analysisYearOffset, List<CollisionPairResult> results)
    {
        // This dictionary covers every instance, including boundary ones excluded from Analyze.
        // ToDictionary throws on duplicate ids, and the byId lookups below throw
        // KeyNotFoundException for an id not in the scene.
        var byId = SceneState.Current.Instances.ToDictionary(i => i.Id);
        // Ordering puts pairs colliding now first (true sorts above false when descending). Within
        // each group it sorts by first collision offset ascending, with null offsets first, so a
        // pair pending at +5 precedes one at +12.
        var rows = results
            .Where(r => r.CollidesAtSelectedYear || r.CollidesWithinHorizon)
            .OrderByDescending(r => r.CollidesAtSelectedYear)
            .ThenBy(r => r.FirstCollisionYearOffsetFromNow)
            .Select(r => new PlantCollisionRow
            {
                PlantALabel = byId[r.InstanceAId].Label,
                PlantBLabel = byId[r.InstanceBId].Label,
                CollisionType = r.Type == CollisionType.Root ? "Root" : "Foliage",
                CollidesNow = r.CollidesAtSelectedYear,
                DistanceMeters = r.DistanceMeters,
                RootOverlapPercent = r.Type == CollisionType.Root ? r.OverlapPercent : null,
                RootRating = r.Type == CollisionType.Root ? RootOverlap.Label(r.Rating) : null,
                FirstCollisionYearOffset = r.FirstCollisionYearOffsetFromNow
            })
            .ToList();

        // The timestamp has one-second resolution, so two exports in the same second share a
        // folder and the second overwrites the first report.
        var outDir = Path.Combine(Path.GetTempPath(), "RevitLandscapePlugin_PlantCollisionReports",
            $"Report_{DateTime.Now:yyyyMMdd_HHmmss}");

        return PlantCollisionHtmlReportBuilder.Build(
            outputDirectory: outDir,
            reportTitle: "Landscape Plant Collision Report",
            generatedAt: DateTime.Now,
            analysisYearOffset: analysisYearOffset,
            rows: rows);
    }
}
