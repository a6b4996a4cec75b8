/*
 * Writes a plant library's tolerance data out as CSV text for ManualToleranceCsvImporter. Export
 * walks the species in scientific-name order, optionally limited to a set of ids. For each species
 * it emits a fixed run of rows: the eight numeric factors found through Pick, then soil type,
 * drainage and compaction class rows. Row builds every line in the shared seventeen-column layout
 * and formats numbers with the invariant culture, so the importer's invariant parse reads them
 * back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Tolerance.Sources
{
    public static class ManualToleranceCsvExporter
    {
        /// <summary>
        /// One row per species and factor, exactly the manual.csv layout ManualToleranceCsvImporter
        /// reads, so exporting a template and importing it round-trips. A factor with no value
        /// yields a row with empty value columns, which the importer skips.
        /// </summary>
        public static string Export(
            PlantLibrary                library,
            IEnumerable<string> speciesIds = null)
        {
            var sb  = new StringBuilder();
            // This header text is identical to ManualToleranceCsvImporter.Header; the importer
            // finds columns by name, so renaming one here breaks the round trip.
            sb.AppendLine("scientific_name,factor,lethal_min,tol_min,opt_min,opt_max,tol_max,lethal_max,model,threshold,slope,soil_class,rating,light_label,source,source_ref,confidence");

            // A null filter exports every species; otherwise ids are matched case-insensitively
            // against the species Id, not its scientific name.
            var only = speciesIds == null ? null : new HashSet<string>(speciesIds, StringComparer.OrdinalIgnoreCase);

            foreach (var s in library.Species.Values.OrderBy(s => s.ScientificName))
            {
                if (only != null && !only.Contains(s.Id)) continue;

                var t = s.Tolerance;
                foreach (string factor in FactorOrder)
                {
                    // A species with no tolerance still gets all eight numeric rows.
                    var nt = t == null ? null : Pick(t, factor);
                    sb.AppendLine(Row(s.ScientificName, factor, nt, null, null, t?.LightLabel));
                }

                // A species may carry one row per soil class, so emit one row for each; a species
                // with no soil types still gets a row with empty soil columns.
                if (t?.SoilType != null && t.SoilType.Count > 0)
                    foreach (var kvp in t.SoilType)
                        sb.AppendLine(Row(s.ScientificName, "soil_type", null, kvp.Key, kvp.Value, null, t.SoilTypeMeta));
                else
                    sb.AppendLine(Row(s.ScientificName, "soil_type", null, null, null, null));

                AppendClassRows(sb, s.ScientificName, "drainage", t?.Drainage, t?.DrainageMeta);
                AppendClassRows(sb, s.ScientificName, "compaction", t?.Compaction, t?.CompactionMeta);
            }
            return sb.ToString();
        }

        private static void AppendClassRows(
            StringBuilder sb, string name, string factor,
            Dictionary<string, int> table, ToleranceMeta meta)
        {
            // A table with two classes yields two rows, each carrying its class, its level and the
            // shared meta; a null or empty table yields one row that the importer skips because
            // class and rating are both blank.
            if (table != null && table.Count > 0)
                foreach (var kvp in table)
                    sb.AppendLine(Row(name, factor, null, kvp.Key, kvp.Value, null, meta));
            else
                sb.AppendLine(Row(name, factor, null, null, null, null));
        }

        private static readonly string[] FactorOrder = {
            "soil_depth", "soil_ph", "soil_salinity", "water_salinity",
            "light", "temp_min", "temp_max", "humidity"
        };

        /// <summary>
        /// Any factor without an earlier case falls through to Humidity, so a new FactorOrder entry
        /// also needs its own case here.
        /// </summary>
        private static NumericTolerance Pick(SpeciesTolerance t, string factor)
        {
            switch (factor)
            {
                case "soil_depth":     return t.SoilDepth;
                case "soil_ph":        return t.SoilPh;
                case "soil_salinity":  return t.SoilSalinity;
                case "water_salinity": return t.WaterSalinity;
                case "light":          return t.Light;
                case "temp_min":       return t.TempMin;
                case "temp_max":       return t.TempMax;
                default:                return t.Humidity;
            }
        }

        private static string Row(string name, string factor, NumericTolerance b,
            string soilClass, int? rating, string lightLabel, ToleranceMeta metaOverride = null)
        {
            // At most four decimals are kept: 6.25 stays 6.25 and 1/3 becomes 0.3333.
            string N(double? v) => v.HasValue ? v.Value.ToString("0.####", CultureInfo.InvariantCulture) : string.Empty;

            // A numeric band's own source columns take precedence; metaOverride supplies them only
            // for class rows, where b is null.
            var m = b ?? metaOverride;
            // The light label is written only on a light row with no band, because the importer
            // reads a labelled light row as a pure label only when opt_min and opt_max are empty;
            // a species with both a band and a label exports just the band.
            var cells = new[]
            {
                name, factor,
                N(b?.LethalMin), N(b?.TolMin), N(b?.OptMin), N(b?.OptMax), N(b?.TolMax), N(b?.LethalMax),
                b?.Model, N(b?.Threshold), N(b?.Slope),
                soilClass,
                rating.HasValue ? rating.Value.ToString(CultureInfo.InvariantCulture) : string.Empty,
                (b == null && factor == "light") ? lightLabel : null,
                m?.Source, m?.SourceRef, m?.Confidence
            };
            return string.Join(",", cells.Select(CsvText.Escape));
        }
    }
}
