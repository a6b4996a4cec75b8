/*
 * Estimates weekly irrigation water for each plant instance from reference evapotranspiration,
 * rainfall, root area, irrigation efficiency and salt leaching. AnalyzeWeek first computes each
 * plant's growth state, root cylinder and effective root area. It then derives gross crop water
 * use, retained rain, net irrigation and applied water, and finally scales every result against
 * the week's largest applied amount. AnalyzeFullYear repeats this for weeks 1 to 52 of a climate
 * schedule, supplying that week's climate and optional spatial overrides. The optional
 * dictionaries are keyed by instance Id and replace a computed value only for the plants they
 * contain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Seasonal;

namespace RevitLandscapePlugin.Core.Water
{
    public static class WaterNeedAnalyzer
    {
        public const double DefaultEffectiveRainfallFraction = 0.8;
        public const double SprayIrrigationEfficiency = 0.75;
        public const double DripIrrigationEfficiency = 0.81;
        /// <summary>
        /// ECe tolerance used in the leaching formula; five times this value, 10 dS/m, is the
        /// salinity at which leaching reaches its cap.
        /// </summary>
        private const double DefaultSalinityToleranceEceDsPerM = 2.0;
        /// <summary>
        /// Upper bound on the leaching fraction, also returned when irrigation water EC reaches or
        /// exceeds 10 dS/m.
        /// </summary>
        private const double MaxLeachingRequirementFraction = 0.5;

        public static List<WaterNeedResult> AnalyzeWeek(
            IReadOnlyList<PlantInstanceDefinition> instances,
            IReadOnlyDictionary<string, PlantSpeciesData> library,
            double analysisYearOffset, int analysisMonth,
            double weeklyEt0Mm, double weeklyRainfallMm,
            double irrigationEfficiency,
            Func<PlantInstanceDefinition, double> irrigationWaterEcResolver = null,
            double effectiveRainfallFraction = DefaultEffectiveRainfallFraction,
            IReadOnlyDictionary<int, double> rootAreaOverridesSqM = null,
            IReadOnlyDictionary<int, double> spatialGrossEtcLitersOverrides = null,
            IReadOnlyDictionary<int, double> spatialNetIrrigationLitersOverrides = null,
            ISet<int> rainCoveredInstanceIds = null,
            IReadOnlyDictionary<int, double> evaporativeDemandFactorByInstanceId = null,
            IReadOnlyDictionary<int, double> efficiencyByInstanceId = null,
            IReadOnlyDictionary<int, double> leachingByInstanceId = null)
        {
            // ToDictionary throws on duplicate instance Ids, and the library lookup throws when a
            // species Id is missing, so every instance needs a unique Id and a known species.
            var states = instances.ToDictionary(i => i.Id, i => GrowthModel.Compute(library[i.SpeciesId], i.AgeAt(analysisYearOffset)));
            var rootCircles = instances.ToDictionary(i => i.Id, i => PlantGeometry.RootCylinder(i, states[i.Id]));
            var effectiveAreas = ComputeEffectiveRootAreas(instances, rootCircles, rootAreaOverridesSqM);

            var results = new List<WaterNeedResult>();
            foreach (var inst in instances)
            {
                var species = library[inst.SpeciesId];
                var state = states[inst.Id];
                var area = effectiveAreas[inst.Id];
                var foliage = SeasonalFoliage.FoliageFactor(species, analysisMonth);
                // The growth-stage crop coefficient is scaled by the month's foliage factor.
                var kc = state.CropCoefficient * foliage;

                var ecOfIrrigationWater = irrigationWaterEcResolver != null ? irrigationWaterEcResolver(inst) : 0.0;
                var leaching = ComputeLeachingRequirement(ecOfIrrigationWater);
                if (leachingByInstanceId != null && leachingByInstanceId.TryGetValue(inst.Id, out var leachingOverride))
                    leaching = leachingOverride;
                // An efficiency override takes precedence over the shared irrigationEfficiency. A
                // leaching override likewise replaces the EC-based value, even when that EC value
                // is non-zero.
                var efficiency = efficiencyByInstanceId != null && efficiencyByInstanceId.TryGetValue(inst.Id, out var effOverride) ? effOverride : irrigationEfficiency;

                // Plants in rainCoveredInstanceIds receive no rainfall.
                var rainCovered = rainCoveredInstanceIds != null && rainCoveredInstanceIds.Contains(inst.Id);
                double grossEtc;
                double retainedRain;
                double net;
                if (spatialNetIrrigationLitersOverrides != null
                    && spatialNetIrrigationLitersOverrides.TryGetValue(inst.Id, out var spatialNet))
                {
                    // Location-aware climate is already integrated by the spatial solver; do not scale the
                    // shared weekly climate endpoints by every plant's own ET₀ factor here.
                    net = spatialNet;
                    // Without a gross override, gross is set equal to net, so retained rain comes
                    // out as zero for that plant.
                    grossEtc = spatialGrossEtcLitersOverrides != null
                               && spatialGrossEtcLitersOverrides.TryGetValue(inst.Id, out var gross)
                        ? gross : net;
                    retainedRain = Math.Max(0, grossEtc - net);
                    if (rainCovered)
                    {
                        // Without rain the full grossEtc has to be irrigated and no rain is retained.
                        net = grossEtc;
                        retainedRain = 0.0;
                    }
                }
                else
                {
                    var factor = evaporativeDemandFactorByInstanceId != null
                                 && evaporativeDemandFactorByInstanceId.TryGetValue(inst.Id, out var featureFactor)
                        ? featureFactor : 1.0;
                    // Millimetres times square metres gives litres. For example, 20 mm ET0 × kc
                    // 0.8 × 3 m² × factor 1 = 48 L.
                    grossEtc = weeklyEt0Mm * kc * area * factor;
                    // Continuing the example, 10 mm of rain × 0.8 × 3 m² = 24 L retained, so net =
                    // 48 − 24 = 24 L. Net never goes below zero when rain exceeds demand.
                    retainedRain = rainCovered ? 0.0 : weeklyRainfallMm * effectiveRainfallFraction * area;
                    net = Math.Max(0.0, grossEtc - retainedRain);
                }
                // Net water is divided by the delivered share. For example, efficiency 0.75 and
                // leaching 0.1 give min(0.75, 0.9) = 0.75, so 24 L becomes 32 L applied.
                var applied = net / DeliveryShare(efficiency, leaching);

                results.Add(new WaterNeedResult(inst.Id, area, grossEtc, retainedRain, net, applied, leaching)
                {
                    EfficiencyUsed = efficiency,
                });
            }

            // Each plant's demand is expressed relative to the thirstiest plant of the week. When
            // every applied value is zero, or the list is empty, all relative demands are 0.
            var maxApplied = results.Count > 0 ? results.Max(r => r.AppliedWaterLiters) : 0.0;
            foreach (var r in results)
                r.RelativeDemand = maxApplied > 0 ? r.AppliedWaterLiters / maxApplied : 0.0;

            return results;
        }

        /// <summary>Runs the full cycle week by week over the 52 weeks of the climate schedule.</summary>
        public static List<WeeklyWaterNeedResult> AnalyzeFullYear(
            IReadOnlyList<PlantInstanceDefinition> instances,
            IReadOnlyDictionary<string, PlantSpeciesData> library,
            double analysisYearOffset,
            RegionalClimateSchedule climate,
            double irrigationEfficiency,
            Func<PlantInstanceDefinition, double> irrigationWaterEcResolver = null,
            double effectiveRainfallFraction = DefaultEffectiveRainfallFraction,
            IReadOnlyDictionary<int, double> rootAreaOverridesSqM = null,
            Func<int, IReadOnlyDictionary<int, double>> spatialGrossEtcLitersOverridesByWeek = null,
            Func<int, IReadOnlyDictionary<int, double>> spatialNetIrrigationLitersOverridesByWeek = null,
            ISet<int> rainCoveredInstanceIds = null,
            IReadOnlyDictionary<int, double> evaporativeDemandFactorByInstanceId = null,
            IReadOnlyDictionary<int, double> efficiencyByInstanceId = null,
            IReadOnlyDictionary<int, double> leachingByInstanceId = null)
        {
            var out_ = new List<WeeklyWaterNeedResult>();
            // The week index runs from 1 to 52 and is passed to the climate schedule and to the
            // override factories. A factory that returns null for a week disables that override
            // for the week.
            for (int w = 1; w <= 52; w++)
            {
                var et0 = climate.GetWeeklyEt0Mm(w);
                var rain = climate.GetWeeklyRainfallMm(w);
                var month = climate.GetMonthForWeek(w);
                var per = AnalyzeWeek(instances, library, analysisYearOffset, month, et0, rain, irrigationEfficiency,
                    irrigationWaterEcResolver, effectiveRainfallFraction, rootAreaOverridesSqM,
                    spatialGrossEtcLitersOverridesByWeek?.Invoke(w), spatialNetIrrigationLitersOverridesByWeek?.Invoke(w),
                    rainCoveredInstanceIds, evaporativeDemandFactorByInstanceId, efficiencyByInstanceId,
                    leachingByInstanceId);
                out_.Add(new WeeklyWaterNeedResult(w, et0, rain, per));
            }
            return out_;
        }

        /// <summary>Share of an applied quantity that actually reaches the plant after accounting
        /// for system efficiency and the salt-leaching fraction.</summary>
        public static double DeliveryShare(double efficiency, double leachingRequirement)
        {
            // Efficiency at or below zero is treated as 1, meaning no loss, and values above 1 are
            // capped at 1.
            var eff = efficiency > 0 ? Math.Min(1.0, efficiency) : 1.0;
            // Leaching is clamped to the range 0–0.95, so the complement is at least 0.05. The
            // smaller of the two shares governs; the losses are not multiplied together.
            var leachingComplement = 1.0 - Math.Max(0.0, Math.Min(0.95, leachingRequirement));
            return Math.Min(eff, leachingComplement);
        }

        /// <summary>Leaching requirement, computed from irrigation water salinity only.</summary>
        public static double ComputeLeachingRequirement(double irrigationWaterEcDsPerM)
        {
            if (irrigationWaterEcDsPerM <= 0) return 0.0;
            // With a tolerance of 2, the denominator is 10 − ECw. For example, ECw 1 gives 1/9 ≈
            // 0.11, and ECw 4 gives 4/6 ≈ 0.67, which is capped to 0.5.
            var denominator = (DefaultSalinityToleranceEceDsPerM * 5.0) - irrigationWaterEcDsPerM;
            if (denominator <= 0) return MaxLeachingRequirementFraction;
            var lr = irrigationWaterEcDsPerM / denominator;
            return lr < 0 ? 0 : Math.Min(MaxLeachingRequirementFraction, lr);
        }

        /// <summary>Effective root area is the root circle minus half of each of its overlaps with
        /// the other root cylinders, never less than a tenth of the full circle.</summary>
        private static Dictionary<int, double> ComputeEffectiveRootAreas(
            IReadOnlyList<PlantInstanceDefinition> instances,
            Dictionary<int, CylinderVolume> rootCircles,
            IReadOnlyDictionary<int, double> rootAreaOverridesSqM)
        {
            var result = new Dictionary<int, double>();
            foreach (var inst in instances)
            {
                // An overridden area is used as given, with no overlap reduction and no floor.
                if (rootAreaOverridesSqM != null && rootAreaOverridesSqM.TryGetValue(inst.Id, out var overrideArea))
                {
                    result[inst.Id] = overrideArea;
                    continue;
                }

                var c = rootCircles[inst.Id];
                var fullArea = Math.PI * c.RadiusMeters * c.RadiusMeters;
                var overlapArea = 0.0;
                foreach (var other in instances)
                {
                    if (other.Id == inst.Id) continue;
                    if (rootAreaOverridesSqM != null && rootAreaOverridesSqM.ContainsKey(other.Id)) continue; // Skip plants with an overridden area
                    var o = rootCircles[other.Id];
                    var dx = c.CenterXMeters - o.CenterXMeters;
                    var dy = c.CenterYMeters - o.CenterYMeters;
                    var d = Math.Sqrt((dx * dx) + (dy * dy));
                    // Half of each pairwise overlap is charged to each of the two plants, so the
                    // shared ground is split between them rather than removed twice.
                    var raw = CircleGeometry.IntersectionArea(c.RadiusMeters, o.RadiusMeters, d);
                    overlapArea += raw * 0.5;
                }
                // The floor keeps crowded plants from reaching zero or negative area. For example,
                // a 10 m² circle with 12 m² of charged overlap keeps 1 m².
                result[inst.Id] = Math.Max(fullArea * 0.1, fullArea - overlapArea);
            }
            return result;
        }
    }

    /// <summary>
    /// Holds one plant's figures for one week, all in litres except the area and the fractions.
    /// RelativeDemand and EfficiencyUsed are set after construction by AnalyzeWeek.
    /// </summary>
    public sealed class WaterNeedResult
    {
        public WaterNeedResult(int instanceId, double effectiveRootAreaM2, double grossEtcLiters,
                               double effectiveRainfallLiters, double netIrrigationLiters,
                               double appliedWaterLiters, double leachingRequirementFraction = 0)
        {
            InstanceId = instanceId;
            EffectiveRootAreaM2 = effectiveRootAreaM2;
            GrossEtcLiters = grossEtcLiters;
            EffectiveRainfallLiters = effectiveRainfallLiters;
            NetIrrigationLiters = netIrrigationLiters;
            AppliedWaterLiters = appliedWaterLiters;
            LeachingRequirementFraction = leachingRequirementFraction;
        }

        public int InstanceId { get; }
        public double EffectiveRootAreaM2 { get; }
        public double GrossEtcLiters { get; }
        public double EffectiveRainfallLiters { get; }
        public double NetIrrigationLiters { get; }
        public double AppliedWaterLiters { get; }
        public double LeachingRequirementFraction { get; }
        public double RelativeDemand { get; set; }
        public double EfficiencyUsed { get; set; }
    }

    public sealed class WeeklyWaterNeedResult
    {
        public WeeklyWaterNeedResult(int weekIndex, double et0Mm, double rainfallMm, List<WaterNeedResult> perInstance)
        {
            WeekIndex = weekIndex;
            Et0Mm = et0Mm;
            RainfallMm = rainfallMm;
            PerInstance = perInstance;
        }

        public int WeekIndex { get; }
        public double Et0Mm { get; }
        public double RainfallMm { get; }
        public List<WaterNeedResult> PerInstance { get; }

        /// <summary>Water planned for field crops. It is added to <see cref="SiteTotalAppliedWaterLiters"/>;
        /// nothing is subtracted from the per-instance allocations.</summary>
        public double CropAppliedLiters { get; set; }

        /// <summary>
        /// This is recomputed from PerInstance on every read, so changes to that list or to
        /// CropAppliedLiters show up immediately.
        /// </summary>
        public double SiteTotalAppliedWaterLiters => PerInstance.Sum(r => r.AppliedWaterLiters) + CropAppliedLiters;
    }
}
