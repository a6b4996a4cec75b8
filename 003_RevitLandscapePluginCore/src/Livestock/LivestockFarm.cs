using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Budget;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Project;

namespace RevitLandscapePlugin.Core.Livestock
{
    public static class NoteStatuses
    {
        public const string Advice = "advice", Accepted = "accepted", Changed = "changed", Rejected = "rejected";
        public static readonly string[] All = { Advice, Accepted, Changed, Rejected };

        /// <summary>
        /// Any status not listed, including Advice, shows as "Recommendation".
        /// </summary>
        public static string Label(string s) => s switch
        {
            Accepted => "Agreed",
            Changed => "Changed",
            Rejected => "Not followed",
            _ => "Recommendation",
        };
    }

    /// <summary>
    /// Consultant comments on the animals in the farm programme: a recommendation, what
    /// the farmer said, and what was done, with the task on the task board they produced.
    /// </summary>
    public sealed class LivestockNote
    {
        public string Id { get; set; } = LivestockData.NewId("note");
        /// <summary>"event:&lt;id&gt;" when it is about one animal or one event, otherwise "farm".</summary>
        public string Target { get; set; } = "farm";
        public string Date { get; set; }
        public string Author { get; set; }
        public string Suggestion { get; set; }
        public string Text { get; set; }
        public string Status { get; set; } = NoteStatuses.Advice;
        public string TaskId { get; set; }
    }


    /// <summary>One line of the season report for a group.</summary>
    public sealed class AnimalSeasonRow
    {
        public string Group { get; set; }
        public double Born { get; set; }
        public double Deaths { get; set; }
        public double SoldHeads { get; set; }
        public double SoldValue { get; set; }
        public double BoughtHeads { get; set; }
        public double BoughtCost { get; set; }
        public double MilkL { get; set; }
        public double Eggs { get; set; }
        public int Treatments { get; set; }
        public int SickReports { get; set; }
    }

    public static class LivestockFarm
    {
        /// <summary>
        /// What the animals need built before they can live there: the fencing drawn on
        /// the rendering (lines of wire, electric wire or wood) and the buildings and
        /// pens drawn on it, each a line the cost builder can price.
        /// </summary>
        public static List<AnimalStructureLine> Structures(LivestockData data)
        {
            var lines = new List<AnimalStructureLine>();
            // One line per kind, in FenceKinds.All order. Fences of another kind, or with fewer
            // than two points, are never priced.
            foreach (var kind in FenceKinds.All)
            {
                var fences = (data.Fences ?? new List<LivestockFence>())
                    .Where(f => f.Kind == kind && f.Points?.Count >= 2).ToList();
                if (fences.Count == 0) continue;
                int gates = fences.Sum(f => f.Gates);
                // The gates aren't fence: subtract what the gates opened up,
                // three metres a gate about.
                double length = Math.Max(0, fences.Sum(f => f.LengthM()) - 3 * gates);
                lines.Add(new AnimalStructureLine { Item = $"Fence: {FenceKinds.Label(kind)}",
                    PriceKey = $"fence.{kind}", Qty = Math.Round(length), Unit = "m" });
                if (gates > 0)
                    lines.Add(new AnimalStructureLine { Item = $"Gates: {FenceKinds.Label(kind)}",
                        PriceKey = "fence.gate", Qty = gates, Unit = "gate" });
            }
            // Only roofed kinds are priced. The areas of all housings of a kind are added up, and
            // a zero total adds no line.
            foreach (var kind in HousingKinds.All.Where(HousingKinds.Roofed))
            {
                double area = data.Housings
                    .Where(h => h.Kind == kind && h.Boundary?.Count >= 3)
                    .Sum(h => LivestockHousingCheck.AreaM2(h));
                if (area > 0)
                    lines.Add(new AnimalStructureLine { Item = HousingKinds.Label(kind),
                        PriceKey = $"animal.{kind}", Qty = Math.Round(area), Unit = "m2" });
            }
            return lines;
        }

