using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Seasonal;
using RevitLandscapePlugin.Core.Site;

namespace RevitLandscapePlugin.Core.Nutrient
{
    /// <summary>
    /// Per-instance estimate of weekly nitrogen need: a species fertilization rate (lbs N per
    /// 1,000 sq ft per year) interpolated by age toward maturity, times canopy area, converted
    /// to grams of N per week and scaled by the seasonal foliage factor for the selected month,
    /// with site credits netted off when the user-entered soil test and irrigation water quality
    /// point to one. Rates:
    /// - species without dormant months: ~3 lb N/1,000 sq ft/yr establishing, ~2 lb once mature.
    /// - species with dormant months: ~5 lb establishing, ~3 lb mature.
    /// - turf/lawn stays at ~4 lb year-round.
    /// </summary>
    public static class NutrientNeedAnalyzer
    {
        private const double EvergreenEstablishmentRate = 3d;
        private const double EvergreenMaintenanceRate = 2d;
        private const double DeciduousEstablishmentRate = 5d;
        private const double DeciduousMaintenanceRate = 3d;
        private const double TurfRate = 4d;

        /// <summary>
        /// Square metres to square feet, and pounds to grams. These two factors turn a
        /// per-1,000-sq-ft pound rate into grams over a canopy in square metres.
        /// </summary>
        private const double SqMToSqFt = 10.7639;
        private const double LbToGrams = 453.592;
        private const double WeeksPerYear = 52d;

        /// <summary>
        /// Soil N test value (ppm) at or above which the soil is treated as supplying the full
        /// nutrient credit. Below this, the credit scales down linearly so a moderate test
        /// still credits something, just less than the full amount.
        /// </summary>
        private const double SufficientSoilNitrogenPpm = 30d;

        /// <summary>
        /// Upper cap on soil credit as a fraction of the gross demand: soil tests credit some of
        /// the need, but never zero it out. The water credit is applied afterwards and is not
        /// capped by this.
        /// </summary>
        private const double MaxSoilCreditFraction = 0.5d;

        /// <summary>
        /// Irrigation bicarbonate thresholds (ppm): 90 ppm is where iron chlorosis from
        /// alkalinity becomes a real risk for sensitive species, 180 ppm is "significant."
        /// </summary>
        private const double BicarbonateModerateThresholdPpm = 90d;
        /// <summary>
        /// These three marks repeat the ones in MineralStatusAnalyzer. Change both copies together,
        /// or the site advisories will disagree with the per-instance mineral statuses.
        /// </summary>
        private const double BicarbonateSevereThresholdPpm = 180d;
        private const double LowSoilPhosphorusPpm = 15d;
        private const double LowSoilPotassiumPpm = 100d;

