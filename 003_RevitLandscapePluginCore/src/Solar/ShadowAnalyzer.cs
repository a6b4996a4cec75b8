using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Solar
{
    public static class ShadowAnalyzer
    {
        /// <summary>
        /// Peak photon flux with the sun straight overhead. Each sample scales it by the sine of
        /// the sun altitude, so an altitude of 30° gives 1100 umol/m²/s.
        /// </summary>
        private const double PpfdMaxMicromolPerM2PerSecond = 2200.0;
        // Shadows longer than this multiple of the caster's height are left out of the
        // shadow-coverage overlay rather than drawn as a misleading streak; they still count
        // towards sun-hours and DLI.
        private const double MaxCoverageShadowLengthToHeightRatio = 2.5;
        private const double PpfdToDliPerHour = 0.0036; // 3600 s / 1,000,000 umol-per-mol

        /// <summary>
        /// Estimate direct-sun hours and daily light integral received at each instance's base
        /// on the given date, given the positions of all plants in the site.
        ///
        /// Sampling runs from sunrise to sunset in steps of <paramref name="stepHours"/>. Samples
        /// with sun altitude at or below <see cref="SunPosition.MinUsableAltitudeDegrees"/> are
        /// excluded. For each remaining sample, every other instance's foliage (estimated via
        /// <see cref="GrowthModel"/> with the analysis year offset) casts a shadow capsule
        /// (see <see cref="CasterShadowCapsule"/>) along the sun's direction, weighted by its
        /// effective canopy density for the month; any instance whose base (X/Y) falls inside
        /// that capsule is shaded by it during the sample.
        /// </summary>
        // nonCasterInstanceIds identifies instances that still get their own sunlight
        // calculated but do not cast shade onto other instances. They are still sized, analyzed
        // and returned in the result.
        public static List<UnderShadedResult> Analyze(
            IReadOnlyList<PlantInstanceDefinition> instances,
            IReadOnlyDictionary<string, PlantSpeciesData> library,
            double analysisYearOffset,
            double latitudeDegrees,
            DateTime date,
            out List<ShadowCoverageDisc> shadowCoverage,
            double stepHours = 1.0,
            IReadOnlyCollection<int> nonCasterInstanceIds = null)
        {
            // Non-casters are removed only from the caster list. Every instance, non-casters
            // included, is still tested for shade and gets a result.
            IReadOnlyList<PlantInstanceDefinition> casters = nonCasterInstanceIds != null && nonCasterInstanceIds.Count > 0
                ? instances.Where(i => !nonCasterInstanceIds.Contains(i.Id)).ToList()
                : instances;

            int dayOfYear = date.DayOfYear;
            int month = date.Month;

            // Assigned before any other work, so the out list always exists, even when no sample
            // passes the altitude test.
            shadowCoverage = new List<ShadowCoverageDisc>();

            (double sunriseHour, double sunsetHour) = SolarPosition.ComputeSunriseSunsetHours(latitudeDegrees, dayOfYear);

            // Every instance's species id must be in the library, because the indexer throws
            // otherwise. Instance ids must be unique, because ToDictionary throws on a duplicate
            // key.
            var states = instances.ToDictionary(i => i.Id, i => GrowthModel.Compute(library[i.SpeciesId], i.AgeAt(analysisYearOffset)));
            // Adds up the part of each step that gets through all casters. This total is returned
            // as receivedSunHours.
            var shadedStep = instances.ToDictionary(i => i.Id, i => 0.0);
            var receivedDli = instances.ToDictionary(i => i.Id, i => 0.0);
            double totalDaylightHours = 0;

            // Per plant: which other instances shade it at least once (union over all time
            // steps), regardless of how long for at any single moment -- a plant shaded only
            // briefly across many samples should still be visible here.
            var shadedBy = instances.ToDictionary(i => i.Id, i => new HashSet<int>());

            // The 1e-9 slack keeps the sunset sample when repeated additions of stepHours land a
            // hair past it. stepHours must be positive, or the loop never ends.
            for (double hour = sunriseHour; hour <= sunsetHour + 1e-9; hour += stepHours)
            {
                SunPosition sun = SolarPosition.Compute(latitudeDegrees, dayOfYear, hour);
                // Samples at or below 10° are dropped entirely. They add nothing to daylight
                // hours, to any plant's sun hours or to its DLI.
                if (!sun.IsUsableDaylight)
                {
                    continue;
                }

                totalDaylightHours += stepHours;
                // For example, at 30° altitude: 2200 × 0.5 = 1100. Over a one-hour step that adds
                // 1100 × 1 × 0.0036 = 3.96 mol/m² to an unshaded plant.
                double ppfd = PpfdMaxMicromolPerM2PerSecond * Math.Sin(sun.AltitudeDegrees * Math.PI / 180.0);

                // A canopy with zero leaves present this month does not cast a shadow worth reporting.
                var coverCapsules = casters
                    .Select(caster => (caster, capsule: CasterShadowCapsule(caster, states[caster.Id], sun)))
                    .Where(c => c.capsule.HasValue)
                    .Select(c => (c.caster, cap: c.capsule.Value,
                        coverDensity: EffectiveCanopyDensity(library[c.caster.SpeciesId], states[c.caster.Id], month)))
                    .Where(c => c.coverDensity > 0)
                    .ToList();

                // The length filter affects only the overlay. For a 2.5× ratio a shadow is kept
                // only while tan(altitude) ≥ 0.4, that is with the sun above about 21.8°.
                foreach (var (caster, cap, _) in coverCapsules)
                {
                    if (cap.shadowLengthMeters <= MaxCoverageShadowLengthToHeightRatio * cap.casterHeightMeters)
                    {
                        shadowCoverage.Add(new ShadowCoverageDisc(
                            caster.Id, cap.nearXMeters, cap.nearYMeters, cap.farXMeters, cap.farYMeters, cap.radiusMeters, caster.ZMeters, hour));
                    }
                }

                foreach (PlantInstanceDefinition candidate in instances)
                {
                    // Fraction of light reaching the base. Each covering caster multiplies it by
                    // (1 − density), so overlapping densities of 0.6 and 0.5 leave 0.4 × 0.5 =
                    // 0.2.
                    double blockedFraction = 1.0;
                    foreach (var (caster, cap, coverDensity) in coverCapsules)
                    {
                        // A caster's own capsule starts at or near its own base. Without this
                        // skip, every plant would shade itself.
                        if (caster.Id == candidate.Id)
                        {
                            continue;
                        }
                        // Only the base point is tested, and the comparison is strict, so a base
                        // exactly on the capsule rim is not shaded.
                        if (CapsuleGeometry.DistanceToSegment(
                            candidate.XMeters, candidate.YMeters,
                            cap.nearXMeters, cap.nearYMeters, cap.farXMeters, cap.farYMeters) < cap.radiusMeters)
                        {
                            blockedFraction *= 1.0 - coverDensity;
                            // The density filter above ensures that a recorded caster blocks at
                            // least some light.
                            shadedBy[candidate.Id].Add(caster.Id);
                        }
                    }
                    shadedStep[candidate.Id] += blockedFraction * stepHours;
                    receivedDli[candidate.Id] += blockedFraction * ppfd * stepHours * PpfdToDliPerHour;
                }
            }

            // Results follow the order of instances, one per instance, non-casters included.
            var results = new List<UnderShadedResult>(instances.Count);
            foreach (PlantInstanceDefinition instance in instances)
            {
                PlantSpeciesData species = library[instance.SpeciesId];
                results.Add(new UnderShadedResult(
                    instance.Id,
                    receivedSunHours: shadedStep[instance.Id],
                    requiredSunHours: species.MinDirectSunHoursPerDay,
                    totalDaylightSamplesHours: totalDaylightHours,
                    shadedByInstanceIds: shadedBy[instance.Id].ToList(),
                    receivedDliMolPerM2Day: receivedDli[instance.Id],
                    requiredDliMolPerM2Day: RequiredDliMolPerM2Day(species.LightRequirement),
                    maxSunHoursPerDay: species.MaxDirectSunHoursPerDay));
            }
            return results;
        }

        // Instantaneous (single-sun-position) version of the same casting math Analyze uses above,
        // but WITHOUT the MaxCoverageShadowLengthToHeightRatio filter: a single snapshot should
        // show exactly the long low-sun shadows a user scrubbing the sun position is trying to see.
        // No evaluation/"under-shaded" logic here -- this only reports where one snapshot's
        // shadows fall, for the live sun-position overlay. Returns a fresh list per call.
        public static List<ShadowCoverageDisc> ComputeInstantShadowDiscs(
            IReadOnlyList<PlantInstanceDefinition> instances,
            IReadOnlyDictionary<string, PlantSpeciesData> library,
            double analysisYearOffset,
            double latitudeDegrees,
            DateTime date,
            double hour,
            IReadOnlyCollection<int> nonCasterInstanceIds = null)
        {
            SunPosition sun = SolarPosition.Compute(latitudeDegrees, date.DayOfYear, hour);
            var shadowCoverage = new List<ShadowCoverageDisc>();
            // The test is 0° here rather than MinUsableAltitudeDegrees. So this overlay shows
            // shadows between 0° and 10° that Analyze never samples, and near 0° they grow very
            // long.
            if (sun.AltitudeDegrees <= 0)
            {
                return shadowCoverage; // sun below the horizon: no shadows at all
            }

            IReadOnlyList<PlantInstanceDefinition> casters = nonCasterInstanceIds != null && nonCasterInstanceIds.Count > 0
                ? instances.Where(i => !nonCasterInstanceIds.Contains(i.Id)).ToList()
                : instances;

            int month = date.Month;

            // Growth state is recomputed for each caster on every call; nothing is kept between
            // calls.
            foreach (PlantInstanceDefinition caster in casters)
            {
                GrowthState state = GrowthModel.Compute(library[caster.SpeciesId], caster.AgeAt(analysisYearOffset));
                // Same leaf-off rule as Analyze, checked before the capsule so that bare canopies
                // skip the geometry.
                if (EffectiveCanopyDensity(library[caster.SpeciesId], state, month) <= 0)
                {
                    continue;
                }
                var capsule = CasterShadowCapsule(caster, state, sun);
                if (capsule == null)
                {
                    continue;
                }
                shadowCoverage.Add(new ShadowCoverageDisc(
                    caster.Id, capsule.Value.nearXMeters, capsule.Value.nearYMeters, capsule.Value.farXMeters,
                    capsule.Value.farYMeters, capsule.Value.radiusMeters, caster.ZMeters, hour));
            }
            return shadowCoverage;
        }

        private static double EffectiveCanopyDensity(PlantSpeciesData species, GrowthState state, int month)
        {
            // Foliage density scaled by the species' seasonal foliage factor for the month: a
            // canopy with no leaves present this month casts no shade.
            return state.FoliageDensity * Seasonal.SeasonalFoliage.FoliageFactor(species, month);
        }

        /// <summary>
        /// Minimum daily light integral (mol/m²/day) an instance needs, keyed off its light
        /// requirement. These are broad rule-of-thumb thresholds, not a per-species table.
        /// </summary>
        public static double RequiredDliMolPerM2Day(string lightRequirement)
        {
            // Matching ignores case. Null, empty or unrecognised values fall to the 15 mol/m²/day
            // default.
            switch ((lightRequirement ?? string.Empty).ToLowerInvariant())
            {
                case "full_sun": return 30.0;
                case "partial_sun":
                case "partial_shade": return 15.0;
                case "shade":
                case "full_shade": return 8.0;
                default: return 15.0;
            }
        }

        // A caster's foliage cylinder projected along the solar direction: a capsule whose near
        // end is the projection of the foliage bottom and whose far end is the projection of the
        // foliage top, with the cylinder's radius. Returns null when the foliage top is not above
        // the caster's base. Points are world metres; also returns the far shadow distance and
        // the caster's height above its base.
        private static (double nearXMeters, double nearYMeters, double farXMeters, double farYMeters, double radiusMeters,
            double shadowLengthMeters, double casterHeightMeters)? CasterShadowCapsule(
            PlantInstanceDefinition caster, GrowthState state, SunPosition sun)
        {
            CylinderVolume cyl = PlantGeometry.FoliageCylinder(caster, state);
            double casterHeight = cyl.ZTopMeters - caster.ZMeters;
            // Foliage whose top is at or below the caster's base casts nothing.
            if (casterHeight <= 0)
            {
                return null;
            }
            // Clamped at zero, so foliage reaching below the base starts the shadow at the base
            // rather than on the sun side of it.
            double belowCentre = Math.Max(0, cyl.ZBottomMeters - caster.ZMeters);

            // Callers pass only a sun above the horizon, so the tangent is positive. For example,
            // base Z 0, foliage from 1 to 5 m, altitude 45°: the near end is 1 m and the far end 5
            // m from the base.
            double altRad = sun.AltitudeDegrees * Math.PI / 180.0;
            // Near end = projection of the foliage bottom; far end = projection of the foliage top.
            double shadowDistanceNear = belowCentre / Math.Tan(altRad);
            double shadowDistanceFar = casterHeight / Math.Tan(altRad);

            // Shadow points away from the sun; azimuth is degrees clockwise from north (+Y),
            // so the shadow direction has x offset sin(azimuth + 180) and y offset cos(azimuth + 180).
            double shadowAzimuthRad = (sun.AzimuthDegrees + 180.0) * Math.PI / 180.0;
            // For example, a sun due south (azimuth 180) gives a shadow azimuth of 360, dx = 0 and
            // dy = 1, so the shadow runs north along +Y.
            double dx = Math.Sin(shadowAzimuthRad);
            double dy = Math.Cos(shadowAzimuthRad);

            double nearX = caster.XMeters + dx * shadowDistanceNear;
            double nearY = caster.YMeters + dy * shadowDistanceNear;
            double farX = caster.XMeters + dx * shadowDistanceFar;
            double farY = caster.YMeters + dy * shadowDistanceFar;

            // shadowLengthMeters is the far end's distance from the base, not the near-to-far
            // length.
            return (nearX, nearY, farX, farY, cyl.RadiusMeters, shadowDistanceFar, casterHeight);
        }

        // One caster's shadow for one sample: a capsule from the near point to the far point
        // with the foliage radius, at the given hour.
        public sealed class ShadowCoverageDisc
        {
            public ShadowCoverageDisc(int casterId, double nearXMeters, double nearYMeters, double farXMeters,
                double farYMeters, double radiusMeters, double casterZMeters, double hour)
            {
                CasterId = casterId;
                NearXMeters = nearXMeters;
                NearYMeters = nearYMeters;
                FarXMeters = farXMeters;
                FarYMeters = farYMeters;
                RadiusMeters = radiusMeters;
                // Elevation of the caster's base. The near and far points carry no height of their
                // own.
                CasterZMeters = casterZMeters;
                // Decimal clock hour of the sample that produced this shadow.
                Hour = hour;
            }

            public int CasterId { get; }
            public double NearXMeters { get; }
            public double NearYMeters { get; }
            public double FarXMeters { get; }
            public double FarYMeters { get; }
            public double RadiusMeters { get; }
            public double CasterZMeters { get; }
            public double Hour { get; }
        }
    }
}
