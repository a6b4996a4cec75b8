using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using RevitLandscapePlugin.Core.Site;

namespace RevitLandscapePlugin.Core.Climate
{
    /// <summary>
    /// The <b>Time Machine</b>. Everything else in the plugin wants climate <i>normals</i>,
    /// because a design holds for decades. Irrigation records do not: they are deliveries
    /// from a particular year, and comparing a normal to a record is comparing two different
    /// things. This pulls <b>one calendar year</b> from the NASA POWER monthly record, so a
    /// volume can be checked against the year it was actually estimated from.
    /// </summary>
    public sealed class YearWeather
    {
        public int Year { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public List<MonthlyClimate> Months { get; set; } = new List<MonthlyClimate>();
        public string RetrievedOn { get; set; }

        /// <summary>True when all twelve months came back - a partly-downloaded year is not reported as a size.</summary>
        public bool Complete => Months.Count >= 12;

        /// <summary>
        /// The sum covers only the months present.
        /// </summary>
        public double RainMm => Months.Sum(m => m.RainfallMm);

        /// <summary>
        /// The monthly endpoint is called with start equal to end for a single year. It omits the
        /// annual-extreme and clearness parameters the normals use.
        /// </summary>
        public static string Url(double latitude, double longitude, int year) =>
            string.Format(CultureInfo.InvariantCulture,
                "https://power.larc.nasa.gov/api/temporal/monthly/point?parameters=T2M,T2M_RANGE,PRECTOTCORR,ALLSKY_SFC_SW_DWN,RH2M,WS2M&community=AG&longitude={0:0.####}&latitude={1:0.####}&start={2}&end={2}&format=JSON",
                longitude, latitude, year);

        /// <summary>Parses a one-year POWER response, applying the same conversions the normals use (radiation units, ET0 by Penman-Monteith).</summary>
        public static YearWeather Parse(string json, int year, DateTime today)
        {
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                JsonElement root = doc.RootElement;
                JsonElement coords = root.GetProperty("geometry").GetProperty("coordinates");
                double longitude = coords[0].GetDouble(), latitude = coords[1].GetDouble();
                double elevation = coords.GetArrayLength() > 2 ? coords[2].GetDouble() : 0;
                JsonElement parameter = root.GetProperty("properties").GetProperty("parameter");
                double? Get(string name, string key)
                {
                    if (!parameter.TryGetProperty(name, out JsonElement p) || !p.TryGetProperty(key, out JsonElement v) || v.ValueKind != JsonValueKind.Number) return null;
                    double value = v.GetDouble();
                    return value > -998 ? value : (double?)null;
                }
                double radiationToMj = 1.0;
                if (root.TryGetProperty("parameters", out JsonElement radParam) && radParam.TryGetProperty("ALLSKY_SFC_SW_DWN", out JsonElement radMeta)
                    && radMeta.TryGetProperty("units", out JsonElement radUnits) && (radUnits.GetString() ?? string.Empty).IndexOf("kW", StringComparison.OrdinalIgnoreCase) >= 0)
                    radiationToMj = 3.6;
                YearWeather result = new YearWeather { Year = year, Latitude = latitude, Longitude = longitude, RetrievedOn = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) };
                for (int m = 1; m <= 12; m++)
                {
                    // POWER keys monthly values as year then two-digit month, so month 3 of the
                    // requested year ends in "03".
                    string key = year.ToString("0000", CultureInfo.InvariantCulture) + m.ToString("00", CultureInfo.InvariantCulture);
                    double? tavg = Get("T2M", key), range = Get("T2M_RANGE", key), precip = Get("PRECTOTCORR", key),
                        solar = Get("ALLSKY_SFC_SW_DWN", key), rh = Get("RH2M", key), wind = Get("WS2M", key);
                    // Unlike the normals, there are no defaults here. A month missing any
                    // parameter is dropped, which makes Complete false and RainMm an undercount.
                    if (tavg == null || range == null || precip == null || solar == null || rh == null || wind == null) continue;
                    double tmin = tavg.Value - range.Value / 2.0, tmax = tavg.Value + range.Value / 2.0;
                    double et0 = NasaPower.Et0(tmax, tmin, NasaPower.ActualVapourPressure(tmax, tmin, rh.Value), wind.Value, solar.Value * radiationToMj, latitude, elevation, NasaPower.MidMonthDay(m));
                    result.Months.Add(new MonthlyClimate
                    {
                        Month = m,
                        Et0MmPerDay = Math.Round(et0, 2),
                        RainfallMm = Math.Round(precip.Value * DateTime.DaysInMonth(year, m), 1),
                        TminC = Math.Round(tmin, 1), TmaxC = Math.Round(tmax, 1),
                    });
                }
                return result;
            }
        }

        /// <summary>
        /// The dataset to size against this year: a copy of <paramref name="typical"/> whose
        /// months take the year's ET0, rainfall and temperatures; months the typical dataset
        /// lacks are added from the year.
        /// </summary>
        public static ClimateDataset Merge(ClimateDataset typical, YearWeather weather)
        {
            // The JSON round-trip builds new objects so the edits below leave typical untouched.
            // Only members System.Text.Json serializes survive, and typical and weather must not
            // be null.
            ClimateDataset merged = JsonSerializer.Deserialize<ClimateDataset>(JsonSerializer.Serialize(typical));
            merged.Name = typical.Name + " + " + weather.Year;
            foreach (MonthlyClimate real in weather.Months)
            {
                MonthlyClimate month = merged.Monthly.FirstOrDefault(m => m.Month == real.Month);
                // A month absent from typical is appended as the year's own instance, at the end
                // of the list, so Monthly may not stay in month order.
                if (month == null) { merged.Monthly.Add(real); continue; }
                // ET0 and rainfall are always replaced. Temperatures keep the typical value where
                // the year has none.
                month.Et0MmPerDay = real.Et0MmPerDay;
                month.RainfallMm = real.RainfallMm;
                month.TminC = real.TminC ?? month.TminC;
                month.TmaxC = real.TmaxC ?? month.TmaxC;
            }
            return merged;
        }
    }
}
