using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Roots;
using RevitLandscapePlugin.Core.Tolerance;

namespace RevitLandscapePlugin.Core.Collision
{
    /// <summary>
    /// Analyzes every pair of planted instances for root and foliage collision.
    ///
    /// Root crowding is assessed as a 0-100% volumetric overlap (RootOverlap.OverlapPercent),
    /// rated against the project's root collision thresholds. Foliage collision uses the simple
    /// cylinder overlap.
    /// </summary>
    public sealed class CollisionAnalyzer
    {
        private readonly IReadOnlyDictionary<string, PlantSpeciesData> _library;
        private readonly double _horizonYears;
        private readonly double _stepYears;
        private readonly RootCollisionThresholds _thresholds;

        /// <summary>
        /// stepYears must be positive, because the first-collision scan steps by it up to
        /// horizonYears.
        /// </summary>
        public CollisionAnalyzer(IReadOnlyDictionary<string, PlantSpeciesData> library, double horizonYears = 40, double stepYears = 0.25, RootCollisionThresholds thresholds = null)
        {
            _library = library;
            _horizonYears = horizonYears;
            _stepYears = stepYears;
            _thresholds = thresholds ?? ToleranceConversions.LoadDefault().RootCollision;
        }

        public List<CollisionPairResult> Analyze(IReadOnlyList<PlantInstanceDefinition> instances, double analysisYearOffset, bool useSpatialIndex = true)
        {
            var results = new List<CollisionPairResult>();

            // Each candidate pair gives two results, root first, then foliage.
            foreach (var pair in CandidatePairs(instances, analysisYearOffset, useSpatialIndex))
            {
                int i = pair.Item1, j = pair.Item2;

                var a = instances[i];
                var b = instances[j];
                // The library indexer throws KeyNotFoundException when an instance's species is
                // not in the library.
                var speciesA = _library[a.SpeciesId];
                var speciesB = _library[b.SpeciesId];

                results.Add(AnalyzePair(a, speciesA, b, speciesB, analysisYearOffset, CollisionType.Root));
                results.Add(AnalyzePair(a, speciesA, b, speciesB, analysisYearOffset, CollisionType.Foliage));
            }

            return results;
        }

        /// <summary>
        /// Which pairs need the exact overlap test. The all-pairs loop is O(n²), so with the spatial
        /// index this is a sweep along the x axis: instances are sorted by x, and once the gap along
        /// the axis exceeds one plant's reach plus the largest reach of any plant, no later instance
        /// can touch it. Pairs within that band are kept only when their distance is within the sum
        /// of both reaches.
        ///
        /// Reach is the wider of the root and foliage cylinder radius for a plant.
        /// </summary>
        private IEnumerable<(int, int)> CandidatePairs(
            IReadOnlyList<PlantInstanceDefinition> instances,
            double analysisYearOffset,
            bool useSpatialIndex)
        {
            int n = instances.Count;

            if (!useSpatialIndex)
            {
                for (int i = 0; i < n; i++)
                {
                    for (int j = i + 1; j < n; j++)
                    {
                        yield return (i, j);
                    }
                }

                yield break;
            }

            var reach = new double[n];
            for (int i = 0; i < n; i++)
            {
                // Reach at the selected year and at the horizon, covering the first-collision search.
                reach[i] = Math.Max(Reach(instances[i], analysisYearOffset), Reach(instances[i], _horizonYears));
            }

            var order = Enumerable.Range(0, n).OrderBy(i => instances[i].XMeters).ToArray();
            // Guarded because Max throws on an empty array.
            double maxReach = n == 0 ? 0 : reach.Max();

            for (int ri = 0; ri < n; ri++)
            {
                int i = order[ri];

                for (int rj = ri + 1; rj < n; rj++)
                {
                    int j = order[rj];
                    double dx = instances[j].XMeters - instances[i].XMeters;

                    // Sorted by x: everything further along can only be farther away still.
                    if (dx > reach[i] + maxReach)
                    {
                        break;
                    }

                    // Exact distance against the two reaches together.
                    double dy = instances[j].YMeters - instances[i].YMeters;
                    // Comparing squares avoids a square root per pair.
                    if ((dx * dx) + (dy * dy) > (reach[i] + reach[j]) * (reach[i] + reach[j]))
                    {
                        continue;
                    }

                    // Lower index first, as in the all-pairs loop.
                    yield return i < j ? (i, j) : (j, i);
                }
            }
        }

