/*
 * Decides which plants and zones a report covers and builds the fact list of each zone chapter.
 * ZoneOf settles a plant's zone, and Members groups the plants that are live in the current
 * analysis year by that zone. Resolve turns the report options into a set of plant ids and a
 * label, where null ids mean the whole site. ZoneChapters narrows each zone's members to that set
 * and attaches Facts, and Bounds gives the framing rectangle for any set of ids. Every method
 * reads SceneState.Current when called, so results follow the scene and analysis-year offset of
 * that moment.
 */
using System.Globalization;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Reporting;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Core.Tolerance;
using RevitLandscapePlugin.TestScene;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// The report's areas. A SITE REPORT covers every leaf zone that has live
/// plants; a ZONE REPORT is one of those chapters, with its own soil and
/// water test; a SELECTION REPORT covers exactly the picked plants. Each
/// image of such a report is framed on the area it covers, so a colour map
/// always shows the facts of its own page.
/// </summary>
public static class ReportScopeService
{
    /// <summary>
    /// The leaf zone a plant belongs to - its own ZoneId when assigned, else
    /// the leaf zone whose outline holds it, else the zone the scene assigns it.
    /// </summary>
    public static SiteZone? ZoneOf(PlantInstanceDefinition instance)
    {
        var rt = SceneState.Current;
        // An explicit ZoneId wins only when it matches an existing zone; an id with no matching
        // zone falls through to the outline test instead of returning null.
        if (!string.IsNullOrEmpty(instance.ZoneId))
        {
            SiteZone? by = rt.Zones.FirstOrDefault(z => z.Id == instance.ZoneId);
            if (by != null)
            {
                return by;
            }
        }
        // Zones are tried in list order, so where outlines overlap the first outlined zone holding
        // the point takes the plant; zones without an outline are reached only through
        // GetZoneForInstance.
        return rt.Zones.FirstOrDefault(
                   z => z.HasBoundary && PolygonGeometry.Contains(z.Boundary, instance.XMeters, instance.YMeters))
               ?? rt.GetZoneForInstance(instance);
    }

    /// <summary>Live (planted, age not negative) plants grouped by leaf zone.</summary>
    public static Dictionary<string, List<int>> Members()
    {
        var rt = SceneState.Current;
        double offset = rt.CurrentAnalysisYearOffset;
        var groups = new Dictionary<string, List<int>>();
        // A plant is live when its age at the current offset is zero or more; plants planted after
        // the analysed year are left out.
        foreach (PlantInstanceDefinition instance in rt.Instances.Where(i => i.AgeAt(offset) >= 0))
        {
            SiteZone? zone = ZoneOf(instance);
            // Plants with no zone are dropped and so appear in no zone chapter.
            if (zone == null)
            {
                continue;
            }
            if (!groups.TryGetValue(zone.Id, out List<int>? ids))
            {
                // The list is created the first time a zone is seen and filled in scene order.
                groups[zone.Id] = ids = [];
            }
            ids.Add(instance.Id);
        }
        return groups;
    }

