using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using RevitLandscapePlugin.Core.Models;

namespace RevitLandscapePlugin.Core.Tolerance.Sources
{
    /// <summary>
    /// What to merge and how. Every tolerance carries its own source, so the merge is the same whether
    /// the incoming record is a numeric band or a categorical label.
    /// </summary>
    public sealed class ToleranceImportOptions
    {
        /// <summary>
        /// True when the target is the bundled library: records from a source that may not be
        /// bundled are refused. Leave it false when the target is a personal library.
        /// </summary>
        public bool TargetIsBundled { get; set; }

        /// <summary>
        /// Optional taxon synonymy: a cultivar or a source's own renaming. Keys and values are
        /// normalized scientific names. Optional because the right table belongs to the data set
        /// being merged into, not to the merger.
        /// </summary>
        public Dictionary<string, string> Synonyms { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// How far two numeric read-offs of the same quantity may differ before that is logged as a
        /// conflict.
        /// </summary>
        public double PhConflictMargin { get; set; } = 0.5;
        public double SalinityConflictMargin { get; set; } = 1.0;
        public double TemperatureConflictMargin { get; set; } = 3.0;
        public double PercentConflictMargin { get; set; } = 15.0;
    }

    public sealed class ToleranceImportReport
    {
        public int RecordsRead { get; set; }
        public int SpeciesUpdated { get; set; }
        public int FactorsWritten { get; set; }
        public int FactorsKeptManual { get; set; }
        public int FactorsKeptBetterSource { get; set; }
        public List<string> Unmatched { get; } = new List<string>();
        public List<string> Conflicts { get; } = new List<string>();
        public List<string> Refused { get; } = new List<string>();
    }

    /// <summary>
    /// Merges source records into a PlantLibrary, per factor, under the registry's priority.
    /// </summary>
    public static class ToleranceImportMerger
    {
        public static ToleranceImportReport Merge(
            PlantLibrary                library,
            IEnumerable<SpeciesToleranceRecord> records,
            ToleranceSourceRegistry     registry,
            ToleranceImportOptions      options = null)
        {
            // A null registry falls back to the embedded default.
            options = options ?? new ToleranceImportOptions();
            registry = registry ?? ToleranceSourceRegistry.LoadDefault();
            var report = new ToleranceImportReport();

            // Index library species by their normalized name.
            var bySelected = new Dictionary<string, PlantSpeciesData>();
            foreach (var s in library.Species.Values)
            {
                string key = ScientificNames.Normalize(s.ScientificName);
                // When two library species normalize to the same binomial, only the first one
                // receives imports.
                if (key.Length > 0 && !bySelected.ContainsKey(key)) bySelected[key] = s;
            }

            var touched = new HashSet<string>();

            foreach (var record in records)
            {
                report.RecordsRead++;

                ToleranceSource source = registry.Get(record.SourceKey);
                if (source == null)
                {
                    report.Refused.Add($"{record.ScientificName}: source '{record.SourceKey}' is not in the registry");
                    continue;
                }
                // Licence refusal happens before name matching, so a refused record never shows up
                // as unmatched.
                if (options.TargetIsBundled && !source.BundleAllowed)
                {
                    report.Refused.Add($"{record.ScientificName}: source '{source.Key}' may not be bundled (licence: {source.Licence})");
                    continue;
                }

                string key = ScientificNames.Normalize(record.ScientificName);
                // The mapped value is used as is, without re-normalizing. Synonym values, and keys
                // in the default case-sensitive dictionary, must already be in Normalize's
                // lower-case form.
                if (options.Synonyms.TryGetValue(key, out string mapped)) key = mapped;

                if (!bySelected.TryGetValue(key, out var species))
                {
                    report.Unmatched.Add($"{record.ScientificName} ({source.Key})");
                    continue;
                }

                species.Tolerance = species.Tolerance ?? new SpeciesTolerance();
                // A change in FactorsWritten tells whether this record changed anything. The
                // source is listed only in that case.
                int writtenBefore = report.FactorsWritten;
                ToleranceImportMerger.MergeInto(species, species.Tolerance, record, source, registry, options, report);
                if (report.FactorsWritten > writtenBefore)
                {
                    touched.Add(species.Id);
                    species.Tolerance.Sources = species.Tolerance.Sources ?? new List<string>();
                    // The list holds display names (source.Name), not keys.
                    if (!species.Tolerance.Sources.Contains(source.Name)) species.Tolerance.Sources.Add(source.Name);
                }
                // A tolerance created above for a record that wrote nothing is removed again, so
                // no empty object is left behind.
                if (species.Tolerance.IsEmpty) species.Tolerance = null;
            }

            report.SpeciesUpdated = touched.Count;
            return report;
        }

