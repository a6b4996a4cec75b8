/*
 * Works out a farm's feeding for twelve months. Plan sets the month starts and gathers two kinds
 * of feed: the bought feeds from FarmFeeds and the home-grown forage from FarmOffer. Then, for
 * each group and month, it counts heads by stage and takes each stage's daily need from Need. It
 * either checks a hand-set ration with Check or solves the cheapest one with a linear program in
 * Optimise or OptimisePoultry. Each ration adds to the monthly kilos, the costs and the forage
 * used. Manure then adds nutrients and their value per group, and Snapshot reads back the first
 * months of a finished plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Project;

namespace RevitLandscapePlugin.Core.Livestock
{
    /// <summary>What each class needs per day, and the cheapest mix of the feeds the farm has that meets it.</summary>
    public static class LivestockFeeding
    {
        /// <summary>The share of females in late pregnancy or lactation; the rest stay in maintenance.</summary>
        private const double PregnantShare = 0.9;

        /// <summary>The farm's feed list, with price and monthly delivery. When none was set, the built-in default feeds,
        /// bought without a delivery limit.</summary>
        public static List<(FeedItem Feed, double Price, double? DeliveryKg)> FarmFeeds(LivestockData data, FeedLibrary lib = null)
        {
            lib = lib ?? FeedLibrary.Default;
            // A set list is resolved by id. Unknown ids and feeds marked FromFarm are dropped, so
            // home-grown forage reaches a ration only through FarmOffer. An empty list falls back
            // to the defaults at library price, with a null delivery meaning no monthly limit.
            if (data?.Feeds != null && data.Feeds.Count > 0)
                return data.Feeds.Select(f => (lib.Feed(f.FeedId), f.Price, f.KgPerMonth)).Where(x => x.Item1 != null && !x.Item1.FromFarm).ToList();
            return lib.Feeds.Where(f => f.Default && !f.FromFarm).Select(f => (f, f.Price, (double?)null)).ToList();
        }

        /// <summary>What one class of one species needs a day. <paramref name="stage"/> is a <see cref="FeedStages"/> name.</summary>
        public static StageNeed Need(AnimalSpecies sp, AnimalBreed breed, string stage)
        {
            // Adult weight of a class from the breed, or 50 kg when there is no breed or no entry
            // for that class.
            double Kg(string cls) => breed != null && breed.AdultKg.TryGetValue(cls, out var k) ? k : 50;
            var n = sp.Nutrition;

            if (sp.IsPoultry)
            {
                // A laying female uses the breed's grams a day when set. FeedKg keeps only the
                // part not foraged, e.g. 120 g with a forage share of 0.2 gives 0.096 kg.
                var day = stage == "female" && breed?.FeedGDay != null ? breed.FeedGDay.Value : AnimalNutrition.Get(n.FeedGDay, stage, 100);
                return new StageNeed
                {
                    Stage = stage,
                    FeedKg = day / 1000 * (1 - n.ForageShare),
                    Kcal = AnimalNutrition.Get(n.Kcal, stage, 2700),
                    CpPct = AnimalNutrition.Get(n.CpPct, stage, 16),
                    CaPct = AnimalNutrition.Get(n.CaPct, stage, 1),
                };
            }

            double fem = Kg("female");
            // Young stock get only creep feed and a body of 15% of the adult female, e.g. 9 kg for
            // a 60 kg ewe. They have no energy or protein need, so Totals leaves their met shares
            // unset.
            if (stage == "young") return new StageNeed { Stage = stage, CreepKg = n.CreepKg, BodyKg = fem * 0.15 };
            // A male weighs the breed's male weight, a replacement 60% of the female, and every
            // other stage the female weight.
            double body = stage == "male" ? Kg("male") : stage == "replacement" ? fem * 0.6 : fem;
            // Maintenance energy scales with metabolic weight, body to the 0.75, then by the
            // stage's factor; a 60 kg body gives about 21.6 times MaintMe.
            double me = n.MaintMe * Math.Pow(body, 0.75) * AnimalNutrition.Get(n.MeFactor, stage, 1);
            double milk = 0;
            if (stage == "lactation") { milk = breed?.MilkLDay ?? 0; me += milk * n.MePerLMilk; }
            // Growth energy for replacements: the daily gain in grams turned to kilos, times the
            // ME per kilo of gain.
            if (stage == "replacement") me += n.ReplacementGainG / 1000 * n.MePerKgGain;

            string eats = stage == "male" ? "male" : stage;
            // Maximum intake as a percent of body weight, 2.5% by default, so a 60 kg body eats up
            // to 1.5 kg of dry matter.
            double dmi = AnimalNutrition.Get(n.DmiPct, eats, 2.5) / 100 * body;
            // Expected intake is ME over 10, kept between 70% and 100% of the maximum. With dmi
            // 1.5 and ME 10 this gives max(1.05, 1.0) = 1.05 kg, so a 12% protein need is 12 × 10
            // × 1.05 = 126 g.
            double feed = Math.Max(0.7 * dmi, Math.Min(dmi, me / 10));
            return new StageNeed
            {
                Stage = stage, BodyKg = body, MeMj = me, MilkL = milk,
                DmiMaxKg = dmi, DmiMinKg = 0.7 * dmi,
                // g/day of the expected intake.
                CpG = AnimalNutrition.Get(n.CpPct, eats, 12) * 10 * feed,
            };
        }

        /// <summary>The cheapest ration, from an offer: what the plan buys. <see cref="Ration.EnergyMet"/> tells what it falls short
        /// by, so a farm short of feed can see it instead of reading a complete ration that was never there.</summary>
        public static Ration Optimise(AnimalSpecies sp, StageNeed need, IList<(FeedItem Feed, double Price, double Kg)> offer)
        {
            // The ration carries its need, so Totals can score it against that need.
            var r = new Ration { Stage = need.Stage, Need = need };

            // Poultry are fed a mix by share of the feed, with a calcium floor.
            if (sp.IsPoultry) return OptimisePoultry(need, offer, r);

            // Suckling lambs drink their mother.
            if (need.CreepKg > 0)
            {
                // Creep feed: the concentrate richest in protein.
                var co = offer.Where(o => o.Feed.ForRuminants && o.Feed.Kind == "concentrate").OrderByDescending(o => o.Feed.Cp).FirstOrDefault();
                // Creep kilos are as fed and are turned into dry matter here. Without any ruminant
                // concentrate on offer, the ration stays empty.
                if (co.Feed != null) Add(r, co.Feed, co.Price, need.CreepKg * co.Feed.Dm / 100);
                // Totals returns before setting EnergyMet or ProteinMet for creep rations.
                Totals(r, From(offer));
                return r;
            }

            // Only ruminant feeds with a quantity left are used; bought feeds arrive with 1e9 kg.
            var feeds = offer.Where(o => o.Feed.ForRuminants && o.Kg > 1e-6).ToList();
            if (feeds.Count == 0)
            {
                r.EnergyMet = r.ProteinMet = 0;
                r.Warnings.Add("No feed on the farm's list for these animals.");
                return r;
            }

            // Decision variables: kg of dry matter of each feed, then a shortfall of ME and one of CP,
            // so the program always has a solution.
            int n = feeds.Count, me = n, cp = n + 1;

            // Builds one constraint row: a coefficient per feed, then the ME and CP shortfall
            // columns.
            double[] Spine(Func<int, double> f, double meCoef = 0, double cpCoef = 0)
            {
                var row = new double[n + 2];
                for (int i = 0; i < n; i++) row[i] = f(i);
                row[me] = meCoef;
                row[cp] = cpCoef;
                return row;
            }

            var cost = new double[n + 2];
            // Cost per kilo of dry matter, e.g. a price of 0.30 at 88% dry matter costs 0.341. The
            // tie-break adds 0.0001 per index.
            for (int i = 0; i < n; i++) cost[i] = feeds[i].Price / (feeds[i].Feed.Dm / 100) + 0.0001 * i; // a hair to break ties between equal ones
            // These penalties sit far above feed prices, so the solver buys feed before it leaves
            // a gap.
            cost[me] = 50; cost[cp] = 0.5; // what a missing MJ and a missing gram cost

            var lp = new LinearProgram(cost);
            // Energy and protein met, dry matter within what the animals eat.
            lp.AtLeast(Spine(i => feeds[i].Feed.Me!.Value, meCoef: 1), need.MeMj);
            lp.AtLeast(Spine(i => feeds[i].Feed.Cp * 10, cpCoef: 1), need.CpG);
            // Together with the next row, this keeps total dry matter between 70% and 100% of the
            // maximum intake.
            lp.AtMost(Spine(_ => 1), need.DmiMaxKg);
            lp.AtLeast(Spine(_ => 1), need.DmiMinKg);

            double forageMin = sp.Nutrition.ForageMin;
            // Roughage must be at least ForageMin of the total. For example, with 0.4, 1 kg hay
            // and 1 kg barley give −0.6 + 0.4 = −0.2, which holds.
            lp.AtMost(Spine(i => forageMin - (feeds[i].Feed.Roughage ? 1 : 0)), 0);

            for (int j = 0; j < n; j++)
            {
                int jj = j;
                // Keeps each feed at or under its Max share of the total: x_j − Max × Σx ≤ 0.
                lp.AtMost(Spine(i => (i == jj ? 1 : 0) - feeds[jj].Feed.Max), 0);
                // And no more than the bag: a ration nobody can buy, kilo for kilo, is the right recipe and the wrong plan.
                if (feeds[j].Kg < 1e6) lp.AtMost(Spine(i => i == jj ? 1 : 0), feeds[j].Kg);
            }
            // A null result means the intake window, forage floor, share caps and quantity caps
            // cannot all hold at once.
            var x = lp.Solve();

            if (x == null)
            {
                r.Warnings.Add("The feeds on the list cannot make a balanced ration for these animals: add a roughage (hay or straw).");
                // An all-zero solution leaves the ration empty, so Totals scores it as nothing
                // met.
                x = new double[n + 2];
            }

            // Amounts under 0.1 g of dry matter are dropped as solver noise.
            for (int j = 0; j < n; j++) if (x[j] > 1e-4) Add(r, feeds[j].Feed, feeds[j].Price, x[j]);
            // Nutrients are looked up in the offer, where farm forage enters at price 0.
            Totals(r, From(offer));
            return r;
        }

        private static Ration OptimisePoultry(StageNeed need, IList<(FeedItem Feed, double Price, double Kg)> offer, Ration r)
        {
            // Only feeds marked for poultry take part.
            var feeds = offer.Where(o => o.Feed.ForPoultry).ToList();
            if (feeds.Count == 0)
            {
                r.EnergyMet = r.ProteinMet = 0;
                r.Warnings.Add("No poultry feed on the farm's list.");
                return r;
            }

            // Decision variables: the share of each feed in the mix, then a shortfall of energy and one of protein.
            int n = feeds.Count, e = n, p = n + 1;

            double[] Spine(Func<int, double> f, double eCoef = 0, double pCoef = 0)
            {
                var row = new double[n + 2];
                for (int i = 0; i < n; i++) row[i] = f(i);
                row[e] = eCoef;
                row[p] = pCoef;
                return row;
            }

            var cost = new double[n + 2];
            for (int i = 0; i < n; i++) cost[i] = feeds[i].Price + 0.0001 * i;
            // An energy shortfall costs 0.01 per kcal and a protein shortfall 1 per percentage
            // point.
            cost[e] = 0.01; cost[p] = 1;

            var lp = new LinearProgram(cost);
            // The shares add up to the whole mix.
            lp.AtMost(Spine(_ => 1), 1);
            // With the row above, the shares sum to exactly 1.
            lp.AtLeast(Spine(_ => 1), 1);
            // Energy needs only 97% of the target, e.g. 2619 kcal per kg for a 2700 need.
            lp.AtLeast(Spine(i => feeds[i].Feed.Kcal.Value, eCoef: 1), need.Kcal * 0.97);
            lp.AtLeast(Spine(i => Cp(feeds[i].Feed), pCoef: 1), need.CpPct);
            lp.AtLeast(Spine(i => Ca(feeds[i].Feed)), need.CaPct * 0.9);
            // Calcium stays within a band from 90% of the need up to the need plus 0.5, or plus
            // 0.8 when the need is 3% or more; a 4% need gives 3.6 to 4.8.
            lp.AtMost(Spine(i => Ca(feeds[i].Feed)), need.CaPct + (need.CaPct >= 3 ? 0.8 : 0.5));
            for (int j = 0; j < n; j++)
            {
                int jj = j;
                // No feed may exceed its own PoultryMax share.
                lp.AtMost(Spine(i => i == jj ? 1 : 0), feeds[jj].Feed.PoultryMax);
            }
            var x = lp.Solve();

            if (x == null)
            {
                r.Warnings.Add("The poultry feeds on the list cannot meet the calcium or the mix limits: add layer feed or limestone.");
                x = new double[n + 2];
                // Fall back on the one feed that may make up most of the mix, the cheaper of equals.
                var whole = feeds.OrderByDescending(f => f.Feed.PoultryMax).ThenBy(f => f.Price).First();
                x[feeds.IndexOf(whole)] = 1;
            }

            // A share times the daily feed gives kilos as fed, and the Dm% turns them into the dry
            // matter that Add expects.
            for (int j = 0; j < n; j++) if (x[j] > 1e-4) Add(r, feeds[j].Feed, feeds[j].Price, x[j] * need.FeedKg * feeds[j].Feed.Dm / 100);
            Totals(r, From(offer));
            return r;
        }

        /// <summary>
        /// Scores a ration given by hand in kilos as fed per feed id, and marks it with Engineer.
        /// </summary>
        public static Ration Check(AnimalSpecies sp, StageNeed need, Dictionary<string, double> kgAsFed, IList<(FeedItem Feed, double Price, double Kg)> offer, FeedLibrary lib = null)
        {
            lib = lib ?? FeedLibrary.Default;
            var r = new Ration { Stage = need.Stage, Need = need, Engineer = true };
            foreach (var kv in kgAsFed.Where(kv => kv.Value > 0))
            {
                var f = lib.Feed(kv.Key);
                // Ids missing from the library are skipped.
                if (f == null) continue;
                // The price is taken from the first offer with that id; with none, the default
                // tuple gives a price of 0.
                Add(r, f, offer.FirstOrDefault(o => o.Feed.Id == f.Id).Price, kv.Value * f.Dm / 100);
            }
            // Nutrients here come from the library, not the offer, so feeds outside the offer
            // still count.
            Totals(r, id => lib.Feed(id));
            // The intake, roughage and share warnings apply only to ruminants past the creep
            // stage.
            if (!sp.IsPoultry && need.CreepKg <= 0)
            {
                // Warns above 110% of the maximum intake.
                if (r.DmKg > need.DmiMaxKg * 1.1)
                    r.Warnings.Add($"More than the animals can eat: {r.DmKg:0.##} kg of dry matter for about {need.DmiMaxKg:0.##} kg.");
                double rough = r.Lines.Where(l => lib.Feed(l.FeedId)?.Roughage == true).Sum(l => l.KgDm);
                // Warns when roughage falls below 90% of the species' floor.
                if (r.DmKg > 0 && rough / r.DmKg < sp.Nutrition.ForageMin * 0.9)
                    r.Warnings.Add($"Little roughage: {rough / r.DmKg:0%} of the dry matter, at least {sp.Nutrition.ForageMin:0%} keeps the rumen healthy.");
                foreach (var l in r.Lines)
                {
                    var f = lib.Feed(l.FeedId);
                    // Warns when a feed exceeds its Max share by more than two points.
                    if (f != null && r.DmKg > 0 && l.KgDm / r.DmKg > f.Max + 0.02)
                        r.Warnings.Add($"{f.Name}: {l.KgDm / r.DmKg:0%} of the dry matter, keep it under {f.Max:0%}.");
                }
            }
            return r;
        }

        private static void Add(Ration r, FeedItem f, double price, double kgDm)
        {
            // Kilos as fed are dry matter over the DM fraction, e.g. 0.88 kg at 88% gives 1 kg.
            // The cost is then as fed times price.
            double af = kgDm / (f.Dm / 100);
            r.Lines.Add(new RationLine { FeedId = f.Id, Name = f.Name, KgDm = Math.Round(kgDm, 5), KgAsFed = Math.Round(af, 5), Cost = Math.Round(af * price, 5), FromFarm = f.FromFarm });
        }

        /// <summary>
        /// A missing id yields the default tuple, whose null Feed makes Totals add nothing for it.
        /// </summary>
        private static Func<string, FeedItem> From(IList<(FeedItem Feed, double Price, double Kg)> offer) => id => offer.FirstOrDefault(o => o.Feed.Id == id).Feed;

        private static void Totals(Ration r, Func<string, FeedItem> feed)
        {
            // Nutrients come from the feeds the ration was drawn from; an id not found adds
            // nothing.
            var n = r.Need;
            r.DmKg = Math.Round(r.Lines.Sum(l => l.KgDm), 3);
            if (n.FeedKg > 0)
            {
                // Poultry: the mix is judged per kilo as fed, against the daily feed.
                double af = r.Lines.Sum(l => l.KgAsFed);
                // Energy is weighted by kilos as fed. Protein and calcium are weighted by dry
                // matter, then divided by as fed, giving per-kilo-as-fed values that match Cp and
                // Ca.
                r.Kcal = af > 0 ? r.Lines.Sum(l => (feed(l.FeedId)?.Kcal ?? 0) * l.KgAsFed) / af : 0;
                r.CpPct = af > 0 ? r.Lines.Sum(l => (feed(l.FeedId)?.Cp ?? 0) * l.KgDm) / af : 0;
                r.CaPct = af > 0 ? r.Lines.Sum(l => (feed(l.FeedId)?.Ca ?? 0) * l.KgDm) / af : 0;
                // The share met also scales by how much is fed against the daily feed, capped at
                // 1.5. A mix at 2619 kcal fed in full against 2700 gives 0.97.
                r.EnergyMet = n.Kcal > 0 ? Math.Min(1.5, r.Kcal / n.Kcal * (af / n.FeedKg)) : 1;
                r.ProteinMet = n.CpPct > 0 ? Math.Min(1.5, r.CpPct / n.CpPct * (af / n.FeedKg)) : 1;
            }
            else
            {
                // Ruminant energy and protein are totals a day: ME per kilo of dry matter times
                // kilos, and CP% × 10 grams per kilo.
                r.MeMj = r.Lines.Sum(l => (feed(l.FeedId)?.Me ?? 0) * l.KgDm);
                r.CpG = r.Lines.Sum(l => (feed(l.FeedId)?.Cp ?? 0) * 10 * l.KgDm);
                if (n.CreepKg > 0) return; // measured by the mother's milk, which is not in the line
                // Capped at 1.5; a zero need counts as fully met.
                r.EnergyMet = n.MeMj > 0 ? Math.Min(1.5, r.MeMj / n.MeMj) : 1;
                r.ProteinMet = n.CpG > 0 ? Math.Min(1.5, r.CpG / n.CpG) : 1;
            }
        }

        /// <summary>The share of the period the females spend in each stage.</summary>
        public static Dictionary<string, double> FemaleStages(LivestockData data, LivestockGroup g, AnimalSpecies sp, AnimalBreed breed, DateTime start, DateTime end)
        {
            var r = sp.Reproduction;
            // Lactation length comes from the breed's lactation, else the breed's weaning, else
            // the species' weaning.
            int lactation = breed?.LactationDays ?? breed?.WeaningDays ?? r.WeaningDays;
            var days = new Dictionary<string, double>();
            // Each day adds 1/span, so a month's stage shares sum to about 1.
            int span = Math.Max(1, (end - start).Days);
            // A group without a mating plan is fed for maintenance all the time.
            var plan = g.Plan;
            DateTime? mating = ManagementDates.Parse(plan?.MatingStart);
            int matingSpan = plan?.MatingDays ?? r.MatingDays;

            for (var d = start; d < end; d = d.AddDays(1))
            {
                string state = "maintenance";
                double cull = 0;
                // With a yearly plan, the mating periods from two years before to one year after
                // the day's year are tried. Otherwise only the one mating date is tried. The
                // search stops at the first stage found.
                if (mating != null && plan!.Method != "none")
                    for (int off = -2; off <= 1 && state == "maintenance"; off++)
                    {
                        DateTime? period = plan.Yearly ? mating.Value.AddYears(d.Year - mating.Value.Year + off) : off == 0 ? mating.Value : DateTime.MinValue;
                        // Periods before the first mating are ignored.
                        if (period == null || period == DateTime.MinValue || period < mating.Value) continue;
                        // The due date is mid-mating plus gestation, e.g. 34 mating days and 150
                        // days of gestation give period + 167 days.
                        var due = period.Value.AddDays(matingSpan / 2.0 + r.GestationDays);
                        // Flushing covers all females, in the FlushingDays before mating starts.
                        if (r.FlushingDays > 0 && d >= period.Value.AddDays(-r.FlushingDays) && d < period) state = "flushing";
                        else if (d >= due.AddDays(-r.LatePregnancyDays) && d < due) { state = "late_pregnancy"; cull = PregnantShare; }
                        else if (d >= due && d < due.AddDays(lactation)) { state = "lactation"; cull = PregnantShare; }
                    }
                // Pregnancy and lactation hold for 90% of the females and the rest stay in
                // maintenance. On a 30-day month a lactation day adds 0.03 to lactation and 0.0033
                // to maintenance.
                if (cull > 0) { Plus(days, state, cull / span); Plus(days, "maintenance", (1 - cull) / span); }
                else Plus(days, state, 1.0 / span);
            }
            return days;
        }

        /// <summary>The stage of one animal on a day, from its recorded events; without any, maintenance.</summary>
        public static string AnimalStage(LivestockData data, LivestockAnimal a, AnimalSpecies sp, AnimalBreed breed, DateTime day)
        {
            var r = sp.Reproduction;
            int lactation = breed?.LactationDays ?? breed?.WeaningDays ?? r.WeaningDays;
            // Events match by animal id or, ignoring case, by its tag. Only those dated on or
            // before the day count, ordered by their date text.
            var events = data.Events.Where(e => e.AnimalId != null && (e.AnimalId == a.Id || (!string.IsNullOrEmpty(a.Tag) && string.Equals(e.AnimalId, a.Tag, StringComparison.OrdinalIgnoreCase))))
                .Where(e => ManagementDates.Parse(e.Date) is DateTime x && x <= day).OrderBy(e => e.Date).ToList();
            var birth = events.LastOrDefault(e => e.Type == "birth");
            var service = events.LastOrDefault(e => e.Type == "mating" || e.Type == "insemination");
            // A pregnancy check dated after the last service with a result starting "empty"
            // cancels that service.
            bool empty = service != null && events.Any(e => e.Type == "pregnancy_check" && string.CompareOrdinal(e.Date, service.Date) > 0 && (e.Text("result") ?? "").StartsWith("empty", StringComparison.OrdinalIgnoreCase));
            // A service counts only if no birth is recorded after it.
            if (service != null && !empty && (birth == null || string.CompareOrdinal(birth.Date, service.Date) < 0))
            {
                // Here the due date is the service date plus gestation, with no half mating span.
                var due = ManagementDates.Parse(service.Date)!.Value.AddDays(r.GestationDays);
                if (day >= due.AddDays(-r.LatePregnancyDays) && day < due) return "late_pregnancy";
            }
            // Pregnancy is tested first, so a female in late pregnancy during an earlier lactation
            // counts as late_pregnancy.
            if (birth != null && day < ManagementDates.Parse(birth.Date)!.Value.AddDays(lactation)) return "lactation";
            return "maintenance";
        }

        private static void Plus(Dictionary<string, double> d, string k, double v) => d[k] = (d.TryGetValue(k, out var x) ? x : 0) + v;

        /// <summary>The farm's feeding for twelve months from the given one: rations, feed bought, cost and manure.</summary>
        public static FarmFeeding Plan(WelroViaProject project, DateTime from, AnimalLibrary library = null, FeedLibrary feeds = null)
        {
            library = library ?? AnimalLibrary.Default;
            feeds = feeds ?? FeedLibrary.Default;
            var data = project.Livestock ?? new LivestockData();
            var plan = new FarmFeeding();
            // The plan always starts on the first of the given month.
            var first = new DateTime(from.Year, from.Month, 1);
            for (int m = 0; m < 12; m++) { plan.MonthStarts.Add(first.AddMonths(m)); plan.MonthKg.Add(new Dictionary<string, double>()); }

            var farmFeeds = FarmFeeds(data, feeds);
            // Groups whose breed the library cannot resolve to a species are left out.
            var active = data.Groups.Select(g => (G: g, S: library.Breed(g.BreedId))).Where(x => x.S.Item1 != null).ToList();
            // Livestock units are taken at the start date. Poultry count zero units, so they take
            // no share of the forage.
            var units = active.ToDictionary(x => x.Item1.Id, x => x.Item2.Item1.IsPoultry ? 0 : LivestockHousingCheck.Needs(data, x.Item1, from, library).LivestockUnits);
            double herd = units.Values.Sum();
            var supply = FarmOffer(project, data, active.Select(x => x.G).ToList(), units, feeds, plan.MonthStarts);
            // Only forage with some offer is listed. The arrays are shared with the holders, so
            // the UsedKgDm added later shows here too.
            plan.Supply.AddRange(supply.Values.Where(s => s.OfferKgDm.Sum() > 0).Select(s => new FarmSupply { FeedId = s.FeedId, OfferKgDm = s.OfferKgDm, UsedKgDm = s.UsedKgDm }));

            foreach (var (g, (sp, breed)) in active)
            {
                var gf = new GroupFeeding { Group = g, Species = sp, Breed = breed };
                double heads = 0, milkCost = 0;

                for (int m = 0; m < 12; m++)
                {
                    var month = new FeedMonth { Start = plan.MonthStarts[m] };
                    var next = month.Start.AddMonths(1);
                    // Heads are counted in the middle of the month.
                    var mid = month.Start.AddDays(14);
                    var n = LivestockHousingCheck.Heads(data, g, mid, library);

                    if (sp.IsPoultry)
                    {
                        foreach (var cls in AnimalClasses.All) if (n[cls] > 0) month.Heads[cls] = n[cls];
                    }
                    else
                    {
                        // Counted by tag, each active female whose class on the mid day is female
                        // is fed at her own stage.
                        if (data.CountsByTag(g))
                        {
                            // Each ewe eats her own need: the mated and the dry ones would average each other's condition away.
                            foreach (var a in data.Animals.Where(a => a.GroupId == g.Id && a.Active && a.ClassOn(mid, sp, breed) == "female"))
                                Plus(month.Heads, AnimalStage(data, a, sp, breed, mid), 1);
                        }
                        else if (n["female"] > 0)
                            foreach (var st in FemaleStages(data, g, sp, breed, month.Start, next)) Plus(month.Heads, st.Key, st.Value * n["female"]);
                        if (n["male"] > 0) month.Heads["male"] = n["male"];
                        if (n["replacement"] > 0) month.Heads["replacement"] = n["replacement"];
                        if (n["young"] > 0) month.Heads["young"] = n["young"];
                    }

                    foreach (var stage in month.Heads.Keys.ToList())
                    {
                        double head = month.Heads[stage];
                        // Stages with fewer than 0.05 heads get no ration.
                        if (head < 0.05) continue;
                        var need = Need(sp, breed, stage);
                        // Bought feeds are offered at 1e9 kg, i.e. without a quantity cap.
                        var offer = farmFeeds.Select(f => (f.Feed, f.Price, 1e9)).ToList();
                        // The farm's own feeds, by what the paddocks, fields and trees give that month, shared by livestock units.
                        if (!sp.IsPoultry && units[g.Id] > 0)
                        {
                            // A head's weight in units: young 0.25, replacements 0.6, the rest 1.
                            double per = sp.LivestockUnit * (stage == "young" ? 0.25 : stage == "replacement" ? 0.6 : 1);
                            foreach (var s in supply.Values)
                            {
                                // Pasture comes by group from FarmOffer; other forage is split by
                                // the group's share of the herd's units. For example, 3000 kg of
                                // stubble for 10 of 20 units gives 1500.
                                double give = s.FeedId == "pasture" ? s.OfferByGroup.TryGetValue(g.Id, out var by) ? by[m] : 0 : s.OfferKgDm[m] * units[g.Id] / Math.Max(1e-9, herd);
                                give /= month.Days;
                                // This is a per-head daily dry-matter cap at price 0. For example,
                                // 1500 kg over 30 days, for 1 unit a head in a 10-unit group,
                                // gives 5 kg.
                                if (give > 0) offer.Add((feeds.Feed(s.FeedId), 0, give * per / units[g.Id]));
                            }
                        }
                        // A ration set by hand for the group is checked, otherwise the cheapest one is worked out.
                        var rations = g.Rations != null && g.Rations.TryGetValue(stage, out var set) && set.Count > 0 ? Check(sp, need, set, offer, feeds) : Optimise(sp, need, offer);
                        month.Rations[stage] = rations;
                        foreach (var l in rations.Lines)
                        {
                            Plus(month.KgPerDay, l.FeedId, l.KgAsFed * head);
                            // Forage use is tallied in dry matter for all heads over the month.
                            if (supply.TryGetValue(l.FeedId, out var s)) s.UsedKgDm[m] += l.KgDm * head * month.Days;
                        }
                        // The cost of the ration as it stands on the farm's list, which is the number the farmer acts on.
                        month.CostPerDay += rations.Cost * head;
                        // Only lactating females add milk and the milk cost.
                        if (stage == "lactation") { month.MilkLPerDay += need.MilkL * head; milkCost += rations.Cost * head * month.Days; }
                    }

                    // Head-days, later divided by 365 for the average.
                    heads += month.Heads.Values.Sum() * month.Days;
                    gf.Months.Add(month);
                    foreach (var kv in month.KgPerDay) { Plus(gf.YearKg, kv.Key, kv.Value * month.Days); Plus(plan.MonthKg[m], kv.Key, kv.Value * month.Days); }
                    gf.YearCost += month.CostPerDay * month.Days;
                    plan.MonthCost[m] += month.CostPerDay * month.Days;
                    gf.MilkLYear += month.MilkLPerDay * month.Days;
                }

                gf.AverageHeads = heads / 365;
                // The group's purpose wins over the breed's.
                if ((g.Purpose ?? breed?.Purpose) == "milk" && gf.MilkLYear > 0) gf.CostPerLMilk = milkCost / gf.MilkLYear;

                // Manure uses the heads on the plan's start date.
                Manure(project, data, g, sp, feeds, gf, from, library);
                plan.Manure.N += gf.Manure.N; plan.Manure.P2O5 += gf.Manure.P2O5; plan.Manure.K2O += gf.Manure.K2O; plan.ManureValue += gf.ManureValue;
                plan.Groups.Add(gf);
            }

            // Rations that fall short, once for each group, stage and month.
            foreach (var gf in plan.Groups)
                foreach (var month in gf.Months)
                    foreach (var r in month.Rations.Values.Where(r => r.Short))
                    {
                        // Names energy when that falls under 0.95, and protein otherwise.
                        string w = gf.Group.Name + ": " + FeedStages.Label(r.Stage, gf.Species) + " short of " + (r.EnergyMet < 0.95 ? "energy" : "protein") + " in " + LivestockClimate.MonthWord(month.Start.Month) + ".";
                        // The check prevents duplicate warnings.
                        if (!plan.Warnings.Contains(w)) plan.Warnings.Add(w);
                    }

            // Warns once per feed, in the first month needing more than 105% of the monthly
            // delivery.
            foreach (var (feed, _, bag) in farmFeeds.Where(f => f.DeliveryKg != null))
                for (int m = 0; m < 12; m++)
                    if (plan.MonthKg[m].TryGetValue(feed.Id, out var kg) && kg > bag!.Value * 1.05)
                    { plan.Warnings.Add($"{feed.Name}: {kg:0} kg needed in {LivestockClimate.MonthWord(plan.MonthStarts[m].Month)}, {bag.Value:0} kg on hand."); break; }
            return plan;
        }

        /// <summary>The forage the farm grows, by month, in kilos of dry matter: grazing on the paddocks from the year's rain,
        /// the stubble of the cereal fields and the prunings of the olive trees.</summary>
        private static Dictionary<string, FarmSupplyHolder> FarmOffer(WelroViaProject project, LivestockData data, List<LivestockGroup> groups, Dictionary<string, double> units, FeedLibrary feeds, List<DateTime> months)
        {
            var f = feeds.Farm;
            var c = project.ClimateDataset;
            // The year's rain from the climate data, or 0 without it, which gives no grazing.
            double mm = c?.Monthly?.Sum(m => m.RainfallMm) ?? 0;

            var pasture = new Dictionary<string, FarmSupplyHolder>();
            var grazing = new FarmSupplyHolder("pasture");
            foreach (var h in data.Housings.Where(h => h.Kind == "pasture"))
            {
                // Only groups housed on this paddock that carry units share it.
                var on = groups.Where(g => g.HousingIds.Contains(h.Id) && units.TryGetValue(g.Id, out var u) && u > 0).ToList();
                if (on.Count == 0) continue;
                // Yield is hectares × mm of rain × kg DM per hectare per mm × used share, e.g. 2
                // ha, 500 mm, 4 and 0.5 give 2000 kg.
                double yield = LivestockHousingCheck.AreaM2(h) / 10000 * mm * f.PastureKgDmPerHaPerMm * f.PastureUsedShare;
                double herd = on.Sum(g => units[g.Id]);
                foreach (var g in on)
                {
                    if (!grazing.OfferByGroup.TryGetValue(g.Id, out var by)) grazing.OfferByGroup[g.Id] = by = new double[12];
                    // Spread over the months by their share, and split between groups by units.
                    for (int m = 0; m < 12; m++) by[m] += yield * f.PastureMonthShare[months[m].Month - 1] * units[g.Id] / herd;
                }
            }
            for (int m = 0; m < 12; m++) grazing.OfferKgDm[m] = grazing.OfferByGroup.Values.Sum(a => a[m]);
            pasture["pasture"] = grazing;

            // Stubble of the cereal fields, spread over the stubble months.
            double cereal_ha = project.Crops.Where(c => c.Boundary?.Count >= 3 && c.CropId != null && new[] { "wheat", "barley", "oat" }.Any(w => c.CropId.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
                .Sum(c => PolygonGeometry.AbsoluteArea(c.Boundary!.Select(b => new PointXY(b[0], b[1])).ToList())) / 10000;
            var stubble = new FarmSupplyHolder("stubble");
            if (cereal_ha > 0)
                for (int m = 0; m < 12; m++)
                    if (Array.IndexOf(f.StubbleMonths, months[m].Month) >= 0)
                        stubble.OfferKgDm[m] = cereal_ha * f.StubbleKgDmPerHa / f.StubbleMonths.Length;
            pasture["stubble"] = stubble;

            // Leaves of the pruned olive trees, eight years or older, spread over the pruning months.
            int olive = project.Plants.Count(p => p.Status != "remove" && p.AreaBoundary == null && p.PlantedYearsAgo >= 8 && (p.SpeciesId ?? "").IndexOf("olive", StringComparison.OrdinalIgnoreCase) >= 0);
            var leaves = new FarmSupplyHolder("olive_leaves");
            if (olive > 0)
                for (int m = 0; m < 12; m++)
                    if (Array.IndexOf(f.OlivePruningMonths, months[m].Month) >= 0)
                        leaves.OfferKgDm[m] = olive * f.OlivePruningKgDmPerTree / f.OlivePruningMonths.Length;
            pasture["olive_leaves"] = leaves;
            return pasture;
        }

        private static void Manure(WelroViaProject project, LivestockData data, LivestockGroup g, AnimalSpecies sp, FeedLibrary feeds, GroupFeeding gf, DateTime day, AnimalLibrary library)
        {
            var rate = feeds.Manure.Of(sp.Id);
            var n = LivestockHousingCheck.Heads(data, g, day, library);
            // Replacements and young stock count as a part of an adult.
            double adults = n["female"] + n["male"] + 0.6 * n["replacement"] + 0.25 * n["young"];
            var kinds = g.HousingIds.Select(id => data.Housing(id)?.Kind).Where(k => k != null).ToList();
            bool indoors = kinds.Any(k => HousingKinds.Roofed(k) || HousingKinds.Outdoor(k));
            bool grazed = kinds.Contains("pasture");
            // Indoor and pasture together give 0.5, indoor alone 0.9, pasture alone 0.2, and
            // neither 0.5.
            gf.ManureCollectedShare = indoors && grazed ? 0.5 : indoors ? 0.9 : grazed ? 0.2 : 0.5;
            gf.Manure = new NutrientKg
            {
                N = adults * rate.N * gf.ManureCollectedShare,
                P2O5 = adults * rate.P2O5 * gf.ManureCollectedShare,
                K2O = adults * rate.K2O * gf.ManureCollectedShare,
            };
            var p = feeds.Manure.Price;
            // The value is each nutrient's kilos times its price.
            gf.ManureValue = gf.Manure.N * p.N + gf.Manure.P2O5 * p.P2O5 + gf.Manure.K2O * p.K2O;
        }

        /// <summary>What each class of each group is fed in the first months of the plan, per head and in total.</summary>
        public static List<FeedPlanEntry> Snapshot(FarmFeeding plan, int months = 2)
        {
            var list = new List<FeedPlanEntry>();
            foreach (var gf in plan.Groups)
                foreach (var month in gf.Months.Take(months))
                {
                    // Month key as year and month, e.g. 2024-03.
                    var entry = new FeedPlanEntry { GroupId = gf.Group.Id, Month = month.Start.ToString("yyyy-MM") };
                    foreach (var kv in month.Rations)
                    {
                        string stage = kv.Key;
                        var r = kv.Value;
                        // Heads are rounded to whole animals; stages under half a head are
                        // skipped.
                        int head = (int)Math.Round(month.Heads.TryGetValue(stage, out var h) ? h : 0);
                        if (head <= 0) continue;
                        // Lines under 5 g as fed are left out.
                        foreach (var l in r.Lines.Where(l => l.KgAsFed >= 0.005))
                            entry.Lines.Add(new FeedPlanLine
                            {
                                FeedId = l.FeedId, Feed = l.Name, Who = stage, Heads = head,
                                KgPerHead = Math.Round(l.KgAsFed, 3), KgTotal = Math.Round(l.KgAsFed * head, 1),
                            });
                    }
                    list.Add(entry);
                }
            return list;
        }

        /// <summary>
        /// A dry-matter percent as fed, e.g. 18% protein at 88% dry matter gives 15.84%.
        /// </summary>
        private static double Cp(FeedItem f) => f.Cp * f.Dm / 100;
        private static double Ca(FeedItem f) => f.Ca * f.Dm / 100;
    }
}