        /// <summary>
        /// Every instance's SpeciesId must be a key in the library, or the indexer throws
        /// KeyNotFoundException. Without a zoneResolver, no credits apply and mineral statuses are
        /// NoData.
        /// </summary>
        public static NutrientAnalysisReport Analyze(
            IReadOnlyList<PlantInstanceDefinition> instances,
            IReadOnlyDictionary<string, PlantSpeciesData> library,
            double analysisYearOffset,
            int analysisMonth,
            Func<PlantInstanceDefinition, SiteZone> zoneResolver = null,
            IReadOnlyDictionary<int, double> weeklyAppliedWaterLitersByInstanceId = null,
            IReadOnlyDictionary<int, double> canopyAreaOverridesSqM = null,
            IReadOnlyDictionary<int, double> spatialAnnualNitrogenAppliedKgOverrides = null)
        {
            var results = new List<NutrientNeedResult>();
            // Keyed by zone id, so each zone's advisories appear once, however many instances fall
            // in it. A zone only gets an entry when it has at least one advisory.
            var seenZones = new Dictionary<string, List<string>>();

            foreach (var instance in instances)
            {
                var age = instance.AgeAt(analysisYearOffset);
                // An instance that is not yet planted at this offset gets no result and does not
                // count toward the RelativeDemand maximum.
                if (age < 0) continue;

                var species = library[instance.SpeciesId];
                var growth = GrowthModel.Compute(species, age);

                var zone = zoneResolver == null ? null : zoneResolver(instance);
                var soil = zone?.Soil;
                var water = zone?.Water;

                if (zone != null && !seenZones.ContainsKey(zone.Id))
                {
                    var advisories = BuildSiteAdvisories(soil, water);
                    if (advisories.Count > 0)
                        seenZones[zone.Id] = advisories.Select(a => "[" + zone.Name + "] " + a).ToList();
                }

                // When a spatial nitrogen layer supplied this instance's annual nitrogen (kg/year),
                // it replaces the plant-library species-rate estimate entirely; it is converted
                // to grams per week and scaled by the seasonal foliage factor.
                double canopyAreaM2;
                double grossNitrogenGramsPerWeek;
                if (spatialAnnualNitrogenAppliedKgOverrides != null
                    && spatialAnnualNitrogenAppliedKgOverrides.TryGetValue(instance.Id, out var spatialAnnualKg))
                {
                    // In this branch the canopy area is reported only; it plays no part in the
                    // gross figure.
                    canopyAreaM2 = canopyAreaOverridesSqM != null && canopyAreaOverridesSqM.TryGetValue(instance.Id, out var spatialExistingCanopy)
                        ? spatialExistingCanopy
                        : CircleArea(PlantGeometry.FoliageCylinder(instance, growth).RadiusMeters);
                    var spatialFoliageFactor = SeasonalFoliage.FoliageFactor(species, analysisMonth);
                    // For example, 0.52 kg/yr gives 520 g / 52 = 10 g/week, and a foliage factor
                    // of 0.5 makes that 5 g/week.
                    grossNitrogenGramsPerWeek = spatialAnnualKg * 1000.0 / WeeksPerYear * spatialFoliageFactor;
                }
                else
                {
                    canopyAreaM2 = canopyAreaOverridesSqM != null && canopyAreaOverridesSqM.TryGetValue(instance.Id, out var replacedCanopy)
                        ? replacedCanopy
                        : CircleArea(PlantGeometry.FoliageCylinder(instance, growth).RadiusMeters);
                    // The species rate by growth phase, scaled by SeasonalFoliage's factor for the
                    // selected month, so seasonality comes from a single source.
                    var ratePoundsPer1000SqFtPerYear = RateLbsPer1000SqFtPerYear(species, age);
                    var foliageFactor = SeasonalFoliage.FoliageFactor(species, analysisMonth);

                    var canopyAreaSqFt = canopyAreaM2 * SqMToSqFt;
                    // For example, 2 lb on a 10 m² canopy (107.6 sq ft) gives 2 × 0.1076 × 453.592
                    // / 52 ≈ 1.88 g/week at a foliage factor of 1.
                    grossNitrogenGramsPerWeek = ratePoundsPer1000SqFtPerYear * (canopyAreaSqFt / 1000.0)
                        * LbToGrams / WeeksPerYear * foliageFactor;
                }

                // Soil credit: driven by the user-entered soil nitrogen test value and capped so
                // the plant still receives at least half of its demand. Without a soil profile
                // nothing is credited.
                double soilCreditGramsPerWeek = 0;
                if (soil != null)
                {
                    // Linear up to 30 ppm: a 15 ppm test gives 0.5, which credits 25% of gross.
                    // Any test of 30 ppm or more credits the full 50%. A negative reading credits
                    // nothing.
                    var soilSufficiency = Clamp01(soil.NitrogenPpm / SufficientSoilNitrogenPpm);
                    soilCreditGramsPerWeek = grossNitrogenGramsPerWeek * soilSufficiency * MaxSoilCreditFraction;
                }

                var afterSoilCredit = Math.Max(0, grossNitrogenGramsPerWeek - soilCreditGramsPerWeek);

                // Water credit: nitrate-N in the applied irrigation water, in grams; deliberately
                // NOT capped at the same fraction as soil credit.
                double waterCreditGramsPerWeek = 0;
                if (water != null && weeklyAppliedWaterLitersByInstanceId != null
                    && weeklyAppliedWaterLitersByInstanceId.TryGetValue(instance.Id, out var liters))
                {
                    // ppm in water is mg per litre, so ppm × litres gives mg, and /1000 gives
                    // grams. For example, 10 ppm × 200 L = 2 g.
                    waterCreditGramsPerWeek = water.NitrateNPpm * liters / 1000.0;
                }

                // The water credit can use up all of the remaining need. Because net is floored at
                // 0, gross minus both credits can be negative while net shows 0.
                var netNitrogenGramsPerWeek = Math.Max(0, afterSoilCredit - waterCreditGramsPerWeek);

                var result = new NutrientNeedResult(instance.Id, canopyAreaM2, grossNitrogenGramsPerWeek,
                    soilCreditGramsPerWeek, waterCreditGramsPerWeek, netNitrogenGramsPerWeek)
                {
                    ZoneName = zone?.Name,
                    // Total-element need (Phosphorus/Potassium/Iron) compared with soil-form
                    // availability, kept separate from the nitrogen soil credit above: a planning
                    // status only, never a deficiency diagnosis or an automatic supplement product.
                    Phosphorus = MineralStatusAnalyzer.Phosphorus(species, soil),
                    Potassium = MineralStatusAnalyzer.Potassium(species, soil),
                    Iron = MineralStatusAnalyzer.Iron(species, soil, water),
                };

                results.Add(result);
            }

            // Scaled against the largest net demand, so nets of 4 g and 2 g give 1 and 0.5. When
            // every net is 0, all instances get 0 instead of dividing by zero.
            var maxDemand = results.Count > 0 ? results.Max(r => r.NetNitrogenGramsPerWeek) : 0d;
            foreach (var result in results)
                result.RelativeDemand = maxDemand > 0 ? result.NetNitrogenGramsPerWeek / maxDemand : 0d;

            return new NutrientAnalysisReport(results, seenZones.Values.SelectMany(a => a).ToList());
        }

