/*
 * Turns saved year reviews into two exports: a CSV with one row per zone per year, and a
 * self-contained HTML page for one year. The page lists the flags from Flags against the nearest
 * earlier year kept, then a plan-against-actual table per zone from Lines, then a trend table from
 * YearRows. Every shown text passes through the translator t and then HTML encoding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace RevitLandscapePlugin.Core.Management
{
    public static partial class YearReviews
    {
        /// <summary>All the reviews in one file, a zone and a year on each line.</summary>
        public static string Csv(IEnumerable<YearReview> reviews)
        {
            // Wraps every name in quotes and doubles inner quotes, so a comma or quote in a zone
            // name stays inside one field; null becomes an empty quoted field.
            string Q(string s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
            // A missing number leaves the field empty. The invariant culture keeps the decimal
            // point a dot in any locale, so it never clashes with the comma separator.
            string V(double? v) => v?.ToString(CultureInfo.InvariantCulture) ?? "";

            var rows = new StringBuilder("year,zone,trees,plan_height_m,height_m,plan_crown_m,crown_m,"
                + "water_need_m3,water_given_m3,n_need_kg,n_given_kg,plan_yield_kg,forecast_yield_kg,"
                + "harvest_kg,soil_ec,soil_ph,water_ec,leaf_n\n");

            // Rows come out by year, then in each review's zone order, where Build puts the
            // whole-farm line last.
            foreach (var r in reviews.OrderBy(x => x.Year))
                foreach (var z in r.Zones)
                    rows.Append(string.Join(",",
                        r.Year.ToString(CultureInfo.InvariantCulture), Q(z.Name),
                        z.Trees.ToString(CultureInfo.InvariantCulture),
                        V(z.PlanHeightM), V(z.MeasuredHeightM), V(z.PlanCrownM), V(z.MeasuredCrownM),
                        V(z.WaterNeedM3), V(z.WaterGivenM3), V(z.NNeedKg), V(z.NGivenKg),
                        V(z.PlanYieldKg), V(z.ForecastYieldKg), V(z.HarvestKg),
                        V(z.SoilEc), V(z.SoilPh), V(z.WaterEc), V(z.LeafN)))
                    .Append('\n');

            return rows.ToString();
        }

        /// The report for one farm and one year: the year itself, and up to five
        /// years before it for the trend.
        public static string Html(YearReview r, IEnumerable<YearReview> all, string projectName,
            Func<string, string> t = null, bool rtl = false, string lang = "en")
        {
            // Without a translator, each text is shown as written.
            t = t ?? (x => x);
            // Encoding happens after translation, so translated text cannot inject markup either.
            string E(string s) => WebUtility.HtmlEncode(s ?? "");
            // numbers are kept left to right, also in a right-to-left page
            string Num(double? v, string unit) => v == null ? "–"
                : $"<bdi dir=\"ltr\">{E(Units.Text(v, unit, "#,0.##"))}</bdi>";

            // Keeps the newest six reviews up to the report's year, then sorts them back to oldest
            // first. Example: with reviews for 2017 to 2024 and a 2024 report, the window is 2019
            // to 2024.
            var years = all.Where(x => x.Year <= r.Year).OrderByDescending(x => x.Year)
                .Take(6).OrderBy(x => x.Year).ToList();
            // The nearest earlier year in the window, not necessarily the year just before. It is
            // null when there is none, and Flags then skips the since-last-year checks.
            var before = years.LastOrDefault(x => x.Year < r.Year);

            var sb = new StringBuilder(
                $"<!doctype html><html lang=\"{E(lang)}\" dir=\"{(rtl ? "rtl" : "ltr")}\">"
                + $"<head><meta charset=\"utf-8\"><title>{E(t("Yearly review"))} {r.Year}</title>"
                + "<style>@page{size:A4;margin:16mm}body{font:13px/1.5 'Segoe UI',Tahoma,Arial,sans-serif;"
                + "color:#1a1a1a;margin:0}h1{font-size:22px;color:#1f6b3a;margin:0}"
                + "h2{font-size:15px;margin:18px 0 6px;color:#1f6b3a}"
                + "table{width:100%;border-collapse:collapse;margin-bottom:8px;page-break-inside:avoid}"
                + "th{background:#eef3ef;text-align:start;font-size:12px;padding:6px}"
                + "td{padding:6px;border-bottom:1px solid #ddd}.n{text-align:end;white-space:nowrap}"
                + "li{margin:3px 0}.high{color:#b3261e;font-weight:600}.muted{color:#555;font-size:12px}"
                + "</style></head><body>"
                + $"<h1>{E(t("Yearly review"))} <bdi dir=\"ltr\">{r.Year}</bdi></h1>"
                + $"<div class=\"muted\">{E(projectName)} · <bdi dir=\"ltr\">{E(r.SavedOn)}</bdi> · "
                + E(t(r.PlanFromBaseline ? "Compared with the saved plan" : "No plan saved: compared with today's calculation")) + "</div>");

            var flags = YearReviews.Flags(r, before);
            sb.Append("<h2>" + E(t("To check")) + "</h2>");
            if (flags.Count == 0)
                sb.Append("<p>" + E(t("Nothing stands out.")) + "</p>");
            else
            {
                sb.Append("<ul>");
                foreach (var f in flags)
                    sb.Append($"<li class=\"{(f.Severity == "high" ? "high" : "")}\"><b>{E(t(f.Zone))}:</b> {E(f.Text(t))}</li>");
                sb.Append("</ul>");
            }
            sb.Append("<p class=\"muted\">" + E(t("A difference is a reason to check, not a diagnosis.")) + "</p>");
            foreach (var n in r.Notes)
                sb.Append($"<p class=\"muted\">{(n.Zone == null ? "" : E(t(n.Zone)) + ": ")}{E(n.Text(t))}</p>");

            // A zone with no plan and no measurement gets no table at all.
            foreach (var z in r.Zones.Where(z => YearReviews.Lines(z).Count > 0))
            {
                sb.Append($"<h2>{E(t(z.Name))}</h2><table><thead><tr>"
                    + $"<th>{E(t("Measure"))}</th><th class=\"n\">{E(t("Expected"))}</th><th class=\"n\">{E(t("Actual"))}</th>"
                    + "</tr></thead><tbody>");
                foreach (var l in YearReviews.Lines(z))
                    sb.Append($"<tr><td>{E(t(l.Name))}</td><td class=\"n\">{Num(l.Plan, l.Unit)}</td><td class=\"n\">{Num(l.Actual, l.Unit)}</td></tr>");
                sb.Append("</tbody></table>");
            }

            // The trend needs at least one year besides the report's own.
            if (years.Count > 1)
            {
                sb.Append("<h2>" + E(t("Year after year")) + "</h2>");
                // The whole-farm line has a null ZoneId and still matches itself in YearRows, so
                // it gets a trend table too.
                foreach (var zone in r.Zones.Select(z => z.ZoneId))
                {
                    var rows = YearReviews.YearRows(years, zone);
                    if (rows.Count == 0) continue;
                    // The header takes the zone name from the report's year, even if earlier years
                    // named it differently.
                    sb.Append($"<table><thead><tr><th>{E(t(r.Zones.First(z => z.ZoneId == zone).Name))}</th>");
                    // One column per year in the window. Each row's values come from the same list
                    // in the same order, so cells line up, and a year without the zone shows a
                    // dash.
                    foreach (var y in years) sb.Append($"<th class=\"n\"><bdi dir=\"ltr\">{y.Year}</bdi></th>");
                    sb.Append("</tr></thead><tbody>");
                    foreach (var row in rows)
                    {
                        sb.Append($"<tr><td>{E(t(row.Name))}</td>");
                        foreach (var v in row.Actual) sb.Append($"<td class=\"n\">{Num(v, row.Unit)}</td>");
                        sb.Append("</tr>");
                    }
                    sb.Append("</tbody></table>");
                }
            }
            // Years made with different app versions may differ by the calculations alone.
            if (years.Select(y => y.AppVersion).Where(v => !string.IsNullOrEmpty(v)).Distinct().Count() > 1)
                sb.Append("<p class=\"muted\">" + E(t("These years were made with different versions of WelroVia, so small differences can come from the calculations.")) + "</p>");

            sb.Append("</body></html>");
            return sb.ToString();
        }
    }
}
