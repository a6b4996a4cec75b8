/*
 * Parses the service's JSON response with JsonDocument and throws on its error flag. It then lines
 * up every daily series by index against the "time" array. Days are grouped by calendar month
 * across all years, and each month's values come from the Mean helper, the distinct-year count,
 * the daily swings, Chilling.MonthFromDaily and ExtraterrestrialRadiation. A month with no days is
 * left out, so Monthly can hold fewer than twelve entries.
 */
namespace RevitLandscapePlugin.Core.Climate
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.Json;

    // Turns the Open-Meteo (ERA5) archive's daily series into the plugin's mean monthly climate:
    // daily ET0, temperatures and humidity are averaged per calendar month, rain is the mean
    // monthly total over the years, and the clearness index is the daily radiation over the
    // extraterrestrial radiation at the site's latitude (FAO-56 eq. 21).
    public static class OpenMeteoAggregator
    {
        public static ClimateDataset Aggregate(string json, double latitude)
        {
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                JsonElement root = doc.RootElement;
                // Only a literal true error flag is refused. The reason, when present, is put into
                // the message.
                if (root.TryGetProperty("error", out JsonElement err) && err.ValueKind == JsonValueKind.True)
                    throw new InvalidOperationException("The climate service refused the request: "
                        + (root.TryGetProperty("reason", out JsonElement reason) ? reason.GetString() : "no reason given") + ".");
                JsonElement daily = root.GetProperty("daily");
                // "time" is the master index for every series. GetProperty throws when "daily" or
                // "time" is absent.
                string[] time = daily.GetProperty("time").EnumerateArray().Select(t => t.GetString()).ToArray();
                // An absent series gives an all-null array. JSON nulls become null days. Entries
                // past the length of "time" are dropped, and a short series leaves its tail null.
                double?[] Series(string name)
                {
                    var values = new double?[time.Length];
                    if (!daily.TryGetProperty(name, out JsonElement arr) || arr.ValueKind != JsonValueKind.Array) return values;
                    int i = 0;
                    foreach (JsonElement v in arr.EnumerateArray())
                    {
                        if (i >= values.Length) break;
                        values[i++] = v.ValueKind == JsonValueKind.Number ? v.GetDouble() : (double?)null;
                    }
                    return values;
                }
                double?[] et0 = Series("et0_fao_evapotranspiration");
                double?[] rain = Series("precipitation_sum");
                double?[] tmax = Series("temperature_2m_max");
                double?[] tmin = Series("temperature_2m_min");
                double?[] rhMax = Series("relative_humidity_2m_max");
                double?[] rhMin = Series("relative_humidity_2m_min");
                double?[] radiation = Series("shortwave_radiation_sum");   // MJ/m2/day

                // ParseExact throws on any date not in yyyy-MM-dd form.
                var dates = time.Select(t => DateTime.ParseExact(t, "yyyy-MM-dd", CultureInfo.InvariantCulture)).ToArray();
                // Distinct calendar years divide the rain totals. A 2015–2016 series gives 2, so
                // January rain is both Januaries summed, then halved. The floor of 1 avoids
                // division by zero when there are no dates.
                int years = Math.Max(1, dates.Select(d => d.Year).Distinct().Count());
                double? Mean(IEnumerable<int> idx, double?[] s)
                {
                    // Missing days are ignored rather than counted as zero. A month with none
                    // gives null.
                    var v = idx.Where(i => s[i].HasValue).Select(i => s[i].Value).ToList();
                    return v.Count == 0 ? (double?)null : v.Average();
                }

                var data = new ClimateDataset
                {
                    Name = "Open-Meteo ERA5 (site grid cell)",
                    Kind = ClimateSourceKind.OpenMeteoHistorical,
                    Latitude = root.TryGetProperty("latitude", out JsonElement lat) ? lat.GetDouble() : latitude,
                    Longitude = root.TryGetProperty("longitude", out JsonElement lon) ? lon.GetDouble() : (double?)null,
                    ElevationM = root.TryGetProperty("elevation", out JsonElement elev) && elev.ValueKind == JsonValueKind.Number ? elev.GetDouble() : (double?)null,
                    Period = dates.Length == 0 ? null : dates.Min().Year + "-" + dates.Max().Year,
                    RetrievedAt = DateTime.UtcNow,
                    Notes = "Open-Meteo historical weather archive (ERA5 reanalysis), daily values averaged per month; ET0 as given by the service (FAO-56 Penman-Monteith).",
                    AbsMinTempC = tmin.Where(v => v.HasValue).Select(v => v.Value).DefaultIfEmpty(double.NaN).Min() is double lo && !double.IsNaN(lo) ? lo : (double?)null,
                    AbsMaxTempC = tmax.Where(v => v.HasValue).Select(v => v.Value).DefaultIfEmpty(double.NaN).Max() is double hi && !double.IsNaN(hi) ? hi : (double?)null,
                };

                for (int m = 1; m <= 12; m++)
                {
                    var idx = Enumerable.Range(0, dates.Length).Where(i => dates[i].Month == m).ToList();
                    if (idx.Count == 0) continue;
                    double? meanTmin = Mean(idx, tmin), meanTmax = Mean(idx, tmax);
                    // MaxSwingC is the largest single daily range in the month, not a mean. Only
                    // days with both temperatures count.
                    var swings = idx.Where(i => tmin[i].HasValue && tmax[i].HasValue).Select(i => tmax[i].Value - tmin[i].Value).ToList();
                    var chillDays = idx.Where(i => tmin[i].HasValue && tmax[i].HasValue)
                        .Select(i => (dates[i].Year, tmin[i].Value, tmax[i].Value)).ToList();
                    var clearness = idx.Where(i => radiation[i].HasValue)
                        .Select(i => radiation[i].Value / Math.Max(0.1, ExtraterrestrialRadiation(latitude, dates[i].DayOfYear)))
                        .ToList();
                    var month = new MonthlyClimate
                    {
                        Month = m,
                        Et0MmPerDay = Math.Round(Mean(idx, et0) ?? 0, 2),
                        RainfallMm = Math.Round(idx.Sum(i => rain[i] ?? 0) / years, 1),
                        TminC = meanTmin == null ? (double?)null : Math.Round(meanTmin.Value, 1),
                        TmaxC = meanTmax == null ? (double?)null : Math.Round(meanTmax.Value, 1),
                        MaxSwingC = swings.Count == 0 ? (double?)null : Math.Round(swings.Max(), 1),
                        RhMinPercent = Mean(idx, rhMin) is double rl ? Math.Round(rl, 0) : (double?)null,
                        RhMaxPercent = Mean(idx, rhMax) is double rh ? Math.Round(rh, 0) : (double?)null,
                        ClearnessIndex = clearness.Count == 0 ? (double?)null : Math.Round(Math.Max(0.01, Math.Min(0.99, clearness.Average())), 3),
                    };
                    // Without any day that has both temperatures, ChillHours and DaysBelow12C keep
                    // their defaults.
                    if (chillDays.Count > 0)
                    {
                        var (chill, below) = Chilling.MonthFromDaily(chillDays);
                        month.ChillHours = Math.Round(chill, 0);
                        month.DaysBelow12C = Math.Round(below, 1);
                    }
                    data.Monthly.Add(month);
                }
                return data;
            }
        }

        /// <summary>Extraterrestrial radiation Ra (MJ/m2/day), FAO-56 eq. 21.</summary>
        public static double ExtraterrestrialRadiation(double latitude, int dayOfYear)
        {
            double latRad = latitude * Math.PI / 180.0;
            // dr is the inverse relative Earth–Sun distance, and decl is the solar declination in
            // radians.
            double dr = 1 + 0.033 * Math.Cos(2 * Math.PI * dayOfYear / 365.0);
            double decl = 0.409 * Math.Sin(2 * Math.PI * dayOfYear / 365.0 - 1.39);
            // The clamp keeps Acos defined past the polar circles. A product of -1 or less gives
            // π, the sun never setting. A product of 1 or more gives 0, so Ra is 0. At the equator
            // on day 80, decl is about -0.005, omega is about π/2 and Ra is about 37.8.
            double omega = Math.Acos(Math.Max(-1, Math.Min(1, -Math.Tan(latRad) * Math.Tan(decl))));
            // 0.0820 is the solar constant in MJ/m2/min, and 24·60/π turns the integral over the
            // day's hour angle into a daily total.
            return 0.0820 * (24.0 * 60.0 / Math.PI) * dr
                * (omega * Math.Sin(latRad) * Math.Sin(decl) + Math.Cos(latRad) * Math.Cos(decl) * Math.Sin(omega));
        }
    }
}
