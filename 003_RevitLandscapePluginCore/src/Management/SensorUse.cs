using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// Turns stored sensor logs into measured weather: hourly and daily aggregates
    /// of the last two weeks of readings, soil moisture now and a week earlier per
    /// sensor, and the water used over the last week per zone.
    /// </summary>
    public static class SensorUse
    {
        /// <summary>One kind's usable series: a farm-wide sensor before a zone's
        /// own, the most complete of those.</summary>
        public static SensorSeries Pick(IEnumerable<SensorSeries> all, string kind)
        {
            if (all == null) return null;
            return all.Where(s => s.Kind == kind && s.T.Count > 0)
                .OrderBy(s => s.ZoneId != null ? 1 : 0)
                .ThenByDescending(s => s.T.Count)
                .FirstOrDefault();
        }

        /// <summary>
        /// Reads the whole store: recent hours, days, the moisture level and its
        /// week-ago value per sensor, and recent water per zone. Null when the store
        /// is empty or its newest reading is older than ten days.
        /// </summary>
        public static MeasuredWeather Recent(ManagementData data, DateTime now)
        {
            var all = data?.Sensors ?? new List<SensorSeries>();
            var air = Pick(all, "air_temp");
            var humid = Pick(all, "air_rh");
            var rain = Pick(all, "rain");
            DateTime weatherLast = new[] { air, humid, rain }
                .Where(s => s != null).Select(s => s.Last.Value).DefaultIfEmpty(DateTime.MinValue).Max();
            var moists = all.Where(s => s.Kind == "soil_moisture" && s.T.Count > 0).ToList();
            var waters = all.Where(s => s.Kind == "water_m3" && s.T.Count > 0).ToList();
            DateTime last = new[] { weatherLast }
                .Concat(moists.Select(s => s.Last.Value))
                .Concat(waters.Select(s => s.Last.Value)).Max();
            if (last == DateTime.MinValue || (now - last).TotalDays > 10) return null;

            var result = new MeasuredWeather
            {
                Source = string.Join(", ", new[] { air, humid, rain }.Concat(moists).Where(s => s != null)
                    .Select(s => s.Source).Distinct())
            };
            if (weatherLast > DateTime.MinValue)
            {
                DateTime from = weatherLast.Date.AddDays(-13);
                var hours = new SortedDictionary<DateTime, MeasuredHour>();
                MeasuredHour At(DateTime t)
                {
                    var k = new DateTime(t.Year, t.Month, t.Day, t.Hour, 0, 0);
                    return hours.TryGetValue(k, out var h) ? h
                        : hours[k] = new MeasuredHour { Time = k.ToString("yyyy-MM-ddTHH:00") };
                }
                void Set(SensorSeries s, Action<MeasuredHour, double> set)
                {
                    if (s == null) return;
                    foreach (var g in Enumerable.Range(0, s.T.Count).Select(i => (t: SensorSeries.Time(s.T[i]), v: s.V[i]))
                        .Where(x => x.t >= from)
                        .GroupBy(x => new DateTime(x.t.Year, x.t.Month, x.t.Day, x.t.Hour, 0, 0)))
                        set(At(g.Key), g.Average(x => x.v));
                }
                Set(air, (h, v) => h.Temp = Math.Round(v, 1));
                Set(humid, (h, v) => h.Rh = Math.Round(v));
                if (rain != null)
                    foreach (var g in Enumerable.Range(0, rain.T.Count).Select(i => (t: SensorSeries.Time(rain.T[i]), v: rain.V[i]))
                        .Where(x => x.t >= from)
                        .GroupBy(x => new DateTime(x.t.Year, x.t.Month, x.t.Day, x.t.Hour, 0, 0)))
                        At(g.Key).Rain = Math.Round(g.Sum(x => x.v), 1);
                result.Hours = hours.Values.ToList();
                for (DateTime d = from; d <= weatherLast.Date; d = d.AddDays(1))
                {
                    var day = result.Hours.Where(h => h.Time.StartsWith(d.ToString("yyyy-MM-dd"), StringComparison.Ordinal)).ToList();
                    if (day.Count == 0) continue;
                    var temps = day.Where(h => h.Temp.HasValue).Select(h => h.Temp.Value).ToList();
                    result.Days.Add(new MeasuredDay
                    {
                        Date = d.ToString("yyyy-MM-dd"),
                        Tmin = temps.Count > 0 ? temps.Min() : (double?)null,
                        Tmax = temps.Count > 0 ? temps.Max() : (double?)null,
                        Rain = Math.Round(day.Sum(h => h.Rain), 1)
                    });
                }
                if (rain != null)
                    result.Rain7 = Math.Round(Sum(rain, rain.Last.Value.AddDays(-7), rain.Last.Value.AddMinutes(1)), 1);
            }
            foreach (var s in moists)
            {
                DateTime t1 = s.Last.Value;
                double? recent = Mean(s, t1.AddDays(-1), t1.AddMinutes(1));
                if (recent == null) continue;
                result.Moisture.Add(new MoistureTrend
                {
                    ZoneId = s.ZoneId, DepthCm = s.DepthCm, Source = s.Source,
                    Now = Math.Round(recent.Value, 1),
                    WeekAgo = Mean(s, t1.AddDays(-8), t1.AddDays(-7)) is double w ? Math.Round(w, 1) : (double?)null
                });
            }
            foreach (var g in waters.GroupBy(s => s.ZoneId ?? string.Empty))
                result.Water7[g.Key] = Math.Round(g.Sum(s => Sum(s, s.Last.Value.AddDays(-7), s.Last.Value.AddMinutes(1))), 1);
            return result;
        }

        static double Sum(SensorSeries s, DateTime from, DateTime to)
        {
            double total = 0;
            for (int i = 0; i < s.T.Count; i++)
            {
                DateTime t = SensorSeries.Time(s.T[i]);
                if (t > from && t < to) total += s.V[i];
            }
            return total;
        }

        static double? Mean(SensorSeries s, DateTime from, DateTime to)
        {
            double total = 0;
            int n = 0;
            for (int i = 0; i < s.T.Count; i++)
            {
                DateTime t = SensorSeries.Time(s.T[i]);
                if (t >= from && t < to) { total += s.V[i]; n++; }
            }
            return n > 0 ? total / n : (double?)null;
        }

        /// <summary>
        /// One series' summary over a calendar year: its mean (or total, for kinds
        /// that sum), its range and its sample count. Null when the series has no
        /// sample that year.
        /// </summary>
        public static (double Mean, double Min, double Max, int N)? Year(SensorSeries s, int year)
        {
            var idx = Enumerable.Range(0, s.T.Count).Where(i => SensorSeries.Time(s.T[i]).Year == year).ToList();
            if (idx.Count == 0) return null;
            var vs = idx.Select(i => s.V[i]).ToList();
            // Kinds such as rainfall give a yearly total, not an average.
            return (SensorKinds.Sums(s.Kind) ? vs.Sum() : vs.Average(), vs.Min(), vs.Max(), vs.Count);
        }
    }

    /// <summary>A test newer than the one a zone's values came from.</summary>
    public sealed class NewerTest
    {
        public RevitLandscapePlugin.Core.Project.ProjectZone Zone { get; set; }
        public FarmMeasurement Test { get; set; }
    }

    /// <summary>
    /// Soil and water tests: a test's values written into a zone's profile, the
    /// zone remembering which test they came from, and tests newer than that one
    /// found. Values entered by hand with no test behind them get one record of
    /// their own, marked as coming from the zone settings.
    /// </summary>
    public static class SoilWaterTests
    {
        public const string FromZoneSettings = "Zone settings";

        public static bool IsTest(FarmMeasurement m) => m != null && (m.Kind == "soil_test" || m.Kind == "water_test");

        /// <summary>A test with no zone applies to every zone.</summary>
        public static List<RevitLandscapePlugin.Core.Project.ProjectZone> ZonesOf(RevitLandscapePlugin.Core.Project.WelroViaProject project,
            FarmMeasurement test) => test.ZoneId == null
            ? project.Zones.ToList()
            : project.Zones.Where(z => z.Id == test.ZoneId).ToList();

        /// <summary>Writes a test's values into a zone's profile, and the zone's
        /// remembering of which record they came from.</summary>
        public static void ApplyToZone(RevitLandscapePlugin.Core.Project.ProjectZone zone, FarmMeasurement test)
        {
            double? V(string key) => test.Value(key);
            if (test.Kind == "soil_test")
            {
                var s = zone.Soil ?? new RevitLandscapePlugin.Core.Site.SoilProfile();
                if (V("ph") is double ph) s.PH = ph;
                if (V("ec_ds_m") is double ec) s.SalinityEceDsPerM = ec;
                if (V("organic_pct") is double om) s.OrganicMatterPercent = om;
                if (V("p_ppm") is double p) s.PhosphorusPpm = p;
                if (V("k_ppm") is double k) s.PotassiumPpm = k;
                s.TestId = test.Id;
                s.TestDate = test.Date;
                s.TestLab = test.Text;
                zone.Soil = s;
            }
            else if (test.Kind == "water_test")
            {
                var w = zone.Water ?? new RevitLandscapePlugin.Core.Site.IrrigationWaterProfile();
                if (V("ph") is double ph) w.PH = ph;
                if (V("ec_ds_m") is double ec) w.ElectricalConductivityDsPerM = ec;
                if (V("tds_mg_l") is double tds) w.TdsMgPerL = tds;
                if (V("na_mg_l") is double na) w.SodiumPpm = na;
                if (V("ca_mg_l") is double ca) w.CalciumPpm = ca;
                if (V("mg_mg_l") is double mg) w.MagnesiumPpm = mg;
                if (V("cl_mg_l") is double cl) w.ChloridePpm = cl;
                if (V("b_mg_l") is double b) w.BoronPpm = b;
                if (V("hco3_mg_l") is double hco3) w.BicarbonatePpm = hco3;
                if (V("so4_mg_l") is double so4) w.SulfatePpm = so4;
                w.TestId = test.Id;
                w.TestDate = test.Date;
                w.TestLab = test.Text;
                zone.Water = w;
            }
        }

        /// <summary>A record of a zone's current values, with the given date,
        /// source and note.</summary>
        public static FarmMeasurement RecordFromZone(RevitLandscapePlugin.Core.Project.ProjectZone zone,
            string kind, string date, string source, string note = null)
        {
            var m = new FarmMeasurement
            {
                Kind = kind, Date = date, ZoneId = zone.Id, Text = source, Note = note, ByOwner = true
            };
            void Put(string key, double? v) { if (v.HasValue && !double.IsNaN(v.Value)) m.Values[key] = v.Value; }
            if (kind == "soil_test" && zone.Soil is RevitLandscapePlugin.Core.Site.SoilProfile s)
            {
                Put("ph", s.PH);
                Put("ec_ds_m", s.SalinityEceDsPerM);
                if (s.OrganicMatterPercent > 0) Put("organic_pct", s.OrganicMatterPercent);
                if (s.PhosphorusPpm > 0) Put("p_ppm", s.PhosphorusPpm);
                if (s.PotassiumPpm > 0) Put("k_ppm", s.PotassiumPpm);
            }
            else if (kind == "water_test" && zone.Water is RevitLandscapePlugin.Core.Site.IrrigationWaterProfile w)
            {
                Put("ph", w.PH);
                if (w.ElectricalConductivityDsPerM > 0) Put("ec_ds_m", w.ElectricalConductivityDsPerM);
                Put("tds_mg_l", w.TdsMgPerL);
                if (w.SodiumPpm > 0) Put("na_mg_l", w.SodiumPpm);
                if (w.CalciumPpm > 0) Put("ca_mg_l", w.CalciumPpm);
                if (w.MagnesiumPpm > 0) Put("mg_mg_l", w.MagnesiumPpm);
                if (w.ChloridePpm > 0) Put("cl_mg_l", w.ChloridePpm);
                if (w.BoronPpm > 0) Put("b_mg_l", w.BoronPpm);
                if (w.BicarbonatePpm > 0) Put("hco3_mg_l", w.BicarbonatePpm);
                if (w.SulfatePpm > 0) Put("so4_mg_l", w.SulfatePpm);
            }
            return m;
        }

        /// <summary>Links a zone's current values to a test record it has been given.</summary>
        public static void Link(RevitLandscapePlugin.Core.Project.ProjectZone zone, FarmMeasurement test)
        {
            if (test.Kind == "soil_test" && zone.Soil != null)
            {
                zone.Soil.TestId = test.Id;
                zone.Soil.TestDate = test.Date;
                zone.Soil.TestLab = test.Text;
            }
            if (test.Kind == "water_test" && zone.Water != null)
            {
                zone.Water.TestId = test.Id;
                zone.Water.TestDate = test.Date;
                zone.Water.TestLab = test.Text;
            }
        }

        /// <summary>
        /// Every zone's filled-in Soil/Water that cites no record becomes one,
        /// dated the day before its earliest test (or today). Returns how many.
        /// </summary>
        public static int Migrate(RevitLandscapePlugin.Core.Project.WelroViaProject project, DateTime today)
        {
            var data = project.Management ?? (project.Management = new ManagementData());
            string Before(RevitLandscapePlugin.Core.Project.ProjectZone z, string kind)
            {
                var first = data.Measurements.Where(m => m.Kind == kind
                        && (m.ZoneId == z.Id || m.ZoneId == null) && m.Text != FromZoneSettings)
                    .Select(m => ManagementDates.Parse(m.Date)).Where(d => d.HasValue).OrderBy(d => d).FirstOrDefault();
                return ManagementDates.Of(first.HasValue && first.Value <= today ? first.Value.AddDays(-1) : today);
            }
            int made = 0;
            foreach (var zone in project.Zones)
            {
                if (zone.Soil != null && zone.Soil.TestId == null && (zone.Soil.SalinityEceDsPerM.HasValue
                    || zone.Soil.PhosphorusPpm > 0 || zone.Soil.PotassiumPpm > 0 || zone.Soil.OrganicMatterPercent > 0))
                {
                    var m = RecordFromZone(zone, "soil_test", Before(zone, "soil_test"), FromZoneSettings,
                        "The zone's values before tests were dated.");
                    data.Measurements.Add(m);
                    Link(zone, m);
                    made++;
                }
                if (zone.Water != null && zone.Water.TestId == null && (zone.Water.ElectricalConductivityDsPerM > 0
                    || zone.Water.TdsMgPerL.HasValue || zone.Water.SodiumPpm > 0 || zone.Water.ChloridePpm > 0))
                {
                    var m = RecordFromZone(zone, "water_test", Before(zone, "water_test"), FromZoneSettings,
                        "The zone's values before tests were dated.");
                    data.Measurements.Add(m);
                    Link(zone, m);
                    made++;
                }
            }
            return made;
        }

        /// <summary>
        /// Tests newer than the zone's remembered one, per zone and kind: the newest
        /// record of that kind holding values, of the zone itself or of no zone (the
        /// zone's own first on the same date), dated after the remembered test's date.
        /// </summary>
        public static List<NewerTest> Newer(RevitLandscapePlugin.Core.Project.WelroViaProject project)
        {
            var result = new List<NewerTest>();
            var measurements = project.Management?.Measurements?.Where(IsTest).ToList()
                ?? new List<FarmMeasurement>();
            foreach (var zone in project.Zones)
                foreach (var kind in new[] { "soil_test", "water_test" })
                {
                    var newest = measurements.Where(t => t.Kind == kind
                            && (t.ZoneId == zone.Id || t.ZoneId == null) && t.Values.Count > 0)
                        .OrderByDescending(t => t.Date, StringComparer.Ordinal).ThenBy(t => t.ZoneId == null ? 1 : 0)
                        .FirstOrDefault();
                    if (newest == null) continue;
                    string currentId = kind == "soil_test" ? zone.Soil?.TestId : zone.Water?.TestId;
                    string currentDate = kind == "soil_test" ? zone.Soil?.TestDate : zone.Water?.TestDate;
                    if (newest.Id == currentId) continue;
                    if (currentDate == null || string.CompareOrdinal(newest.Date, currentDate) > 0)
                        result.Add(new NewerTest { Zone = zone, Test = newest });
                }
            return result;
        }

        /// <summary>A source line: the date, then the lab when one is given.</summary>
        public static string Source(string date, string lab)
            => date == null ? null : date + (string.IsNullOrWhiteSpace(lab) ? string.Empty : ", " + lab);
    }
}