        /// <summary>
        /// The farm as one cost block: simulate the herd under the first scenario and
        /// read the likely year (the median of the runs) off it. Null when there is
        /// nothing to show.
        /// </summary>
        public static AnimalBudget BudgetOf(WelroViaProject project, DateTime date, int runs = 100)
        {
            var data = project.Livestock;
            // Without livestock data there is no block at all, not even the structures.
            if (data == null) return null;
            var built = Structures(data);
            // With no groups only the structures are shown; Shell returns null when nothing is
            // drawn either.
            if (data.Groups.Count == 0) return Shell(built);
            // Only the first scenario counts. With none, a default scenario stands in.
            var scenario = data.Scenarios?.FirstOrDefault() ?? LivestockSimulation.DefaultScenario("As planned");
            // The simulation runs on a copy, so capping Runs leaves the stored scenario as it was.
            // For example, a scenario with 500 runs and runs = 100 simulates 100.
            var use = new HerdScenario
            {
                Id = scenario.Id, Name = scenario.Name, Years = scenario.Years,
                Runs = Math.Min(scenario.Runs, runs), Prevention = scenario.Prevention,
                Hygiene = scenario.Hygiene, MoreShade = scenario.MoreShade, FeedShortPct = scenario.FeedShortPct,
                HerdScale = scenario.HerdScale, MatingMonth = scenario.MatingMonth, UseRecords = scenario.UseRecords,
                Seed = scenario.Seed,
            };
            var sim = LivestockSimulation.Run(project, use, date);
            if (sim.Groups.Count == 0) return Shell(built);

            // Feeding spread over the months; left out when the plan can't be made.
            double[] monthWeights = null;
            // Any failure of the feeding plan only drops the monthly spread; the budget still
            // comes out.
            try
            {
                var fp = LivestockFeeding.Plan(project, date);
                monthWeights = new double[12];
                // Weights are indexed by calendar month, not plan month, so a plan starting in
                // March puts its first cost at index 2. Plan months in the same calendar month add
                // up.
                for (int m = 0; m < 12; m++) monthWeights[fp.MonthStarts[m].Month - 1] += fp.MonthCost[m];
                // An all-zero spread is treated as no spread.
                if (monthWeights.Sum() <= 0) monthWeights = null;
            }
            catch (Exception) { }

            // Each group's median is summed, which need not equal the median of the farm total.
            double Mid(System.Func<GroupSimResult, SimRange> f) => sim.Groups.Sum(g => f(g).P50);
            var b = new AnimalBudget
            {
                RevenuePerYear = Math.Round(Mid(g => g.Revenue)),
                Note = $"herd simulation \"{use.Name}\", likely year (estimate)"
            };
            b.Costs.Add(new AnimalBudgetLine { Item = "Animal feed", PerYear = Math.Round(Mid(g => g.FeedCost)), MonthWeights = monthWeights });
            b.Costs.Add(new AnimalBudgetLine { Item = "Animal health (prevention, treatment, vet)", PerYear = Math.Round(Mid(g => g.HealthCost)) });
            b.Costs.Add(new AnimalBudgetLine { Item = "Animal labour and other costs", PerYear = Math.Round(Mid(g => g.OtherCost)) });
            b.Structures.AddRange(built);
            return b;
        }

        private static AnimalBudget Shell(List<AnimalStructureLine> built)
        {
            if (built.Count == 0) return null;
            var b = new AnimalBudget { Note = "buildings and fences drawn on the map" };
            b.Structures.AddRange(built);
            return b;
        }

