/*
 * Turns the analysis results held in _in into report content. Water, irrigation and maintenance
 * each get a one-sentence summary, and nutrients and tolerance each get a status row. The appendix
 * sheets hold methods, reliability, limits, glossary and counts of library data quality. The wind
 * section adds stats, issues, notes, optional map sheets and a per-tree table. Wind rows are kept
 * only when their id is in _byId, and those at orange or red are also added to the shared _issues
 * list. The badge helpers map risk or coverage classes to a status key and a label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Irrigation;
using RevitLandscapePlugin.Core.Maintenance;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Nutrient;
using RevitLandscapePlugin.Core.Tolerance;

namespace RevitLandscapePlugin.Core.Reporting
{
    public sealed partial class ReportAssembler
    {
        private string WaterReason()
        {
            // Without water-year data the summary is empty, so Max and Sum are only reached with
            // at least one week.
            if (_in.WaterYear == null || _in.WaterYear.Count == 0) return string.Empty;
            var t = _in.WaterYear.Select(w => w.SiteTotalAppliedWaterLiters).ToList();
            // Weekly totals 1200, 3400 and 900 L give "Peak week 3,400 L; 5,500 L over the year",
            // with digits grouped by Group.
            return "Peak week " + Group(t.Max()) + " L; " + Group(t.Sum()) + " L over the year.";
        }

        private string IrrigationReason()
        {
            var d = _in.Irrigation;
            // Dividing PeakDayLiters by 1000 reports cubic metres, so 2500 L becomes 2.5 m³.
            return d == null ? string.Empty
                : $"{d.Zones.Count} hydrozones, {d.System.ValveCount} valves; peak day {Group(d.System.PeakDayLiters / 1000.0)} m³.";
        }

        private string MaintenanceReason()
        {
            var s = _in.Maintenance?.Result;
            // The FTE figure always has two decimals and uses the invariant culture, so the
            // separator does not change with the user's locale.
            return s == null ? string.Empty
                : Group(s.MonthlyTotalHours.Sum()) + " worker-hours a year; average crew "
                  + s.FteAnnual.ToString("0.00", CultureInfo.InvariantCulture) + " FTE.";
        }

        private Dictionary<string, object> NutrientStatus()
        {
            if (_in.Nutrient == null)
                return StatusRow("Nutrients", ReportText.Nutrients.Key, "notrun", "Not run",
                    "Run Check Nutrient Analysis, then the full report again.");

            var n = _in.Nutrient.Results.Sum(r => r.NetNitrogenGramsPerWeek);
            // Counts plants, not shortages, so a plant short of both phosphorus and potassium adds
            // one; a missing mineral entry reads as not short through the null-conditional.
            var short2 = _in.Nutrient.Results.Count(r => r.Phosphorus?.Status == MineralStatus.LikelyShort
                    || r.Potassium?.Status == MineralStatus.LikelyShort || r.Iron?.Status == MineralStatus.LikelyShort);
            // Precedence is shortages, then site advisories, then OK, and net nitrogen is quoted
            // in every case.
            if (short2 > 0)
                return StatusRow("Nutrients", ReportText.Nutrients.Key, "attention", "Attention",
                    Plural(short2, "plant") + " likely short of phosphorus, potassium or iron; net nitrogen " + Group(n) + " g/week.");
            return _in.Nutrient.SiteAdvisories.Count > 0
                ? StatusRow("Nutrients", ReportText.Nutrients.Key, "attention", "Attention",
                    _in.Nutrient.SiteAdvisories.Count + " site advisory; net nitrogen " + Group(n) + " g/week.")
                : StatusRow("Nutrients", ReportText.Nutrients.Key, "ok", "Computed",
                    "Net nitrogen to apply " + Group(n) + " g/week.");
        }

        private Dictionary<string, object> ToleranceStatus()
        {
            var t = _in.Tolerance;
            if (t == null || t.Rows.Count == 0)
                return StatusRow("Tolerance", ReportText.Tolerance.Key, "notrun", "Not run",
                    "Run Check Tolerance Analysis, then the full report again.");

            // Tallies each plant's overall level once per level; green plants are not counted.
            int red = t.Rows.Count(r => r.Result.Overall == ToleranceLevel.Red);
            int orange = t.Rows.Count(r => r.Result.Overall == ToleranceLevel.Orange);
            int yellow = t.Rows.Count(r => r.Result.Overall == ToleranceLevel.Yellow);
            int noData = t.Rows.Count(r => r.Result.Overall == ToleranceLevel.NoData);
            // Red wins outright, and orange is added to the text only when present, so 2 red and 0
            // orange gives "2 plant(s) rated red."
            if (red > 0)
                return StatusRow("Tolerance", ReportText.Tolerance.Key, "problem", "Problem",
                    $"{red} plant(s) rated red" + (orange > 0 ? $", {orange} orange." : "."));
            if (orange > 0 || yellow > 0)
                return StatusRow("Tolerance", ReportText.Tolerance.Key, "attention", "Attention",
                    $"{orange} orange, {yellow} yellow.");
            // "No data" appears only when every row is NoData; a mix of green and NoData rows
            // still reads OK.
            return noData == t.Rows.Count
                ? StatusRow("Tolerance", ReportText.Tolerance.Key, "nodata", "No data", "No plant has enough data to be rated.")
                : StatusRow("Tolerance", ReportText.Tolerance.Key, "ok", "OK", "Every rated plant suits its site.");
        }

        private void BuildAppendix()
        {
            var analyses = ReportText.Analyses;
            // Method i is kept only if the analysis at the same index is on; methods past the end
            // of the analyses list are always kept.
            var m = ReportText.Methods().Where((_, i) => i >= analyses.Count || On(analyses[i])).ToList();
            bool first = true;
            // The first flag makes at least one sheet even with no methods. The first sheet takes
            // 3 methods to leave room for the reliability block, and later sheets take 6, so 10
            // methods give sheets of 3, 6 and 1.
            for (int j = 0; j < m.Count || first; first = false)
            {
                int take = first ? 3 : 6;
                var a = Sheet(ReportText.Appendix, "appendix", true, first ? "Methods and limits" : "Methods and limits · continued");
                a["methods"] = m.Skip(j).Take(take).ToList();
                a["methodsSheet"] = true;
                if (first)
                    a["reliability"] = D(
                        ("title", "Reliability of the results"),
                        ("text", "The results in this report are computed from the data available at the time of analysis: the plant data in the WelroVia library (growth, roots, water and nutrient needs, tolerances, wind and pollination properties) and the site data entered by the designer or the grower (location, climate, soil, water quality, wind and site conditions). Their accuracy depends directly on the accuracy of these inputs. Values that are estimated, taken from library defaults or not verified on site should be read as indicative. Before any decision on planting, irrigation or investment, verify the key inputs with soil and water tests, local climate records and species data from a recognised source, and have the results reviewed by a qualified professional."));
                j += take;
            }
            var b = Sheet(ReportText.Appendix, "appendix", true, "Data quality, limits and glossary");
            b["limits"] = ReportText.Limits();
            b["credits"] = ReportText.Credits();
            b["glossary"] = ReportText.Glossary().Select(g => D(("k", g.Key), ("v", g.Value))).ToList();
            // Counts data-quality values over the distinct species of placed instances, matching
            // species ids without regard to case.
            int sourced = 0, estimated = 0, absent = 0;
            if (_in.Library != null)
                foreach (var sid in _in.Instances.Select(i => i.SpeciesId).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // A species missing from the library, or one with no data-quality map, adds to
                    // none of the three counts.
                    if (!_in.Library.Contains(sid) || _in.Library.Get(sid).DataQuality == null) continue;
                    foreach (var dv in _in.Library.Get(sid).DataQuality.Values)
                    {
                        // A null value becomes empty and is counted as absent; trimming and
                        // lower-casing let " Sourced" match "sourced".
                        var d = (dv ?? string.Empty).TrimStart().ToLowerInvariant();
                        if (d.StartsWith("sourced")) sourced++;
                        else if (d.StartsWith("ai_estimated") || d.StartsWith("estimated")) estimated++;
                        else absent++;
                    }
                }
            var totalDq = sourced + estimated + absent;
            // The estimated count is flagged as a problem when it exceeds the sourced count. The
            // share is 100 × estimated / total, so 3 of 12 shows 25 %, and a dash with no unit
            // appears when there are no values.
            b["dataQuality"] = Stats(
                (sourced.ToString(CultureInfo.InvariantCulture), null, "Sourced values", null),
                (estimated.ToString(CultureInfo.InvariantCulture), null, "Estimated values", estimated > sourced ? "problem" : null),
                (totalDq > 0 ? Num(100d * estimated / totalDq, "0") : "—", totalDq > 0 ? "%" : null, "Share estimated", null));
        }

        /// <summary>
        /// Any class other than green, yellow or orange falls through to the red "Likely damage"
        /// badge.
        /// </summary>
        private static ValueTuple<string, string> WindBadge(Wind.WindRiskClass c) =>
            c == Wind.WindRiskClass.Green ? ("ok", "Safe") :
            c == Wind.WindRiskClass.Yellow ? ("marginal", "Watch") :
            c == Wind.WindRiskClass.Orange ? ("caution", "At risk") : ("problem", "Likely damage");

        private void BuildWind()
        {
            var sec = ReportText.Wind;
            var run = _in.Wind;
            if (run == null) { NotRun(sec); return; }
            // Wind rows whose id is not in _byId are dropped before counting, so stats, issues and
            // the table all use the same set.
            var rows = run.Rows.Where(r => _byId.ContainsKey(r.Id)).ToList();
            var red = rows.Count(r => r.Class == Wind.WindRiskClass.Red);
            var orange = rows.Count(r => r.Class == Wind.WindRiskClass.Orange);
            // mechanistic counts the rows whose Mode is "simple", and it drives the "Simple mode"
            // note.
            var mechanistic = rows.Count(r => r.Mode == "simple");

            var stats = Stats(
                (red.ToString(CultureInfo.InvariantCulture), null, "Likely damage", red > 0 ? "problem" : null),
                (orange.ToString(CultureInfo.InvariantCulture), null, "At risk", orange > 0 ? "problem" : null),
                (run.Climate != null ? Num(run.Climate.DesignGust, "0.#") : "—", run.Climate != null ? "m/s" : null, "Design gust", null),
                (run.Climate != null ? Wind.WindClimate.SectorName(run.Climate.DominantSector) : "—", null, "Dominant wind from", null));

            // Class >= Orange selects orange and red, which relies on Red following Orange in the
            // enum order. Red issues get priority 14 and orange 38, and the advice mentions a
            // windbreak only when the run has one.
            foreach (var r in rows.Where(r0 => r0.Class >= Wind.WindRiskClass.Orange))
            {
                bool isRed = r.Class == Wind.WindRiskClass.Red;
                _issues.Add(new Issue {
                    Priority = isRed ? 14 : 38,
                    Plant = LabelOf(r.Id), Species = CommonName(SpeciesOf(r.Id)), Ids = new List<int> { r.Id },
                    Status = isRed ? "problem" : "caution",
                    Label = isRed ? "Wind damage likely" : "Wind risk",
                    Why = isRed
                        ? "Its critical wind is below 0.9 times the site's design wind, or the wind exceeds it some hours a year."
                        : "Its critical wind is only 0.9 to 1.1 times the site's design wind.",
                    Todo = run.Windbreak != null
                        ? "Plant a windbreak on the upwind edge (see the wind section), choose a wind-firmer species, or stake and thin the crown."
                        : "Shelter it on the upwind side, choose a wind-firmer species, or stake and thin the crown.",
                    Mark = isRed ? "#c5221f" : "#e8710a" });
            }

            var notes = new List<ValueTuple<string, string, string>>();
            // Simplified climate data is shown as a warning, and full data as information.
            if (run.Climate != null) notes.Add((run.Climate.IsSimple ? "warn" : "info", "Wind data", run.Climate.Describe()));
            if (run.Windbreak != null) notes.Add(("warn", "Windbreak hint", run.Windbreak.Describe()));
            if (mechanistic > 0) notes.Add(("info", "Simple mode", Plural(mechanistic, "tree") + " use a tolerance class instead of wood mechanics (approximate)."));
            // The all-clear note needs at least one tree, so an empty run does not claim that
            // every tree is safe.
            if (rows.Count > 0 && red == 0 && orange == 0) notes.Add(("ok", "No tree at risk", "Every tree withstands the site's design wind with a margin."));

            var explain = new List<string> {
                "Colours: green safe (critical wind 1.3 times the design wind or more), yellow watch (1.1-1.3), orange at risk (0.9-1.1), red likely damage (below 0.9, or the hourly wind exceeds it).",
                "The critical wind is given as the open-ground wind at 10 m, the height weather stations measure. A sheltered tree has a higher critical wind in the sheltered directions only.",
                "Estimates for planning, not structural certification." };

            // When map layers are present, stats and notes go only on the first map page (p == 0),
            // while the colour explanation repeats on every page.
            var maps = Present("wind_risk", "wind_shelter");
            if (maps.Count > 0)
                MapSheets(sec, maps, "Wind risk and shelter",
                    (p, _) => D(("stats", p == 0 ? stats : null), ("notes", p == 0 ? InfoBars(notes) : null), ("explain", explain)));

            var hdr = new List<Dictionary<string, object>> { Col("Plant"), Col("Risk"), Col("Critical open wind (m/s)", true),
                Col("From"), Col("Shelter (%)", true), Col("x design wind", true), Col("h/yr above", true), Col("Fails by"), Col("Mode") };
            // Rows are sorted worst class first, then lowest ratio. Trees that share species, age,
            // class, mode, detail, failure mode and worst sector form one table row whose numeric
            // cells show ranges. Hours of 10 or more show no decimals, so 12.4 reads 12, while
            // 3.456 reads 3.46.
            var rowsT = GroupedRows(rows.OrderByDescending(r => (int)r.Class).ThenBy(r => r.Ratio),
                r => SpeciesOf(r.Id) + "|" + AgeText(r.Id) + "|" + r.Class + "|" + r.Mode + "|" + r.ModeDetail + "|" + r.FailureMode + "|" + r.WorstSector,
                g => { var rr = g[0]; var (st, lb) = WindBadge(rr.Class); return new List<Dictionary<string, object>> {
                    Cell(GroupName(g.Select(x => x.Id).ToList()), false), Badge(st, lb),
                    Cell(Range(g.Select(x => x.MinCws10), v => Num(v, "0.#")), true), Cell(Wind.WindClimate.SectorName(rr.WorstSector), false),
                    Cell(Range(g.Select(x => x.ShelterBySector[x.WorstSector] * 100.0), v => Num(v, "0")), true),
                    Cell(Range(g.Select(x => x.Ratio), v => Num(v, "0.00")), true),
                    Cell(Range(g.Select(x => x.HoursPerYear), v => Num(v, v >= 10 ? "0" : "0.##")), true),
                    Cell(rr.FailureMode, false), Cell(rr.Mode == "simple" ? "simple (" + rr.ModeDetail + ")" : rr.Mode, false) }; });
            // Without maps the call passes 4 + 3 per note (2 notes give 10), because stats and
            // notes are then placed on the first table sheet.
            var b = TableSheets(sec, hdr, rowsT, "Per-tree wind risk", "No trees", "There are no trees to rate.",
                null, maps.Count == 0 ? 4 + 3 * notes.Count : 0);
            NoteCombined(b);
            // Without maps, the wind notes come first on the first table sheet, followed by any
            // tableNotes already there.
            if (maps.Count == 0 && b.Count > 0)
            {
                b[0]["tableStats"] = stats;
                var notesc = InfoBars(notes);
                if (b[0].TryGetValue("tableNotes", out var o) && o is List<Dictionary<string, object>> e) notesc.AddRange(e);
                b[0]["tableNotes"] = notesc;
            }
        }

        private static ValueTuple<string, string> CoverageBadge(Pollination.PollinationRow r)
        {
            // The source role is checked before the coverage class, so a pollen source gets the
            // "Pollen source" badge whatever its class.
            if (r.Role == Pollination.PollinationRole.Source) return ("attention", "Pollen source");
            return r.Class == Pollination.CoverageClass.Green ? ("ok", "Covered") :
                   r.Class == Pollination.CoverageClass.Yellow ? ("marginal", "Partly covered") :
                   r.Class == Pollination.CoverageClass.Orange ? ("caution", "Poorly covered") :
                   r.Class == Pollination.CoverageClass.Red ? ("problem", "Not covered") : ("nodata", "Not rated");
        }
    }
}
