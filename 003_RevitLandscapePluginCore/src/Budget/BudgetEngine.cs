/*
 * Prices an orchard or farm project from its quantities. Build returns a plan with two sets of
 * lines: one-off establishment costs from the model quantities, and running costs from each year's
 * schedule quantities. Each line gets its unit price from the price list, and each set ends with a
 * contingency line. Monthly, Income and ActualVsPlanned all work from a plan that Build has
 * already made. Monthly spreads one year's running costs over the months, Income sets revenue
 * against cost to find the payback year, and ActualVsPlanned compares Monthly's figures with the
 * recorded expenses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Crops;

namespace RevitLandscapePlugin.Core.Budget
{
    /// <summary>
    /// Builds the budget: establishment from the model quantities, running costs from the yearly schedule quantities,
    /// each priced from the project price list.
    /// </summary>
    public static class BudgetEngine
    {
        /// <summary>
        /// Tasks paid at the skilled labour rate - everything else at the unskilled rate.
        /// Matched by keyword, ignoring case.
        /// </summary>
        public static readonly string[] SkilledTasks = { "pruning", "spraying", "grafting", "pollination", "crop protection" };
        /// <summary>
        /// Matches by substring, so "winter pruning" or "Crop protection spray" get the skilled
        /// rate. A null task is treated as an empty string, which matches no keyword and so gets
        /// the unskilled rate.
        /// </summary>
        public static bool IsSkilled(string task) =>
            SkilledTasks.Any(t => (task ?? string.Empty).IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>Irrigation hardware that is not designed here - priced as lump sums from the supplier.</summary>
        public static readonly (string Key, string Item)[] IrrigationHardware =
        {
            ("irrigation.well", "Well / borehole"), ("irrigation.pump", "Pump"), ("irrigation.filters", "Filters"),
            ("irrigation.tank", "Tank / reservoir"), ("irrigation.controller", "Controller"),
            ("irrigation.mainline", "Mainline and fittings"), ("irrigation.install", "Installation")
        };

        /// <summary>The everyday costs, entered once a year as lump sums.</summary>
        public static readonly (string Key, string Item)[] FixedCosts =
        {
            ("fixed.energy", "Energy (other than pumping)"), ("fixed.insurance", "Insurance"), ("fixed.rent", "Land rent"),
            ("fixed.taxes", "Taxes"), ("fixed.certification", "Certification"), ("fixed.transport", "Transport"),
            ("fixed.packaging", "Packaging"), ("fixed.management", "Management")
        };

        /// <summary>
        /// Supplies the animal budget when Build is not given one. Errors from it are ignored.
        /// </summary>
        public static Func<AnimalBudget> AnimalsSource { get; set; }

        /// <summary>
        /// Fills the establishment lines before the running lines. The animal budget is set on the
        /// plan first, because both steps read plan.Animals.
        /// </summary>
        public static BudgetPlan Build(EstablishmentQuantities q, IReadOnlyList<YearQuantities> years, PriceList prices,
                                       BudgetSettings settings, AnimalBudget animals = null)
        {
            // A null settings or price list is replaced by a default instance, so the steps below
            // never test them for null.
            settings = settings ?? new BudgetSettings();
            prices = prices ?? new PriceList();
            if (animals == null)
            {
                // Without an explicit animal budget, the static source is asked for one. A missing
                // source or a throwing source both leave the plan with no animal lines.
                try { animals = AnimalsSource?.Invoke(); } catch (Exception) { animals = null; }
            }
            // The schedule is copied into a new list here, so later changes to the caller's list
            // do not shift the year indexes that Monthly and Income use.
            var plan = new BudgetPlan { Currency = prices.Currency, Settings = settings, Years = years.ToList(), Animals = animals };
            Establishment(plan, q, prices, settings);
            Running(plan, q, years, prices, settings);
            return plan;
        }

        // ------------------------------------------------------------------
        // One-off costs
        // ------------------------------------------------------------------
        static BudgetLine Line(string category, string item, string key, double? qty, string unit, PriceList prices, CostSource source, string notes = null)
            => new BudgetLine { Category = category, Item = item, PriceKey = key, Qty = qty, Unit = unit,
                                UnitPrice = key == null ? (double?)null : prices.Get(key), Source = source, Notes = notes };

        /// <summary>
        /// Appends lines to plan.Establishment in display order and finishes with a contingency
        /// line, which must come last because it is a share of the lines above it.
        /// </summary>
        static void Establishment(BudgetPlan plan, EstablishmentQuantities q, PriceList prices, BudgetSettings s)
        {
            var l = plan.Establishment;
            // plantWithString counts only the groups flagged Tree, while hedgeCount adds up every
            // group, hedge or not. The holes and the amendment use hedgeCount, and the stakes,
            // ties and guards use plantWithString.
            int plantWithString = q.Plants.Where(p => p.Tree).Sum(p => p.Count);
            int hedgeCount = q.Plants.Sum(p => p.Count);

            // Hedge groups are excluded here and listed under Windbreak below, so each group is
            // priced only once as initial stock.
            foreach (var g in q.Plants.Where(p => !p.Hedge))
                l.Add(Line("Plants", g.Name + " (" + g.Size + ")" + (g.Pollinizer ? " - pollinizer" : string.Empty), g.PriceKey,
                           g.Count, "plant", prices, CostSource.Auto, "count from the model; price to fill"));
            foreach (var g in q.Plants.Where(p => p.Hedge))
                l.Add(Line("Windbreak", g.Name + " (" + g.Size + ") - hedge plants", g.PriceKey, g.Count, "plant", prices, CostSource.Auto, "from the hedge / windbreak tool"));

            // Replacement stock for the plants expected to die in year 1.
            foreach (var g in q.Plants)
            {
                // A per-group library rate takes precedence over the project default, and the note
                // records which of the two was used.
                double pct = g.MortalityYear1Percent ?? s.MortalityYear1Percent;
                // The number is rounded up to whole plants. For example, 45 plants at 3 % gives
                // 1.35, which becomes 2. A 0 % rate gives 0, and no line is added.
                double qty = Math.Ceiling(g.Count * pct / 100.0);
                if (qty > 0)
                    l.Add(Line("Replacement stock", $"{g.Name} ({g.Size}) - {pct:0.#} % expected to die in year 1", g.PriceKey, qty, "plant", prices,
                               CostSource.Estimate, g.MortalityYear1Percent != null ? "library mortality" : "project default mortality"));
            }

            // When the area was estimated from the planting extent, the line is marked as an
            // estimate and its note asks for the site zones to be drawn.
            l.Add(Line("Site preparation", "Clearing", "site.clearing", Round(q.SiteAreaM2, 0), "m2", prices, q.SiteAreaEstimated ? CostSource.Estimate : CostSource.Auto,
                       q.SiteAreaEstimated ? "area from the planting extent - draw the site zones for the exact area" : "area of the site zones"));
            l.Add(Line("Site preparation", "Ploughing / ripping", "site.ripping", Round(q.SiteAreaM2, 0), "m2", prices, q.SiteAreaEstimated ? CostSource.Estimate : CostSource.Auto));
            // One hole is counted for each plant in every group.
            l.Add(Line("Site preparation", "Planting holes", "site.hole", hedgeCount, "hole", prices, CostSource.Auto));
            // The amendment line is added only when a per-hole rate is set. For example, 5 kg per
            // hole for 300 plants gives 1500 kg.
            if (q.AmendmentKgPerHole > 0)
                l.Add(Line("Site preparation", "Soil amendment per hole", "site.amendment", Round(q.AmendmentKgPerHole * hedgeCount, 0), "kg", prices, CostSource.Estimate, q.AmendmentNote));

            // Staking and protection go to the trees only.
            l.Add(Line("Staking & guards", "Stakes", "stake", plantWithString, "stake", prices, CostSource.Auto));
            // Ties and guards use the same tree-only count as the stakes, one of each per tree.
            l.Add(Line("Staking & guards", "Ties", "tie", plantWithString, "tie", prices, CostSource.Auto));
            l.Add(Line("Staking & guards", "Tree guards", "guard", plantWithString, "guard", prices, CostSource.Auto));

            // Hours are each group's count times its planting hours per plant. The line becomes an
            // estimate when any group fell back to default hours.
            double hours = q.Plants.Sum(p => p.Count * p.PlantingHours);
            l.Add(Line("Planting labour", "Planting", "labor.unskilled", Round(hours, 1), "h", prices,
                       q.Plants.Any(p => p.PlantingHoursDefault) ? CostSource.Estimate : CostSource.Auto,
                       q.Plants.Any(p => p.PlantingHoursDefault) ? "default hours per plant size where the library has none" : "library planting hours by size"));

            // Each hardware item is one lump sum with quantity 1. It is marked ToFill, so a price
            // must be entered for it.
            foreach (var (key, item) in IrrigationHardware)
                l.Add(Line("Irrigation system", item, key, 1, "lump sum", prices, CostSource.ToFill, "not designed by WelroVia - from the supplier"));
            l.Add(Line("Irrigation lines", "Laterals (drip line)", "irrigation.lateral", Round(q.RowLengthM, 0), "m", prices, CostSource.Estimate, "sum of the planted row lengths - verify with the supplier"));
            // For example, 120 trees with 2 emitters each give 240 emitters. The total is rounded
            // to whole emitters.
            double emitters = q.Plants.Sum(p => p.Count * p.Emitters);
            l.Add(Line("Irrigation lines", "Emitters", "irrigation.emitter", Math.Round(emitters), "emitter", prices, CostSource.Estimate, "trees x emitters per tree - verify with the supplier"));

            // Like the site area, the fence length is marked as an estimate when it comes from the
            // planting extent rather than the site zones.
            l.Add(Line("Fencing", "Perimeter fence", "fence", Round(q.PerimeterM, 0), "m", prices, q.PerimeterEstimated ? CostSource.Estimate : CostSource.Auto,
                       q.PerimeterEstimated ? "perimeter of the planting extent" : "perimeter of the site zones"));

            // A farm on an animal breeding plan spends on the structures the plan calls for.
            if (plan.Animals != null)
                foreach (var s2 in plan.Animals.Structures.Where(x => x.Qty > 0))
                    l.Add(Line("Animal buildings & fences", s2.Item, s2.PriceKey, s2.Qty, s2.Unit, prices, CostSource.Auto, "drawn on the map"));

            // These items have no model quantity, so each is a single lump sum left for the user
            // to price. The same holds for the studies below.
            foreach (var (key, item) in new[] { ("equipment.machinery", "Machinery"), ("equipment.storage", "Storage / buildings"), ("equipment.tools", "Tools") })
                l.Add(Line("Equipment & buildings", item, key, 1, "lump sum", prices, CostSource.ToFill));
            foreach (var (key, item) in new[] { ("studies.design", "Design"), ("studies.soilwater", "Soil / water tests"), ("studies.permits", "Permits") })
                l.Add(Line("Studies & permits", item, key, 1, "lump sum", prices, CostSource.ToFill));

            // Lines with no total, such as those missing a price, count as 0. For example, a
            // 50,000 subtotal at 10 % gives a fixed contingency of 5,000.
            double subtotal = l.Sum(x => x.Total ?? 0);
            l.Add(new BudgetLine { Category = "Contingency", Item = $"{s.EstablishmentContingencyPercent:0.#} % of the subtotal", Unit = "%",
                                   Qty = s.EstablishmentContingencyPercent, FixedTotal = subtotal * s.EstablishmentContingencyPercent / 100.0, Source = CostSource.Estimate, Notes = "editable" });
        }

        // ------------------------------------------------------------------
        // Activities - schedule quantities x library prices
        // ------------------------------------------------------------------
        static void Running(BudgetPlan plan, EstablishmentQuantities q, IReadOnlyList<YearQuantities> years, PriceList prices, BudgetSettings s)
        {
            // n is the length of the schedule. Each running line spans years 1 to n and holds one
            // QtyByYear entry for each schedule year, in the same order.
            int n = years.Count;
            var lines = plan.Running;
            // Projects the schedule into an array whose index i is schedule year i. Every
            // QtyByYear below is built with it, so every array has length n.
            double[] YearArray(Func<YearQuantities, double> f) => years.Select(f).ToArray();

            // A task that appears in any year becomes one line. Case differences are merged and
            // the lines are sorted, and a year without the task gets 0 hours.
            foreach (string task in years.SelectMany(y => y.LaborHoursByTask.Keys).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t))
            {
                string key = IsSkilled(task) ? "labor.skilled" : "labor.unskilled";
                lines.Add(new BudgetLine { Category = "Labour", Item = Cap(task), PriceKey = key, Unit = "h", UnitPrice = prices.Get(key),
                                           Source = CostSource.Auto, Years = $"1-{n}", QtyByYear = YearArray(y => y.LaborHoursByTask.TryGetValue(task, out double v) ? Math.Round(v, 1) : 0),
                                           Notes = $"labour schedule at that year's tree ages; {(IsSkilled(task) ? "skilled rate" : "unskilled rate")}" });
            }

            // Water is priced either as pumping energy or as bought water, never both. For
            // example, 1200 m3 at 0.5 kWh per m3 gives 600 kWh.
            if (s.WaterByEnergy)
                lines.Add(new BudgetLine { Category = "Water", Item = "Pumping energy", PriceKey = "energy.kwh", Unit = "kWh", UnitPrice = prices.Get("energy.kwh"),
                                           Source = CostSource.Estimate, Years = $"1-{n}", QtyByYear = YearArray(y => Math.Round(y.WaterM3 * s.PumpKwhPerM3)), Notes = $"water module m3 x {s.PumpKwhPerM3:0.##} kWh/m3" });
            else
                lines.Add(new BudgetLine { Category = "Water", Item = "Irrigation water (net of rainfall)", PriceKey = "water.m3", Unit = "m3", UnitPrice = prices.Get("water.m3"),
                                           Source = CostSource.Auto, Years = $"1-{n}", QtyByYear = YearArray(y => Math.Round(y.WaterM3)), Notes = "water module" });

            foreach (string product in years.SelectMany(y => y.FertilizerKg.Keys).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p))
            {
                // Each fertilizer product is priced under its own key, made by adding the "fert:"
                // prefix to the product name.
                string key = "fert:" + product;
                lines.Add(new BudgetLine { Category = "Fertilizer & amendments", Item = product, PriceKey = key, Unit = "kg", UnitPrice = prices.Get(key),
                                           Source = CostSource.Auto, Years = $"1-{n}", QtyByYear = YearArray(y => y.FertilizerKg.TryGetValue(product, out double v) ? Math.Round(v, 1) : 0), Notes = "nutrient module" });
            }

            // Field crops: the seed for the area sown and, where the schedule treats the ground, the treatments.
            // Costs only - the harvest is booked as income by the income statement.
            foreach (string id in years.SelectMany(y => y.CropSeedHa.Keys).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c))
            {
                // The crop record is used only for the line's label, while the price key comes
                // from the crop id.
                var crop = CropCatalog.Get(id);
                string key = CropEconomics.SeedPriceKey(id);
                lines.Add(new BudgetLine { Category = "Crop seed", Item = CropEconomics.SeedItem(crop), PriceKey = key, Unit = "ha", UnitPrice = prices.Get(key),
                                           Source = CostSource.Auto, Years = $"1-{n}", QtyByYear = YearArray(y => y.CropSeedHa.TryGetValue(id, out double v) ? Math.Round(v, 2) : 0),
                                           Notes = "area sown in the year; price per hectare" });
            }
            // The treatment line is added only when at least one year has a treatment. The
            // machinery line below follows the same rule.
            if (years.Any(y => y.Treatments > 0))
                lines.Add(new BudgetLine { Category = "Crop protection", Item = "Treatments", PriceKey = "treatment", Unit = "treatment", UnitPrice = prices.Get("treatment"),
                                           Source = CostSource.Auto, Years = $"1-{n}", QtyByYear = YearArray(y => y.Treatments),
                                           Notes = "spraying passes in the schedule; price per treatment of the whole site" });
            if (years.Any(y => y.MachineHours > 0))
                lines.Add(new BudgetLine { Category = "Machinery", Item = "Machine hours (fuel + upkeep, or rental)", PriceKey = "machine.hour", Unit = "h", UnitPrice = prices.Get("machine.hour"),
                                           Source = CostSource.Auto, Years = $"1-{n}", QtyByYear = YearArray(y => Math.Round(y.MachineHours, 1)) });

            // Each group whose later mortality rate is above zero gets a yearly replacement line,
            // and groups at 0 % or below are skipped.
            foreach (var g in q.Plants)
            {
                double pct = g.MortalityLaterPercent ?? s.MortalityLaterPercent;
                if (pct <= 0) continue;
                lines.Add(new BudgetLine { Category = "Tree replacement", Item = $"{g.Name} ({g.Size}) - {pct:0.#} % a year", PriceKey = g.PriceKey, Unit = "plant",
                                           UnitPrice = prices.Get(g.PriceKey), Source = CostSource.Estimate, Years = $"1-{n}",
                                           QtyByYear = YearArray(y => Math.Round((y.PlantsByGroupKey.TryGetValue(g.PriceKey, out int planted) ? planted : g.Count) * pct / 100.0, 1)),
                                           Notes = "mortality x plant price" });
            }

            // Each animal cost above zero becomes a fixed yearly amount with quantity 1. Its
            // MonthWeights go with it so that Monthly can spread it by its own profile.
            if (plan.Animals != null)
                foreach (var c in plan.Animals.Costs.Where(c => c.PerYear > 0))
                    lines.Add(new BudgetLine
                    {
                        Category = "Animals", Item = c.Item, Unit = "per year", Qty = 1, Source = CostSource.Estimate, Years = $"1-{n}",
                        QtyByYear = Enumerable.Repeat(1.0, n).ToArray(),           // one a year
                        FixedTotalByYear = Enumerable.Repeat(c.PerYear, n).ToArray(),
                        MonthWeights = c.MonthWeights,
                        Notes = plan.Animals.Note
                    });

            // Each fixed cost is a yearly lump sum with quantity 1 in every year. Its price is
            // left for the user to enter.
            foreach (var (key, item) in FixedCosts)
                lines.Add(new BudgetLine { Category = "Fixed costs", Item = item, PriceKey = key, Unit = "per year", UnitPrice = prices.Get(key),
                                           Source = CostSource.ToFill, Years = $"1-{n}", QtyByYear = Enumerable.Repeat(1.0, n).ToArray() });

            // The total for each year is taken before the contingency line is added, so the
            // contingency is not counted in its own base. For example, a year totalling 20,000 at
            // 5 % gets 1,000.
            var preCont = Enumerable.Range(0, n).Select(i => lines.Sum(l => l.TotalInYear(i) ?? 0)).ToArray();
            lines.Add(new BudgetLine { Category = "Contingency", Item = $"{s.RunningContingencyPercent:0.#} % of the year", Unit = "%",
                                       Qty = s.RunningContingencyPercent, Source = CostSource.Estimate, Years = $"1-{n}",
                                       QtyByYear = Enumerable.Repeat(s.RunningContingencyPercent, n).ToArray(),
                                       FixedTotalByYear = preCont.Select(v => v * s.RunningContingencyPercent / 100.0).ToArray(), Notes = "editable" });
        }

        // ------------------------------------------------------------------
        // Cash spread over months - by labour, water, machinery, nutrients, treatments
        // ------------------------------------------------------------------
        public static MonthlyCash Monthly(BudgetPlan plan, int yearIndex)
        {
            // yearIndex is an index into plan.Years, so it must lie between 0 and the number of
            // years minus one.
            var q = plan.Years[yearIndex];
            var cash = new MonthlyCash { Year = q.Year };
            // Creates a category's 12-month array on first use and adds each value both to that
            // category and to the overall monthly total.
            void Add(string category, int month, double value)
            {
                if (!cash.ByCategory.TryGetValue(category, out var arr)) cash.ByCategory[category] = arr = new double[12];
                arr[month - 1] += value;
                cash.Total[month - 1] += value;
            }

            foreach (var line in plan.Running)
            {
                double? total = line.TotalInYear(yearIndex);
                // A line with no total is skipped. The month is flagged incomplete only when the
                // line still needs a price and has a positive quantity that year.
                if (total == null) { if (line.NeedsPrice && (line.QtyByYear?[yearIndex] ?? 0) > 0) cash.Incomplete = true; continue; }
                if (total.Value == 0) continue;

                double[] months;
                // A line's own 12-entry weights take precedence over the category profile, which
                // is how the animal costs keep their timing.
                if (line.MonthWeights != null && line.MonthWeights.Length == 12) months = line.MonthWeights;   // its own profile - the animal cost
                else switch (line.Category)
                {
                    // The task's own monthly hours are used when the year has them under the
                    // line's Item, and the year's total labour profile is used otherwise.
                    case "Labour": months = q.LaborHoursByTaskAndMonth.TryGetValue(line.Item, out var m) ? m : q.LaborHoursByMonth; break;
                    case "Water": months = q.WaterM3ByMonth; break;
                    case "Machinery": months = q.MachineHoursByMonth; break;
                    case "Fertilizer & amendments": months = Months(q.FertilizerMonths); break;
                    // Finds the crop whose seed price key matches this line. With no match, the
                    // default pair has no months, which gives all-zero weights and so an even
                    // spread.
                    case "Crop seed": months = Months(q.CropSeedMonths.FirstOrDefault(k => CropEconomics.SeedPriceKey(k.Key) == line.PriceKey).Value); break;
                    case "Crop protection": months = Months(q.TreatmentMonths); break;
                    case "Tree replacement": months = Months(new List<int> { plan.Settings.ReplantingMonth }); break;
                    default: months = Enumerable.Repeat(1.0, 12).ToArray(); break;
                }
                // All-zero weights would cause a division by zero, so they are replaced by equal
                // weights across the twelve months.
                double wsum = months.Sum();
                if (wsum <= 0) months = Enumerable.Repeat(1.0, 12).ToArray();
                wsum = months.Sum();
                // Each month receives its share of the total. For example, fertilizer in months 3
                // and 9 gives weights summing to 2, so each month gets half.
                for (int m2 = 1; m2 <= 12; m2++) Add(line.Category, m2, total.Value * months[m2 - 1] / wsum);
            }

            // This is the number of hours one worker covers in a month. For example, 8 hours a day
            // for 22 days gives 176 hours, so 880 labour hours need 5 workers.
            double perWorker = plan.Settings.HoursPerWorkerDay * plan.Settings.WorkingDaysPerMonth;
            for (int m = 0; m < 12; m++) cash.WorkersPerDay[m] = perWorker > 0 ? q.LaborHoursByMonth[m] / perWorker : 0;
            return cash;
        }

        /// <summary>
        /// Turns a list of month numbers into 0/1 weights. Numbers outside 1 to 12 are ignored, and
        /// a month listed twice still weighs 1.
        /// </summary>
        static double[] Months(IReadOnlyCollection<int> months)
        {
            var w = new double[12];
            foreach (int m in (months ?? new List<int>()).Where(m => m >= 1 && m <= 12)) w[m - 1] = 1;
            return w;   // all zeros means "spread evenly" in the caller
        }

        // ------------------------------------------------------------------
        // Income & payback
        // ------------------------------------------------------------------
        public static IncomePlan Income(BudgetPlan plan, PriceList prices, double areaHa, int trees)
        {
            // The per-kg sale price may be missing. In that case the yield earns nothing, but
            // crops and animals can still produce income.
            double? salePrice = prices.Get("sale.kg");

            // Crop sales - only for the crops the project table prices, so a crop without a price changes nothing.
            var soldCrops = plan.Years.SelectMany(y => y.CropHarvestT.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Only crops with a sale price on their key count toward revenue. The rest are listed
            // by name in CropsWithoutPrice.
            var pricedCrops = soldCrops.Where(id => prices.Get(CropEconomics.SalePriceKey(id)) != null).ToList();

            // Animal income - the same yearly figure in every year.
            double? animalIncome = plan.Animals != null && plan.Animals.RevenuePerYear > 0 ? plan.Animals.RevenuePerYear : (double?)null;

            var inc = new IncomePlan
            {
                CropsWithoutPrice = soldCrops.Except(pricedCrops, StringComparer.OrdinalIgnoreCase)
                                              .Select(id => CropCatalog.Get(id)?.Name ?? id).OrderBy(c => c).ToList()
            };
            // With no income source at all, both Revenue and Cumulative stay null, so no payback
            // year is reported.
            bool anyIncome = salePrice != null || pricedCrops.Count > 0 || animalIncome != null;
            // The cumulative figure starts at minus the establishment total, so the payback year
            // is the first year that earns back the initial outlay.
            double? running = anyIncome ? -plan.EstablishmentTotal : (double?)null;
            for (int i = 0; i < plan.Years.Count; i++)
            {
                double cost = plan.YearTotal(i);
                var yq = plan.Years[i];
                // Each priced crop adds its harvest tonnes times its sale price, and a crop not
                // harvested that year adds 0.
                double cropRevenue = pricedCrops.Sum(id =>
                    yq.CropHarvestT.TryGetValue(id, out double t) ? t * prices.Get(CropEconomics.SalePriceKey(id)).Value : 0.0);
                var row = new IncomeYear { Year = yq.Year, Cost = cost, YieldKg = yq.YieldKg,
                                           CropHarvestT = yq.CropHarvestT.Values.Sum(), CropRevenue = pricedCrops.Count > 0 ? cropRevenue : (double?)null,
                                           AnimalRevenue = animalIncome,
                                           Revenue = anyIncome ? (salePrice != null ? yq.YieldKg * salePrice.Value : 0) + cropRevenue + (animalIncome ?? 0) : (double?)null };
                // Each year's Net is added to the running total, with a null Net counted as 0.
                if (running != null) running = running.Value + (row.Net ?? 0);
                row.Cumulative = running;
                inc.Years.Add(row);
                // Only the first year that reaches zero or above is kept. For example, with
                // 100,000 of establishment and a Net of 30,000 each year, the fourth year is the
                // payback year.
                if (inc.PaybackYear == null && row.Cumulative != null && row.Cumulative.Value >= 0) inc.PaybackYear = row.Year;
            }
            // The yearly cost is averaged over all years. A zero tree count or area gives 0
            // instead of dividing by zero.
            double costAvg = inc.Years.Count == 0 ? 0 : inc.Years.Average(y => y.Cost);
            inc.CostPerTreePerYear = trees > 0 ? costAvg / trees : 0;
            inc.CostPerHectarePerYear = areaHa > 0 ? costAvg / areaHa : 0;
            return inc;
        }

        // ------------------------------------------------------------------
        // Actuals against plan
        // ------------------------------------------------------------------
        public static List<(string Category, double Planned, double Actual)> ActualVsPlanned(BudgetPlan plan, IEnumerable<Expense> expenses, int yearIndex, int calendarYear, int month = 0)
        {
            // The plan figures come from Monthly. A month of 0 means the whole year, and months 1
            // to 12 select that single month.
            var monthly = Monthly(plan, yearIndex);
            var planned = monthly.ByCategory.ToDictionary(kv => kv.Key, kv => month == 0 ? kv.Value.Sum() : kv.Value[month - 1], StringComparer.OrdinalIgnoreCase);
            // Expenses are filtered by calendar date, while the plan is indexed by schedule year,
            // so the caller must pass a matching pair. A null category is grouped as "Other".
            var actual = expenses.Where(e => e.When.Year == calendarYear && (month == 0 || e.When.Month == month))
                                 .GroupBy(e => e.Category ?? "Other", StringComparer.OrdinalIgnoreCase)
                                 .ToDictionary(g => g.Key, g => g.Sum(e => e.Amount), StringComparer.OrdinalIgnoreCase);
            // Every category found on either side appears once, in sorted order, with 0 on the
            // side that lacks it.
            return planned.Keys.Union(actual.Keys, StringComparer.OrdinalIgnoreCase).OrderBy(k => k)
                          .Select(k => (k, planned.TryGetValue(k, out var p) ? p : 0.0, actual.TryGetValue(k, out var a) ? a : 0.0)).ToList();
        }

        static double Round(double v, int digits = 0) => Math.Round(v, digits);
        /// <summary>
        /// Only the first character is upper-cased, so "pruning" becomes "Pruning". A null or empty
        /// string is returned unchanged.
        /// </summary>
        static string Cap(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
    }
}