        private static void MergeInto(
            PlantSpeciesData species, SpeciesTolerance own, SpeciesToleranceRecord record,
            ToleranceSource source, ToleranceSourceRegistry registry,
            ToleranceImportOptions options, ToleranceImportReport report)
        {
            var incoming = record.Tolerance;
            if (incoming == null) return;

            void Numeric(string factor, NumericTolerance existing, NumericTolerance proposed, Action<NumericTolerance> set, double margin)
            {
                if (proposed == null || !proposed.HasData) return;
                // This stamps the source onto the incoming band itself, so the stored band carries
                // its origin for later merges.
                proposed.Source = proposed.Source ?? source.Key;
                string proposedKey = proposed.Source;

                if (existing == null || !existing.HasData)
                {
                    set(proposed);
                    report.FactorsWritten++;
                    return;
                }

                // The conflict is logged before priority decides, so a disagreement is reported
                // even when the incoming value loses.
                ToleranceImportMerger.LogConflict(report, species, factor, existing, proposed, margin);

                // A manual value beats any non-manual source, whatever the priority numbers say.
                if (registry.IsManual(existing.Source) && !registry.IsManual(proposedKey))
                {
                    report.FactorsKeptManual++;
                    return;
                }
                // A lower number wins, and an equal priority keeps the existing value. A manual
                // value replaces a manual value, so the latest manual entry wins. An untagged
                // existing band has priority int.MaxValue, so any registered source replaces it.
                if (registry.PriorityOf(proposedKey) < registry.PriorityOf(existing.Source)
                    || (registry.IsManual(proposedKey) && registry.IsManual(existing.Source)))
                {
                    set(proposed);
                    report.FactorsWritten++;
                    return;
                }
                report.FactorsKeptBetterSource++;
            }

            Numeric("soil_ph", own.SoilPh, incoming.SoilPh, v => own.SoilPh = v, options.PhConflictMargin);
            Numeric("soil_salinity", own.SoilSalinity, incoming.SoilSalinity, v => own.SoilSalinity = v, options.SalinityConflictMargin);
            Numeric("water_salinity", own.WaterSalinity, incoming.WaterSalinity, v => own.WaterSalinity = v, options.SalinityConflictMargin);
            Numeric("light", own.Light, incoming.Light, v => own.Light = v, options.PercentConflictMargin);
            Numeric("temp_min", own.TempMin, incoming.TempMin, v => own.TempMin = v, options.TemperatureConflictMargin);
            Numeric("temp_max", own.TempMax, incoming.TempMax, v => own.TempMax = v, options.TemperatureConflictMargin);
            Numeric("humidity", own.Humidity, incoming.Humidity, v => own.Humidity = v, options.PercentConflictMargin);

            // A source may inform the light factor as a label rather than a number. The label is
            // written only where the library has neither a numeric light band nor a label; a label
            // that differs from the library's is logged as a conflict rather than silently discarded.
            if (!string.IsNullOrEmpty(incoming.LightLabel))
            {
                // A label only fills a gap. It never replaces a numeric band or a label, whatever
                // the priority. This runs after the numeric merge, so a numeric light band from
                // the same record blocks its label.
                if (own.Light == null && string.IsNullOrEmpty(own.LightLabel))
                {
                    own.LightLabel = incoming.LightLabel;
                    report.FactorsWritten++;
                }
                else if (!string.IsNullOrEmpty(own.LightLabel)
                         && !string.Equals(own.LightLabel, incoming.LightLabel, StringComparison.OrdinalIgnoreCase))
                {
                    report.Conflicts.Add(
                        $"{species.ScientificName}: light label differs - library '{own.LightLabel}' vs {source.Key} '{incoming.LightLabel}'");
                }
            }

            // Soil type is categorical: a source's ratings are compared class by class, on the
            // class's meaning not its spelling, so a renamed class is not reported as a disagreement
            // about the same soil. The whole table is then kept or replaced under the source priority.
            if (incoming.SoilType != null && incoming.SoilType.Count > 0)
            {
                var existingTypes = own.SoilType;
                if (existingTypes == null || existingTypes.Count == 0)
                {
                    own.SoilType = new Dictionary<string, int>(incoming.SoilType);
                    own.SoilTypeMeta = incoming.SoilTypeMeta ?? new ToleranceMeta { Source = source.Key };
                    own.SoilTypeMeta.Source = own.SoilTypeMeta.Source ?? source.Key;
                    report.FactorsWritten++;
                }
                else
                {
                    foreach (var kvp in incoming.SoilType)
                    {
                        string normalized = SoilClasses.Normalize(kvp.Key);
                        var already = existingTypes.FirstOrDefault(e => SoilClasses.Normalize(e.Key) == normalized);
                        // On the 0-3 scale only gaps of 2 or more are logged: 1 against 3 is a
                        // conflict, 2 against 3 is not. Classes that fail to normalize, or that
                        // the library lacks, are not compared.
                        if (normalized != null && already.Key != null && Math.Abs(already.Value - kvp.Value) >= 2)
                            report.Conflicts.Add($"{species.ScientificName}: soil type '{normalized}' rated {already.Value} in the library but {kvp.Value} by {source.Key}");
                    }

                    // The table is kept or replaced whole. When it is replaced, classes rated only
                    // in the library are lost.
                    string existingKey = own.SoilTypeMeta?.Source;
                    if (registry.IsManual(existingKey) && !registry.IsManual(source.Key))
                        report.FactorsKeptManual++;
                    else if (registry.PriorityOf(source.Key) < registry.PriorityOf(existingKey)
                             || (registry.IsManual(source.Key) && registry.IsManual(existingKey)))
                    {
                        own.SoilType = new Dictionary<string, int>(incoming.SoilType);
                        own.SoilTypeMeta = incoming.SoilTypeMeta ?? new ToleranceMeta { Source = source.Key };
                        own.SoilTypeMeta.Source = own.SoilTypeMeta.Source ?? source.Key;
                        report.FactorsWritten++;
                    }
                    else report.FactorsKeptBetterSource++;
                }
            }
        }

