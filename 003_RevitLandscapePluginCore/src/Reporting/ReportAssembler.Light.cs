/*
 * Builds the light section of the report from the shadow analysis. Plants that have data are
 * sorted by label, and each one that is not suitable becomes a flag row and an entry in the shared
 * issue list. Flag rows are merged by species and verdict into a capped summary. The stats, notes
 * and flag summary are attached to exactly one sheet: the first sun or DLI map sheet, the shade
 * grid, or the first table when there are no map images. A per-plant table follows, and Clock
 * formats decimal hours as HH:mm.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Solar;

namespace RevitLandscapePlugin.Core.Reporting
{
    public sealed partial class ReportAssembler
    {
        private void BuildLight()
    {
        var s = ReportText.Light;
        var shadow = _in.Shadow;
        // Without a shadow result the section is only marked as not run, and no issues, maps or
        // tables are added.
        if (shadow == null) { NotRun(s); return; }

        // NoData results are left out of both the flags and the per-plant table. Case-insensitive
        // label order fixes which plant comes first in each group below.
        var judged = shadow.Results.Where(r => r.Issue != UnderShadedIssue.NoData)
                           .OrderBy(r => LabelOf(r.InstanceId), StringComparer.OrdinalIgnoreCase).ToList();

        var rows = new List<(int id, string verdict, string label, string why, string color, string textColor, string letter)>();
        int under = 0, over = 0, marginalCount = 0;
        foreach (var r in judged)
        {
            // A suitable plant gets no flag row and no issue. Any verdict other than overexposed
            // or undershaded falls into the marginal branch.
            var (v, l) = LightStatus(r);
            if (v == "suitable") continue;
            string color, letter, textCol, action; int rank;
            // The rank becomes Issue.Priority: 15 for under-shaded, 40 for over-exposed and 60 for
            // marginal. Colour, letter and text colour depend only on the verdict, so all rows of
            // one verdict look alike.
            if (v == "overexposed")                { over++;  color = "#e8710a"; letter = "O"; textCol = "#ffffff"; action = "Add shade (a tree, a net or a pergola), move the plant, or choose a species that tolerates more sun.";                       rank = 40; }
            else if (v == "undershaded")           { under++; color = "#c5221f"; letter = "U"; textCol = "#ffffff"; action = "Move the plant to a sunnier spot, remove or thin the crown that shades it, or choose a shade-tolerant species.";        rank = 15; }
            else                                   { marginalCount++; color = "#f2c94c"; letter = "M"; textCol = "#1f2328"; action = "Check the light figures for this plant; it meets the need on most days but not all.";                                   rank = 60; }
            // The fallback reason is built from the figures, for example "needs 6 h sun, receives
            // 3.5 h; DLI 12 of 20".
            var why = !string.IsNullOrWhiteSpace(r.VerdictReason)
                ? r.VerdictReason
                : "needs " + Num(r.RequiredSunHours, "0.#") + " h sun, receives " + Num(r.ReceivedSunHours, "0.#") + " h; DLI " +
                  Num(r.ReceivedDliMolPerM2Day, "0.#") + " of " + Num(r.RequiredDliMolPerM2Day, "0.#");
            rows.Add((r.InstanceId, v, l, why, color, textCol, letter));
            _issues.Add(new Issue { Priority = rank, Plant = LabelOf(r.InstanceId), Species = CommonName(_byId[r.InstanceId].SpeciesId),
                                     Ids = new List<int> { r.InstanceId }, Status = v, Label = l, Why = why, Todo = action, Mark = color });
        }

        var flagged = new List<Dictionary<string, object>>();
        // GroupBy keeps the order in which keys first appear, so groups follow label order. Taking
        // the flag style from the first row is enough because every row in the group shares its
        // verdict.
        foreach (var g in rows.GroupBy(i => (species: _byId[i.id].SpeciesId, verdict: i.verdict)))
        {
            var list = g.ToList();
            var first = list[0];
            var ids = list.Select(i => i.id).OrderBy(i => i).ToList();
            // A single plant keeps its own label. Several plants show the common name followed by
            // their sorted ids, compacted by CompactIds with 4 as its second argument.
            var plantLabel = list.Count == 1 ? LabelOf(first.id)
                         : CommonName(g.Key.species) + " " + CompactIds(ids, 4);
            flagged.Add(D(
                ("flag", D(("color", first.color), ("textColor", first.textColor),
                            ("letter", first.letter), ("label", first.label))),
                ("plant", plantLabel),
                ("status", first.verdict),
                ("label", first.label),
                ("reason", list.Count == 1 ? first.why : list.Count + " plants. For example " + LabelOf(first.id) + ": " + first.why)));
        }
        // A3 output lists up to 9 groups and other sizes up to 4. With 6 groups on a smaller
        // sheet, 4 are kept and the overflow line reads "+ 2 more …".
        var issueCap = _a3 ? 9 : 4;
        string? flaggedMore = null;
        if (flagged.Count > issueCap)
        {
            flaggedMore = "+ " + (flagged.Count - issueCap) + " more species and verdicts flagged. Every plant is in the per-plant table.";
            flagged = flagged.Take(issueCap).ToList();
        }

        // Under-shaded and over-exposed counts are styled as a problem only when non-zero.
        // Marginal counts and the daylight window never are.
        var stats = Stats((under.ToString(CultureInfo.InvariantCulture), null, "Under-shaded", under > 0 ? "problem" : null),
                        (over.ToString(CultureInfo.InvariantCulture), null, "Over-exposed", over > 0 ? "problem" : null),
                        (marginalCount.ToString(CultureInfo.InvariantCulture), null, "Marginal", null),
                        (Clock(shadow.SunriseHour) + "–" + Clock(shadow.SunsetHour), null, "Daylight sampled", null));

        var notes = new List<(string kind, string title, string body)>();
        notes.Add(shadow.ShadeStructureCount > 0
            ? ("info", "Shade structures counted", shadow.ShadeStructureCount + " shade structure(s) or greenhouse roof(s) filter the light on these maps (dashed outline).")
            : ("info", "No shade structures", "No shade structure or greenhouse roof is in the scene, so none is counted."));
        // The growing-season note appears only when the analysis covers more than one month.
        if (shadow.SeasonMonths != null && shadow.SeasonMonths.Count > 1)
            notes.Add(("info", "Judged over the growing season", "Each plant is judged over its growing season (" + shadow.SeasonMonths.Count +
            " months: not dormant, monthly mean at least 10 °C): its median month must meet the need, a weaker worst month is marked marginal when shade causes it. The maps show the analysed date."));
        if (flagged.Count == 0)
            notes.Add(("ok", "No plant is flagged",
                shadow.SeasonMonths != null && shadow.SeasonMonths.Count > 1
                    ? "Every plant meets its species' light need over its growing season."
                    : "Every plant meets its species' light need on the analysed date."));

        var explain = new List<string>
        {
            "Direct-sun hours count each 15 minutes of real sunshine on the ground. A leafy crown blocks most of the beam; a thin crown lets some through.",
            "Daily Light Integral (DLI) is all the light, direct and from the sky, that reaches a spot in a day, in mol/m²/day. Open ground receives the most.",
            "Flags: M = marginal, O = over-exposed (more sun than the species tolerates), U = under-shaded (not enough light). No flag = suitable."
        };

        var sun = Present("sun_june", "sun_december");
        var shade = Present("shadow_mar", "shadow_jun", "shadow_sep", "shadow_dec");
        var dli = Present("dli");
        var dliImage = Image("dli");
        // This flag makes sure the stats and notes land on a single sheet. mapSheet adds them to
        // sheet index 0 of the first MapSheets call that runs, which is sun maps if present and
        // otherwise DLI maps. That sheet also receives the flag summary, the explanations and the
        // DLI image.
        var statsPending = true;
        Func<int, List<ReportImage>, Dictionary<string, object?>> mapSheet = (index, maps) =>
        {
            var sheet = new Dictionary<string, object?> { ["maps"] = ViewMaps(maps) };
            if (index == 0 && statsPending)
            {
                statsPending = false;
                sheet["stats"] = stats; sheet["notes"] = InfoBars(notes);
                sheet["flagged"] = flagged; sheet["flaggedMore"] = flaggedMore;
                sheet["explain"] = explain; sheet["dli"] = dliImage;
            }
            return sheet;
        };
        if (sun.Count > 0) MapSheets(s, sun, "Sun and light maps", mapSheet);
        if (shade.Count > 0)
        {
            // The shade maps go on one grid sheet with a shared legend, since all four use the
            // same scale.
            var v = Sheet(s, "mapGrid", true, "Shade through the year");
            v["maps"] = shade.Select(MapDict).ToList();
            var key = shade[0];
            // The legend is taken from the first shade map. Enumerable.Reverse returns the ticks
            // in reverse order without changing key.Ticks.
            v["legend"] = D(("ramp", key.Ramp), ("unit", key.Unit), ("scaleText", key.ScaleText ?? string.Empty),
                            ("ticks", Enumerable.Reverse(key.Ticks).ToList()));
            v["explain"] = new List<string>
            {
                "The shade maps are seen from above for 21 March, 21 June, 21 September and 21 December (the " +
                "solstices and equinoxes). They show how many hours of the day each spot is in shade, on one " +
                "0 to 15 h scale so the seasons compare directly.",
                "Crowns are drawn with a flag on each plant that is marginal (M), over-exposed (O) or under-shaded " +
                "(U) on that date."
            };
            // The shade grid takes the stats and notes only when no DLI sheet follows and no sun
            // sheet has already taken them. In that case it gets no flag summary or explanations.
            if (statsPending && dli.Count == 0)
            {
                statsPending = false;
                v["stats"] = stats; v["notes"] = InfoBars(notes);
            }
        }
        if (dli.Count > 0) MapSheets(s, dli, "Sun and light maps", mapSheet);

        var allImgs = sun.Concat(shade).Concat(dli).ToList();
        var plantCols = new List<Dictionary<string, object?>>
        {
            Col("Plant"), Col("Sun (h)", true), Col("Shade (h)", true), Col("Needs (h)", true),
            Col("DLI (got / needed)", true), Col("PACL (%)", true), Col("Verdict"), Col("Status")
        };
        // Plants of one species, age and verdict share a row when rows are combined.
        var view = new ShadingView { owner = this };
        // Unlike the flags, the table covers every judged plant, including suitable ones. Rows are
        // grouped through the view's key and cell functions.
        var records = GroupedRows(judged, view.GroupKey, view.GroupCells);
        var tables = TableSheets(s, plantCols, records, "Per-plant light results", "No plants", "There are no plants to rate.");
        NoteCombined(tables);
        // When there are no map images, the stats go on the first table sheet. The notes and flag
        // summary are not shown in that case.
        if (allImgs.Count == 0 && tables.Count > 0) tables[0]["stats"] = stats;
    }

        private static string Clock(double decimalHour)
        {
            // Rounds to whole minutes first, so 6.75 gives 405 and prints "06:45". The hour wraps
            // at 24, so 23.999 gives 1440 and prints "00:00".
            int t = (int)Math.Round(decimalHour * 60);
            return (t / 60 % 24).ToString("00") + ":" + (t % 60).ToString("00");
        }
    }
}
