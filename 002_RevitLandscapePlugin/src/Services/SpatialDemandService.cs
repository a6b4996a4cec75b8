/*
 * Computes per-instance water and nitrogen demand for the current scene by running the spatial
 * demand model once per planted area and once per cluster of loose plants. Each instance with a
 * boundary of at least three points is treated as a field, and the boundary-less plants whose
 * positions fall inside its polygon become its neighbors. Plants outside every field are clustered
 * by distance, and each cluster gets a bounding rectangle with zero ground coefficients. Shade
 * slabs are built once and shared by every run, and the field totals are written into dictionaries
 * keyed by instance id.
 */
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Light;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Nutrient;
using RevitLandscapePlugin.Core.Spatial;
using RevitLandscapePlugin.TestScene;

namespace RevitLandscapePlugin.Services;

/// <summary>
/// Boundary-to-species-to-radii adapter between UI models and Core.Spatial.
/// </summary>
public static class SpatialDemandService
{
    /// <summary>
    /// Plants whose centres lie within this distance of each other join the same open-ground
    /// cluster, and the linking is transitive, so a chain of plants 10 m apart forms one cluster
    /// however long it is.
    /// </summary>
    private const double OpenGroundLinkDistanceM = 12.0;
    /// <summary>
    /// If clustering yields more groups than this, all orphan plants are run as a single region
    /// instead.
    /// </summary>
    private const int MaxOpenGroundRegions = 6;

    /// <summary>
    /// Matching is a case-insensitive substring test, so a type containing "shrub" or "groundcover"
    /// anywhere gets thickness 0.20, while null, empty or unmatched types get 0.30; the crop height
    /// factor is 2.0 in both cases.
    /// </summary>
    private static (double Thickness, double CropFactor) VrugtShapeForType(string? type)
    {
        string normalized = (type ?? string.Empty).ToLowerInvariant();
        if (normalized.Contains("shrub") || normalized.Contains("groundcover"))
        {
            return (0.20, 2.0);
        }

        return (0.30, 2.0);
    }

