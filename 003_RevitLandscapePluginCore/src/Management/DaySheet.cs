/*
 * Builds one self-contained, print-ready HTML page for a given day. The page has a header with the
 * farm and date, a supervisor line, a team table with empty pen columns, a task table and a notes
 * box. Data flows from ManagementData through two filters: active workers, and open tasks due on
 * or before the day. Every label passes through T, then through E, before it is appended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace RevitLandscapePlugin.Core.Management
{
    /// <summary>
    /// The day's production sheet - for the place with no screen: the team, the supervisor, a
    /// signature per person, the tasks the day needs, blank lines at the end. A4 portrait,
    /// print-ready, and every string comes in through <paramref name="t"/>.
    /// </summary>
    public static class DaySheet
    {
        public static string Html(ManagementData data, string farm, DateTime day,
            Func<string, string> t = null, bool rtl = false, string lang = "en")
        {
            // With no translator, T returns each key unchanged, so labels print exactly as written
            // here.
            Func<string, string> T = t ?? (x => x);
            // Turns null into empty text and HTML-encodes it, so a name containing "<" or "&"
            // prints as text rather than markup.
            string E(string s) => WebUtility.HtmlEncode(s ?? string.Empty);
            string date = ManagementDates.Of(day);
            // A task whose Due cannot be parsed compares false against day and is dropped. Those
            // kept are ordered by the Due string as text.
            List<WorkTask> tasks = data.Tasks
                .Where(x => x.Status == "open" && ManagementDates.Parse(x.Due) <= day)
                .OrderBy(x => x.Due).ToList();

            var sb = new StringBuilder();
            sb.Append("<!doctype html><html lang=\"" + lang + "\" dir=\"" + (rtl ? "rtl" : "ltr") + "\"><head><meta charset=\"utf-8\">");
            sb.Append("<title>" + E(T("Day sheet")) + " " + date + "</title><style>");
            sb.Append("@page{size:A4;margin:14mm}body{font:13px/1.4 'Segoe UI',Tahoma,Arial,sans-serif;color:#111;margin:0}");
            sb.Append("h1{font-size:20px;margin:0}h2{font-size:15px;margin:18px 0 6px}");
            sb.Append(".head{display:flex;justify-content:space-between;align-items:baseline;border-bottom:2px solid #1f6b3a;padding-bottom:6px}");
            sb.Append("table{width:100%;border-collapse:collapse}th,td{border:1px solid #777;padding:7px 6px;text-align:start}");
            // break-inside:avoid stops a printed row splitting across two pages.
            sb.Append("th{background:#eef3ef;font-size:12px}tr{break-inside:avoid}.box{width:15mm}.sign{width:32mm}.tick{width:8mm}");
            // table-header-group makes the column headings repeat on every printed page of a long
            // team list.
            sb.Append(".team{color:#555;font-size:11px}thead{display:table-header-group}");
            sb.Append("</style></head><body>");
            // The bdi with dir="ltr" keeps the date reading left to right inside a right-to-left
            // page.
            sb.Append("<div class=\"head\"><h1>" + E(T("Day sheet")) + " - " + E(farm) + "</h1><b><bdi dir=\"ltr\">" + date + "</bdi></b></div>");
            sb.Append("<p>" + E(T("Supervisor")) + ": ______________________</p>");

            // The team - one line each, columns to fill in with a pen.
            sb.Append("<h2>" + E(T("The team")) + "</h2>");
            sb.Append("<table><thead><tr><th>" + E(T("Name")) + "</th><th class=\"box\">" + E(T("Present")) + "</th><th class=\"box\">"
                + E(T("Hours")) + "</th><th class=\"box\">" + E(T("Kg")) + "</th><th class=\"box\">" + E(T("Crates"))
                + "</th><th class=\"sign\">" + E(T("Signature")) + "</th></tr></thead><tbody>");
            // A null Team sorts as empty, so workers without a team come first, then teams A to Z,
            // each ordered by name.
            foreach (Worker w in data.Workers.Where(x => x.Active).OrderBy(x => x.Team ?? string.Empty).ThenBy(x => x.Name))
                sb.Append("<tr><td>" + E(w.Name)
                    + (string.IsNullOrEmpty(w.Team) ? string.Empty : " <span class=\"team\">" + E(w.Team) + "</span>") + "</td>"
                    + "<td></td><td></td><td></td><td></td><td></td></tr>");
            // Four blank rows give space to write in people who are not on the active list.
            for (int pad = 0; pad < 4; pad++)
                sb.Append("<tr><td>&nbsp;</td><td></td><td></td><td></td><td></td><td></td></tr>");
            sb.Append("</tbody></table>");

            // With no due open tasks, the whole Tasks heading and table are left out.
            if (tasks.Count > 0)
            {
                sb.Append("<h2>" + E(T("Tasks")) + "</h2><table><tbody>");
                foreach (WorkTask x in tasks)
                    sb.Append("<tr><td class=\"tick\"></td><td>" + E(x.Title)
                        + (string.IsNullOrEmpty(x.Note) ? string.Empty : " <span class=\"team\">" + E(x.Note) + "</span>")
                        + "</td><td class=\"sign\"><bdi dir=\"ltr\">" + E(x.Due) + "</bdi></td></tr>");
                sb.Append("</tbody></table>");
            }

            sb.Append("<h2>" + E(T("Notes")) + "</h2><table><tbody><tr><td style=\"height:22mm\"></td></tr></tbody></table>");
            sb.Append("</body></html>");
            return sb.ToString();
        }
    }
}
