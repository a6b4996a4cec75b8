using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Collision;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Solar;
using RevitLandscapePlugin.Core.Water;

namespace RevitLandscapePlugin.Core.Reporting
{
    // Folds every check the designer runs into one ordered list of problems (each with who it affects, why, what to act on
    // and who is responsible) plus the top of the report: a summary sheet of headline facts and one verdict paragraph.
    // A problem found on several plants of one-and-the-same finding appears once, as "Species #id–#id".
    public sealed partial class ReportAssembler
    {
        private Dictionary<string, object> BuildSummary()
        {
            var s = Sheet(ReportText.Summary, "summary", first: true);
            int plants = Plants.Count();
            int species = _in.Instances.Select(i => i.SpeciesId).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            double area = _in.AreaBoundaries.Values.Sum(b => PolygonGeometry.AbsoluteArea(b));
            string peak = "—";
            if (_in.WaterYear != null && _in.WaterYear.Count > 0)
                peak = Group(_in.WaterYear.Max(w => w.SiteTotalAppliedWaterLiters));

            // "Problems" counts problems not plants: several up-lighted fruit plants are one finding, not a tile that
            // shouts six. The page count still uses distinct plants affected.
            var merged = MergeIssues(_issues);
            // The count of plants affected is capped at the plant total, so the tile never claims
            // more affected plants than the site has.
            int pages = Math.Min(plants, merged.Where(i => i.Ids != null).SelectMany(i => i.Ids).Distinct().Count());
            int problems = merged.Count(i => i.Status == "problem" || i.Status == "caution"
                                          || i.Status == "attention" || i.Status == "undershaded");
            s["stats"] = Stats(
                (plants.ToString(CultureInfo.InvariantCulture), null, "Plants", null),
                (species.ToString(CultureInfo.InvariantCulture), null, "Species", null),
                (area > 0 ? Group(area) : "—", area > 0 ? "m²" : null, "Field area", null),
                (peak, peak == "—" ? null : "L", "Peak weekly water", null),
                (problems.ToString(CultureInfo.InvariantCulture), null, "Problems", problems > 0 ? "problem" : null));

            // Two tile sets for the same content: the compact key-figures strip here on the first page, the big
            // magazine tiles below on the dedicated cover page.
            var tilesCompact = new List<Dictionary<string, object>>();
            tilesCompact.Add(D(("v", plants.ToString(CultureInfo.InvariantCulture)),
                ("l", species == 1 ? "plants · 1 species" : $"plants · {species} species")));
            tilesCompact.Add(D(("v", peak == "—" ? "—" : peak + " L"), ("l", "water in the peak week")));
            tilesCompact.Add(D(("v", problems.ToString(CultureInfo.InvariantCulture)),
                               ("l", pages > 0 ? $"problems · {pages} plants affected" : "problems"),
                               ("tone", problems > 0 ? "problem" : null)));
            var production = _in.Production?.Main;
            if (production != null && production.Plants.Count > 0)
            {
                // Kilograms become tonnes: 2,400 kg over the horizon shows as 2.4 t.
                tilesCompact.Add(D(("v", Num(production.SiteKg.Sum() / 1000.0) + " t"),
                    ("l", $"harvest over {production.Horizon} years (typical)")));
            }
            else
            {
                tilesCompact.Add(D(("v", area > 0 ? Group(area) + " m²" : "—"), ("l", "field area")));
            }
            s["tiles"] = tilesCompact;
            // The sheet is stored before it is finished. Keys added below still reach it because
            // it is the same dictionary.
            _summarySheet = s;

            // The cover page's magazine tiles: same headline facts, bigger numbers.
            _coverTiles = new List<Dictionary<string, object>>();
            _coverTiles.Add(D(("v", plants.ToString(CultureInfo.InvariantCulture)),
                ("l", species == 1 ? "plants · 1 species" : $"plants · {species} species")));
            _coverTiles.Add(D(("v", problems.ToString(CultureInfo.InvariantCulture)),
                ("l", problems == 0 ? "problems to act on" : "problems to act on · p {page}"),
                ("tone", problems > 0 ? "problem" : null)));
            // This runs only when peak is not the dash, so WaterYear is non-empty here and Max
            // cannot throw. Liters become m³: a 12,500 L peak shows as 12.5 m³.
            _coverTiles.Add(D(("v", peak == "—" ? "—" : Num(_in.WaterYear.Max(w => w.SiteTotalAppliedWaterLiters) / 1000.0) + " m³"),
                ("l", "water in the peak week")));
            _coverTiles.Add(production != null && production.Plants.Count > 0
                ? D(("v", Num(production.SiteKg.Sum() / 1000.0) + " t"), ("l", $"harvest over {production.Horizon} years"))
                : D(("v", area > 0 ? Group(area) + " m²" : "—"), ("l", "field area")));

            var statusRows = new List<Dictionary<string, object>>
            {
                CollisionStatus(),
                LightStatusRow(),
                ComputedStatus("Water", ReportText.Water.Key, _in.WaterYear != null && _in.WaterYear.Count > 0, WaterReason()),
                ComputedStatus("Irrigation", ReportText.Irrigation.Key, _in.Irrigation != null, IrrigationReason()),
                SalinityStatus(),
                NutrientStatus(),
                ToleranceStatus(),
                ComputedStatus("Maintenance", ReportText.Maintenance.Key, _in.Maintenance?.Result != null, MaintenanceReason()),
                WindStatus(),
                PollinationStatus(),
                ProductionStatus(),
            };
            if (_in.Crops != null && _in.Crops.Count > 0) // the vegetable-field year as a status line
                statusRows.Add(ComputedStatus("Crop fields", ReportText.Crops.Key, true,
                    Plural(_in.Crops.Count, "field") + ": " + Num(_in.Crops.Sum(f => f.GrossM3)) + " m³ of irrigation, "
                    + Num(_in.Crops.Sum(f => f.YieldT), "#,##0.#") + " t of harvest in the year."));
            if (_in.Animals?.HasAnimals ?? false) // animals are a herd, not plant instances, so their status line is added on its own
                statusRows.Add(ComputedStatus("Animals", ReportText.Animals.Key, true, AnimalsStatusText()));
            // A filtered report drops the status rows -- and the statusPages assignments -- of the checks the report
            // left out, so the excluded sections go unstated.
            var excludedRows = new HashSet<Dictionary<string, object>>(
                _statusPages.Where(p => _in.ExcludedSections != null && _in.ExcludedSections.Contains(p.Section)).Select(p => p.Row));
            statusRows.RemoveAll(excludedRows.Contains);
            _statusPages.RemoveAll(p => excludedRows.Contains(p.Row));
            s["status"] = statusRows;

            s["reliability"] = D(("kind", "info"), ("title", "Reliability of the results"),
                ("text", "These results are only as reliable as the data behind them: the plant data in the library and the site data entered by the designer or grower. Verified, site-specific data gives results that match conditions in the field; estimated or default values give indicative results. See the appendix for details."));
            s["reliabilityNote"] = "Results are only as good as the data: library values marked \"estimate\" and missing tests lower the confidence. See the appendix.";

            // On the two-page A2 (summary + status table) the top list is shorter to leave room for the status table
            // on this page too.
            int max = _a3 ? 6 : 4;
            int compact = _a3 ? 5 : 3;
            // Ties in priority are broken by plant name, ignoring case, so the card order stays
            // the same from run to run.
            var ordered = merged.OrderBy(i => i.Priority).ThenBy(i => i.Plant, StringComparer.OrdinalIgnoreCase).ToList();
            var issues = new List<Dictionary<string, object>>();
            // Cards at index compact or later are drawn small. On A3, cards 1–5 are full size and
            // card 6 is compact.
            foreach (var (issue, n) in ordered.Take(max).Select((issue, n) => (issue, n)))
            {
                var (heading, why) = CardText(issue);
                var row = D(
                    ("n", n + 1), ("markColor", issue.Mark),
                    ("plant", issue.Plant), ("title", heading), ("who", Who(issue)),
                    ("status", issue.Status), ("label", issue.Label), ("why", why),
                    ("todo", issue.Todo), ("page", 0), ("compact", n >= compact));
                if (issue.Findings > 1) row["findings"] = $"{issue.Findings} findings";
                // Card rows are registered after the exclusion filter has run, so that filter
                // never removes them.
                if (issue.Section != null) _statusPages.Add((row, issue.Section));
                issues.Add(row);
            }
            s["topIssues"] = issues;
            // Only the cards that did not fit are counted: 9 problems with max 4 gives "5 more".
            if (ordered.Count > max) s["moreIssues"] = ordered.Count - max;

            // The first-page verdict + the ordered problem cards (the problems were collected on the way through the sections below).
            int problemCount = ordered.Count(i => i.Status == "problem" || i.Status == "caution" || i.Status == "attention" || i.Status == "undershaded");
            // A single "problem" status makes the verdict "bad". Cautions and attentions alone
            // give "warn".
            s["verdict"] = problemCount == 0
                ? D(("kind", "ok"), ("title", "Nothing needs action before the next season."), ("detail", "Every check below is within its range; the sections give the details."))
                : D(("kind", ordered.Any(i => i.Status == "problem") ? "bad" : "warn"),
                    ("title", problemCount == 1 ? "1 thing needs action before the next season." : $"{problemCount} things need action before the next season."),
                    ("detail", "Ordered by importance. Each one says who is affected, why, and what to do."));
            return s;
        }

