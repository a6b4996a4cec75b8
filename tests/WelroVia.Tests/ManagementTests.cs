/*
 * Drives the farm-management Core through the calls behind the management pages, using small farms
 * built in each test. It covers treatment checks and saves against stock lots, the Today list,
 * planned and repeating tasks, pay, lot traceability, measurement trends, year reviews, audit
 * CSVs, sensor imports, phone sync and the crop-health colour scale. Stock records a store item
 * with one purchase lot, and Spray builds a one-zone, one-product treatment. SiteOf wraps the open
 * Sample project in the lookups the engine asks for, and tests on the Sample save and reopen it to
 * show the diary persists.
 */
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Core.Project;
using WelroVia.Desktop;

namespace WelroVia.Tests;

/// <summary>
/// Farm management (J32): the Core calls behind ManagementWindow's pages. The window itself is
/// WPF, so its resolver (ManagementWindow.SiteOf) is built here the same way from the open project.
/// </summary>
[Collection("Scene")]
public class ManagementTests
{
    /// <summary>
    /// Each lookup reads state.Project when it is called, not when SiteOf runs, so the same site
    /// keeps working after the project is reopened. ZoneAreaHa uses the shoelace formula: the cross
    /// products of consecutive vertices, wrapping back to the first, are summed and halved, and the
    /// absolute value in m² is divided by 10,000. A 40 × 40 m square gives 1600 m², or 0.16 ha.
    /// Fewer than 3 points give null, and ZoneName falls back to the zone id.
    /// </summary>
    private static ManagementSite SiteOf(AppState state) => new()
    {
        SpeciesOfPlant = id => state.Project.Plants.FirstOrDefault(p => p.Id == id) is { } pl && state.Species(pl.SpeciesId) is { } sp
            ? (sp.Id, sp.ScientificName, sp.CommonName) : (null, null, null),
        ZoneOfPlant = id => state.Project.Plants.FirstOrDefault(p => p.Id == id)?.ZoneId,
        ZoneName = id => state.Project.Zones.FirstOrDefault(z => z.Id == id)?.Name ?? id,
        ZoneAreaHa = id => state.Project.Zones.FirstOrDefault(z => z.Id == id)?.Boundary is { Count: >= 3 } b
            ? Math.Abs(b.Select((p, i) => p[0] * b[(i + 1) % b.Count][1] - b[(i + 1) % b.Count][0] * p[1]).Sum() / 2) / 10_000 : null,
        PlantsOfZone = id => state.Project.Plants.Where(p => p.ZoneId == id).Select(p => p.Id),
    };

    /// <summary>A label as the store holds it, bought in one lot.</summary>
    private static InventoryItem Stock(ManagementData data, string name, double kg, string lot, string expiry, Action<InventoryItem>? label = null)
    {
        var item = new InventoryItem { Name = name, Category = InventoryCategories.PlantProtection };
        // The label callback runs before the item is stored, so it can also change the default
        // plant-protection category.
        label?.Invoke(item);
        data.Inventory.Add(item);
        // The single purchase is dated in mid-January at a unit cost of 12, so later sprays draw
        // stock from this lot.
        data.Movements.Add(new StockMovement { ItemId = item.Id, Date = "2025-01-15", Quantity = kg, LotNo = lot, Expiry = expiry, UnitCost = 12 });
        return item;
    }

    private static Treatment Spray(string date, string zone, InventoryItem item, double kg) => new()
    {
        Date = date, ZoneIds = { zone }, Products = { new TreatmentProduct { ItemId = item.Id, Quantity = kg } },
    };

    [Fact]
    public void A_spray_takes_its_product_from_the_store_and_holds_the_zone_from_entry_and_harvest()
    {
        var s = new Sample();
        var data = s.Project.Management ??= new ManagementData();
        // This label has a PHI of 14 days, re-entry after 24 hours and at most 3 kg/ha.
        var copper = Stock(data, "Copper hydroxide", 10, "A", "2027-01-31", i => { i.PhiDays = 14; i.ReentryHours = 24; i.MaxDosePerHa = 3; });
        // 0.4 kg on the 0.16 ha of the old grove is 2.5 kg/ha, under the label's 3.
        var spray = Spray("2025-05-10", "old", copper, 0.4);
        // Re-entry is counted from the spray time, so it ends 24 hours after that time on the next
        // day.
        spray.Time = "07:00";
        Assert.Empty(ManagementEngine.Check(data, spray, SiteOf(s.State)));
        ManagementEngine.SaveTreatment(data, spray);
        // The saved spray removed 0.4 kg from the store: 10 − 0.4 = 9.6 kg, worth 9.6 × 12.
        Assert.Equal(9.6, ManagementEngine.StockOf(data, copper.Id), 9);
        Assert.Equal(9.6 * 12, ManagementEngine.StockValue(data, copper.Id), 9);

        // At noon on the spray day, re-entry is still running (severity 3), and the harvest hold
        // reaches 14 days ahead (severity 2).
        var today = ManagementEngine.Today(data, SiteOf(s.State), new DateTime(2025, 5, 10, 12, 0, 0));
        Assert.Equal(new[]
        {
            ("reentry", 3, "Do not enter: Old grove", "until 2025-05-11 07:00"),
            ("phi", 2, "No harvest yet: Old grove", "from 2025-05-24"),
        }, today.Select(i => (i.Kind, i.Severity, i.Title, i.Detail)));

        // Saved and opened again, the diary still holds the grove's harvest until the 24th.
        s.State.Save(s.ProjectPath);
        // Save and Open go through the project file, so the dates below come from the reloaded
        // management data.
        s.Open(s.ProjectPath);
        var reopened = s.Project.Management!;
        Assert.Equal(new DateTime(2025, 5, 24), ManagementEngine.HarvestAllowedFrom(reopened, SiteOf(s.State), zoneId: "old"));
        // Plant 1 lies in the old grove, so the zone's harvest hold also applies to it. The new
        // zone had no spray and gets null.
        Assert.Equal(new DateTime(2025, 5, 24), ManagementEngine.HarvestAllowedFrom(reopened, SiteOf(s.State), plantId: 1));
        Assert.Null(ManagementEngine.HarvestAllowedFrom(reopened, SiteOf(s.State), zoneId: "new"));
    }

