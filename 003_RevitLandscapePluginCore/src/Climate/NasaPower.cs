using System;
using System.Globalization;
using System.Text.Json;

namespace RevitLandscapePlugin.Core.Climate
{
    /// <summary>
    /// NASA POWER is the only climate source a plugin can reach over the internet WITHOUT a
    /// key: its climatology endpoint returns monthly "climate normals" for any
    /// latitude/longitude, free, no login. The figures are a satellite reanalysis, not a
    /// station - adequate for a whole site (or any one cell of a big site grid), which is
    /// exactly the site-planning job here.
    /// Returns: monthly tmax/tmin (C), precipitation (mm/month) and shortwave radiation
    /// (convert kWh/m2 to MJ), with ET0 worked out by FAO-56 Penman-Monteith from the monthly
    /// values (P-M on monthly means is the standard FAO-56 approach when daily series are
    /// missing).
    /// </summary>
    public static class NasaPower
    {
        public const string Parameters = "T2M,T2M_RANGE,T2M_MAX,T2M_MIN,PRECTOTCORR,ALLSKY_SFC_SW_DWN,RH2M,WS2M,ALLSKY_KT";

        /// <summary>
        /// InvariantCulture keeps a dot as decimal separator on any machine locale. Coordinates are
        /// rounded to 4 decimals and longitude comes first.
        /// </summary>
        public static string Url(double latitude, double longitude) =>
            string.Format(CultureInfo.InvariantCulture,
                "https://power.larc.nasa.gov/api/temporal/climatology/point?parameters={0}&community=AG&longitude={1:0.####}&latitude={2:0.####}&format=JSON",
                Parameters, longitude, latitude);

        static readonly string[] Months = { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };
        /// <summary>
        /// February is fixed at 28 days because normals have no year. Rain is mm/day times days:
        /// 2.5 mm/day in March gives 77.5 mm.
        /// </summary>
        static readonly int[] Days = { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };

        public static ClimateDataset Parse(string json)
        {
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                JsonElement root = doc.RootElement;
                // Coordinates come as longitude, latitude, then optional elevation, which defaults
                // to 0 m. A missing geometry or parameter block makes GetProperty throw.
                JsonElement coords = root.GetProperty("geometry").GetProperty("coordinates");
                double longitude = coords[0].GetDouble();
                double latitude = coords[1].GetDouble();
                double elevation = coords.GetArrayLength() > 2 ? coords[2].GetDouble() : 0;
                JsonElement parameter = root.GetProperty("properties").GetProperty("parameter");
                double? Get(string name, string month)
                {
                    // A missing or non-numeric value becomes null, and so does the fill value of
                    // -999 or below.
                    if (!parameter.TryGetProperty(name, out JsonElement p) || !p.TryGetProperty(month, out JsonElement v) || v.ValueKind != JsonValueKind.Number) return null;
                    double value = v.GetDouble();
                    return value > -998 ? value : (double?)null;
                }
                // check the declared radiation units and convert to MJ/m2/day if needed
                double radiationToMj = 1.0;
                if (root.TryGetProperty("parameters", out JsonElement radParam) && radParam.TryGetProperty("ALLSKY_SFC_SW_DWN", out JsonElement radMeta)
                    && radMeta.TryGetProperty("units", out JsonElement radUnits))
                {
                    string units = radUnits.GetString() ?? string.Empty;
                    // Any units string containing "kW" is read as kWh and multiplied by 3.6, since
                    // 1 kWh is 3.6 MJ. For example, 5.5 becomes 19.8. Other units are taken as MJ
                    // already.
                    if (units.IndexOf("kW", StringComparison.OrdinalIgnoreCase) >= 0) radiationToMj = 3.6; // kWh/m2/day -> MJ/m2/day
                }
                string period = null;
                if (root.TryGetProperty("header", out JsonElement header) && header.TryGetProperty("range", out JsonElement range))
                    period = range.GetString();
                ClimateDataset data = new ClimateDataset
                {
                    Name = "NASA POWER (satellite, site cell)",
                    Kind = ClimateSourceKind.Online,
                    Latitude = latitude,
                    Longitude = longitude,
                    ElevationM = elevation,
                    Period = period,
                    RetrievedAt = DateTime.UtcNow,
                    Notes = "NASA POWER climatology (power.larc.nasa.gov); ET0 by FAO-56 Penman-Monteith from the monthly means.",
                    AbsMinTempC = Get("T2M_MIN", "ANN"),
                    AbsMaxTempC = Get("T2M_MAX", "ANN"),
                };
                for (int m = 0; m < 12; m++)
                {
                    double? tavg = Get("T2M", Months[m]);
                    // Missing values fall back to a range of 10, no rain, no radiation, RH 60 and
                    // wind 2 m/s, so a month is always added.
                    double range_ = Get("T2M_RANGE", Months[m]) ?? 10;
                    double precip = Get("PRECTOTCORR", Months[m]) ?? 0;            // mm/day
                    double solar = (Get("ALLSKY_SFC_SW_DWN", Months[m]) ?? 0) * radiationToMj; // MJ/m2/day
                    double rh = Get("RH2M", Months[m]) ?? 60;
                    double wind = Get("WS2M", Months[m]) ?? 2;
                    // Tmin and Tmax are rebuilt from the monthly mean and range. For example, a
                    // mean of 20 and a range of 10 give 15 and 25. A missing mean leaves both
                    // null.
                    double? tmin = tavg.HasValue ? tavg - range_ / 2 : (double?)null;
                    double? tmax = tavg.HasValue ? tavg + range_ / 2 : (double?)null;
                    // ET0 is 0, not null, when temperatures or radiation are missing, so a gap
                    // cannot be told apart from a genuinely zero month.
                    double et0 = tmax.HasValue && tmin.HasValue && solar > 0
                        ? Et0(tmax.Value, tmin.Value, ActualVapourPressure(tmax.Value, tmin.Value, rh), wind, solar, latitude, elevation, MidMonthDay(m + 1))
                        : 0;
                    data.Monthly.Add(new MonthlyClimate
                    {
                        Month = m + 1,
                        Et0MmPerDay = Math.Round(et0, 2),
                        RainfallMm = Math.Round(precip * Days[m], 1),
                        TminC = tmin == null ? (double?)null : Math.Round(tmin.Value, 1),
                        TmaxC = tmax == null ? (double?)null : Math.Round(tmax.Value, 1),
                        ClearnessIndex = Get("ALLSKY_KT", Months[m]),
                    });
                }
                return data;
            }
        }

