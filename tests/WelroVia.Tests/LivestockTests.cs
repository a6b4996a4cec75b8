/*
 * Runs the livestock Core calls against the shipped animal library and checks them with
 * hand-worked numbers. Most tests build a project with Farm, pass it with a start date and Lib to
 * one static call, and compare the result. The calls cover feeding plans and the linear-program
 * solver that costs rations, breeding calendars and the tasks they put on the management books,
 * climate grading, housing room checks, a seeded herd simulation, and loading and merging of the
 * user's own animal library. The user-library test changes AnimalUserLibrary.Path and reloads the
 * default library in its finally block, so later tests see the shipped data again.
 */
using System.Text.Json;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Livestock;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Project;

namespace WelroVia.Tests;

/// <summary>
/// Livestock (J33): the Core calls behind AnimalsWindow's pages and the animal library window.
/// AnimalLibrary.Default is process-wide, as the scene is, hence the shared collection.
/// </summary>
[Collection("Scene")]
public class LivestockTests
{
    /// <summary>
    /// Bundled holds only the shipped entries: the user-library test shows a saved breed joining
    /// Default but not Bundled. Reading Bundled keeps these numbers independent of any user library
    /// on disk.
    /// </summary>
    private static readonly AnimalLibrary Lib = AnimalLibrary.Bundled;

    /// <summary>
    /// Livestock starts as an empty LivestockData, so groups can be added at once. Called with no
    /// groups, it gives the empty farm that the simulation test runs.
    /// </summary>
    private static WelroViaProject Farm(params LivestockGroup[] groups)
    {
        var p = new WelroViaProject { Name = "Sheep farm", Livestock = new LivestockData() };
        p.Livestock.Groups.AddRange(groups);
        return p;
    }

    /// <summary>
    /// Ram is an expression-bodied property, so it computes the need of a barbarine male afresh on
    /// each read. Breed returns a pair, and only its Breed member is passed.
    /// </summary>
    private static StageNeed Ram => LivestockFeeding.Need(Lib.SpeciesById("sheep"), Lib.Breed("barbarine").Breed, "male");

    /// <summary>
    /// Each id becomes a tuple of the shipped feed, its library price and a third value of 1e9. A
    /// call with no ids gives an empty list, which is the no-feed case.
    /// </summary>
    private static List<(FeedItem, double, double)> Offer(params string[] ids) =>
        ids.Select(id => (FeedLibrary.Default.Feed(id), FeedLibrary.Default.Feed(id).Price, 1e9)).ToList();

