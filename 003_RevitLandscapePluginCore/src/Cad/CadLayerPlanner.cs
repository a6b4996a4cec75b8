using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Cad;

/// <summary>
/// One per layer of the CAD file.
/// </summary>
public sealed class CadLayerPlan
{
    public string Layer { get; set; }
    public CadLayerInfo Info { get; set; }
    public PlantSpeciesData Species { get; set; }
    public string Note { get; set; }
    public int Items { get; set; }
    public int ToCreate { get; set; }
    public int AlreadyThere { get; set; }
    public int Ignored { get; set; }

    /// <summary>
    /// Ignored layers and zone layers never need a species.
    /// </summary>
    public bool NeedsSpecies => Info.Kind != CadLayerKind.None && Info.Kind != CadLayerKind.Zone && Species == null;
}

/// <summary>
/// What importing the file would do: the plants themselves plus the paper trail that
/// explains why each one is there and where every unanswered question came from.
/// </summary>
public sealed class CadPlan
{
    public System.Collections.Generic.List<CadLayerPlan> Layers { get; } = new();
    public System.Collections.Generic.List<PlannedPlant> Plants { get; } = new();
    public System.Collections.Generic.List<PlannedField> Fields { get; } = new();
    public System.Collections.Generic.List<PlannedZone> Zones { get; } = new();

    public System.Collections.Generic.List<string> Warnings { get; } = new();
}

/// <summary>
/// Turns a flat list of shapes into plants, fields and zones: decides which layer means what,
/// which species each name refers to, and what is already there.
/// </summary>
public static class CadPlanner
{
    /// <summary>Two plants closer than this are taken to be the same plant.  Not 0: a design export drifts.</summary>
    public const double SamePlantToleranceM = 0.15;

    /// <summary>A closed shape whose equivalent diameter is bigger than this is too big for one plant.</summary>
    private const double MaxPlantEquivalentDiameterM = 25.0;

    /// <summary>
    /// The smallest field shape that is taken at its word.  Below this, a closed shape is more
    /// likely a stray double-click or a drawing artefact than a planted area.
    /// </summary>
    private const double MinFieldAreaM2 = 0.25;

    public static CadPlan Build(
        System.Collections.Generic.IEnumerable<CadItem> items,
        PlantLibrary library,
        CadOptions options,
        System.Collections.Generic.IEnumerable<ExistingPlantRef> existing = null)
    {
        options = options ?? new CadOptions();
        var plan = new CadPlan();
        // Materialised once, because every item scans it.
        var existingRefs = (existing ?? Enumerable.Empty<ExistingPlantRef>()).ToList();
        var catalogue = library.Species.Values.ToList();

        foreach (var group in items
            .GroupBy(i => i.Layer ?? string.Empty)
            .OrderBy(g => g.Key, System.StringComparer.OrdinalIgnoreCase))
        {
            var info = CadLayerRule.Parse(group.Key);
            var lp = new CadLayerPlan { Layer = group.Key, Info = info, Items = group.Count() };
            plan.Layers.Add(lp);

            if (info.Kind == CadLayerKind.None)
            {
                lp.Ignored = lp.Items;
                lp.Note = "not converted: the name does not start with plant_, field_ or zone_";
                continue;
            }

            if (info.Kind == CadLayerKind.Zone)
            {
                PlanZone(plan, lp, info, group.ToList());
                continue;
            }

            // Species: the designer's choice when there is one, the layer's words otherwise.
            if (options.SpeciesByLayer.TryGetValue(group.Key, out var chosenId) && library.Contains(chosenId))
            {
                lp.Species = library.Get(chosenId);
                lp.Note = "chosen by you";
            }
            else
            {
                var match = CadSpeciesMatcher.Find(info.Words, catalogue);
                lp.Species = match.Species;
                lp.Note = match.Species == null ? "species not recognised: " + match.Note
                        : "species: " + match.Note;
            }

            // Without a species, every item on the layer is counted as ignored and nothing is
            // planned. NeedsSpecies then reports true.
            if (lp.Species == null) { lp.Ignored = lp.Items; continue; }

            if (info.Kind == CadLayerKind.Plant)
                PlanPlants(plan, lp, info, group.ToList(), options, existingRefs);
            else
                PlanFields(plan, lp, info, group.ToList(), options, existingRefs);
        }
        return plan;
    }

    private static void PlanZone(CadPlan plan, CadLayerPlan layer, CadLayerInfo info,
        System.Collections.Generic.List<CadItem> items)
    {
        // Only shapes of at least 3 points and 0.25 m2 count, ordered largest first. The zone
        // keeps only the largest one.
        var closed = items
            .Where(i => i.Shape == CadShape.ClosedPolyline && i.Boundary != null
                        && i.Boundary.Count >= 3
                        && RevitLandscapePlugin.Core.Geometry.PolygonGeometry.AbsoluteArea(i.Boundary) >= MinFieldAreaM2)
            .OrderByDescending(i => RevitLandscapePlugin.Core.Geometry.PolygonGeometry.AbsoluteArea(i.Boundary))
            .ToList();
        // Every item except the one outline used is counted as ignored. With no outline, all items
        // are ignored.
        layer.Ignored = items.Count - System.Math.Min(1, closed.Count);
        if (closed.Count == 0)
        { layer.Note = "no closed polyline on this layer: a zone needs a closed outline"; return; }

        plan.Zones.Add(new PlannedZone
        {
            Layer = layer.Layer,
            Name = info.ZoneName,
            Boundary = closed[0].Boundary
        });
        layer.ToCreate = 1;
        layer.Note = $"zone \"{info.ZoneName}\" outline, {RevitLandscapePlugin.Core.Geometry.PolygonGeometry.AbsoluteArea(closed[0].Boundary):0.#} m2"
                   + (closed.Count > 1 ? $" (largest of {closed.Count} shapes; a zone has one outline)" : string.Empty);
    }

