/*
 * Builds a farm-management sample on the sample project and drives the management window through
 * it to produce screenshots and text reports. Open loads the sample into a new AppState, fills a
 * ManagementData with dates counted from today, and returns the window. Capture and SyncTest then
 * take that window and read its state through SelfTestState and SelfTestData. Capture runs
 * reviews, design options and traceability on the sample and renders the tabs. SyncTest proceeds
 * only against a loopback cloud server and puts the saved sign-in file back when it ends. Results
 * go to text, HTML, PDF and PNG files in the given folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WelroVia.Desktop.Cloud;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Salinity;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.TestScene;

namespace WelroVia.Desktop.Manage;

/// <summary>
/// Farm-management check: a management dataset on the sample project,
/// opened in the management window; Capture draws every tab.
/// </summary>
internal static class FarmSelfTest
{
    /// <summary>
    /// Returns a window that has not been shown yet, whose project carries a full management
    /// dataset. Every date is an offset from today, so overdue, due-today and upcoming items keep
    /// the same relation to the current day on each run.
    /// </summary>
    public static ManagementWindow Open(string folder)
    {
        var state = new AppState();
        // Capture later expects this project to hold plants in zone "old", and the records below
        // refer to zones "old" and "new".
        state.Open(SelfTest.SampleProject(folder));
        var project = state.Project;
        // The new ManagementData replaces any management data the sample project came with. The
        // chained assignment makes data and project.Management the same object.
        var data = project.Management = new ManagementData();
        data.Settings.DailyWage = 35; data.Settings.PieceRate = 0.25;
        data.Settings.MinimumDailyWage = 30;
        data.Settings.Audits.AddRange(new[] { "globalgap", "organic_tn" });
        var today = DateTime.Today;
        // Turns a day offset into the date string the records store: Day(0) is today and Day(-3)
        // is three days back.
        string Day(int offset) => ManagementDates.Of(today.AddDays(offset));

        var ali = new Worker { Name = "Ali Ben Salah", Phone = "+216 20 000 000" };
        var pickerCrew = new Worker { Name = "Salma Trabelsi", PayMode = "piece" };
        // The third worker is daily-paid with a wage of 50 of its own, above the farm-wide 35. The
        // second worker is on piece rate.
        data.Workers.AddRange(new[] { ali, pickerCrew,
            new Worker { Name = "Mounir", Role = "manager", PayMode = "daily", DailyWage = 50 } });
        // Plant-protection product with withdrawal rules: a 14-day pre-harvest interval, 24-hour
        // re-entry, at most three applications and a 3 per hectare dose, olives only,
        // organic-allowed, and a minimum stock of 10 kg.
        var bct = new InventoryItem
        {
            Name = "Copper oxychloride 50 WP", Category = "plant_protection", Unit = "kg",
            ActiveIngredient = "copper 50 %", PhiDays = 14, ReentryHours = 24, MaxApplicationsPerSeason = 3,
            MaxDosePerHa = 3, AllowedCrops = { "Olea europaea" }, OrganicAllowed = true, MinStock = 10
        };
        var spinosad = new InventoryItem
        {
            Name = "Spinosad bait", Category = "plant_protection", Unit = "L",
            ActiveIngredient = "spinosad", PhiDays = 7, ReentryHours = 12, OrganicAllowed = true
        };
        // The minimum stock of 50 kg is above the 40 kg received below, so this item starts under
        // its minimum before any use.
        var npk = new InventoryItem
            { Name = "NPK 20-20-20", Category = "fertiliser", Unit = "kg", OrganicAllowed = false, MinStock = 50 };
        // 1260 − 1000 gives 260 machine hours since the last service, 10 past the 250-hour
        // interval.
        var tractor = new InventoryItem
            { Name = "Tractor (Massey 375)", Category = "machine", Unit = "unit",
              MachineHours = 1260, LastServiceHours = 1000, ServiceEveryHours = 250 };
        data.Inventory.AddRange(new[] { bct, spinosad, npk, tractor });
        // Stock arrives as dated movements carrying quantity and lot. The copper lot expires in 40
        // days and the spinosad lot in 400, and the single tractor unit has no cost or lot.
        data.Movements.Add(new StockMovement { ItemId = bct.Id, Date = Day(-60), Quantity = 25, LotNo = "CU-2311", Expiry = Day(40), UnitCost = 18 });
        data.Movements.Add(new StockMovement { ItemId = spinosad.Id, Date = Day(-60), Quantity = 10, LotNo = "SP-88", Expiry = Day(400), UnitCost = 42 });
        data.Movements.Add(new StockMovement { ItemId = npk.Id, Date = Day(-90), Quantity = 40, LotNo = "N-7", UnitCost = 3.2 });
        data.Movements.Add(new StockMovement { ItemId = tractor.Id, Date = Day(-900), Quantity = 1 });

        // Copper spray in zone "old" 20 days ago, with wind and temperature recorded. Its 14-day
        // interval ended six days ago, the same day as the newer harvest, while the older harvest
        // on day −12 falls eight days after the spray.
        ManagementEngine.SaveTreatment(data, new Treatment
        {
            Date = Day(-20), Time = "06:30", ZoneIds = { "old" }, Target = "peacock spot",
            OperatorId = ali.Id, Equipment = "atomiser 600 L", WindMs = 2.5, TempC = 18,
            Products = { new TreatmentProduct { ItemId = bct.Id, DosePerHa = 2.5, Quantity = 8 } }
        });
        // Spinosad yesterday in zone "new", with no equipment or weather fields. With a 7-day
        // interval its wait runs until six days from today.
        ManagementEngine.SaveTreatment(data, new Treatment
        {
            Date = Day(-1), Time = "17:30", ZoneIds = { "new" }, Target = "olive fly",
            OperatorId = ali.Id, Products = { new TreatmentProduct { ItemId = spinosad.Id, DosePerHa = 1, Quantity = 1.2 } }
        });

        // The tasks cover four due-date cases: overdue by three days, a weekly repeating check due
        // today across both zones, a salinity leaching task due in five days, and a 96-hour
        // pruning job due in 70 days.
        data.Tasks.Add(new WorkTask { Title = "Clean the drip filters", Category = "irrigation", Due = Day(-3), ZoneIds = { "old" }, WorkerIds = { ali.Id } });
        data.Tasks.Add(new WorkTask { Title = "Check olive fly traps", Category = "inspection", Due = Day(0), RepeatDays = 7, ZoneIds = { "old", "new" } });
        // SourceKey ends with the current year, so the key built here changes each calendar year.
        data.Tasks.Add(new WorkTask
        {
            Title = "Leaching irrigation - New block", Category = "leaching", Due = Day(5),
            ZoneIds = { "new" }, Source = "analysis:salinity",
            SourceKey = "salinity:leaching:new@" + today.Year
        });
        data.Tasks.Add(new WorkTask
        {
            Title = "Pruning - Old grove", Category = "pruning", Due = Day(70), ZoneIds = { "old" },
            Hours = 96, Source = "analysis:maintenance"
        });
        // An open pest-count observation with value 14, two days old, in zone "old".
        data.Observations.Add(new Observation { Date = Day(-2), Kind = "pest_count", ZoneId = "old", Text = "Olive fly: 14 per trap per week", Value = 14, Open = true });

        // Two tree-size records a year apart; the newer one has a 2.8 m crown.
        data.Measurements.Add(new FarmMeasurement { Date = Day(-400), Kind = "tree_size", ZoneId = "old",
            Values = new Dictionary<string, double> { ["trees_measured"] = 6, ["height_m"] = 2.7, ["crown_width_m"] = 2.3, ["trunk_cm"] = 11 } });
        // Over the 390 days between the two records, crown width goes from 2.3 m to 2.8 m and
        // height from 2.7 m to 3.2 m. Capture reports the crown radius read with measurements on
        // beside this 2.8 m width.
        data.Measurements.Add(new FarmMeasurement { Date = Day(-10), Kind = "tree_size", ZoneId = "old",
            Values = new Dictionary<string, double> { ["trees_measured"] = 6, ["height_m"] = 3.2, ["crown_width_m"] = 2.8, ["trunk_cm"] = 14 } });
        // 6 hours at 4 m³/h gives 24 m³ of water.
        data.Measurements.Add(new FarmMeasurement { Date = Day(-12), Kind = "irrigation", ZoneId = "old", Values = new() { ["hours"] = 6, ["flow_m3h"] = 4 } });
        // 50 kg at 20 % N gives 10 kg of nitrogen.
        data.Measurements.Add(new FarmMeasurement { Date = Day(-30), Kind = "nutrients", ZoneId = "old", Text = "NPK 20-20-20", Values = new() { ["quantity_kg"] = 50, ["n_pct"] = 20, ["p_pct"] = 20, ["k_pct"] = 20 } });
        // The recent soil test in zone "new" reads EC 2.1 dS/m and is marked as entered by the
        // owner. An older test further down reads 1.1.
        data.Measurements.Add(new FarmMeasurement { Date = Day(-40), Kind = "soil_test", ZoneId = "new", Text = "CRDA lab", ByOwner = true, Author = "Salah", Values = new() { ["ph"] = 7.8, ["ec_ds_m"] = 2.1, ["organic_pct"] = 1.2 } });
        // Logger data in a French CSV layout: rain, air, soil moisture at two
        // depths and a soil conductivity that drifts upward.
        {
            // Headers are French, numbers use decimal commas, and fields are separated by
            // semicolons.
            var csv = new System.Text.StringBuilder("Date;Pluie (mm);Température air (°C);Humidité air (%);Humidité sol 30 cm (%);Humidité sol 60 cm (%);Conductivité sol (dS/m)\n");
            // The fixed seed 4 makes the random series the same on every run, so screenshots and
            // report numbers repeat.
            var seed = new Random(4);
            // The counter counts rows, not days. Each row adds 6 hours to a start 120 days back,
            // so row 479 lands 2874 hours (119.75 days) later, six hours before today's midnight.
            for (int day = 0; day < 480; day += 1)
            {
                // 480 rows, one per 6 hours
                var date = DateTime.Today.AddDays(-120).AddHours(day * 6);
                // About 6 % of rows get rain, between 0 and 12 mm rounded to one decimal.
                double rain = seed.NextDouble() < 0.06 ? Math.Round(seed.NextDouble() * 12, 1) : 0;
                // The air temperature is a seasonal sine over the day of year, plus an hour
                // offset, plus up to one degree of noise. Rows fall only at 00:00, 06:00, 12:00
                // and 18:00, so the offset is −2, −2, +6 and +3 respectively.
                double air = 14 + 8 * Math.Sin((date.DayOfYear - 100) / 58.0) + (date.Hour == 12 ? 6 : date.Hour == 18 ? 3 : -2) + seed.NextDouble();
                // One decimal with a comma, e.g. 12.3 becomes "12,3".
                string number(double value) => value.ToString("0.0", CultureInfo.GetCultureInfo("fr-FR"));
                // Air humidity is an integer from 55 to 84. The 30 cm moisture restarts every 28
                // rows (7 days) at 32–33 % and decays to about 24.4 % plus noise. The 60 cm
                // reading decays from 33 % to about 30.4 % with no noise. Conductivity rises
                // 0.0006 per row, from 2.00 to 2.2874, which prints as "2,29".
                csv.Append(string.Join(";", date.ToString("dd/MM/yyyy HH:mm"), number(rain), number(air),
                                        (55 + seed.Next(30)).ToString(), number(24 + 8 * Math.Exp(-(day % 28) / 9.0) + seed.NextDouble()),
                                        number(30 + 3 * Math.Exp(-(day % 28) / 14.0)),
                                        (2 + day * 0.0006).ToString("0.00", CultureInfo.GetCultureInfo("fr-FR"))) + "\n");
            }
            // the columns are guessed from the headers before the import
            var table = SensorImport.ReadCsv(csv.ToString());
            // Guess reads the header row to choose the column mapping returned as ec and setup.
            // Run then stores the series into data.Sensors for zone "new", passing today's date.
            var (ec, setup) = SensorImport.Guess(table);
            SensorImport.Run(data.Sensors, table, ec, setup, "Ezzayra", "new", DateTime.Today);
            // The oldest soil test (1.1 dS/m) and the first well test (2.4 dS/m) match StartEce
            // and WaterEc of the prediction below. The later well test at 2.9 is higher.
            data.Measurements.Add(new FarmMeasurement { Date = Day(-960), Kind = "soil_test", ZoneId = "new", Text = "CRDA lab", Values = new() { ["ph"] = 7.7, ["ec_ds_m"] = 1.1 } });
            data.Measurements.Add(new FarmMeasurement { Date = Day(-950), Kind = "water_test", Text = "Well", Values = new() { ["ec_ds_m"] = 2.4 } });
            data.Measurements.Add(new FarmMeasurement { Date = Day(-60), Kind = "water_test", Text = "Well", Values = new() { ["ec_ds_m"] = 2.9 } });
            // a salinity projection already on the project
            project.SalinityPredictions = new List<SalinityPrediction>
            {
                new SalinityPrediction
                {
                    // The prediction was made 930 days ago, so today lies about two and a half
                    // years into its four-year band. The 2.1 dS/m soil test from 40 days ago is
                    // above the P90 of both year 2 (1.9) and year 3 (2.0).
                    MadeOn = Day(-930), Scenario = "A", ZoneId = "new", ZoneName = "New block", StartEce = 1.1, WaterEc = 2.4,
                    Years = { new SalinityBand { Year = 1, P10 = 1.2, P50 = 1.4, P90 = 1.7 },
                              new SalinityBand { Year = 2, P10 = 1.3, P50 = 1.6, P90 = 1.9 },
                              new SalinityBand { Year = 3, P10 = 1.3, P50 = 1.7, P90 = 2.0 },
                              new SalinityBand { Year = 4, P10 = 1.4, P50 = 1.8, P90 = 2.2 } }
                }
            };
            // Nutrient percentages are set only here, after the inventory list was built. Capture
            // finds the NPK stock by taking the first inventory item that has NPct set.
            npk.NPct = 20; npk.PPct = 20; npk.KPct = 20;
            // A dressing of 30 kg NPK with no dose per hectare; at 20 % N that is 6 kg of
            // nitrogen. SyncTest's closing report finds such treatments through the item's
            // "fertiliser" category.
            ManagementEngine.SaveTreatment(data, new Treatment { Date = Day(-15), Time = "08:00", ZoneIds = { "old" }, Note = "Spring dressing",
                Products = { new TreatmentProduct { ItemId = npk.Id, Quantity = 30 } } });

            // A technician visit with a cost of 150 and a follow-up date in 180 days, and an
            // authority visit with no follow-up.
            data.Visits.Add(new FarmVisit { Date = Day(-4), Kind = "solar_technician", Name = "Sami", Company = "SolarTun", ZoneId = "old",
                Reason = "Inverter fault", Findings = "Fuse changed, panels cleaned", Cost = 150, NextDate = Day(180) });
            data.Visits.Add(new FarmVisit { Date = Day(-30), Kind = "authority", Name = "CRDA inspector", Reason = "Well permit", Findings = "Permit in order" });

            // two harvest lots, and the first one delivered to the mill
            project.Production ??= new ProjectProductionData();
            // Lot numbers are "L", the harvest date as yyMMdd, and "-1". The mill delivery below
            // names the day −6 lot by rebuilding the same string.
            project.Production.Harvests.Add(new HarvestRecord { Date = Day(-6), ZoneId = "old", Quantity = 640, Crates = 32, WorkerId = pickerCrew.Id,
                LotNo = "L" + today.AddDays(-6).ToString("yyMMdd") + "-1", Quality = "sound" });
            project.Production.Harvests.Add(new HarvestRecord { Date = Day(-12), ZoneId = "old", Quantity = 580, Crates = 29, WorkerId = ali.Id,
                LotNo = "L" + today.AddDays(-12).ToString("yyMMdd") + "-1" });
            // picking paid by the kilo, plus eight days of hourly work for Ali
            data.Time.Add(new TimeEntry { WorkerId = pickerCrew.Id, Date = Day(-6), Kg = 640, PayMode = "piece" });
            // The first worker also has 90 kg of piece work on the day of the older harvest.
            data.Time.Add(new TimeEntry { WorkerId = ali.Id, Date = Day(-12), Kg = 90, PayMode = "piece" });
            // With day running 1 to 8, the hourly entries fall on days −13 through −20, eight
            // hours each, 64 hours in all.
            for (int day = 1; day <= 8; day += 1)
                data.Time.Add(new TimeEntry { WorkerId = ali.Id, Date = Day(-day - 12), Hours = 8 });
            // 238 kg of oil from 1220 kg of olives is about 19.5 % by weight, priced at 16 per kg
            // of oil with a MillingFeePerKg of 0.18.
            data.MillDeliveries.Add(new MillDelivery { Date = Day(-5), Mill = "Huilerie Sahel", LotNos = { "L" + today.AddDays(-6).ToString("yyMMdd") + "-1" }, ZoneIds = { "old" },
                OliveKg = 1220, OilKg = 238, AcidityPercent = 0.4, PricePerKgOil = 16, MillingFeePerKg = 0.18 });
        }

        // Weather comes from a fixed reading (6.2 m/s wind, 24 °C maximum) and planned operations
        // from an empty list, and the window opens on the "today" tab.
        return new ManagementWindow(null, state, () => new ManagementEngine.TodayWeather { WindMs = 6.2, TempMaxC = 24 }, () => new List<PlannedOperation>(), null, "today");
    }

    /// <summary>
    /// A real round trip through the local cloud server: the project goes up
    /// with its task list, comes back down, a deleted task is removed on
    /// the server, and a finished one comes round. Records what it did and
    /// the fetched page in the folder; the saved sign-in is put back.
    /// </summary>
    public static async Task SyncTest(ManagementWindow w, string folder)
    {
        // The server address in CloudClient.Current decides whether the test runs at all.
        var cloud = CloudClient.Current;
        var report = Path.Combine(folder, "sync.txt");
        // Only a loopback host passes; new Uri throws if Server is not an absolute URI. Otherwise
        // the report is overwritten with one skip line, and no sign-in or upload happens.
        if (!new Uri(cloud.Server).IsLoopback)
        {
            File.WriteAllText(report, "skipped: not a local server" + Environment.NewLine);   // testing never touches the live site
            return;
        }
        // The sign-in file is read before signing in, so the finally block can write it back, or
        // delete it if there was none.
        var settings = Path.Combine(AppState.DataFolder, "cloud.json");
        var saved = File.Exists(settings) ? File.ReadAllText(settings) : null;
        try
        {
            // Signs in as a test owner in two steps, start then verify, before any farm is
            // created.
            await cloud.StartAsync("sync-owner@example.test");
            await cloud.VerifyAsync("sync-owner@example.test", "246810", "Owner");
            // A new farm and site are created on every run, so their ids change between runs. They
            // are written to sync-ids.txt before the wait for the phone side.
            var farm = await cloud.CreateFarmAsync("Sync farm", true);
            var site = await cloud.CreateSiteAsync(farm.Id, "Sync grove");

            var data = w.SelfTestData;
            // owner flow: link, upload, sync through the window
            w.SelfTestState.Project.Cloud = new ProjectCloudLink { Server = cloud.Server, FarmId = farm.Id, FarmName = farm.Name, SiteId = site.Id, SiteName = site.Name };
            // The project is linked to the new site before saving, so the uploaded file carries
            // the link. The upload passes 0 as its second argument, and the later upload passes 1.
            var saved0 = Path.Combine(folder, "sync-project.welrovia");
            w.SelfTestState.Save(saved0);
            await cloud.PutProjectAsync(site.Id, 0, File.ReadAllText(saved0));
            await w.SelfTestSync();
            File.WriteAllLines(Path.Combine(folder, "sync-ids.txt"), new[] { farm.Id, site.Id });
            // Records the task count, how many task ids the settings hold from the cloud, and the
            // sync time.
            File.AppendAllText(report, $"first sync: {data.Tasks.Count} tasks, known {data.Settings.CloudTaskIds.Count}, synced at {data.Settings.CloudSyncedAt}" + Environment.NewLine);

            // a task deleted here must go from the cloud too
            var removed = data.Tasks[0];
            // Both the removal and the completion take Tasks[0], so the list needs at least two
            // tasks after the first sync. The second Tasks[0] is the task that followed the
            // removed one.
            data.Tasks.Remove(removed);
            File.AppendAllText(report, "deleted here: " + removed.Id + Environment.NewLine);
            // …and one finished here is shown finished there
            var done = data.Tasks[0];
            ManagementEngine.Complete(data, done, DateTime.Today);
            File.AppendAllText(report, "finished here: " + done.Id + Environment.NewLine);

            // wait for the phone side of the test, then sync again
            var deadline = DateTime.Now.AddMinutes(8);
            // Polls once a second for phone-done.txt in the same folder and gives up after eight
            // minutes; the second sync runs in either case.
            while (!File.Exists(Path.Combine(folder, "phone-done.txt")) && DateTime.Now < deadline)
                await Task.Delay(1000);
            await w.SelfTestSync();

            // A season report for the current year is sent after the second sync.
            await w.SendSeasonReport(DateTime.Today.Year);
            File.AppendAllText(report, "season report sent" + Environment.NewLine);

            // …and a withdrawal: a product with a harvest interval, one
            // treatment of it, and the advice refreshed
            var copper = new InventoryItem { Name = "Sync copper", PhiDays = 14 };
            // The product and treatment are built by hand with only a 14-day interval and today's
            // date, and the treatment is added to Treatments directly. A null Advice after the
            // refresh gives an empty list of waits in the report.
            data.Inventory.Add(copper);
            var dressing = new Treatment { Date = ManagementDates.Of(DateTime.Today) };
            dressing.Products.Add(new TreatmentProduct { ItemId = copper.Id });
            data.Treatments.Add(dressing);
            await w.RefreshAdvice();
            File.AppendAllText(report, "spray waits sent: " +
                string.Join(",", (w.SelfTestData.Advice?.SprayWaits ?? new()).Select(x => x.Product + " until " + x.Until)) + Environment.NewLine);

            // the project goes up again and the first lot is published; the
            // public page must show it
            w.SelfTestState.Save(saved0);
            // This upload carries the hand-made treatment as well.
            await cloud.PutProjectAsync(site.Id, 1, File.ReadAllText(saved0));
            var project = w.SelfTestState.Project;
            // Only the first lot from Traceability.Lots is published; with no harvest lots, the
            // whole publishing part is skipped.
            var lot = Traceability.Lots(project.Production?.Harvests).FirstOrDefault();
            if (lot != null)
            {
                var traced = Traceability.Build(project, lot, w.SelfTestState.Species);
                // The returned address is fetched with a new HttpClient, and the page is saved as
                // UTF-8 without a byte-order mark.
                var publicUrl = await cloud.PublishTraceAsync(site.Id, traced);
                using (var http = new System.Net.Http.HttpClient())
                {
                    var page = await http.GetStringAsync(publicUrl);
                    File.WriteAllText(Path.Combine(folder, "lot-page.html"), page, new System.Text.UTF8Encoding(false));
                    // Logs the address without its last path segment, then whether the page text
                    // contains each traced field. The quantity is rounded and formatted with the
                    // invariant culture, so 1220.4 kg is searched for as "1220".
                    File.AppendAllText(report, $"lot page {publicUrl[..publicUrl.LastIndexOf('/')]}: farm {page.Contains(traced.Farm)}, crop {page.Contains(traced.Crop)}, date {page.Contains(traced.FirstHarvest)}, kg {page.Contains(Math.Round(traced.QuantityKg).ToString(System.Globalization.CultureInfo.InvariantCulture))}, sprays {traced.Treatments.Count} shown {traced.Treatments.All(t => page.Contains(t.Product))}" + Environment.NewLine);
                }
                // Lists the site's published lots and the view count of the first one.
                var list = await cloud.TraceListAsync(site.Id);
                File.AppendAllText(report, $"lots listed {list.Count}, views {list.FirstOrDefault()?.Views}" + Environment.NewLine);
            }
            // A null Advice prints an empty zone count and no crops.
            File.AppendAllText(report, $"advice sent: {w.SelfTestData.Advice?.Zones.Count} zones, crops {string.Join(",", w.SelfTestData.Advice?.Crops ?? new())}" + Environment.NewLine);
            // …and client work: save, charge, send a login, read it back
            await cloud.CreateSiteAsync(farm.Id, "Second farm (no plan yet)");
            // A second site was just added to the same farm, so the farm list window has two sites
            // to draw.
            var farms = new MyFarmsWindow { Left = 0, Top = 0, WindowStartupLocation = WindowStartupLocation.Manual };
            // Each window is shown, given 1.5 s before Render, then closed.
            farms.Show(); await Task.Delay(1500);
            SelfTest.Render(farms, Path.Combine(folder, "app-my-farms.png")); farms.Close();
            await ClientsPart(cloud, farm.Id, farm.Name, site.Id, folder, report);

            // The closing lines dump local state after both syncs. Worker names are resolved
            // through WorkerById, and an unknown id gives an empty name.
            foreach (var task in data.Tasks)
                File.AppendAllText(report, $"task {task.Id}: {task.Title} | {task.Status} | due {task.Due} | {task.Category} | zone {string.Join(",", task.ZoneIds)} | who {string.Join(",", task.WorkerIds.ConvertAll(id => data.WorkerById(id)?.Name))} | source {task.Source} | hours {task.Hours} | note {task.Note}" + Environment.NewLine);
            // Measurements are listed in date order, with their cloud flag and the summary from
            // MeasurementKinds.
            foreach (var m in data.Measurements.OrderBy(x => x.Date))
                File.AppendAllText(report, $"measure {m.Date} {m.Kind} {m.ZoneId} {m.Author} owner={m.ByOwner} cloud={m.OnCloud} | {MeasurementKinds.Summary(m)}" + Environment.NewLine);
            // Only time entries with a non-empty note are listed, each by the note text before its
            // first colon.
            foreach (var worker in data.Workers)
                File.AppendAllText(report, $"worker {worker.Name} | team {worker.Team} | list id {worker.CloudPersonId} | {string.Join(", ", data.Time.FindAll(t => t.WorkerId == worker.Id && (t.Note ?? string.Empty).Length > 0).ConvertAll(t => $"{t.Note.Split(':')[0]} {t.Hours} h {t.Kg} kg"))}" + Environment.NewLine);
            // A treatment counts as fertiliser if any of its products is in that category. The
            // line prints only the first product's quantity, name and N percentage.
            foreach (var t in data.Treatments.Where(x => x.Products.Any(q => data.Item(q.ItemId)?.Category == "fertiliser")))
                File.AppendAllText(report, $"fertiliser {t.Date} {t.Id} zone {string.Join(",", t.ZoneIds)} qty {t.Products[0].Quantity} item {data.Item(t.Products[0].ItemId)?.Name} N {data.Item(t.Products[0].ItemId)?.NPct}" + Environment.NewLine);
            // Stock is computed per item by ManagementEngine.StockOf.
            foreach (var item in data.Inventory)
                File.AppendAllText(report, $"stock {item.Id}: {item.Name} = {ManagementEngine.StockOf(data, item.Id)}" + Environment.NewLine);
        }
        finally
        {
            // Runs even if a step throws. A sign-in file that existed before is restored as it
            // was, and one created during the test is deleted.
            if (saved != null) File.WriteAllText(settings, saved);
            else if (File.Exists(settings)) File.Delete(settings);
        }
    }

    /// <summary>
    /// Sets up a client of the farm on the server and renders the Clients and Billing tabs. It then
    /// reads the client's balances, invoices and payments into the report and writes the first
    /// invoice as Arabic HTML and PDF. It relies on the farm and site made in SyncTest.
    /// </summary>
    private static async Task ClientsPart(CloudClient cloud, string farmId, string farmName, string siteId, string folder, string report)
    {
        // The bodies carry the names the server reads, as the client forms send them (ClientsWindow).
        var saved = await cloud.SaveOwnerAsync(farmId, null, new { full_name = "Salah Client", phone = "+21622123456", email = "sync-client@example.test", language = "ar", address = "Sfax" });
        await cloud.LinkOwnerAsync(siteId, saved.Id);
        var today = DateTime.Today;
        // A monthly agreement of 300 TND starting three months back, billed on day 1. Today's
        // payment of 420.5 is more than one monthly amount and less than two.
        await cloud.SaveAgreementAsync(farmId, null, new { owner_id = saved.Id, type = "monthly", amount = 300.0, currency = "TND",
            start_date = ManagementDates.Of(today.AddMonths(-3)), billing_day = 1.0, active = true });
        await cloud.AddPaymentAsync(farmId, new { owner_id = saved.Id, amount = 420.5, currency = "TND", method = "cash", date = ManagementDates.Of(DateTime.Today) });
        // The branding saved here is read back below for the invoice header.
        await cloud.SaveBrandingAsync(farmId, new { name = "Grove Consulting", contact = "+216 71 000 000, Sfax" });
        await cloud.InviteOwnerAsync(farmId, saved.Id);

        foreach (var tab in new[] { 0, 1 })   // Clients, then Billing with the overdue months
        {
            // Tab 0 is Clients and tab 1 is Billing; each PNG takes its tab number.
            var window = new ClientsWindow(farmId, farmName) { StartTab = tab, Left = 0, Top = 0, WindowStartupLocation = WindowStartupLocation.Manual };
            window.Show(); await Task.Delay(1500);
            SelfTest.Render(window, Path.Combine(folder, $"app-clients-{tab}.png"));
            window.Close();
        }
        var detail = await cloud.OwnerAsync(farmId, saved.Id);
        File.AppendAllText(report, $"client {detail.FullName} | {detail.InviteStatus} | farms {detail.Farms.Count} | {string.Join(", ", detail.Balances.ConvertAll(b => $"{b.Currency} invoiced {b.Invoiced} paid {b.Paid} due {b.Outstanding} overdue {b.Overdue}"))}" + Environment.NewLine);
        foreach (var bill in detail.Invoices)
            File.AppendAllText(report, $"invoice {bill.Number} {bill.IssueDate} due {bill.DueDate} {bill.Total} {bill.Currency} paid {bill.Paid} {bill.Status}" + Environment.NewLine);
        foreach (var payment in detail.Payments)
            File.AppendAllText(report, $"payment {payment.Number} {payment.Amount} credit {payment.Credit} on {string.Join(",", payment.Allocations.ConvertAll(a => $"{a.Number}={a.Amount}"))}" + Environment.NewLine);
        var billing = await cloud.BillingAsync(farmId);
        File.AppendAllText(report, $"overdue {billing.Overdue.Count}, aging {billing.Aging.Count}, income {billing.Income.Count}" + Environment.NewLine);
        var overview = await cloud.OverviewAsync(farmId);
        // Find returns null if the site is not in the overview, and the next line would then
        // throw.
        var site = overview.Sites.Find(x => x.Id == siteId);
        File.AppendAllText(report, $"card: {site.OwnerName} | {site.PayStatus} | paused {site.Paused}" + Environment.NewLine);
        var cards = new MyFarmsWindow { Left = 0, Top = 0, WindowStartupLocation = WindowStartupLocation.Manual };
        cards.Show(); await Task.Delay(1500);
        SelfTest.Render(cards, Path.Combine(folder, "app-my-farms-client.png")); cards.Close();

        // the invoice as a client sees it, in Arabic, written out as HTML and PDF
        var branding = await cloud.BrandingAsync(farmId);
        // This needs the agreement to have produced at least one invoice by now.
        var invoice = detail.Invoices[0];
        // Copies branding, client details and the first invoice into a ClientDocument. Each
        // invoice line keeps its description, quantity and unit price.
        var document = new ClientDocument
        {
            BrandName = branding.Name, BrandContact = branding.Contact,
            ClientName = detail.FullName, ClientAddress = detail.Address,
            Number = invoice.Number, Date = invoice.IssueDate, DueDate = invoice.DueDate,
            Currency = invoice.Currency, Total = invoice.Total, Paid = invoice.Paid
        };
        foreach (var line in invoice.Lines)
            document.Lines.Add(new DocumentLine { Text = line.Desc, Qty = line.Qty, UnitPrice = line.UnitPrice });
        var invoiceHtml = Path.Combine(folder, "invoice-ar.html");
        File.WriteAllText(invoiceHtml, ClientDocuments.InvoiceHtml(document, "ar"), new System.Text.UTF8Encoding(false));
        // Converts the saved HTML to an A4 PDF. A null result is logged as "made", and any other
        // returned text is logged as given.
        var picture = await ReportPdfExporter.ExportAsync(invoiceHtml, Path.Combine(folder, "invoice-ar.pdf"), RevitLandscapePlugin.Core.Reporting.ReportPaper.A4);
        File.AppendAllText(report, "invoice pdf: " + (picture ?? "made") + Environment.NewLine);
    }

    /// <summary>Runs a review and draws every tab; the HTML is kept for a look.</summary>
    public static async Task Capture(ManagementWindow w, string folder)
    {
        var thisYear = DateTime.Today.Year;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // The baseline is timed on its own, then the stopwatch restarts for the two reviews.
        // review-times.txt is overwritten here and only appended to afterwards.
        await w.SaveBaseline();
        File.WriteAllText(Path.Combine(folder, "review-times.txt"), $"baseline {watch.ElapsedMilliseconds} ms{Environment.NewLine}");
        watch.Restart();
        await w.RunReview(thisYear - 1);   // the previous year as well
        await w.RunReview(thisYear);
        File.AppendAllText(Path.Combine(folder, "review-times.txt"), $"two reviews {watch.ElapsedMilliseconds} ms{Environment.NewLine}");
        w.WriteReview(folder, thisYear);
        var project = w.SelfTestState.Project;
        // The first plant in zone "old" with no area boundary is the tree used in the crown and
        // age comparisons; First throws if there is none.
        var first = project.Plants.First(x => x.ZoneId == "old" && x.AreaBoundary == null);
        // the map without and with the measured data
        var off = SceneProject.ToScene(project, w.SelfTestState.Library, null);
        // The scene is built once with measured data off and once with it on. The flag goes back
        // off so the later steps start from the plan.
        project.Management.Settings.UseMeasuredData = true;
        var on = SceneProject.ToScene(project, w.SelfTestState.Library, null);
        project.Management.Settings.UseMeasuredData = false;
        // This year's baseline row and review zone for "old" feed the plan-versus-real line near
        // the end.
        var row = project.Management.Baseline.Rows.First(r => r.Year == thisYear && r.ZoneId == "old");
        var review = project.Management.Reviews.First(r => r.Year == thisYear).Zones.First(z => z.ZoneId == "old");
        await w.RefreshAdvice();
        var advice = project.Management.Advice;
        // Months[6] is the seventh month, July, and its three values print under the labels L/mm,
        // rain area and x.
        File.AppendAllText(Path.Combine(folder, "review-times.txt"),
            $"advice: frost {advice?.FrostC}, heat {advice?.HeatC}, zones {string.Join("; ", (advice?.Zones ?? new()).Select(z => $"{z.Name ?? "(none)"} {z.Plants} plants, July L/mm {z.Months[6][0]:0}, rain area {z.Months[6][1]:0}, x{z.Months[6][2]:0.##}, ring {z.Ring?.Count}"))}" + Environment.NewLine);

        // two design options: all trees without prices, then half the trees
        // with a sale price; the plant list is put back afterwards
        watch.Restart();
        // The first option is saved before any test prices exist.
        await DesignOptionsWindow.SaveCurrent(w.SelfTestState, "All trees");
        File.AppendAllText(Path.Combine(folder, "review-times.txt"), $"option without prices {watch.ElapsedMilliseconds} ms{Environment.NewLine}");
        // SceneState.Current is set from the project, then the production forecast is gathered and
        // run, and its "Typical" scenario is taken.
        SceneState.Current = SceneProject.ToScene(project, w.SelfTestState.Library, false);
        var forecast = ProductionService.RunAll(ProductionService.Gather()).First(f => f.Scenario.Name == "Typical");
        foreach (var spend in project.DesignOptions.Last().Metrics.Years)
        {
            // Finds the option's calendar year in the forecast years; a year that is missing gives
            // −1 and prints NaN.
            var year = Array.IndexOf(forecast.Years, DateTime.Today.Year + spend.YearsAhead);
            File.AppendAllText(Path.Combine(folder, "review-times.txt"), $"yield in {DateTime.Today.Year + spend.YearsAhead}: option {spend.YieldKg:0} kg, production {(year >= 0 ? forecast.SiteKg[year] : double.NaN):0} kg{Environment.NewLine}");
        }
        // A sale price of 2.5 per kg. NoteHarvestTrees runs before the plant list is cut.
        DesignOptionsWindow.TestPrices = new RevitLandscapePlugin.Core.Budget.PriceList { Prices = { ["sale.kg"] = 2.5 } };
        w.SelfTestState.NoteHarvestTrees();
        var keptPlants = project.Plants.ToList();
        // Keeps every plant with an area boundary plus the single plants with an even Id. The full
        // list and a null price list are put back right after saving.
        project.Plants = keptPlants.Where(x => x.AreaBoundary != null || x.Id % 2 == 0).ToList();
        await DesignOptionsWindow.SaveCurrent(w.SelfTestState, "Half the trees");
        // The stopwatch was not restarted after the first option, so this time covers both saves
        // and the forecast.
        File.AppendAllText(Path.Combine(folder, "review-times.txt"), $"two design options {watch.ElapsedMilliseconds} ms{Environment.NewLine}");
        project.Plants = keptPlants;
        DesignOptionsWindow.TestPrices = null;
        foreach (var option in DesignOptions.Rows(project.DesignOptions))
            File.AppendAllText(Path.Combine(folder, "review-times.txt"), $"option {DesignOptions.LabelOf(option, null)}: {string.Join(" | ", option.Item3)}{Environment.NewLine}");
        foreach (var message in project.DesignOptions.SelectMany(o => o.Metrics.Notes))
            File.AppendAllText(Path.Combine(folder, "review-times.txt"), "option note: " + message.Text() + Environment.NewLine);
        // Shown for 800 ms, rendered, then closed.
        var options = new DesignOptionsWindow(w, w.SelfTestState) { Left = 0, Top = 0, WindowStartupLocation = WindowStartupLocation.Manual };
        options.Show(); await Task.Delay(800);
        SelfTest.Render(options, Path.Combine(folder, "app-design-options.png"));
        options.Close();

        var yearReview = project.Management.Reviews.First(r => r.Year == thisYear);
        w.WriteOwner(folder, yearReview);
        // The same first lot as in SyncTest's publishing step. The labels page embeds the QR PNG
        // as base64, and the same PNG is also written as qr.png.
        var sold = Traceability.Lots(project.Production?.Harvests).FirstOrDefault();
        if (sold != null)
        {
            var traced = Traceability.Build(project, sold, w.SelfTestState.Species);
            File.WriteAllText(Path.Combine(folder, "labels.html"), Traceability.LabelsHtml(traced, "https://trace.example/t/example-token-for-a-label", ManagementWindow.QrPngBase64("https://trace.example/t/example-token-for-a-label")), new System.Text.UTF8Encoding(false));
            File.WriteAllBytes(Path.Combine(folder, "qr.png"), Convert.FromBase64String(ManagementWindow.QrPngBase64("https://trace.example/t/example-token-for-a-label")));
            File.AppendAllText(Path.Combine(folder, "review-times.txt"), $"trace {traced.Lot}: {traced.Crop}, {traced.FirstHarvest}, {traced.QuantityKg} kg, {traced.Treatments.Count} sprays, too close {Traceability.TooClose(project, traced).Count}{Environment.NewLine}");
        }

        var rev = project.Management.Reviews.First(r => r.Year == thisYear);
        File.AppendAllText(Path.Combine(folder, "review-times.txt"),
            $"weather months {rev.RealWeatherMonths}, rain {rev.RainMm:0} mm, typical {rev.TypicalRainMm:0} mm; N given {rev.Zones.First(z => z.ZoneId == "old").NGivenKg:0.#} kg; stock NPK {ManagementEngine.StockOf(project.Management, project.Management.Inventory.First(i => i.NPct.HasValue).Id):0}{Environment.NewLine}");
        foreach (var note in rev.Notes) File.AppendAllText(Path.Combine(folder, "review-times.txt"), "note: " + note.Text() + Environment.NewLine);

        // crown radius and 3D age of the same tree, from the plan and from
        // the measurements
        var planned = w.SelfTestState.CrownRadius(first);
        // The crown radius is read with the plan first, then with measured data on.
        // InvalidateMeasured follows each toggle of the flag.
        project.Management.Settings.UseMeasuredData = true;
        w.SelfTestState.InvalidateMeasured();
        var measured = w.SelfTestState.CrownRadius(first);
        // The 3D age of the same tree, taken while measured data is still on.
        var age = Scene3D.Build(w.SelfTestState, null, 30).Plants.First(x => x.Id == first.Id).AgeNow;
        File.AppendAllText(Path.Combine(folder, "review-times.txt"), $"3D age with measurements {age:0.##}{Environment.NewLine}");
        // Turned off again before the tabs are drawn.
        project.Management.Settings.UseMeasuredData = false;
        w.SelfTestState.InvalidateMeasured();
        File.AppendAllText(Path.Combine(folder, "review-times.txt"),
            $"map crown radius plan {planned:0.##} m, measured {measured:0.##} m (measured width 2.8 m){Environment.NewLine}");
        // Plan and measured ages come from the two scenes built at the start; overlay prints
        // on.Measured?.Applied.
        File.AppendAllText(Path.Combine(folder, "review-times.txt"),
            $"plant {first.Id} age plan {off.Instances.First(i => i.Id == first.Id).PlantedYearsAgo:0.##}, measured {on.Instances.First(i => i.Id == first.Id).PlantedYearsAgo:0.##}, overlay {on.Measured?.Applied}{Environment.NewLine}" +
            $"water plan {row.WaterM3:0} m3, real trees {review.WaterNeedM3:0} m3; N plan {row.NKg:0.#} kg, real {review.NNeedKg:0.#} kg; yield plan {row.YieldKg:0}, forecast {review.ForecastYieldKg:0}; height plan {row.HeightM:0.##}{Environment.NewLine}" +
            $"baseline rows {project.Management.Baseline.Rows.Count}, notes {project.Management.Baseline.Notes.Count}{Environment.NewLine}");

        // Twelve tabs in a fixed order, each given 400 ms before rendering; each PNG is named
        // after the tab key.
        foreach (var tab in new[] { "today", "tasks", "spray", "stock", "harvest", "team", "visits", "measure", "sensors", "review", "process", "audit" })
        {
            w.SelectTab(tab);
            await Task.Delay(400);
            SelfTest.Render(w, Path.Combine(folder, "app-farm-" + tab + ".png"));
        }
        // These charts need soil_moisture and rain sensors from the CSV import, and First throws
        // if either is missing.
        SelfTest.RenderElement(ManagementWindow.SensorChartFor(project.Management.Sensors.First(x => x.Kind == "soil_moisture")), Path.Combine(folder, "app-farm-sensor-chart.png"));
        SelfTest.RenderElement(ManagementWindow.SensorChartFor(project.Management.Sensors.First(x => x.Kind == "rain")), Path.Combine(folder, "app-farm-sensor-rain.png"));
        // The year view and the salinity history are drawn into free-standing panels 760 and 700
        // wide and rendered as elements.
        var years = new StackPanel { Width = 760 };
        w.RenderSensorYearTo(years, DateTime.Today.Year);
        SelfTest.RenderElement(years, Path.Combine(folder, "app-farm-sensor-year.png"));
        var history = new StackPanel { Width = 700 };
        w.RenderSalinityHistoryTo(history);
        SelfTest.RenderElement(history, Path.Combine(folder, "app-farm-salinity-history.png"));
        // Writes the season for the current year into the folder.
        w.WriteSeason(DateTime.Today.Year, folder);
    }
}