    /// <summary>
    /// Every branch first filters to live plants, so picked or cropped plants not yet planted are
    /// excluded; the default branch returns null ids, which ZoneChapters reads as no filter.
    /// </summary>
    public static (HashSet<int>? Ids, ReportScope Scope) Resolve(FullReportOptions options)
    {
        var state = SceneState.Current;
        double offset = state.CurrentAnalysisYearOffset;
        var live = state.Instances.Where(i => i.AgeAt(offset) >= 0).ToList();
        switch (options.Scope)
        {
            case ReportScopeKind.Zones:
                // A null ScopeZoneIds gives an empty set, so no plants and the bare label "Zones
                // ".
                var wanted = new HashSet<string>(options.ScopeZoneIds ?? []);
                // Membership uses ZoneOf, the same rule as Members, so this scope agrees with the
                // zone chapters.
                var ids = new HashSet<int>(live.Where(i => ZoneOf(i) is { } z && wanted.Contains(z.Id)).Select(i => i.Id));
                // Names follow state.Zones order, not the picking order: one zone gives "Zone
                // North", two give "Zones North, South".
                var names = state.Zones.Where(z => wanted.Contains(z.Id)).Select(z => z.Name).ToList();
                return (ids, new ReportScope
                {
                    Label = (names.Count == 1 ? "Zone " : "Zones ") + string.Join(", ", names),
                    IsPartial = true
                });
            case ReportScopeKind.Selection:
                HashSet<int> picked = new(options.ScopeInstanceIds ?? []);
                // Picked ids that are not live are removed before counting, so picking 3 ids of
                // which one is unplanted gives "Selection of 2 plants".
                picked.IntersectWith(live.Select(i => i.Id));
                return (picked, new ReportScope
                {
                    Label = $"Selection of {picked.Count} plant{(picked.Count == 1 ? string.Empty : "s")}",
                    IsPartial = true
                });
            case ReportScopeKind.ViewCrop:
                // A view-crop scope without a crop throws instead of falling back to the whole
                // site.
                if (options.ScopeCrop is not { } crop)
                {
                    throw new InvalidOperationException("The active view has no crop region.");
                }
                // The test is inclusive on all four edges and uses only each plant's position
                // point, not its canopy or bed.
                var inCrop = new HashSet<int>(live
                    .Where(i => i.XMeters >= crop.minX && i.XMeters <= crop.maxX && i.YMeters >= crop.minY && i.YMeters <= crop.maxY)
                    .Select(i => i.Id));
                return (inCrop, new ReportScope
                {
                    Label = "View crop: " + (options.ScopeViewName ?? "active view"),
                    IsPartial = true
                });
            default:
                return (null, new ReportScope { Label = "Whole site", IsPartial = false });
        }
    }

    /// <summary>The zone chapters included and their facts.</summary>
    public static List<ReportZone> ZoneChapters(HashSet<int>? scopeIds)
    {
        var runtime = SceneState.Current;
        // Members is built without the scope and narrowed zone by zone below.
        Dictionary<string, List<int>> members = Members();
        var chapters = new List<ReportZone>();
        // Chapters follow runtime.Zones order; a zone with no live plants, or none inside the
        // scope, gets no chapter.
        foreach (SiteZone zone in runtime.Zones)
        {
            if (!members.TryGetValue(zone.Id, out List<int>? all))
            {
                continue;
            }
            // With a null scope the zone's full member list is used as it is.
            List<int> ids = scopeIds == null ? all : all.Where(scopeIds.Contains).ToList();
            if (ids.Count == 0)
            {
                continue;
            }
            // The outline is copied into a new list; zones without one get a null Boundary.
            chapters.Add(new ReportZone
            {
                Id = zone.Id,
                Name = zone.Name,
                PlantIds = ids,
                Boundary = zone.HasBoundary ? zone.Boundary.ToList() : null,
                Facts = Facts(zone, ids)
            });
        }
        return chapters;
    }