        // Merge findings of one "what to do" on one species into one problem; the merged problem takes the group's highest priority.
        private static List<Issue> MergeIssues(List<Issue> issues)
        {
            var merged = new List<Issue>();
            foreach (var grp in issues.Where(i => i.Ids != null && i.Species != null)
                                      .GroupBy(i => (i.Species, i.Section, i.Todo)))
            {
                // The lowest Priority value wins. OrderBy is stable, so among equal priorities the
                // earliest finding supplies the texts.
                var first = grp.OrderBy(i => i.Priority).ToList()[0];
                // The ids are sorted ascending because FormatIds and CompactIds expect ascending
                // input.
                var ids = grp.SelectMany(i => i.Ids).Distinct().OrderBy(x => x).ToList();
                // This counts distinct label and explanation pairs, so one finding repeated on ten
                // plants counts as 1.
                int labels = grp.Select(i => (i.Label, i.Why)).Distinct().Count();
                merged.Add(new Issue
                {
                    Priority = first.Priority, Species = first.Species, Ids = ids,
                    Plant = ids.Count == 1 ? first.Plant : first.Species + " " + CompactIds(ids),
                    Status = first.Status, Label = first.Label, Why = first.Why, Todo = first.Todo, Mark = first.Mark,
                    Section = first.Section, Findings = labels,
                });
            }
            // Issues with no ids or no species cannot be grouped. They pass through unchanged
            // after the merged ones, and the caller re-sorts them.
            merged.AddRange(issues.Where(i => i.Ids == null || i.Species == null));
            return merged;
        }