    [Fact]
    public void Today_names_the_planted_crops_in_their_harvest_season()
    {
        var s = new Sample();
        // The steps of ManagementWindow.HarvestWindowsNow, for a month given here.
        string[] InSeason(int month) => s.Project.Plants.Select(p => s.State.Species(p.SpeciesId)).Distinct()
            .Where(sp => sp?.Production?.HarvestMonths?.Contains(month) == true).Select(sp => sp!.CommonName).ToArray();
        Assert.Equal(new[] { "Apple 'Gala'" }, InSeason(9));
        Assert.Equal(new[] { "Olive 'Chemlali'" }, InSeason(12));
        Assert.Empty(InSeason(4));
    }

    [Fact]
    public void A_spray_is_checked_against_its_label_the_season_the_lot_and_the_harvests()
    {
        var data = new ManagementData { Settings = { Audits = { AuditStandards.OrganicEu } } };
        var item = Stock(data, "Cuprofix", 5, "OLD", "2025-04-30", i =>
        {
            // The label has a 21-day PHI, 2 kg/ha, two applications a season and olives only.
            i.PhiDays = 21; i.MaxDosePerHa = 2; i.MaxApplicationsPerSeason = 2; i.AllowedCrops.Add("Olea");
        });
        // A second, undated purchase adds a lot named NEW with a later expiry.
        data.Movements.Add(new StockMovement { ItemId = item.Id, Quantity = 5, LotNo = "NEW", Expiry = "2026-12-31" });
        data.Treatments.Add(Spray("2025-03-01", "old", item, 0.5));
        data.Treatments.Add(Spray("2025-04-01", "old", item, 0.5));
        // The spray from the previous year does not count: the warning below names this spray as
        // application 3, after the two earlier ones this season.
        data.Treatments.Add(Spray("2024-06-01", "old", item, 0.5));
        var site = new ManagementSite
        {
            ZoneAreaHa = _ => 0.5, PlantsOfZone = _ => new[] { 1, 2 },
            SpeciesOfPlant = id => id == 1 ? ("olive", "Olea europaea", "Olive") : ("apple", "Malus domestica", "Apple"),
        };
        // 1.5 kg on 0.5 ha is 3 kg/ha, above the label's 2.
        var spray = Spray("2025-06-01", "old", item, 1.5);
        spray.WindMs = 7;
        // The first harvest is 9 days after the spray, inside the 21-day PHI. The second falls on
        // the earliest allowed day and gets no warning.
        var harvests = new[] { new HarvestRecord { Date = "2025-06-10", ZoneId = "old" }, new HarvestRecord { Date = "2025-06-22", ZoneId = "old" } };

        Assert.Equal(new[]
        {
            (3, "Cuprofix is not allowed on Apple (label crops: Olea)."),
            (3, "Cuprofix: 3 kg/ha is above the label maximum of 2 kg/ha."),
            (3, "Cuprofix: application 3 this season, the label allows 2."),
            (3, "Cuprofix: lot OLD expired on 2025-04-30."),
            (2, "Cuprofix: allowed in organic farming? Not recorded."),
            (2, "Wind 7 m/s: above 5 m/s, spray drifts."),
            (3, "A harvest on 2025-06-10 falls inside the pre-harvest interval (earliest 2025-06-22)."),
        }, ManagementEngine.Check(data, spray, site, harvests).Select(w => (w.Severity, w.Text)));

        // A record left blank says what it lacks.
        Assert.Equal(new[] { "The treatment has no date.", "No product.", "No zone, tree or area: the record will not say where it was applied." },
            ManagementEngine.Check(data, new Treatment(), site).Select(w => w.Text));
    }