    [Fact]
    public void The_cheapest_ration_for_rams_meets_their_protein_at_full_appetite_and_the_year_is_costed()
    {
        var p = Farm(new LivestockGroup { Name = "Rams", SpeciesId = "sheep", BreedId = "barbarine", Males = 10 });
        // Hay has no KgPerMonth, and barley has 30 kg a month; the warning below calls those 30 kg
        // what is on hand.
        p.Livestock!.Feeds = new() { new FarmFeed { FeedId = "oat_hay", Price = 0.45 }, new FarmFeed { FeedId = "barley", Price = 0.75, KgPerMonth = 30 } };

        var plan = LivestockFeeding.Plan(p, new DateTime(2025, 1, 1), Lib);
        // A 65 kg ram needs 0.45·65^0.75·1.2 = 12.36 MJ and 11 % protein of 1.236 kg: 135.98 g, and
        // eats at most 2.5 % of his weight, 1.625 kg of dry matter. Hay is the cheaper energy and
        // protein, but 1.625 kg of it gives 130 g: barley (35 g more a kg) makes up the 5.98 g.
        var ration = plan.Groups.Single().Months[0].Rations["male"];
        var kgDm = ration.Lines.ToDictionary(l => l.FeedId, l => l.KgDm);
        // A 1.625 kg dry-matter cap at 130 g of hay protein works out to 80 g a kg, and barley has
        // 115 g. The 5.98 g shortfall divided by the 35 g difference gives 0.1708 kg of barley,
        // and the 1.4542 kg left is hay.
        Assert.Equal(0.17083, kgDm["barley"], 3);
        Assert.Equal(1.45417, kgDm["oat_hay"], 3);
        // ProteinMet is the share of the protein need that is met, so 1.0 means the need is met
        // exactly.
        Assert.Equal(1.0, ration.ProteinMet, 3);
        Assert.False(ration.Short);
        // 0.1708/0.88 kg of barley at 0.75 and 1.4542/0.88 kg of hay at 0.45: 0.8892 a head a day.
        Assert.Equal(0.8892, ration.Cost, 3);
        // The year cost is the daily cost times 10 heads times 365, checked to whole units.
        Assert.Equal(0.8892 * 10 * 365, plan.Groups[0].YearCost, 0);
        // The group has only rams and no breeding stage, so the head count stays 10 all year.
        Assert.Equal(10, plan.Groups[0].AverageHeads, 9);
        // Ten rams eat 0.194 kg of barley a day each: 60 kg in January, twice the delivery.
        Assert.Equal(new[] { "Barley grain: 60 kg needed in Jan, 30 kg on hand." }, plan.Warnings);

        // Snapshot keeps the first 2 months of the plan. Each line gives kilograms as fed: dry
        // matter divided by 0.88, so 1.4542/0.88 = 1.652 kg of hay a head and 16.5 kg for ten
        // heads, rounded to one decimal.
        var saved = LivestockFeeding.Snapshot(plan, 2);
        Assert.Equal(new[] { "2025-01", "2025-02" }, saved.Select(e => e.Month));
        Assert.Equal(new[] { ("oat_hay", 10, 1.652, 16.5), ("barley", 10, 0.194, 1.9) },
            saved[0].Lines.Select(l => (l.FeedId, l.Heads, l.KgPerHead, l.KgTotal)));
    }

    [Fact]
    public void Ewes_are_fed_by_the_stage_their_mating_season_puts_them_in()
    {
        var p = Farm(new LivestockGroup
        {
            Name = "Ewes", SpeciesId = "sheep", BreedId = "barbarine", Females = 40,
            Plan = new BreedingPlan { MatingStart = "2025-06-01" },
        });
        // The plan starts in the month before mating, so month 0 holds flushing and month 6 holds
        // the births.
        var months = LivestockFeeding.Plan(p, new DateTime(2025, 5, 1), Lib).Groups.Single().Months;
        // Heads are weighted by days in each stage, so they come out as fractions; rounding to 6
        // places lets the dictionaries compare exactly.
        Dictionary<string, double> Heads(int i) => months[i].Heads.ToDictionary(kv => kv.Key, kv => Math.Round(kv.Value, 6));
        // Flushing the 21 days before mating; births due mid-mating plus 150 days, 23 Nov at noon,
        // after 42 days of late pregnancy, then 100 days of lactation: nine ewes in ten, the rest dry.
        Assert.Equal(new Dictionary<string, double> { ["maintenance"] = Math.Round(40 * 10 / 31.0, 6), ["flushing"] = Math.Round(40 * 21 / 31.0, 6) }, Heads(0));
        // 36 of the 40 ewes lamb and 4 stay dry on maintenance. November's 30 days split into 23
        // of late pregnancy (36 × 23/30 = 27.6) and 7 of lactation (36 × 7/30 = 8.4).
        Assert.Equal(new Dictionary<string, double> { ["late_pregnancy"] = 27.6, ["maintenance"] = 4, ["lactation"] = 8.4 }, Heads(6));
        // In the month after the births, all 36 ewes that lambed are lactating for every day.
        Assert.Equal(new Dictionary<string, double> { ["lactation"] = 36, ["maintenance"] = 4 }, Heads(7));
    }