        /// <summary>
        /// Annual nitrogen rate for the species at the given age, in kg of N per square metre
        /// per year.
        /// </summary>
        public static double AnnualNitrogenRateKgPerSqMPerYear(PlantSpeciesData species, double ageYears)
            => RateLbsPer1000SqFtPerYear(species, ageYears) / 1000.0 * LbToGrams * SqMToSqFt / 1000.0;

        /// <summary>
        /// Annual N a plant of the given age and canopy needs before any soil or water credit:
        /// rate x canopy area. SeasonalFoliage is not applied: this is the flat annual rate.
        /// </summary>
        public static double AnnualNitrogenDemandKgPerYear(PlantSpeciesData species, double ageYears, double canopyAreaSqM)
            => AnnualNitrogenRateKgPerSqMPerYear(species, ageYears) * canopyAreaSqM;

        /// <summary>
        /// Rate table: turf ("groundcover_grass") gets a flat rate; species with dormant months
        /// use the deciduous rates and all others the evergreen rates, interpolated by age from
        /// the establishment rate to the maintenance rate at maturity.
        /// </summary>
        private static double RateLbsPer1000SqFtPerYear(PlantSpeciesData species, double ageYears)
        {
            // Turf gets the flat rate at any age and in either dormancy case.
            if (string.Equals(species.Type, "groundcover_grass", StringComparison.OrdinalIgnoreCase))
                return TurfRate;

            // A null or empty DormantMonths list falls through to the evergreen rates.
            if (species.DormantMonths != null && species.DormantMonths.Count > 0)
                return GrowthModel.LerpByAge(DeciduousEstablishmentRate, DeciduousMaintenanceRate, ageYears, species.MaturityYears);

            return GrowthModel.LerpByAge(EvergreenEstablishmentRate, EvergreenMaintenanceRate, ageYears, species.MaturityYears);
        }

        private static List<string> BuildSiteAdvisories(SoilProfile soil, IrrigationWaterProfile water)
        {
            var advisories = new List<string>();
            if (water != null)
            {
                // The severe mark is checked first, so a zone gets at most one bicarbonate
                // advisory. Exactly 180 ppm counts as high.
                if (water.BicarbonatePpm >= BicarbonateSevereThresholdPpm)
                    advisories.Add(string.Format("Irrigation water bicarbonate is high ({0:0} ppm) - real risk of reduced ", water.BicarbonatePpm)
                        + "iron/zinc/manganese/phosphorus availability (alkalinity-induced micronutrient lockout). Consider acidifying amendments or chelated micronutrients, especially for sensitive species.");
                else if (water.BicarbonatePpm >= BicarbonateModerateThresholdPpm)
                    advisories.Add(string.Format("Irrigation water bicarbonate is moderate ({0:0} ppm) - watch for iron ", water.BicarbonatePpm)
                        + "chlorosis symptoms (yellowing between leaf veins) on sensitive species.");
            }

            if (soil != null)
            {
                // A reading of zero or below counts as not entered, as it does in
                // MineralStatusAnalyzer. Only the Low band produces an advisory here; the Marginal
                // band does not.
                if (soil.PhosphorusPpm > 0 && soil.PhosphorusPpm < LowSoilPhosphorusPpm)
                    advisories.Add(string.Format("Soil phosphorus tests low ({0:0} ppm) - consider a phosphorus-containing fertilizer or amendment.", soil.PhosphorusPpm));
                if (soil.PotassiumPpm > 0 && soil.PotassiumPpm < LowSoilPotassiumPpm)
                    advisories.Add(string.Format("Soil potassium tests low ({0:0} ppm) - consider a potassium-containing fertilizer or amendment.", soil.PotassiumPpm));
            }

            return advisories;
        }