    [Fact]
    public void Product_leaves_the_store_from_the_named_lot_first_and_comes_back_when_the_spray_is_deleted()
    {
        var data = new ManagementData();
        var item = Stock(data, "Sulphur", 4, "LATE", "2026-09-30");
        // A second lot, SOON, with 3 kg, expires a year before the 4 kg LATE lot.
        data.Movements.Add(new StockMovement { ItemId = item.Id, Quantity = 3, LotNo = "SOON", Expiry = "2025-09-30" });

        var used = ManagementEngine.TakeFromStock(data, item.Id, 5, "2025-06-01", "use", "x");
        // With no lot named, the 5 kg come first from the lot that expires sooner (3 kg) and then
        // 2 from LATE, recorded as negative movements.
        Assert.Equal(new[] { ("SOON", -3.0), ("LATE", -2.0) }, used.Select(m => (m.LotNo, m.Quantity)));

        var spray = Spray("2025-06-02", "old", item, 3);
        spray.Products[0].LotNo = "LATE";
        // The spray names LATE, which holds only 2 kg, so it takes 2 and records the missing 1 kg
        // against LATE as well. That leaves 7 − 8 = −1 kg in store.
        ManagementEngine.SaveTreatment(data, spray);
        // Two kg were left, in LATE: what the store lacks is still recorded, against the named lot.
        Assert.Equal(new[] { ("LATE", -2.0), ("LATE", -1.0) }, data.Movements.Where(m => m.RefId == spray.Id).Select(m => (m.LotNo, m.Quantity)));
        Assert.Equal(-1, ManagementEngine.StockOf(data, item.Id), 9);
        // Deleting the treatment removes its movements, so stock returns to 7 − 5 = 2.
        ManagementEngine.DeleteTreatment(data, spray.Id);
        Assert.Equal(2, ManagementEngine.StockOf(data, item.Id), 9);
        Assert.Empty(data.Treatments);
    }

    [Fact]
    public void Planned_tasks_come_once_a_year_and_a_repeating_task_returns_from_the_day_it_was_done()
    {
        var data = new ManagementData();
        var plan = new[]
        {
            new PlannedOperation { Key = "prune", Title = "Winter pruning", Month = 2, Day = 31 },
            new PlannedOperation { Key = "spray1", Title = "First spray", Month = 4 },
            new PlannedOperation { Key = "odd", Title = "No month", Month = 13 },
        };
        // Source keys take the form key@year, and spray1 for this year is already in the list of
        // existing keys, so only pruning is added.
        var added = ManagementEngine.AddPlanned(data, plan, 2025, new[] { "spray1@2025" });
        Assert.Equal(("Winter pruning", "2025-02-28", "prune@2025"), (added.Single().Title, added[0].Due, added[0].SourceKey));
        // The second call adds nothing, because the pruning task now carries its key in the data.
        Assert.Empty(ManagementEngine.AddPlanned(data, plan, 2025, new[] { "spray1@2025" }));

        var flush = new WorkTask { Title = "Flush the drip lines", Due = "2025-03-01", RepeatDays = 7 };
        data.Tasks.Add(flush);
        // The task is completed two days after it was due.
        var next = ManagementEngine.Complete(data, flush, new DateTime(2025, 3, 3), "Ali", 2)!;
        Assert.Equal(("done", "2025-03-03", "Ali", 2.0), (flush.Status, flush.DoneOn, flush.DoneBy, flush.Hours!.Value));
        // The next task falls 7 days after the day the work was done, not after the old due date.
        Assert.Equal(("open", "2025-03-10"), (next.Status, next.Due));
        // A task without RepeatDays returns null on completion.
        Assert.Null(ManagementEngine.Complete(data, added[0], new DateTime(2025, 3, 3)));
    }

    [Fact]
    public void Today_lists_late_work_the_store_the_machines_open_issues_and_the_weather_by_severity()
    {
        var data = new ManagementData();
        data.Tasks.Add(new WorkTask { Title = "Mend the fence", Due = "2025-05-08" });
        data.Tasks.Add(new WorkTask { Title = "Far off", Due = "2025-06-30" });
        var low = Stock(data, "NPK 20-20-20", 2, null!, null!, i => { i.Category = InventoryCategories.Fertiliser; i.MinStock = 5; });
        Stock(data, "Old copper", 1, "L1", "2025-05-01");
        Stock(data, "New copper", 1, "L2", "2025-06-15");
        // 1260 − 1000 = 260 machine hours since the last service, which passes the 250-hour
        // service step.
        data.Inventory.Add(new InventoryItem { Name = "Tractor", Category = InventoryCategories.Machine, MachineHours = 1260, LastServiceHours = 1000, ServiceEveryHours = 250 });
        data.Observations.Add(new Observation { Text = "Scale insects on row 4", ZoneId = "old", Open = true });
        var weather = new ManagementEngine.TodayWeather { WindMs = 6, TempMaxC = 28, TempMinC = -1, RainMm = 8 };

        // The site gives only a zone name, which is enough for the issue title.
        var items = ManagementEngine.Today(data, new ManagementSite { ZoneName = id => "Old grove" }, new DateTime(2025, 5, 10, 9, 0, 0), weather);
        // Items come sorted by severity, highest first. Frost, the expired lot and the late task
        // are 3; low stock (2 < 5), the service, the open issue and 6 m/s of wind are 2; the lot
        // expiring within weeks and 8 mm of rain are 1. The distant task and the 28 °C maximum
        // give no item.
        Assert.Equal(new[]
        {
            ("task", 3, "2 days late"), ("expiry", 3, "lot L1, 1 kg, expired 2025-05-01"), ("weather", 3, "down to -1 °C"),
            ("stock", 2, "2 kg left (minimum 5)"), ("service", 2, "260 h since the last service"), ("issue", 2, "Scale insects on row 4"),
            ("weather", 2, "6 m/s"), ("expiry", 1, "lot L2, 2025-06-15"), ("weather", 1, "8 mm"),
        }, items.Select(i => (i.Kind, i.Severity, i.Detail)));
        Assert.Equal("Open issue: Old grove", items.Single(i => i.Kind == "issue").Title);
    }