        private double Reach(PlantInstanceDefinition instance, double yearOffset)
        {
            var state = GrowthModel.Compute(_library[instance.SpeciesId], instance.AgeAt(yearOffset));
            return Math.Max(
                PlantGeometry.RootCylinder(instance, state).RadiusMeters,
                PlantGeometry.FoliageCylinder(instance, state).RadiusMeters);
        }

        private CollisionPairResult AnalyzePair(PlantInstanceDefinition a, PlantSpeciesData speciesA, PlantInstanceDefinition b, PlantSpeciesData speciesB, double analysisYearOffset, CollisionType type)
        {
            double overlapNow = OverlapPercent(a, speciesA, b, speciesB, analysisYearOffset, type);
            bool collidesNow = Collides(overlapNow, type);

            double? firstCollisionYear = null;

            // The scan starts at year 0, not the selected year, so the first collision may come
            // before it. With the defaults, 40 years in steps of 0.25, up to 161 overlap checks
            // run per pair and type.
            for (double t = 0; t <= _horizonYears; t += _stepYears)
            {
                if (Collides(OverlapPercent(a, speciesA, b, speciesB, t, type), type))
                {
                    firstCollisionYear = t;
                    break;
                }
            }

            // Plants do not move, so the distance is the same for every year.
            var dx = a.XMeters - b.XMeters;
            var dy = a.YMeters - b.YMeters;

            var pair = new CollisionPairResult(a.Id, b.Id, type, collidesNow, firstCollisionYear)
            {
                DistanceMeters = Math.Sqrt(dx * dx + dy * dy),
            };

            // Volumetric overlap rating is relevant for root zones only.
            if (type == CollisionType.Root)
            {
                pair.OverlapPercent = overlapNow;
                pair.Rating = RootOverlap.Rate(overlapNow, _thresholds);
            }

            return pair;
        }

        /// <summary>Roots collide once the overlap reaches the yellow threshold; foliage at any
        /// overlap.</summary>
        private bool Collides(double overlapPercent, CollisionType type)
        {
            // The overlap > 0 test keeps a yellow threshold of 0 from flagging pairs that do not
            // overlap at all.
            return type == CollisionType.Root ? overlapPercent > 0 && overlapPercent >= _thresholds.YellowPct : overlapPercent > 0;
        }

        /// <summary>
        /// Root overlap: volumetric, as a percentage of the smaller root zone's volume (0-100%).
        /// Foliage overlap: a 0/100 cylinder-intersection test (centroid line vs radius sum).
        /// </summary>
        private static double OverlapPercent(PlantInstanceDefinition a, PlantSpeciesData speciesA, PlantInstanceDefinition b, PlantSpeciesData speciesB, double analysisYearOffset, CollisionType type)
        {
            var stateA = GrowthModel.Compute(speciesA, a.AgeAt(analysisYearOffset));
            var stateB = GrowthModel.Compute(speciesB, b.AgeAt(analysisYearOffset));

            if (type == CollisionType.Root)
            {
                var rootA = PlantGeometry.RootCylinder(a, stateA);
                var rootB = PlantGeometry.RootCylinder(b, stateB);
                return RootOverlap.OverlapPercent(rootA, rootB);
            }

            var leafA = PlantGeometry.FoliageCylinder(a, stateA);
            var leafB = PlantGeometry.FoliageCylinder(b, stateB);
            // Foliage gives only 100 or 0, so no graded rating is built for it.
            return CollisionMath.CylindersOverlap(leafA, leafB) ? 100.0 : 0.0;
        }
    }
}
