/*
 * Parses the template text into one ClimateDataset in a single pass. Metadata lines fill a
 * case-insensitive map. The first remaining line fixes both the separator and the header. The
 * local functions Col, Number and Meta read cells and metadata against that shared state, and each
 * later row becomes one MonthlyClimate. The dataset is checked with its own Validate before it is
 * returned, so the caller gets a complete dataset or a FormatException.
 */
namespace RevitLandscapePlugin.Core.Climate
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    // Reads monthly climate normals from the CSV template the climate window saves: '#' lines
    // carry "key: value" metadata (name, latitude, longitude, elevation_m, period, country), then a
    // header and one row per month. Columns are found by their header name; ET0 and rainfall are
    // required, the rest may stay empty. A ';'-separated file may write decimals with a comma.
    public static class ClimateCsv
    {
        /// <summary>
        /// Template order. When the header names none of these, Col reads each column at its index
        /// here; for example, ET0 comes from the second cell. The first line is still skipped as a
        /// header.
        /// </summary>
        public static readonly string[] Columns =
        {
            "month", "et0_mm_per_day", "rainfall_mm", "tmin_c", "tmax_c", "max_swing_c", "rh_min_pct", "rh_max_pct", "clearness_index",
        };

        public static ClimateDataset Parse(string text, string fallbackName)
        {
            var meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Line endings are unified, lines are trimmed, a leading byte-order mark is dropped
            // and blank lines vanish before anything is classified.
            var lines = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
                .Select(l => l.Trim().TrimStart('\uFEFF')).Where(l => l.Length > 0).ToList();
            foreach (var l in lines.Where(l => l.StartsWith("#", StringComparison.Ordinal)))
            {
                int colon = l.IndexOf(':');
                // A colon at index 1 or later is needed, so "#:x" and lines without a colon are
                // ignored. Only the first colon splits, so values may hold colons. A repeated key
                // keeps its last value.
                if (colon > 1) meta[l.Substring(1, colon - 1).Trim()] = l.Substring(colon + 1).Trim();
            }
            var rows = lines.Where(l => !l.StartsWith("#", StringComparison.Ordinal)).ToList();
            if (rows.Count == 0) throw new FormatException("The file has no header and no month rows.");
            // ';' is chosen only when the header has ';' and no ','. Tab is chosen likewise.
            // Anything else is ','. For example, "month;et0_mm_per_day" gives ';'.
            char sep = rows[0].Contains(';') && !rows[0].Contains(',') ? ';' : rows[0].Contains('\t') && !rows[0].Contains(',') ? '\t' : ',';
            // Lower-casing makes header matching case-insensitive: "Month" finds "month".
            string[] header = rows[0].Split(sep).Select(h => h.Trim().Trim('"').ToLowerInvariant()).ToArray();
            int Col(string name)
            {
                int at = Array.IndexOf(header, name);
                // A header that does not name the column reads it at its template position.
                return at >= 0 ? at : (header.Any(h => Columns.Contains(h)) ? -1 : Array.IndexOf(Columns, name));
            }
            double? Number(string[] cells, string name)
            {
                int i = Col(name);
                // A row shorter than the column's index reads as empty.
                if (i < 0 || i >= cells.Length) return null;
                string s = cells[i].Trim().Trim('"');
                if (s.Length == 0) return null;
                // Decimal commas are only possible in ';' files, since in ',' files a comma would
                // already have split the cell: "2,5" becomes 2.5.
                if (sep == ';') s = s.Replace(',', '.');
                // A non-numeric cell throws rather than reading as empty. The invariant culture
                // would accept "NaN" and "Infinity", so both are refused explicitly.
                if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || double.IsNaN(v) || double.IsInfinity(v))
                    throw new FormatException($"'{cells[i].Trim()}' in column {name} is not a number.");
                return v;
            }
            // Metadata always turns ',' into '.', whatever the separator. A missing or unreadable
            // value gives null, not an error.
            double? Meta(string key) =>
                meta.TryGetValue(key, out var s) && double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : (double?)null;

            var data = new ClimateDataset
            {
                Name = meta.TryGetValue("name", out var name) && name.Length > 0 ? name : fallbackName,
                Kind = ClimateSourceKind.Csv,
                UserSelected = true,
                Latitude = Meta("latitude"),
                Longitude = Meta("longitude"),
                ElevationM = Meta("elevation_m"),
                Period = meta.TryGetValue("period", out var period) && period.Length > 0 ? period : null,
                Country = meta.TryGetValue("country", out var country) && country.Length > 0 ? country : null,
                RetrievedAt = DateTime.UtcNow,
                Notes = "Imported from a CSV file of monthly normals.",
            };
            foreach (var row in rows.Skip(1))
            {
                string[] cells = row.Split(sep);
                double? month = Number(cells, "month");
                // Rows whose month cell is empty are skipped. A non-numeric month throws in
                // Number.
                if (month == null) continue;
                // The cast truncates, so 3.7 becomes month 3.
                int m = (int)month.Value;
                double? et0 = Number(cells, "et0_mm_per_day");
                double? rain = Number(cells, "rainfall_mm");
                if (et0 == null || rain == null)
                    throw new FormatException($"Month {m}: ET0 and rainfall are required.");
                data.Monthly.Add(new MonthlyClimate
                {
                    Month = m,
                    Et0MmPerDay = et0.Value,
                    RainfallMm = rain.Value,
                    TminC = Number(cells, "tmin_c"),
                    TmaxC = Number(cells, "tmax_c"),
                    MaxSwingC = Number(cells, "max_swing_c"),
                    RhMinPercent = Number(cells, "rh_min_pct"),
                    RhMaxPercent = Number(cells, "rh_max_pct"),
                    ClearnessIndex = Number(cells, "clearness_index"),
                });
            }
            // The same gate as the downloads: an incomplete table is refused, never half used.
            var issues = data.Validate();
            // All issues are joined into one message.
            if (issues.Count > 0) throw new FormatException(string.Join(" ", issues));
            return data;
        }
    }
}
