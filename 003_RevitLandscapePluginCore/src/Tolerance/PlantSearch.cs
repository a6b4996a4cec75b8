/*
 * Holds the inputs and outputs of a reverse plant search: a criteria object whose nullable site
 * values, soil strings, free text and flags describe a spot, plus result and check records for one
 * species. Criteria round-trip through a two-column key,value text form. ToCsv writes only the
 * fields that are set, under a header row, and FromCsv reads them back line by line, collecting
 * unrecognised keys as problems instead of failing. ProductiveOnly, HideMissingData and Accept are
 * not part of that text form. A result holds a species, its checks, an overall verdict and an
 * accepted flag, and its missing-data count is derived from the checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Tolerance
{
    /// <summary>
    /// Search Plants in reverse: fill in what the spot actually is, get back the plants that fit.
    ///
    /// Every criterion the user leaves blank constrains nothing.
    ///
    /// The criteria are stored as a CSV (one key,value per line).
    /// </summary>
    public sealed class PlantSearchCriteria
    {
        // ---- site, in the library's own units

        public double? SoilSalinityMin { get; set; }
        public double? SoilSalinityMax { get; set; }

        public double? WaterSalinityMin { get; set; }
        public double? WaterSalinityMax { get; set; }

        public double? PhMin { get; set; }
        public double? PhMax { get; set; }

        public double? TempColdestC { get; set; }
        public double? TempHottestC { get; set; }

        public double? HumidityMin { get; set; }
        public double? HumidityMax { get; set; }

        public double? LightMin { get; set; }
        public double? LightMax { get; set; }

        /// <summary>The depth the planting will actually have, in metres.</summary>
        public double? SoilDepthM { get; set; }
        public string SoilType { get; set; }
        public string Drainage { get; set; }

        public double? ChillHours { get; set; }
        public double? ChillWeeks { get; set; }

        /// <summary>The wind at the site, in km/h.</summary>
        public double? WindKmh { get; set; }

        /// <summary>The most water in l/week the planting will receive.</summary>
        public double? MaxWaterLitersWeek { get; set; }

        public string Text { get; set; }

        /// <summary>Keep only the productive ones.</summary>
        public bool ProductiveOnly { get; set; }

        public bool HideMissingData { get; set; }

        /// <summary>Which verdicts survive — Yellow finds only the ideal, Orange adds the tolerable.</summary>
        public ToleranceLevel Accept { get; set; } = ToleranceLevel.Yellow;

        /// <summary>
        /// Reflection picks up every public double? property, so a new nullable number is covered
        /// automatically; string fields and ProductiveOnly have to be listed by hand, and
        /// HideMissingData and Accept never make the criteria non-empty.
        /// </summary>
        public bool IsEmpty =>
            typeof(PlantSearchCriteria).GetProperties()
                .Where(p => p.PropertyType == typeof(double?))
                .All(p => p.GetValue(this) == null)
            && string.IsNullOrWhiteSpace(SoilType) && string.IsNullOrWhiteSpace(Drainage)
            && string.IsNullOrWhiteSpace(Text) && !ProductiveOnly;

        // ---- file ------------------------------------------------------------------------------

        public static PlantSearchCriteria FromCsv(string text, out List<string> problems)
        {
            problems = new List<string>();
            var c = new PlantSearchCriteria();
            foreach (var raw in (text ?? string.Empty).Split('\n'))
            {
                // Trim also drops the carriage return of CRLF lines, and the byte-order mark is
                // removed so the first key still matches.
                string line = raw.Trim().TrimStart('\uFEFF');
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // The split happens at the first comma, semicolon or tab only, so a value may
                // contain separators: "text,oak, maple" gives key "text" and value "oak, maple". A
                // line with no separator is skipped without a problem entry.
                var parts = line.Split(new[] { ',', ';', '\t' }, 2);
                if (parts.Length < 2) continue;
                string key = parts[0].Trim().ToLowerInvariant();
                string value = parts[1].Trim().Trim('"');

                // Parsing uses the invariant culture without thousands separators, so "ph_min;6,5"
                // yields value "6,5", which fails to parse and sets PhMin to null silently rather
                // than adding a problem.
                double? N() => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : (double?)null;

                // Keys are lower-cased before matching, and a repeated key simply overwrites the
                // earlier value.
                switch (key)
                {
                    case "soil_salinity_min": c.SoilSalinityMin = N(); break;
                    case "soil_salinity_max": c.SoilSalinityMax = N(); break;
                    case "water_salinity_min": c.WaterSalinityMin = N(); break;
                    case "water_salinity_max": c.WaterSalinityMax = N(); break;
                    case "ph_min": c.PhMin = N(); break;
                    case "ph_max": c.PhMax = N(); break;
                    // The file keys temp_min and temp_max map to the coldest and hottest
                    // temperatures, so key and property names differ here.
                    case "temp_min": c.TempColdestC = N(); break;
                    case "temp_max": c.TempHottestC = N(); break;
                    case "humidity_min": c.HumidityMin = N(); break;
                    case "humidity_max": c.HumidityMax = N(); break;
                    case "light_min": c.LightMin = N(); break;
                    case "light_max": c.LightMax = N(); break;
                    case "soil_depth_m": c.SoilDepthM = N(); break;
                    case "soil_type": c.SoilType = value; break;
                    case "drainage": c.Drainage = value; break;
                    case "chill_hours": c.ChillHours = N(); break;
                    case "chill_weeks": c.ChillWeeks = N(); break;
                    case "wind_kmh": c.WindKmh = N(); break;
                    case "max_water_l_week": c.MaxWaterLitersWeek = N(); break;
                    case "text": c.Text = value; break;
                    // Header rows such as the "key,value" line that ToCsv writes are ignored.
                    case "key": case "criterion": break;   // a header row
                    default: problems.Add("Unknown key: " + key); break;
                }
            }
            return c;
        }

        public string ToCsv()
        {
            var lines = new List<string> { "key,value" };
            // Null values and empty strings are omitted, so reading the output back leaves those
            // fields unset; numbers use the invariant culture so FromCsv parses them in any
            // locale.
            void Add(string k, object v) { if (v != null && ((v is string s) ? s.Length > 0 : true)) lines.Add(k + "," + Convert.ToString(v, CultureInfo.InvariantCulture)); }
            Add("soil_salinity_min", SoilSalinityMin); Add("soil_salinity_max", SoilSalinityMax);
            Add("water_salinity_min", WaterSalinityMin); Add("water_salinity_max", WaterSalinityMax);
            Add("ph_min", PhMin); Add("ph_max", PhMax);
            Add("temp_min", TempColdestC); Add("temp_max", TempHottestC);
            Add("humidity_min", HumidityMin); Add("humidity_max", HumidityMax);
            Add("light_min", LightMin); Add("light_max", LightMax);
            Add("soil_depth_m", SoilDepthM); Add("soil_type", SoilType); Add("drainage", Drainage);
            Add("chill_hours", ChillHours); Add("chill_weeks", ChillWeeks);
            Add("wind_kmh", WindKmh); Add("max_water_l_week", MaxWaterLitersWeek);
            Add("text", Text);
            // Lines are joined with bare newlines, matching the '\n' split in FromCsv.
            return string.Join("\n", lines);
        }
    }

    public sealed class PlantSearchCheck
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public ToleranceLevel Level { get; set; }      // NoData = the species has nothing to say about this
        public string Reason { get; set; }
    }

    public sealed class PlantSearchResult
    {
        public PlantSpeciesData Species { get; set; }

        /// <summary>Worst verdict over the criteria the user GAVE.</summary>
        public ToleranceLevel Overall { get; set; } = ToleranceLevel.NoData;

        /// <summary>
        /// Checks starts as an empty list, so MissingData can count without a null check and is
        /// zero before any check is added.
        /// </summary>
        public List<PlantSearchCheck> Checks { get; set; } = new List<PlantSearchCheck>();

        /// <summary>Number of checks for which the species has NO data.</summary>
        public int MissingData => Checks.Count(c => c.Level == ToleranceLevel.NoData);

        public bool Accepted { get; set; }
    }
}
