/*
 * Fetches current conditions for one latitude and longitude from the Open-Meteo forecast API and
 * turns them into crew-facing text. FetchAsync builds the query, parses the JSON "current" object
 * into the numeric properties and stamps the fetch time. The Words, Icon, WindFrom and Advice
 * properties are computed on each read from those stored numbers, so changing a property changes
 * what they return at once.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelroVia.Desktop.Shell
{
    /// <summary>
    /// Live current conditions for where the crew is working (Open-Meteo, free, no key).
    /// </summary>
    public sealed class SiteWeather
    {
        /// <summary>
        /// One client shared by every fetch so connections are reused; a request slower than 12
        /// seconds is cancelled and the cancellation exception reaches the caller.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };

        public double TemperatureC { get; set; }
        public double FeelsLikeC { get; set; }
        public double HumidityPercent { get; set; }
        public double WindKmh { get; set; }
        public double GustKmh { get; set; }
        public double WindFromDeg { get; set; }
        public double PrecipitationMm { get; set; }

        /// <summary>WMO weather interpretation code (Open-Meteo "weather_code").</summary>
        public int WeatherCode { get; set; }
        public bool IsDay { get; set; }

        /// <summary>Seconds east of UTC for the site's own time zone (Open-Meteo "timezone=auto").</summary>
        public int UtcOffsetSeconds { get; set; }
        public DateTime FetchedUtc { get; set; }

        /// <summary>
        /// Coordinates are written with invariant culture and at most four decimals, so 51.50735
        /// becomes "51.5074" with a dot, never a comma. Failures are not caught here: a network
        /// error, a non-success status, the timeout or a response without "current" all throw to
        /// the caller.
        /// </summary>
        public static async Task<SiteWeather> FetchAsync(double lat, double lon)
        {
            // WMO codes, but in km/h (the crew's unit) and the site's own time zone.
            var url = string.Format(CultureInfo.InvariantCulture,
                "https://api.open-meteo.com/v1/forecast?latitude={0:0.####}&longitude={1:0.####}" +
                "&current=temperature_2m,relative_humidity_2m,apparent_temperature,precipitation," +
                "weather_code,wind_speed_10m,wind_direction_10m,wind_gusts_10m,is_day" +
                "&wind_speed_unit=kmh&timezone=auto", lat, lon);

            // The parsed document owns pooled memory and is disposed at the end of the method, so
            // every value is copied into plain properties before returning.
            using var doc = JsonDocument.Parse(await Http.GetStringAsync(url));
            var c = doc.RootElement.GetProperty("current");
            return new SiteWeather
            {
                TemperatureC = D(c, "temperature_2m"),
                FeelsLikeC = D(c, "apparent_temperature"),
                HumidityPercent = D(c, "relative_humidity_2m"),
                WindKmh = D(c, "wind_speed_10m"),
                GustKmh = D(c, "wind_gusts_10m"),
                WindFromDeg = D(c, "wind_direction_10m"),
                PrecipitationMm = D(c, "precipitation"),
                WeatherCode = (int)D(c, "weather_code"),
                IsDay = D(c, "is_day") > 0.5,
                UtcOffsetSeconds = doc.RootElement.TryGetProperty("utc_offset_seconds", out var z)
                    ? z.GetInt32() : 0,
                FetchedUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// A missing or non-numeric field reads as 0, so a partial response still builds an object:
        /// an absent weather_code becomes 0 and shows as "Sunny" or "Clear".
        /// </summary>
        private static double D(JsonElement c, string k)
            => c.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

        //Plain words for the crew, not a wall of code.
        public string Words
        {
            get
            {
                // Codes outside every listed range, such as 4 or 90, fall to the dash.
                switch (WeatherCode)
                {
                    case 0: return IsDay ? "Sunny" : "Clear";
                    case 1: return "Mainly clear";
                    case 2: return "Partly cloudy";
                    case 3: return "Overcast";
                    case 45:
                    case 48: return "Fog";
                    case >= 51 and <= 57: return "Drizzle";
                    case >= 61 and <= 67: return "Rain";
                    case >= 71 and <= 77: return "Snow";
                    case >= 80 and <= 82: return "Showers";
                    case 85:
                    case 86: return "Snow showers";
                    case >= 95: return "Thunderstorm";
                    default: return "—";
                }
            }
        }

        //"moon" shows at night.
        public string Icon
        {
            get
            {
                switch (WeatherCode)
                {
                    case 0:
                    case 1: return IsDay ? "light" : "moon";
                    // Codes 2, 3, 45 and 48 get "climate"; every code from 51 up, including snow
                    // and thunderstorm, gets "water".
                    default: return WeatherCode >= 51 ? "water" : "climate";
                }
            }
        }

        private static readonly string[] Points =
            { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        /// <summary>
        /// The double modulo folds negative or large angles into 0..360, then each 45° sector maps
        /// to a point: 350° gives 7.78, rounds to 8, and 8 % 8 wraps to "N". Math.Round rounds
        /// halves to even, so exactly 22.5° gives "N" while 67.5° gives "E".
        /// </summary>
        public string WindFrom => Points[(int)Math.Round((((WindFromDeg % 360) + 360) % 360) / 45.0) % 8];

        //The one practical call a planting crew needs off the weather, or null.
        public string Advice
        {
            get
            {
                // Checks run in priority order and only the first match is returned: at 0 °C with
                // 40 km/h wind the crew sees the frost warning, not the wind one.
                if (TemperatureC <= 1) return "Frost risk now: protect young trees.";
                if (WindKmh >= 20 || GustKmh >= 35) return "Too windy to spray.";
                // Thunderstorm codes (95 and up) are outside the code range here and count as rain
                // only when more than 0.2 mm of precipitation is reported.
                if ((WeatherCode >= 51 && WeatherCode < 95) || PrecipitationMm > 0.2)
                    return "Raining: no need to irrigate now, no spraying.";
                if (TemperatureC >= 35) return "Heat: irrigate early in the morning or in the evening, no field work at midday.";
                if (HumidityPercent < 25 && TemperatureC >= 28) return "Very dry air: the trees lose water fast today.";
                return null;
            }
        }
    }
}
