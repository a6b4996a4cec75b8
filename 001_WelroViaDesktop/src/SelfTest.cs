/*
 * Runs an end-to-end self-test of the desktop app and writes each result to a folder.
 * SampleProject builds and saves a small orchard project. Run then takes the main window through
 * map captures, dialogs, analyses, the 3D view, the farm and crop windows, and the cloud checks.
 * It saves each screen as a PNG through Render or RenderElement and appends result lines to
 * app-selftest.txt. Most stages sit in their own try/catch, so a failure is logged and the next
 * stage still runs. Fixed Task.Delay waits give windows time to load before capture, and Run
 * closes by discarding changes and shutting the application down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelroVia.Desktop.Cloud;
using WelroVia.Desktop.Manage;
using RevitLandscapePlugin.Core.Geometry;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.TestScene;
using RevitLandscapePlugin.UI;
using Core = RevitLandscapePlugin.Core;
using Services = RevitLandscapePlugin.Services;

namespace WelroVia.Desktop;

/// <summary>
/// Static so the app can start the self-test without an instance; the only shared state is the
/// production hand-off field below.
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// Holds the production window and its result tabs, set inside the RunProduction success
    /// callback. Run reads it straight after RunProduction returns, so the tabs are captured only
    /// if the callback has already run by then. The field is never cleared.
    /// </summary>
    private static (Window, System.Windows.Controls.TabControl) _pendingProduction;

    /// <summary>A small project with two differently-managed zones and two blocks of planted trees.</summary>
    public static string SampleProject(string folder)
    {
        // CreateDirectory does nothing if the folder already exists, so repeated runs reuse it.
        Directory.CreateDirectory(folder);
        var project = AppState.NewProject("Sample orchard");
        project.Site = new ProjectSite { Latitude = 34.7406, Longitude = 10.7603 };

        // A climate summary: Sfax-like monthly FAO-56 normals, so the Climate window
        // builds its water-balance charts.
        var et0 = new[] { 1.9, 2.4, 3.3, 4.3, 5.4, 6.4, 6.9, 6.5, 5.0, 3.6, 2.4, 1.8 };
        // Both arrays hold twelve values and are read as et0[m - 1] and rain[m - 1] with m from 1
        // to 12. For example, m = 1 reads index 0 of each, 1.9 and 45.0.
        var rain = new[] { 45.0, 35, 35, 25, 15, 5, 1, 8, 45, 50, 40, 45 };
        // The Sample kind marks the dataset as built in rather than fetched, and its twelve
        // MonthlyClimate entries give the Climate window monthly data to chart.
        project.ClimateDataset = new RevitLandscapePlugin.Core.Climate.ClimateDataset
        {
            Kind = RevitLandscapePlugin.Core.Climate.ClimateSourceKind.Sample,
            Name = "Sample (Sfax-like normals)",
            Monthly = Enumerable.Range(1, 12).Select(m => new RevitLandscapePlugin.Core.Climate.MonthlyClimate
            {
                Month = m,
                Et0MmPerDay = et0[m - 1],
                RainfallMm = rain[m - 1],
            }).ToList(),
        };
        // Each boundary is a closed ring of four x,y corners. The old grove spans -90..-10 by
        // -40..40, an 80 by 80 square. The new block spans 0..70 by -40..40, 70 by 80. A 10-unit
        // strip at x -10..0 is left between them.
        List<double[]> oldBoundary = new[]
        {
            new[] { -90.0, -40.0 }, new[] { -10.0, -40.0 }, new[] { -10.0, 40.0 }, new[] { -90.0, 40.0 },
        }.ToList();
        List<double[]> newBoundary = new[]
        {
            new[] { 0.0, -40.0 }, new[] { 70.0, -40.0 }, new[] { 70.0, 40.0 }, new[] { 0.0, 40.0 },
        }.ToList();

        // The zone Ids "old" and "new" are the ZoneId values given to the plants below, which ties
        // each tree to its zone's soil and water profile.
        project.Zones.Add(new ProjectZone
        {
            Id = "old", Name = "Old grove", Boundary = oldBoundary,
            Soil = new SoilProfile { SoilClass = "sandy_loam", SalinityEceDsPerM = 2.0 },
            Water = new IrrigationWaterProfile { ElectricalConductivityDsPerM = 6.0 },
        });
        project.Zones.Add(new ProjectZone
        {
            Id = "new", Name = "New block", Boundary = newBoundary,
            Soil = new SoilProfile { SoilClass = "loam", SalinityEceDsPerM = 1.0 },
            Water = new IrrigationWaterProfile { ElectricalConductivityDsPerM = 2.5 },
        });

        // A single counter runs across both planting loops, so plant Ids continue from the old
        // grove into the new block without repeats.
        int id = 1;
        // The boundary pairs are converted to PointXY for RowPlanting.Grid, and each point it
        // returns becomes one plant. The second loop calls it with different arguments.
        foreach (var p in RowPlanting.Grid(oldBoundary.Select(b => new PointXY(b[0], b[1])).ToList(), 10, 10, 0, false, -1))
        {
            // Object initializers run in order, so Id takes the current counter value before
            // Label's id++ reads it and then increments it. With id = 1, the plant gets Id 1 and
            // the label "#1", and id becomes 2.
            project.Plants.Add(new ProjectPlant
            {
                Id = id, Label = $"Olive - Chemlali #{id++}", SpeciesId = "olive_chemlali",
                XMeters = p.X, YMeters = p.Y, PlantedYearsAgo = 40, ZoneId = "old",
            });
        }
        // The new block's trees keep counting from wherever the old grove stopped. They get a
        // different species, a planting age of 3 years and the "new" zone.
        foreach (var p in RowPlanting.Grid(newBoundary.Select(b => new PointXY(b[0], b[1])).ToList(), 6, 4, 90, false, -1))
        {
            project.Plants.Add(new ProjectPlant
            {
                Id = id, Label = $"Olive - Koroneiki #{id++}", SpeciesId = "olive_koroneiki",
                XMeters = p.X, YMeters = p.Y, PlantedYearsAgo = 3, ZoneId = "new",
            });
        }

        // The file name matches the "Sample orchard.welrovia" name that Run later passes to
        // FullReportService.Generate.
        var path = Path.Combine(folder, "Sample orchard.welrovia");
        // Save writes the assembled project to disk, and the path is returned so the caller can
        // open the same file.
        project.Save(path);
        return path;
    }

    /// <summary>Render a window to a PNG without moving it on screen (no steal of
    /// the desktop, no capture of whatever else is in front). Its content is
    /// laid out first; the content is painted over a white background, so a
    /// themed, transparent window still comes out readable.</summary>
    public static void Render(Window w, string path)
    {
        // UpdateLayout makes ActualWidth and ActualHeight current before they size the bitmap.
        w.UpdateLayout();
        // The cast throws if Content is not a FrameworkElement, so only windows with element
        // content can be rendered.
        var content = (FrameworkElement)w.Content;
        // Ceiling rounds fractional sizes up so no edge is clipped: 1299.4 wide becomes 1300
        // pixels. At 96 dpi, one device-independent unit maps to one pixel.
        var target = new RenderTargetBitmap(
            (int)System.Math.Ceiling(content.ActualWidth),
            (int)System.Math.Ceiling(content.ActualHeight),
            96, 96, PixelFormats.Pbgra32);
        // The content is painted through a DrawingVisual rather than rendered directly, so a
        // background and an optional mirror transform can sit under it.
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // A Pbgra32 bitmap starts fully transparent, so a white rectangle is laid down before
            // the content.
            dc.DrawRectangle(Brushes.White, null, new System.Windows.Rect(0, 0, target.PixelWidth, target.PixelHeight));
            // The window itself lays a right-to-left page out mirrored (its
            // transform is attached to the window rather than the content), so
            // the same mirroring is reproduced here, showing what right-to-left
            // readers actually see.
            if (w.FlowDirection == FlowDirection.RightToLeft)
                dc.PushTransform(new MatrixTransform(-1, 0, 0, 1, target.PixelWidth, 0));
            // A VisualBrush paints the live content into the rectangle. Under the mirror
            // transform, x maps to width - x, so in a 1000-pixel image a point at 100 lands at
            // 900.
            dc.DrawRectangle(new VisualBrush(content), null,
                new System.Windows.Rect(0, 0, target.PixelWidth, target.PixelHeight));
        }
        // Rendering happens only after the drawing context is closed by the using block, which
        // commits the drawing.
        target.Render(visual);

        // The bitmap is encoded as a single PNG frame, and File.Create overwrites any earlier
        // capture of the same name.
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(target));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Climbs VisualTreeHelper parents until none is left and returns the topmost visual.
    /// RenderElement uses it to tell whether an element sits inside a Window.
    /// </summary>
    private static DependencyObject VisualRoot(DependencyObject d)
    {
        while (VisualTreeHelper.GetParent(d) is { } parent) d = parent;
        return d;
    }

    /// <summary>Render a single element to a PNG over the app's backdrop. An element
    /// that is not in any tree yet is translated, flowed and laid out here first.</summary>
    public static void RenderElement(FrameworkElement element, string path)
    {
        // An element counts as detached only when it has no logical parent and has never loaded.
        // Only such elements get the set-up below.
        var detached = element.Parent == null && !element.IsLoaded;
        // Detached elements have no window to inherit from, so they get Tr turned on and take
        // their FlowDirection from Tr.Flow directly.
        if (detached)
        {
            Tr.SetEnabled(element, true);
            element.FlowDirection = Tr.Flow;
            // Measure and arrange run twice. The width is the element's own Width when positive,
            // or 800 otherwise; an unset Width is NaN, and NaN > 0 is false. The height is
            // unbounded, so the element takes its full desired height.
            for (int pass = 0; pass < 2; pass++)
            {
                element.Measure(new Size(element.Width > 0 ? element.Width : 800, double.PositiveInfinity));
                element.Arrange(new System.Windows.Rect(element.DesiredSize));
                element.UpdateLayout();
            }
        }
        // Every element, attached or not, is laid out again so its ActualWidth and ActualHeight
        // are current.
        element.UpdateLayout();
        var width = (int)System.Math.Ceiling(element.ActualWidth);
        var height = (int)System.Math.Ceiling(element.ActualHeight);
        var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The backdrop comes from the app resource "CZ.Brush.AppBackdrop". If that resource is
            // missing or is not a Brush, white is used instead.
            var backdrop = Application.Current.TryFindResource("CZ.Brush.AppBackdrop") as Brush ?? Brushes.White;
            dc.DrawRectangle(backdrop, null, new System.Windows.Rect(0, 0, width, height));
            // Inside a right-to-left window the mirroring belongs to the window,
            // so it is reproduced here as in Render.
            if (!detached && element.FlowDirection == FlowDirection.RightToLeft && VisualRoot(element) is Window)
                dc.PushTransform(new MatrixTransform(-1, 0, 0, 1, width, 0));
            dc.DrawRectangle(new VisualBrush(element), null, new System.Windows.Rect(0, 0, width, height));
        }
        target.Render(visual);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(target));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// The 2.5 s wait lets the main window finish loading before the map is moved and captured at
    /// the given point and zoom.
    /// </summary>
    public static async Task CropHealth(MainWindow window, string folder)
    {
        await Task.Delay(2500);
        await window.SelfTestMapAt(35.51272, 10.65678, 21,
            Path.Combine(folder, "app-map-beyond-photos.png"));
        // The crop health step must leave health.json in the folder, because it is read back next.
        // ReadAllText throws if the file is missing, and that exception goes to Run's "crop health
        // failed" handler.
        await window.SelfTestCropHealth(folder);
        // The file is deserialized with CloudClient.Json options so it reads the same way the
        // client reads server replies.
        var health = System.Text.Json.JsonSerializer.Deserialize<CloudHealth>(
            File.ReadAllText(Path.Combine(folder, "health.json")), CloudClient.Json)!;
        var management = FarmSelfTest.Open(folder);
        // The farm health tab is shown in a separate 1000 by 900 probe window inside a
        // ScrollViewer. Its background follows the "CZ.Brush.Surface" resource by reference.
        var probe = new Window { Width = 1000, Height = 900 };
        var panel = new System.Windows.Controls.ScrollViewer
        {
            Content = management.SelfTestHealthTab(health),
        };
        probe.Content = panel;
        probe.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "CZ.Brush.Surface");
        probe.Show();
        // The 800 ms wait lets the shown probe window lay out and draw before it is rendered.
        await Task.Delay(800);
        Render(probe, Path.Combine(folder, "app-crop-health-farm.png"));
        probe.Close();
        // The live server check runs last. It returns at once unless its conditions hold.
        await CropHealthLive(folder);
    }

    /// <summary>Against a local server only: sign in, read the crop health, inspect
    /// a new alert and check that it gained a task. The cloud settings file is
    /// restored afterwards.</summary>
    private static async Task CropHealthLive(string folder)
    {
        // The shared CloudClient is used, so the sign-in below changes the same client and
        // settings the app uses.
        var cloud = CloudClient.Current;
        var sitePath = Path.Combine(folder, "site.txt");
        // new Uri throws if Server is not an absolute URI. That happens before the try block, so
        // it goes to Run's "crop health failed" handler.
        var loopback = new Uri(cloud.Server).IsLoopback;
        // The live check runs only against a loopback server and only when site.txt supplies a
        // site id.
        if (!loopback || !File.Exists(sitePath)) return;
        var report = Path.Combine(folder, "healthlive.txt");
        var settings = Path.Combine(AppState.DataFolder, "cloud.json");
        // The cloud settings file's current text is kept, or null if there is none, so the finally
        // block can put things back.
        var wasSignedIn = File.Exists(settings) ? File.ReadAllText(settings) : null;
        try
        {
            var site = File.ReadAllText(sitePath).Trim();
            // The client signs in with a fixed test account and verification code before any
            // health call.
            await cloud.StartAsync("sync-owner@example.test");
            await cloud.VerifyAsync("sync-owner@example.test", "246810", "Owner");
            var health = await cloud.HealthAsync(site);
            // First throws if no alert has status "new". Like an empty Zones list at the next
            // step, that is caught below and reported as FAILED.
            var alert = health.Alerts.First(a => a.Status == "new");
            File.AppendAllText(report,
                $"read: {health.Zones.Count} zones, ring {health.Zones[0].Ring.Count}, "
                + $"ndmi {health.Zones[0].Series.Last().Ndmi}, "
                + $"alert on {alert.Zone}: {alert.Reasons.Count} reasons{Environment.NewLine}");
            // Inspecting the alert is expected to attach a task. The second HealthAsync read logs
            // the alert's new status and whether TaskId is now set.
            await cloud.InspectAlertAsync(site, alert.Id, "Inspect " + alert.Zone,
                "From the Windows app");
            var after = await cloud.HealthAsync(site);
            File.AppendAllText(report,
                $"after inspect: {after.Alerts.First(a => a.Id == alert.Id).Status}, "
                + $"task {after.Alerts.First(a => a.Id == alert.Id).TaskId != null}{Environment.NewLine}");
        }
        catch (Exception e)
        {
            // Only the message is logged here, with no stack trace, and the report file is
            // appended to rather than replaced.
            File.AppendAllText(report, "FAILED: " + e.Message + Environment.NewLine);
        }
        finally
        {
            // Restores the settings from before sign-in: the saved text is written back, or a file
            // created by the sign-in is deleted.
            if (wasSignedIn != null)
                File.WriteAllText(settings, wasSignedIn);
            else if (File.Exists(settings))
                File.Delete(settings);
        }
    }

    public static async Task Run(MainWindow window, string folder)
    {
        // The 9 s wait gives the main window time to start and load its map before the first
        // capture.
        await Task.Delay(9000);
        await window.SelfTestCapture(Path.Combine(folder, "app-map.png"));
        // Open the analyze menu for its capture, then close it again.
        window.SelfTestAnalyzeMenu(true);
        await Task.Delay(800);
        await window.SelfTestCapture(Path.Combine(folder, "app-menu-analyze.png"), true);
        window.SelfTestAnalyzeMenu(false);

        // PrepareScene is called again before later stages that read the scene, including the
        // report dialog here, the report service and the wind analysis.
        window.PrepareScene();
        // The dialog is built with an empty list and null extras and is placed at the screen
        // origin, so the capture does not depend on where the window would otherwise open.
        var report = new FullReportDialog("Sample orchard", "Sfax, Tunisia",
            new List<int>(), null, null)
        { Left = 0, Top = 0, WindowStartupLocation = WindowStartupLocation.Manual };
        report.Show();
        await Task.Delay(1200);
        Render(report, Path.Combine(folder, "app-report-dialog.png"));
        report.Close();

        // The export step writes its own outputs into the same folder.
        window.SelfTestExport(folder);

        // The salinity analysis for the open project (sample zone soil/water): run
        // it, keep the cell-coloured map PNG and the results window.
        var host = WelroViaHost.Current;
        // Salinity runs on the host's default scenario plus a second scenario "B" that turns on
        // leaching with water of EC 0.5.
        var salinityRun = host.RunSalinity(host.DefaultScenario(),
            new RevitLandscapePlugin.Core.Salinity.SalinityScenario
            {
                Name = "B",
                UseDesignProgram = false,
                Leaching = true,
                LeachingWaterEc = 0.5,
            });
        // ExportSalinityMap can return null; the copy is made only when it returns a path, and it
        // overwrites any earlier app-salinity-map.png.
        var map = host.ExportSalinityMap(salinityRun, 19, false);
        if (map != null)
            File.Copy(map, Path.Combine(folder, "app-salinity-map.png"), true);
        // The salinity window is opened after the run above and placed at the origin at 1300 by
        // 860 for its capture.
        var salinity = new SalinityWindow
        {
            Width = 1300, Height = 860, Left = 0, Top = 0,
            WindowStartupLocation = WindowStartupLocation.Manual,
        };
        salinity.Show();
        await Task.Delay(1500);
        Render(salinity, Path.Combine(folder, "app-salinity.png"));
        salinity.Close();

        // The production forecast: gather the trees, log the forecasts, show them
        // and capture the forecast, map, table and inputs tabs.
        host.RunProduction(null,
            (gather, forecasts) =>
            {
                // The gather's analyses and notes go into one log line before the per-scenario
                // forecast lines.
                File.AppendAllLines(Path.Combine(folder, "app-selftest.txt"), new[]
                {
                    "production gather: analyses " + string.Join(",", gather.Analyses)
                    + "; notes: " + string.Join(" | ", gather.Notes),
                });
                // y10 reads index Min(9, Horizon - 1), so a 5-year horizon logs year 5 (index 4)
                // and a 20-year horizon logs year 10. The total divides kilograms by 1000 to give
                // tonnes. Indexing SiteKg[0] needs at least one year.
                File.AppendAllLines(Path.Combine(folder, "app-selftest.txt"),
                    forecasts.Select(f => $"production {f.Scenario.Name}: {gather.Plants.Count} trees, "
                        + $"y1 {f.SiteKg[0]:0} kg, y10 {f.SiteKg[System.Math.Min(9, f.Horizon - 1)]:0} kg, "
                        + $"total {f.SiteKg.Sum() / 1000:0.0} t"));

                // The production window is shown inside the callback, so it exists on screen
                // before its forecasts are filled in.
                var productionWindow = new ProductionWindow
                { Left = 0, Top = 0, WindowStartupLocation = WindowStartupLocation.Manual };
                productionWindow.Show();
                // The forecasts are shown through the window's non-public ShowForecasts method,
                // and the tab control is read from its non-public ResultTabs field. If either
                // member is not found, the null-forgiving call throws inside the callback.
                var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
                typeof(ProductionWindow).GetMethod("ShowForecasts", flags)!
                    .Invoke(productionWindow, new object[] { gather, forecasts });
                var tabs = (System.Windows.Controls.TabControl)typeof(ProductionWindow)
                    .GetField("ResultTabs", flags)!.GetValue(productionWindow)!;
                // The window and tabs are stored in the static field, because the awaited captures
                // cannot run inside this synchronous callback.
                _pendingProduction = (productionWindow, tabs);
            },
            ex => File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "production failed: " + ex + Environment.NewLine));
        // Item1 stays null unless the success callback has run by this point, in which case the
        // production captures are skipped.
        if (_pendingProduction.Item1 != null)
        {
            var (production, results) = _pendingProduction;
            // Tabs are selected by index, not by name. Indexes 1, 2, 5 and 0 are saved as
            // forecast, map, table and inputs, and the window ends on the inputs tab before it
            // closes.
            foreach (var (index, name) in new[] { (1, "forecast"), (2, "map"), (5, "table"), (0, "inputs") })
            {
                results.SelectedIndex = index;
                await Task.Delay(1500);
                Render(production, Path.Combine(folder, "app-production-" + name + ".png"));
            }
            production.Close();
        }

        // PrepareScene runs again after the production window, before the report is generated.
        window.PrepareScene();

        // The full report, timed, with its page count and warnings.
        try
        {
            // DateTime.Now before and after gives the wall-clock time of the generation, logged
            // rounded to whole seconds.
            var t0 = DateTime.Now;
            var result = Services.FullReportService.Generate(
                "Sample orchard.welrovia",
                new Services.FullReportOptions
                {
                    ProjectName = "Sample orchard",
                    SiteLabel = "Sfax, Tunisia",
                    MapScale = 1.0,
                },
                null);
            var secs = (DateTime.Now - t0).TotalSeconds;
            // The summary line is followed by one "report warning:" line for each warning the
            // result carries.
            File.AppendAllLines(Path.Combine(folder, "app-selftest.txt"),
                (new[] { $"report: {result.Pages} pages in {secs:0} s, {result.HtmlPath}" })
                .Concat(result.Warnings.Select(warning => "report warning: " + warning)));
        }
        catch (Exception e)
        {
            // The whole exception, stack trace included, is logged, and the run goes on.
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"), "report failed: " + e + Environment.NewLine);
        }

        // The analysis year offset is read once here. Every lambda in the table below captures
        // this value.
        window.PrepareScene();
        // The lambdas capture this offset, so later changes to the scene's year do not reach the
        // analyses.
        var offset = SceneState.Current.CurrentAnalysisYearOffset;
        // The table only holds constructors. Each analysis runs when the loop further down calls
        // Open, after the budget, simulations and docked-water stages. Each Name becomes the file
        // app-analysis-{Name}.png.
        var analyses = new (string Name, Func<Window> Open)[]
        {
            ("light", () => new ShadowAnalysisResultsWindow(
                new DateTime(DateTime.Today.Year, 6, 21), offset,
                Services.ShadowAnalysisService.Analyze(offset,
                    new DateTime(DateTime.Today.Year, 6, 21), out _, out var span, true),
                null, span, ShadowMapMode.FullDay, 12)),
            ("water", () => new WaterAnalysisResultsWindow(offset, 28, 0.75,
                Services.WaterAnalysisService.AnalyzeWeek(offset, 28, 0.75), null)),
            ("nutrients", () => new NutrientAnalysisResultsWindow(
                Services.NutrientAnalysisService.Analyze(), null)),
            ("tolerance", () => new ToleranceAnalysisResultsWindow(
                Services.ToleranceAnalysisService.Run(true), null)),
            ("collision", () =>
            {
                // Collision pairs are computed once and passed both to the report formatter and to
                // the results window.
                var pairs = Services.PlantCollisionService.Analyze(offset);
                return new PlantCollisionResultsWindow(
                    Services.CollisionReportFormatter.Format(SceneState.Current.Instances, pairs, offset),
                    offset, pairs, null);
            }),
            ("maintenance", () => new MaintenanceAnalysisResultsWindow(
                Services.MaintenanceAnalysisService.Analyze(
                    Core.Maintenance.MaintenanceWorkforceProfile.NoRestriction(8)), null,
                Core.Maintenance.MaintenanceWorkforceProfile.NoRestriction(8))),
            ("pollination", () => new PollinationResultsWindow(
                Services.PollinationService.Run(true), null)),
            ("budget", () => new BudgetWindow()),
            ("timeline", () => new TimelineWindow(null)),
            ("simulations", () => new SiteSimulationsWindow(null)),
            ("irrigation", () => new IrrigationDesignWindow(
                Services.IrrigationService.Run(null), () => Services.IrrigationService.Run(null),
                "Sample orchard")),
        };
        // The budget's gathered quantities, logged on their own.
        try
        {
            // Gather returns a five-part tuple. Its first element is discarded, and the years
            // count, notes, area total and tree total are logged.
            var (_, years, budgetNotes, areaTotal, treeTotal) = Services.BudgetService.Gather(null);
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                $"budget gather: {years.Count} years, {areaTotal:0.##} ha, {treeTotal} trees; "
                + $"notes: {string.Join(" | ", budgetNotes)}{Environment.NewLine}");
        }
        catch (Exception e)
        {
            // The full exception is logged on one line, and the run moves on to the simulations.
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                $"budget gather failed: {e}{Environment.NewLine}");
        }
        // The site simulations, run directly (the suite holds S1-S8 and no optimize or compare kind).
        foreach (var kind in Enum.GetValues<Services.SimKind>())
        {
            // Every SimKind value is run with default options, each in its own try, so one failing
            // kind does not stop the rest. Only the exception message is kept.
            try
            {
                // Only the first three output lines of each run are logged, joined with " / ".
                var run = Services.SiteSimulationService.Run(kind, new Services.SimOptions());
                File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                    $"simulation {kind}: {string.Join(" / ", run.Lines.Take(3))}{Environment.NewLine}");
            }
            catch (Exception e)
            {
                File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                    $"simulation {kind} stopped: {e.Message}{Environment.NewLine}");
            }
        }
        // The water design docked in the main window.
        try
        {
            // The docked water design has its own try so a failure there does not stop the
            // analysis windows that follow.
            await window.SelfTestDockWater(folder);
        }
        catch (Exception e)
        {
            // As with the other stages, the failure is logged with its full exception text.
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "docked water failed: " + e + Environment.NewLine);
        }
        // Open both builds the window and runs its analysis. An exception from either is logged as
        // that analysis failing, and the loop goes on to the next one.
        foreach (var (name, open) in analyses)
        {
            try
            {
                // Each window is shown at the screen origin and given 1.2 s to draw before Render
                // captures it.
                var shown = open();
                shown.Left = 0; shown.Top = 0;
                shown.WindowStartupLocation = WindowStartupLocation.Manual;
                shown.Show();
                await Task.Delay(1200);
                Render(shown, Path.Combine(folder, "app-analysis-" + name + ".png"));
                shown.Close();
                File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                    "analysis " + name + ": ok" + Environment.NewLine);
            }
            catch (Exception e)
            {
                File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                    $"analysis {name} failed: {e}{Environment.NewLine}");
            }
        }

        // The wind analysis on the open project under a strong north-west wind:
        // capture the risk and windbreak windows, then optimize a shelter, place
        // the best option and re-run.
        try
        {
            // The wind climate is set on the open project, and PrepareScene is called again so the
            // scene and the analysis see it.
            var project = window.SelfTestProject;
            project.WindClimate = Core.Wind.WindClimateBuilder.FromSimple(315, 12, 45, "Typed wind rose");
            window.PrepareScene();
            // The same wind run feeds the risk window, the windbreak designer and the optimizer,
            // so all three work from one result.
            var windRun = RevitLandscapePlugin.Services.WindAnalysisService.Run();
            var risk = new WindRiskResultsWindow(windRun, null)
            { Left = 0, Top = 0, WindowStartupLocation = WindowStartupLocation.Manual };
            risk.Show();
            await Task.Delay(1200);
            Render(risk, Path.Combine(folder, "app-analysis-wind.png"));
            // The windbreak designer on the same run, with casuarina as its
            // species when the library has it.
            if (window.SelfTestLibrary.Contains("casuarina"))
                RevitLandscapePlugin.TestScene.SceneState.Current.WindbreakSpeciesId = "casuarina";
            // The optimizer window gets 9 s before capture, the longest wait in this stage.
            var optimizerWindow = new WindbreakOptimizerWindow(windRun, null)
            { Left = 0, Top = 0, WindowStartupLocation = WindowStartupLocation.Manual };
            optimizerWindow.Show();
            await Task.Delay(9000);
            Render(optimizerWindow, Path.Combine(folder, "app-windbreak.png"));
            optimizerWindow.Close();
            risk.Close();
            var speciesLibrary = window.SelfTestLibrary;
            // The species falls back to the first in the library when "casuarina" is absent. First
            // throws if the library is empty.
            var species = speciesLibrary.Contains("casuarina") ? speciesLibrary.Get("casuarina")
                : speciesLibrary.Species.Values.First();
            // The optimizer searches with one species at age 8 against the current trees, barriers
            // and wind model.
            var options = Core.Wind.WindbreakOptimizer.Optimize(
                RevitLandscapePlugin.Services.WindAnalysisService.BuildTrees(),
                RevitLandscapePlugin.Services.WindAnalysisService.BuildBarriers(),
                RevitLandscapePlugin.Services.WindAnalysisService.Current,
                windRun, new Core.Wind.WindbreakSearch
                {
                    Species = new List<Core.Models.PlantSpeciesData> { species },
                    AgeYears = 8,
                });
            // Red and orange rows are counted out of all rows, followed by the number of windbreak
            // options.
            var line = $"wind: red {windRun.Rows.Count(r => r.Class == Core.Wind.WindRiskClass.Red)}, "
                       + $"orange {windRun.Rows.Count(r => r.Class == Core.Wind.WindRiskClass.Orange)} of {windRun.Rows.Count}; "
                       + $"windbreak options {options.Count}";
            if (options.Count > 0)
            {
                // Place the best option as a hedge row, then re-run the analysis
                // on the trees other than the new plants.
                var best = options[0];
                // The hedge takes its path, species, age and spacing from the best option and is
                // given one row. ToString("N") writes the Guid as 32 hex digits without hyphens.
                var hedge = new RevitLandscapePlugin.Core.Models.HedgeRowDefinition
                {
                    HedgeId = Guid.NewGuid().ToString("N"),
                    Name = "Windbreak test",
                    Path = best.Path.ToList(),
                    SpeciesId = best.Species.Id,
                    AgeAtPlantingYears = best.AgeYears,
                    SpacingMeters = best.SpacingM,
                    Rows = 1,
                    RowSpacingMeters = 1.0,
                    Fit = RevitLandscapePlugin.Core.Geometry.HedgeFitMode.FitEvenly,
                };
                // The layout is computed from the hedge's own path, spacing and fit mode before
                // the hedge is placed.
                var layout = RevitLandscapePlugin.Core.Geometry.HedgeRowLayout.Compute(
                    hedge.Path, hedge.SpacingMeters, 1, 1.0, false, 0, 0, hedge.Fit, 600);
                // The plant count before placing lets the log show how much the project grew.
                var plantsBefore = project.Plants.Count;
                // The callback adds to line, a captured variable. Its text appears in the log only
                // if the callback has run before line is written after the 3 s wait. The re-run
                // leaves out rows whose Id is among the newly placed plant ids.
                host.PlaceHedgeRow(hedge, best.Species, layout, ids =>
                {
                    var rerun = RevitLandscapePlugin.Services.WindAnalysisService.Run();
                    var remaining = rerun.Rows.Where(r => !ids.Contains(r.Id)).ToList();
                    line += $"; best: {best.Species.CommonName} {best.LengthM:0} m on the "
                            + $"{Core.Wind.WindClimate.SectorName(best.Sector)} edge, predicted red "
                            + $"{best.RedAfter} orange {best.OrangeAfter}; placed {ids.Count} plants "
                            + $"(project {plantsBefore} -> {project.Plants.Count}, hedge rows {project.HedgeRows.Count}); "
                            + $"re-run red {remaining.Count(r => r.Class == Core.Wind.WindRiskClass.Red)} "
                            + $"orange {remaining.Count(r => r.Class == Core.Wind.WindRiskClass.Orange)}";
                },
                ex => line += "; placing failed: " + ex.Message);
                await Task.Delay(3000);
                await window.SelfTestCapture(Path.Combine(folder, "app-map-windbreak.png"));
            }
            // The wind line is written once, after the optional placement, so it holds whatever
            // the callbacks have added by then.
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"), line + Environment.NewLine);
        }
        catch (Exception e)
        {
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "wind failed: " + e + Environment.NewLine);
        }

        // The analysis year: move the project ten years on, capture the aged map
        // and compare crown radii, then return to this year.
        var crownsNow = window.SelfTestProject.Plants.Take(3).Select(window.SelfTestCrownRadius).ToList();
        // The crown radii of the first three plants, read above, are compared before and after
        // this jump. The second argument takes a month, as the reset call below passes today's
        // month. Failures are ignored here and only exceptions are logged.
        host.SetAnalysisYear(10, 6,
            failures => { },
            ex => File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "year failed: " + ex.Message + Environment.NewLine));
        await Task.Delay(2500);
        await window.SelfTestCapture(Path.Combine(folder, "app-map-year10.png"));
        // The year offset is logged from both the project and the scene, so any disagreement
        // between them shows in the log.
        var crownsLater = window.SelfTestProject.Plants.Take(3).Select(window.SelfTestCrownRadius).ToList();
        File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
            $"timeline: year offset {window.SelfTestProject.CurrentAnalysisYearOffset}, "
            + $"scene {SceneState.Current.CurrentAnalysisYearOffset}; crown radius now "
            + $"{string.Join("/", crownsNow.Select(r => r.ToString("0.0")))} m -> +10 y "
            + $"{string.Join("/", crownsLater.Select(r => r.ToString("0.0")))} m{Environment.NewLine}");
        // The year is reset to 0 with all errors swallowed, so later stages start from the current
        // year.
        host.SetAnalysisYear(0, DateTime.Today.Month,
            failures => { },
            ex => { });
        await Task.Delay(1500);

        // The 3D view: capture it now and at year 15, then its layers, and log
        // the base map it shows.
        try
        {
            // The 3D view gets 12 s to load before its first capture.
            await window.SelfTestShow3D(true);
            await Task.Delay(12000);
            await window.SelfTestCapture3D(Path.Combine(folder, "app-3d-view.png"));

            // The year is moved to 15 while the 3D view is open, and the view is captured again
            // after 2.5 s.
            host.SetAnalysisYear(15, 6,
                failures => { },
                ex => { });
            await Task.Delay(2500);
            await window.SelfTestCapture3D(Path.Combine(folder, "app-3d-view-year15.png"));

            await window.SelfTest3DLayer(folder);

            // The null-forgiving uses are safe, since they sit in the branch where BaseMap was
            // already checked for null.
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "3D view: base map " + (window.SelfTestProject.BaseMap == null ? "none"
                    : Path.GetFileName(window.SelfTestProject.BaseMap!.ImageFile) + " "
                      + $"{window.SelfTestProject.BaseMap!.WidthM:0} x {window.SelfTestProject.BaseMap!.HeightM:0} m")
                + Environment.NewLine);

            // The year goes back to 0 and the 3D view is closed before the climate window opens.
            host.SetAnalysisYear(0, DateTime.Today.Month,
                failures => { },
                ex => { });
            await window.SelfTestShow3D(false);
        }
        catch (Exception e)
        {
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "3D view failed: " + e + Environment.NewLine);
        }

        // The climate window with monthly data; the plant library, then with a
        // species shown on its production page.
        var openProject = window.SelfTestProject;
        // A missing latitude or longitude becomes 0. The wind climate falls back to a built one
        // only if the project still has none, for example after the wind stage failed before
        // setting it.
        var climate = new ClimateDataWindow(openProject.Site.Latitude ?? 0, openProject.Site.Longitude ?? 0,
            openProject.ClimateDataset, openProject.ClimateMaxDistanceKm, openProject.Climate,
            openProject.WindClimate ?? Core.Wind.WindClimateBuilder.FromSimple(315, 4.5, 22, "Typed wind rose"))
        { Left = 0, Top = 0, WindowStartupLocation = WindowStartupLocation.Manual };
        climate.Show();
        await Task.Delay(1500);
        Render(climate, Path.Combine(folder, "app-climate.png"));
        climate.Close();
        // The plant library is captured once as opened, then again after it is moved to
        // Koroneiki's Production page.
        var library = new PlantLibraryWindow(window.SelfTestLibrary)
        { Width = 1300, Height = 860, Left = 0, Top = 0, WindowStartupLocation = WindowStartupLocation.Manual };
        library.Show();
        await Task.Delay(1500);
        Render(library, Path.Combine(folder, "app-library.png"));
        library.SelfTestShow("Koroneiki", "Production");
        await Task.Delay(800);
        Render(library, Path.Combine(folder, "app-library-check.png"));
        library.Close();

        // A line of trees drawn in the app.
        try
        {
            // The returned description of the drawn line is logged as it is.
            var line = await window.SelfTestPlantLine(folder);
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "line of trees: " + line + Environment.NewLine);
        }
        catch (Exception e)
        {
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "line of trees failed: " + e + Environment.NewLine);
        }
        // These steps share one try, so the first failure skips the rest. It is logged as "detect
        // trees failed" whichever step threw.
        try
        {
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "places: " + await window.SelfTestPlaces(folder) + Environment.NewLine);
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "cloud: " + await window.SelfTestCloud(folder) + Environment.NewLine);
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "status: " + await window.SelfTestStatus(folder) + Environment.NewLine);
            await window.SelfTestGuide(folder);
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "crops: " + await window.SelfTestCrops(folder) + Environment.NewLine);
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "more: " + await window.SelfTestMore(folder) + Environment.NewLine);
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "editing: " + await window.SelfTestEditing(folder) + Environment.NewLine);
            // The zone tools: detect trees, outline a zone.
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "detect trees: " + await window.SelfTestDetect(folder) + Environment.NewLine);
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "zone outline: " + await window.SelfTestOutline(folder) + Environment.NewLine);
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "states: " + await window.SelfTestStates(folder) + Environment.NewLine);
        }
        catch (Exception e)
        {
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "detect trees failed: " + e + Environment.NewLine);
        }
        // Row drawing.
        try
        {
            // Row drawing runs in its own try, so a failure there does not stop the animals stage.
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "draw rows: " + await window.SelfTestDrawRows(folder) + Environment.NewLine);
        }
        catch (Exception e)
        {
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "draw rows failed: " + e + Environment.NewLine);
        }
        // The animals: a building and a fence drawn, the animals window and library (animals.txt).
        try
        {
            // The animals stage writes its own details to animals.txt; only a failure is logged
            // here.
            await window.SelfTestAnimals(folder);
        }
        catch (Exception e)
        {
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "animals failed: " + e + Environment.NewLine);
        }
        // The search, pickers and dialogs. It ends in the 3D view, which is closed again so the
        // rows flow below draws on the plan.
        try
        {
            // The layout stage ends in the 3D view, which is closed so the rows stage works on the
            // plan.
            await window.SelfTestLayout(folder);
            await window.SelfTestShow3D(false);
        }
        catch (Exception e)
        {
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "layout failed: " + e + Environment.NewLine);
        }
        // The rows flow end to end (rows.txt).
        try
        {
            // The rows stage writes its own results to rows.txt; only a failure is logged here.
            await window.SelfTestRows(folder);
        }
        catch (Exception e)
        {
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "rows failed: " + e + Environment.NewLine);
        }
        // The crop health layer and the farm's health tab, then its live check (healthlive.txt).
        try
        {
            // CropHealth includes its live server check, so an exception from either lands here.
            await CropHealth(window, folder);
        }
        catch (Exception e)
        {
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "crop health failed: " + e + Environment.NewLine);
        }
        // The farm management window on its own copy of the sample: every tab drawn, then the
        // round trip through the local cloud server (sync.txt) on the same window.
        ManagementWindow? management = null;
        try
        {
            // FarmSelfTest.Open supplies its own management window for the sample; every tab is
            // captured after a 1.5 s wait.
            management = FarmSelfTest.Open(folder);
            management.Left = 0; management.Top = 0;
            management.WindowStartupLocation = WindowStartupLocation.Manual;
            management.Show();
            await Task.Delay(1500);
            await FarmSelfTest.Capture(management, folder);
        }
        catch (Exception e)
        {
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "farm failed: " + e + Environment.NewLine);
        }
        try
        {
            // Sync has its own try. The management variable is null here if opening failed above.
            await FarmSelfTest.SyncTest(management!, folder);
        }
        catch (Exception e)
        {
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "sync failed: " + e + Environment.NewLine);
        }
        // The null-conditional Close handles the case where the window was never created.
        management?.Close();
        // The crop year bars and field rows (crops.txt). Capture waits for the shown window itself.
        try
        {
            // Capture waits for the shown window itself, so no delay is placed before it.
            var crops = CropsSelfTest.Open(folder);
            crops.Show();
            await CropsSelfTest.Capture(crops, folder);
            crops.Close();
        }
        catch (Exception e)
        {
            File.AppendAllText(Path.Combine(folder, "app-selftest.txt"),
                "crop year bars failed: " + e + Environment.NewLine);
        }
        // Changes made during the test are discarded before shutdown, and Shutdown then ends the
        // application.
        window.SelfTestDiscardChanges();
        Application.Current.Shutdown();
    }
}