        // On the first page every issue names whoever it is about: a single plant's own name, or the species with
        // its count and a short list of plant numbers, plus the zone those plants are in when they all share one.
        private string Who(Issue i)
        {
            if (i.Ids == null || i.Ids.Count == 0 || i.Species == null) return i.Plant;
            var parts = new List<string> { i.Ids.Count == 1 ? i.Plant : $"{i.Species} ×{i.Ids.Count}" };
            // Only two id parts fit on the first page before the rest collapse into a count.
            if (i.Ids.Count > 1) parts.Add(CompactIds(i.Ids, maxParts: 2));
            // Ids missing from _byId are skipped. When ZoneNameOf is null every zone is null, and
            // the empty-name check below then hides the zone.
            var zones = i.Ids.Where(_byId.ContainsKey).Select(id => _in.ZoneNameOf?.Invoke(_byId[id])).Distinct().ToList();
            if (zones.Count == 1 && !string.IsNullOrEmpty(zones[0])) parts.Add(zones[0]);
            return string.Join(" · ", parts);
        }

        // Rating issues lead with the rating itself ("Problem", "Too little"), so the heading comes from the
        // explanation instead: its first clause (up to a colon, semicolon or sentence end) becomes the heading and the
        // rest the detail; when that clause is too long, the label stays the heading and the explanation the detail.
        private static (string Heading, string Detail) CardText(Issue i)
        {
            // Labels that are not ratings, or an empty explanation: the label becomes the heading
            // and the explanation the detail.
            if (!RatingWords.Contains(i.Label ?? string.Empty) || string.IsNullOrWhiteSpace(i.Why)) return (Sentence(i.Label), i.Why);
            var text = i.Why.Trim();
            // The source tag a tolerance reason ends in (" [" + source + "]") can hold a colon of its own
            // ("Climate data: <name>"), so the cut is looked for only in the text before it.
            int tag = text.EndsWith("]", StringComparison.Ordinal) ? text.LastIndexOf(" [", StringComparison.Ordinal) : -1;
            var head = tag > 0 ? text.Substring(0, tag) : text;
            int cut = head.IndexOfAny(new[] { ':', ';' });
            int dot = head.IndexOf(". ", StringComparison.Ordinal);
            // The first colon, semicolon or ". " wins. "Too shaded: move it south" gives the
            // heading "Too shaded" and the detail "Move it south".
            if (dot > 0 && (cut < 0 || dot < cut)) cut = dot;
            // With no usable cut, a text of up to 90 characters becomes the whole heading with no
            // detail. A longer text becomes the detail under the label.
            if (cut <= 0 || cut > 90) return (Sentence(text.Length > 90 ? i.Label : text), text.Length > 90 ? text : null);
            // Skipping cut + 1 drops the separator, and TrimStart removes what is left of a ". "
            // split.
            return (Sentence(text.Substring(0, cut).Trim()), Sentence(text.Substring(cut + 1).Trim().TrimStart('.', ' ')));
        }

