/*
 * Turns the finished analysis runs into report content: the pollination chapter, the wind and
 * pollination status rows, one chapter per planting zone, and small formatting helpers shared by
 * other chapters. Pollination rows from the input are split into receivers and sources. Each rated
 * receiver that is not Green adds an entry to the shared `_issues` list, and the stats and notes
 * go onto the map sheets, or onto the first table sheet when there is no map picture. Each zone
 * chapter builds a second `ReportAssembler` over input scoped to the zone's plants, runs its
 * analyses and summary, copies selected summary parts, and adds that assembler's status pages to
 * this one's `_statusPages`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Irrigation;
using RevitLandscapePlugin.Core.Livestock;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Pollination;
using RevitLandscapePlugin.Core.Reporting;
using RevitLandscapePlugin.Core.Wind;

namespace RevitLandscapePlugin.Core.Reporting
{
    public sealed partial class ReportAssembler
    {
        /// <summary>
        /// One entry in the shared issue list. Pollination gives Red trees Priority 24 and other
        /// flagged trees 55, and Mark holds the hex colour of the marker. Findings starts at 1 for
        /// a single finding.
        /// </summary>
        private sealed class Issue
        {
            public int Priority;
            public string Plant, Species;
            public List<int> Ids;
            public string Status, Label, Why, Todo, Mark;
            public string Section;
            public int Findings = 1;
        }

        // -----------------------------------------------------------------
        // Pollination

        private void BuildPollination()
        {
            ReportText.SectionDef def = ReportText.Pollination;
            PollinationRun pr = _in.Pollination;
            // When pollination was not run, only the not-run sheet is made. No issues, bloom
            // calendar or table sheets are added.
            if (pr == null) { NotRun(def); return; }

            List<PollinationRow> receivers = pr.Rows
                .Where(r => r.Role == PollinationRole.Receiver || r.Role == PollinationRole.Both).ToList();
            // Only rated receivers enter the coverage percentage. For example, 5 rated with 3
            // Green gives "60" %, flagged problem because 3 < 5. With none rated the value is "—",
            // with no unit and no flag.
            List<PollinationRow> withData = receivers.Where(r => r.Class != CoverageClass.NotRated).ToList();
            int covered = withData.Count(r => r.Class == CoverageClass.Green);
            int sources = pr.Rows.Count(r => r.Role == PollinationRole.Source || r.Role == PollinationRole.Both);
            int unrated = receivers.Count(r => r.Class == CoverageClass.NotRated);

            var stats = Stats((withData.Count.ToString(CultureInfo.InvariantCulture), null, "Receiving trees", null),
                (withData.Count > 0 ? Num(100.0 * covered / withData.Count, "0") : "—", withData.Count > 0 ? "%" : null,
                    "Covered (CI 1 or more)", withData.Count > 0 && covered < withData.Count ? "problem" : null),
                (sources.ToString(CultureInfo.InvariantCulture), null, "Pollen sources", null),
                (unrated.ToString(CultureInfo.InvariantCulture), null, "Not rated", null));

            // Red becomes a problem issue ("No pollen"). Every other rated class that is not Green
            // gets the caution issue and its 0.25 to 0.5 wording.
            foreach (PollinationRow r in withData.Where(r => r.Class != CoverageClass.Green))
            {
                bool bad = r.Class == CoverageClass.Red;
                _issues.Add(new Issue
                {
                    Priority = bad ? 24 : 55,
                    Plant = LabelOf(r.Id), Species = CommonName(SpeciesOf(r.Id)), Ids = new List<int> { r.Id },
                    Status = bad ? "problem" : "caution",
                    Label = bad ? "No pollen" : "Little pollen",
                    Why = bad ? "Pollen coverage below 0.25: no compatible male or pollinizer close enough upwind during bloom."
                        : "Pollen coverage 0.25 to 0.5: the nearest males are far or downwind.",
                    Todo = "Add males or pollinizers upwind, or convert trees, with the male placement tool (Check Wind Pollination).",
                    Mark = bad ? "#c5221f" : "#e8710a"
                });
            }

            // Warnings come before notes. The no-receiver message is inserted at index 0 so it
            // leads, which matters because only the first four notes are shown.
            List<(string Class, string Bold, string Text)> notes = new List<(string, string, string)>();
            foreach (string w in pr.Warnings) notes.Add(("warn", "Warning", w));
            foreach (string n in pr.Notes) notes.Add(("info", "Note", n));
            if (withData.Count == 0)
                notes.Insert(0, ("info", "No wind-pollinated receivers", "No tree in the design is a wind-pollinated female or self-incompatible cultivar with pollination data in the library."));

            List<string> explain = new List<string>
            {
                "The coverage index (CI) is the pollen a tree receives from every compatible male or pollinizer during bloom, divided by what a tree at the species' maximum effective distance from one male receives. 1 or more is covered.",
                "Pollen falls off with distance and drifts with the bloom-period wind (daytime hours of the bloom months). Dashed outlines on the map are each source's CI = 1 plume.",
                "Hand-pollinated (date palm), insect-pollinated and self-fertile trees are listed but not rated."
            };

            // The map sheet carries the stats, the first four notes and the explanation.
            var view = new PollinationView { owner = this, stats = stats, notes = notes, explain = explain };
            // With no coverage picture no map sheets are made, and the stats and notes move onto
            // the first table sheet further down.
            List<ReportImage> imgs = Present("pollen_coverage");
            if (imgs.Count > 0)
                MapSheets(def, imgs, "Pollen coverage", view.PageModel);

            // Called after the map sheets and before the per-tree table sheets are built.
            BuildBloomCalendar();

            List<Dictionary<string, object>> columns = new List<Dictionary<string, object>>
            {
                Col("Plant", false), Col("Coverage", false), Col("CI", true),
                Col("Main source (m)", true), Col("Sources within r_max", true), Col("Note", false)
            };
            // False sorts before true, so rated trees come before unrated ones and problem classes
            // before Green. Within each, the lowest CI comes first, and a missing CI counts as 0.
            // Combined rows share species, age, role, class and note.
            List<Dictionary<string, object>> groups = GroupedRows(
                receivers.OrderBy(r => r.Class == CoverageClass.NotRated).ThenBy(r => r.Class == CoverageClass.Green)
                    .ThenBy(r => r.CoverageIndex),
                view.GroupKey, view.GroupCells);
            // Room is reserved on the first table sheet only when there is no map: 4 rows plus 3
            // per note, for at most four notes. For example, 6 notes gives 4 + 3 × 4 = 16 rows.
            List<Dictionary<string, object>> sheets = TableSheets(def, columns, groups,
                "Per-tree pollen coverage", "No trees", "There are no trees to rate.",
                firstSheetExtraRows: imgs.Count == 0 ? 4 + 3 * Math.Min(4, notes.Count) : 0);
            NoteCombined(sheets);
            // Stats and the first four notes go onto the first table sheet. Notes already put
            // there by `TableSheets` follow the info bars instead of being replaced.
            if (imgs.Count == 0 && sheets.Count > 0)
            {
                sheets[0]["tableStats"] = stats;
                List<Dictionary<string, object>> bars = InfoBars(notes.Take(4));
                if (sheets[0].TryGetValue("tableNotes", out object n0) && n0 is List<Dictionary<string, object>> more) bars.AddRange(more);
                sheets[0]["tableNotes"] = bars;
            }
        }

        /// <summary>
        /// Red outranks Orange. With 2 red and 3 orange the row is "Problem" and its text ends ", 3
        /// at risk.". With only orange trees it is "Attention". With neither, even with no rows, it
        /// is "OK".
        /// </summary>
        private Dictionary<string, object> WindStatus()
        {
            WindRiskRun w = _in.Wind;
            if (w == null) return StatusRow("Wind", ReportText.Wind.Key, "notrun", "Not run",
                "Set up the wind climate (Analyze > Wind & Pollination), then the full report again.");
            int red = w.Rows.Count(r => r.Class == WindRiskClass.Red);
            int orange = w.Rows.Count(r => r.Class == WindRiskClass.Orange);
            if (red > 0) return StatusRow("Wind", ReportText.Wind.Key, "problem", "Problem", Plural(red, "tree") + " likely damaged by the design wind" + (orange > 0 ? $", {orange} at risk." : "."));
            if (orange > 0) return StatusRow("Wind", ReportText.Wind.Key, "attention", "Attention", Plural(orange, "tree") + " at risk.");
            return StatusRow("Wind", ReportText.Wind.Key, "ok", "OK", "Every tree withstands the design wind.");
        }

        /// <summary>
        /// Unlike the issue list, Orange counts as a problem here together with Red. Yellow gives
        /// "Attention" only when there is no Red or Orange. "No data" is chosen only when there are
        /// no receivers at all, rated or not.
        /// </summary>
        private Dictionary<string, object> PollinationStatus()
        {
            PollinationRun p = _in.Pollination;
            if (p == null) return StatusRow("Pollination", ReportText.Pollination.Key, "notrun", "Not run", "Run Check Wind Pollination, then the full report again.");
            List<PollinationRow> receivers = p.Rows.Where(r => r.Role == PollinationRole.Receiver || r.Role == PollinationRole.Both).ToList();
            if (receivers.Count == 0) return StatusRow("Pollination", ReportText.Pollination.Key, "nodata", "No data", "No wind-pollinated receiving trees with library data.");
            int red = receivers.Count(r => r.Class == CoverageClass.Red || r.Class == CoverageClass.Orange);
            int yellow = receivers.Count(r => r.Class == CoverageClass.Yellow);
            if (red > 0) return StatusRow("Pollination", ReportText.Pollination.Key, "problem", "Problem", Plural(red, "tree") + " poorly covered by pollen.");
            if (yellow > 0) return StatusRow("Pollination", ReportText.Pollination.Key, "attention", "Attention", Plural(yellow, "tree") + " partly covered.");
            return StatusRow("Pollination", ReportText.Pollination.Key, "ok", "OK", "Every receiving tree is covered.");
        }

        private static readonly string[] ShortMonths = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
        private static readonly string[] ProductionColors = { "#2e7d32", "#f9a825", "#1e6fd9", "#d81b60", "#7cb342", "#8e24aa", "#00897b", "#6d4c41" };
        private static readonly string[] MonthNames = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
        private static readonly string[] SalinityColors = { "#1565c0", "#c62828", "#2e7d32", "#ef6c00", "#6a1b9a", "#00838f" };
        /// <summary>
        /// Case-insensitive, so "problem" and "Problem" match the same entry.
        /// </summary>
        private static readonly HashSet<string> RatingWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Problem", "Attention", "Caution", "Marginal", "Red", "Orange", "Yellow", "Likely short", "Watch",
            "Stressed", "Beyond survival limit", "Under-shaded", "Over-exposed"
        };

        // One chapter per zone: its plan, a legend of what grows in it, its facts and its own checks.
        private void BuildZoneChapters()
        {
            // Counts only zones that get a chapter, so the codes stay Z1, Z2, … without gaps when
            // empty zones are skipped.
            int n = 0;
            foreach (ReportZone z in _in.ZoneChapters ?? new List<ReportZone>())
            {
                // Ids not found in `_byId` are dropped and duplicates removed. A zone with nothing
                // left gets no chapter.
                List<int> ids = z.PlantIds.Where(_byId.ContainsKey).Distinct().ToList();
                if (ids.Count == 0) continue;
                n++;
                ReportText.SectionDef def = new ReportText.SectionDef("zone-" + z.Id, "Z" + n, "Zone · " + z.Name,
                    z.Name, new[] { "Plan and legend of the zone", "Zone facts: area, soil and water", "Status of every analysis and the top issues in the zone" });

                // Legend chips group plants by species id ignoring case, are sorted by common
                // name, and carry the plant count as "qty".
                List<Dictionary<string, object>> species = ids.Select(id => _byId[id]).GroupBy(i => i.SpeciesId, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => CommonName(g.Key), StringComparer.OrdinalIgnoreCase)
                    .Select(g => { Dictionary<string, object> c = Chip(g.Key); c["qty"] = g.Count(); return c; }).ToList();

                Dictionary<string, object> plan = Sheet(def, "plan", true, "Plan and legend");
                // Uses the zone's own picture when present, otherwise the whole-site plan. If
                // neither exists, the source is null.
                plan["plan"] = D(F("src", (Image("zone_plan_" + z.Id) ?? Image("plan"))?.Src));
                plan["planCaption"] = Image("zone_plan_" + z.Id) != null
                    ? "The zone's plants only, top-down, coloured by species; the zone outline is drawn when it has one."
                    : "Plan of the whole site (no zone picture).";
                // More than 8 species switches the legend to two columns.
                plan["legendColumns"] = species.Count > 8 ? 2 : 1;
                plan["species"] = species;
                plan["siteFacts"] = z.Facts.Select(f => D(new ValueTuple<string, object>("k", f.Key), new ValueTuple<string, object>("v", f.Value))).ToList();
                plan["factsTitle"] = "Zone facts";

                // The zone assembler sees only the zone's plant ids. `BuildAnalyses` must run
                // before `BuildSummary`, which reads what the analyses produced.
                ReportAssembler za = new ReportAssembler(ReportScoping.Apply(_in, ids,
                    new ReportScope { Label = "Zone " + z.Name, IsPartial = true }));
                za.BuildAnalyses();
                Dictionary<string, object> ss = za.BuildSummary();
                Dictionary<string, object> summary = Sheet(def, "summary", true, "Status and issues");
                // Only these summary parts are copied, and only those the zone summary actually
                // has.
                foreach (string k in new[] { "stats", "status", "topIssues", "moreIssues", "tiles", "verdict", "reliabilityNote" })
                    if (ss.TryGetValue(k, out object v)) summary[k] = v;
                // The zone assembler's status pages are kept by adding them to this assembler's
                // list.
                foreach (var sp in za._statusPages) _statusPages.Add(sp);
            }
        }

        // -----------------------------------------------------------------
        // Shared building blocks

        internal static string SuitabilityText(int l)
        {
            // Levels at or below 0 read "Good", 1 "Care", 2 "Housing needed", and 3 or more
            // "Difficult". `SuitabilityStatus` maps the same levels to status keys.
            if (l <= 0) return "Good";
            switch (l) { case 1: return "Care"; case 2: return "Housing needed"; default: return "Difficult"; }
        }

        internal static string SuitabilityStatus(int l)
        {
            if (l <= 0) return "ok";
            switch (l) { case 1: return "attention"; case 2: return "caution"; default: return "problem"; }
        }

        /// <summary>
        /// Shows the P50 value first, then the P10 to P90 range in brackets, all in the same number
        /// format.
        /// </summary>
        internal static string SimRangeText(SimRange r, string f = "#,##0") =>
            Num(r.P50, f) + " (" + Num(r.P10, f) + " – " + Num(r.P90, f) + ")";

        /// <summary>
        /// Any other value, null included, falls to the default and reads "Drip".
        /// </summary>
        internal static string IrrigationMethodText(string m) { switch (m) { case "none": return "Rain-fed"; case "sprinkler": return "Sprinkler"; case "furrow": return "Furrow"; default: return "Drip"; } }

        internal static string StageRanges(List<PlantIrrigation> g, Func<EmitterStage, double> f, Func<double, string> format)
        {
            // Uses the fewest stage count among the plants so every Stages[i] exists. An empty
            // list makes `Min` throw, so callers must pass at least one plant. Each stage becomes
            // one range across plants, joined by " / ".
            int n = g.Min(x => x.Stages.Count);
            return string.Join(" / ", Enumerable.Range(0, n)
                .Select(i => Range(g.Select(x => f(x.Stages[i])), format)));
        }

        /// <summary>
        /// Converts kilograms to tonnes with one decimal, so 2500 kg becomes "2.5".
        /// </summary>
        internal static string Tonnes(double kg) => Num(kg / 1000.0, "0.0");
        /// <summary>
        /// A missing year shows as "—".
        /// </summary>
        internal static string YearText(int? y) => y?.ToString(CultureInfo.InvariantCulture) ?? "—";
    }
}