    [Fact]
    public void The_solver_finds_the_cheapest_corner_and_returns_null_when_there_is_none()
    {
        // Minimise 2x + 3y with x + y ≥ 10 and x ≤ 4: all the cheap x, the rest y.
        var lp = new LinearProgram(new[] { 2.0, 3.0 });
        // x + y ≥ 10, and the next line caps the cheaper x at 4, so y must make up the other 6.
        lp.AtLeast(new[] { 1.0, 1.0 }, 10);
        lp.AtMost(new[] { 1.0, 0.0 }, 4);
        // The optimum costs 2·4 + 3·6 = 26. Values are rounded to 9 places, so small
        // floating-point residue does not fail the match.
        Assert.Equal(new[] { 4.0, 6.0 }, lp.Solve()!.Select(v => Math.Round(v, 9)));

        var infeasible = new LinearProgram(new[] { 1.0 });
        infeasible.AtLeast(new[] { 1.0 }, 5);
        // x ≥ 5 together with x ≤ 4 leaves no feasible point, and Solve returns null.
        infeasible.AtMost(new[] { 1.0 }, 4);
        Assert.Null(infeasible.Solve());

        var unbounded = new LinearProgram(new[] { -1.0, 0.0 });
        unbounded.AtMost(new[] { 0.0, 1.0 }, 1);
        // Minimising −x while only y is bounded lets x grow without limit. The test expects null
        // for this unbounded case too, so a null result alone does not tell infeasible from
        // unbounded.
        Assert.Null(unbounded.Solve());
    }

    [Fact]
    public void A_ration_without_feeds_or_roughage_is_flagged_and_a_lamb_gets_the_richest_concentrate()
    {
        var sheep = Lib.SpeciesById("sheep");
        // With no feeds offered, the result meets none of the energy need and carries a single
        // warning.
        var none = LivestockFeeding.Optimise(sheep, Ram, Offer());
        Assert.Equal((0.0, "No feed on the farm's list for these animals."), (none.EnergyMet, none.Warnings.Single()));

        // Offered only barley and soybean meal, the optimiser returns no lines, marks the ration
        // short and explains why in one warning.
        var grain = LivestockFeeding.Optimise(sheep, Ram, Offer("barley", "soybean_meal"));
        Assert.Empty(grain.Lines);
        Assert.True(grain.Short);
        Assert.StartsWith("The feeds on the list cannot make a balanced ration", grain.Warnings.Single());

        // The young-animal need is built with a null breed. Of the three feeds offered, only
        // soybean meal is used: 0.1 kg as fed at a cost of 0.22.
        var lamb = LivestockFeeding.Optimise(sheep, LivestockFeeding.Need(sheep, null, "young"), Offer("barley", "soybean_meal", "oat_hay"));
        var creep = lamb.Lines.Single();
        Assert.Equal(("soybean_meal", 0.1, 0.22), (creep.FeedId, creep.KgAsFed, creep.Cost));

        // The engineer's own ration of 3 kg of barley is checked, not changed.
        var own = LivestockFeeding.Check(sheep, Ram, new() { ["barley"] = 3 }, Offer("barley"));
        // Check takes the ration as fed and only reports on it. 3 kg of barley is 3 × 0.88 = 2.64
        // kg of dry matter, against the ram's 1.625 kg appetite shown rounded to 1.63. The ration
        // has no roughage, and barley makes up all of the dry matter.
        Assert.Equal(new[]
        {
            "More than the animals can eat: 2.64 kg of dry matter for about 1.63 kg.",
            "Little roughage: 0% of the dry matter, at least 40% keeps the rumen healthy.",
            "Barley grain: 100% of the dry matter, keep it under 60%.",
        }, own.Warnings);

        // A hay of the farm's own feed library, not in the shipped one, feeds the rams just as well.
        var myHay = AnimalUserLibrary.Copy(FeedLibrary.Default.Feed("oat_hay"));
        // A new id makes the copy a feed that FeedLibrary.Default does not hold.
        myHay.Id = "my_hay";
        // The copied feed is passed as an object with its own price, and the test expects the same
        // protein result as with the shipped hay.
        var mine = LivestockFeeding.Optimise(sheep, Ram, new List<(FeedItem, double, double)> { (myHay, 0.45, 1e9), (FeedLibrary.Default.Feed("barley"), 0.75, 1e9) });
        Assert.Equal((1.0, false), (Math.Round(mine.ProteinMet, 3), mine.Short));
    }