    [Fact]
    public void Piecework_by_the_crate_is_topped_up_to_the_day_s_minimum_and_attendance_is_not_paid_twice()
    {
        // A crate is 20 kg paid at 8, a full day is 40, and a day of piecework pays at least 30.
        var data = new ManagementData { Settings = { DailyWage = 40, PieceRate = 8, PieceUnit = "crate", CrateKg = 20, MinimumDailyWage = 30 } };
        var picker = new Worker { Name = "Mabrouka" };
        data.Workers.Add(picker);
        // An attendance-only entry on the same day as the crates must not add a day's wage of its
        // own.
        data.Time.Add(new TimeEntry { WorkerId = picker.Id, Date = "2025-06-02", Note = "attendance: present" });
        data.Time.Add(new TimeEntry { WorkerId = picker.Id, Date = "2025-06-02", Crates = 2, Kg = 10 });
        data.Time.Add(new TimeEntry { WorkerId = picker.Id, Date = "2025-06-03", Hours = 4 });
        // This entry lies outside the June pay period and is left out.
        data.Time.Add(new TimeEntry { WorkerId = picker.Id, Date = "2025-07-01", Hours = 8 });

        var pay = ManagementEngine.Pay(data, picker.Id, new DateTime(2025, 6, 1), new DateTime(2025, 6, 30));
        // 10 kg and 2 crates of 20 kg are 2.5 crates at 8: 20, topped up to the minimum of 30.
        Assert.Equal(new[] { ("2025-06-02", 16.0, 50.0, 20.0, 0.0, 10.0), ("2025-06-03", 4.0, 0.0, 0.0, 20.0, 0.0) },
            pay.Select(l => (l.Date, l.Hours, l.Kg, l.PieceAmount, l.DailyAmount, l.TopUp)));
        Assert.Equal(50, pay.Sum(l => l.Total), 9);
    }

    [Fact]
    public void A_lot_gathers_its_harvests_and_the_sprays_that_came_too_close_to_them()
    {
        var data = new ManagementData();
        // Copper has a 14-day PHI, sulphur 5 days, and NPK is a fertiliser, not a spray product.
        var copper = Stock(data, "Copper hydroxide", 10, "A", "2027-01-01", i => { i.PhiDays = 14; i.ActiveIngredient = "copper"; });
        var sulphur = Stock(data, "Sulphur", 10, "B", "2027-01-01", i => i.PhiDays = 5);
        var npk = Stock(data, "NPK", 10, "C", "2027-01-01", i => i.Category = InventoryCategories.Fertiliser);
        data.Treatments.AddRange(new[]
        {
            Spray("2025-10-12", "old", copper, 1), Spray("2025-07-01", "old", sulphur, 1), Spray("2025-09-01", "old", npk, 1),
            Spray("2025-10-01", "new", copper, 1), Spray("2024-09-01", "old", copper, 1),
        });
        var p = new WelroViaProject
        {
            Name = "Sahel & Sons", Management = data,
            Zones = { new ProjectZone { Id = "old", Name = "Old grove" }, new ProjectZone { Id = "new", Name = "New block" } },
            Plants =
            {
                new ProjectPlant { Id = 1, SpeciesId = "olive", ZoneId = "old" }, new ProjectPlant { Id = 2, SpeciesId = "olive", ZoneId = "old" },
                new ProjectPlant { Id = 3, SpeciesId = "fig", ZoneId = "old" }, new ProjectPlant { Id = 4, SpeciesId = "apple", ZoneId = "new" },
            },
            Production = new ProjectProductionData
            {
                Harvests =
                {
                    new HarvestRecord { Date = "2025-10-20", ZoneId = "old", Quantity = 300, LotNo = "L-7" },
                    new HarvestRecord { Date = "2025-10-25", InstanceId = 2, Quantity = 200, LotNo = " l-7 " },
                    new HarvestRecord { Date = "2025-10-22", ZoneId = "old", Quantity = 10, Unit = "crate", LotNo = "L-7" },
                    new HarvestRecord { Date = "2025-11-01", ZoneId = "new", Quantity = 50, LotNo = "L-8" },
                    new HarvestRecord { Date = "2025-11-02", ZoneId = "new", Quantity = 5 },
                },
            },
        };

        // Lot names are listed once each, regardless of case and spaces. The harvest with no lot
        // number does not appear.
        Assert.Equal(new[] { "L-8", "l-7" }, Traceability.Lots(p.Production.Harvests));
        var lot = Traceability.Build(p, "L-7", id => new PlantSpeciesData { Id = id, CommonName = id == "olive" ? "Olive" : "Fig" })!;
        // 300 kg from the zone plus 200 kg from plant 2 give 500 kg, and both sources are olives,
        // so the crop is Olive.
        Assert.Equal(("L-7", "Olive", "2025-10-20", "2025-10-25", 500.0), (lot.Lot, lot.Crop, lot.FirstHarvest, lot.LastHarvest, lot.QuantityKg));
        Assert.Equal(new[] { "Old grove" }, lot.Zones);
        // Days are counted back from the lot's first harvest: 8 for the copper and 111 for the
        // sulphur.
        Assert.Equal(new[] { ("2025-10-12", "Copper hydroxide", 8), ("2025-07-01", "Sulphur", 111) },
            lot.Treatments.Select(t => (t.Date, t.Product, t.DaysBeforeHarvest)));
        // Only the copper, at 8 days, is inside its 14-day PHI. The sulphur's 111 days clear its
        // 5.
        Assert.Equal(new[] { "Copper hydroxide (2025-10-12): 8" }, Traceability.TooClose(p, lot));
        // An unknown lot gives null.
        Assert.Null(Traceability.Build(p, "L-9", _ => null!));

        var labels = Traceability.LabelsHtml(lot, "https://example.test/t/1/L-7", "QUJD");
        Assert.Equal(12, labels.Split("<div class=\"label\">").Length - 1);
        // The project name's ampersand is HTML-escaped in every label.
        Assert.Contains("<b>Sahel &amp; Sons</b>", labels);
    }

