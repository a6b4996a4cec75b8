/*
 * Turns the livestock input in _in.Animals into the animals part of the report. Severe housing
 * findings and poor water are added to the shared _issues list. It then builds a summary sheet
 * with key figures, a monthly head-count chart and notes. Tables follow for groups, feeding, herd
 * simulation, deaths by cause and engineer notes. The first simulation is the main plan
 * throughout, and AnimalsStatusText condenses the same figures into one sentence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RevitLandscapePlugin.Core.Livestock;

namespace RevitLandscapePlugin.Core.Reporting
{
    public sealed partial class ReportAssembler
    {
        /// <summary>
        /// Does nothing when there is no animal input or HasAnimals is false, so none of the
        /// issues, sheets or tables below are produced.
        /// </summary>
        private void BuildAnimals()
        {
            var a = _in.Animals;
            if (a == null || !a.HasAnimals) return;
            var info = ReportText.Animals;
            // The currency falls back to TND when unset and is used in every money figure and
            // column header of this method.
            string cur = a.Currency ?? "TND";
            // The first simulation is treated as the main plan and is null when there are none.
            // The deaths-by-cause part only runs when Simulations is non-empty, so plan is set
            // there.
            var plan = a.Simulations.FirstOrDefault();

            // ---- Conclusion ------------------------------------------------
            int totalHead = a.Groups.Sum(g => g.Heads);
            foreach (var g in a.Groups)
            {
                string name = g.Group.Name ?? g.Breed?.Name;
                // Only findings of severity 3 or more become issues, at priority 40. A group
                // without housing data yields no housing issue.
                foreach (var f in (g.Housing?.Findings ?? new List<LivestockFinding>()).Where(f => f.Severity >= 3))
                    _issues.Add(new Issue { Priority = 40, Plant = name, Species = g.Breed?.Name, Ids = new List<int>(), Status = "problem", Label = "Animal housing", Why = f.Text, Todo = "Enlarge the building or the yard, or keep fewer animals in it.", Mark = "#c5221f" });
                // A water level of 3 or more raises a priority-38 issue. When Climate is null the
                // lifted comparison is false, so no issue is added.
                if (g.Climate?.WaterLevel >= 3) _issues.Add(new Issue { Priority = 38, Plant = name, Species = g.Breed?.Name, Ids = new List<int>(), Status = "problem", Label = "Drinking water", Why = g.Climate.WaterText, Todo = "Give these animals better water (another source, or mixed).", Mark = "#c5221f" });
            }
            var conclusion = Sheet(info, "charts", true, "Animals at a glance");
            // Each figure shows a dash when its feeding or simulation data is missing. The margin
            // is marked as a problem only when the median (P50) is below zero.
            conclusion["stats"] = Stats(
                (a.Groups.Count.ToString(CultureInfo.InvariantCulture), null, "Groups", null),
                (Num(totalHead, "#,##0"), null, "Head", null),
                (a.Feeding != null ? Num(a.Feeding.YearCost, "#,##0") : "—", cur, "Feed in 12 months", null),
                (plan != null ? Num(plan.Margin.P50, "#,##0") : "—", cur, "Likely margin a year", plan != null && plan.Margin.P50 < 0 ? "problem" : null),
                (plan != null ? Num(plan.Deaths.P50, "#,##0") : "—", null, "Deaths a year (likely)", null),
                (a.Feeding != null ? Num(a.Feeding.ManureValue, "#,##0") : "—", cur, "Manure for the trees", null));
            // A line chart needs at least two months, so a plan with a single month gets no chart.
            if (plan != null && plan.MonthHeads != null && plan.MonthHeads.Length > 1)
            {
                // Only the first month and each January at index 3 or later get a "MMM yy" label,
                // and the rest stay blank. For a start in October, January falls at index 3 and is
                // labelled. For a start in November, January falls at index 2 and is skipped, so
                // the next label is the January at index 14.
                var lbls = Enumerable.Range(0, plan.MonthHeads.Length).Select(i => new { i, d = plan.Start.AddMonths(i) }).Select(x =>
                    x.i == 0 || (x.d.Month == 1 && x.i >= 3) ? x.d.ToString("MMM yy", CultureInfo.InvariantCulture) : string.Empty).ToList();
                var series = new List<double[]> { plan.MonthHeads }; var colors = new List<string> { "#2e7d32" };
                var keys = new List<Dictionary<string, object>> { D(("color", "#2e7d32"), ("label", plan.Scenario.Name)) };
                // The second simulation is drawn in red only when its monthly series is exactly as
                // long as the plan's, so both lines share the same month labels.
                var kept = a.Simulations.Skip(1).FirstOrDefault();
                if (kept?.MonthHeads != null && kept.MonthHeads.Length == plan.MonthHeads.Length)
                { series.Add(kept.MonthHeads); colors.Add("#c5221f"); keys.Add(D(("color", "#c5221f"), ("label", kept.Scenario.Name))); }
                conclusion["charts"] = new List<Dictionary<string, object>> { D(("title", "Head count by month (likely)"), ("unit", "head"), ("svg", SvgCharts.Lines(lbls, series, colors)), ("key", keys)) };
            }
            conclusion["noTable"] = true;

            // ---- How it was worked out + cautions ----------------------------
            var notes = new List<(string, string, string)>
            {
                ("info", "How it was worked out", "Climate: heat stress days from the site's monthly climate. Housing: space per head against the areas drawn. Feeding: the cheapest ration of the farm's feeds that meets each stage's energy, protein and appetite. Simulation: each month's births, weaning, sales, culls, diseases and losses, run many times with chance; likely = the middle result, low and high = 1 year in 10."),
                ("caution", "Not veterinary advice", "The climate, housing, feeding, disease risks and herd simulation are planning estimates for the engineer. They do not diagnose a sick animal or set medicine doses: a vet decides treatments and vaccines. Notifiable diseases (PPR, sheep pox, bluetongue, foot-and-mouth disease, lumpy skin disease, Newcastle disease) must be reported to the official veterinary services.")
            };
            // Each input warning becomes its own caution bar titled "Not complete", after the two
            // fixed notes.
            notes.AddRange(a.Warnings.Select(w => ("caution", "Not complete", w)));
            conclusion["tableNotes"] = InfoBars(notes);

            // ---- Groups, climate and housing --------------------------------
            var gc = new List<Dictionary<string, object>> { Col("Group"), Col("Breed"), Col("Head", true), Col("Climate"), Col("Drinking water"), Col("Housing"), Col("Best births") };
            var gr = a.Groups.Select(g => D(("cells", (object)new List<Dictionary<string, object>>
            {
                // The origin is looked up for a display name, with the raw origin passed as the
                // fallback. Breeds without an origin show only their name.
                Cell(g.Group.Name, false), Cell(g.Breed == null ? "-" : g.Breed.Name + (g.Breed.Origin != null ? " (" + LivestockCatalog.GetOrigin(g.Breed.Origin, g.Breed.Origin) + ")" : string.Empty), false),
                Cell(Num(g.Heads), true),
                g.Climate == null ? Cell("-", false) : g.Climate.HeatLevel >= 4 ? Badge("problem", g.Climate.HeatText) : g.Climate.HeatLevel >= 3 ? Badge("caution", g.Climate.HeatText) : Cell(g.Climate.HeatText, false),
                g.Climate == null ? Cell("-", false) : g.Climate.WaterLevel >= 4 ? Badge("problem", g.Climate.WaterText) : g.Climate.WaterLevel >= 3 ? Badge("caution", g.Climate.WaterText) : Cell(g.Climate.WaterText, false),
                g.Housing == null ? Cell("-", false) : g.Housing.Finished == 0 ? Badge("caution", "No building for this group (needs " + Num(g.Housing.Required, "0.#") + " m²)") : Badge(g.Housing.Level >= 3 ? "problem" : g.Housing.Level >= 2 ? "caution" : "ok", g.Housing.Text),
                g.Breed == null ? Cell("-", false) : Cell("‘" + g.Breed.Scenario.Name + "’ " + Num(g.Breed.Scenario.BirthRatePerFemaleYear * 100, "0") + "% a year; drink " + Num(g.Breed.Scenario.DrinkLitersPerHeadDay, "0.#") + " L a day", false)
            }))).ToList();
            TableSheets(info, gc, gr, "Groups, climate and housing", "No groups");

            // ---- Feeding ------------------------------------------------------
            if (a.Feeding != null)
            {
                var fc = new List<Dictionary<string, object>> { Col("Group"), Col("Who"), Col("Head", true), Col("Feed"), Col("A head a day", true), Col("Cost a head a day (" + cur + ")", true) };
                var fr = new List<Dictionary<string, object>>();
                foreach (var g in a.Feeding.Groups)
                {
                    // Only the first month of each feeding group is shown, which is why the table
                    // is titled "this month". Groups with no months are skipped.
                    var m = g.Months.FirstOrDefault(); if (m == null) continue;
                    foreach (var kv in m.Rations)
                    {
                        // Stages with no head count, or under half a head, are left out because
                        // they would show as 0 head.
                        double h = m.Heads.TryGetValue(kv.Key, out var hh) ? hh : 0; if (h < 0.5) continue;
                        var lines = kv.Value.Lines.OrderByDescending(l => l.KgDm).ToList();
                        // Max(1, …) keeps one row even for an empty ration, and that row shows "No
                        // feed".
                        for (int i = 0; i < Math.Max(1, lines.Count); i++)
                        {
                            var l = i < lines.Count ? lines[i] : null;
                            // Amounts under 0.1 kg are written in grams, so 0.045 kg becomes "45
                            // g".
                            string amount = l == null ? "-" : l.KgAsFed >= 0.1 ? Num(l.KgAsFed, "0.##") + " kg" : Num(l.KgAsFed * 1000, "0") + " g";
                            fr.Add(D(("cells", (object)new List<Dictionary<string, object>>
                            {
                                // Group, stage, head count and cost appear only on the first line
                                // of each ration. The following feed lines then read as one block.
                                Cell(i == 0 ? g.Group.Name ?? "-" : string.Empty, false),
                                Cell(i == 0 ? FeedStages.Label(kv.Key, g.Species) : string.Empty, false),
                                Cell(i == 0 ? Num(h, "#,##0") : string.Empty, true),
                                l == null ? Cell("No feed", false) : kv.Value.Short && i == 0 ? Badge("caution", l.Name) : Cell(l.Name, false),
                                Cell(amount, true),
                                Cell(i == 0 ? Num(kv.Value.Cost, "0.00") : string.Empty, true)
                            })));
                        }
                    }
                }
                var feedRows = TableSheets(info, fc, fr, "Feeding this month", "No ration");
                // The feed bill and manure note go onto the first sheet TableSheets returns, if it
                // returned any.
                if (feedRows.Count > 0) feedRows[0]["tableNotes"] = InfoBars(new List<(string, string, string)>
                {
                    ("info", "Feed bill", Num(a.Feeding.YearCost, "#,##0") + " " + cur + " over the next 12 months. Manure: " + Num(a.Feeding.Manure.N, "#,##0") + " kg N, " + Num(a.Feeding.Manure.P2O5, "#,##0") + " kg P₂O₅, " + Num(a.Feeding.Manure.K2O, "#,##0") + " kg K₂O a year, worth about " + Num(a.Feeding.ManureValue, "#,##0") + " " + cur + " of fertiliser.")
                });
            }

            // ---- Herd simulation ---------------------------------------------
            if (a.Simulations.Count > 0)
            {
                var sc = new List<Dictionary<string, object>> { Col("Scenario"), Col("Margin a year (" + cur + ")", true), Col("Sales a year (" + cur + ")", true), Col("Costs a year (" + cur + ")", true), Col("Deaths a year", true), Col("Head at the end", true) };
                var sr = a.Simulations.Select(s => D(("cells", (object)new List<Dictionary<string, object>>
                {
                    Cell(s.Scenario.Name + " (" + Plural(s.Scenario.Years, "year") + ")", false),
                    s.Margin.P50 < 0 ? Badge("problem", SimRangeText(s.Margin, "#,##0")) : Cell(SimRangeText(s.Margin, "#,##0"), true),
                    Cell(SimRangeText(s.Revenue, "#,##0"), true), Cell(SimRangeText(s.Costs, "#,##0"), true), Cell(SimRangeText(s.Deaths, "#,##0"), true),
                    Cell(Num(s.MonthHeads != null ? s.MonthHeads.LastOrDefault() : 0, "#,##0"), true)
                }))).ToList();
                var hr = TableSheets(info, sc, sr, "Herd simulation", "No scenario");
                if (hr.Count > 0) hr[0]["tableNotes"] = InfoBars(new List<(string, string, string)> { ("info", "Reading the ranges", "Likely value, then (low – high): 1 year in 10 is worse than the low, 1 in 10 better than the high.") });

                // Deaths by cause, first scenario.
                var dc = new List<Dictionary<string, object>> { Col("Group"), Col("Cause"), Col("Ill a year", true), Col("Deaths a year", true) };
                var dr = new List<Dictionary<string, object>>();
                // Deaths by cause come only from the first scenario, which is named in the table
                // title.
                foreach (var g in plan.Groups)
                {
                    // Disease names are looked up per species. Ids must be unique for
                    // ToDictionary, and ids not found are shown as they are.
                    var names = DiseaseLibrary.Default.For(g.Species.Id).ToDictionary(d => d.Id, d => d.Name);
                    // Causes are listed from the highest median deaths down.
                    foreach (var kv in g.DeathsByCause.OrderByDescending(kv2 => kv2.Value.P50))
                    {
                        // A cause with no matching case entry shows "-" for the number ill.
                        string cases = g.Cases.TryGetValue(kv.Key, out var cc) ? Num(cc.P50, "0.#") : "-";
                        dr.Add(D(("cells", (object)new List<Dictionary<string, object>>
                        {
                            Cell(g.Group.Name ?? "-", false), Cell(kv.Key == "other" ? "Other losses (accidents, old age, unknown)" : names.TryGetValue(kv.Key, out var nm) ? nm : kv.Key, false), Cell(cases, true), Cell(Num(kv.Value.P50, "0.#"), true)
                        })));
                    }
                }
                TableSheets(info, dc, dr, "Deaths by cause (" + plan.Scenario.Name + ")", "No deaths");
            }

            // ---- Recommendations ----------------------------------------------
            if (a.Notes.Count > 0)
            {
                var rc = new List<Dictionary<string, object>> { Col("Kind"), Col("Recommendation"), Col("Engineer"), Col("Date") };
                var rr = a.Notes.Select(n => D(("cells", (object)new List<Dictionary<string, object>>
                {
                    // Rejected notes get a caution badge, accepted ones ok, and any other status
                    // attention. The label text comes from NoteStatuses.
                    Badge(n.Status == "rejected" ? "caution" : n.Status == "accepted" ? "ok" : "attention", NoteStatuses.Label(n.Status)),
                    Cell(n.Text + (string.IsNullOrEmpty(n.Suggestion) ? string.Empty : " (on: " + n.Suggestion + ")"), false), Cell(n.Author ?? "-", false), Cell(n.Date ?? "-", false)
                }))).ToList();
                TableSheets(info, rc, rr, "Engineer's recommendations", "No recommendation");
            }
        }

        /// <summary>
        /// Reads _in.Animals without a null check, so it must only be called when animal data
        /// exists. It uses Currency as stored, without the TND fallback of BuildAnimals.
        /// </summary>
        private string AnimalsStatusText()
        {
            var a = _in.Animals;
            var sim = a.Simulations.FirstOrDefault();
            return Plural(a.Groups.Count, "group") + ", " + Num(a.Groups.Sum(g => g.Heads), "#,##0") + " head" +
                (a.Feeding != null ? "; feed " + Num(a.Feeding.YearCost, "#,##0") + " " + a.Currency + " in 12 months" : string.Empty) +
                (sim != null ? "; likely margin " + Num(sim.Margin.P50, "#,##0") + " " + a.Currency + " a year." : ".");
        }

        /// <summary>
        /// A missing value shows as an em dash, and any other value is formatted by Group.
        /// </summary>
        private string Money(double? value) { return value == null ? "—" : Group(value.Value); }
    }
}
