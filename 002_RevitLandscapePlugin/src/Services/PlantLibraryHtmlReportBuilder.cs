/*
 * Builds one standalone HTML page with a card for each plant species, writes it to disk and
 * returns the file's path. Build assembles the markup in a StringBuilder: an embedded stylesheet,
 * a header with the timestamp and species count, then one card per species, written at the end as
 * UTF-8. Each card is a series of label/value groups handed to Section, which leaves out empty
 * values and skips groups that have none. Fmt renders numbers the same way under any culture, and
 * Html encodes every piece of interpolated text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Services
{
    /// <summary>Renders the Plant Library Export as an HTML file and returns its path.</summary>
    public static class PlantLibraryHtmlReportBuilder
    {
        /// <summary>
        /// The species list must be non-null, because its Count is read before the loop; an empty
        /// list yields a page with only the header and "0 species".
        /// </summary>
        public static string Build(string outputDirectory, DateTime generatedAt, IReadOnlyList<PlantSpeciesData> species)
        {
            // CreateDirectory also creates any missing parent folders and does nothing if the
            // folder already exists.
            Directory.CreateDirectory(outputDirectory);
            // The file name is fixed, so a second export to the same directory replaces the first
            // file.
            string path = Path.Combine(outputDirectory, "plant-library-export.html");

            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html><head><meta charset=\"utf-8\">");
            sb.AppendLine("<title>Plant Library Export</title>");
            sb.AppendLine("<style>");
            // The styles are inline so the page needs no other files; the image floats right,
            // which is why each card ends with the clear div.
            sb.AppendLine("\nbody { font-family: -apple-system, Segoe UI, Arial, sans-serif; margin: 24px; color: #222; background: #fafafa; }\nh1 { margin-bottom: 4px; }\n.meta { color: #666; margin-bottom: 20px; }\n.card { background: #fff; border: 1px solid #ddd; border-radius: 8px; padding: 16px 20px; margin-bottom: 20px; }\n.card h2 { margin-top: 0; margin-bottom: 2px; }\n.card .sci { color: #555; font-style: italic; margin-bottom: 12px; }\n.card img { max-width: 220px; max-height: 160px; float: right; margin-left: 16px; border: 1px solid #ddd; border-radius: 4px; }\nh3 { font-size: 13px; text-transform: uppercase; letter-spacing: 0.04em; color: #2c3e50; border-bottom: 1px solid #eee; padding-bottom: 4px; margin-bottom: 6px; margin-top: 16px; }\ntable { border-collapse: collapse; width: 100%; }\ntd { padding: 3px 8px 3px 0; vertical-align: top; }\ntd.label { color: #666; width: 260px; white-space: nowrap; }\n.clear { clear: both; }\n");
            sb.AppendLine("</style></head><body>");

            sb.AppendLine("<h1>Plant Library Export</h1>");
            sb.AppendLine($"<div class=\"meta\">Generated {generatedAt:yyyy-MM-dd HH:mm} &middot; {species.Count} species</div>");

            foreach (PlantSpeciesData plant in species)
            {
                sb.AppendLine("<div class=\"card\">");

                // Optional thumbnail, referenced by its absolute file:// URI; skipped when the file is missing.
                if (!string.IsNullOrEmpty(plant.ImagePath))
                {
                    // The image is looked up under Resources/TestData next to the executing
                    // assembly; if ImagePath is itself rooted, Path.Combine discards the earlier
                    // parts and uses it as given.
                    string imgPath = Path.Combine(
                        Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", "Resources", "TestData", plant.ImagePath);
                    // Uri needs an absolute path here, which holds when the assembly directory
                    // resolved; a missing file just leaves the card without a picture.
                    if (File.Exists(imgPath))
                        sb.AppendLine($"<img src=\"{Html(new Uri(imgPath).AbsoluteUri)}\" alt=\"{Html(plant.CommonName)}\">");
                }

                sb.AppendLine($"<h2>{Html(plant.CommonName)}</h2>");
                // Family and variety are appended only when present, with the variety in quotes,
                // e.g. "Acer rubrum · Sapindaceae · 'October Glory'".
                sb.AppendLine($"<div class=\"sci\">{Html(plant.ScientificName)}{(string.IsNullOrEmpty(plant.Family) ? "" : " &middot; " + Html(plant.Family))}{(string.IsNullOrEmpty(plant.Variety) ? "" : " &middot; '" + Html(plant.Variety) + "'")}</div>");

                Section(sb, "Identity & classification", new (string, string)[]
                {
                    ("Type", plant.Type),
                    ("Climatic zone", plant.ClimaticZone),
                });

                // A missing Trunk, Foliage or Root part falls back to 0, so these rows read "0 ->
                // 0" rather than being blank; Fmt never returns empty, so this group always
                // appears.
                Section(sb, "Growth", new (string, string)[]
                {
                    ("Maturity (years)", Fmt(plant.MaturityYears)),
                    ("Typical lifespan (years)", Fmt(plant.LifespanYears)),
                    ("Trunk diameter, planting -> maturity (cm)", Fmt(plant.Trunk?.DiameterAtPlantingCm ?? 0d) + " -> " + Fmt(plant.Trunk?.DiameterAtMaturityCm ?? 0d)),
                    ("Trunk height, planting -> maturity (m)", Fmt(plant.Trunk?.HeightAtPlantingM ?? 0d) + " -> " + Fmt(plant.Trunk?.HeightAtMaturityM ?? 0d)),
                    ("Foliage height, planting -> maturity (m)", Fmt(plant.Foliage?.HeightAtPlantingM ?? 0d) + " -> " + Fmt(plant.Foliage?.HeightAtMaturityM ?? 0d)),
                    ("Foliage width, planting -> maturity (m)", Fmt(plant.Foliage?.WidthAtPlantingM ?? 0d) + " -> " + Fmt(plant.Foliage?.WidthAtMaturityM ?? 0d)),
                    ("Foliage density, planting -> maturity", Fmt(plant.Foliage?.DensityAtPlanting ?? 0d) + " -> " + Fmt(plant.Foliage?.DensityAtMaturity ?? 0d)),
                    ("Root radius, planting -> maturity (m)", Fmt(plant.Root?.RadiusAtPlantingM ?? 0d) + " -> " + Fmt(plant.Root?.RadiusAtMaturityM ?? 0d)),
                    ("Root depth, planting -> maturity (m)", Fmt(plant.Root?.DepthAtPlantingM ?? 0d) + " -> " + Fmt(plant.Root?.DepthAtMaturityM ?? 0d)),
                });

                // A maximum of 0 or less is read as unknown: min 4 and max 0 gives "4 (no known
                // max)".
                Section(sb, "Light & water", new (string, string)[]
                {
                    ("Light requirement", plant.LightRequirement),
                    ("Direct sun, min - max (hours/day)", Fmt(plant.MinDirectSunHoursPerDay) + (plant.MaxDirectSunHoursPerDay > 0d ? " - " + Fmt(plant.MaxDirectSunHoursPerDay) : " (no known max)")),
                    ("Water need at maturity (L/week)", Fmt(plant.WaterNeedLitersPerWeekMature)),
                    ("Crop coefficient, young -> mature", Fmt(plant.CropCoefficientYoung) + " -> " + Fmt(plant.CropCoefficientMature)),
                    ("Humidity need", plant.HumidityNeed),
                });

                // Zero pH, optimal pH and wind values become empty strings so Section drops those
                // rows; the Yes/No rows are never empty, so this group always renders.
                Section(sb, "Soil, nutrition & hardiness", new (string, string)[]
                {
                    ("Soil pH tolerance range", plant.SoilPhMin > 0d || plant.SoilPhMax > 0d ? Fmt(plant.SoilPhMin) + " - " + Fmt(plant.SoilPhMax) : ""),
                    ("Suitable / optimal soil pH", plant.SoilPhOptimal > 0d ? Fmt(plant.SoilPhOptimal) : ""),
                    ("Nitrogen (N) need", plant.NitrogenNeed),
                    ("Phosphorus (P) need", plant.PhosphorusNeed),
                    ("Potassium (K) need", plant.PotassiumNeed),
                    ("Calcium (Ca) need", plant.CalciumNeed),
                    ("Magnesium (Mg) need", plant.MagnesiumNeed),
                    ("Iron (Fe) need", plant.IronNeed),
                    ("Needs soil aeration / plowing", plant.NeedsAeration ? "Yes" : "No"),
                    ("Needs mulching", plant.NeedsMulching ? "Yes" : "No"),
                    ("Salt resistance", plant.SaltResistance),
                    ("Max wind speed resistance (km/h)", plant.MaxWindSpeedResistanceKmh > 0d ? Fmt(plant.MaxWindSpeedResistanceKmh) : ""),
                    ("Chill hours needed", plant.ChillHoursNeeded > 0d ? Fmt(plant.ChillHoursNeeded) : "0 (no known chilling requirement)"),
                });

                // A null or empty month list is reported as "(evergreen)" rather than being
                // omitted.
                Section(sb, "Seasonal behavior", new (string, string)[]
                {
                    ("Leaf fall behavior", plant.LeafFallBehavior),
                    ("Dormant months", plant.DormantMonths == null || plant.DormantMonths.Count == 0 ? "(evergreen)" : string.Join(", ", plant.DormantMonths)),
                    ("Retained foliage during dormancy", Fmt(plant.DormantFoliageFactor)),
                    ("Flowering period", plant.FloweringPeriod),
                    ("Fruiting/seed period", plant.FruitingPeriod),
                });

                // Each operation renders like "Pruning (months 1,2): 1.5h labor + 0.25h
                // machinery", with the machinery part only when above zero, and operations are
                // joined with "; ".
                string schedule = plant.Operations == null || plant.Operations.Count == 0
                    ? "(none)"
                    : string.Join("; ", plant.Operations.Select(o =>
                        $"{o.Operation} (months {string.Join(",", o.Months)}): {o.HoursPerPlant:0.##}h labor"
                        + (o.MachineryHoursPerPlant > 0d ? $" + {o.MachineryHoursPerPlant:0.##}h machinery" : "")));
                Section(sb, "Maintenance operations", new (string, string)[]
                {
                    ("Schedule", schedule),
                });

                // Provenance keys become the row labels; this group is added only when the
                // dictionary has entries, and entries with empty values are still dropped by
                // Section.
                if (plant.DataQuality != null && plant.DataQuality.Count > 0)
                {
                    Section(sb, "Data quality / provenance", plant.DataQuality
                        .Select(kv => (kv.Key, kv.Value))
                        .ToArray());
                }

                // This clears the floated thumbnail so a short card still stretches around its
                // image.
                sb.AppendLine("<div class=\"clear\"></div>");
                sb.AppendLine("</div>");
            }

            sb.AppendLine("</body></html>");

            // Encoding.UTF8 matches the charset declared in the head.
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// Writes a heading and a table of the rows that have a value, in the given order; for
        /// example, rows (Type, "Tree") and (Climatic zone, "") produce a single table row.
        /// </summary>
        private static void Section(StringBuilder sb, string title, IReadOnlyList<(string Label, string Value)> rows)
        {
            // Skip empty sections entirely so a plant isn't padded with blank tables.
            if (rows.All(r => string.IsNullOrEmpty(r.Value))) return;

            sb.AppendLine($"<h3>{Html(title)}</h3>");
            sb.AppendLine("<table>");
            foreach (var (label, value) in rows)
            {
                if (!string.IsNullOrEmpty(value))
                    sb.AppendLine($"<tr><td class=\"label\">{Html(label)}</td><td>{Html(value)}</td></tr>");
            }
            sb.AppendLine("</table>");
        }

        /// <summary>
        /// Up to four decimals, trailing zeros dropped, always with '.' as the separator: 2.50
        /// gives "2.5", 3 gives "3", 0.123456 gives "0.1235".
        /// </summary>
        private static string Fmt(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

        /// <summary>
        /// Null becomes an empty string before encoding, and the encoder escapes quotes as well as
        /// markup characters, so results can sit inside attribute values.
        /// </summary>
        private static string Html(string text) => WebUtility.HtmlEncode(text ?? string.Empty);
    }
}