    [Fact]
    public void Field_data_of_a_year_weighs_the_trees_measured_and_counts_only_fertiliser_sold_by_the_kilo()
    {
        var data = new ManagementData();
        // 50 kg of urea at 46% N gives the 23 kg of N expected below.
        var urea = Stock(data, "Urea", 100, "U", "2027-01-01", i => { i.Category = InventoryCategories.Fertiliser; i.NPct = 46; });
        // This fertiliser is sold by the litre, so its N is not counted.
        var foliar = Stock(data, "Foliar feed", 20, "F", "2027-01-01", i => { i.Category = InventoryCategories.Fertiliser; i.Unit = "L"; i.NPct = 10; });
        data.Treatments.Add(Spray("2025-03-10", "old", urea, 50));
        data.Treatments.Add(Spray("2025-04-10", "old", foliar, 6));
        // Each reading M builds belongs to the old zone, and every pair given is copied into its
        // values.
        FarmMeasurement M(string date, string kind, params (string, double)[] values)
        {
            var m = new FarmMeasurement { Date = date, Kind = kind, ZoneId = "old" };
            foreach (var (k, v) in values) m.Values[k] = v;
            return m;
        }
        data.Measurements.AddRange(new[]
        {
            M("2025-05-01", MeasurementKinds.TreeSize, ("height_m", 2), ("trees_measured", 10)),
            M("2025-05-02", MeasurementKinds.TreeSize, ("height_m", 3)),
            M("2025-06-01", MeasurementKinds.Irrigation, ("hours", 3), ("flow_m3h", 12)),
            M("2025-06-08", MeasurementKinds.Irrigation, ("hours", 3)),
            M("2025-02-01", MeasurementKinds.SoilTest, ("ec_ds_m", 2.0)),
            M("2025-09-01", MeasurementKinds.SoilTest, ("ec_ds_m", 2.6)),
            M("2024-05-01", MeasurementKinds.TreeSize, ("height_m", 1.5)),
        });

        // The years are ordered newest first.
        var years = MeasurementTrends.ByYear(MeasurementTrends.All(data));
        Assert.Equal(new[] { 2025, 2024 }, years.Select(y => y.Year));
        var y2025 = years[0];
        // Height is weighted by the trees measured, and a reading without a count weighs as one
        // tree: (2 × 10 + 3)/11 = 23/11 m over 11 trees.
        Assert.Equal(23.0 / 11, y2025.HeightM!.Value, 9);
        Assert.Equal(11, y2025.TreesMeasured);
        // Water is 3 h × 12 m³/h = 36 m³; the second irrigation reading has no flow and adds
        // nothing. Soil EC is the year's later reading.
        Assert.Equal((36.0, 23.0, 2.6), (y2025.WaterM3!.Value, y2025.NKg!.Value, y2025.SoilEc!.Value));
        Assert.Equal(new[] { "Foliar feed" }, MeasurementTrends.Uncounted(data, 2025));

        // A deleted reading the cloud already holds is kept aside, for the next sync to retract.
        var synced = data.Measurements[0];
        // Marking the reading as already in the cloud is what sends it to the deleted list when it
        // is removed.
        synced.OnCloud = true;
        data.RemoveMeasurement(synced);
        data.RemoveMeasurement(data.Measurements[0]);
        // The unsynced reading removed second is dropped without a trace, so 7 − 2 = 5 readings
        // remain.
        Assert.Equal(new[] { synced }, data.Settings.CloudMeasurementsDeleted);
        Assert.Equal(5, data.Measurements.Count);
    }

