/*
 * Runs the plant tolerance analysis over the live scene and exports the results. Run snapshots the
 * scene into a ProjectContext and, optionally, turns tree-shadow results into per-plant light
 * values. It then resolves site conditions for each planted plant whose species the library knows,
 * evaluates it with the default factor suite, and collects notes about missing data.
 * ComputeInputSignature hashes the same inputs, so IsOutdated can compare a stored run with the
 * scene as it is now. The remaining members turn a run into output: level text, coloured chips, a
 * CSV file and an HTML report that links map images by file name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Core.Tolerance;
using RevitLandscapePlugin.TestScene;

namespace RevitLandscapePlugin.Services
{
    /// <summary>
    /// Stand-alone service: builds the tolerance context from the live scene state and
    /// runs the evaluator. Used by the "Tolerance analysis" page and exports from it.
    /// </summary>
    public static class ToleranceAnalysisService
    {
        /// <summary>
        /// Zones, greenhouses and shade structures are copied into new lists, although the elements
        /// are still shared with the scene. Climate comes from ClimateService.EffectiveClimate
        /// rather than from the scene's own Climate property.
        /// </summary>
        public static ProjectContext BuildContext()
        {
            var s = SceneState.Current;
            return new ProjectContext
            {
                Zones = s.Zones.ToList(),
                Climate = ClimateService.EffectiveClimate(),
                Greenhouses = s.Greenhouses.ToList(),
                ShadeStructures = s.ShadeStructures.ToList()
            };
        }

        /// <summary>Run the full analysis. Tree shade is optional - it takes a few seconds.</summary>
        public static ToleranceRun Run(bool includeTreeShade)
        {
            var s = SceneState.Current;
            var library = s.Library;
            // The year offset is read once and used for every plant's age, the shade analysis and
            // the run record, so they all agree.
            double ageOffset = s.CurrentAnalysisYearOffset;
            var ctx = BuildContext();
            var evaluator = new ToleranceEvaluator(); // default factor suite
            // The signature is taken before any plant is evaluated. A scene edit made while the
            // run is working therefore makes IsOutdated return true afterwards.
            var run = new ToleranceRun { Factors = evaluator.Factors, RunAt = DateTime.Now, IncludedTreeShade = includeTreeShade, AnalysisYearOffset = ageOffset, InputSignature = ComputeInputSignature(), LibraryProblems = library.ValidateTolerance() };

            // Null means no shade data. Every plant then passes a null light value to the site
            // resolver.
            Dictionary<int, double>? lightByInstanceId = null;
            if (includeTreeShade)
            {
                try
                {
                    // The reference date is the 21st of the analysis month in the current calendar
                    // year. A month outside 1..12 makes the DateTime constructor throw, and the
                    // catch below turns that into a note.
                    var refDate = new DateTime(DateTime.Now.Year, s.CurrentAnalysisMonth, 21);
                    var underShaded = ShadowAnalysisService.Analyze(ageOffset, refDate, out _, out _, false);
                    // The percentage is clamped to 0..100 and stored as 1 minus its fraction. For
                    // example, 30 gives 0.7, 120 gives 0.0 and -5 gives 1.0. Only plants returned
                    // by Analyze get an entry. A repeated InstanceId makes ToDictionary throw,
                    // which also ends in the catch note.
                    lightByInstanceId = underShaded.ToDictionary(r => r.InstanceId, r => 1.0 - Math.Max(0, Math.Min(100, r.PaclPercent)) / 100.0);
                    run.Notes.Add($"Tree shade included (light engine, 21 {refDate:MMMM}).");
                }
                catch (Exception ex) { run.Notes.Add($"Tree shade could not be computed ({ex.Message}) - the light factor ignores shade from other plants."); }
            }
            else run.Notes.Add("Tree shade was not included in the light factor.");

            // The loop reads the live instance list directly; only zones and structures went
            // through the context copy.
            foreach (var inst in s.Instances)
            {
                // Plants not yet planted at the analysis year (negative age) and plants with a
                // species id unknown to the library are skipped. They produce no row, so every
                // later count covers evaluated plants only.
                if (inst.AgeAt(ageOffset) < 0 || !library.Contains(inst.SpeciesId)) continue;
                var species = library.Get(inst.SpeciesId);
                // A plant missing from the shade dictionary gets null rather than full light.
                double? light = lightByInstanceId != null && lightByInstanceId.TryGetValue(inst.Id, out var l) ? (double?)l : null;
                var site = ToleranceSiteResolver.Resolve(inst.XMeters, inst.YMeters, inst.ZoneId, ctx, light);
                // Overwrites the resolved site's SensitiveMonths with the value for this species
                // at this plant's age in the analysis year.
                site.SensitiveMonths = ThermalShock.SensitiveMonths(species, inst.AgeAt(ageOffset));
                // The evaluator receives ToleranceBootstrap.Effective(species), not the raw
                // library record.
                var result = evaluator.Evaluate(ToleranceBootstrap.Effective(species), site);
                run.Rows.Add(new ToleranceRow { InstanceId = inst.Id, Label = inst.Label, SpeciesId = species.Id, SpeciesName = species.CommonName, XMeters = inst.XMeters, YMeters = inst.YMeters, Site = site, Result = result });
            }

            // Aggregate data quality notes.
            var climate = ctx.Climate;
            // The note is added only when there is no climate at all, or when both design
            // temperatures are missing. Having either one is enough to skip it.
            if (climate == null || (!climate.DesignMinTempC.HasValue && !climate.DesignMaxTempC.HasValue))
                run.Notes.Add("No climate temperatures - the temperature factors are grey. Download or import climate data (Climate Data: Setup tab in Revit, Climate in the app).");
            // Checks the scene's own zones. One zone with a soil test is enough to suppress the
            // note.
            if (!s.Zones.Any(z => z.Soil != null))
                run.Notes.Add("No soil test entered in any zone - the soil factors are grey.");
            // Site notes are deduplicated by exact text. Notes starting with "Tree shade was not
            // included" are dropped, because Run has already added its own shade note.
            foreach (var note in run.Rows.SelectMany(r => r.Site.Notes).Distinct())
                if (!note.StartsWith("Tree shade was not included", StringComparison.Ordinal)) run.Notes.Add(note);
            return run;
        }

        /// <summary>
        /// Fingerprint of the inputs the current analysis run would use (plants, zones, soil tests, climate,
        /// structures, age) - lets the UI say "outdated" after the scene changes. Not cryptographic (FNV-1a).
        /// </summary>
        public static string ComputeInputSignature()
        {
            // Builds one long text from every input the run reads, in scene order, and hashes it.
            // The same plants listed in a different order therefore give a different signature.
            var s = SceneState.Current;
            var sb = new StringBuilder();
            // The "R" format keeps the offset's full precision, so even a tiny change to the year
            // counts.
            sb.Append(s.CurrentAnalysisYearOffset.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append('|').Append(s.CurrentAnalysisMonth).Append('|');
            // Positions and planting age are rounded to three decimals. Moving a plant by 0.0004 m
            // leaves the signature unchanged, but 0.001 m changes it.
            foreach (var inst in s.Instances) sb.Append(inst.Id).Append(',').Append(inst.SpeciesId).Append(',')
                .Append(inst.XMeters.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                .Append(inst.YMeters.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(',')
                .Append(inst.PlantedYearsAgo.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(',').Append(inst.ZoneId).Append(';');
            // Zones are serialised as JSON, including soil and water, with each boundary point
            // written as an [x, y] pair.
            sb.Append(JsonSerializer.Serialize(s.Zones.Select(z => new { z.Id, z.Name, z.Soil, z.Water, Boundary = z.Boundary?.Select(p => new[] { p.X, p.Y }) })));
            // Hashes the scene's stored Climate, the value serialised as it stands.
            sb.Append(JsonSerializer.Serialize(s.Climate));
            // Each greenhouse adds a "G" tag, its id, setpoints, transmittance, and footprint
            // points rounded to two decimals.
            foreach (var g in s.Greenhouses) sb.Append("G").Append(g.Id).Append(g.TempMinSetpointC).Append(g.TempMaxSetpointC).Append(g.Transmittance).Append(string.Join(",", g.Footprint.Select(p => $"{p.X:0.##}/{p.Y:0.##}")));
            // Each shade structure adds an "S" tag, its id, shading percent, rain cover flag and
            // rounded footprint, so removing or adding a structure changes the text.
            foreach (var sh in s.ShadeStructures) sb.Append("S").Append(sh.Id).Append(sh.ShadingPercent).Append(sh.CoveredFromRain).Append(string.Join(",", sh.Footprint.Select(p => $"{p.X:0.##}/{p.Y:0.##}")));
            unchecked
            {
                // Mixes each UTF-16 character into a 64-bit value with xor then multiply. The
                // product wraps around inside unchecked.
                ulong h = 1469598103934665603UL;
                foreach (char ch in sb.ToString()) { h = (h ^ ch) * 1099511628211UL; }
                // Uppercase hex with no leading zeros, so signatures can differ in length. Only
                // equality is ever tested.
                return h.ToString("X");
            }
        }

        /// <summary>True when the scene changed after this run finished (plants, soil tests, climate, structures or age).</summary>
        public static bool IsOutdated(ToleranceRun run) => run != null && run.InputSignature != ComputeInputSignature();

        /// <summary>Colour for a level, from the default conversion table.</summary>
        public static string ColorHex(ToleranceLevel level)
        {
            // The default conversion table is loaded on every call. Chip calls this once per cell.
            var colors = ToleranceConversions.LoadDefault().Colors;
            // The lookup key is "no_data" for NoData, otherwise the level's label in lower case.
            string key = level == ToleranceLevel.NoData ? "no_data" : ToleranceLevels.Label(level).ToLowerInvariant();
            // A level with no colour entry falls back to mid grey.
            return colors.TryGetValue(key, out var hex) ? hex : "#9E9E9E";
        }

        /// <summary>
        /// A null or empty factor key means the overall level. Any other key asks the result for
        /// that factor.
        /// </summary>
        public static ToleranceLevel LevelFor(ToleranceRow row, string factorKey) => string.IsNullOrEmpty(factorKey) ? row.Result.Overall : row.Result.LevelOf(factorKey);

        /// <summary>Comment text without the "Tolerance: ..." reason parts.</summary>
        public static string StripReason(string comments)
        {
            // Null and empty input both return an empty string.
            if (string.IsNullOrEmpty(comments)) return string.Empty;
            // Splits on " | " and drops parts that begin with "Tolerance: ". For example, "Watered
            // weekly | Tolerance: dry soil" becomes "Watered weekly". The match is ordinal and
            // case-sensitive, and only the start of each part is checked.
            var parts = comments.Split(new[] { ReasonSeparator }, StringSplitOptions.None)
                .Where(p => !p.StartsWith(ReasonMarker, StringComparison.Ordinal));
            return string.Join(ReasonSeparator, parts);
        }

        /// <summary>Map keys for the report: overall plus each factor that has
        /// any plant worse than optimal (i.e. not entirely green) - empty map items are pointless.</summary>
        public static List<string> DefaultMapKeys(ToleranceRun run)
        {
            // The empty key stands for the overall map and is always first.
            var keys = new List<string> { string.Empty };
            // A factor is kept when any row rates at Yellow or above in ToleranceLevel's numeric
            // order. With no rows, only the overall key remains.
            foreach (var factor in run.Factors)
                if (run.Rows.Any(r => r.Result.LevelOf(factor.Key) >= ToleranceLevel.Yellow)) keys.Add(factor.Key);
            return keys;
        }

        /// <summary>
        /// First throws InvalidOperationException for a key that is not in run.Factors.
        /// </summary>
        public static string MapTitle(ToleranceRun run, string factorKey)
            => string.IsNullOrEmpty(factorKey) ? "Overall" : run.Factors.First(f => f.Key == factorKey).DisplayName;

        /// <summary>Folder for one export ("<prefix>_<timestamp>" under the temp directory's RevitLandscapePlugin_ToleranceReports).</summary>
        public static string NewOutputDirectory(string prefix)
            => Path.Combine(Path.GetTempPath(), "RevitLandscapePlugin_ToleranceReports", $"{prefix}_{DateTime.Now:yyyyMMdd_HHmmss}");

        /// <summary>Writes all plant rows as CSV (one row per plant: overall verdict, levels per factor, reason). Returns the file path.</summary>
        public static string ExportCsv(ToleranceRun run, string outputDirectory)
        {
            // Creates the folder if needed. A previous CSV in the same folder is replaced.
            Directory.CreateDirectory(outputDirectory);
            string path = Path.Combine(outputDirectory, "tolerance-analysis.csv");
            var csv = new StringBuilder();
            // Fixed columns come first, then one column per factor in run.Factors order, then
            // Reason. Each row below writes in the same order, so the columns line up.
            csv.Append("Plant,Species,Zone,X (m),Y (m),Overall,Incomplete data,");
            csv.Append(string.Join(",", run.Factors.Select(f => Csv(f.DisplayName))));
            csv.AppendLine(",Reason");
            // Worst overall level first (descending enum order), with ties broken by label.
            foreach (var row in run.Rows.OrderByDescending(r => r.Result.Overall).ThenBy(r => r.Label))
            {
                csv.Append(Csv(row.Label)).Append(',')
                   .Append(Csv(row.SpeciesName)).Append(',')
                   .Append(Csv(row.Site.ZoneName)).Append(',')
                   .Append(row.XMeters.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
                   .Append(row.YMeters.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
                   .Append(Csv(LevelText(row, null))).Append(',')
                   .Append(row.Result.Incomplete ? "yes" : "no").Append(',');
                // Each factor cell uses LevelText, so uncertain levels carry the same "*" as in
                // the HTML report.
                csv.Append(string.Join(",", run.Factors.Select(f => Csv(LevelText(row, f.Key)))));
                csv.Append(',').AppendLine(Csv(row.Result.ReasonSummary()));
            }
            // UTF8Encoding(true) writes a byte-order mark at the start of the file.
            File.WriteAllText(path, csv.ToString(), new UTF8Encoding(true));
            return path;
        }

        /// <summary>
        /// Returns the level's label, with "*" added when the level rests on uncertain data. For a
        /// factor, that means its key is in UncertainFactors. For the overall level, any uncertain
        /// factor counts. A NoData level never gets the star.
        /// </summary>
        public static string LevelText(ToleranceRow row, string factorKey)
        {
            var level = LevelFor(row, factorKey);
            string text = ToleranceLevels.Label(level);
            bool uncertain = string.IsNullOrEmpty(factorKey) ? row.Result.UncertainFactors.Count > 0 && level != ToleranceLevel.NoData : row.Result.UncertainFactors.Contains(factorKey);
            return uncertain && level != ToleranceLevel.NoData ? text + "*" : text;
        }

        /// <summary>
        /// Writes a self-contained HTML report next to the map images (file name "tolerance-report.html") and
        /// returns the full path.
        /// </summary>
        public static string ExportHtmlReport(ToleranceRun run, string outputDirectory, IReadOnlyList<KeyValuePair<string, string>> mapImages)
        {
            Directory.CreateDirectory(outputDirectory);
            // The file name is fixed, so a second export into the same folder replaces the first.
            string path = Path.Combine(outputDirectory, "tolerance-report.html");
            // Fixes both the order of the summary columns and the set of levels counted. A level
            // outside this array is not counted.
            var levelOrder = new[] { ToleranceLevel.Green, ToleranceLevel.Yellow, ToleranceLevel.Orange, ToleranceLevel.Red, ToleranceLevel.NoData };
            var b = new StringBuilder();
            b.AppendLine("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Tolerance analysis</title><style>");
            b.AppendLine("body{font-family:Segoe UI,Arial,sans-serif;margin:24px;color:#222;background:#fafafa}\nh1{margin-bottom:4px}h2{margin-top:28px}.meta{color:#666;margin-bottom:16px}\ntable{border-collapse:collapse;background:#fff;margin-bottom:12px}th,td{border:1px solid #ddd;padding:5px 9px;text-align:left;vertical-align:top;font-size:13px}\nth{background:#2c3e50;color:#fff}.chip{display:inline-block;min-width:64px;padding:2px 8px;border-radius:3px;color:#fff;text-align:center;font-weight:600}\n.dark{color:#222}.note{color:#555;margin:2px 0}.maps img{max-width:720px;border:1px solid #ccc;margin:6px 12px 12px 0}\n.problem{background:#fff6f0}");
            b.AppendLine("</style></head><body>");
            b.AppendLine("<h1>Plant tolerance analysis</h1>");
            // RunAt is the start time recorded by Run, not the export time.
            b.AppendLine($"<div class=\"meta\">Generated {run.RunAt:yyyy-MM-dd HH:mm} - analysis year +{run.AnalysisYearOffset:0.#} y (Landscape Timeline). Method: each factor is rated against the species' optimal / tolerated / survival ranges (FAO suitability classes S1/S2/S3/N = Green/Yellow/Orange/Red); the overall rating is the worst evaluated factor. * = based on derived or estimated data.</div>");
            foreach (var note in run.Notes) b.AppendLine($"<div class=\"note\">{Html(note)}</div>");
            // Lists at most the first 8 library problems, then adds " ..." when there are more.
            if (run.LibraryProblems.Count > 0)
                b.AppendLine($"<div class=\"note\"><b>{run.LibraryProblems.Count} plant-library tolerance record(s) look wrong:</b> {Html(string.Join("; ", run.LibraryProblems.Take(8)))}{(run.LibraryProblems.Count > 8 ? " ..." : string.Empty)}</div>");

            b.AppendLine("<h2>Summary</h2><table><tr><th>Factor</th>");
            foreach (var level in levelOrder) b.AppendLine($"<th>{Html(ToleranceLevels.Label(level))}</th>");
            b.AppendLine("</tr>");
            // One summary row for the overall level, then one per factor in run.Factors order.
            foreach (var key in new[] { string.Empty }.Concat(run.Factors.Select(f => f.Key)))
            {
                b.Append($"<tr><td>{Html(MapTitle(run, key))}</td>");
                // Each cell counts the rows whose level for this key equals the column's level.
                foreach (var level in levelOrder) b.Append($"<td>{run.Rows.Count(r => LevelFor(r, key) == level)}</td>");
                b.AppendLine("</tr>");
            }
            b.AppendLine("</table>");

            // A null or empty image list leaves out the whole Maps section.
            if (mapImages != null && mapImages.Count > 0)
            {
                b.AppendLine("<h2>Maps</h2><div class=\"maps\">");
                // The img src is only the file name, so the images must sit in the same folder as
                // the HTML file for the page to show them.
                foreach (var kvp in mapImages)
                    b.AppendLine($"<div style=\"display:inline-block\"><div><b>{Html(MapTitle(run, kvp.Key))}</b></div><img src=\"{Html(Path.GetFileName(kvp.Value))}\" alt=\"{Html(MapTitle(run, kvp.Key))}\"/></div>");
                b.AppendLine("</div>");
            }

            b.AppendLine("<h2>Plants</h2><table><tr><th>Plant</th><th>Species</th><th>Zone</th><th>Overall</th>");
            foreach (var f in run.Factors) b.AppendLine($"<th>{Html(f.DisplayName)}</th>");
            b.AppendLine("<th>Reason</th></tr>");
            foreach (var row in run.Rows.OrderByDescending(r => r.Result.Overall).ThenBy(r => r.Label))
            {
                // Rows at Orange or above in enum order get the light-red "problem" background.
                string rowClass = (row.Result.Overall >= ToleranceLevel.Orange) ? " class=\"problem\"" : string.Empty;
                // A null factor key makes Chip show the overall level.
                b.Append($"<tr{rowClass}><td>{Html(row.Label)}</td><td>{Html(row.SpeciesName)}</td><td>{Html(row.Site.ZoneName)}</td><td>{Chip(row, null)}</td>");
                foreach (var f in run.Factors) b.Append($"<td>{Chip(row, f.Key)}</td>");
                b.AppendLine($"<td>{Html(row.Result.ReasonSummary())}</td></tr>");
            }
            b.AppendLine("</table></body></html>");
            // Like the timeline report, this writes UTF-8 with a byte-order mark.
            File.WriteAllText(path, b.ToString(), Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// Builds a coloured span for one level. Yellow gets the "dark" class, so its text is dark
        /// instead of white.
        /// </summary>
        private static string Chip(ToleranceRow row, string factorKey)
        {
            var level = LevelFor(row, factorKey);
            string darkText = level == ToleranceLevel.Yellow ? " dark" : string.Empty;
            // The background comes from ColorHex, and the label text is encoded.
            return $"<span class=\"chip{darkText}\" style=\"background:{ColorHex(level)}\">{Html(LevelText(row, factorKey))}</span>";
        }

        /// <summary>Comment marker of the per-factor reason text appended by the applier.</summary>
        internal const string ReasonMarker = "Tolerance: ";
        /// <summary>
        /// StripReason uses this separator both to split and to rejoin, so the parts that are kept
        /// stay separated the same way.
        /// </summary>
        internal const string ReasonSeparator = " | ";

        /// <summary>
        /// Quotes a CSV field only when it contains a comma, double quote, CR or LF, and doubles
        /// any inner quotes. For example, Oak "Big", 3 becomes "Oak ""Big"", 3". Null is written as
        /// an empty field.
        /// </summary>
        private static string Csv(string value)
        {
            value = value ?? string.Empty;
            return value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        /// <summary>
        /// Null becomes empty before encoding, so missing names give empty cells.
        /// </summary>
        private static string Html(string text) => WebUtility.HtmlEncode(text ?? string.Empty);
    }
}
