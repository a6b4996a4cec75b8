using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Pollination;
using RevitLandscapePlugin.Core.Wind;

namespace RevitLandscapePlugin.Core.Simulations
{
    /// <summary>
    /// Allergenic pollen load at receptor points — residential outdoor seating, employee gathering
    /// zones, courtyards, balconies modelled as zones. A plant emits only while it is shedding its
    /// pollen; with no shedding months on record it is taken to shed through the whole period.
    ///
    /// Exposure at a receptor is an index, not a pollen-grain count: each emitter's release,
    /// scaled by its allergy rating (0..10) and its crown development, is carried by the species'
    /// dispersal kernel (pollination layer)
    ///     C(r) = Q * K(r) / K_ref * wind weight
    /// where K_ref is the same kernel at the reference distance — so a UNIT emitter (allergy rating
    /// 10, fully developed crown) standing ReferenceDistanceM away in uniformly calm air contributes
    /// exactly ONE, whatever the kernel. Receptor values are dimensionless, comparable across
    /// points, across months and across scenarios.
    ///
    /// The wind rose is that of the period months taken together; with no wind climate loaded
    /// the load spreads equally in all directions. Crown radius r = crown width / 2.
    /// </summary>
    public static class AllergyExposure
    {
        /// <summary>Distance (m) at which the index equals 1 for a unit emitter (rating 10, fully
        /// developed crown) in calm air.</summary>
        public const double ReferenceDistanceM = 10.0;