    /// <summary>
    /// Builds ordered key/value pairs (Area, Plants, Species, Soil, Irrigation water), each added
    /// once, with a text fallback where data is missing.
    /// </summary>
    private static List<KeyValuePair<string, string>> Facts(SiteZone zone, List<int> ids)
    {
        var runtime = SceneState.Current;
        var facts = new List<KeyValuePair<string, string>>();
        void Add(string k, string v) => facts.Add(new(k, v));
        List<PlantInstanceDefinition> members = runtime.Instances.Where(i => ids.Contains(i.Id)).ToList();
        // An outlined zone reports its area; a zone without an outline has
        // no single area to report.
        if (zone.HasBoundary)
        {
            double area = PolygonGeometry.AbsoluteArea(zone.Boundary);
            // Areas of 10 000 m² or more are shown in hectares with square metres in brackets: 25
            // 300 m² gives "2.53 ha (25,300 m²)", while 850 m² gives "850 m²".
            Add("Area", area >= 10000 ? ani(area / 10000, "0.##") + " ha (" + ani(area, "#,##0") + " m²)" : ani(area, "#,##0") + " m²");
        }
        else
        {
            Add("Area", "no outline drawn (plants assigned to the zone)");
        }
        // Members with an entry in AreaBoundariesByInstanceId are counted as fields, not plants:
        // 12 plants and 2 fields give "12 + 2 field(s)", and with no fields just "12".
        Add("Plants", members.Count(i => !runtime.AreaBoundariesByInstanceId.ContainsKey(i.Id)).ToString(CultureInfo.InvariantCulture) +
            (members.Any(i => runtime.AreaBoundariesByInstanceId.ContainsKey(i.Id))
                ? $" + {members.Count(i => runtime.AreaBoundariesByInstanceId.ContainsKey(i.Id))} field(s)"
                : string.Empty));
        // Species ids are compared ignoring case, so differently cased ids count once.
        Add("Species", members.Select(i => i.SpeciesId).Distinct(StringComparer.OrdinalIgnoreCase).Count()
            .ToString(CultureInfo.InvariantCulture));
        if (zone.Soil is { } soil)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(soil.SoilClass))
            {
                parts.Add(SoilClasses.DisplayName(soil.SoilClass));
            }
            // pH is the one soil part always written; the other parts appear only when set, joined
            // in this fixed order.
            parts.Add("pH " + ani(soil.PH));
            if (soil.SalinityEceDsPerM is { } ece)
            {
                parts.Add("ECe " + ani(ece) + " dS/m");
            }
            if (!string.IsNullOrWhiteSpace(soil.Drainage))
            {
                parts.Add(soil.Drainage + " drainage");
            }
            if (soil.UsableDepthM is { } depth)
            {
                parts.Add("usable depth " + ani(depth, "0.##") + " m");
            }
            Add("Soil", string.Join(", ", parts));
        }
        else
        {
            Add("Soil", "no soil test entered");
        }
        // Water EC gets up to two decimals and pH up to one.
        Add("Irrigation water", zone.Water is { } w
            ? "EC " + ani(w.ElectricalConductivityDsPerM, "0.##") + " dS/m, pH " + ani(w.PH)
            : "no water test entered");
        return facts;
    }

    /// <summary>Site-metre bounds of the given plants, inflated by the margin.</summary>
    public static (double minX, double minY, double maxX, double maxY)? Bounds(IEnumerable<int> ids, double margin = 5d)
    {
        // Ids not found in the scene are ignored; if none are found the result is null.
        var runtime = SceneState.Current;
        var set = new HashSet<int>(ids);
        var pts = new List<(double x, double y)>();
        foreach (PlantInstanceDefinition instance in runtime.Instances.Where(i => set.Contains(i.Id)))
        {
            // A crop field draws its bed, not a canopy - frame the plan on
            // the beds, or the map would cover a rectangle holding no data.
            if (runtime.AreaBoundariesByInstanceId.TryGetValue(instance.Id, out List<PointXY>? bed) && bed != null)
            {
                // Every vertex of the bed is added, so the frame covers the whole field.
                pts.AddRange(bed.Select(p => (p.X, p.Y)));
            }
            else
            {
                pts.Add((instance.XMeters, instance.YMeters));
            }
        }
        if (pts.Count == 0)
        {
            return null;
        }
        // Plants at (10, 20) and (30, 25) with the default margin of 5 give (5, 15, 35, 30).
        return (pts.Min(p => p.x) - margin, pts.Min(p => p.y) - margin,
            pts.Max(p => p.x) + margin, pts.Max(p => p.y) + margin);
    }

    /// <summary>
    /// Formats with invariant culture, by default to at most one decimal: 7.34 gives "7.3" and 6.0
    /// gives "6".
    /// </summary>
    internal static string ani(double v, string f = "0.#") => v.ToString(f, CultureInfo.InvariantCulture);
}
