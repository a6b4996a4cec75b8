using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using WelroVia.Desktop.Cloud;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Pollination;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Reporting;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI;
using Path = System.IO.Path;

namespace WelroVia.Desktop;

/// <summary>
/// The desktop front end. Same engines as the Revit plugin.
/// </summary>
public sealed partial class MainWindow : Window, Shell.IPlantEditor
{
    /// <summary>
    /// Prepares a base map for tree detection.
    ///
    /// A site turned to true north reads the base map the project's Revit export wrote.
    /// Otherwise a satellite image of the parcel is downloaded at the highest zoom that fits,
    /// and refused when it is too coarse to see crowns.
    /// </summary>
    private async Task<RevitLandscapePlugin.Services.BaseMapUnderlay.Layer> PrepareImageryMapAsync(
        double minX, double maxX, double minY, double maxY)
    {
        WelroViaProject project = _state.Project;

        // A rotated site needs the file a Revit export already wrote rather than a fresh fetch.
        if (Math.Abs(project.Site.TrueNorthRad) > 1e-6)
        {
            string path = project.BaseMapPath(_state.Path ?? string.Empty);
            ProjectBaseMap map = project.BaseMap;
            // On this refusal and the others below, callers get null and the reason is left in the
            // status bar.
            if (path is null || !File.Exists(path))
            {
                _status.Text = "This site is turned to true north: tree detection reads the "
                    + "project's base map, and it has none. Insert one in Revit "
                    + "(Satellite Base Map) and export the project again.";
                return null;
            }

            // On this branch the parcel bounds are not used, and the placement comes from the
            // stored base map.
            return new RevitLandscapePlugin.Services.BaseMapUnderlay.Layer
            {
                Path = path,
                CenterX = map.CenterX,
                CenterY = map.CenterY,
                WidthM = map.WidthM,
                HeightM = map.HeightM,
                Rotation = map.Rotation,
            };
        }

        // For example, minX 100 and maxX 300 give cx 200 and wM 200.
        double cx = (minX + maxX) / 2, cy = (minY + maxY) / 2;
        double wM = maxX - minX, hM = maxY - minY;

        BaseMapProvider provider = MapTiles.Imagery();
        (double latitude, double longitude) = SiteGeo.ToLatLon(project.Site, cx, cy);
        RevitLandscapePlugin.Core.Site.TilePlan plan =
            WebMercator.Plan(latitude, longitude, wM, hM,
                provider.TileSize, provider.MaxZoom);

        // A null plan is treated as a parcel too large to fetch.
        if (plan is null)
        {
            _status.Text = "The parcel is too large to search at once: draw a smaller one.";
            return null;
        }

        _status.Text = $"Downloading a sharp satellite image of the parcel...";
        BaseMapImage sharp = await BaseMapService.DownloadAsync(
            plan, provider, provider.UrlTemplate, null,
            new Progress<string>(t => _status.Text = t));

        // An image at exactly 1.0 m per pixel is still accepted.
        if (sharp.MetersPerPixel > 1.0)
        {
            _status.Text = "The satellite image here is too coarse to see crowns "
                + $"({sharp.MetersPerPixel:0.##} m per pixel).";
            return null;
        }

        // Rotation is zero because only unrotated sites reach this point. The size is that of the
        // downloaded image, which may differ from the parcel's.
        return new RevitLandscapePlugin.Services.BaseMapUnderlay.Layer
        {
            Path = sharp.Path,
            CenterX = cx,
            CenterY = cy,
            WidthM = sharp.WidthM,
            HeightM = sharp.HeightM,
            Rotation = 0,
        };
    }