        /// <summary>Does this plant emit pollen? Female dioecious plants, insect- or hand-pollinated
        /// species and species without a positive allergy rating do not.</summary>
        public static bool IsEmitter(PlantSpeciesData s)
        {
            var pol = s?.Pollination;
            if (pol != null &&
                string.Equals(pol.SexSystem, "dioecious", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(pol.PlantSex, "female", StringComparison.OrdinalIgnoreCase))
                return false;
            // A missing or empty vector counts as wind, so a plant with a positive rating stays an
            // emitter.
            var vector = (pol?.Vector ?? string.Empty).ToLowerInvariant();
            if (vector == "insect" || vector == "hand") return false;
            // A null rating compares as false, so unrated species never emit.
            return s?.Impacts?.AllergyRating > 0;
        }

        /// <summary>Compute for the given period months at the given receptors.</summary>
        public static AllergyResult Run(IReadOnlyList<SimPlant> plants, IReadOnlyList<SimZone> receptors, WindClimate climate,
            IReadOnlyCollection<int> periodMonths = null, double rasterCell = 2.0)
        {
            // Null or empty means all twelve months; duplicates are dropped so each month weighs
            // once in the period averages.
            var months = (periodMonths != null && periodMonths.Count > 0 ? periodMonths : (IEnumerable<int>)Enumerable.Range(1, 12))
                .Distinct().OrderBy(m => m).ToList();
            var res = new AllergyResult { PeriodMonths = months };
            var meta = res.Meta;

            // Species are taken once per Id, so each gap in the library is reported once however
            // many plants share it.
            foreach (var s in plants.Select(p => p.Species).Where(s => s != null).GroupBy(s => s.Id).Select(g => g.First()))
            {
                var tag = s.CommonName ?? s.Id;
                if (s.Impacts?.AllergyRating is null) meta.MissingField(tag, "allergy_rating (not counted as an emitter)");
                else if (string.IsNullOrWhiteSpace(s.Impacts.AllergyRatingSource)) meta.MissingField(tag, "allergy_rating source");
                if (s.Impacts?.AllergyRating > 0)
                {
                    bool insect;
                    if (PollinationAnalyzer.SheddingMonths(s, out insect).Count == 0)
                        meta.MissingField(tag, "shedding / flowering months (bloom taken as the whole period)");
                    if (s.Impacts?.AllergyRating > 0 && string.IsNullOrWhiteSpace(s.Pollination?.Vector))
                        meta.MissingField(tag, "pollination vector (taken as wind)");
                }
            }

            // the emitters of each single month — the per-month traces
            var emittersByMonth = new Dictionary<int, List<Emitter>>();
            // Built one month at a time, so each emitter's shedding share is 0 or 1 and its kernel
            // uses that month's wind speed.
            for (int m = 1; m <= 12; m++) emittersByMonth[m] = Emitters(plants, climate, new[] { m });

            foreach (var z in receptors)
            {
                var rec = new ReceptorExposure { Zone = z };
                var fromEmitter = new Dictionary<int, double>();
                var pts = z.SamplePoints();
                for (int m = 1; m <= 12; m++)
                {
                    var w = WindOf(climate, new[] { m });
                    foreach (var e in emittersByMonth[m])
                    {
                        // Averaging over the sample points keeps the value independent of how many
                        // points the zone yields.
                        var c = pts.Average(pt => Contribution(e, pt.X, pt.Y, w)); // = 1 for a unit emitter at the reference distance
                        // ByMonth covers all twelve months, including those outside the period.
                        rec.ByMonth[m - 1] += c;
                        // Each period month adds c divided by the month count, so an emitter's
                        // total is its part of the period mean of ByMonth.
                        if (months.Contains(m)) { double v; fromEmitter.TryGetValue(e.Plant.Id, out v); fromEmitter[e.Plant.Id] = v + c / months.Count; }
                    }
                }
                // Shares of 1e-6 or less are dropped before the five largest are taken; the lookup
                // takes the first plant with that Id.
                rec.TopEmitters = fromEmitter.Where(kv => kv.Value > 1e-6).OrderByDescending(kv => kv.Value).Take(5)
                    .Select(kv => { var p = plants.First(x => x.Id == kv.Key); return new EmitterContribution
                    { PlantId = p.Id, Label = p.Label, SpeciesName = p.Name, Exposure = kv.Value }; }).ToList();
                res.Receptors.Add(rec);
            }

            // ----- the raster for the site view: all emitters together, over and around the site
            var emit = Emitters(plants, climate, months);
            foreach (var e in emit) res.Emission[e.Plant.Id] = e.Q;
            var periodWind = WindOf(climate, months);
            res.Grid = SimGrid.Around(
                plants.Select(p => (p.X, p.Y)).Concat(receptors.SelectMany(z => z.Polygon.Select(q => (q.X, q.Y)))),
                ReferenceDistanceM, rasterCell, 12000);
            res.Raster = new double[res.Grid.Rows, res.Grid.Cols];
            for (int row = 0; row < res.Grid.Rows; row++)
                for (int col = 0; col < res.Grid.Cols; col++)
                {
                    double x = res.Grid.X(col), y = res.Grid.Y(row);
                    // Unlike the receptors, which add up single months, the raster uses the
                    // emitters and wind of the whole period at once, with shedding as a fraction
                    // of the period.
                    res.Raster[row, col] = emit.Sum(e => Contribution(e, x, y, periodWind));
                }

            meta.Notes.Add($"Exposure index 1 = the pollen of one fully flowering 10/10-rated mature tree {ReferenceDistanceM:0} m away in calm air. " +
                           "Wind direction spread as in the pollination module; daytime hours of each month.");
            meta.Notes.Add("Allergy ratings are this library's own 1-10 scale with their source; OPALS values are not used unless licensed.");
            // Confidence is at best "medium" and drops to "low" as soon as any field was reported
            // missing.
            meta.Confidence = meta.Missing.Count == 0 ? "medium" : "low";
            return res;
        }

        /// <summary>
        /// Reference is kept per emitter so Contribution divides by it without evaluating the
        /// kernel again.
        /// </summary>
        private sealed class Emitter
        {
            public SimPlant Plant;
            public double Q;            // index at the unit reference
            public DispersalKernel Kernel; // concentration drop with distance
            public double Reference;    // Kernel.Value(ReferenceDistanceM) — the unit
            public double CrownRadius;
        }

        private static List<Emitter> Emitters(IReadOnlyList<SimPlant> plants, WindClimate climate, IReadOnlyCollection<int> months)
        {
            var list = new List<Emitter>();
            foreach (var p in plants)
            {
                var s = p.Species;
                if (!IsEmitter(s)) continue;
                bool insect;
                var shed = PollinationAnalyzer.SheddingMonths(s, out insect);
                // Share of the requested months in which the plant sheds: a period of April to
                // July with shedding in May and June gives 2 / 4 = 0.5. No shedding months on
                // record counts as 1.
                double shedShare = shed.Count == 0 ? 1.0 : months.Count(shed.Contains) / (double)months.Count;
                if (shedShare <= 0) continue;

                var state = p.State;
                // The mature reference is grown to at least MaturityYears, so a plant past
                // maturity is compared with its own size, not a smaller one.
                var mature = GrowthModel.Compute(s, Math.Max(p.AgeYears, s.MaturityYears));
                // The factor is the squared width ratio, capped at 1.5: a crown 3 m wide against 6
                // m at maturity gives 0.25. A zero mature width leaves it at 1.
                double crown = mature.FoliageWidthM > 0
                    ? Math.Min(1.5, Math.Pow(state.FoliageWidthM / mature.FoliageWidthM, 2)) // young crown, less pollen
                    : 1.0;
                // A rating of 10 with full crown and full shedding gives q = 1, the unit emitter;
                // rating 6, crown factor 0.25 and shedding share 0.5 give 0.6 × 0.25 × 0.5 =
                // 0.075.
                double q = s.Impacts.AllergyRating.Value / ReferenceDistanceM * crown * shedShare;

                var kernel = KernelOf(s, state, climate, months);
                list.Add(new Emitter
                {
                    Plant = p, Q = q, Kernel = kernel, Reference = kernel.Value(ReferenceDistanceM),
                    CrownRadius = state.FoliageWidthM / 2.0
                });
            }
            return list;
        }

        /// <summary>The species' dispersal kernel for this emitter: its calibrated power-law
        /// form when the library carries kernel parameters, else the Wald form at the species'
        /// release height and the period's wind speed.</summary>
        public static DispersalKernel KernelOf(PlantSpeciesData s, GrowthState state, WindClimate climate, IReadOnlyCollection<int> months)
        {
            var pol = s.Pollination;
            // Both parameters must be positive for the power-law form; otherwise the Wald form is
            // used.
            if (pol?.KernelA > 0 && pol.KernelB > 0) return DispersalKernel.PowerLaw(pol.KernelA.Value, pol.KernelB.Value);
            double trunk = Math.Max(state.TrunkHeightM, state.FoliageHeightM);
            // Release height is a share of the taller of trunk and foliage height, 0.7 by default
            // and never below 0.5 m; an 8 m tree releases at 5.6 m.
            double zr = Math.Max(0.5, trunk * (pol?.ReleaseHeightFraction ?? 0.7));
            // The rose's mean speed is scaled to the release height; with no climate, or a speed
            // that is not positive, 3.0 is used. Pollen diameter defaults to 30.
            double u = climate != null ? climate.BloomRose(months).Item3 *
                WindClimate.ProfileRatio(zr, climate.TerrainRoughness, 0) : 3.0;
            return DispersalKernel.Wald(zr, u > 0 ? u : 3.0, pol?.PollenDiameterUm ?? 30.0);
        }

        /// <summary>The wind over the given months: the climate's rose, or a uniform rose
        /// when no climate is loaded.</summary>
        private static BloomWind WindOf(WindClimate climate, IReadOnlyCollection<int> months)
        {
            if (climate == null) return BloomWind.Uniform();
            var (freq, calm, speed, hours) = climate.BloomRose(months);
            return new BloomWind { Frequency = freq, Calm = calm, MeanSpeed = speed, Hours = hours };
        }

        /// <summary>Index at one point for one emitter: release × kernel(distance) × wind weight,
        /// normalised on the kernel's value at the reference distance — so the unit emitter 10 m
        /// away in calm air contributes 1.0. A point closer than the crown radius (at least
        /// 0.5 m) takes the kernel value at that radius, so exposure never jumps at the crown
        /// edge.</summary>
        private static double Contribution(Emitter e, double x, double y, BloomWind wind)
        {
            double dx = x - e.Plant.X, dy = y - e.Plant.Y;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            // Distances inside the crown radius, or 0.5 m if that is larger, are raised to it, so
            // the kernel is never evaluated at zero distance.
            double atReach = e.Kernel.Value(Math.Max(dist, Math.Max(0.5, e.CrownRadius)));
            // Direction from emitter to point as an angle from +Y toward +X in degrees; at the
            // emitter itself there is no direction, so the weight is 1.
            double weight = dist < 1e-6 ? 1.0
                : wind.Weight(Math.Atan2(dx, dy) * 180.0 / Math.PI);
            // The floor on Reference keeps a kernel that is zero at the reference distance from
            // dividing by zero.
            return e.Q * atReach / Math.Max(1e-12, e.Reference) * weight;
        }

        // =====================================================================
        //  intervention candidates — same species female cultivar, same light and water
        // =====================================================================

        /// <summary>For a receptor, the emitters that matter and what swapping each for something
        /// comparable (same light needs, water needs within 50 %, similar size, sourced allergy
        /// rating ≤ 3) does to the period exposure at that receptor. Female cultivars are suggested
        /// for dioecious plants; otherwise a similar species.</summary>
        public static List<SwapSuggestion> SuggestSwaps(IReadOnlyList<SimPlant> plants, SimZone receptor,
            WindClimate climate, IEnumerable<PlantSpeciesData> library, IReadOnlyCollection<int> periodMonths = null, int top = 3)
        {
            var pool = library.ToList();
            // a coarse raster — a ranking only needs the receptor values
            var fast = new[] { Run(plants, new[] { receptor }, climate, periodMonths, rasterCell: 50.0) };
            var base0 = fast[0].Receptors[0];
            var months = (periodMonths != null && periodMonths.Count > 0 ? periodMonths : (IEnumerable<int>)Enumerable.Range(1, 12)).ToList();
            // Mean of the monthly sums over the period months.
            Func<ReceptorExposure, double> periodExposure = r => months.Average(m => r.ByMonth[m - 1]);
            double before = periodExposure(base0);
            var result = new List<SwapSuggestion>();
            foreach (var em in base0.TopEmitters.Take(top))
            {
                var plant = plants.First(p => p.Id == em.PlantId);
                // A female cultivar of the same species is preferred; a similar low-rated species
                // is tried only when none is found.
                var repl = FemaleOf(plant.Species, pool) ?? SimilarLowRated(plant.Species, pool);
                if (repl == null) continue;
                // Only the species changes; Id, label, position and age are kept, so the swapped
                // run compares directly with the first.
                var swapped = plants.Select(p => p.Id == plant.Id ? new SimPlant
                { Id = p.Id, Label = p.Label, X = p.X, Y = p.Y, Z = p.Z, AgeYears = p.AgeYears, Species = repl } : p).ToList();
                // Each candidate reruns the model for this one receptor, so a call costs up to top
                // + 1 runs.
                var after = periodExposure(Run(swapped, new[] { receptor }, climate, periodMonths, rasterCell: 50.0).Receptors[0]);
                result.Add(new SwapSuggestion
                {
                    PlantId = plant.Id, Label = plant.Label, FromSpecies = plant.Name,
                    To = repl, ExposureBefore = before, ExposureAfter = after,
                    Why = IsDioeciousFemale(repl)
                        ? "female cultivar of the same species - sheds no pollen"
                        : $"allergy rating {repl.Impacts.AllergyRating:0}, similar size and needs"
                });
            }
            return result;
        }

        private static bool IsDioeciousFemale(PlantSpeciesData s) =>
            string.Equals(s.Pollination?.SexSystem, "dioecious", StringComparison.OrdinalIgnoreCase)
            && string.Equals(s.Pollination?.PlantSex, "female", StringComparison.OrdinalIgnoreCase);

        private static PlantSpeciesData FemaleOf(PlantSpeciesData s, List<PlantSpeciesData> library) =>
            string.Equals(s.Pollination?.SexSystem, "dioecious", StringComparison.OrdinalIgnoreCase)
                ? library.FirstOrDefault(x => IsDioeciousFemale(x) && PollinationAnalyzer.Binomial(x) == PollinationAnalyzer.Binomial(s))
                : null;

        private static PlantSpeciesData SimilarLowRated(PlantSpeciesData s, List<PlantSpeciesData> library)
        {
            // Size distance is relative height difference plus relative width difference: 12 m
            // against 10 m and 7 m against 8 m give 0.2 + 0.125 = 0.325. At most 0.7 is accepted,
            // closest first, then lowest rating.
            double h = s.Trunk?.HeightAtMaturityM ?? 0, w = s.Foliage?.WidthAtMaturityM ?? 0;
            // Candidates need a sourced rating of 3 or less and the same light requirement, with
            // missing matching missing; water need must be within 50 % unless either value is 0 or
            // less.
            return library.Where(x => x.Id != s.Id && x.Impacts?.AllergyRating <= 3 && !string.IsNullOrWhiteSpace(x.Impacts.AllergyRatingSource)
                                      && string.Equals(x.LightRequirement ?? "", s.LightRequirement ?? "", StringComparison.OrdinalIgnoreCase)
                                      && (s.WaterNeedLitersPerWeekMature <= 0 || x.WaterNeedLitersPerWeekMature <= 0
                                          || Math.Abs(x.WaterNeedLitersPerWeekMature / s.WaterNeedLitersPerWeekMature - 1) <= 0.5))
                          .Select(x => (x, dist: Rel(x.Trunk?.HeightAtMaturityM ?? 0, h) + Rel(x.Foliage?.WidthAtMaturityM ?? 0, w)))
                          .Where(t => t.dist <= 0.7).OrderBy(t => t.dist).ThenBy(t => t.x.Impacts.AllergyRating).Select(t => t.x).FirstOrDefault();
        }

        /// <summary>
        /// A reference of 0 gives 0, so an unknown size in the original never rules a candidate
        /// out.
        /// </summary>
        private static double Rel(double a, double b) => b > 0 ? Math.Abs(a / b - 1.0) : 0;
    }
}
