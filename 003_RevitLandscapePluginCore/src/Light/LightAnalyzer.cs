/*
 * Estimates how much sun and daylight reaches ground points under tree crowns and roof slabs, then
 * turns the results into per-receiver season summaries and a verdict. Assess takes five sample
 * points per receiver and passes them to AnalyzePoints. AnalyzePoints steps through one
 * representative day per requested month, using SunPositionNoaa, Irradiance and DniClearSky for
 * the sky and Transmittance for obstructions; Transmittance applies slabs first, then crowns by a
 * flat scan or through CrownIndex. Before the hourly loop, each point gets a diffuse-sky
 * transmittance from SkyDirections. Per-point metrics are averaged, reduced to medians and worst
 * months, and judged against a LightNeed by Verdict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Geometry;

namespace RevitLandscapePlugin.Core.Light
{
    /// <summary>
    /// Solar position + clear-sky direct/diffuse split + Beer–Lambert crown dimming +
    /// annual sun-hours and DLI aggregation.
    /// </summary>
    public static class LightAnalyzer
    {
        /// <summary>
        /// In Verdict, a worst-month shortfall is only added as a watch item when that month's
        /// percent of open-sky light is below this value. A month that reaches this share of open
        /// sky is not treated as shaded.
        /// </summary>
        public const double OpenSkyPaclPercent = 90.0;
        /// <summary>
        /// Non-leap year. AnalyzePoints sums the months before a month and adds dayOfMonth to get
        /// the day of year, e.g. month 3, day 21 gives 31 + 28 + 21 = 80.
        /// </summary>
        private static readonly int[] DaysInMonth = { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };

        /// <summary>
        /// SolarHour is true solar time in hours, not the local clock hour; AnalyzePoints uses it
        /// for the afternoon test.
        /// </summary>
        public readonly struct SolarState
        {
            public SolarState(double elevationDegrees, double azimuthDegrees, double solarHour)
            {
                ElevationDegrees = elevationDegrees;
                AzimuthDegrees = azimuthDegrees;
                SolarHour = solarHour;
            }
            public double ElevationDegrees { get; }
            public double AzimuthDegrees { get; }
            public double SolarHour { get; }
        }

        /// <summary>
        /// NOAA solar position (azimuth from north, clockwise).
        /// </summary>
        public static SolarState SunPositionNoaa(int dayOfYear, double hourLocal, LightSite site)
        {
            // Fractional year in radians. Day 1 at 12:00 local time gives 0, and the hour term
            // shifts it by a fraction of a day.
            double gamma = 2.0 * Math.PI / 365.0 * (dayOfYear - 1 + (hourLocal - 12.0) / 24.0);
            // Equation of time in minutes; the 229.18 factor is 1440 / 2π, which turns the radian
            // series into minutes.
            double eqTime = 229.18 * (0.000075
                + 0.001868 * Math.Cos(gamma) - 0.032077 * Math.Sin(gamma)
                - 0.014615 * Math.Cos(2 * gamma) - 0.040849 * Math.Sin(2 * gamma));
            // Solar declination in radians, fed directly to Math.Sin and Math.Cos below.
            double decl = 0.006918
                - 0.399912 * Math.Cos(gamma) + 0.070257 * Math.Sin(gamma)
                - 0.006758 * Math.Cos(2 * gamma) + 0.000907 * Math.Sin(2 * gamma)
                - 0.002697 * Math.Cos(3 * gamma) + 0.00148 * Math.Sin(3 * gamma);

            // Minutes to add to the clock: 4 per degree of longitude, minus 60 per hour of
            // timezone offset. For example, longitude 15 with offset +1 gives 60 − 60 = 0, so only
            // eqTime remains.
            double timeOffset = eqTime + 4.0 * site.LongitudeDegrees - 60.0 * site.TimezoneOffsetHours;
            double trueSolarMinutes = hourLocal * 60.0 + timeOffset;
            // There are 4 true-solar minutes per degree of hour angle, so 720 minutes (solar noon)
            // gives 0. Morning values are negative.
            double hourAngle = ToRadians(trueSolarMinutes / 4.0 - 180.0);
            double lat = ToRadians(site.LatitudeDegrees);

            // Clamping stops rounding from pushing the cosine just outside [-1, 1], where
            // Math.Acos would return NaN.
            double zenith = Math.Acos(Clamp(
                Math.Sin(lat) * Math.Sin(decl) + Math.Cos(lat) * Math.Cos(decl) * Math.Cos(hourAngle), -1.0, 1.0));
            double elevation = 90.0 - ToDegrees(zenith);

            // The Atan2 result plus 180 gives azimuth clockwise from north. The next line wraps it
            // into [0, 360), because the C# % operator keeps the sign of a negative operand.
            double azimuth = ToDegrees(Math.Atan2(
                Math.Sin(hourAngle),
                Math.Cos(hourAngle) * Math.Sin(lat) - Math.Tan(decl) * Math.Cos(lat))) + 180.0;
            azimuth = (azimuth % 360.0 + 360.0) % 360.0;

            // The solar hour is not wrapped, so near midnight it can fall below 0 or rise above
            // 24.
            return new SolarState(elevation, azimuth, trueSolarMinutes / 60.0);
        }

        /// <summary>
        /// Unit vector pointing from the ground towards the sun
        /// (x east, y north, z up; azimuth-from-north is clockwise).
        /// </summary>
        public static (double X, double Y, double Z) SunDirection(double elevationDegrees, double azimuthDegrees)
        {
            // With x east, y north and z up: elevation 0 and azimuth 90 give (1, 0, 0); elevation
            // 90 gives (0, 0, 1). SkyDirections also calls this, passing its ring angle as the
            // elevation argument.
            double el = ToRadians(elevationDegrees);
            double az = ToRadians(azimuthDegrees);
            double h = Math.Cos(el);
            return (h * Math.Sin(az), h * Math.Cos(az), Math.Sin(el));
        }

        /// <summary>Erbs diffuse fraction as a function of clearness index Kt.</summary>
        public static double ErbsDiffuseFraction(double kt)
        {
            // Piecewise in kt. Up to 0.22 the light is almost all diffuse; above 0.80 the fraction
            // is fixed at 0.165. For example, kt = 0.5 gives about 0.659.
            if (kt <= 0.22) return 1.0 - 0.09 * kt;
            if (kt <= 0.80)
                return 0.9511 - 0.1604 * kt + 4.388 * kt * kt - 16.638 * Math.Pow(kt, 3) + 12.336 * Math.Pow(kt, 4);
            return 0.165;
        }

        /// <summary>Clear-sky DNI (W/m2) for solar elevation in degrees.</summary>
        public static double DniClearSky(double elevationDegrees)
        {
            // With the sun at or below the horizon there is no beam.
            if (elevationDegrees <= 0.0) return 0.0;
            double zenith = 90.0 - elevationDegrees;
            // Air mass from the zenith angle. The Max guard keeps the base of the negative power
            // positive; at zenith 0 the air mass is about 1.0.
            double airMass = 1.0 / (Math.Cos(ToRadians(zenith))
                                    + 0.50572 * Math.Pow(Math.Max(96.07995 - zenith, 0.001), -1.6364));
            // At elevation 90 this gives about 1353 × 0.7 ≈ 947 W/m². AnalyzePoints uses it only
            // for the bright-sun threshold tests, not for the energy totals.
            return 1353.0 * Math.Pow(0.7, Math.Pow(airMass, 0.678));
        }

        /// <summary>
        /// Extraterrestrial irradiance on a horizontal surface with a ±3.3 % yearly swing, scaled
        /// by kt to global, then split by the Erbs fraction. For example, day 80, elevation 30 and
        /// kt 0.5 give global ≈ 344 W/m², with diffuse ≈ 227 and direct ≈ 117. Elevation at or
        /// below 0 gives (0, 0).
        /// </summary>
        public static (double Direct, double Diffuse) Irradiance(int dayOfYear, double elevationDegrees, double kt)
        {
            double horizontal = 1367.0 * (1.0 + 0.033 * Math.Cos(2.0 * Math.PI * dayOfYear / 365.0))
                                * Math.Max(Math.Sin(ToRadians(elevationDegrees)), 0.0);
            double global = kt * horizontal;
            double diffuse = ErbsDiffuseFraction(kt) * global;
            return (global - diffuse, diffuse);
        }

        /// <summary>Chord length (m) of the ray origin + t*dir (dir unit) inside the crown ellipsoid.</summary>
        public static double CrownPathLength(double px, double py, double pz, double dx, double dy, double dz, Crown crown)
        {
            // Both horizontal semi-axes come from AMeters, so the crown is round in plan and
            // CMeters sets its height.
            double a = crown.AMeters, b = crown.AMeters, c = crown.CMeters;
            if (a <= 0 || c <= 0) return 0.0;
            // Dividing by the semi-axes maps the ellipsoid onto a unit sphere at the origin. The
            // roots t still measure distance along the original direction, so with a unit dir
            // their difference is in metres.
            double ox = (px - crown.XMeters) / a, oy = (py - crown.YMeters) / b, oz = (pz - crown.ZCenterMeters) / c;
            double ux = dx / a, uy = dy / b, uz = dz / c;
            double aCoef = ux * ux + uy * uy + uz * uz;
            double bCoef = 2.0 * (ox * ux + oy * uy + oz * uz);
            double cCoef = ox * ox + oy * oy + oz * oz - 1.0;
            double disc = bCoef * bCoef - 4.0 * aCoef * cCoef;
            // A zero or negative discriminant means the ray misses the crown or only grazes it.
            if (disc <= 0.0 || aCoef <= 0.0) return 0.0;
            double sqrt = Math.Sqrt(disc);
            double t1 = (-bCoef - sqrt) / (2.0 * aCoef);
            double t2 = (-bCoef + sqrt) / (2.0 * aCoef);
            // Clipping both roots at 0 keeps only the part of the chord ahead of the point. A
            // point inside the crown counts from itself, and a crown wholly behind the point gives
            // 0. For example, a sphere of radius 2 and a point 5 m below its centre on an upward
            // ray give t1 = 3, t2 = 7, so the length is 4.
            return Math.Max(Math.Max(t2, 0.0) - Math.Max(t1, 0.0), 0.0);
        }

        /// <summary>Product of slab transmittances for slabs above the point along the sun ray.</summary>
        public static double SlabTransmittance(double px, double py, double pz,
            double dx, double dy, double dz, IReadOnlyList<ShadeSlab>? slabs)
        {
            double product = 1.0;
            // Slabs are horizontal, so a ray that is level or points downward never reaches one;
            // in that case, or with null slabs, the result stays 1.
            if (slabs == null || dz <= 1e-9) return product;
            foreach (var slab in slabs)
            {
                if (pz >= slab.ZMeters) continue;   // roof below the point — not between it and the sun
                // Distance along the ray to the slab's height. Contains tests the footprint at the
                // XY reached there, and each slab hit multiplies in, so two slabs of 0.5 give
                // 0.25.
                double t = (slab.ZMeters - pz) / dz;
                if (PolygonGeometry.Contains(slab.Footprint, px + dx * t, py + dy * t))
                    product *= slab.Transmittance;
            }
            return product;
        }

        /// <summary>
        /// Product of per-crown Beer-Lambert transmittances along a ray.
        /// excludeInstanceId skips that crown (the receiver's own).
        /// </summary>
        public static double Transmittance(double px, double py, double pz, double dx, double dy, double dz,
            IReadOnlyList<Crown> crowns, LightSite site, int month, int excludeInstanceId,
            out int shadingInstanceId, IReadOnlyList<ShadeSlab>? slabs = null)
        {
            // The slab factor comes first; crown factors then multiply onto it.
            double transmittance = SlabTransmittance(px, py, pz, dx, dy, dz, slabs);
            // A value of -1 means no crown with foliage intercepted the ray.
            shadingInstanceId = -1;
            // Large crown sets use the bucketed index; smaller ones fall through to the flat scan.
            if (crowns.Count >= 64)
                return transmittance * CrownIndex.For(crowns).Transmittance(px, py, pz, dx, dy, dz,
                    site, month, excludeInstanceId, out shadingInstanceId);
            foreach (var crown in crowns)
            {
                // Skips the receiver's own crown, so a plant does not shade itself.
                if (crown.InstanceId == excludeInstanceId) continue;
                // month is 1-based, and LeafOnByMonth is indexed by month − 1.
                double lai = crown.LeafOnByMonth[month - 1];
                // Extinction coefficient per metre. A leafless month or zero clumping gives 0, and
                // that crown is skipped.
                double tau = site.LeafProjectionG * crown.Clumping * crown.Lad * lai;
                if (tau <= 0.0) continue;
                double pathLength = CrownPathLength(px, py, pz, dx, dy, dz, crown);
                if (pathLength <= 0.0) continue;
                // If several crowns intercept the ray, this ends as the last one in list order.
                shadingInstanceId = crown.InstanceId;
                // Beer–Lambert law: for example, tau 0.5 per metre over a 2 m path multiplies by
                // e^-1 ≈ 0.37.
                transmittance *= Math.Exp(-tau * pathLength);
            }
            return transmittance;
        }

        /// <summary>Cosine-weighted sky dome: (direction toward sky, solid-angle weight).</summary>
        public static ((double X, double Y, double Z) Direction, double Weight)[] SkyDirections(LightSite site)
        {
            // Setting sin² of the ring angle to (ring + 0.5) / rings gives each ring an equal
            // share of cosine-weighted area. For example, 3 rings give about 24.1°, 45° and 65.9°.
            int rings = site.SkyRings, sectors = site.SkySectors;
            var dirs = new ((double, double, double) Direction, double Weight)[rings * sectors];
            // Equal weights sum to 1, so the weighted sum in AnalyzePoints is a mean
            // transmittance.
            double equalWeight = 1.0 / (rings * sectors);
            int index = 0;
            for (int ring = 0; ring < rings; ring++)
            {
                double polarDeg = ToDegrees(Math.Asin(Math.Sqrt((ring + 0.5) / rings)));
                for (int sector = 0; sector < sectors; sector++)
                {
                    // Sector centres; for example, 8 sectors give 22.5, 67.5, … 337.5 degrees.
                    double azimuthDeg = (sector + 0.5) * 360.0 / sectors;
                    dirs[index] = (SunDirection(polarDeg, azimuthDeg), equalWeight);
                    index++;
                }
            }
            return dirs;
        }

        /// <summary>
        /// Annual light climate for points: point index -> month -> metrics.
        /// shadedByOut[index] (when supplied) collects instance ids shading that point in unsuitable daylight.
        /// </summary>
        public static Dictionary<int, LightMonthMetrics[]> AnalyzePoints(
            IReadOnlyList<(double X, double Y, double Z, int OwnInstanceId)> points,
            IReadOnlyList<Crown> crowns, LightSite site,
            IReadOnlyList<int> months, int dayOfMonth,
            List<HashSet<int>>? shadedByOut = null,
            IReadOnlyList<ShadeSlab>? slabs = null)
        {
            // points and shadedByOut are parallel by index, so shadedByOut, when given, needs at
            // least n sets.
            int n = points.Count;
            double dt = site.TimeStepMinutes / 60.0;
            var skyDirs = SkyDirections(site);
            var result = new Dictionary<int, LightMonthMetrics[]>();

            // Results are keyed by month, so a repeated month is recomputed and overwrites the
            // earlier entry.
            foreach (int month in months)
            {
                int day = Enumerable.Sum(DaysInMonth.Take(month - 1)) + dayOfMonth;
                double kt = site.ClearnessIndexByMonth[month - 1];

                var sunH = new double[n];
                var dapH = new double[n];
                var tsSum = new double[n];
                var afternoon = new double[n];
                var dli = new double[n];
                double possible = 0, totalGlob = 0, totalDiff = 0;

                // Diffuse-sky mean transmittance per point (month only).
                var skyTs = new double[n];
                // Sky transmittance, with slabs included, depends only on leaf cover, so it is
                // computed once per month before the hourly loop.
                for (int p = 0; p < n; p++)
                {
                    double sum = 0.0;
                    foreach (var (d, w) in skyDirs)
                    {
                        double t = Transmittance(points[p].X, points[p].Y, points[p].Z,
                            d.X, d.Y, d.Z, crowns, site, month, points[p].OwnInstanceId, out _, slabs);
                        sum += t * w;
                    }
                    skyTs[p] = sum;
                }

                // Samples each step at its midpoint; for example, a 15-minute step samples 0.125
                // h, 0.375 h, and so on.
                for (double hour = 0.0; hour < 24.0; hour += dt)
                {
                    double hourMid = hour + dt / 2.0;
                    var state = SunPositionNoaa(day, hourMid, site);
                    if (state.ElevationDegrees <= 0.0) continue;
                    var irr = Irradiance(day, state.ElevationDegrees, kt);
                    double dClear = DniClearSky(state.ElevationDegrees);
                    // Steps with too faint a clear-sky beam are skipped entirely. They add nothing
                    // to possible hours, to either irradiance total or to any point.
                    if (dClear < site.WmoBrightThresholdWPerM2) continue;

                    // totalGlob accumulates the Diffuse part and totalDiff the Direct part. The
                    // open-sky total sums both, and the sky term later uses totalGlob.
                    possible += dt;
                    totalGlob += irr.Diffuse;
                    totalDiff += irr.Direct;
                    var (dx, dy, dz) = SunDirection(state.ElevationDegrees, state.AzimuthDegrees);
                    bool isAfternoon = state.SolarHour >= 14.0;

                    for (int p = 0; p < n; p++)
                    {
                        // Slab and crown effects are kept apart. Transmittance is called without
                        // slabs, so the crown threshold tests tsun alone, while the brightness
                        // test uses the combined pass-through.
                        double slabPass = SlabTransmittance(points[p].X, points[p].Y, points[p].Z,
                            dx, dy, dz, slabs);
                        double tsun = Transmittance(points[p].X, points[p].Y, points[p].Z, dx, dy, dz,
                            crowns, site, month, points[p].OwnInstanceId, out int shadingId);
                        double passThrough = slabPass * tsun;
                        bool suitableDaylight = tsun >= site.SunTransmittanceThreshold
                                                && dClear * passThrough >= site.WmoBrightThresholdWPerM2;
                        bool dappleMoment = !suitableDaylight
                                            && passThrough >= site.DappleTransmittanceThreshold;
                        if (suitableDaylight)
                        {
                            // Sun hours are scaled by the slab factor, so a 0.5 slab counts half
                            // of each sunny step. Dappled hours below count the full step.
                            sunH[p] += dt * slabPass;
                            if (isAfternoon) afternoon[p] += dt * slabPass;
                        }
                        else if (dappleMoment)
                        {
                            dapH[p] += dt;
                        }
                        tsSum[p] += passThrough * dt;
                        // Beam irradiance in W/m² times seconds gives J/m² for the day.
                        dli[p] += irr.Direct * passThrough * dt * 3600.0;
                        // Shading crowns are recorded only for steps that failed the
                        // suitable-daylight test.
                        if (!suitableDaylight && shadingId >= 0 && shadedByOut != null)
                            shadedByOut[p].Add(shadingId);
                    }
                }

                // Converts J to mol of PAR; for example, 2.0 µmol/J gives 2e-6 mol per J.
                double parPerWatt = site.ParMicromolPerJoule / 1.0e6;
                // Hours × 3600 × W/m², so the value is in J/m².
                double totalHorizontalWh = (totalDiff + totalGlob) * dt * 3600.0;
                double totalHorizontal = totalHorizontalWh * parPerWatt;
                var metrics = new LightMonthMetrics[n];
                for (int p = 0; p < n; p++)
                {
                    // Diffuse-sky DLI via the month-level mean transmittance Ts.
                    double skyDiffuse = totalGlob * skyTs[p] * dt * 3600.0;
                    double dliTotal = (dli[p] + skyDiffuse) * parPerWatt;
                    // PaclPercent compares the point's energy with open sky in the same J/m²
                    // units, so parPerWatt cancels out.
                    metrics[p] = new LightMonthMetrics
                    {
                        SunHours = sunH[p],
                        DappledHours = dapH[p],
                        SunHoursWeighted = tsSum[p],
                        PossibleHours = possible,
                        PctSun = possible > 1e-9 ? 100.0 * sunH[p] / possible : 0.0,
                        AfternoonSunHours = afternoon[p],
                        DliMolPerM2Day = dliTotal,
                        DliOpenMolPerM2Day = totalHorizontal,
                        PaclPercent = totalHorizontalWh > 1e-9 ? 100.0 * (dli[p] + skyDiffuse) / totalHorizontalWh : 0.0,
                        SkyTransmittance = skyTs[p],
                    };
                }
                result[month] = metrics;
            }
            return result;
        }

        /// <summary>
        /// 5-point sample of a receiver: centre + 4 cardinal points at 0.6*radius — the average
        /// is a fast area proxy robust to the sub-metre crown-edge jitter of a single centre ray.
        /// </summary>
        public static List<(double X, double Y, double Z)> ReceiverSamplePoints(LightReceiver receiver)
        {
            // The centre point plus four points; 0° lies along +x (east) and 90° along +y (north).
            // A radius of 0 gives five identical points, so the average equals the centre value.
            var points = new List<(double, double, double)> { (receiver.XMeters, receiver.YMeters, receiver.ZMeters) };
            foreach (double bearing in new[] { 0.0, 90.0, 180.0, 270.0 })
            {
                double radians = ToRadians(bearing);
                // For example, a radius of 2 m places the side points 1.2 m from the centre.
                points.Add((receiver.XMeters + 0.6 * receiver.RadiusMeters * Math.Cos(radians),
                            receiver.YMeters + 0.6 * receiver.RadiusMeters * Math.Sin(radians),
                            receiver.ZMeters));
            }
            return points;
        }

        /// <summary>Annual light climate + verdicts for the assessment view.</summary>
        public static List<LightAssessmentResult> Assess(
            IReadOnlyList<LightReceiver> receivers, IReadOnlyList<Crown> crowns, LightSite site,
            IReadOnlyDictionary<int, LightNeed> needByInstanceId, int dayOfMonth = 21,
            IReadOnlyList<ShadeSlab>? slabs = null)
        {
            var results = new List<LightAssessmentResult>();
            foreach (var receiver in receivers)
            {
                // Every sample point carries OwnInstanceId, so the receiver's own crown is
                // excluded from every ray.
                var ownPoints = ReceiverSamplePoints(receiver).Select(p => (p.Item1, p.Item2, p.Item3, receiver.OwnInstanceId)).ToList();
                var shadedBy = ownPoints.Select(_ => new HashSet<int>()).ToList();
                // A missing need leaves null, which selects all twelve months here and
                // NotApplicable in Verdict.
                needByInstanceId.TryGetValue(receiver.InstanceId, out var need);
                var months = need?.SeasonMonths ?? Enumerable.Range(1, 12).ToList();
                var perMonth = AnalyzePoints(ownPoints, crowns, site, months, dayOfMonth, shadedBy, slabs);

                // Averages one metric over the five sample points for a given month.
                double Avg(int month, Func<LightMonthMetrics, double> selector) =>
                    perMonth[month].Average(selector);

                var sun = months.Select(m => Avg(m, x => x.SunHours)).ToArray();
                var dap = months.Select(m => Avg(m, x => x.DappledHours)).ToArray();
                var pct = months.Select(m => Avg(m, x => x.PctSun)).ToArray();
                var aft = months.Select(m => Avg(m, x => x.AfternoonSunHours)).ToArray();
                var dli = months.Select(m => Avg(m, x => x.DliMolPerM2Day)).ToArray();
                var pacl = months.Select(m => Avg(m, x => x.PaclPercent)).ToArray();
                var poss = months.Select(m => Avg(m, x => x.PossibleHours)).ToArray();

                // The metric arrays follow the order of months, and the worst-month picks take the
                // first index on ties. June and December fall back to the median when those months
                // were not simulated. Min and Median need a non-empty month list.
                var s = new LightAssessmentResult
                {
                    InstanceId = receiver.InstanceId,
                    SunHoursMedian = Median(sun),
                    SunHoursWorst = sun.Min(),
                    PossibleHoursMedian = Median(poss),
                    DappledHoursMedian = Median(dap),
                    SunHoursJune = perMonth.TryGetValue(6, out var June) ? June.Average(x => x.SunHours) : Median(sun),
                    SunHoursDecember = perMonth.TryGetValue(12, out var Dec) ? Dec.Average(x => x.SunHours) : Median(sun),
                    PctSunMedian = Median(pct),
                    AfternoonSunHoursMedian = Median(aft),
                    DliMedian = Median(dli),
                    DliWorst = dli.Min(),
                    PaclAtWorstDli = pacl[Array.IndexOf(dli, dli.Min())],
                    PaclAtWorstSun = pacl[Array.IndexOf(sun, sun.Min())],
                    PaclMedian = Median(pacl),
                    ShadedByInstanceIds = shadedBy.SelectMany(ids => ids).Distinct().ToList(),
                };
                (s.Verdict, s.VerdictReason) = Verdict(s, need);
                results.Add(s);
            }
            return results;
        }

        /// <summary>
        /// Any gap makes the verdict Unsuitable, with gaps listed before watch items; watch items
        /// alone give Marginal. For example, with a 6 h minimum, a median of 7 h, a worst month of
        /// 4 h and 95 % open sky in that month, no watch item is added.
        /// </summary>
        private static (LightVerdict, string) Verdict(LightAssessmentResult s, LightNeed? need)
        {
            if (need == null) return (LightVerdict.NotApplicable, "");
            var gaps = new List<string>();
            var watch = new List<string>();
            if (s.SunHoursMedian < need.MinSunHoursPerDay)
                gaps.Add($"median {s.SunHoursMedian:0.#} h sun < {need.MinSunHoursPerDay:0.#} h");
            else if (s.SunHoursWorst < need.MinSunHoursPerDay && s.PaclAtWorstSun < OpenSkyPaclPercent)
                watch.Add($"worst month {s.SunHoursWorst:0.#} h sun < {need.MinSunHoursPerDay:0.#} h");
            if (s.SunHoursMedian > need.MaxSunHoursPerDay)
                gaps.Add($"median {s.SunHoursMedian:0.#} h sun > {need.MaxSunHoursPerDay:0.#} h");
            if (s.AfternoonSunHoursMedian > need.MaxAfternoonSunHoursPerDay)
                watch.Add($"afternoon sun {s.AfternoonSunHoursMedian:0.#} h > {need.MaxAfternoonSunHoursPerDay:0.#} h");
            if (s.DliMedian < need.MinDliMolPerM2Day)
                gaps.Add($"DLI {s.DliMedian:0} < {need.MinDliMolPerM2Day:0}");
            else if (s.DliWorst < need.MinDliMolPerM2Day && s.PaclAtWorstDli < OpenSkyPaclPercent)
                watch.Add($"worst-month DLI {s.DliWorst:0} < {need.MinDliMolPerM2Day:0} (shaded: {s.PaclAtWorstDli:0} % of open sky)");
            if (s.DliMedian > need.MaxDliMolPerM2Day)
                gaps.Add($"DLI {s.DliMedian:0} > {need.MaxDliMolPerM2Day:0}");
            if (gaps.Count > 0) return (LightVerdict.Unsuitable, string.Join("; ", gaps.Concat(watch)));
            if (watch.Count > 0) return (LightVerdict.Marginal, string.Join("; ", watch));
            return (LightVerdict.Suitable, "meets requirement all season");
        }

        /// <summary>
        /// An even count averages the two middle values; for example, {2, 8, 4, 6} sorts to 2, 4,
        /// 6, 8 and gives 5.
        /// </summary>
        private static double Median(double[] values)
        {
            var sorted = values.OrderBy(v => v).ToArray();
            int n = sorted.Length;
            if (n % 2 != 0) return sorted[n / 2];
            return (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0;
        }

        private static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
        private static double ToDegrees(double radians) => radians * 180.0 / Math.PI;
        private static double Clamp(double value, double min, double max) => value < min ? min : (value > max ? max : value);
    }
}