    [Fact]
    public void A_phone_purchase_of_a_tag_already_in_the_group_leaves_that_animal_when_the_record_is_deleted()
    {
        // The group already holds one animal with tag E7 before any phone record arrives.
        var ewes = new LivestockGroup { Name = "Ewes", SpeciesId = "sheep", BreedId = "barbarine" };
        var data = new LivestockData { Groups = { ewes }, Animals = { new LivestockAnimal { Tag = "E7", GroupId = ewes.Id } } };
        // Both records share one id, so the second one refers to the first purchase and marks it
        // deleted.
        PhoneRecord Buy(bool deleted) => new()
        {
            Id = "r1", Type = "animal", Date = "2025-03-01", Deleted = deleted,
            Data = { ["event"] = "purchase", ["group_id"] = ewes.Id, ["new_tag"] = "E7" },
        };
        LivestockSync.Import(data, new[] { Buy(false) });
        LivestockSync.Import(data, new[] { Buy(true) });
        // After the purchase is imported and then deleted, the same single animal with tag E7
        // remains: it is neither duplicated nor removed.
        Assert.Equal("E7", data.Animals.Single().Tag);
    }

    [Fact]
    public void A_mating_season_lays_out_the_year_s_calendar_and_its_tasks_are_put_on_the_books_once()
    {
        var ewes = new LivestockGroup
        {
            Name = "Ewes", SpeciesId = "sheep", BreedId = "barbarine", Females = 40,
            Plan = new BreedingPlan { MatingStart = "2025-06-01", Yearly = false },
        };
        var p = Farm(ewes);
        var ewe = new LivestockAnimal { Tag = "E12", GroupId = ewes.Id };
        p.Livestock!.Animals.Add(ewe);
        p.Livestock.Events.Add(new LivestockEvent { AnimalId = "e12", Type = "mating", Date = "2025-03-01" });
        // A pregnancy check found empty produces the mate_again item, which starts on the check
        // day.
        p.Livestock.Events.Add(new LivestockEvent { AnimalId = ewe.Id, Type = "pregnancy_check", Date = "2025-04-15", Data = { ["result"] = "empty" } });

        // The window runs from the month before mating through the following year's mating month,
        // so the whole cycle fits inside it.
        var items = LivestockBreeding.Schedule(p.Livestock, new DateTime(2025, 5, 1), new DateTime(2026, 6, 1), Lib);
        // Barbarine: 21 days of flushing, 51 of mating, 150 of gestation, a check 45 days after
        // the rams leave, 42 days of late pregnancy and weaning at 100 days; a ewe found empty
        // is watched for one 17-day cycle.
        Assert.Equal(new[]
        {
            ("mate_again", "2025-04-15"), ("flushing", "2025-05-11"), ("males_in", "2025-06-01"), ("males_out", "2025-07-22"),
            ("pregnancy_check", "2025-09-05"), ("late_pregnancy", "2025-09-17"), ("vet", "2025-09-24"), ("birth_pen", "2025-10-22"),
            ("births", "2025-10-29"), ("weaning", "2026-02-06"),
        }, items.Select(i => (i.Kind, ManagementDates.Of(i.Start))));
        // mate_again ends 17 days after the empty check, which is one cycle.
        Assert.Equal("2025-05-02", ManagementDates.Of(items[0].End!.Value));
        Assert.Equal("Ewes: put the rams in with the ewes (about 2 rams for 40)", items[2].Title);
        // The births window closes 150 days after the rams leave. The expected lamb count equals
        // the 40 ewes.
        Assert.Equal("Ewes: births expected until 2025-12-19, about 40 lambs: check twice a day, record each birth", items[8].Title);

        var books = new ManagementData();
        // The 45 days after the given day take in the check, late-pregnancy and vet items. The
        // birth pen falls 51 days out and is left off.
        Assert.Equal(3, LivestockBreeding.AddTasks(p.Livestock, books, new DateTime(2025, 9, 1), 45, Lib));
        Assert.Equal(new[] { "2025-09-05", "2025-09-17", "2025-09-24" }, books.Tasks.Select(t => t.Due));
        // Run again a day later, AddTasks adds nothing, because the three tasks are already on the
        // books.
        Assert.Equal(0, LivestockBreeding.AddTasks(p.Livestock, books, new DateTime(2025, 9, 2), 45, Lib));
    }