        /// <summary>
        /// Only the first character is raised. Null and empty strings come back unchanged.
        /// </summary>
        private static string Sentence(string text) =>
            string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);

        // "#36, #37–#89, #91" from ascending ids: runs of three or more consecutive ids become a range, shorter runs
        // are listed one by one.
        public static string FormatIds(IReadOnlyList<int> sortedIds)
        {
            var parts = new List<string>();
            int a = 0;
            while (a < sortedIds.Count)
            {
                int b = a;
                while (b + 1 < sortedIds.Count && sortedIds[b + 1] == sortedIds[b] + 1) b++;
                // Three or more consecutive ids form a range: 1,2,3,5,6 becomes "#1–#3, #5, #6".
                // Empty input gives an empty string.
                if (b - a >= 2) parts.Add("#" + sortedIds[a] + "–#" + sortedIds[b]);
                else for (int i = a; i <= b; i++) parts.Add("#" + sortedIds[i]);
                a = b + 1;
            }
            return string.Join(", ", parts);
        }

        public static string CompactIds(IReadOnlyList<int> sortedIds, int maxParts = 4)
        {
            // This relies on FormatIds joining parts with ", ". Changing that separator breaks
            // this split.
            var parts0 = FormatIds(sortedIds).Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
            if (parts0.Length <= maxParts) return string.Join(", ", parts0);
            var parts = parts0.Take(maxParts).ToList();
            // A range part counts all of its ids: "#37–#89" is 53 ids, a single id is 1.
            int shown = parts.Sum(p => p.Contains("–")
                ? int.Parse(p.Split('–')[1].TrimStart('#'), CultureInfo.InvariantCulture)
                  - int.Parse(p.Split('–')[0].TrimStart('#'), CultureInfo.InvariantCulture) + 1 : 1);
            // For example, parts "#1–#3, #5, #7, #9, #11" with maxParts 4 show 6 ids, leaving "…
            // +1 more" of 7.
            return string.Join(", ", parts) + $", … +{sortedIds.Count - shown} more";
        }

