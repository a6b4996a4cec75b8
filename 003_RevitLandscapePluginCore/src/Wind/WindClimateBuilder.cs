/*
 * Builds the WindClimate that the wind-comfort calculation runs on, from one of four inputs.
 * ParseEpw, ParseCsv and ParseOpenMeteo each turn their text into a list of WindHour records and
 * pass it to FromHours. FromHours tallies calm hours and per-sector hours for the whole record,
 * per month and for daytime hours, then fits Weibull parameters per sector. It also derives a gust
 * factor, the maximum gust, a packed sample year and, when there are enough years, a Gumbel
 * 50-year gust. FromSimple fills the same fields from three typed numbers instead. FitWeibull,
 * GumbelReturnLevel, Median and Gamma are the shared numeric helpers, and Gamma feeds every
 * Weibull scale computed here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace RevitLandscapePlugin.Core.Wind
{
    /// <summary>
    /// Turns hourly wind history or a fitted statistical rose into the climate the
    /// wind-comfort calculation runs on.
    /// </summary>
    public static class WindClimateBuilder
    {
        /// <summary>
        /// Builds the climate from a reduced hourly file (year, month, day, hour,
        /// speed, direction, optional gust): the wind rose per sector, the Weibull
        /// fit per sector and month, the gust factor and the return-value gust.
        /// </summary>
        public static WindClimate FromHours(IReadOnlyList<WindHour> hours, string name, string source, string period = null)
        {
            // Only months 1 to 12 pass, so month - 1 below is always a valid index into the
            // 12-slot arrays. Speeds outside [0, 90) are dropped, and a NaN speed already fails
            // the >= 0 test.
            var usable = hours.Where(h => h.Month >= 1 && h.Month <= 12 && h.Speed >= 0 && h.Speed < 90 && !double.IsNaN(h.Speed)).ToList();
            // The floor is 24 * 30 = 720 usable hours; with 719 it throws. Each parser ends in
            // this method, so short input from any source fails with this message.
            if (usable.Count < 24 * 30)
            {
                throw new System.FormatException($"Only {usable.Count} usable hours of wind - at least a month of hourly data is needed.");
            }

            var climate = new WindClimate { Name = name, Source = source, Period = period, Hours = usable.Count };
            // Only positive years are counted, so data whose years are all 0 (EPW, or a CSV
            // without a year column) still gets Years = 1.
            var years = usable.Select(h => h.Year).Where(y => y > 0).Distinct().Count();
            climate.Years = Math.Max(1, years);

            // Per-sector speed lists feed both the sector mean and the per-sector Weibull fit;
            // calm hours never enter them.
            var perSector = Enumerable.Range(0, WindClimate.SectorCount).Select(_ => new List<double>()).ToArray();
            int calm = 0;
            var monthHours = new int[12];
            var monthCalm = new int[12];
            // Monthly counts cover all hours. The day* arrays repeat the tally for daytime hours
            // only, and also sum speeds so a daytime mean can be formed per month and sector.
            var monthSectorHours = Enumerable.Range(0, 12).Select(_ => new int[WindClimate.SectorCount]).ToArray();
            var dayHours = new int[12];
            var dayCalm = new int[12];
            var dayMonthSectorHours = Enumerable.Range(0, 12).Select(_ => new int[WindClimate.SectorCount]).ToArray();
            var dayMonthSectorSpeedSum = Enumerable.Range(0, 12).Select(_ => new double[WindClimate.SectorCount]).ToArray();

            foreach (var hour in usable)
            {
                int month = hour.Month - 1;
                // Daytime is hours 7 to 18 inclusive, twelve hours per day.
                bool isDay = hour.Hour >= 7 && hour.Hour <= 18;
                monthHours[month]++;
                if (isDay)
                {
                    dayHours[month]++;
                }

                // Calm and missing-direction hours are kept out of the rose and out of
                // the Weibull fit and tallied separately.
                bool isCalm = hour.Speed < 0.5 || double.IsNaN(hour.DirectionDeg) || hour.DirectionDeg < 0 || hour.DirectionDeg > 360;
                if (isCalm)
                {
                    calm++;
                    monthCalm[month]++;
                    if (isDay)
                    {
                        dayCalm[month]++;
                    }
                    continue;
                }

                int sector = WindClimate.SectorOf(hour.DirectionDeg);
                perSector[sector].Add(hour.Speed);
                monthSectorHours[month][sector]++;
                if (isDay)
                {
                    dayMonthSectorHours[month][sector]++;
                    dayMonthSectorSpeedSum[month][sector] += hour.Speed;
                }
            }

            // The total includes calm hours, so the sector frequencies plus CalmFraction add up to
            // 1. For example, with 1000 hours of which 100 are calm, a sector holding 90 hours
            // gets 0.09 and CalmFraction is 0.1.
            double total = usable.Count;
            climate.CalmFraction = calm / total;
            // The overall fit takes every hour at 0.5 or more, including hours left out of the
            // rose for a bad direction. It is the fallback for sparse sectors.
            var allSpeeds = usable.Where(h => h.Speed >= 0.5).Select(h => h.Speed).ToList();
            var (overallK, overallC) = FitWeibull(allSpeeds);

            for (int s = 0; s < WindClimate.SectorCount; s++)
            {
                climate.SectorFrequency[s] = perSector[s].Count / total;
                climate.SectorMeanSpeed[s] = perSector[s].Count > 0 ? perSector[s].Average() : 0;

                double k, c;
                // Fewer than 10 speeds give an unsteady moments fit, so such sectors borrow the
                // overall shape and scale.
                if (perSector[s].Count < 10)
                {
                    (k, c) = (overallK, overallC);
                }
                else
                {
                    (k, c) = FitWeibull(perSector[s]);
                }
                climate.WeibullK[s] = k;
                climate.WeibullC[s] = c;
            }

            for (int m = 0; m < 12; m++)
            {
                // A month with no data inherits the annual value. For a record covering only
                // January to June, July to December get the annual calm fraction and sector
                // frequencies.
                climate.MonthlyCalm[m] = monthHours[m] > 0 ? (double)monthCalm[m] / monthHours[m] : climate.CalmFraction;
                climate.MonthlyDayCalm[m] = dayHours[m] > 0 ? (double)dayCalm[m] / dayHours[m] : climate.CalmFraction;
                // This holds the raw count of daytime hours, not a fraction.
                climate.MonthlyDayHours[m] = dayHours[m];
                for (int s = 0; s < WindClimate.SectorCount; s++)
                {
                    climate.MonthlyFrequency[m][s] = monthHours[m] > 0 ? (double)monthSectorHours[m][s] / monthHours[m] : climate.SectorFrequency[s];
                    climate.MonthlyDayFrequency[m][s] = dayHours[m] > 0 ? (double)dayMonthSectorHours[m][s] / dayHours[m] : climate.SectorFrequency[s];
                    // Daytime mean speed per month and sector falls back to the all-hours sector
                    // mean when that cell has no daytime hours.
                    climate.MonthlyDayMeanSpeed[m][s] = dayMonthSectorHours[m][s] > 0
                        ? dayMonthSectorSpeedSum[m][s] / dayMonthSectorHours[m][s]
                        : climate.SectorMeanSpeed[s];
                }
            }

            // The measured ratio of gust to speed over the strong hours gives the
            // statistical gust where no gust is recorded.
            var ratios = usable.Where(h => h.Gust.HasValue && h.Gust.Value > 0 && h.Speed >= 3)
                .Select(h => h.Gust.Value / h.Speed).Where(r => r >= 1 && r < 4).ToList();
            // At least 24 usable ratios are needed. Otherwise GustFactor keeps the value
            // WindClimate gave it and GustFactorMeasured stays unset.
            if (ratios.Count >= 24)
            {
                // The median keeps a few outlying ratios from moving the factor; ratios were
                // already limited to [1, 4) from hours of 3 or more.
                climate.GustFactor = Median(ratios);
                climate.GustFactorMeasured = true;
            }

            // A recorded positive gust wins; otherwise the gust is speed times the factor. For
            // example, 10 with a factor of 1.5 gives 15.
            double GustAt(WindHour h) => h.Gust.HasValue && h.Gust.Value > 0 ? h.Gust.Value : h.Speed * climate.GustFactor;
            climate.MaxGust = usable.Max(GustAt);

            // The sample year: the latest nearly complete calendar year; data without
            // years counts as one year when it is no longer than that.
            int sampleYear = usable.Where(h => h.Year > 0).GroupBy(h => h.Year).Where(g => g.Count() >= 24 * 300).Select(g => g.Key).DefaultIfEmpty(0).Max();
            // Without a qualifying year, data of up to 24 * 375 = 9000 hours is used whole, which
            // covers a yearless 8760-hour typical year. Longer data gives an empty list, and
            // SampleYear is left unset.
            var sampleHours = sampleYear > 0 ? usable.Where(h => h.Year == sampleYear).ToList() : usable.Count <= 24 * 375 ? usable : new List<WindHour>();
            if (sampleHours.Count > 0)
            {
                // Slots 1 to 12 are used directly by month number, which is why there are 13.
                var counter = new int[13];
                climate.SampleYear = WindClimate.PackSample(sampleHours.Select(h =>
                {
                    // The day is rebuilt by counting hours within the month, assuming 24 rows per
                    // day in time order. The 50th March row has counter 49, giving 49 / 24 + 1 =
                    // day 3. The result is capped at 31.
                    int day = Math.Min(31, counter[h.Month]++ / 24 + 1);
                    // Hours under 0.5 get a NaN direction, matching the calm rule used for the
                    // rose.
                    return (h.Month, day, h.Hour, h.Speed, h.Speed < 0.5 ? double.NaN : h.DirectionDeg);
                }));
            }

            // Extreme-value statistics over the annual gust maxima: the 50-year
            // return gust, a Gumbel fit.
            var annualMaxima = usable.Where(h => h.Year > 0).GroupBy(h => h.Year).Where(g => g.Count() > 24 * 300).Select(g => g.Max(GustAt)).ToList();
            // Fewer than 10 annual maxima leaves Gust50Year at its default. EPW data, whose years
            // are zeroed, never reaches this.
            if (annualMaxima.Count >= 10)
            {
                climate.Gust50Year = GumbelReturnLevel(annualMaxima, 50);
            }

            return climate;
        }

        /// <summary>
        /// Typed statistics: the dominant wind direction, the mean speed (a Weibull
        /// distribution of shape 2 around it gives the scale) and the design gust. The
        /// rose is spread round the direction as a Von Mises distribution.
        /// </summary>
        public static WindClimate FromSimple(double dominantFromDeg, double meanSpeed, double maxGust, string name = "Typed wind rose")
        {
            if (meanSpeed <= 0)
            {
                throw new System.ArgumentException("The mean wind speed must be above 0.");
            }

            // The typed rose assumes a fixed 5 % calm share.
            var climate = new WindClimate
            {
                Name = name,
                Source = "simple",
                IsSimple = true,
                Hours = 0,
                Years = 0,
                CalmFraction = 0.05
            };

            // Each sector weight is exp(κ·cos(Δ)) with κ = 1.5. The sector facing the dominant
            // direction gets e^1.5 ≈ 4.48 and the opposite one e^−1.5 ≈ 0.22, about 20 times less.
            const double concentration = 1.5;
            var raw = Enumerable.Range(0, WindClimate.SectorCount).Select(s =>
            {
                double diff = (WindClimate.SectorCenterDeg(s) - dominantFromDeg) * System.Math.PI / 180;
                return System.Math.Exp(concentration * System.Math.Cos(diff));
            }).ToArray();

            double sum = raw.Sum();
            // The Weibull mean is c·Γ(1 + 1/k), and with k = 2 that is c·Γ(1.5) ≈ 0.886c. A mean
            // of 5 therefore gives c ≈ 5.64.
            double c = meanSpeed / Gamma(1.5);

            for (int s = 0; s < WindClimate.SectorCount; s++)
            {
                // The weights are normalised and scaled so the sectors together take the 95 % left
                // after calms.
                climate.SectorFrequency[s] = raw[s] / sum * (1 - climate.CalmFraction);
                climate.SectorMeanSpeed[s] = meanSpeed;
                climate.WeibullK[s] = 2;
                climate.WeibullC[s] = c;
            }

            for (int m = 0; m < 12; m++)
            {
                climate.MonthlyCalm[m] = climate.CalmFraction;
                climate.MonthlyDayCalm[m] = climate.CalmFraction;
                climate.MonthlyDayHours[m] = 365;
                for (int s = 0; s < WindClimate.SectorCount; s++)
                {
                    climate.MonthlyFrequency[m][s] = climate.SectorFrequency[s];
                    climate.MonthlyDayFrequency[m][s] = climate.SectorFrequency[s];
                    climate.MonthlyDayMeanSpeed[m][s] = meanSpeed;
                }
            }

            // When no positive gust is given, the design gust is four times the mean speed.
            climate.MaxGust = maxGust > 0 ? maxGust : meanSpeed * 4;
            return climate;
        }

        /// <summary>
        /// Reads an EnergyPlus weather file: the site block gives the location, the
        /// data block the hours. Years in the file are excluded, the climate holds a
        /// typical year.
        /// </summary>
        public static WindClimate ParseEpw(string text, string name)
        {
            var lines = text.Replace("\r", string.Empty).Split('\n');
            double? lat = null, lon = null;
            // In the EPW LOCATION line, field 1 is the place name and fields 6 and 7 are latitude
            // and longitude. More than seven fields are required before those indexes are read.
            var fields = lines.Length > 0 ? lines[0].Split(',') : new string[0];
            if (fields.Length > 7 && fields[0].Trim().Equals("LOCATION", System.StringComparison.OrdinalIgnoreCase))
            {
                if (double.TryParse(fields[6], NumberStyles.Float, CultureInfo.InvariantCulture, out var la))
                {
                    lat = la;
                }
                if (double.TryParse(fields[7], NumberStyles.Float, CultureInfo.InvariantCulture, out var lo))
                {
                    lon = lo;
                }
                if (string.IsNullOrWhiteSpace(name))
                {
                    name = fields[1].Trim();
                }
            }

            var hours = new List<WindHour>();
            // EPW files carry eight header lines before the hourly data.
            foreach (var line in lines.Skip(8))
            {
                var f = line.Split(',');
                // Field 21 is the last one read, so shorter lines are skipped.
                if (f.Length < 22)
                {
                    continue;
                }
                if (!int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var year))
                {
                    continue;
                }
                if (!int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var month))
                {
                    continue;
                }
                if (!int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var hour))
                {
                    continue;
                }
                // EPW fields 20 and 21 hold wind direction and wind speed.
                if (!double.TryParse(f[20], NumberStyles.Float, CultureInfo.InvariantCulture, out var direction))
                {
                    continue;
                }
                if (!double.TryParse(f[21], NumberStyles.Float, CultureInfo.InvariantCulture, out var speed))
                {
                    continue;
                }
                // 999 is the EPW missing-value flag.
                if (speed >= 999 || direction >= 999)
                {
                    continue;
                }
                // EPW hours run 1 to 24. Subtracting one and clamping maps them to 0 to 23. EPW
                // carries no gust here.
                hours.Add(new WindHour(year, month, System.Math.Max(0, System.Math.Min(23, hour - 1)), speed, direction, null));
            }

            // Zeroing the year makes FromHours treat the file as one typical year: Years = 1, no
            // Gumbel fit, and a sample year built from all hours when there are 9000 or fewer.
            var climate = FromHours(hours.Select(h => new WindHour(0, h.Month, h.Hour, h.Speed, h.DirectionDeg, null)).ToList(), name ?? "EPW weather file", "epw", "typical year (EPW)");
            climate.Latitude = lat;
            climate.Longitude = lon;
            return climate;
        }

        /// <summary>
        /// Reads a CSV with a header row. Calendar columns (year, month, day, hour)
        /// are optional, so is the gust column; what is needed is what the speed and
        /// direction sensors measured. The column names are matched loosely, since
        /// climate files disagree on what they call them.
        /// </summary>
        public static WindClimate ParseCsv(string text, string name)
        {
            // Fields are split on comma, semicolon or tab, and blank lines are dropped before the
            // header is taken.
            var rows = text.Replace("\r", string.Empty).Split('\n').Where(l => l.Trim().Length > 0).Select(l => l.Split(',', ';', '\t')).ToList();
            if (rows.Count < 2)
            {
                throw new System.FormatException("The CSV has no data rows.");
            }

            var header = rows[0].Select(h => h.Trim().Trim('"').ToLowerInvariant()).ToList();
            // A header matches a name exactly or as a prefix followed by a space, underscore or
            // parenthesis. "wind_speed (m/s)" and "wind_speed_10m" both match wind_speed.
            // FindIndex returns the leftmost matching column, whatever order the names are listed
            // in; -1 means absent.
            int Col(params string[] names) => header.FindIndex(h => names.Any(n => h == n || h.StartsWith(n + " ") || h.StartsWith(n + "_") || h.StartsWith(n + "(")));
            int date = Col("time", "datetime", "date_time", "timestamp"), year = Col("year"), month = Col("month"), day = Col("day"), hour = Col("hour");
            int speed = Col("wind_speed", "speed", "windspeed", "ws"), direction = Col("wind_direction", "direction", "winddir", "wd", "dir"), gust = Col("wind_gust", "gust", "gusts", "wind_gusts");
            var miss = new List<string>();
            // A date column alone is a calendar; otherwise the columns have to be there.
            if (date < 0 && (month < 0 || hour < 0))
            {
                miss.Add("Missing column: time (or month and hour).");
            }
            if (speed < 0)
            {
                miss.Add("Missing column: wind_speed (m/s).");
            }
            if (direction < 0)
            {
                miss.Add("Missing column: wind_direction (degrees).");
            }
            if (miss.Count > 0)
            {
                // All missing columns are reported together in one exception.
                throw new System.FormatException(string.Join(" ", miss));
            }

            // An absent column (-1), a short row or unparsable text all give NaN, which the
            // callers treat as missing.
            double Num(string[] r, int i) => i >= 0 && i < r.Length && double.TryParse(r[i].Trim().Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;

            var hours = new List<WindHour>();
            foreach (var row in rows.Skip(1))
            {
                int y = 0;
                int m, h;
                // The date column is tried first. If it does not parse, the row falls back to
                // month and hour columns, and is skipped when those are missing too.
                if (date >= 0 && date < row.Length && System.DateTime.TryParse(row[date].Trim().Trim('"'), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                {
                    y = dt.Year;
                    m = dt.Month;
                    h = dt.Hour;
                }
                else
                {
                    double mv = Num(row, month), hv = Num(row, hour);
                    if (double.IsNaN(mv) || double.IsNaN(hv))
                    {
                        continue;
                    }
                    // Fractional month and hour values are truncated. Out-of-range months are not
                    // checked here but are filtered later by FromHours.
                    m = (int)mv;
                    h = (int)hv;
                    var yv = Num(row, year);
                    // A row without a year gets 0, which FromHours treats as yearless.
                    y = double.IsNaN(yv) ? 0 : (int)yv;
                }
                var s = Num(row, speed);
                var d = Num(row, direction);
                if (double.IsNaN(s) || double.IsNaN(d))
                {
                    continue;
                }
                var g = Num(row, gust);
                hours.Add(new WindHour(y, m, System.Math.Max(0, System.Math.Min(23, h)), s, d, double.IsNaN(g) ? (double?)null : g));
            }

            // The period text, such as "2001-2020", is only set when some row has a year.
            int firstYear = hours.Where(h => h.Year > 0).Select(h => h.Year).DefaultIfEmpty(0).Min();
            int lastYear = hours.Where(h => h.Year > 0).Select(h => h.Year).DefaultIfEmpty(0).Max();
            return FromHours(hours, name ?? "Hourly wind CSV", "csv", firstYear > 0 ? $"{firstYear}-{lastYear}" : null);
        }

        /// <summary>
        /// Parses an Open-Meteo archive answer: the ERA5 10 m wind per hour.
        /// </summary>
        public static WindClimate ParseOpenMeteo(string json, double latitude, double longitude)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("hourly", out var hourly))
            {
                throw new System.FormatException("The answer has no hourly data.");
            }

            // GetProperty throws when time, wind_speed_10m or wind_direction_10m is missing. The
            // three arrays are read by the same index i.
            var time = hourly.GetProperty("time").EnumerateArray().Select(e => e.GetString()).ToList();
            var speed = hourly.GetProperty("wind_speed_10m").EnumerateArray().Select(e => Value(e)).ToList();
            var direction = hourly.GetProperty("wind_direction_10m").EnumerateArray().Select(e => Value(e)).ToList();
            // Gusts are optional; without them gust is null and gust?[i] yields null for every
            // hour.
            var gust = hourly.TryGetProperty("wind_gusts_10m", out var g) ? g.EnumerateArray().Select(e => Value(e)).ToList() : (List<double?>)null;

            var hours = new List<WindHour>(time.Count);
            for (int i = 0; i < time.Count; i++)
            {
                // Hours whose speed or direction is JSON null are skipped.
                if (speed[i] == null || direction[i] == null)
                {
                    continue;
                }
                if (!System.DateTime.TryParse(time[i], CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var stamp))
                {
                    continue;
                }
                hours.Add(new WindHour(stamp.Year, stamp.Month, stamp.Hour, speed[i].Value, direction[i].Value, gust?[i]));
            }

            // Coordinates in the answer replace the requested ones when present, so the name and
            // Latitude/Longitude describe the returned grid cell.
            var lat = root.TryGetProperty("latitude", out var la) ? la.GetDouble() : latitude;
            var lon = root.TryGetProperty("longitude", out var lo) ? lo.GetDouble() : longitude;

            // With no parsed hours the period reads "0-0", but FromHours then throws for too few
            // hours.
            int first = hours.Count > 0 ? hours.Min(h => h.Year) : 0;
            int last = hours.Count > 0 ? hours.Max(h => h.Year) : 0;
            // A top-level "source" of "era5" switches the name and source tag to the Climate Data
            // Store variant.
            bool cds = root.TryGetProperty("source", out var src) && src.ValueKind == JsonValueKind.String && src.GetString() == "era5";
            var climate = FromHours(
                hours,
                string.Format(CultureInfo.InvariantCulture, cds ? "Copernicus ERA5 hourly (Climate Data Store), grid cell {0:0.##}, {1:0.##}" : "Open-Meteo hourly archive (ERA5), grid cell {0:0.##}, {1:0.##}", lat, lon),
                cds ? "era5" : "open-meteo",
                $"{first}-{last}");
            climate.Latitude = lat;
            climate.Longitude = lon;
            return climate;

            // Only JSON numbers become values; null or any other kind becomes null.
            static double? Value(System.Text.Json.JsonElement e) => e.ValueKind == JsonValueKind.Number ? (double?)e.GetDouble() : null;
        }

        /// <summary>
        /// Weibull shape and scale by the moments method (Justus, Hargraves & Yalcin,
        /// 1976): the coefficient of variation gives k by an empirical power law, the
        /// mean gives c.
        /// </summary>
        public static (double k, double c) FitWeibull(IReadOnlyCollection<double> speeds)
        {
            // Zero speeds are dropped because the moments fit needs positive data.
            var valid = speeds.Where(v => v > 0).ToList();
            if (valid.Count < 2)
            {
                // With one value the scale makes that value the mean for k = 2; with none the
                // scale is 0.
                return (2.0, valid.Count == 1 ? valid[0] / Gamma(1.5) : 0);
            }
            var mean = valid.Average();
            var variance = valid.Sum(v => (v - mean) * (v - mean)) / (valid.Count - 1);
            // k = (σ/μ)^−1.086. A mean of 5 with a standard deviation of 2.5 gives a CV of 0.5 and
            // k ≈ 2.12. With no spread, k is set to 10.
            double k = System.Math.Sqrt(variance) > 1e-9 ? System.Math.Pow(System.Math.Sqrt(variance) / mean, -1.086) : 10;
            // k is clamped to [0.8, 10].
            k = System.Math.Max(0.8, System.Math.Min(10, k));
            // Continuing the example, Γ(1 + 1/2.12) ≈ 0.886, so c ≈ 5.64.
            var c = mean / Gamma(1 + 1 / k);
            return (k, c);
        }

        /// <summary>
        /// The Gumbel-distribution T-year return level of annual maxima, by the
        /// method of moments.
        /// </summary>
        public static double GumbelReturnLevel(IReadOnlyCollection<double> annualMaxima, double years)
        {
            // Average throws on an empty collection. One value gives a variance of 0, because the
            // divisor is at least 1.
            var mean = annualMaxima.Average();
            var variance = annualMaxima.Sum(v => (v - mean) * (v - mean)) / System.Math.Max(1, annualMaxima.Count - 1);
            // The Gumbel scale is β = σ·√6/π and the location is μ − γβ, with γ the Euler constant
            // below.
            var scale = System.Math.Sqrt(variance) * System.Math.Sqrt(6) / System.Math.PI;
            const double euler = 0.5772156649;
            // x_T = u − β·ln(−ln(1 − 1/T)). For T = 50 the log term is about −3.90, so x = u +
            // 3.90β. With a mean of 30 and σ = 3: β ≈ 2.34, u ≈ 28.65 and x ≈ 37.8.
            return mean - euler * scale - scale * System.Math.Log(-System.Math.Log(1 - 1.0 / years));
        }

        private static double Median(List<double> values)
        {
            var ordered = values.OrderBy(v => v).ToList();
            int n = ordered.Count;
            // Even counts average the two middle values, so [1.4, 1.5, 1.6, 1.7] gives 1.55. Here
            // it is only called with 24 or more ratios.
            return n % 2 == 1 ? ordered[n / 2] : (ordered[n / 2 - 1] + ordered[n / 2]) / 2.0;
        }

        /// <summary>The gamma function (Lanczos approximation).</summary>
        public static double Gamma(double x)
        {
            // Arguments below 0.5 use the reflection formula Γ(x)Γ(1 − x) = π / sin(πx), so the
            // series only runs for x ≥ 0.5.
            if (x < 0.5)
            {
                return System.Math.PI / (System.Math.Sin(System.Math.PI * x) * Gamma(1 - x));
            }
            double[] g = { 0.9999999999998099, 676.5203681218851, -1259.1392167224028, 771.3234287776531, -176.6150291621406, 12.507343278686905, -0.13857109526572012, 9.984369578019572e-6, 1.5056327351493116e-7 };
            x -= 1;
            double a = g[0];
            double t = x + 7.5;
            for (int i = 1; i < 9; i++)
            {
                a += g[i] / (x + i);
            }
            // The series sum a combines as √(2π)·t^(x+0.5)·e^(−t)·a with t = x + 7.5, and x
            // already lowered by one. Γ(1.5) returns about 0.8862.
            return System.Math.Sqrt(2 * System.Math.PI) * System.Math.Pow(t, x + 0.5) * System.Math.Exp(-t) * a;
        }
    }
}