    [Fact]
    public void The_climate_check_grades_each_month_and_picks_birth_months_away_from_the_heat_and_the_mud()
    {
        // Every month except one hot month has mild 8–18 °C days, and every month except the wet
        // 100 mm month has 5 mm of rain.
        var climate = new ClimateDataset
        {
            Monthly = Enumerable.Range(1, 12).Select(m => new MonthlyClimate
            {
                Month = m, TminC = m == 7 ? 35 : 8, TmaxC = m == 7 ? 47 : 18, RainfallMm = m == 12 ? 100 : 5,
            }).ToList(),
        };
        // Drinking water at 6 g/L of dissolved salts gives the water level of 1 asserted below.
        var p = new WelroViaProject { ClimateDataset = climate, Livestock = new LivestockData { DrinkingWaterTdsGL = 6 } };

        var r = LivestockClimate.Assess(p, "barbarine", Lib);
        // RSI = T − (0.31 − 0.31·RH/100)(T − 14.4): a July day 7.5 °C under its 41 °C mean still
        // reads 31.1, past the breed's last threshold of 28 + 2; a 13 °C month never reaches 24.2.
        Assert.Equal(Enumerable.Range(1, 12).Select(m => m == 7 ? 3 : m == 12 ? 1 : 0), r.Months.Select(m => m.Level));
        // The mild mean reading of 31.1 puts every one of July's 31 days in danger.
        Assert.Equal(31.0, r.Months[6].DaysDanger);
        Assert.Equal("Dangerous heat stress in Jul", r.HeatText);
        Assert.Equal("Rain 100 mm: mud, feet and worm risk", r.Months[11].Reasons.Single());
        Assert.Equal((2, 1), (r.Overall, r.WaterLevel));
        // The best birth months and the best mating months shown are five months apart, which
        // matches the 150-day gestation.
        Assert.Equal(new[] { 1, 2, 3 }, r.BestBirthMonths);
        Assert.Equal(new[] { 8, 9, 10 }, r.BestMatingMonths);
        Assert.StartsWith("Heat waves reach 47 degC", r.Notes[0]);

        var blind = LivestockClimate.Assess(new WelroViaProject(), "barbarine", Lib);
        // A project with no climate still gets 12 months, with HasClimate false and a water level
        // of −1.
        Assert.Equal((12, false, "No climate data yet", -1), (blind.Months.Count, blind.HasClimate, blind.HeatText, blind.WaterLevel));
        // A breed id the library lacks gives no months at all.
        Assert.Empty(LivestockClimate.Assess(p, "no_such_breed", Lib).Months);
        // The input 12, 1, 11, 1 is expected back with the duplicate dropped, as a run across the
        // year end starting in November.
        Assert.Equal("Nov, Dec, Jan", LivestockClimate.Months(new[] { 12, 1, 11, 1 }));
    }

