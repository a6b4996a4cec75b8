using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Tolerance.Sources
{
    /// <summary>
    /// Reads the spreadsheet a user (or a pull script) produces: one row per species and factor,
    /// so no one has to hand-edit plant_library.json.
    /// Columns:
    ///   scientific_name, factor, lethal_min, tol_min, opt_min, opt_max, tol_max, lethal_max,
    ///   model, threshold, slope, soil_class, rating, light_label, source, source_ref, confidence
    ///   factor is soil_depth | soil_ph | soil_salinity | water_salinity | light |
    ///   temp_min | temp_max | humidity | soil_type | drainage | compaction.
    ///   soil_class is used only with factor=soil_type (a soil class) or with
    ///   factor=drainage / factor=compaction (a drainage / compaction level);
    ///   for those three rating is its 0-3 level, and the min/max columns are ignored.
    ///   For every other factor, soil_class and rating are ignored.
    ///   light_label carries the categorical half for the Light factor; source / source_ref /
    ///   confidence are optional and set per row (see ToleranceMeta).
    ///
    /// Blank numbers are allowed: a factor is NOT invented from a sibling, it simply contributes no
    /// optimum. A cell that is not a number is reported in Errors and its row is skipped.
    /// </summary>
    public sealed class ManualToleranceCsvImporter : IToleranceImporter
    {
        public const string Header = "scientific_name,factor,lethal_min,tol_min,opt_min,opt_max,tol_max,lethal_max,model,threshold,slope,soil_class,rating,light_label,source,source_ref,confidence";

        public string SourceKey => "manual";

        public IEnumerable<SpeciesToleranceRecord> Import(string filePath)
            => ImportText(File.ReadAllText(filePath));

        public IEnumerable<SpeciesToleranceRecord> ImportText(string csv)
        {
            // Errors describes only the most recent import, so read it after each call and before
            // the next one.
            Errors.Clear();

            var rows = CsvText.Parse(csv);
            // A file holding only a header, or nothing at all, yields no records and no error.
            if (rows.Count < 2) return new List<SpeciesToleranceRecord>();

            // Header names are trimmed and lower-cased, so column order and case are free. If a
            // name repeats, IndexOf finds the first one.
            var headers = rows[0].Select(h => (h ?? string.Empty).Trim().ToLowerInvariant()).ToList();
            string Cell(string[] row, string col)
            {
                int i = headers.IndexOf(col);
                // A row shorter than the header reads its missing cells as blank instead of
                // throwing.
                return i < 0 || i >= row.Length ? string.Empty : row[i].Trim();
            }
            double? Num(string[] row, string col, int rowNumber)
            {
                string raw = Cell(row, col);
                // A blank cell means "no value" (null), never zero.
                if (raw.Length == 0) return null;
                if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                    return v;
                Errors.Add($"row {rowNumber}: '{raw}' in {col} is not a number");
                // NaN marks a cell that is present but unreadable. It has already been reported
                // here, so the caller only has to skip the row.
                return double.NaN;
            }

            // This check runs once, before any row. A file without these columns is rejected
            // outright instead of yielding one error per row.
            if (!headers.Contains("scientific_name") || !headers.Contains("factor"))
                throw new FormatException(
                    "This does not look like the tolerance CSV template: it needs 'scientific_name' and 'factor' columns.");

            var bySpecies = new Dictionary<string, SpeciesToleranceRecord>();

            for (int r = 1; r < rows.Count; r++)
            {
                var row = rows[r];
                // rowNumber counts the header as row 1, so the first data row is reported as row
                // 2.
                int rowNumber = r + 1;
                string name = Cell(row, "scientific_name");
                string factor = Cell(row, "factor").ToLowerInvariant();
                // A row with no name or no factor is skipped without an error.
                if (name.Length == 0 || factor.Length == 0) continue;

                string source = Cell(row, "source");
                if (source.Length == 0) source = "manual";
                // Rows are grouped by binomial and source. "Abies alba Mill." and "Abies alba"
                // share one record, while the same species from two sources gives two records. The
                // record keeps the first row's spelling of the name and source.
                string key = ScientificNames.Normalize(name) + "|" + source.ToLowerInvariant();

                if (!bySpecies.TryGetValue(key, out var record))
                {
                    record = new SpeciesToleranceRecord { ScientificName = name, SourceKey = source, Tolerance = new SpeciesTolerance() };
                    bySpecies[key] = record;
                }

                var meta = new ToleranceMeta
                {
                    Source = source,
                    SourceRef = NullIfEmpty(Cell(row, "source_ref")),
                    Confidence = NullIfEmpty(Cell(row, "confidence"))
                };

                if (factor == "soil_type")
                {
                    // A categorical factor, so no min/opt/max: the soil CLASS and its 0-3 rating.
                    string soilClass = SoilClasses.Normalize(Cell(row, "soil_class"));
                    // A soil_type row with both class and rating blank is a template slot and is
                    // skipped silently. The exporter writes such rows for species without soil
                    // types.
                    if (Cell(row, "soil_class").Length == 0 && Cell(row, "rating").Length == 0) continue;
                    if (soilClass == null)
                    {
                        Errors.Add($"row {rowNumber}: unknown soil class '{Cell(row, "soil_class")}'");
                        continue;
                    }
                    if (!int.TryParse(Cell(row, "rating"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int rating) || rating < 0 || rating > 3)
                    {
                        Errors.Add($"row {rowNumber}: soil type rating must be 0-3");
                        continue;
                    }
                    record.Tolerance.SoilType ??= new Dictionary<string, int>();
                    // A later row for the same class overwrites the earlier rating.
                    record.Tolerance.SoilType[soilClass] = rating;
                    // With several soil classes, the meta of the last row wins.
                    record.Tolerance.SoilTypeMeta = meta;   // one species carries ONE soil-type meta, as Light does
                    continue;
                }

                if (factor == "drainage" || factor == "compaction")
                {
                    // Categorical like soil_type: the class column, then its 0-3 level.
                    bool isDrainage = factor == "drainage";
                    string rawClass = Cell(row, "soil_class");
                    // The blank template rows for drainage and compaction are skipped the same
                    // way.
                    if (rawClass.Length == 0 && Cell(row, "rating").Length == 0) continue;

                    string drainageClass = isDrainage
                        ? RevitLandscapePlugin.Core.Roots.SoilDrainage.Normalize(rawClass)
                        : RevitLandscapePlugin.Core.Roots.SoilCompaction.Normalize(rawClass);
                    if (drainageClass == null)
                    {
                        Errors.Add($"row {rowNumber}: unknown {factor} class '{rawClass}'");
                        continue;
                    }
                    if (!int.TryParse(Cell(row, "rating"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int level) || level < 0 || level > 3)
                    {
                        Errors.Add($"row {rowNumber}: {factor} rating must be 0-3");
                        continue;
                    }
                    if (isDrainage)
                    {
                        record.Tolerance.Drainage ??= new Dictionary<string, int>();
                        record.Tolerance.Drainage[drainageClass] = level;
                        record.Tolerance.DrainageMeta = meta;   // one per species, as Light and SoilType are
                    }
                    else
                    {
                        record.Tolerance.Compaction ??= new Dictionary<string, int>();
                        record.Tolerance.Compaction[drainageClass] = level;
                        record.Tolerance.CompactionMeta = meta;
                    }
                    continue;
                }

                // A light row with a label AND no optimum is a pure categorical label: it carries
                // LightLabel and nothing else. Numeric Light rows (opt_min/opt_max set) take the
                // numeric branch below.
                if (factor == "light" && Cell(row, "light_label").Length > 0
                    && Cell(row, "opt_min").Length == 0 && Cell(row, "opt_max").Length == 0)
                {
                    // Only the label is stored. source, source_ref and confidence on a label-only
                    // row are dropped, and a later label row replaces this one.
                    record.Tolerance.LightLabel = Cell(row, "light_label");
                    continue;
                }

                var nt = new NumericTolerance
                {
                    LethalMin = Num(row, "lethal_min", rowNumber),
                    TolMin = Num(row, "tol_min", rowNumber),
                    OptMin = Num(row, "opt_min", rowNumber),
                    OptMax = Num(row, "opt_max", rowNumber),
                    TolMax = Num(row, "tol_max", rowNumber),
                    LethalMax = Num(row, "lethal_max", rowNumber),
                    Source = meta.Source,
                    SourceRef = meta.SourceRef,
                    Confidence = meta.Confidence
                };
                string model = Cell(row, "model");
                if (model.Length > 0)
                {
                    nt.Model = model;
                    // threshold and slope are read only when model is given. Without a model they
                    // are ignored, even when they are not numbers.
                    nt.Threshold = Num(row, "threshold", rowNumber);
                    nt.Slope = Num(row, "slope", rowNumber);
                }

                // A single unreadable number drops the whole row. Rows that NumericTolerance
                // reports as holding no data are dropped as well.
                if (HasNaN(nt) || !nt.HasData) continue;

                switch (factor)
                {
                    // A later row for the same factor replaces the earlier band as a whole.
                    case "soil_depth": record.Tolerance.SoilDepth = nt; break;
                    case "soil_ph": record.Tolerance.SoilPh = nt; break;
                    case "soil_salinity": record.Tolerance.SoilSalinity = nt; break;
                    case "water_salinity": record.Tolerance.WaterSalinity = nt; break;
                    case "light": record.Tolerance.Light = nt; break;
                    case "temp_min": record.Tolerance.TempMin = nt; break;
                    case "temp_max": record.Tolerance.TempMax = nt; break;
                    case "humidity": record.Tolerance.Humidity = nt; break;
                    // An unknown factor is reported only if its numbers parse and hold data.
                    // Otherwise the row was already skipped above.
                    default: Errors.Add($"row {rowNumber}: unknown factor '{factor}'"); break;
                }
            }

            // Records whose rows contributed nothing, such as those with unknown factors or
            // template rows, are not returned.
            return bySpecies.Values.Where(r => !r.Tolerance.IsEmpty).ToList();
        }

        private static bool HasNaN(NumericTolerance t)
            => new double?[] { t.LethalMin, t.TolMin, t.OptMin, t.OptMax, t.TolMax, t.LethalMax,
                t.Threshold, t.Slope }.Any(v => v.HasValue && double.IsNaN(v.Value));

        private static string NullIfEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;

        public List<string> Errors { get; } = new List<string>();
    }
}