        private static void LogConflict(
            ToleranceImportReport report, PlantSpeciesData species, string factor,
            NumericTolerance a, NumericTolerance b, double margin)
        {
            // Same source twice is just the same row imported twice, not a disagreement.
            if (string.Equals(a.Source, b.Source, StringComparison.OrdinalIgnoreCase)) return;

            // Model, threshold and slope are not compared, only the six bounds.
            var pairs = new (string Name, double? A, double? B)[]
            {
                ("lethal min", a.LethalMin, b.LethalMin), ("tolerated min", a.TolMin, b.TolMin),
                ("optimal min", a.OptMin, b.OptMin), ("optimal max", a.OptMax, b.OptMax),
                ("tolerated max", a.TolMax, b.TolMax), ("lethal max", a.LethalMax, b.LethalMax)
            };
            foreach (var p in pairs)
            {
                // Only bounds set on both sides are compared.
                if (!p.A.HasValue || !p.B.HasValue) continue;
                // The margin is inclusive. With a pH margin of 0.5, 5.5 against 6.0 passes and 5.5
                // against 6.2 is logged.
                if (Math.Abs(p.A.Value - p.B.Value) <= margin) continue;
                report.Conflicts.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0}: {1} {2} differs - {3} has {4:0.##}, {5} has {6:0.##} (margin {7:0.##})",
                    species.ScientificName, factor, p.Name, a.Source ?? "library", p.A.Value, b.Source ?? "new source", p.B.Value, margin));
                // Only the first differing bound is reported, giving at most one line per factor.
                return;
            }
        }
    }
}
