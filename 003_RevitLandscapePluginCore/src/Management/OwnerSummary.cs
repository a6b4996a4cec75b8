/*
 * Builds the owner's end-of-season summary as one self-contained HTML page, with inline A4 print
 * styles, ready to print. A single method appends, in order, headline tiles from the season totals
 * and the latest review zone, a capped list of flags, a capped list of upcoming tasks, an optional
 * engineer note and a closing disclaimer. Tile values go through Units.Text, so they follow
 * whatever unit system and area unit are currently set there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using RevitLandscapePlugin.Core.Project;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>One page for the owner at the end of a season, in the owner's words: what
    /// came out of the farm, what it cost, what the work was, and what to look at. A
    /// printable page from a testable builder — no PDF library.</summary>
    public static class OwnerSummary
    {
        // A number without a comparison is an observation, not a verdict.
        // The summary leads with the few things worth a question; the rest is in the
        // yearly review — this is for the owner to read.
        private const int MaxFlags = 5;
        private const int MaxTasks = 6;

        /// <summary>
        /// The flags and tasks are shown in the order given. Labels go through t for translation.
        /// rtl only flips the page direction.
        /// </summary>
        public static string Html(SeasonSummary season, YearReview review,
            IEnumerable<ReviewMessage> flags, IEnumerable<WorkTask> nextTasks,
            string engineerNote, Func<string, string> t = null, bool rtl = false, string lang = "en")
        {
            // With no translator, labels are printed as written.
            t = t ?? (x => x);
            string E(string s) => WebUtility.HtmlEncode(s ?? string.Empty);
            // The value sits in a left-to-right bdi so numbers and units keep their order on
            // right-to-left pages.
            string Tile(string label, string value)
                => "<div class=\"tile\"><div class=\"v\"><bdi dir=\"ltr\">" + E(value) + "</bdi></div>"
                 + "<div class=\"l\">" + E(t(label)) + "</div></div>";

            // Only the last zone of the review feeds the tiles. A null review, or one with no
            // zones, leaves zone null, and every tile that depends on it is skipped.
            var zone = review?.Zones.LastOrDefault();
            var sb = new StringBuilder(
                "<!doctype html><html lang=\"" + E(lang) + "\" dir=\"" + (rtl ? "rtl" : "ltr") + "\"><head><meta charset=\"utf-8\"><title>"
              + E(season.Farm) + "</title><style>");
            sb.Append("@page{size:A4;margin:15mm}body{margin:0;font:14px/1.5 'Segoe UI',Tahoma,Arial,sans-serif;color:#1a1a1a}"
                    + "h1{margin:0;font-size:24px;color:#1f6b3a}h2{font-size:16px;margin:18px 0 6px;color:#1f6b3a}"
                    + ".tiles{display:grid;grid-template-columns:repeat(3,1fr);gap:8px;margin-top:12px}"
                    + ".tile{background:#eef3ef;border-radius:8px;padding:10px}.v{font-size:19px;font-weight:700}.l{color:#444;font-size:12.5px}"
                    + "li{margin:4px 0}.high{color:#b3261e;font-weight:600}.note{background:#f6f6f0;border-radius:8px;padding:10px;white-space:pre-line}.muted{color:#555;font-size:12px}");
            sb.Append("</style></head><body>");
            sb.Append("<h1>" + E(season.Farm) + ": " + E(t("the year at a glance")) + " <bdi dir=\"ltr\">" + season.Year + "</bdi></h1>");

            sb.Append("<div class=\"tiles\">");
            sb.Append(Tile("Harvest", Units.Text(season.HarvestKg, "kg", "#,0")));
            // A lifted comparison on a null zone or value is false, so the tile is left out rather
            // than shown as zero.
            if (zone?.PlanYieldKg > 0) sb.Append(Tile("Planned harvest", Units.Text(zone.PlanYieldKg, "kg", "#,0")));
            // The pattern matches only when the nullable has a value. Zero water is still shown,
            // unlike planned harvest.
            if (zone?.WaterGivenM3 is double water) sb.Append(Tile("Water given", Units.Text(water, "m³", "#,0")));
            if (zone?.WaterNeedM3 > 0) sb.Append(Tile("Water needed", Units.Text(zone?.WaterNeedM3, "m³", "#,0")));
            sb.Append(Tile("Tasks done", season.TasksDone.ToString(CultureInfo.InvariantCulture)));
            // Cost per kg is formatted directly, always with two decimals and the season's
            // currency, and is never converted by Units.
            if (season.CostPerKg is double c) sb.Append(Tile("Cost per kg", c.ToString("0.00", CultureInfo.InvariantCulture) + " " + season.Currency));
            sb.Append("</div>");

            // The whole list is materialised first so the full count is known, even though only
            // MaxFlags entries are printed.
            var shownFlags = (flags ?? Enumerable.Empty<ReviewMessage>()).ToList();
            sb.Append("<h2>" + E(t("What to look at")) + "</h2>");
            if (shownFlags.Count == 0)
                sb.Append("<p>" + E(t("Nothing stands out.")) + "</p>");
            else
            {
                sb.Append("<ul>");
                // High-severity flags get the red class. Any other severity gets an empty class
                // attribute.
                foreach (var x in shownFlags.Take(MaxFlags))
                    sb.Append("<li class=\"" + (x.Severity == "high" ? "high" : string.Empty) + "\">"
                            + "<b>" + E(t(x.Zone ?? string.Empty)) + ":</b> " + E(x.Text(t)) + "</li>");
                sb.Append("</ul>");
                // For example, 7 flags print 5 items plus this pointer to the yearly review. 5 or
                // fewer print no pointer.
                if (shownFlags.Count > MaxFlags)
                    sb.Append("<p class=\"muted\">" + E(t("More details in the yearly review.")) + "</p>");
            }

            // Unlike flags, extra tasks are dropped without a note, and an empty list drops the
            // heading too.
            var shownTasks = (nextTasks ?? Enumerable.Empty<WorkTask>()).Take(MaxTasks).ToList();
            if (shownTasks.Count > 0)
            {
                sb.Append("<h2>" + E(t("What comes next")) + "</h2><ul>");
                foreach (var task in shownTasks)
                    sb.Append("<li><bdi dir=\"ltr\">" + E(task.Due) + "</bdi>: " + E(task.Title) + "</li>");
                sb.Append("</ul>");
            }

            // The note is HTML-encoded, and its line breaks survive through the note class's
            // pre-line white-space.
            if (!string.IsNullOrWhiteSpace(engineerNote))
                sb.Append("<h2>" + E(t("From your engineer")) + "</h2><div class=\"note\">" + E(engineerNote) + "</div>");

            // The disclaimer always closes the page, whatever was shown above it.
            sb.Append("<p class=\"muted\">" + E(t("Estimates, to help you decide. A difference is a reason to check, not a diagnosis.")) + "</p>");
            sb.Append("</body></html>");
            return sb.ToString();
        }
    }
}