    [Fact]
    public void Housing_is_checked_against_the_room_each_class_needs()
    {
        // The shed boundary is 5 × 4, giving 20 m² under a roof.
        var shed = new LivestockHousing { Name = "Shed", Kind = HousingKinds.OpenShed, Boundary = new() { new[] { 0.0, 0 }, new[] { 5.0, 0 }, new[] { 5.0, 4 }, new[] { 0.0, 4 } } };
        // The yard boundary is 8 × 8, giving 64 m² of yard.
        var yard = new LivestockHousing { Name = "Yard", Kind = HousingKinds.Yard, Boundary = new() { new[] { 0.0, 10 }, new[] { 8.0, 10 }, new[] { 8.0, 18 }, new[] { 0.0, 18 } } };
        // This building has no boundary, and no group lists it in HousingIds.
        var old = new LivestockHousing { Name = "Old barn", Kind = HousingKinds.Building };
        var flock = new LivestockGroup { Name = "Flock", BreedId = "barbarine", Females = 20, Males = 1, HousingIds = { shed.Id, yard.Id } };
        var p = Farm(flock, new LivestockGroup { Name = "New goats" });
        p.Livestock!.Housings.AddRange(new[] { shed, yard, old });

        var result = LivestockHousingCheck.Check(p, new DateTime(2025, 3, 1), Lib);
        // 20 ewes at 1.5 m2 and a ram at 2 under the roof, 3 and 4 m2 of yard; 4 and 8 L of water.
        var needs = result[0].Needs;
        // Under a roof the flock needs 20 × 1.5 + 2 = 32 m², and in the yard 20 × 3 + 4 = 64 m².
        // Cool-weather water is 20 × 4 + 4 = 84 L, and the hot-weather figure is twice that.
        Assert.Equal((32.0, 64.0, 8.5, 84.0, 168.0, 2.1), (needs.InsideM2, needs.YardM2, needs.FeederM, needs.WaterCoolL, needs.WaterHotL, needs.LivestockUnits));
        // Severity 3 marks the crowded shed, 0 the yard that exactly fits, and 1 the building
        // nothing uses.
        Assert.Equal(new[]
        {
            (3, "Flock: 20 m2 under a roof, needs 32 m2: too crowded for 21 head."),
            (0, "Flock: 64 m2 of yard for 64 m2 needed: OK."),
            (1, "Old barn: no group uses it yet."),
        }, result[0].Findings.Select(f => (f.Severity, f.Text)));
        // The second group has no breed, so its only finding asks for one at severity 2.
        Assert.Equal(new[] { (2, "New goats: choose the breed.") }, result[1].Findings.Select(f => (f.Severity, f.Text)));
    }

    [Fact]
    public void The_herd_simulation_repeats_itself_with_the_same_seed_and_says_when_there_is_nothing_to_run()
    {
        var p = Farm(new LivestockGroup { Name = "Flock", SpeciesId = "sheep", BreedId = "barbarine", Females = 30, Males = 1 },
            new LivestockGroup { Name = "Unknown", BreedId = "no_such_breed", Females = 5 });
        // A fixed Seed makes the random runs repeat.
        var scenario = new HerdScenario { Years = 2, Runs = 20, Seed = 7 };

        var first = LivestockSimulation.Run(p, scenario, new DateTime(2025, 3, 15), Lib);
        var again = LivestockSimulation.Run(p, scenario, new DateTime(2025, 3, 15), Lib);
        var flock = first.Groups.Single();
        // The start moves from the middle of the month to its first day, and two years give 24
        // monthly head counts.
        Assert.Equal((31, new DateTime(2025, 3, 1), 24), (flock.HeadsStart, first.Start, first.MonthHeads.Length));
        // The margins are compared as serialised JSON, which matches every public value rather
        // than object identity.
        Assert.Equal(JsonSerializer.Serialize(first.Margin), JsonSerializer.Serialize(again.Margin));
        Assert.Equal(first.MonthHeads, again.MonthHeads);

        // A farm with no groups returns one note instead of results.
        var empty = LivestockSimulation.Run(Farm(), scenario, new DateTime(2025, 3, 1), Lib);
        Assert.Equal("No group to simulate.", empty.Notes.Single());
    }

    [Fact]
    public void The_shipped_animal_feed_and_disease_libraries_load_from_the_program()
    {
        // The shipped species count is read from the resource file and must equal what Bundled
        // loaded.
        using var shipped = JsonDocument.Parse(File.ReadAllText(Path.Combine(Root(), "003_RevitLandscapePluginCore", "Resources", "animal-library.json")));
        Assert.Equal(shipped.RootElement.GetProperty("species").GetArrayLength(), AnimalLibrary.Bundled.Species.Count);
        var (sheep, barbarine) = AnimalLibrary.Bundled.Breed("barbarine");
        Assert.Equal(("sheep", 45.0), (sheep.Id, barbarine.AdultKg["female"]));
        // The library window names the confidences H, M and L; any other shows as "Your figure".
        Assert.All(AnimalLibrary.Bundled.Species.SelectMany(sp => sp.Breeds.Select(b => b.Confidence).Append(sp.Reproduction.Confidence)),
            c => Assert.Contains(c, new[] { "H", "M", "L" }));
        Assert.Equal(12.8, FeedLibrary.Default.Feed("barley").Me);
        Assert.Contains(DiseaseLibrary.Default.For("sheep"), d => d.Id == "enterotoxaemia");
        // A species the disease library does not cover gives an empty list, not an error.
        Assert.Empty(DiseaseLibrary.Default.For("camel"));
    }