    public static SpatialOverrides ComputeOverrides(double analysisYearOffset, int analysisMonth,
        double et0Amount, double rainfallEffectiveAmount)
    {
        var runtime = SceneState.Current;
        var library = runtime.Library;

        var grossEtc = new Dictionary<int, double>();
        var netIrrigation = new Dictionary<int, double>();
        var annualNitrogen = new Dictionary<int, double>();
        var fieldResults = new List<(int FieldId, SpatialDemandResult Result, IReadOnlyList<SpatialPlant> Neighbors)>();

        var slabs = ShadowAnalysisService.BuildShadeSlabs();
        // With no slabs, the model receives null rather than a function that would search an empty
        // slab list.
        Func<double, double, double>? evaporativeFactorAt = slabs.Count > 0
            ? (x, y) => WaterAnalysisService.EvaporativeFactorAt(slabs, x, y)
            : null;

        var fieldBoundaries = new List<IReadOnlyList<PointXY>>();

        foreach (var field in runtime.Instances)
        {
            // Instances without a usable boundary are not fields here; they are handled below as
            // neighbors or orphans.
            if (!runtime.TryGetAreaBoundary(field.Id, out var centerline) || centerline == null || centerline.Count < 3)
            {
                continue;
            }

            double ageYears = field.AgeAt(analysisYearOffset);
            if (ageYears < 0)
            {
                continue;
            }

            var speciesData = library.Get(field.SpeciesId);
            var growth = GrowthModel.Compute(speciesData, ageYears);

            // The boundary is recorded before the neighbor scan so the orphan query below excludes
            // every plant inside any field that passed the age check.
            fieldBoundaries.Add(centerline);
            var neighbors = new List<SpatialPlant>();
            foreach (var other in runtime.Instances)
            {
                // Other fields are skipped, so a field is never a neighbor of another field.
                // Membership tests only the plant's centre point, not its canopy, so a plant
                // straddling an edge belongs wholly to one side.
                if (other.Id == field.Id || runtime.TryGetAreaBoundary(other.Id, out _))
                {
                    continue;
                }

                double otherAge = other.AgeAt(analysisYearOffset);
                if (otherAge < 0)
                {
                    continue;
                }

                if (!PolygonGeometry.Contains(centerline, other.XMeters, other.YMeters))
                {
                    continue;
                }

                neighbors.Add(BuildSpatialPlant(other, library, otherAge));
            }

            var site = new SpatialFieldSite
            {
                Et0Amount = et0Amount,
                RainfallEffectiveAmount = rainfallEffectiveAmount,
                GroundKc = growth.CropCoefficient,
                GroundNitrogenRateKgPerSqMPerYear = NutrientNeedAnalyzer.AnnualNitrogenRateKgPerSqMPerYear(speciesData, ageYears),
                EvaporativeFactorAt = evaporativeFactorAt
            };

            // Ground totals are stored under the field's own id and plant totals under each
            // neighbor's id.
            var result = SpatialDemandModel.Run(centerline, neighbors, site, 0.25);
            grossEtc[field.Id] = result.GroundTranspirationAmount;
            netIrrigation[field.Id] = result.GroundNetIrrigationAmount;
            annualNitrogen[field.Id] = result.GroundNitrogenAppliedKgPerYear;

            // A plant inside two overlapping fields is a neighbor of both, and the later field's
            // values overwrite the earlier ones in these dictionaries.
            foreach (var plant in result.PlantResults)
            {
                grossEtc[plant.InstanceId] = plant.TranspirationAmount;
                netIrrigation[plant.InstanceId] = plant.NetIrrigationAmount;
                annualNitrogen[plant.InstanceId] = plant.NitrogenAppliedKgPerYear;
            }

            fieldResults.Add((field.Id, result, neighbors));
        }

        var openGroundResults = new List<(SpatialDemandResult Result, IReadOnlyList<SpatialPlant> Neighbors)>();
        const double margin = 1.0;
        // Orphans are the boundary-less plants with a non-negative age whose centre lies in no
        // recorded field boundary.
        var orphans = runtime.Instances
            .Where(i => !runtime.TryGetAreaBoundary(i.Id, out _) && i.AgeAt(analysisYearOffset) >= 0
                        && !fieldBoundaries.Any(b => PolygonGeometry.Contains(b, i.XMeters, i.YMeters)))
            .Select(i => BuildSpatialPlant(i, library, i.AgeAt(analysisYearOffset)))
            .ToList();

        foreach (var cluster in GroupByDistance(orphans, OpenGroundLinkDistanceM))
        {
            // Each side of the box extends by the larger of the canopy and root radii plus the
            // margin. For example, a lone plant at (10, 5) with canopy radius 2 and root radius 3
            // gets x from 6 to 14 and y from 1 to 9.
            double minX = cluster.Min(p => p.XMeters - Math.Max(p.CanopyRadiusMeters, p.RootRadiusMeters)) - margin;
            double maxX = cluster.Max(p => p.XMeters + Math.Max(p.CanopyRadiusMeters, p.RootRadiusMeters)) + margin;
            double minY = cluster.Min(p => p.YMeters - Math.Max(p.CanopyRadiusMeters, p.RootRadiusMeters)) - margin;
            double maxY = cluster.Max(p => p.YMeters + Math.Max(p.CanopyRadiusMeters, p.RootRadiusMeters)) + margin;

            var polygon = new List<PointXY>
            {
                new(minX, minY), new(maxX, minY), new(maxX, maxY), new(minX, maxY)
            };

            // The ground coefficients are zero, so the rectangle itself adds no ground demand and
            // only the plants count.
            var site = new SpatialFieldSite
            {
                Et0Amount = et0Amount,
                RainfallEffectiveAmount = rainfallEffectiveAmount,
                GroundKc = 0.0,
                GroundNitrogenRateKgPerSqMPerYear = 0.0,
                EvaporativeFactorAt = slabs.Count > 0
                    ? (x, y) => WaterAnalysisService.EvaporativeFactorAt(slabs, x, y)
                    : null
            };

            // Unlike field runs, open-ground results are not written into the per-instance
            // dictionaries; they appear only in this list.
            openGroundResults.Add((SpatialDemandModel.Run(polygon, cluster, site, 0.25), cluster));
        }

        return new SpatialOverrides(grossEtc, netIrrigation, annualNitrogen, fieldResults, openGroundResults);
    }