        /// <summary>
        /// A status row built without this method cannot be excluded by a filtered report.
        /// </summary>
        private Dictionary<string, object> StatusRow(string name, string sectionKey, string status, string label, string reason)
        {
            // Page 0 is a placeholder. The row is registered with its section so the page can be
            // filled in and the row dropped when that section is excluded.
            var row = D(("name", name), ("status", status), ("label", label), ("reason", reason), ("page", 0));
            _statusPages.Add((row, sectionKey));
            return row;
        }

        private Dictionary<string, object> CollisionStatus()
        {
            if (_in.Collision == null) return StatusRow("Collision", ReportText.Collision.Key, "notrun", "Not run", "Run Check Plant Collision, then the full report again.");
            var hit = _in.Collision.Where(r => r.CollidesAtSelectedYear).ToList();
            // Collisions only within the horizon count as later ones. Collisions in the selected
            // year are reported as current.
            int later = _in.Collision.Count(r => !r.CollidesAtSelectedYear && r.CollidesWithinHorizon);
            if (hit.Count > 0)
            {
                int roots = hit.Count(r => r.Type == CollisionType.Root);
                return StatusRow("Collision", ReportText.Collision.Key, "problem", "Problem",
                    $"{roots} root and {hit.Count - roots} foliage collisions now" + (later > 0 ? $"; {later} more later." : "."));
            }
            if (later <= 0) return StatusRow("Collision", ReportText.Collision.Key, "ok", "OK", "No plants collide, now or later.");
            return StatusRow("Collision", ReportText.Collision.Key, "attention", "Attention",
                $"No collision now; {later} expected as the plants grow.");
        }

        private Dictionary<string, object> LightStatusRow()
        {
            if (_in.Shadow == null) return StatusRow("Light", ReportText.Light.Key, "notrun", "Not run", "Run Check Shadow Analysis, then the full report again.");
            // Area results are left out, so only plants count toward the light figures.
            var plants = _in.Shadow.Results.Where(r => !IsArea(r.InstanceId)).ToList();
            int under = plants.Count(r => LightStatus(r).Item1 == "undershaded");
            int over = plants.Count(r => LightStatus(r).Item1 == "overexposed");
            int marginal = plants.Count(r => LightStatus(r).Item1 == "marginal");
            // Any under-shaded plant makes the row a problem, even when over-exposed plants are
            // present too.
            if (under > 0) return StatusRow("Light", ReportText.Light.Key, "problem", "Problem", $"{under} under-shaded" + (over > 0 ? $", {over} over-exposed" : string.Empty) + ".");
            if (over > 0 || marginal > 0) return StatusRow("Light", ReportText.Light.Key, "attention", "Attention", $"{over} over-exposed, {marginal} marginal.");
            return StatusRow("Light", ReportText.Light.Key, "ok", "OK", "Every plant meets its light need.");
        }

        /// <summary>
        /// The caller builds the reason even when ran is false, so reason builders must cope with
        /// missing input. A row that has not run always shows the generic rerun hint.
        /// </summary>
        private Dictionary<string, object> ComputedStatus(string name, string key, bool ran, string reason) =>
            ran ? StatusRow(name, key, "ok", "Computed", reason) : StatusRow(name, key, "notrun", "Not run", "Run the analysis, then the full report again.");
    }
}