    [Fact]
    public void A_year_review_sets_the_measured_year_against_the_saved_plan_and_flags_the_gaps()
    {
        var p = new WelroViaProject
        {
            Name = "Review farm",
            Zones = { new ProjectZone { Id = "old", Name = "Old grove" } },
            Plants = { new ProjectPlant { Id = 1, ZoneId = "old" }, new ProjectPlant { Id = 2, ZoneId = "old" } },
            Production = new ProjectProductionData { Harvests = { new HarvestRecord { Date = "2025-10-01", InstanceId = 1, Quantity = 450 } } },
            Management = new ManagementData
            {
                Baseline = new PlanBaseline { AppVersion = "1.0", Rows = { new PlanYearZone { Year = 2025, ZoneId = "old", HeightM = 4, CrownM = 4, YieldKg = 1000 } } },
            },
        };
        var size = new FarmMeasurement { Date = "2025-06-01", Kind = MeasurementKinds.TreeSize, ZoneId = "old", Values = { ["height_m"] = 2.8, ["crown_width_m"] = 3 } };
        var water = new FarmMeasurement { Date = "2025-07-01", Kind = MeasurementKinds.Irrigation, ZoneId = "old", Values = { ["water_m3"] = 65 } };
        var soil = new FarmMeasurement { Date = "2025-08-01", Kind = MeasurementKinds.SoilTest, ZoneId = "old", Values = { ["ec_ds_m"] = 2.6 } };
        p.Management.Measurements.AddRange(new[] { size, water, soil });
        var actual = new Dictionary<string, ZoneNeeds> { ["old"] = new ZoneNeeds { WaterM3 = 100, NKg = 20, YieldKg = 1000 } };

        // PlanFromBaseline confirms that the plan figures come from the saved baseline rows.
        var review = YearReviews.Build(p, _ => null!, 2025, new DateTime(2026, 1, 15), actual, null!, "1.1");
        Assert.True(review.PlanFromBaseline);
        var zone = review.Zones[0];
        // A crown of 3 m against 4 m planned keeps 0.75² of the forecast.
        Assert.Equal((2, 4.0, 2.8, 450.0, 562.5), (zone.Trees, zone.PlanHeightM!.Value, zone.MeasuredHeightM!.Value, zone.HarvestKg!.Value, zone.ForecastYieldKg!.Value));
        // A whole-farm row follows the zones and carries the same water and harvest totals.
        Assert.Equal(("Whole farm", 65.0, 450.0), (review.Zones[1].Name, review.Zones[1].WaterGivenM3!.Value, review.Zones[1].HarvestKg!.Value));

        var last = new YearReview { Year = 2024, Zones = { new ZoneReview { ZoneId = "old", SoilEc = 2.0, MeasuredHeightM = 3.0 } } };
        var flags = YearReviews.Flags(review, last);
        // Height 2.8 against 4 is 30% below the plan, and the harvest is 450 of 1000, or 45%. The
        // crown is 3 against 4, 25% below, and water is 65 of 100 needed. EC rose from 2.0, and
        // the height fell from last year's 3.0 to 2.8.
        Assert.Equal(new[]
        {
            ("high", "Height is {0}% below the plan: {1} measured, {2} planned."),
            ("high", "Harvest is {0}% of the plan: {1} picked, {2} planned."),
            ("warn", "Crown width is {0}% below the plan: {1} measured, {2} planned."),
            ("warn", "Water given is {0}% of the need: {1} given, {2} needed."),
            ("warn", "Soil salinity rose from {0} to {1} dS/m since last year."),
            ("warn", "The trees did not grow since last year: {0}, now {1}."),
        }, flags.Select(f => (f.Severity, f.Template)));
        Assert.Equal(new[] { "30", "45", "25", "65", "2" }, flags.Take(5).Select(f => f.Args[0]));
        // Empty fields stand for figures the review lacks, so every row keeps the same columns.
        Assert.Contains("\n2025,\"Old grove\",2,4,2.8,4,3,100,65,20,,1000,562.5,450,2.6,,,\n", YearReviews.Csv(new[] { review }));
    }

