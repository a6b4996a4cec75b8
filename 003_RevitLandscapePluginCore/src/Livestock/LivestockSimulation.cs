/*
 * Runs a Monte Carlo forecast of each livestock group's heads, output, costs and margin over a
 * horizon of whole months. Run builds one Ctx per group through Context, which turns library
 * figures, farm prices, climate flags, calibration factors, disease risks and feed costs into
 * fixed parameters. Run then calls Simulate once per run with its own seeded Random and reduces
 * the runs to P10/P50/P90 ranges. Simulate works month by month through matings and births,
 * diseases, background deaths, growth, milk and eggs, feed, vet and labour, then ageing, sales,
 * culling and purchases. Farm totals add run k of every group together, so they keep the spread
 * between runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Project;

namespace RevitLandscapePlugin.Core.Livestock
{
    /// <summary>Simulates the herd scenario month by month; built-in model, Monte Carlo over the scenario's runs, with the local monthly temperatures and rainfall</summary>
    public static class LivestockSimulation
    {
        /// <summary>
        /// Sets only the name; every other setting keeps the HerdScenario defaults.
        /// </summary>
        public static HerdScenario DefaultScenario(string name = "As planned") { return new HerdScenario { Name = name }; }

        public static HerdSimResult Run(WelroViaProject project, HerdScenario sc, DateTime start,
            AnimalLibrary lib = null, FeedLibrary feeds = null, DiseaseLibrary dis = null)
        {
            lib = lib ?? AnimalLibrary.Default;
            feeds = feeds ?? FeedLibrary.Default;
            dis = dis ?? DiseaseLibrary.Default;
            var data = project.Livestock ?? new LivestockData();
            // The start is moved to the first of its month, so each simulated month is a whole
            // calendar month.
            start = new DateTime(start.Year, start.Month, 1);
            var res = new HerdSimResult { Scenario = sc, Start = start };

            // Clamps the horizon to 1–10 years and the sample to 10–1000 runs. For example, Runs =
            // 5 still gives 10 runs, and Years = 0 gives one year of 12 months.
            int years = Math.Max(1, Math.Min(10, sc.Years)), runs = Math.Max(10, Math.Min(1000, sc.Runs)), months = years * 12;

            FarmFeeding feeding = null;
            // If the feeding plan throws, feeding stays null. Context then finds no group feeding
            // and leaves every monthly feed cost at zero.
            try { feeding = LivestockFeeding.Plan(project, start, lib, feeds); } catch (Exception) { }
            List<GroupHousing> housing = null;
            // With no housing check, crowding can only come from a herd scale above 1.15.
            try { housing = LivestockHousingCheck.Check(project, start, lib); } catch (Exception) { }

            // These farm arrays are indexed by run. Each group adds its run k into slot k, so the
            // farm ranges are percentiles of per-run totals, not sums of group percentiles.
            var revenueRuns = new double[runs];
            var costRuns = new double[runs];
            var deathsFarmRuns = new double[runs];
            var headRuns = new double[runs][];
            for (int k = 0; k < runs; k++) { headRuns[k] = new double[months]; }

            foreach (var g in data.Groups)
            {
                var (sp, breed) = lib.Breed(g.BreedId);
                // Groups whose breed id resolves to no species are skipped. The breed itself may
                // be null, and Context falls back to species figures.
                if (sp == null) continue;
                var ctx = Context(project, data, g, sp, breed, sc, start, feeding, housing, feeds, dis);
                var gr = new GroupSimResult
                {
                    Group = g, Species = sp, Breed = breed, HeadsStart = ctx.StartHeads,
                    Calibration = ctx.CalibrationNote
                };
                gr.Notes.AddRange(ctx.Notes);

                var outs = new List<RunOut>();
                for (int k = 0; k < runs; k++)
                {
                    // The seed combines the scenario seed, the run index and the group id, so runs
                    // and groups draw different streams, and the same inputs repeat the same
                    // draws.
                    var rng = new Random(sc.Seed * 7919 + k * 104729 + g.Id.GetHashCode());
                    var o = Simulate(ctx, months, rng);
                    outs.Add(o);
                    // Whole-horizon totals are divided by the years to give a yearly average for
                    // each run.
                    revenueRuns[k] += o.Revenue / years;
                    costRuns[k] += (o.Feed + o.Health + o.Other) / years;
                    deathsFarmRuns[k] += o.Deaths / years;
                    for (int t = 0; t < months; t++) { headRuns[k][t] += o.Heads[t]; }
                }

                // HeadsEnd is the head count in the final month, not a yearly average.
                gr.HeadsEnd = SimRange.Of(outs.Select(o => o.Heads[months - 1]));
                gr.Born = SimRange.Of(outs.Select(o => o.Born / years));
                gr.Sold = SimRange.Of(outs.Select(o => o.Sold / years));
                gr.MeatKg = SimRange.Of(outs.Select(o => o.MeatKg / years));
                gr.MilkL = SimRange.Of(outs.Select(o => o.MilkL / years));
                gr.Eggs = SimRange.Of(outs.Select(o => o.Eggs / years));
                gr.Deaths = SimRange.Of(outs.Select(o => o.Deaths / years));
                gr.Revenue = SimRange.Of(outs.Select(o => o.Revenue / years));
                gr.FeedCost = SimRange.Of(outs.Select(o => o.Feed / years));
                gr.HealthCost = SimRange.Of(outs.Select(o => o.Health / years));
                gr.OtherCost = SimRange.Of(outs.Select(o => o.Other / years));
                gr.Margin = SimRange.Of(outs.Select(o => (o.Revenue - o.Feed - o.Health - o.Other) / years));
                // Causes are collected over all runs. A run that never recorded a cause counts as
                // 0, so every range covers the full sample.
                foreach (var cause in outs.SelectMany(o => o.DeathsBy.Keys).Distinct())
                {
                    gr.DeathsByCause[cause] = SimRange.Of(outs.Select(o => (o.DeathsBy.TryGetValue(cause, out var d) ? d : 0) / years));
                }
                foreach (var d in ctx.Diseases)
                {
                    gr.Cases[d.Item.Id] = SimRange.Of(outs.Select(o => (o.Cases.TryGetValue(d.Item.Id, out var c) ? c : 0) / years));
                }
                // Each month's figure is the median for that month on its own, so the curve need
                // not follow any single run.
                gr.MonthHeads = Enumerable.Range(0, months).Select(t => SimRange.Of(outs.Select(o => o.Heads[t])).P50).ToArray();

                res.Groups.Add(gr);
            }

            res.Revenue = SimRange.Of(revenueRuns);
            res.Costs = SimRange.Of(costRuns);
            // Margin is taken per run before the percentiles, so its P50 need not equal the
            // revenue P50 minus the cost P50.
            res.Margin = SimRange.Of(Enumerable.Range(0, runs).Select(k => revenueRuns[k] - costRuns[k]));
            res.Deaths = SimRange.Of(deathsFarmRuns);
            res.MonthHeads = Enumerable.Range(0, months)
                .Select(t => SimRange.Of(headRuns.Select(h => h[t])).P50).ToArray();
            // An empty group list still returns a result, with zero ranges and one note.
            if (res.Groups.Count == 0) { res.Notes.Add("No group to simulate."); }
            return res;
        }

        // ===== built-in model =====

        private sealed class SimDisease
        {
            public DiseaseItem Item;
            public bool Protected;
            /// <summary>
            /// Indexed by calendar month 0–11. Each value is a per-head chance for that month,
            /// after drivers, hygiene and prevention, capped at 0.5.
            /// </summary>
            public double[] MonthlyRisk = new double[12];
        }

        /// <summary>
        /// Per-group parameters built once by Context. Simulate only reads them, so one Ctx serves
        /// every run.
        /// </summary>
        private sealed class Ctx
        {
            public AnimalSpecies Sp;
            public AnimalBreed Breed;
            public LivestockGroup Group;
            public HerdScenario Sc;
            public DateTime Start;
            public bool Poultry;

            /// <summary>
            /// F0, M0, R0 and Y0 are the starting females, males, replacements and young. Target is
            /// the number of breeding females plus replacements the herd is held to.
            /// </summary>
            public int F0, M0, R0, Y0, StartHeads, Target;
            /// <summary>
            /// Stage lengths in months. Weaning, ToAdult and Fattening set the lengths of the
            /// young, replacement and fattening cohort arrays in Simulate. Lactation is the milking
            /// window after a birth.
            /// </summary>
            public int Weaning, ToAdult, Fattening, Lactation;
            public int? MatingMonth;
            /// <summary>
            /// Months from the mating month to the births.
            /// </summary>
            public int BirthOffset;
            public bool TwoBirthMonths;
            public double YoungPerBirth, Fertility;
            public double AdultMortality, YoungMortality, Culling;
            public double FemaleKg, MaleKg, SaleKg, PriceLive, CullPrice;
            public double MilkPrice, EggPrice;
            public double MilkLDay, EggsPerYear, MilkSoldShare;
            public double Wage, ManurePerAdultYear;
            public bool SellEggs, BuyStock, NaturalMating;
            public double MalesPer100;
            /// <summary>
            /// Each hatch is a calendar month plus the number of eggs set, and it repeats every
            /// year of the horizon.
            /// </summary>
            public List<(int Month, int N)> Hatches = new List<(int, int)>();

            /// <summary>
            /// Indexed 0–11; Heat takes a month number from 1 to 12.
            /// </summary>
            public bool[] HeatMonth = new bool[12];
            public List<SimDisease> Diseases = new List<SimDisease>();

            /// <summary>
            /// Feed cost per head per day for each class, by calendar month. Simulate multiplies it
            /// by the days in the month.
            /// </summary>
            public double[] CostF = new double[12], CostM = new double[12], CostR = new double[12],
                CostY = new double[12];
            public double FeedFactor = 1;
            public bool Heat(int m) { return HeatMonth[m - 1]; }
            public List<string> Notes = new List<string>();
            public string CalibrationNote;
        }

        private sealed class RunOut
        {
            public double Revenue, Feed, Health, Other;
            public double MeatKg, MilkL, Eggs, Born, Sold, Deaths;
            public double[] Heads;
            public Dictionary<string, double> DeathsBy = new Dictionary<string, double>();
            public Dictionary<string, double> Cases = new Dictionary<string, double>();

            /// <summary>
            /// Counts of zero or less are ignored, so a cause that never killed an animal never
            /// gets a key.
            /// </summary>
            public void Dead(string cause, int n)
            {
                if (n <= 0) { return; }
                Deaths += n;
                DeathsBy[cause] = (DeathsBy.TryGetValue(cause, out var d) ? d : 0) + n;
            }
        }

        /// <summary>
        /// Assumed share of the year in which each driver is active. Context divides a disease's
        /// monthly boost by the matching average, so the yearly rate stays near the base risk.
        /// </summary>
        private static readonly Dictionary<string, double> TypicalShare = new Dictionary<string, double>
        {
            ["heat"] = 0.25, ["rain"] = 0.33, ["cold"] = 0.25, ["vectors"] = 0.40
        };

        private static Ctx Context(WelroViaProject project, LivestockData data, LivestockGroup g,
            AnimalSpecies sp, AnimalBreed breed, HerdScenario sc, DateTime start, FarmFeeding feeding,
            List<GroupHousing> housing, FeedLibrary feeds, DiseaseLibrary dis)
        {
            var h = sp.Herd;
            var rp = sp.Reproduction;
            var c = new Ctx { Sp = sp, Breed = breed, Group = g, Sc = sc, Start = start, Poultry = sp.IsPoultry };

            // A farm price overrides the fallback only when its key is present and the value is
            // zero or more.
            double Price(string key, double fallback)
            {
                return data.Prices != null && data.Prices.TryGetValue(key, out var price) && price >= 0 ? price : fallback;
            }

            // Called without a library, so the head split comes from the default library whatever
            // Run was given.
            var counts = LivestockHousingCheck.Heads(data, g, start);
            c.F0 = counts["female"]; c.M0 = counts["male"]; c.R0 = counts["replacement"]; c.Y0 = counts["young"];
            c.StartHeads = c.F0 + c.M0 + c.R0 + c.Y0;
            // Target is the females plus half the replacements, times the herd scale (floored at
            // 0.1). For example, 20 females, 6 replacements and scale 1.5 give (20 + 3) × 1.5 =
            // 34.5, which rounds to 34 under banker's rounding. The females then scale to 30.
            c.Target = (int)Math.Round((c.F0 + c.R0 * 0.5) * Math.Max(0.1, sc.HerdScale));
            // scale up the base herd at the start
            if (sc.HerdScale > 1.001) { c.F0 = (int)Math.Round(c.F0 * sc.HerdScale); }

            if (c.Poultry)
            {
                // Poultry stage lengths come from days and weeks divided by 30.4 and rounded, with
                // a minimum of one month. For example, 42 days gives 1.38, which becomes 1.
                c.Weaning = Math.Max(1, (int)Math.Round(rp.OutdoorFromDays / 30.4));
                // For example, laying from 20 weeks is 140 / 30.4 = 4.6, which rounds to 5. Taking
                // away the 1-month young stage leaves 4 months as replacements.
                c.ToAdult = Math.Max(1, (int)Math.Round((breed?.LayingStartWeeks ?? rp.LayingStartWeeks) * 7 / 30.4) - c.Weaning);
                // Zero fattening months send unkept young straight to sale. For example, a sale at
                // 84 days is 2.76, rounded to 3, minus 1 gives 2 months of fattening.
                c.Fattening = Math.Max(0, breed?.SaleDays != null
                    ? (int)Math.Round(breed.SaleDays.Value / 30.4) - c.Weaning
                    : breed?.FatteningMonths ?? 0);
                c.EggsPerYear = breed?.EggsPerYear ?? 0;
                // The group's purpose overrides the breed's; only "meat" stops egg sales.
                c.SellEggs = (g.Purpose ?? breed?.Purpose) != "meat";
                c.EggPrice = Price($"{g.BreedId}:egg_price", breed?.EggPrice ?? 0.50);
                var plan = g.Plan ?? new BreedingPlan();
                // Only the month of each batch is kept. Batches are spaced BatchEveryDays apart,
                // at least one batch is made, and each batch sets 12 eggs unless the plan gives a
                // positive number.
                var hatchStart = ManagementDates.Parse(plan.MatingStart);
                if (hatchStart != null)
                {
                    for (int b = 0; b < Math.Max(1, plan.Batches); b++)
                    {
                        var when = hatchStart.Value.AddDays(b * Math.Max(1, plan.BatchEveryDays));
                        c.Hatches.Add((when.Month, plan.EggsPerBatch > 0 ? plan.EggsPerBatch : 12));
                    }
                }
                // Poultry flocks are topped up to Target by purchase in every month they fall
                // short.
                c.BuyStock = true;
                if (c.Hatches.Count == 0) { c.Notes.Add("No hatch planned: the hens are replaced by buying point-of-lay pullets."); }
            }
            else
            {
                c.Weaning = Math.Max(1, (int)Math.Round((breed?.WeaningDays ?? rp.WeaningDays) / 30.4));
                // Months from weaning to first mating. The result is at least 1, so a first mating
                // at or before weaning still leaves a replacement stage.
                c.ToAdult = Math.Max(1, rp.FirstMatingMonths - c.Weaning);
                c.Fattening = Math.Max(0, breed?.FatteningMonths ?? 0);
                c.Lactation = Math.Max(c.Weaning, (int)Math.Round((breed?.LactationDays ?? breed?.WeaningDays ?? rp.WeaningDays) / 30.4));

                var plan = g.Plan ?? new BreedingPlan();
                var planStart = ManagementDates.Parse(plan.MatingStart);
                // The mating month is chosen in order: the scenario override, then the plan's
                // start month unless the method is "none", then (for individual groups) the month
                // of the last recorded mating or insemination.
                c.MatingMonth = sc.MatingMonth ?? (plan.Method != "none" ? planStart?.Month : null);
                if (c.MatingMonth == null && g.Individual)
                {
                    var last = data.Events.Where(e => e.GroupId == g.Id && (e.Type == "mating" || e.Type == "insemination"))
                        .Select(e => ManagementDates.Parse(e.Date)).Where(d => d != null).OrderBy(d => d).LastOrDefault();
                    c.MatingMonth = last?.Month;
                }
                if (c.MatingMonth == null) { c.Notes.Add("No breeding plan: no births simulated. Set a plan in the Breeding calendar."); }
                int matingDays = plan.MatingDays ?? rp.MatingDays;
                c.NaturalMating = plan.Method != "ai";
                // Births are centred half a mating period after mating starts. For example, 42
                // mating days and 150 days of gestation give (21 + 150) / 30.4 = 5.6, so births
                // fall 6 months after the mating month.
                c.BirthOffset = (int)Math.Round((matingDays / 2.0 + rp.GestationDays) / 30.4);
                // Mating periods longer than 30 days split births evenly over two consecutive
                // months.
                c.TwoBirthMonths = matingDays > 30;
                c.MalesPer100 = rp.MalesPer100Females;
                c.MilkLDay = breed?.MilkLDay ?? 0;
                string purpose = g.Purpose ?? breed?.Purpose;
                // Cattle sell a fixed 0.9 of their milk. Other species sell the part of lactation
                // after weaning. For example, 6 months of lactation with 3 months of weaning gives
                // 0.5. "mixed" halves this, and any other purpose sells none.
                double milkOut = sp.Id == "cattle" ? 0.9 : Math.Max(0, (c.Lactation - c.Weaning) / (double)Math.Max(1, c.Lactation));
                c.MilkSoldShare = purpose == "milk" ? milkOut : purpose == "mixed" ? milkOut * 0.5 : 0;
                c.MilkPrice = Price($"{sp.Id}:milk_price_l", h.MilkPriceL);
            }
            c.YoungPerBirth = breed?.YoungPerBirth ?? rp.YoungPerBirth;
            // A zero or negative figure would stop all live young, so it becomes 1.
            if (c.YoungPerBirth <= 0) { c.YoungPerBirth = 1; }

            // Female weight defaults to 50 kg. Male weight defaults to the female weight, and sale
            // weight defaults to 60% of it.
            c.FemaleKg = breed != null && breed.AdultKg.TryGetValue("female", out var fk) ? fk : 50;
            c.MaleKg = breed != null && breed.AdultKg.TryGetValue("male", out var mk) ? mk : c.FemaleKg;
            c.SaleKg = breed != null && breed.SaleKg > 0 ? breed.SaleKg : c.FemaleKg * 0.60;
            c.PriceLive = Price($"{g.BreedId}:price_kg_live", breed?.PriceKgLive ?? 15.0);
            c.CullPrice = Price($"{sp.Id}:cull_price_kg", h.CullPriceKg);
            c.Culling = h.Culling;
            // High-laying hens (200 eggs a year or more) are culled at least at 80% of the yearly
            // turnover implied by the laying period. For example, 72 laying weeks give 52 / 72 ×
            // 0.8 = 0.58 per year.
            if (c.Poultry && (breed?.EggsPerYear ?? 0) >= 200 && sp.Reproduction.LayingWeeks > 0)
            {
                c.Culling = Math.Max(h.Culling, 52.0 / sp.Reproduction.LayingWeeks * 0.8);
            }

            // The hourly wage is the daily wage over 8 hours, or 6.25 when none is set. The
            // "labour_h" price overrides either.
            double wage = project.Management?.Settings?.DailyWage > 0 ? project.Management.Settings.DailyWage / 8.0 : 6.25;
            c.Wage = Price("labour_h", wage);

            // climate per month
            var cl = LivestockClimate.Assess(project, g.BreedId);
            var monthly = project.ClimateDataset?.Monthly;
            var months2 = new Dictionary<string, bool[]>
            {
                ["heat"] = new bool[12], ["rain"] = new bool[12], ["cold"] = new bool[12], ["vectors"] = new bool[12]
            };
            for (int m = 1; m <= 12; m++)
            {
                var lm = cl.Months[m - 1];
                // A heat month needs heat level 2 or more and at least 5 days that are moderate or
                // worse.
                months2["heat"][m - 1] = lm.Level >= 2 && lm.DaysModerate + lm.DaysSevere + lm.DaysDanger >= 5;
                var here = monthly?.FirstOrDefault(x => x.Month == m);
                var prev = monthly?.FirstOrDefault(x => x.Month == (m == 1 ? 12 : m - 1));
                // A month missing from the climate dataset keeps its rain, cold and vector flags
                // false.
                if (here != null)
                {
                    months2["rain"][m - 1] = sp.RainMudMm > 0 && here.RainfallMm > sp.RainMudMm;
                    months2["cold"][m - 1] = (here.TminC.HasValue && here.TminC.Value < 5);
                    double temp = here.TminC.HasValue && here.TmaxC.HasValue
                        ? (here.TminC.Value + here.TmaxC.Value) / 2.0 : 0;
                    // Vectors need a mean temperature of at least 18 °C and at least 10 mm of rain
                    // this month or the month before. A missing Tmin or Tmax counts as 0 °C, so
                    // the flag stays off.
                    months2["vectors"][m - 1] = temp >= 18 && (here.RainfallMm >= 10 || (prev?.RainfallMm ?? 0) >= 10);
                }
            }
            // Only the heat flags travel to Simulate. The other flags are used just below to shape
            // disease risk.
            c.HeatMonth = months2["heat"];
            if (!cl.HasClimate) { c.Notes.Add("No climate data: the seasons of the diseases and the heat effects are left out."); }

            // crowding is in the warnings of Space and Housing
            bool crowded = housing != null && housing.FirstOrDefault(x => x.Group == g)?.Findings.Any(f => f.Severity >= 3) == true
                || sc.HerdScale > 1.15;

            // calibration in follow-the-farm mode
            var (factorD, birthF, note) = Calibration(data, g, sp, breed, start, sc.UseRecords);
            // factorD scales adult and young mortality and every disease risk. The birth factor
            // scales fertility. Young mortality is capped at 0.6 after scaling.
            c.CalibrationNote = note;
            c.AdultMortality = h.AdultMortality * factorD;
            c.YoungMortality = Math.Min(0.6, h.YoungMortality * factorD);

            // The shortfall is clamped to 0–60%. For example, a 20% shortfall cuts feed to 0.8 and
            // fertility by 0.8 × 0.2, so fertility is multiplied by 0.84.
            double shortfall = Math.Max(0, Math.Min(0.6, sc.FeedShortPct / 100.0));
            c.FeedFactor = 1 - shortfall;
            c.Fertility = Math.Min(0.99, h.Fertility * birthF * (1 - 0.8 * shortfall));
            // Poultry fertility is the hatch rate times the birth factor, clamped to 0.1–0.99. The
            // feed shortfall does not reduce it.
            if (c.Poultry) { c.Fertility = Math.Min(0.99, Math.Max(0.1, h.HatchRate * birthF)); }

            double hygieneFactor = sc.Hygiene == "good" ? 0.8 : sc.Hygiene == "poor" ? 1.3 : 1.0;

            foreach (var d in dis.For(sp.Id))
            {
                // A farm figure under "species:disease" replaces the library risk.
                double baseRisk = (data.DiseaseRisks != null && data.DiseaseRisks.TryGetValue($"{sp.Id}:{d.Id}", out var r)) ? r : d.Risk;
                // "all" protects against every disease, and "plan" protects against all but the
                // group's NoPrevention list. Any other value leaves the group unprotected.
                bool prot = sc.Prevention == "all" || (sc.Prevention == "plan" && !(g.NoPrevention ?? new List<string>()).Contains(d.Id));
                var sd = new SimDisease { Item = d, Protected = prot };
                double season = 1;
                foreach (var dv in d.Drivers)
                {
                    // For example, a heat driver of 2.0 with share 0.25 gives season 1.25. Heat
                    // months then run at 2 / 1.25 = 1.6 and other months at 0.8. With three heat
                    // months the yearly average is (4.8 + 7.2) / 12 = 1.0.
                    if (TypicalShare.TryGetValue(dv.Key, out var share2)) { season *= 1 + (dv.Value - 1) * share2; }
                }
                for (int m = 0; m < 12; m++)
                {
                    double month = 1;
                    foreach (var dv in d.Drivers)
                    {
                        // Crowding applies in every month when the group is crowded. It has no
                        // TypicalShare entry, so it is not normalised and raises the yearly rate.
                        if (dv.Key == "crowding") { if (crowded) { month *= dv.Value; } continue; }
                        // Drivers with keys other than the four climate flags and crowding have no
                        // effect.
                        if (!months2.TryGetValue(dv.Key, out var flags) || !flags[m]) { continue; }
                        // More shade halves the excess of a heat driver; for example, 2.0 becomes
                        // 1.5.
                        double value = dv.Key == "heat" && sc.MoreShade ? 1 + (dv.Value - 1) * 0.5 : dv.Value;
                        month *= value;
                    }
                    double hygieneNow = d.Id == "heat_stroke" || d.Id == "predators" ? 1 : hygieneFactor;
                    // For example, a base risk of 0.12 with factorD 1, no active drivers or
                    // hygiene change, and 50% efficacy under protection gives 0.12 / 12 × 0.5 =
                    // 0.005 per head per month.
                    sd.MonthlyRisk[m] = Math.Min(0.5, baseRisk * factorD / 12.0 * month / season * hygieneNow * (prot ? 1 - d.Efficacy : 1));
                }
                c.Diseases.Add(sd);
            }

            var gf = feeding?.Groups.FirstOrDefault(x => x.Group == g);
            if (gf != null)
            {
                foreach (var fm in gf.Months)
                {
                    // Months with no feeding record keep zero costs, so their feed costs nothing
                    // in Simulate.
                    int m = fm.Start.Month - 1;
                    // Head-weighted average ration cost over the given stages. For example, 10
                    // head at 2.0 and 30 head at 1.0 give (20 + 30) / 40 = 1.25. It returns zero
                    // when no stage has both heads and a ration.
                    double Cost(params string[] stages)
                    {
                        double heads = 0, amount = 0;
                        foreach (var st in stages)
                        {
                            if (!fm.Heads.TryGetValue(st, out var n) || !fm.Rations.TryGetValue(st, out var ra)) { continue; }
                            heads += n; amount += n * ra.Cost;
                        }
                        return heads > 0 ? amount / heads : 0;
                    }
                    if (c.Poultry)
                    {
                        c.CostF[m] = Cost("female"); c.CostM[m] = Cost("male"); c.CostR[m] = Cost("replacement"); c.CostY[m] = Cost("young");
                        // Missing class costs fall back to shares of the female cost: replacements
                        // 0.7, young 0.3, and males equal to females.
                        if (c.CostR[m] == 0) { c.CostR[m] = c.CostF[m] * 0.7; }
                        if (c.CostY[m] == 0) { c.CostY[m] = c.CostF[m] * 0.3; }
                        if (c.CostM[m] == 0) { c.CostM[m] = c.CostF[m]; }
                    }
                    else
                    {
                        // Female cost averages every reproductive phase by heads. Males without
                        // their own ration default to 1.2 times the female cost.
                        c.CostF[m] = Cost("maintenance", "flushing", "late_pregnancy", "lactation");
                        c.CostM[m] = Cost("male"); c.CostR[m] = Cost("replacement"); c.CostY[m] = Cost("young");
                        if (c.CostM[m] == 0) { c.CostM[m] = c.CostF[m] * 1.2; }
                        if (c.CostR[m] == 0) { c.CostR[m] = c.CostF[m] * 0.7; }
                        if (c.CostY[m] == 0) { c.CostY[m] = c.CostF[m] * 0.3; }
                    }
                }
            }
            if (gf != null && gf.AverageHeads > 0)
            {
                // Adult equivalents use the females already scaled by HerdScale. For example, 20
                // females, 1 male, 5 replacements and 8 young give 20 + 1 + 3 + 2 = 26.
                double eqAdults = Math.Max(1, c.F0 + c.M0 + 0.6 * c.R0 + 0.25 * c.Y0);
                c.ManurePerAdultYear = gf.ManureValue / eqAdults;
            }
            return c;
        }

        /// <summary>Follow-the-farm mode: the factor relative to the library so that the simulation follows the farm's records.</summary>
        public static (double Deaths, double Births, string Note) Calibration(LivestockData data, LivestockGroup g,
            AnimalSpecies sp, AnimalBreed breed, DateTime start, bool use = true)
        {
            if (!use)
            {
                return (1.0, 1.0, "The library's figures (the farm's records are not used in this scenario).");
            }
            var from = start.AddDays(-365);
            // Includes events filed under the group or under an animal currently in the group,
            // dated before the start. Undated events are dropped.
            var evs = data.Events.Where(e => (e.GroupId == g.Id || (e.AnimalId != null && data.Animal(e.AnimalId)?.GroupId == g.Id))
                && ManagementDates.Parse(e.Date) is DateTime dt && dt < start).ToList();
            // With no events the earliest date is the start itself, which fails the one-year check
            // below.
            var first = evs.Select(e => ManagementDates.Parse(e.Date).Value).DefaultIfEmpty(start).Min();
            var heads = LivestockHousingCheck.Heads(data, g, start);
            int stock = heads["female"] + heads["male"] + heads["replacement"];
            // Calibration needs a first record at least 300 days before the start and at least 10
            // adults. Young are not counted.
            if (first > start.AddDays(-300) || stock < 10)
            {
                return (1.0, 1.0, "The library's figures: a year of records and 10 head or more are needed to follow the farm.");
            }

            var recent = evs.Where(e => ManagementDates.Parse(e.Date).Value >= from).ToList();
            // Events without a count stand for one animal.
            double Count(LivestockEvent e) { return e.Number("count") ?? 1; }
            double deathsReal = recent.Where(e => e.Type == "death").Sum(Count);
            // Expected yearly deaths per adult head are background mortality plus each disease's
            // risk × death rate. Prevention efficacy is applied unless the disease is in
            // NoPrevention, and young-only diseases are left out. It reads DiseaseLibrary.Default
            // and library risks, not Run's library or farm overrides.
            double deathsExp = sp.Herd.AdultMortality
                + DiseaseLibrary.Default.For(sp.Id).Where(d => !d.YoungOnly).Sum(d => d.Risk * d.Deaths
                    * (g.NoPrevention?.Contains(d.Id) == true ? 1 : 1 - d.Efficacy));
            // For example, 3 recorded deaths on 30 head give 0.1. Against 0.05 expected, the
            // factor is 2.0, the upper clamp; the lower clamp is 0.5.
            double factorD = Math.Max(0.5, Math.Min(2.0, deathsExp > 0 ? deathsReal / stock / deathsExp : 1));

            // Counts live young where recorded, then the event count, then nothing.
            double born = recent.Where(e => e.Type == "birth" || e.Type == "hatch").Sum(e => e.Number("alive") ?? e.Number("count") ?? 0);
            int females = heads["female"];
            double factorB = 1;
            // Births are calibrated only for mammals. For example, 30 born to 20 females against
            // 0.9 × 1.5 = 1.35 gives 30 / 20 / 1.35 = 1.11, clamped to 0.6–1.3.
            if (born > 0 && females > 0 && !sp.IsPoultry)
            {
                double yearNorm = sp.Herd.Fertility * (breed?.YoungPerBirth ?? sp.Reproduction.YoungPerBirth);
                factorB = Math.Max(0.6, Math.Min(1.3, born / females / yearNorm));
            }
            return (factorD, factorB,
                $"Follows the farm's records of the last year: losses x{factorD:0.##}, births x{factorB:0.##}.");
        }

        private static RunOut Simulate(Ctx c, int months, Random rng)
        {
            var o = new RunOut { Heads = new double[months] };
            // ef and em are the adult females and males alive in this run.
            int ef = c.F0, em = c.M0;
            // Cohort arrays are indexed by months in the stage. The last slot is the one that
            // moves on next month, and youngG and fatG hold each cohort's growth multiplier.
            var replN = new int[c.ToAdult];
            var youngN = new int[c.Weaning];
            var youngG = Enumerable.Repeat(1.0, c.Weaning).ToArray();
            var fatN = new int[Math.Max(0, c.Fattening)];
            var fatG = Enumerable.Repeat(1.0, fatN.Length).ToArray();

            // Starting replacements are dealt round-robin across the replacement cohorts.
            for (int i = 0; i < c.R0; i++) { replN[i % replN.Length]++; }
            // Starting young all go into the middle cohort.
            if (c.Y0 > 0) { youngN[Math.Min(youngN.Length - 1, youngN.Length / 2)] += c.Y0; }

            // The arrays run 24 months past the horizon so births scheduled late in the horizon
            // still fit. fertility[r] is the share of females due to give birth in month r.
            var births = new int[months + 24];
            var fertility = new double[months + 24];
            double shade = c.Sp.Herd != null && c.Sc.MoreShade ? 0.5 : 1.0;
            var fig = c.Sp.Herd;

            // Matings that fell in the BirthOffset months before the start are seeded at full
            // fertility. For example, with a March start, an offset of 5 and December mating, back
            // = 3 gives at = 2, which is births in May.
            if (!c.Poultry && c.MatingMonth != null)
            {
                for (int back = 1; back <= c.BirthOffset; back++)
                {
                    if (c.Start.AddMonths(-back).Month != c.MatingMonth.Value) { continue; }
                    int at = c.BirthOffset - back;
                    if (c.TwoBirthMonths) { fertility[at] += c.Fertility * 0.5; fertility[at + 1] += c.Fertility * 0.5; }
                    else { fertility[at] += c.Fertility; }
                }
            }

            for (int r = 0; r < months; r++)
            {
                var date = c.Start.AddMonths(r);
                int mon = date.Month;
                int daysIn = DateTime.DaysInMonth(date.Year, mon);
                bool heat = c.Heat(mon);

                // mating -> births
                if (!c.Poultry && c.MatingMonth == mon && ef > 0)
                {
                    // Natural mating buys males to reach the ratio. For example, 45 females at 3
                    // per 100 need ceil(1.35) = 2 males.
                    if (c.NaturalMating && em < Math.Ceiling(ef * c.MalesPer100 / 100.0))
                    {
                        int buy = (int)Math.Ceiling(ef * c.MalesPer100 / 100.0) - em;
                        em += buy;
                        o.Other += buy * c.MaleKg * c.PriceLive;
                    }
                    // Heat cuts conception by the species heat loss, halved when there is more
                    // shade.
                    double rate = c.Fertility * (heat ? 1 - fig.HeatFertilityLoss * shade : 1);
                    int n = Binomial(rng, ef, rate);
                    int start2 = r + c.BirthOffset;
                    // Conceptions are stored as a share of the current females. At birth they are
                    // drawn again on the females then alive, so deaths during gestation lower
                    // births.
                    if (c.TwoBirthMonths) { fertility[start2] += n * 0.5 / Math.Max(1, ef); fertility[start2 + 1] += n * 0.5 / Math.Max(1, ef); }
                    else { fertility[start2] += (double)n / Math.Max(1, ef); }
                }
                if (fertility[r] > 0 && ef > 0)
                {
                    int pregnant = Binomial(rng, ef, Math.Min(1, fertility[r]));
                    // A fractional young-per-birth adds or removes one young per pregnancy with
                    // the fractional chance. Example: 1.5 adds one with p 0.5, and 0.8 removes one
                    // with p 0.2. The whole part of any extra young is added to every
                    // pregnancy.
                    double ypb = c.YoungPerBirth - 1;
                    int whole = ypb > 0 ? (int)Math.Floor(ypb) : 0;
                    int live = pregnant * (1 + whole) + (ypb > 0 ? Binomial(rng, pregnant, ypb - whole) : -Binomial(rng, pregnant, Math.Min(1, -ypb)));
                    // Records dams, not young, so the milk step counts lactating females.
                    births[r] = pregnant;
                    youngN[0] += live;
                    // The newborn cohort starts at full growth.
                    youngG[0] = 1;
                    o.Born += live;
                }
                if (c.Poultry)
                {
                    foreach (var h in c.Hatches)
                    {
                        // Hatches stop once no hens remain. Chicks are the eggs set times the
                        // hatch rate.
                        if (h.Month != mon || ef <= 0) { continue; }
                        int chicks = Binomial(rng, h.N, c.Fertility);
                        youngN[0] += chicks; youngG[0] = 1; o.Born += chicks;
                    }
                }

                // diseases
                double deadM = 0, deadY = 0, share = 0;
                // Adults include replacements, and young include fattening stock.
                int adults = ef + em + replN.Sum();
                int youngIn = youngN.Sum() + fatN.Sum();
                foreach (var sd in c.Diseases)
                {
                    double risk = sd.MonthlyRisk[mon - 1];
                    var d = sd.Item;
                    // Prevention is charged yearly per head, one twelfth each month, even in
                    // months with no risk.
                    if (sd.Protected && d.PreventionCost > 0) { o.Health += d.PreventionCost * (adults + youngIn) / 12.0; }
                    if (risk <= 0) { continue; }
                    // The share of adults ill times MilkLoss and EggLoss builds up into the
                    // month's milk and egg losses.
                    if (!d.YoungOnly && adults > 0)
                    {
                        int cases = Binomial(rng, adults, risk);
                        Plus(o.Cases, d.Id, cases);
                        o.Health += cases * d.Treatment;
                        deadM += (double)cases / adults * d.MilkLoss;
                        deadY += (double)cases / adults * d.EggLoss;
                        int dies = Binomial(rng, cases, d.Deaths);
                        RemoveAdults(rng, dies, ref ef, ref em, replN);
                        o.Dead(d.Id, dies);
                        // Recounted so the next disease draws only on survivors.
                        adults = ef + em + replN.Sum();
                    }
                    if (!d.AdultsOnly && youngIn > 0)
                    {
                        // Young run 1.5 times the adult risk, capped at 0.6, and are treated at
                        // half cost.
                        int cases = Binomial(rng, youngIn, Math.Min(0.6, risk * 1.5));
                        Plus(o.Cases, d.Id, cases);
                        o.Health += cases * d.Treatment * 0.5;
                        share += (double)cases / youngIn * d.GrowthLoss;
                        int dies = Binomial(rng, cases, d.YoungDeaths);
                        RemoveYoung(rng, dies, youngN, fatN);
                        o.Dead(d.Id, dies);
                        youngIn = youngN.Sum() + fatN.Sum();
                    }
                }

                // background mortality
                o.Dead("other", RemoveAdultsBackground(rng, ref ef, ref em, replN, c.AdultMortality / 12.0));
                // Spreads young mortality over the young stage so that survival across it equals 1
                // − YoungMortality. For example, 0.2 over 3 months gives 1 − 0.8^(1/3) = 0.072
                // each month.
                double pWeek = 1 - Math.Pow(1 - c.YoungMortality, 1.0 / Math.Max(1, c.Weaning));
                int gone = 0;
                for (int i = 0; i < youngN.Length; i++)
                {
                    int dies = Binomial(rng, youngN[i], pWeek);
                    youngN[i] -= dies; gone += dies;
                }
                // Fattening stock die at the adult background rate.
                for (int i = 0; i < fatN.Length; i++)
                {
                    int dies = Binomial(rng, fatN[i], c.AdultMortality / 12.0);
                    fatN[i] -= dies; gone += dies;
                }
                o.Dead("other", gone);

                // growth (heat, disease, feed shortage)
                double growthF = (1 - (heat ? fig.HeatGrowthLoss * shade : 0))
                    * (1 - Math.Min(0.5, share))
                    * (1 - 0.6 * (1 - c.FeedFactor));
                // Growth multipliers compound monthly. For example, a 0.1 heat loss, a 0.2 disease
                // share and feed at 0.8 give 0.9 × 0.8 × 0.88 = 0.63.
                for (int i = 0; i < youngG.Length; i++) { youngG[i] *= growthF; }
                for (int i = 0; i < fatG.Length; i++) { fatG[i] *= growthF; }

                // milk
                if (!c.Poultry && c.MilkLDay > 0)
                {
                    int lactating = 0;
                    // Lactating females are the dams that gave birth within the last Lactation
                    // months, capped at the females alive.
                    for (int b0 = Math.Max(0, r - c.Lactation + 1); b0 <= r; b0++) { lactating += births[b0]; }
                    lactating = Math.Min(ef, lactating);
                    double milk = lactating * c.MilkLDay * daysIn
                        * (1 - (heat ? fig.HeatMilkLoss * shade : 0))
                        * (1 - Math.Min(0.8, deadM))
                        * (1 - 0.8 * (1 - c.FeedFactor))
                        * c.MilkSoldShare;
                    o.MilkL += milk;
                    o.Revenue += milk * c.MilkPrice;
                }
                if (c.Poultry && c.SellEggs && c.EggsPerYear > 0)
                {
                    // Only adult females lay; replacements do not.
                    double eggs = ef * c.EggsPerYear / 12.0
                        * (1 - (heat ? fig.HeatEggLoss * shade : 0))
                        * (1 - Math.Min(0.8, deadY))
                        * (1 - 0.8 * (1 - c.FeedFactor));
                    o.Eggs += eggs;
                    o.Revenue += eggs * c.EggPrice;
                }

                // feed
                int m = mon - 1;
                // Fattening stock eat at the replacement cost, and the whole bill shrinks with the
                // feed shortfall.
                o.Feed += daysIn * (ef * c.CostF[m] + em * c.CostM[m] + replN.Sum() * c.CostR[m]
                    + youngN.Sum() * c.CostY[m] + fatN.Sum() * c.CostR[m]) * c.FeedFactor;

                // vet and labour
                int head = ef + em + replN.Sum();
                int heads = youngN.Sum() + fatN.Sum();
                o.Health += fig.VetTnd * head / 12.0;
                // Young count as half an adult for labour and other costs, and as a quarter for
                // manure.
                o.Other += (fig.LabourH * c.Wage + fig.OtherTnd) * (head + 0.5 * heads) / 12.0;
                o.Revenue += c.ManurePerAdultYear * (head + 0.25 * heads) / 12.0;

                // ageing and sales
                int oldestYoung = youngN[youngN.Length - 1];
                double oldestG = youngG[youngG.Length - 1];
                // Shifts every cohort one month older, so the oldest values read above leave the
                // stage.
                for (int i = youngN.Length - 1; i > 0; i--) { youngN[i] = youngN[i - 1]; youngG[i] = youngG[i - 1]; }
                youngN[0] = 0; youngG[0] = 1;
                if (oldestYoung > 0)
                {
                    // About half of the oldest young are kept, up to the gap to Target. For
                    // example, 10 leaving, 6 drawn and a gap of 4 keep 4 and send 6 on.
                    int keep = Math.Min(Binomial(rng, oldestYoung, 0.5),
                        Math.Max(0, c.Target - ef - replN.Sum()));
                    replN[0] += keep;
                    int towards = oldestYoung - keep;
                    if (fatN.Length == 0) { Sell(c, o, towards, oldestG); }
                    else { fatN[0] += towards; fatG[0] = oldestG; }
                }
                // The oldest fattening cohort is sold at the growth it has built up.
                if (fatN.Length > 0)
                {
                    int done = fatN[fatN.Length - 1]; double doneG = fatG[fatG.Length - 1];
                    for (int i = fatN.Length - 1; i > 0; i--) { fatN[i] = fatN[i - 1]; fatG[i] = fatG[i - 1]; }
                    fatN[0] = 0; fatG[0] = 1;
                    Sell(c, o, done, doneG);
                }
                // Every maturing replacement joins the breeding females, and the male count is
                // unchanged.
                int oldestRepl = replN[replN.Length - 1];
                for (int i = replN.Length - 1; i > 0; i--) { replN[i] = replN[i - 1]; }
                replN[0] = 0;
                ef += oldestRepl;

                // Culled females sell at adult female weight times the cull price.
                int cullAdult = Binomial(rng, ef, c.Culling / 12.0);
                ef -= cullAdult;
                o.Revenue += cullAdult * c.FemaleKg * c.CullPrice;
                // Purchases cost 1.5 times the live sale value per head.
                if (c.BuyStock && ef + replN.Sum() < c.Target)
                {
                    int buy = c.Target - ef - replN.Sum();
                    ef += buy;
                    o.Other += buy * c.SaleKg * c.PriceLive * 1.5;
                }

                o.Heads[r] = ef + em + replN.Sum() + youngN.Sum() + fatN.Sum();
            }
            return o;
        }

        /// <summary>
        /// Sale weight scales with the cohort's growth. For example, 5 head at 40 kg and growth 0.8
        /// sell 160 kg.
        /// </summary>
        private static void Sell(Ctx c, RunOut o, int n, double growth)
        {
            if (n <= 0) { return; }
            double kg = n * c.SaleKg * growth;
            o.Sold += n;
            o.MeatKg += kg;
            o.Revenue += kg * c.PriceLive;
        }

        private static void Plus(Dictionary<string, double> d, string k, double v)
        {
            d[k] = (d.TryGetValue(k, out var a) ? a : 0) + v;
        }

        /// <summary>
        /// Removes deaths one at a time, each picked uniformly over every adult head, and stops
        /// once none remain.
        /// </summary>
        private static void RemoveAdults(Random rng, int dead, ref int f, ref int m, int[] r)
        {
            for (int i = 0; i < dead; i++)
            {
                int total = f + m + r.Sum();
                if (total <= 0) { return; }
                int pick = rng.Next(total);
                if (pick < f) { f--; continue; }
                pick -= f;
                if (pick < m) { m--; continue; }
                pick -= m;
                for (int k = 0; k < r.Length; k++)
                {
                    if (pick < r[k]) { r[k]--; break; }
                    pick -= r[k];
                }
            }
        }

        /// <summary>
        /// Draws deaths separately for females, males and each replacement cohort, so no class can
        /// lose more than it holds.
        /// </summary>
        private static int RemoveAdultsBackground(Random rng, ref int f, ref int m, int[] r, double p)
        {
            int deadF = Binomial(rng, f, p);
            int deadM = Binomial(rng, m, p);
            f -= deadF;
            m -= deadM;
            int dead = deadF + deadM;
            for (int i = 0; i < r.Length; i++)
            {
                int d = Binomial(rng, r[i], p);
                r[i] -= d; dead += d;
            }
            return dead;
        }

        /// <summary>
        /// Picks each death uniformly over young and fattening heads together.
        /// </summary>
        private static void RemoveYoung(Random rng, int dead, int[] y, int[] g)
        {
            for (int i = 0; i < dead; i++)
            {
                int total = y.Sum() + g.Sum();
                if (total <= 0) { return; }
                int pick = rng.Next(total);
                bool done = false;
                for (int k = 0; k < y.Length && !done; k++)
                {
                    if (pick < y[k]) { y[k]--; done = true; }
                    else { pick -= y[k]; }
                }
                for (int k = 0; k < g.Length && !done; k++)
                {
                    if (pick < g[k]) { g[k]--; done = true; }
                    else { pick -= g[k]; }
                }
            }
        }

        public static int Binomial(Random rng, int n, double p)
        {
            if (n <= 0 || p <= 0) { return 0; }
            if (p >= 1) { return n; }
            // Uses exact Bernoulli trials up to 60 head. Above that it uses a Box–Muller normal
            // approximation, rounded and clamped to 0..n.
            if (n <= 60)
            {
                int c = 0;
                for (int i = 0; i < n; i++) { if (rng.NextDouble() < p) { c++; } }
                return c;
            }
            double mean = n * p, sd = Math.Sqrt(n * p * (1 - p));
            // u1 is in (0, 1], so the logarithm is always finite.
            double u1 = 1 - rng.NextDouble(), u2 = rng.NextDouble();
            double gauss = Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
            return Math.Max(0, Math.Min(n, (int)Math.Round(mean + sd * gauss)));
        }
    }
}