    [Fact]
    public void Breeds_of_my_library_are_exported_imported_on_another_computer_and_laid_over_the_shipped_ones()
    {
        // The original path is kept so the finally block can restore it.
        var before = AnimalUserLibrary.Path;
        var folder = Directory.CreateTempSubdirectory("welrovia-animals-").FullName;
        try
        {
            // A path inside a fresh temp folder, with no file yet, stands for the first computer.
            AnimalUserLibrary.Path = Path.Combine(folder, "here", "animal-library.json");
            var mine = AnimalUserLibrary.Load();
            // With no file present, Load returns an empty library.
            Assert.Empty(mine.Breeds);
            mine.SetBreed("sheep", new AnimalBreed { Id = "noire_thibar", Name = "Noire de Thibar", AdultKg = { ["female"] = 60, ["male"] = 90 } });
            mine.Save();
            // After Save, the default library shows the new breed.
            Assert.Contains(AnimalLibrary.Default.SpeciesById("sheep").Breeds, b => b.Id == "noire_thibar");
            Assert.DoesNotContain(AnimalLibrary.Bundled.SpeciesById("sheep").Breeds, b => b.Id == "noire_thibar");

            // Export writes only my entries; the other computer merges them into its own.
            var pack = AnimalUserLibrary.Load().ToJson();
            AnimalUserLibrary.Path = Path.Combine(folder, "there", "animal-library.json");
            var theirs = AnimalUserLibrary.Load();
            // The second computer has its own sheep entry with a livestock unit of 0.15.
            theirs.SetSpecies(new AnimalSpecies { Id = "sheep", Name = "Sheep", LivestockUnit = 0.15 });
            theirs.Merge(AnimalUserLibrary.FromJson(pack));
            theirs.Save();
            var sheep = AnimalLibrary.Default.SpeciesById("sheep");
            // After the merge, the second computer's own species value stays, the pack's breed is
            // added, and the shipped barbarine breed is still listed under sheep.
            Assert.Equal(0.15, sheep.LivestockUnit);
            Assert.Equal(60, AnimalLibrary.Default.Breed("noire_thibar").Breed.AdultKg["female"]);
            Assert.Contains(sheep.Breeds, b => b.Id == "barbarine");

            // FromJson throws on text that is not JSON, but Load of the same text on disk yields
            // an empty library.
            Assert.ThrowsAny<JsonException>(() => AnimalUserLibrary.FromJson("{ not json"));
            File.WriteAllText(AnimalUserLibrary.Path, "{ not json");
            Assert.Empty(AnimalUserLibrary.Load().Breeds);

            // Saving over an unreadable file keeps it aside, and a species of my own joins the library.
            var fresh = AnimalUserLibrary.Load();
            fresh.SetSpecies(new AnimalSpecies { Id = "rabbit", Name = "Rabbit" });
            fresh.Save();
            // Saving moves the unreadable file aside to a .unreadable name before writing the new
            // one.
            Assert.Equal("{ not json", File.ReadAllText(AnimalUserLibrary.Path + ".unreadable"));
            Assert.Equal("Rabbit", AnimalLibrary.Default.SpeciesById("rabbit")?.Name);
        }
        finally
        {
            AnimalUserLibrary.Path = before;
            // Reload makes the default library read the restored path again.
            AnimalLibrary.Reload();
        }
    }

    /// <summary>
    /// Root climbs parent folders from the test output folder until it finds the solution file,
    /// then returns that folder.
    /// </summary>
    private static string Root()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "WelroVia.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