    private static void PlanPlants(CadPlan plan, CadLayerPlan layer, CadLayerInfo info,
        System.Collections.Generic.List<CadItem> items, CadOptions options, System.Collections.Generic.List<ExistingPlantRef> existing)
    {
        var seen = new System.Collections.Generic.List<(double X, double Y)>();
        foreach (var item in items)
        {
            double x = item.X, y = item.Y, z = item.Z;
            double? diameter = null;
            switch (item.Shape)
            {
                case CadShape.Circle:
                    // Used as drawn. A diameter of 0.05 m or less later falls back to the default
                    // age.
                    diameter = item.DiameterM;
                    break;
                case CadShape.ClosedPolyline:
                    if (item.Boundary == null || item.Boundary.Count < 3) { layer.Ignored++; continue; }
                    var area = RevitLandscapePlugin.Core.Geometry.PolygonGeometry.AbsoluteArea(item.Boundary);
                    var c = RevitLandscapePlugin.Core.Geometry.PolygonGeometry.Centroid(item.Boundary);
                    x = c.X; y = c.Y;
                    // This is the diameter of a circle with the same area. The 25 m limit is
                    // therefore about 491 m2 (π × 12.5²).
                    diameter = 2.0 * System.Math.Sqrt(area / System.Math.PI);
                    if (diameter > MaxPlantEquivalentDiameterM)
                    {
                        layer.Ignored++;
                        plan.Warnings.Add($"{layer.Layer}: a closed shape of {area:0.#} m2 is too big for one plant - did you mean a field_ layer?");
                        continue;
                    }
                    break;
            }

            // An existing plant matches only on the same species within 0.15 m. seen holds only
            // plants created from this layer, so duplicates spread across two layers are not
            // merged. Either kind of match is counted as AlreadyThere, not Ignored.
            if (existing.Any(e => !e.IsArea
                    && string.Equals(e.SpeciesId, layer.Species.Id, System.StringComparison.OrdinalIgnoreCase)
                    && Dist(e.X, e.Y, x, y) <= SamePlantToleranceM)
                || seen.Any(p => Dist(p.X, p.Y, x, y) <= SamePlantToleranceM / 3.0))
            { layer.AlreadyThere++; continue; }

            seen.Add((x, y));
            // A closed shape's equivalent diameter feeds the growth curve the same way a circle's
            // diameter does.
            double age = info.AgeYears is double a ? a
                       : diameter is double d && d > 0.05 && options.AgeFromCircleDiameter
                           ? CadSpeciesMatcher.AgeFromCanopyWidth(layer.Species, d)
                           : options.DefaultAgeYears;
            plan.Plants.Add(new PlannedPlant
            {
                Layer = layer.Layer,
                Species = layer.Species,
                X = x, Y = y, Z = z,
                AgeYears = age,
                ZoneName = info.ZoneName
            });
            layer.ToCreate++;
        }
        if (layer.Ignored > 0 && layer.ToCreate + layer.AlreadyThere + layer.Ignored == layer.Items)
        { layer.Note += $"; {layer.Ignored} item(s) skipped"; }
    }

    private static void PlanFields(CadPlan plan, CadLayerPlan layer, CadLayerInfo info,
        System.Collections.Generic.List<CadItem> items, CadOptions options, System.Collections.Generic.List<ExistingPlantRef> existing)
    {
        foreach (var item in items)
        {
            // Circles and outlines with fewer than 3 points are counted as ignored on a field
            // layer.
            if (item.Shape != CadShape.ClosedPolyline || item.Boundary == null || item.Boundary.Count < 3)
            { layer.Ignored++; continue; }
            var area = RevitLandscapePlugin.Core.Geometry.PolygonGeometry.AbsoluteArea(item.Boundary);
            if (area < MinFieldAreaM2) { layer.Ignored++; continue; }
            var centre = RevitLandscapePlugin.Core.Geometry.PolygonGeometry.Centroid(item.Boundary);

            // A match needs the same species, centroids within 0.5 m, and an area within 2% + 0.05
            // m2.
            if (existing.Any(e => e.IsArea
                    && string.Equals(e.SpeciesId, layer.Species.Id, System.StringComparison.OrdinalIgnoreCase)
                    && Dist(e.X, e.Y, centre.X, centre.Y) <= 0.5
                    && System.Math.Abs(e.AreaM2 - area) <= 0.02 * area + 0.05))
            { layer.AlreadyThere++; continue; }

            plan.Fields.Add(new PlannedField
            {
                Layer = layer.Layer,
                Species = layer.Species,
                Boundary = item.Boundary,
                Z = item.Z,
                AreaM2 = area,
                AgeYears = info.AgeYears ?? options.DefaultAgeYears,
                ZoneName = info.ZoneName
            });
            layer.ToCreate++;
        }
        if (layer.Ignored > 0)
            layer.Note += $"; {layer.Ignored} item(s) skipped (a field layer takes closed polylines)";
    }

    /// <summary>
    /// Plan distance only; Z is not used.
    /// </summary>
    private static double Dist(double x1, double y1, double x2, double y2)
        => System.Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));
}