        /// <summary>What the animals need each day: kg of each feed for all groups, from the first month of the feeding plan.</summary>
        public static System.Collections.Generic.Dictionary<string, double> DailyFeedKg(WelroViaProject project, DateTime date)
        {
            var needs = new System.Collections.Generic.Dictionary<string, double>();
            // No livestock or no groups gives an empty dictionary without building a plan.
            if (project.Livestock == null || project.Livestock.Groups.Count == 0) return needs;
            var feeding = LivestockFeeding.Plan(project, date);
            // Only the first plan month is used, with each feed's kg added up across groups.
            foreach (var g in feeding.Groups)
                foreach (var kv in g.Months[0].KgPerDay)
                    needs[kv.Key] = (needs.TryGetValue(kv.Key, out var cur) ? cur : 0) + kv.Value;
            return needs;
        }

        /// <summary>
        /// What needs looking at today in the animal operation: expected births and
        /// hatchings, sick or injured animals not yet acted on, withdrawal periods,
        /// feed running low, and the heat.
        /// </summary>
        public static List<TodayItem> Today(WelroViaProject project, DateTime now, double? tempMaxC = null)
        {
            var items = new List<TodayItem>();
            var data = project.Livestock;
            if (data == null || data.Groups.Count == 0) return items;
            var today = now.Date;

            // Sick or injured in the last two weeks, with no note on it yet.
            foreach (var e in data.Events.Where(e => e.Type == LivestockEventTypes.Health &&
                                ManagementDates.Parse(e.Date) is DateTime d && d >= today.AddDays(-14) &&
                                !data.Notes.Any(n => n.Target == "event:" + e.Id)))
                items.Add(new TodayItem
                {
                    Kind = "animal_sick", Severity = 3, RefId = e.Id,
                    Title = "Sick or injured: " + (data.Group(e.GroupId)?.Name ?? "-") +
                            (e.AnimalId != null ? " · " + (data.Animal(e.AnimalId)?.Tag ?? e.AnimalId) : ""),
                    Detail = string.Join(" · ", new[] { e.Date, e.Text("text"), e.Author,
                        (e.CloudPhotos + e.Photos.Count) > 0 ? $"{e.CloudPhotos + e.Photos.Count} photo(s)" : null }
                        .Where(x => !string.IsNullOrEmpty(x))),
                });

            // Births and hatchings expected in the next week (and the last few days).
            foreach (var ev in LivestockBreeding.Schedule(data, today.AddDays(-3), today.AddDays(7))
                .Where(i => i.Kind == "births" || i.Kind == "hatch"))
                items.Add(new TodayItem
                {
                    Kind = "animal_birth", Severity = 2, RefId = ev.GroupId,
                    Title = ev.Title,
                    Detail = ManagementDates.Of(ev.Start) + (ev.End is DateTime e ? $" · until {ManagementDates.Of(e)}" : ""),
                });

            // Withdrawal still running from a treatment: milk or meat may not leave the farm.
            foreach (var ev in data.Events
                .Where(e => (e.Number("withdrawal_days") ?? 0) > 0))
            {
                var d = ManagementDates.Parse(ev.Date);
                if (d is null) continue;
                var until = d.Value.AddDays(ev.Number("withdrawal_days") ?? 0);
                // The alert shows through the last day itself. For example, a date of the 1st with
                // 7 days lasts until the 8th and is still shown on the 8th.
                if (until < today) continue;
                items.Add(new TodayItem
                {
                    Kind = "animal_wait", Severity = 1, RefId = ev.Id,
                    Title = $"No sale of milk or meat before {ManagementDates.Of(until)}: {data.Group(ev.GroupId)?.Name ?? "-"}",
                    Detail = string.Join(" · ", new[] { ev.Text("product"), ev.Date }.Where(x => x != null)),
                });
            }

            // Stock left versus the next days' feeding.
            var m = project.Management;
            if (m != null)
            {
                System.Collections.Generic.Dictionary<string, double> daily = null;
                // If the feeding plan fails, no feed alerts appear at all.
                try { daily = DailyFeedKg(project, today); } catch (Exception) { }
                foreach (var item in m.Inventory.Where(i => i.Category == "animal_feed" && i.FeedId != null))
                {
                    // Feeds the plan doesn't use, or needs none of, raise no alert.
                    if (daily == null || !daily.TryGetValue(item.FeedId, out var perDay) || perDay <= 0) continue;
                    var days = DaysOfFeed(m, item, perDay);
                    // Under 21 days raises an alert, and under 7 makes it urgent. For example, 300
                    // kg at 20 kg a day is 15 days, severity 2.
                    if (days >= 21) continue;
                    items.Add(new TodayItem
                    {
                        Kind = "animal_feed", Severity = days < 7 ? 3 : 2, RefId = item.Id,
                        Title = $"{item.Name}: {days:0} days of feed left",
                        Detail = $"{ManagementEngine.StockOf(m, item.Id):0} {item.Unit} in stock, {perDay:0.#} kg a day in the feeding plan",
                    });
                }
            }

            // No temperature gives no alert. From 35 degC the alert is raised, and from 40 degC it
            // is urgent.
            if (tempMaxC is >= 35)
                items.Add(new TodayItem
                {
                    Kind = "animal_heat", Severity = tempMaxC >= 40 ? 3 : 2,
                    Title = $"Heat today ({tempMaxC:0} degC): shade and plenty of cool water for the animals",
                    Detail = "Feed and handle them early in the morning; check the hens at midday.",
                });
            return items;
        }

