using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// One measured quantity in one place: a source (app or logger), a device name, a kind,
    /// an optional zone and, for soil sensors, a depth. Readings are kept as two parallel
    /// lists, their times (Unix seconds at the start of the minute) and their values.
    /// </summary>
    public sealed class SensorSeries
    {
        public string Name { get; set; }
        public string Source { get; set; }
        /// <summary>One of <see cref="SensorKinds.All"/>.</summary>
        public string Kind { get; set; }
        public double? DepthCm { get; set; }
        /// <summary>Null for a farm-wide sensor.</summary>
        public string ZoneId { get; set; }
        /// <summary>The day of the last import, yyyy-MM-dd.</summary>
        public string ImportedOn { get; set; }
        public List<long> T { get; set; } = new List<long>();
        public List<double> V { get; set; } = new List<double>();

        /// <summary>The time of the oldest reading; null for an empty series.</summary>
        [JsonIgnore]
        public DateTime? First => T.Count == 0 ? (DateTime?)null : Time(T.Min());

        /// <summary>The time of the newest reading; null for an empty series.</summary>
        [JsonIgnore]
        public DateTime? Last => T.Count == 0 ? (DateTime?)null : Time(T.Max());

        /// <summary>The key of a time: its minute, as Unix seconds (the seconds dropped).</summary>
        public static long Minutes(DateTime t)
        {
            long seconds = new DateTimeOffset(DateTime.SpecifyKind(t, DateTimeKind.Utc)).ToUnixTimeSeconds();
            return seconds - (((seconds % 60) + 60) % 60);
        }

        /// <summary>The time a key stands for, as a wall-clock time (kind unspecified).</summary>
        public static DateTime Time(long key) =>
            DateTime.SpecifyKind(DateTimeOffset.FromUnixTimeSeconds(key).UtcDateTime, DateTimeKind.Unspecified);
    }

    /// <summary>A column of a sensor file and what it measures; a null kind is not imported.</summary>
    public sealed class SensorColumn
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        public double? DepthCm { get; set; }
    }

    /// <summary>How one shape of sensor file is read, saved per header signature once the user has mapped it.</summary>
    public sealed class SensorImportProfile
    {
        /// <summary>The header cells joined with '|': equal headers are the same file shape.</summary>
        public string Signature { get; set; }
        public string Source { get; set; }
        public int TimeColumn { get; set; }
        public int? TimeOfDayColumn { get; set; }
        public bool MonthFirst { get; set; }
        public List<SensorColumn> Columns { get; set; } = new List<SensorColumn>();
    }

    /// <summary>What an import did: the series it fed and its counts.</summary>
    public sealed class SensorImportResult
    {
        public List<SensorSeries> Series { get; } = new List<SensorSeries>();
        public int Added { get; set; }
        public int Replaced { get; set; }
        public int Rejected { get; set; }
        public int RowsWithoutTime { get; set; }
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
    }

    /// <summary>One reading that arrives on its own (a gateway, the cloud).</summary>
    public sealed class SensorReading
    {
        public string Source { get; set; }
        public string Device { get; set; }
        public string Kind { get; set; }
        public double? DepthCm { get; set; }
        public DateTime Time { get; set; }
        public double Value { get; set; }
    }

    /// <summary>A series reduced to one day: the day's total or mean, its low and high, and the reading count.</summary>
    public sealed class SensorDay
    {
        public DateTime Day { get; set; }
        public double Value { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public int Count { get; set; }
    }

    /// <summary>The quantities a farm sensor measures: key, label, unit, the physical range a
    /// reading must lie in, and whether a day adds its readings up or averages them.</summary>
    public static class SensorKinds
    {
        public static readonly string[] All =
        {
            "air_temp", "air_rh", "rain", "wind_ms", "soil_moisture", "soil_temp", "soil_ec", "water_m3", "irrigation_mm",
        };

        public static string Label(string kind)
        {
            switch (kind)
            {
                case "air_temp": return "Air temperature";
                case "air_rh": return "Air humidity";
                case "rain": return "Rain";
                case "wind_ms": return "Wind speed";
                case "soil_moisture": return "Soil moisture";
                case "soil_temp": return "Soil temperature";
                case "soil_ec": return "Soil conductivity";
                case "water_m3": return "Water used";
                case "irrigation_mm": return "Irrigation";
                default: return kind ?? string.Empty;
            }
        }

        public static string Unit(string kind)
        {
            switch (kind)
            {
                case "air_temp":
                case "soil_temp": return "°C";
                case "air_rh": return "%";
                case "soil_moisture": return "% vol";
                case "rain":
                case "irrigation_mm": return "mm";
                case "wind_ms": return "m/s";
                case "soil_ec": return "dS/m";
                case "water_m3": return "m3";
                default: return string.Empty;
            }
        }

        /// <summary>The physical range of one reading, both bounds inclusive; outside it a reading is a fault.</summary>
        public static (double Min, double Max) Range(string kind)
        {
            switch (kind)
            {
                case "air_temp": return (-50, 60);
                case "soil_temp": return (-30, 70);
                case "air_rh": return (0, 100);
                case "soil_moisture": return (0, 100);
                case "rain": return (0, 500);
                case "irrigation_mm": return (0, 500);
                case "wind_ms": return (0, 75);
                case "soil_ec": return (0, 50);
                case "water_m3": return (0, 100000);
                default: return (double.MinValue, double.MaxValue);
            }
        }

        /// <summary>Quantities that fall or flow are added up per day; the rest are averaged.</summary>
        public static bool Sums(string kind) => kind == "rain" || kind == "water_m3" || kind == "irrigation_mm";

        /// <summary>Soil sensors carry a depth.</summary>
        public static bool IsSoil(string kind) => kind != null && kind.StartsWith("soil_", StringComparison.Ordinal);

        static readonly RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        /// <summary>The kind a column heading names (English, French, Spanish, Arabic); null when it names none.</summary>
        public static string Guess(string name)
        {
            string n = name ?? string.Empty;
            bool soil = Regex.IsMatch(n, @"\b(soil|sol|suelo|ground|substrat\w*)\b|تربة|التربة", Opt);
            if (Regex.IsMatch(n, @"conductiv|\bec\b|salin|ملوحة|ناقلية", Opt)) return "soil_ec";
            if (soil && Regex.IsMatch(n, @"moist|humid|vwc|water|eau|teneur|رطوبة", Opt)) return "soil_moisture";
            if (soil && Regex.IsMatch(n, @"temp|حرارة", Opt)) return "soil_temp";
            if (Regex.IsMatch(n, @"\bvwc\b", Opt)) return "soil_moisture";
            if (Regex.IsMatch(n, @"rain|pluie|pluvio|precip|lluvia|مطر|أمطار", Opt)) return "rain";
            if (Regex.IsMatch(n, @"irrigat|arrosage|riego|الري", Opt)) return Regex.IsMatch(n, @"m3|m³", Opt) ? "water_m3" : "irrigation_mm";
            if (Regex.IsMatch(n, @"water|\beau\b|agua|débit|debit|flow|volume|compteur|meter|m3|m³|مياه|ماء", Opt)) return "water_m3";
            if (Regex.IsMatch(n, @"wind|vent|viento|رياح", Opt)) return "wind_ms";
            if (Regex.IsMatch(n, @"\brh\b|humid|hygro|رطوبة", Opt)) return "air_rh";
            if (Regex.IsMatch(n, @"temp|°c|\bair\b|حرارة", Opt)) return "air_temp";
            return null;
        }

        /// <summary>The depth a heading names, in cm ("Moisture 30 cm", "VWC 12in"); null when none.</summary>
        public static double? Depth(string name)
        {
            var m = Regex.Match(name ?? string.Empty, @"(\d+(?:[.,]\d+)?)\s*(cm|mm|inch|in|m|"")(?![a-z0-9³])", Opt);
            if (!m.Success) return null;
            double v = double.Parse(m.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
            switch (m.Groups[2].Value.ToLowerInvariant())
            {
                case "mm": return v / 10.0;
                case "m": return v * 100.0;
                case "in":
                case "inch":
                case "\"": return Math.Round(v * 2.54, 1);
                default: return v;
            }
        }
    }
}