    private static List<IReadOnlyList<SpatialPlant>> GroupByDistance(List<SpatialPlant> plants, double distanceM)
    {
        var groups = new List<IReadOnlyList<SpatialPlant>>();
        if (plants.Count == 0)
        {
            return groups;
        }

        // Union-find over plant indices: each entry points to a parent, and a root points to
        // itself.
        int[] parent = Enumerable.Range(0, plants.Count).ToArray();
        int Find(int i)
        {
            while (parent[i] != i)
            {
                // Path halving points each visited node at its grandparent, which shortens later
                // lookups.
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }

        for (int i = 0; i < plants.Count; i++)
        {
            for (int j = i + 1; j < plants.Count; j++)
            {
                double dx = plants[i].XMeters - plants[j].XMeters;
                double dy = plants[i].YMeters - plants[j].YMeters;
                // Squared distances are compared to avoid a square root, and the test is
                // inclusive, so plants exactly 12 m apart link. Every pair is checked, which costs
                // O(n²).
                if (dx * dx + dy * dy <= distanceM * distanceM)
                {
                    parent[Find(i)] = Find(j);
                }
            }
        }

        // Groups are ordered by their lowest Y and then their lowest X, so the region order
        // depends on position rather than on instance order.
        var grouped = plants
            .Select((p, i) => (Plant: p, Root: Find(i)))
            .GroupBy(x => x.Root)
            .Select(g => (IReadOnlyList<SpatialPlant>)g.Select(x => x.Plant).ToList())
            .OrderBy(g => g.Min(p => p.YMeters))
            .ThenBy(g => g.Min(p => p.XMeters))
            .ToList();

        if (grouped.Count > MaxOpenGroundRegions)
        {
            // The fallback returns the whole orphan list as one group, so its bounding box spans
            // every orphan plant.
            return new List<IReadOnlyList<SpatialPlant>> { plants };
        }

        return grouped;
    }

    private static SpatialPlant BuildSpatialPlant(PlantInstanceDefinition instance, PlantLibrary library, double ageYears)
    {
        var speciesData = library.Get(instance.SpeciesId);
        var growth = GrowthModel.Compute(speciesData, ageYears);

        double radius = PlantGeometry.FoliageCylinder(instance, growth).RadiusMeters;
        double rootRadius = PlantGeometry.RootCylinder(instance, growth).RadiusMeters;

        var (thickness, cropFactor) = VrugtShapeForType(speciesData.Type);

        // Nitrogen demand is based on the canopy footprint area, not on the root radius.
        double area = Math.PI * radius * radius;
        double nitrogen = NutrientNeedAnalyzer.AnnualNitrogenDemandKgPerYear(speciesData, ageYears, area);

        return new SpatialPlant(
            InstanceId: instance.Id,
            XMeters: instance.XMeters,
            YMeters: instance.YMeters,
            CanopyRadiusMeters: radius,
            RootRadiusMeters: rootRadius,
            CropCoefficient: growth.CropCoefficient,
            LeafAreaIndex: growth.LeafAreaIndex,
            CanopyThickness: thickness,
            CropHeightFactor: cropFactor,
            AnnualNitrogenKgPerYear: nitrogen);
    }

    /// <summary>
    /// Immutable result holder. The per-instance dictionaries cover fields and their neighbors
    /// only, while orphan plants appear only in OpenGroundResults.
    /// </summary>
    public sealed class SpatialOverrides
    {
        public SpatialOverrides(
            IReadOnlyDictionary<int, double> grossEtcLitersByInstanceId,
            IReadOnlyDictionary<int, double> netIrrigationLitersByInstanceId,
            IReadOnlyDictionary<int, double> annualNitrogenAppliedKgByInstanceId,
            IReadOnlyList<(int FieldId, SpatialDemandResult Result, IReadOnlyList<SpatialPlant> Neighbors)> fieldResults,
            IReadOnlyList<(SpatialDemandResult Result, IReadOnlyList<SpatialPlant> Neighbors)>? openGroundResults = null)
        {
            GrossEtcLitersByInstanceId = grossEtcLitersByInstanceId;
            NetIrrigationLitersByInstanceId = netIrrigationLitersByInstanceId;
            AnnualNitrogenAppliedKgByInstanceId = annualNitrogenAppliedKgByInstanceId;
            FieldResults = fieldResults;
            // A null open-ground list becomes an empty one, so consumers can iterate without
            // checking for null.
            OpenGroundResults = openGroundResults ?? new List<(SpatialDemandResult, IReadOnlyList<SpatialPlant>)>();
        }

        public IReadOnlyDictionary<int, double> GrossEtcLitersByInstanceId { get; }
        public IReadOnlyDictionary<int, double> NetIrrigationLitersByInstanceId { get; }
        public IReadOnlyDictionary<int, double> AnnualNitrogenAppliedKgByInstanceId { get; }
        public IReadOnlyList<(int FieldId, SpatialDemandResult Result, IReadOnlyList<SpatialPlant> Neighbors)> FieldResults { get; }
        public IReadOnlyList<(SpatialDemandResult Result, IReadOnlyList<SpatialPlant> Neighbors)> OpenGroundResults { get; }
    }
}
