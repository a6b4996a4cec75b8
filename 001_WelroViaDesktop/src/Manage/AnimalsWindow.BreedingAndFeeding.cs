/*
 * Renders the breeding and feeding tabs of the animals window from the shared `_data`, `_lib` and
 * `_state`. The breeding tab summarises each group's plan with climate advice, then lists a
 * 12‑month calendar from `LivestockBreeding.Schedule`, matching each step to an existing work task
 * by its source key. Plan edits go through a `ManageForm` that shows different fields for poultry
 * and for other breeds. The feeding tab computes a farm feeding plan, stores its snapshot with the
 * project, and draws stage rations per group, a monthly feed grid, supplies and manure value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelroVia.Desktop.Shell;
using RevitLandscapePlugin.Core.Livestock;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Manage;

public sealed partial class AnimalsWindow : CzDialogWindow
{
    /// <summary>
    /// Shows one summary row and one engineer box per group, then the calendar. Groups whose breed
    /// `_lib.Breed` cannot find (`Item1` null) are skipped.
    /// </summary>
    void RenderBreeding(StackPanel body)
    {
        body.Children.Add(Toolbar(
            "The engineer sets each group's plan; the calendar follows from it and from what is recorded for each tagged animal (mated, checked, born). Its steps become tasks on the workers' phones.",
            Small("Make the tasks of the next 45 days", () => MakeTasks(), true)));
        // With no groups the calendar is not drawn at all.
        if (_data.Groups.Count == 0) { body.Children.Add(Empty("Add a group first (Groups and animals).")); return; }
        foreach (LivestockGroup g in _data.Groups) {
            var bb = _lib.Breed(g.BreedId);
            if (bb.Item1 == null) continue;
            LivestockClimateResult clim = LivestockClimate.Assess(_state.Project, g.BreedId, _lib);
            // A group without a plan is summarised against a fresh default plan that is not
            // stored. `EditPlan`, by contrast, assigns one.
            BreedingPlan plan = g.Plan ?? new BreedingPlan();
            string how;
            string days = plan.Yearly ? ", each year." : ".";
            // The poultry test comes first, so `Method` is ignored for poultry. For other breeds
            // "none" wins over a missing start date. For example, method "ai", a start set,
            // `MatingDays` null and a breed default of 45 gives "Inseminations from <start> for 45
            // days.".
            if (bb.Item1.IsPoultry) how = plan.MatingStart == null ? "No hatch planned."
                : "Eggs set from " + plan.MatingStart + ", " + Math.Max(1, plan.Batches) + " hatch(es) every " + plan.BatchEveryDays + " days" + days;
            else if (plan.Method == "none") how = "No breeding.";
            else if (plan.MatingStart == null) how = g.Individual ? "No group plan: the calendar follows each animal's records." : "No plan yet.";
            else how = (plan.Method == "ai" ? "Inseminations from " : bb.Item1.ClassName("male") + " in from ") + plan.MatingStart
                + " for " + (plan.MatingDays ?? bb.Item1.Reproduction.MatingDays) + " days" + days;
            // Null when the climate gives no best months, so the `Where(x => x != null)` filters
            // below drop it.
            string climText = clim.BestBirthMonths.Count == 0 ? null
                : bb.Item1.IsPoultry
                    ? "Climate: hatches best in " + LivestockClimate.Months(clim.BestBirthMonths) + "."
                    : "Climate: births best in " + LivestockClimate.Months(clim.BestBirthMonths) + ", so mating in " + LivestockClimate.Months(clim.BestMatingMonths) + ".";
            body.Children.Add(Row(g.Name ?? BreedLabel(g.BreedId),
                string.Join(" · ", new[] { how, climText }.Where(x => x != null)),
                new UIElement[] { Small("Plan", () => EditPlan(g), false) }, () => EditPlan(g)));
            // Same two texts as the row, but with the climate text first; the box is keyed per
            // group with a "breeding:" prefix.
            body.Children.Add(EngineerBox("breeding:" + g.Id, new[] { climText, how }.Where(x => x != null)));
        }
        // The window starts 30 days back, so recent steps still missing their task stay visible.
        var items = LivestockBreeding.Schedule(_data, DateTime.Today.AddDays(-30), DateTime.Today.AddDays(365), _lib);
        body.Children.Add(Heading("Calendar, next 12 months", "From 30 days ago. Grey steps are information (births, hatches), the others become tasks."));
        if (items.Count == 0) body.Children.Add(Empty("Nothing planned: set a plan, or record matings for the tagged animals."));
        // Without management data every item is treated as having no linked task.
        var tasks = _state.Project.Management?.Tasks ?? new List<WorkTask>();
        // Items are bucketed by the first day of their month; months appear in the order their
        // first item comes from `Schedule`.
        foreach (var month in items.GroupBy(i => new DateTime(i.Start.Year, i.Start.Month, 1)))
        {
            body.Children.Add(ShellUi.Text(LivestockClimate.MonthWord(month.Key.Month) + " " + month.Key.Year, 13, FontWeights.SemiBold, "CZ.Brush.InkMuted"));
            foreach (BreedingItem i in month) {
                var linked = new List<UIElement>();
                WorkTask t = tasks.FirstOrDefault(tt => tt.SourceKey == i.Key);
                // A linked task shows "done" or "task sent". An unlinked information step shows
                // "info". An unlinked task step gets no chip.
                if (t != null) linked.Add(ShellUi.Chip(t.Status == "done" ? "done" : "task sent", t.Status == "done" ? "ok" : "water"));
                else if (!i.Task) linked.Add(ShellUi.Chip("info", "neutral"));
                // The end date is shown only when it falls on a different day. The flag 2 marks a
                // past task step whose task is not done, including when no task exists, since
                // `t?.Status` is then null.
                body.Children.Add(Row(i.Title, ManagementDates.Of(i.Start) + (i.End.HasValue && i.End.Value.Date != i.Start.Date ? " · until " + ManagementDates.Of(i.End.Value) : string.Empty),
                    linked, null, i.Start < DateTime.Today && i.Task && t?.Status != "done" ? 2 : 0));
            }
        }
    }

    void EditPlan(LivestockGroup g)
    {
        var bb = _lib.Breed(g.BreedId);
        if (bb.Item1 == null) return;
        // The new plan is attached before the dialog opens, so even a cancelled edit leaves
        // `g.Plan` non-null.
        BreedingPlan p = g.Plan ?? (g.Plan = new BreedingPlan());
        LivestockClimateResult clim = LivestockClimate.Assess(_state.Project, g.BreedId, _lib);
        var f = new ManageForm(this, "Breeding plan: " + (g.Name ?? bb.Item1.Name),
            clim.BestBirthMonths.Count == 0 ? "Set when the males go in (or the inseminations start) and for how long."
                : bb.Item1.IsPoultry ? "The climate suggests hatches in " + LivestockClimate.Months(clim.BestBirthMonths) + "."
                : "The climate suggests births in " + LivestockClimate.Months(clim.BestBirthMonths) + ": mating in " + LivestockClimate.Months(clim.BestMatingMonths) + " (gestation " + bb.Item1.Reproduction.GestationDays + " days).",
            "Save");
        // Defaults for fields the poultry form does not show. Poultry plans therefore always save
        // `Method` "natural" and `MatingDays` null.
        Func<string> method = () => "natural";
        Func<double?> mDays = () => null, hatches = () => null, every = () => null, eggs = () => null;
        if (!bb.Item1.IsPoultry) {
            method = f.Choice("Method", new[] {
                ("natural", "Males with the females"), ("ai", "Artificial insemination"), ("none", "No breeding")
            }, p.Method ?? "natural");
            var start = f.Date(bb.Item1.ClassName("male") + " in (or first insemination)", p.MatingStart, true);
            // `Math.Max(1, …)` keeps a zero cycle length from being a divisor. For example, 42
            // mating days with a 21‑day cycle reads "2 heat cycles".
            mDays = f.Number("For how many days", p.MatingDays ?? bb.Item1.Reproduction.MatingDays, "days",
            help: "usual " + bb.Item1.Reproduction.MatingDays + " days"
                    + ": " + (bb.Item1.Reproduction.MatingDays / Math.Max(1, bb.Item1.Reproduction.CycleDays)) + " heat cycles");
            var yearly = f.Check("Repeat", "Again every year on the same day", p.Yearly);
            // Cancelling returns before any field is written.
            if (!f.ShowDialog().GetValueOrDefault()) return;
            p.MatingStart = start(); p.Yearly = yearly();
        }
        else {
            var start = f.Date("Eggs set on", p.MatingStart, true);
            hatches = f.Number("Hatches", p.Batches);
            every = f.Number("Days between hatches", p.BatchEveryDays, "days");
            eggs = f.Number("Eggs per hatch", p.EggsPerBatch, "eggs", help: "a broody hen sits on 10-14 eggs");
            var yearly2 = f.Check("Repeat", "Again every year", p.Yearly);
            if (!f.ShowDialog().GetValueOrDefault()) return;
            p.MatingStart = start(); p.Yearly = yearly2();
        }
        // Mating days are rounded to whole days, so 44.6 becomes 45; an empty field stores null.
        p.Method = method(); p.MatingDays = mDays() is double md ? (int)Math.Round(md) : (int?)null;
        // Poultry values are rounded and clamped. An empty hatch count becomes 1 and an empty
        // interval becomes 30 days. An interval of 0.4 rounds to 0 and is raised to 1. Egg counts
        // never go below 0.
        if (bb.Item1.IsPoultry) { p.Batches = (int)Math.Max(1, Math.Round(hatches() ?? 1)); p.BatchEveryDays = (int)Math.Max(1, Math.Round(every() ?? 30)); p.EggsPerBatch = (int)Math.Max(0, Math.Round(eggs() ?? 0)); }
        Changed();
    }

    void MakeTasks()
    {
        // Creates the management container when missing, so `AddTasks` always has somewhere to put
        // tasks.
        ManagementData m = _state.Project.Management ?? (_state.Project.Management = new ManagementData());
        // Returns how many tasks were added for the 45 days starting today; zero is reported as
        // the period already being covered.
        int added = LivestockBreeding.AddTasks(_data, m, DateTime.Today, 45, _lib, T);
        CzToast.Show(added == 0 ? "No new task: the next 45 days are already in the tasks." : $"{added} task(s) added. They reach the phones at the next Sync with phones.", added == 0 ? CzToastKind.Info : CzToastKind.Done);
        // When nothing was added, only `Render` runs, to redraw the view.
        if (added > 0) Changed(); else Render();
    }

    // ---------------------------------------------------------------- Feeding

    private string Currency => _state.Project.Management?.Settings.Currency ?? "TND";

    /// <summary>
    /// Saves the farm's feed plan snapshot with the project when it differs from the one
    /// already saved.
    /// </summary>
    internal static void RefreshFeedPlan(AppState state)
    {
        // Does nothing when the project has no livestock data or no groups.
        LivestockData ld = state.Project.Livestock;
        if (ld == null || ld.Groups.Count == 0) return;
        try {
            // The JSON comparison keeps `Dirty` unset when the new snapshot equals the saved one;
            // a missing saved plan compares as an empty list. Any exception leaves both the saved
            // plan and `Dirty` as they were.
            var plan = LivestockFeeding.Snapshot(LivestockFeeding.Plan(state.Project, DateTime.Today), 2);
            if (JsonSerializer.Serialize(plan) == JsonSerializer.Serialize(ld.FeedPlan ?? new List<FeedPlanEntry>())) return;
            ld.FeedPlan = plan;
            state.Dirty = true;
        } catch (Exception) { }
    }

    /// <summary>
    /// Chooses the precision by size: 1234.4 gives "1,234 kg", 2.34 gives "2.3 kg", 0.456 gives
    /// "0.46 kg" and 0.05 gives "50 g". Zero and negative amounts fall into the grams branch.
    /// </summary>
    static string Kg(double kg) => kg >= 10 ? kg.ToString("#,0", CultureInfo.InvariantCulture) + " kg"
                                   : kg >= 1 ? kg.ToString("0.#", CultureInfo.InvariantCulture) + " kg"
                                   : kg >= 0.1 ? kg.ToString("0.##", CultureInfo.InvariantCulture) + " kg" : (kg * 1000).ToString("0", CultureInfo.InvariantCulture) + " g";

    /// <summary>
    /// Lines are ordered by dry‑matter kg, largest first, but each is shown with its as‑fed weight;
    /// names go through `T`.
    /// </summary>
    private string RationText(Ration r) => string.Join(" · ", r.Lines.OrderByDescending(l => l.KgDm).Select(l => T(l.Name) + ": " + AnimalsWindow.Kg(l.KgAsFed)));

    void RenderFeeding(StackPanel body) {
        body.Children.Add(Toolbar(
            "What each group eats, by stage, from the farm's feeds and prices: the cheapest ration that meets the need (energy, protein, appetite, enough roughage), or the engineer's own. The farm's pasture, stubble and olive pruning come first. Click a ration to change it.",
            Small("Feeds and prices", () => EditFeeds(), true)));
        if (_data.Groups.Count == 0) { body.Children.Add(Empty("Add a group first (Groups and animals).")); return; }
        FarmFeeding plan = LivestockFeeding.Plan(_state.Project, DateTime.Today, _lib);
        // Runs on every render, so the saved snapshot follows the plan being shown.
        AnimalsWindow.RefreshFeedPlan(_state);
        string cur = Currency;
        // At most 8 farm warnings are listed, each drawn with flag 2.
        foreach (string w in plan.Warnings.Take(8)) body.Children.Add(Row(w, null, null, null, 2));
        foreach (GroupFeeding gf in plan.Groups)
        {
            LivestockGroup g = gf.Group;
            // The milk cost part appears only for groups where a cost per litre was computed.
            string milk = gf.CostPerLMilk is double cpm ? $" · {cpm:0.00} {cur} of feed per litre of milk" : string.Empty;
            body.Children.Add(Heading(g.Name ?? BreedLabel(g.BreedId), $"Feed over 12 months: {gf.YearCost:#,0} {cur}" + " · " + $"{gf.CostPerHeadYear:#,0} {cur} a head" + milk));
            // Only the first month's rations and head counts are shown per group.
            FeedMonth month1 = gf.Months[0];
            var soErks = new List<string>();
            // Stages follow their position in `StageOrder`; a stage not in it gets index -1 and
            // sorts first.
            foreach (var kv in month1.Rations.OrderBy(kv => Array.IndexOf(StageOrder, kv.Key)))
            {
                Ration ration = kv.Value;
                // A stage missing from `Heads` shows 0 head.
                double heads = month1.Heads.TryGetValue(kv.Key, out double h) ? h : 0;
                string label = FeedStages.Label(kv.Key, gf.Species);
                string text = RationText(ration);
                // Collects "stage: ration" lines for the group's engineer box.
                soErks.Add(T(label) + ": " + text);
                var chips = new List<UIElement>();
                if (ration.Engineer) chips.Add(ShellUi.Chip("engineer's ration", "water"));
                // Energy and protein chips appear only when the need has no creep feed. Below 95%
                // they warn, so 0.93 shows "energy 93%" as a warning.
                if (ration.Need.CreepKg <= 0) { chips.Add(ShellUi.Chip($"energy {ration.EnergyMet:0%}", ration.EnergyMet < 0.95 ? "warn" : "ok")); chips.Add(ShellUi.Chip($"protein {ration.ProteinMet:0%}", ration.ProteinMet < 0.95 ? "warn" : "ok")); }
                chips.Add(ShellUi.Chip($"{ration.Cost:0.00} {cur} a head a day", "neutral"));
                // An empty ration reads "No feed"; any ration warnings are appended.
                string text2 = string.Join(" · ", new[] { text.Length > 0 ? text : "No feed", ration.Warnings.Count > 0 ? string.Join(" · ", ration.Warnings) : null }.Where(x => x != null));
                // The row is flagged when the ration is short or carries warnings.
                body.Children.Add(Row($"{label} · {heads:0} head", text2, chips, () => EditRation(g, kv.Key, ration, gf.Species), ration.Short || ration.Warnings.Count > 0 ? 2 : 0));
            }
            if (month1.Rations.Count == 0) body.Children.Add(Empty("No animal counted this month."));
            body.Children.Add(EngineerBox("feeding:" + g.Id, soErks));
        }
        body.Children.Add(Heading("Feed for the whole farm, next 12 months", "kg as fed a month; the farm's own feeds (pasture, stubble, olive pruning) cost nothing."));
        // The grid is also the source of the column totals below it.
        var mix = CalendarGrid(plan, cur);
        body.Children.Add(mix);
        foreach (FarmSupply s in plan.Supply)
        {
            FeedItem fd = FeedLibrary.Default.Feed(s.FeedId);
            // Supply sums are in kg and are divided by 1000 to show tonnes.
            string line = $"{T(fd?.Name ?? s.FeedId)}: {s.OfferKgDm.Sum() / 1000:0.#} t of dry matter on offer, {s.UsedKgDm.Sum() / 1000:0.#} t eaten over 12 months";
            body.Children.Add(Row(line, null, null, null, 0));
        }
        // The manure row is shown only when its fertiliser value is positive.
        if (plan.ManureValue > 0) body.Children.Add(Row($"Manure collected: {plan.Manure.N:0} kg nitrogen, {plan.Manure.P2O5:0} kg phosphate, {plan.Manure.K2O:0} kg potash a year", $"Worth about {plan.ManureValue:#,0} {cur} of fertiliser for the trees and crops.", null, null, 0));
        body.Children.Add(ShellUi.Text("Feeding standards and feed values are planning estimates (confidence M or L) for a nutritionist to review; add a mineral and salt lick for every group.", 12, null, "CZ.Brush.InkMuted", true));
    }

    UIElement CalendarGrid(FarmFeeding plan, string cur) {
        // Sums each feed's kg across all months to rank the columns.
        var totals = new Dictionary<string, double>();
        foreach (var monthKg in plan.MonthKg)
            foreach (var kv in monthKg)
                totals[kv.Key] = (totals.TryGetValue(kv.Key, out double sum) ? sum : 0) + kv.Value;
        // Keeps up to 7 feeds totalling more than 1 kg, largest first; smaller feeds get no
        // column.
        var top = totals.Where(kv => kv.Value > 1).OrderByDescending(kv => kv.Value).Select(kv => kv.Key).Take(7).ToList();
        var grid = new Grid {
            Margin = new Thickness(0, 0, 0, 10)
        };
        // A fixed 90‑pixel month column, one star column per kept feed, and a final cost column.
        for (int c = 0; c < top.Count + 2; c++) 
            grid.ColumnDefinitions.Add(new ColumnDefinition { 
                Width = c == 0 ? new GridLength(90) : new GridLength(1, GridUnitType.Star) 
            });
        grid.RowDefinitions.Add(new RowDefinition { 
            Height = GridLength.Auto 
        });
        Cell(0, 0, "Month", true);
        for (int c = 0; c < top.Count; c++) Cell(0, c + 1, T(FeedLibrary.Default.Feed(top[c])?.Name ?? top[c]), true);
        Cell(0, top.Count + 1, "Cost", true);
        // Reads 12 entries from `MonthStarts`, `MonthKg` and `MonthCost`.
        for (int i = 0; i < 12; i++) {
            grid.RowDefinitions.Add(new RowDefinition { 
                Height = GridLength.Auto 
            });
            var month = plan.MonthStarts[i];
            Cell(i + 1, 0, LivestockClimate.MonthWord(month.Month) + " " + month.Year, true);
            for (int c = 0; c < top.Count; c++) 
                Cell(i + 1, c + 1, plan.MonthKg[i].TryGetValue(top[c], out double kg) && kg > 0.5 ? AnimalsWindow.Kg(kg) : "-", false);
            Cell(i + 1, top.Count + 1, plan.MonthCost[i].ToString("#,0", CultureInfo.InvariantCulture) + " " + cur, false);
        }
        grid.RowDefinitions.Add(new RowDefinition { 
            Height = GridLength.Auto 
        });
        // Row 13 follows the header row and the 12 month rows.
        Cell(13, 0, "12 months", true);
        for (int c = 0; c < top.Count; c++) Cell(13, c + 1, AnimalsWindow.Kg(totals[top[c]]), true);
        Cell(13, top.Count + 1, plan.YearCost.ToString("#,0", CultureInfo.InvariantCulture) + " " + cur, true);
        // Local helper that adds one bordered text cell to `grid` at row `r`, column `c`; header
        // cells get the panel background and semibold text.
        void Cell(int r,int c,string text,bool head)
        {
            var cell = new Border {
                Padding = new Thickness(6, 3, 6, 3),
                Background = head ? (System.Windows.Media.Brush)FindResource("CZ.Brush.Panel") : null
            };
            // Every row but the header gets a top divider line.
            if (r > 0) cell.BorderThickness = new Thickness(0, 1, 0, 0);
            cell.BorderBrush = (System.Windows.Media.Brush)FindResource("CZ.Brush.Line");
            cell.Child = ShellUi.Text(text, 12.5, head ? FontWeights.SemiBold : FontWeights.Normal, null);
            Grid.SetRow(cell, r);
            Grid.SetColumn(cell, c);
            grid.Children.Add(cell);
        }
        // Wide tables scroll sideways; vertical scrolling is disabled so the surrounding page
        // scrolls instead.
        return new ScrollViewer {
            Content = grid, 
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, 
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
    }
}