        public static double DaysOfFeed(ManagementData m, InventoryItem item, double kgPerDay)
        {
            double kg = ManagementEngine.StockOf(m, item.Id);
            // Stock kept in tonnes is turned into kg; any other unit is taken as kg as it stands.
            if (string.Equals(item.Unit, "t", StringComparison.OrdinalIgnoreCase)) kg *= 1000;
            // With no daily need, the stock lasts forever.
            return kgPerDay > 0 ? kg / kgPerDay : double.PositiveInfinity;
        }

        internal static double AnimalCount(LivestockEvent e)
            => e.Number("count") ?? 1;

        /// <summary>The year's record: births, deaths, sales, purchases, milk and eggs per group.</summary>
        public static List<AnimalSeasonRow> Season(LivestockData data, int year)
        {
            var rows = new List<AnimalSeasonRow>();
            if (data == null) return rows;
            foreach (var g in data.Groups)
            {
                // An event belongs to the group directly or through its animal's group. Events
                // with an unreadable date, or from another year, are left out.
                var evs = data.Events.Where(e =>
                    (e.GroupId == g.Id || (e.AnimalId != null && data.Animal(e.AnimalId)?.GroupId == g.Id))
                    && ManagementDates.Parse(e.Date) is DateTime d && d.Year == year).ToList();
                var row = new AnimalSeasonRow
                {
                    Group = g.Name ?? g.BreedId,
                    Born = evs.Where(e => e.Type == "birth" || e.Type == "hatch").Sum(e => e.Number("alive") ?? e.Number("count") ?? 0),
                    Deaths = evs.Where(e => e.Type == "death").Sum(AnimalCount),
                    SoldHeads = evs.Where(e => e.Type == "sale").Sum(AnimalCount),
                    SoldValue = evs.Where(e => e.Type == "sale").Sum(e => e.Number("price") ?? 0),
                    BoughtHeads = evs.Where(e => e.Type == "purchase").Sum(AnimalCount),
                    BoughtCost = evs.Where(e => e.Type == "purchase").Sum(e => e.Number("price") ?? 0),
                    MilkL = evs.Where(e => e.Type == "milk").Sum(e => e.Number("litres") ?? 0),
                    Eggs = evs.Where(e => e.Type == "eggs").Sum(e => e.Number("count") ?? 0),
                    Treatments = evs.Count(e => e.Type == "treatment" || e.Type == "vaccination"),
                    SickReports = evs.Count(e => e.Type == "health"),
                };
                // Groups with no events in the year get no row.
                if (evs.Count > 0) rows.Add(row);
            }
            return rows;
        }
    }
}