    /// <summary>
    /// Runs a study end to end with nobody at the controls: fills in the climate and wind the
    /// study lacks, applies the recorded pollination and design scenarios, saves the study
    /// into the folder and produces its full report and PDF there, with the run's notes (notes.txt).
    /// </summary>
    internal async Task RunOrchestratedAsync(string folder, string projectPath, string lang)
    {
        Directory.CreateDirectory(folder);

        var log = new List<string>();
        void Note(string line) { log.Add(line); }

        // A file someone has set down and is about to open needs a moment: a download still
        // finishing, a sync client holding the handle.
        await Task.Delay(3000);

        WelroViaProject project = _state.Project;
        // The site must carry both latitude and longitude.
        double latitude = project.Site.Latitude.Value;
        double longitude = project.Site.Longitude.Value;

        Note($"{project.Name}: {project.Plants.Count} plants, {project.Crops.Count} crops, {project.Zones.Count} zone(s)");

        // --- a library that holds what this study is built of ------------
        // When the study has custom species, they are handed over in a copy of the library
        // beside the user's own; the library this machine keeps is never written to.
        string libraryOverride = RevitLandscapePlugin.Services.PlantLibraryEditorService.LibraryPathOverride;
        // Only species whose Id the user's library file lacks are added. Null entries and entries
        // without an Id are skipped.
        var used = project.Species.Where(s =>
                s?.Id is not null &&
                !RevitLandscapePlugin.Core.PlantLibrary.LoadFromFile(AppState.LibraryPath).Contains(s.Id))
            .ToList();
        if (used.Count > 0)
        {
            // The user's library must have a "species" array at its root, or this throws.
            JsonNode doc = JsonNode.Parse(File.ReadAllText(AppState.LibraryPath));
            foreach (PlantSpeciesData kind in used)
                doc["species"].AsArray().Add(
                    JsonSerializer.SerializeToNode(kind));
            // The copy sits at a fixed path under the temp folder and is overwritten on every run.
            string studyLibrary = Path.Combine(Path.GetTempPath(),
                "WelroVia-study-library", "plant-library.json");
            Directory.CreateDirectory(Path.GetDirectoryName(studyLibrary));
            File.WriteAllText(studyLibrary, doc.ToJsonString());
            RevitLandscapePlugin.Services.PlantLibraryEditorService.LibraryPathOverride = studyLibrary;
            Note("library for the study: the user's plus "
                + string.Join(", ", used.Select(s => s.Id)));
        }

        // The finally puts back the override read before any change, even when a fetch, scenario
        // or report step throws.
        try
        {
            // ----- the climate the science stands on -------------------------
            // A study that already carries a full year of climate is left exactly as it is.
            if (!(project.ClimateDataset?.Monthly?.Count >= 12))
            {
                project.ClimateDataset = await ClimateDownloader.FetchAsync(
                    latitude, longitude);
                Note("climate: " + project.ClimateDataset.Name + " ("
                    + project.ClimateDataset.Period + ")");
            }

            // ----- the wind the mitigation stands on ------------------------
            // A study that already carries the reading is left exactly as it is.
            if (project.WindClimate is null)
            {
                // A failed wind download is only noted and the run goes on. A failed climate
                // download is not caught and ends the run.
                try
                {
                    project.WindClimate = await WindAnalysisService.FetchOnlineAsync(
                        latitude, longitude);
                    Note("wind: " + project.WindClimate.Source);
                }
                catch (Exception ex)
                {
                    Note("wind: not downloaded - " + ex.Message);
                }
            }

            _state.Dirty = true;
            RefreshAll(rebuild: true);

            // ----- recorded scenarios: pollination --------------------------
            // The iteration count and both size thresholds are owned by the panel; only the
            // ratio comes from the scenario.
            string pollinationPath = string.Concat(Path.ChangeExtension(projectPath, null), ".scenarios.json");
            var pollinationSteps = File.Exists(pollinationPath)
                ? JsonDocument.Parse(File.ReadAllText(pollinationPath)).RootElement.EnumerateArray().ToList()
                : new List<JsonElement>();
            // Pollination steps and design steps share one file. Steps with "pollinate" are
            // handled here and steps with "name" below, so a step carrying both is handled twice.
            foreach (JsonElement step in pollinationSteps.Where(s => s.TryGetProperty("pollinate", out _)))
            {
                var run = step.GetProperty("pollinate");
                string female = run.GetProperty("receiver").GetString();
                var male = _state.Library.Get(run.GetProperty("male").GetString());

                // Compared on a counted scene, exactly as the click is.
                PrepareScene();
                var options = PollinizerPatterns.CompareAll(
                    PollinationService.Run(), female, male, WindAnalysisService.Current,
                    3, 3, 9, 3, run.GetProperty("ratio").GetDouble(), true);
                foreach (var o in options)
                    Note($"  pollination option {o.Name}: {o.Males} males, {o.RatioText}, {o.CoveredShare:P0} of trees covered"
                       + (o.Best ? "  <- recommended" : string.Empty));

                var best = options.FirstOrDefault(o => o.Best);
                // With no recommended option the plants are left as they were and the next step
                // runs.
                if (best is null) { Note("pollination: no recommendation"); continue; }
                foreach (var (id, nowMale) in best.Changes)
                {
                    var p = project.Plants.FirstOrDefault(x => x.Id == id);
                    // Changes naming a plant that is no longer in the project are skipped.
                    if (p is null) continue;
                    p.SpeciesId = nowMale ? male.Id : female;
                    // Any language code other than "ar" gets the English label.
                    p.Label = $"{(nowMale ? lang == "ar" ? "فستق - ذكر" : "Pistachio - male" : lang == "ar" ? "فستق - ماطر" : "Pistachio - Mateur")} #{p.Id}";
                }
                Note($"pollination: {best.Name} applied - males at "
                    + string.Join("; ", project.Plants.Where(x => x.SpeciesId == male.Id).Select(x => $"#{x.Id} ({x.XMeters:0.#}, {x.YMeters:0.#})")));
                _state.Dirty = true;
                // Measurements taken before the species change would no longer match the planting.
                _state.InvalidateMeasured();
            }

            // ----- design options: what the choice costs ----------------------
            // Each recorded scenario names what it changes, is measured and saved as a design
            // option, and the study is restored to the design taken before the next one.
            RevitLandscapePlugin.Core.Management.DesignOption here = new() { DesignGz = RevitLandscapePlugin.Core.Management.DesignOptions.Capture(project) };
            // Zone systems are copied apart from the snapshot and written back after each restore,
            // so one scenario's zoneSystem never carries into the next.
            var compared = new Dictionary<string, string>(project.Production.ZoneSystems);
            // Cleared so scenarios.html and scenarios.csv list only the options this run saves.
            project.DesignOptions.Clear();
            foreach (JsonElement step in pollinationSteps.Where(s => s.TryGetProperty("name", out _)))
            {
                string label = step.GetProperty("name").GetString();
                if (step.TryGetProperty("removeNew", out var thin) && thin.GetBoolean())
                {
                    // Keeps only plants whose Status is exactly "existing" and drops every crop,
                    // greenhouse, shade structure and hedge row.
                    project.Plants.RemoveAll(x => x.Status != "existing");
                    project.Crops.Clear();
                    project.Greenhouses.Clear();
                    project.ShadeStructures.Clear();
                    project.HedgeRows.Clear();
                }
                if (step.TryGetProperty("zoneSystem", out var system))
                    foreach (var z in project.Zones) project.Production.ZoneSystems[z.Id] = system.GetString();
                if (step.TryGetProperty("waterEc", out var water))
                    foreach (var z in project.Zones.Where(z => z.Water is not null))
                        z.Water.ElectricalConductivityDsPerM = water.GetDouble();

                _state.InvalidateMeasured();
                RevitLandscapePlugin.Core.Management.DesignMetrics m = (await WelroVia.Desktop.Manage.DesignOptionsWindow.SaveCurrent(_state, label)).Metrics;
                Note($"scenario {label}: {m.Trees} trees; "
                   + string.Join("; ", m.Years.Select(y => $"year +{y.YearsAhead}: water {y.WaterM3?.ToString("#,##0", CultureInfo.InvariantCulture) ?? "-"} m3, N {y.NKg?.ToString("#,##0", CultureInfo.InvariantCulture) ?? "-"} kg, yield {y.YieldKg?.ToString("#,##0", CultureInfo.InvariantCulture) ?? "-"} kg")));
                // At most eight notes are logged per scenario, and their keys are passed through
                // untranslated.
                foreach (RevitLandscapePlugin.Core.Management.ReviewMessage note in m.Notes.Take(8))
                    Note("    note: " + note.Text(key => key));
                RevitLandscapePlugin.Core.Management.DesignOptions.Restore(project, here);
                project.Production.ZoneSystems.Clear();
                foreach (var kv in compared) project.Production.ZoneSystems[kv.Key] = kv.Value;
                _state.InvalidateMeasured();
            }

            if (project.DesignOptions.Count > 0)
            {
                // The label keys resolve through the translator so the document carries this
                // run's language too.
                string designPath = Path.Combine(folder, "scenarios.html");
                string scenarios = RevitLandscapePlugin.Core.Management.DesignOptions.Html(project.DesignOptions, project.Name, RevitLandscapePlugin.Services.Tr.T, lang == "ar", lang);
                File.WriteAllText(designPath, scenarios, new UTF8Encoding(false));
                File.WriteAllText(Path.Combine(folder, "scenarios.csv"), RevitLandscapePlugin.Core.Management.DesignOptions.Csv(project.DesignOptions));
            }

            RefreshAll(rebuild: false);
            // The study is saved into the folder under the source file's name.
            string studyPath = Path.Combine(folder, Path.GetFileName(projectPath));
            project.Save(studyPath);
            PrepareScene();

            // ----- the report -------------------------------------------------
            FullReportResult report = FullReportService.Generate(
                Path.GetFileName(projectPath),
                new FullReportOptions
                {
                    ProjectName = project.Name,
                    SiteLabel = project.Site.Address,
                    AuthorName = "WelroVia",
                    Language = ReportLanguages.FromCode(lang),
                },
                _ => { });
            Note($"report: {report.Pages} pages - {report.HtmlPath}");
            foreach (string warning in report.Warnings)
                Note("  not produced: " + warning);

            string reportFolder = Path.Combine(folder, "report");
            // The folder is emptied first so files from an earlier run cannot mix with this
            // report. Only the top-level files of the report folder are copied.
            if (Directory.Exists(reportFolder)) Directory.Delete(reportFolder, true);
            Directory.CreateDirectory(reportFolder);
            foreach (string file in Directory.GetFiles(report.Folder))
                File.Copy(file, Path.Combine(reportFolder, Path.GetFileName(file)), true);

            var pdf = new ReportPdfWindow(report.HtmlPath, Path.Combine(folder, "report.pdf"), report.Paper) { Owner = this };
            // ShowDialog blocks until the PDF window closes, so Error is read only once it is
            // done.
            pdf.ShowDialog();
            Note(pdf.Error is null ? "pdf: report.pdf" : "pdf: failed - " + pdf.Error);
            if (pdf.Error is null) await FarmPublish.Run(studyPath, Path.Combine(folder, "report.pdf"), project.Name + " - full report", Path.Combine(folder, "publish.txt"));
        }
        finally
        {
            RevitLandscapePlugin.Services.PlantLibraryEditorService.LibraryPathOverride = libraryOverride;
            // The run's notes, beside what it wrote into the folder: an account of a run nobody watched.
            File.WriteAllLines(Path.Combine(folder, "notes.txt"), log);
        }
    }
}
