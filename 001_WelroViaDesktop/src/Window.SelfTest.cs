/*
 * Runs a scripted check of the livestock features against the open project, writing screenshots, a
 * saved project, a 3D page and a text log into the given folder. It first fixes the monthly
 * climate and fills the project's livestock data with pens, fences, three groups, two tagged cows,
 * events and an engineer note. The housing, climate, breeding, feeding, simulation and placement
 * results are then read from that data, so the seeding has to come first. Map clicks and window
 * captures are spaced by delays so the web view and windows can finish drawing. ExportScene builds
 * the same 3D page on its own, and the two helpers hash text and format dates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using WelroVia.Desktop.Manage;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Livestock;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Viewer3D;

namespace WelroVia.Desktop
{
    public sealed partial class MainWindow
    {
        /// <summary>Draws the form of a building and a fence, logs climate, ration, health and simulation; draws the planning maps, opens the animals window and the library.</summary>
        internal async Task SelfTestAnimals(string folder)
        {
            var log = new System.Collections.Generic.List<string>();
            await Task.Delay(3000);
            var p = _state.Project;
            // Fixed monthly temperatures and humidity, so the checks below give the same results on every run.
            double[] mn = { 7, 8, 10, 13, 16, 20, 22, 23, 21, 17, 12, 8 };
            double[] mx = { 17, 18, 20, 23, 26, 30, 33, 33, 30, 26, 21, 18 };
            // Month is used as a 1-based index, so Month 7 reads mn[6] = 22 and mx[6] = 33; a
            // month outside 1 to 12 would throw.
            foreach (var m in p.ClimateDataset.Monthly)
            {
                m.TminC = mn[m.Month - 1];
                m.TmaxC = mx[m.Month - 1];
                m.RhMinPercent = 50;
                m.RhMaxPercent = 85;
            }
            var data = Livestock;
            var shed = new LivestockHousing { Id = "pen-shed", Name = "Sheep shed", Kind = "open_shed",
                Boundary = RectRing(-60, 50, 12, 6) };
            var side = new LivestockHousing { Id = "pen-yard", Name = "Sheep yard", Kind = "yard",
                Boundary = RectRing(-60, 56, 12, 14) };
            var olives = new LivestockHousing { Id = "pen-olives", Name = "Grazing under the olives", Kind = "pasture",
                Boundary = RectRing(-90, -40, 40, 40) };
            var coop = new LivestockHousing { Id = "pen-coop", Name = "Hen house", Kind = "coop",
                Boundary = RectRing(-40, 50, 4, 3) };
            var run = new LivestockHousing { Id = "pen-run", Name = "Hen run", Kind = "run",
                Boundary = RectRing(-40, 53, 12, 10) };
            // The pens are added before the fences and groups that refer to them by Id.
            data.Housings.AddRange(new[] { shed, side, olives, coop, run });
            // The pasture fence repeats its first point to close the ring, and its corners
            // (-90,-40) to (-50,0) span the same 40 by 40 area as the olives pen. The yard and hen
            // run fences have four points and do not return to the start.
            data.Fences.Add(new LivestockFence { Id = "fence-olives", Name = "Pasture fence", Kind = "electric",
                Points = new List<double[]> { new[] { -90.0, -40.0 }, new[] { -50.0, -40.0 }, new[] { -50.0, 0.0 }, new[] { -90.0, 0.0 }, new[] { -90.0, -40.0 } } });
            data.Fences.Add(new LivestockFence { Id = "fence-yard", Name = "Yard fence", Kind = "wire_mesh",
                Points = new List<double[]> { new[] { -60.0, 56.0 }, new[] { -60.0, 70.0 }, new[] { -48.0, 70.0 }, new[] { -48.0, 56.0 } }, Gates = 1 });
            data.Fences.Add(new LivestockFence { Id = "fence-run", Name = "Hen run fence", Kind = "chain_link",
                Points = new List<double[]> { new[] { -40.0, 53.0 }, new[] { -40.0, 63.0 }, new[] { -28.0, 63.0 }, new[] { -28.0, 53.0 } } });
            var flock = new LivestockGroup { Id = "grp-flock", Name = "Barbarine flock", SpeciesId = "sheep", BreedId = "barbarine",
                Purpose = "meat", Females = 60, Males = 2, Young = 10, Replacements = 8,
                HousingIds = { shed.Id, side.Id, olives.Id },
                Plan = new BreedingPlan { MatingStart = "2026-06-01", MatingDays = 35 } };
            // The cows are kept individually with no head counts; their members are the two tagged
            // animals added below with this group's Id.
            var cows = new LivestockGroup { Id = "grp-cows", Name = "Dairy cows", SpeciesId = "cattle", BreedId = "holstein_cross",
                Purpose = "milk", Individual = true, Plan = new BreedingPlan { Method = "ai" } };
            var hens = new LivestockGroup { Id = "grp-hens", Name = "Free-range hens", SpeciesId = "chicken", BreedId = "beldi",
                Purpose = "eggs", Females = 40, Males = 4,
                HousingIds = { coop.Id, run.Id },
                Plan = new BreedingPlan { MatingStart = "2027-03-01", Batches = 2, BatchEveryDays = 30, EggsPerBatch = 12 } };
            data.Groups.AddRange(new[] { flock, cows, hens });
            data.Animals.Add(new LivestockAnimal { Tag = "TN-0012", Name = "Zina", GroupId = cows.Id, BreedId = cows.BreedId, BirthDate = "2021-04-02" });
            data.Animals.Add(new LivestockAnimal { Tag = "TN-0013", Name = "Baya", GroupId = cows.Id, BreedId = cows.BreedId, BirthDate = "2022-02-11" });
            // Dates are counted back from today, so on every run the insemination is 20 days old
            // and the vaccination 3 days old.
            data.Events.Add(new LivestockEvent { Date = DayOf(DateTime.Today.AddDays(-20)), Type = "insemination", GroupId = cows.Id,
                AnimalId = "TN-0012", Author = "Sami", Source = "phone" });
            data.Events.Add(new LivestockEvent { Date = DayOf(DateTime.Today.AddDays(-3)), Type = "vaccination", GroupId = flock.Id,
                Author = "Eng. Nour", Data = { ["product"] = "Enterotoxaemia vaccine", ["count"] = "70", ["withdrawal_days"] = "21" } });
            data.Notes.Add(new LivestockNote { Target = "group:" + flock.Id, Date = DayOf(DateTime.Today), Author = "Eng. Nour",
                Status = "changed", Suggestion = "An open shed (roof, open on the side away from the winter wind) of 116 m2 with a yard of 224 m2.",
                Text = "Extend the shed to 12 x 10 m before the November lambing; shade net over the yard from June." });
            // Marks the project as changed after the direct edits to its data.
            _state.Dirty = true;
            // Housing check and climate fit for each group and breed.
            foreach (var line in LivestockHousingCheck.Check(p, DateTime.Today))
                log.Add($"{line.Group.Name}: needs {line.Needs.InsideM2:0}/{line.Needs.YardM2:0} m2, has {line.RoofedM2:0}/{line.YardM2:0} m2, pasture {line.PastureHa:0.##} ha; "
                        + string.Join(" | ", line.Findings.Select(f => f.Severity + ":" + f.Text)));
            foreach (var breed in new[] { "barbarine", "holstein_cross", "beldi" })
            {
                var climate = LivestockClimate.Assess(p, breed);
                log.Add($"climate {breed}: overall {climate.Overall}, months {string.Join("", climate.Months.Select(m => m.Level))}, "
                        + $"births {LivestockClimate.Months(climate.BestBirthMonths)}, water {climate.WaterTdsGL} g/L level {climate.WaterLevel}");
            }
            // The breeding calendar's tasks for the next 45 days and its steps over the whole year.
            int tasks = LivestockBreeding.AddTasks(data, p.Management ??= new ManagementData(), DateTime.Today, 45);
            log.Add($"calendar: {LivestockBreeding.Schedule(data, DateTime.Today, DateTime.Today.AddDays(365)).Count} steps in 12 months, {tasks} tasks for the next 45 days");
            // Refreshes the screen from the seeded data before the map is moved and captured.
            RefreshAll(false);
            await Task.Delay(800);
            SelectHousing(shed.Id, false);
            var centre = SiteGeo.ToLatLon(p.Site, -55, 55);
            // Invariant formatting keeps a dot as the decimal separator in the script whatever the
            // system culture is; zoom 20 without animation, centred on site point (-55,55).
            Script(FormattableString.Invariant($"czMap.setView([{centre.lat},{centre.lon}],20,{{animate:false}})"));
            await Task.Delay(2500);
            await SelfTestCapture(Path.Combine(folder, "app-animals-map.png"));
            var (dots2d, counts2d) = AnimalDots();
            // ExecuteScriptAsync returns the script result as a JSON string, which is logged as it
            // comes.
            var counts = await _web.CoreWebView2.ExecuteScriptAsync("cz.extrasCount()");
            log.Add($"2d animals: {dots2d.Count} dots, {counts2d.Count} counts; drawn {counts}");
            // Click a building with three points and a fence with two, leaving the mode after each.
            _animalDraw = "building";
            SetMode("animal", "test");
            foreach (var (ex, ey) in new[] { (-20.0, 20.0), (-10.0, 20.0), (-10.0, 28.0) })
            {
                var at = SiteGeo.ToLatLon(p.Site, ex, ey);
                Script(FormattableString.Invariant($"cz.clickAt({at.lat},{at.lon})"));
                await Task.Delay(600);
            }
            // Logs the mode, the point counter and whether finish is enabled after three points;
            // returning to select then leaves the drawing mode.
            log.Add($"draw building: mode {_mode}, {_drawCount.Text}, finish enabled {_drawFinish.IsEnabled}");
            SetMode("select");
            SetMode("fence", "test");
            // Two clicks for the fence, logged the same way before leaving the mode.
            foreach (var (ex, ey) in new[] { (-20.0, 10.0), (-10.0, 10.0) })
            {
                var at = SiteGeo.ToLatLon(p.Site, ex, ey);
                Script(FormattableString.Invariant($"cz.clickAt({at.lat},{at.lon})"));
                await Task.Delay(600);
            }
            log.Add($"draw fence: mode {_mode}, {_drawCount.Text}, finish enabled {_drawFinish.IsEnabled}");
            SetMode("select");
            foreach (var item in LivestockFarm.Structures(data))
                log.Add($"build: {item.Item} {item.Qty} {item.Unit} ({item.PriceKey})");
            // The animals window with a health record, feeding and simulation logs, each tab captured, then the breed library.
            var window = new AnimalsWindow(this, _state) { Left = 0, Top = 0, WindowStartupLocation = WindowStartupLocation.Manual };
            window.Show();
            // This health event is added after the window is shown and before its tabs are
            // captured.
            data.Events.Add(new LivestockEvent { Date = DayOf(DateTime.Today.AddDays(-1)), Type = "health", GroupId = flock.Id, AnimalId = null,
                Author = "Sami", Source = "phone", CloudPhotos = 2,
                Data = { ["problem"] = "lame", ["count"] = "3", ["text"] = "Three ewes limping after the rain" } });
            var feeding = LivestockFeeding.Plan(p, DateTime.Today);
            // Only the first month of the plan is logged; each ration key also indexes that
            // month's Heads.
            foreach (var g in feeding.Groups)
                foreach (var kv in g.Months[0].Rations)
                    log.Add($"ration {g.Group.Name} {kv.Key} x{g.Months[0].Heads[kv.Key]:0.#}: "
                            + string.Join(", ", kv.Value.Lines.Select(l => $"{l.Name} {l.KgAsFed:0.###} kg"))
                            + $" | energy {kv.Value.EnergyMet:0%} protein {kv.Value.ProteinMet:0%} cost {kv.Value.Cost:0.00} TND"
                            + (kv.Value.Warnings.Count > 0 ? " | " + string.Join("; ", kv.Value.Warnings) : ""));
            foreach (var g in feeding.Groups)
                log.Add($"year {g.Group.Name}: {g.YearCost:0} TND, {g.CostPerHeadYear:0} TND/head, milk {g.MilkLYear:0} L, cost/L {g.CostPerLMilk:0.00}, manure N {g.Manure.N:0} kg");
            log.Add($"farm year {feeding.YearCost:0} TND; supply {string.Join(", ", feeding.Supply.Select(x => $"{x.FeedId} offer {x.OfferKgDm.Sum():0} used {x.UsedKgDm.Sum():0} kg DM"))}; warnings: {string.Join(" | ", feeding.Warnings)}");
            // P50 is logged for each output, with P10 to P90 as the range for the margin.
            foreach (var g in LivestockSimulation.Run(p, LivestockSimulation.DefaultScenario("As planned"), DateTime.Today).Groups)
                log.Add($"sim {g.Group.Name}: born {g.Born.P50:0}/y sold {g.Sold.P50:0}/y meat {g.MeatKg.P50:0} kg milk {g.MilkL.P50:0} L eggs {g.Eggs.P50:0} deaths {g.Deaths.P50:0.#} revenue {g.Revenue.P50:0} feed {g.FeedCost.P50:0} health {g.HealthCost.P50:0} other {g.OtherCost.P50:0} margin {g.Margin.P50:0} ({g.Margin.P10:0} to {g.Margin.P90:0}) end {g.HeadsEnd.P50:0} | "
                        + string.Join(", ", g.DeathsByCause.Select(kv => $"{kv.Key} {kv.Value.P50:0.#}")) + " | "
                        + g.Calibration + " | " + string.Join("; ", g.Notes));
            // Each of the eight tabs is captured to app-animals-<tab>.png; the simulation tab
            // awaits its scenario run before the delay and capture.
            foreach (var tab in new[] { "groups", "climate", "housing", "breeding", "feeding", "simulation", "records", "engineer" })
            {
                window.SelectTab(tab);
                if (tab == "simulation") await window.RunScenariosAsync();
                await Task.Delay(900);
                SelfTest.Render(window, Path.Combine(folder, "app-animals-" + tab + ".png"));
            }
            window.Close();
            // The library opens with the breed Ids of the three groups: barbarine, holstein_cross
            // and beldi.
            var library = new AnimalLibraryWindow(this, data.Groups.Select(g => g.BreedId)) { Left = 0, Top = 0, WindowStartupLocation = WindowStartupLocation.Manual };
            library.Show();
            await Task.Delay(600);
            SelfTest.Render(library, Path.Combine(folder, "app-animal-library.png"));
            library.Close();
            foreach (var line in LivestockPlacement.ByPen(data, DateTime.Today))
                log.Add($"by day: {line.Pen.Name} {line.Group.Name} {line.Heads} ({line.Young} young)");
            // The extra true argument gives the night placement, logged next to the daytime one.
            foreach (var line in LivestockPlacement.ByPen(data, DateTime.Today, true))
                log.Add($"at night: {line.Pen.Name} {line.Group.Name} {line.Heads}");
            var terms = Legal.TermsWindow.Preview();
            terms.Show();
            await Task.Delay(500);
            SelfTest.Render(terms, Path.Combine(folder, "app-terms.png"));
            terms.Close();
            // Saving comes after the calendar tasks and the health event are added, so the sample
            // file holds all seeded data.
            p.Save(Path.Combine(folder, "Animals sample.welrovia"));
            var scene = Scene3D.Build(_state);
            Scene3D.AddStudyLayers(scene, _state);
            Viewer3DExport.WriteHtml(scene, Path.Combine(folder, "animals-3d.html"));
            // The log is written last, so a failure in any earlier step leaves no animals.txt.
            File.WriteAllLines(Path.Combine(folder, "animals.txt"), log);
        }

        /// <summary>Writes the current project as a 3D viewer page.</summary>
        internal void ExportScene(string path)
        {
            // The same three steps that end the self-test: build the scene, add the study layers,
            // write the page.
            var scene = Scene3D.Build(_state);
            Scene3D.AddStudyLayers(scene, _state);
            Viewer3DExport.WriteHtml(scene, path);
        }

        /// <summary>
        /// Unlike string.GetHashCode, which .NET can vary from process to process, the result
        /// depends only on the text.
        /// </summary>
        private static int StableHash(string text)
        {
            unchecked
            {
                // FNV-1a over each UTF-16 char: start from the 32-bit offset basis, XOR in the
                // char, then multiply by the FNV prime, with wraparound allowed by unchecked.
                int hash = (int)2166136261;
                foreach (char c in text) hash = (hash ^ c) * 16777619;
                return Math.Abs(hash);
            }
        }

        /// <summary>
        /// Turns a date into the day string the livestock events and notes store, as ManagementData
        /// does.
        /// </summary>
        private static string DayOf(DateTime d) => ManagementDates.Of(d);
    }
}