        private static double CircleArea(double radiusMeters) => Math.PI * radiusMeters * radiusMeters;

        private static double Clamp01(double value) => value < 0d ? 0d : value > 1d ? 1d : value;
    }

    /// <summary>
    /// One instance's result. The nitrogen figures are fixed at construction. RelativeDemand,
    /// ZoneName and the mineral assessments are set after construction.
    /// </summary>
    public sealed class NutrientNeedResult
    {
        public NutrientNeedResult(int instanceId, double canopyAreaM2, double grossNitrogenGramsPerWeek,
            double soilCreditGramsPerWeek, double waterCreditGramsPerWeek, double netNitrogenGramsPerWeek)
        {
            InstanceId = instanceId;
            CanopyAreaM2 = canopyAreaM2;
            GrossNitrogenGramsPerWeek = grossNitrogenGramsPerWeek;
            SoilCreditGramsPerWeek = soilCreditGramsPerWeek;
            WaterCreditGramsPerWeek = waterCreditGramsPerWeek;
            NetNitrogenGramsPerWeek = netNitrogenGramsPerWeek;
        }

        public int InstanceId { get; }
        public double CanopyAreaM2 { get; }
        public double GrossNitrogenGramsPerWeek { get; }
        public double SoilCreditGramsPerWeek { get; }
        public double WaterCreditGramsPerWeek { get; }
        public double NetNitrogenGramsPerWeek { get; }

        /// <summary>
        /// 0 to 1: this instance's net nitrogen demand relative to the largest net demand across
        /// every analyzed instance. Assigned after the whole analysis loop (needs the
        /// cross-instance maximum first), so it is writable unlike the per-instance gram figures
        /// above.
        /// </summary>
        public double RelativeDemand { get; set; }

        /// <summary>Display name of the zone this instance falls under, for scoping per-zone advisories in the UI (null when no site context is available).</summary>
        public string ZoneName { get; set; }

        /// <summary>Zero-credit mineral status: the species' total-element need compared with the soil-form availability on the zone's SoilProfile and IrrigationWaterProfile, as a planning status only—never an automatic fertilizer or amount, and deliberately not folded into <see cref="SoilCreditGramsPerWeek"/>.</summary>
        public MineralAssessment Phosphorus { get; set; }
        /// <summary>
        /// Same basis as Phosphorus: a planning status taken from the soil test and the species
        /// rating.
        /// </summary>
        public MineralAssessment Potassium { get; set; }
        /// <summary>
        /// Rated from soil pH and irrigation bicarbonate rather than a soil iron test, so it states
        /// a risk, not a measured shortage.
        /// </summary>
        public MineralAssessment Iron { get; set; }
    }

    /// <summary>
    /// The advisories arrive already prefixed with the zone name, one set per zone that has any.
    /// </summary>
    public sealed class NutrientAnalysisReport
    {
        public NutrientAnalysisReport(List<NutrientNeedResult> results, List<string> siteAdvisories)
        {
            Results = results;
            SiteAdvisories = siteAdvisories;
        }

        public List<NutrientNeedResult> Results { get; }

        /// <summary>
        /// Human-readable advisories for the user's entered site conditions (irrigation water
        /// bicarbonate, soil phosphorus/potassium).
        /// Deliberately advisory only: micronutrients/alkalinity are not modeled quantitatively,
        /// so these explain a concern to go look
        /// at rather than being baked into the net-N number above.
        /// </summary>
        public List<string> SiteAdvisories { get; }
    }
}