    [Fact]
    public void The_audit_csv_has_a_row_per_product_of_the_period_and_the_buyer_csv_marks_harvests_inside_the_interval()
    {
        var data = new ManagementData();
        var copper = Stock(data, "Copper, 50%", 10, "A", "2027-01-01", i => { i.PhiDays = 14; i.ReentryHours = 24; i.OrganicAllowed = true; });
        // One product is organic-allowed and the other is not, which the last column shows as yes
        // and NO.
        var dimethoate = Stock(data, "Dimethoate", 10, "D", "2027-01-01", i => { i.PhiDays = 28; i.OrganicAllowed = false; });
        var spray = Spray("2025-05-10", "old", copper, 0.4);
        // Only the second product has a dose per hectare, so only its row fills that column.
        spray.Products.Add(new TreatmentProduct { ItemId = dimethoate.Id, Quantity = 0.2, DosePerHa = 1.25 });
        data.Treatments.Add(spray);
        data.Treatments.Add(Spray("2024-05-10", "old", copper, 1));
        var site = new ManagementSite { ZoneName = _ => "Old grove", ZoneAreaHa = _ => 0.16 };

        var rows = ManagementEngine.AuditCsv(data, site, AuditStandards.OrganicEu, null!, new DateTime(2025, 1, 1), new DateTime(2025, 12, 31))
            .TrimEnd().Split(Environment.NewLine);
        // The header plus one row per product of the in-period spray; the previous year's spray
        // falls outside the period.
        Assert.Equal(3, rows.Length);
        Assert.EndsWith(",Allowed in organic", rows[0]);
        // The comma in the name forces quotes. Both rows show the harvest-from date 28 days after
        // the spray, the longer PHI of the two products.
        Assert.Equal("2025-05-10,,Old grove,0.16,,\"Copper, 50%\",,,,,0.4,kg,,,,,,14,2025-06-07,24,yes", rows[1]);
        Assert.Equal("2025-05-10,,Old grove,0.16,,Dimethoate,,,,1.25,0.2,kg,,,,,,28,2025-06-07,,NO", rows[2]);

        var harvests = new[] { new HarvestRecord { Date = "2025-06-01", ZoneId = "old", Quantity = 80, LotNo = "L1" } };
        var buyer = ManagementEngine.AuditCsv(data, site, AuditStandards.ExportBuyer, harvests, new DateTime(2025, 1, 1), new DateTime(2025, 12, 31))
            .TrimEnd().Split(Environment.NewLine);
        // The harvest is 22 days after the spray, inside the 28-day interval, so it is marked YES.
        // The products are joined with " ; ", and the dose is added where one is given.
        Assert.Equal("2025-06-01,L1,Old grove,,80,kg,,,\"2025-05-10 Copper, 50% ; 2025-05-10 Dimethoate 1.25\",2025-06-07,YES", buyer[1]);
    }
    [Fact]
    public void A_sensor_export_is_read_as_described_and_a_second_import_replaces_instead_of_adding()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("welrovia-sensors-").FullName, "logger.csv");
        // The file has semicolon separators, a title line above the header, decimal commas and a
        // separate time column. It also holds one out-of-range moisture value and one row without
        // a date.
        File.WriteAllLines(file, new[]
        {
            "Farm logger export;;;",
            "Date;Heure;Soil moisture 30 cm;Rain (mm);Air temp",
            "01/05/2026;06:00;23,5;0;14,2",
            "01/05/2026;18:00;21,0;2,4;25,8",
            "02/05/2026;06:00;150;0,6;13,0",
            "not a date;06:00;20;0;12",
        });
        var table = SensorImport.ReadTable(file);
        var (header, profile) = SensorImport.Guess(table);
        // The header is row 1, dates are in column 0 and times in column 1, and the dates are read
        // day first.
        Assert.Equal((1, 0, 1, false), (header, profile.TimeColumn, profile.TimeOfDayColumn, profile.MonthFirst));
        // The depth is taken from the "30 cm" in the column name, and columns without a depth get
        // null.
        Assert.Equal(new[] { ("soil_moisture", (double?)30), ("rain", null), ("air_temp", null) }, profile.Columns.Select(c => (c.Kind, c.DepthCm)));

        var farm = new List<SensorSeries>();
        var result = SensorImport.Run(farm, table, header, profile, "Logger", "old", new DateTime(2026, 5, 3));
        // The 150 % soil moisture is a fault of the probe, and the last row has no date.
        Assert.Equal((8, 0, 1, 1), (result.Added, result.Replaced, result.Rejected, result.RowsWithoutTime));
        Assert.Equal((new DateTime(2026, 5, 1, 6, 0, 0), new DateTime(2026, 5, 2, 6, 0, 0)), (result.From!.Value, result.To!.Value));
        // Daily rain is the sum of each day's readings: 0 + 2.4, then 0.6.
        var rain = SensorImport.Daily(farm.Single(x => x.Kind == "rain"), new DateTime(2026, 5, 1), new DateTime(2026, 5, 2));
        var air = SensorImport.Daily(farm.Single(x => x.Kind == "air_temp"), new DateTime(2026, 5, 1), new DateTime(2026, 5, 1)).Single();
        Assert.Equal(new[] { 2.4, 0.6 }, rain.Select(d => Math.Round(d.Value, 9)));
        // The air temperature day holds the mean of 14.2 and 25.8, its minimum, maximum and count.
        Assert.Equal((20.0, 14.2, 25.8, 2), (Math.Round(air.Value, 9), air.Min, air.Max, air.Count));

        var again = SensorImport.Run(farm, table, header, profile, "Logger", "old", new DateTime(2026, 5, 4));
        // The same file imported again replaces the 8 values, and no new series appears.
        Assert.Equal((0, 8), (again.Added, again.Replaced));
        Assert.Equal(3, farm.Count);
        Assert.Equal(new[] { 23.5, 21.0 }, farm.Single(x => x.Kind == "soil_moisture").V);
    }

    /// <summary>
    /// Dates are read day first unless monthFirst is set. A number is taken as an Excel serial,
    /// where .5 is noon, and a separate decimal-comma time of 0,75 is 18:00. A bare "12" or a month
    /// of 31 gives null.
    /// </summary>
    [Theory]
    [InlineData("03/05/2026 10:00", null, false, "2026-05-03 10:00")]
    [InlineData("03/05/2026 10:00", null, true, "2026-03-05 10:00")]
    [InlineData("45000.5", null, false, "2023-03-15 12:00")]
    [InlineData("2026-05-03", "0,75", false, "2026-05-03 18:00")]
    [InlineData("12", null, false, null)]
    [InlineData("13/31/2026", null, false, null)]
    public void Sensor_times_are_day_first_unless_told_and_take_excel_serials_and_a_time_apart(string date, string? time, bool monthFirst, string? expected)
        => Assert.Equal(expected, SensorImport.Time(date, time, monthFirst)?.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));

    [Fact]
    public void Readings_sent_one_by_one_join_their_series_and_impossible_ones_are_turned_away()
    {
        var farm = new List<SensorSeries>();
        var at = new DateTime(2026, 5, 1, 6, 0, 30);
        var result = SensorImport.Merge(farm, new[]
        {
            new SensorReading { Source = "Gateway", Device = "probe-1", Kind = "soil_moisture", DepthCm = 30, Time = at, Value = 22 },
            new SensorReading { Source = "Gateway", Device = "probe-1", Kind = "soil_moisture", DepthCm = 30, Time = at.AddSeconds(20), Value = 24 },
            new SensorReading { Source = "Gateway", Device = "", Kind = "rain", DepthCm = 10, Time = at, Value = 1.2 },
            new SensorReading { Source = "Gateway", Device = "probe-1", Kind = "leaf_wetness", Time = at, Value = 3 },
            new SensorReading { Source = "Gateway", Device = "probe-1", Kind = "air_rh", Time = at, Value = 130 },
            null!,
        }, new DateTime(2026, 5, 1));
        // The second soil reading, 20 seconds after the first, replaces it. Leaf wetness 3,
        // humidity 130 and the null entry are rejected, leaving two series.
        Assert.Equal((2, 1, 3), (result.Added, result.Replaced, result.Rejected));
        // A reading with an empty device is named "Sensor", and the rain series keeps no depth.
        Assert.Equal(new[] { ("probe-1", (double?)30, 24.0), ("Sensor", null, 1.2) }, farm.Select(x => (x.Name, x.DepthCm, x.V.Single())));
    }

    [Fact]
    public void A_harvest_deleted_on_a_phone_takes_its_pay_line_and_two_accounts_of_one_name_stay_two_workers()
    {
        var data = new ManagementData();
        var production = new ProjectProductionData();
        data.Workers.Add(new Worker { Name = "Sami" });
        PhoneRecord Row(string id, string account, bool deleted = false) => new()
        {
            Id = id, Type = "harvest", Date = "2025-06-02", Author = "Sami", AuthorId = account, Deleted = deleted, Data = { ["kg"] = "40" },
        };
        // The two records carry one author name but different accounts, so two workers are
        // created, one per account id.
        PhoneSync.Import(data, production, new[] { Row("h1", "u1"), Row("h2", "u2") });
        Assert.Equal(new[] { "u1", "u2" }, data.Workers.Select(w => w.CloudUserId));
        // The deleted harvest takes its time entry with it, leaving only the other record's pay
        // line.
        PhoneSync.Import(data, production, new[] { Row("h1", "u1", true) });
        Assert.Equal(new[] { "harvest:h2" }, data.Time.Select(t => t.Note));
    }

    [Fact]
    public void The_crop_health_ramp_stretches_a_narrow_spread_and_keeps_values_outside_it_on_its_ends()
    {
        // An empty sample gives no range.
        Assert.Null(CropHealthScale.Range(Array.Empty<double>()));
        var range = CropHealthScale.Range(new[] { 0.45, 0.55 })!.Value;
        // A spread of 0.45–0.55 is widened about its middle to 0.4–0.6.
        Assert.Equal((0.4, 0.6), (Math.Round(range.low, 9), Math.Round(range.high, 9)));
        // Values map to steps 0 to 4, and values outside the range are held at the end steps.
        Assert.Equal(new[] { 0, 0, 2, 4, 4 }, new[] { 0.1, 0.41, 0.5, 0.59, 0.9 }.Select(v => CropHealthScale.Step(v, range)));
        // A spread already wider than that is kept as its own minimum and maximum.
        Assert.Equal((0.2, 0.8), CropHealthScale.Range(new[] { 0.8, 0.2, 0.5 })!.Value);
        Assert.Equal("0.00", CropHealthScale.Format(-0.001));
        // Month keys are taken once each from full dates and sorted, while null and year-only
        // entries are skipped.
        Assert.Equal(new[] { "2025-03", "2025-04" }, CropHealthScale.Months(new[] { "2025-04-03", "2025-03-30", null, "2025", "2025-04-20" }));
    }
}