        /// <summary>Day-of-year of the mid day of a calendar month (15th for most months).</summary>
        public static int MidMonthDay(int month) => new DateTime(2001, month, 15).DayOfYear;

        /// <summary>Saturation vapour pressure at temperature t (deg C), kPa.</summary>
        public static double SaturationVapourPressure(double t) => 0.6108 * Math.Exp(17.27 * t / (t + 237.3));

        /// <summary>Actual vapour pressure from mean RH (%) and the day's max/min temperatures.</summary>
        public static double ActualVapourPressure(double tmax, double tmin, double rhMean) =>
            rhMean / 100.0 * (SaturationVapourPressure(tmax) + SaturationVapourPressure(tmin)) / 2.0;

        /// <summary>
        /// FAO-56 reference evapotranspiration (mm/day) for one period, given the period's max/min
        /// temperature, mean actual vapour pressure, mean wind at 2 m, mean shortwave radiation
        /// (MJ/m2/day), latitude, elevation, and day-of-year.
        /// </summary>
        public static double Et0(double tmax, double tmin, double ea, double u2, double rs,
                                 double latitude, double elevation, int dayOfYear)
        {
            double tMean = (tmax + tmin) / 2.0;
            double delta = 4098.0 * SaturationVapourPressure(tMean) / Math.Pow(tMean + 237.3, 2); // slope of vapour pressure curve
            // At elevation 0 this gives 101.3 kPa, and pressure falls with height.
            double pressure = 101.3 * Math.Pow((293.0 - 0.0065 * elevation) / 293.0, 5.26);        // atmospheric pressure (kPa)
            double gamma = 0.000665 * pressure;                                                    // psychrometric constant
            double es = (SaturationVapourPressure(tmax) + SaturationVapourPressure(tmin)) / 2.0;  // saturation vapour pressure
            double latRad = latitude * Math.PI / 180.0;
            double dr = 1 + 0.033 * Math.Cos(2 * Math.PI * dayOfYear / 365.0);                     // inverse relative Earth-Sun distance
            double solarDecl = 0.409 * Math.Sin(2 * Math.PI * dayOfYear / 365.0 - 1.39);           // solar declination
            // The clamp keeps the Acos argument within -1..1 at high latitudes during polar day or
            // night, where the raw product would give NaN.
            double omega = Math.Acos(Math.Max(-1, Math.Min(1, -Math.Tan(latRad) * Math.Tan(solarDecl)))); // sunset hour angle
            const double gsc = 0.0820;
            double ra = gsc * (24.0 * 60.0 / Math.PI) * dr * (omega * Math.Sin(latRad) * Math.Sin(solarDecl) + Math.Cos(latRad) * Math.Cos(solarDecl) * Math.Sin(omega)); // extraterrestrial radiation (MJ/m2/day)
            double rso = (0.75 + 2e-5 * elevation) * ra;                                            // clear-sky radiation
            double rns = 0.77 * rs;                                                                 // net shortwave (albedo 0.23)
            const double sigma = 4.903e-9;
            double rnl = sigma * (Math.Pow(tmax + 273.16, 4) + Math.Pow(tmin + 273.16, 4)) / 2.0
                       * (0.34 - 0.14 * Math.Sqrt(Math.Max(0, ea))) * (1.35 * Math.Min(1, rs / Math.Max(0.1, rso)) - 0.35); // net longwave
            double rn = rns - rnl;
            double et0 = (0.408 * delta * rn + gamma * (900.0 / (tMean + 273.0)) * u2 * (es - ea))
                       / (delta + gamma * (1 + 0.34 * u2));
            // Net radiation can go negative in dark months, which would make ET0 negative, so it
            // is floored at 0.
            return Math.Max(0, et0);
        }
    }
}
