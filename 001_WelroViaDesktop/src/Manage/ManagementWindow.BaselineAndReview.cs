using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WelroVia.Desktop.Cloud;
using Microsoft.Win32;
using QRCoder;
using RevitLandscapePlugin.Core.Climate;
using RevitLandscapePlugin.Core.Management;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Project;
using RevitLandscapePlugin.Core.Production;
using RevitLandscapePlugin.Core.Reporting;
using RevitLandscapePlugin.Core.Tolerance;
using RevitLandscapePlugin.Core.Water;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.TestScene;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Manage
{
    /// <summary>
    /// The desktop window for managing a COMPLETE farm (Project → Farm management): scouting notes
    /// with photos, the crop role and stage of each zone, three-year plans officially written down,
    /// and, next season, a review of how the year went and what follows from it.
    ///
    /// It is the desktop side of the same wizard the phone and the browser run — same data, same
    /// analyses, same words, dates, and decisions (Core/Management/ManagementEngine.cs). It lives in
    /// the project and on the farm: everything opens here, and new observations, photos, and decisions
    /// from the phone arrive on their own without a new pack. Each tool is where users expect it to
    /// be, as in the interface the field work is built on:
    ///   • notes → the grid, pinned cells on the field (desktop click handling in that view), and the
    ///     eye in the top bar to see the annotation layers of the current view;
    ///   • the crop and stage → the zone's row in the zone window;
    ///   • the three plans → the railing column with the calendar and the cards, drawn on the grid;
    ///   • the review → a window in the plan view, for the management year that has ended.
    /// Every zone from the analyses is listed here, each with its name when it has one. Making those
    /// zones the farm management zones themselves — assigning each its kind and drawing each its
    /// boundary from a saved design (project → zones) — is the path that makes the plans cover the
    /// whole farm rather than the proposed trees only.
    /// </summary>
    public sealed partial class ManagementWindow : CzDialogWindow
    {
        /// <summary>
        /// The current design fed back as the following year's advice — the same construction the
        /// browser's review uses (web/index.html, contextAdvice), so the three report the same numbers
        /// for the same project.
        /// </summary>
        private FarmAdvice BuildAdvice()
        {
            var p = _state.Project;
            var scene = SceneProject.ToScene(p, _state.Library);
            // The water analysis calls below are given no scene of their own, so the scene is made
            // current here before any of them run.
            SceneState.Current = scene;
            var analysis = p.CurrentAnalysisYearOffset;
            var weeklyNeeds = WaterAnalysisService.ComputeFullYear(analysis, 0.75).Item1;
            var schedule = ClimateService.RequireSchedule();
            // Instances outside every zone map to an empty zone id. ToDictionary throws if two
            // instances share an id.
            var zoneById = scene.Instances.ToDictionary(i => i.Id, i => scene.GetZoneForInstance(i)?.Id ?? string.Empty);
            var advice = new FarmAdvice
            {
                ComputedOn = ManagementDates.Of(DateTime.Today),
                Zones = FarmAdviceBuilder.Zones(weeklyNeeds, schedule.GetMonthForWeek,
                    id => zoneById.TryGetValue(id, out var z) ? z : string.Empty,
                    WaterAnalysisService.RainCoveredInstanceIds())
            };
            // Do not promise a water need to be ESTIMATED where the farm has measured it — and only
            // while the measurement is recent (core: ManagementEngine.cs).
            advice.Measured = SensorUse.Recent(_data, DateTime.Now);
            advice.Uses = p.Uses == null ? null
                : FarmUses.All.ToDictionary(u => u, u => p.Uses.Get(u) || FarmUses.HasData(p, u));
            // Frost and heat limits from the species actually planted (core: ManagementEngine.cs).
            var tolerances = scene.Instances.Select(i => i.SpeciesId).Distinct().Where(_state.Library.Contains)
                .Select(id => ToleranceBootstrap.Effective(_state.Library.Get(id))).ToList();
            // The warmest lethal minimum of the planted species sets the frost limit. For example,
            // species at −5 °C and −12 °C give −5 °C. Species without a value are skipped, and the
            // limit stays null when none has one.
            var frostLimits = tolerances.Select(t => t.TempMin?.LethalMin).Where(v => v.HasValue).ToList();
            // The lowest tolerated maximum sets the heat limit. For example, 38 °C and 45 °C give
            // 38 °C.
            var heatLimits = tolerances.Select(t => t.TempMax?.TolMax).Where(v => v.HasValue).ToList();
            advice.FrostC = frostLimits.Count > 0 ? frostLimits.Max() : null;
            advice.HeatC = heatLimits.Count > 0 ? heatLimits.Min() : null;
            advice.SprayWaits = FarmAdviceBuilder.Waits(_data, DateTime.Today);
            // Only harvests in kilograms and with a readable date are counted, and a missing unit
            // counts as kg. Totals are keyed by the invariant year string. For example, 10 kg and
            // 5 kg dated in 2023 give "2023": 15.
            advice.HarvestKg = _production.Harvests
                .Where(h => string.Equals(h.Unit ?? "kg", "kg", StringComparison.OrdinalIgnoreCase)
                    && ManagementDates.Parse(h.Date).HasValue)
                .GroupBy(h => ManagementDates.Parse(h.Date).Value.Year.ToString(CultureInfo.InvariantCulture))
                .ToDictionary(g => g.Key, g => g.Sum(h => h.Quantity));
            // The last closed season, so the analysis can warn when the water given for it is far
            // above what is being pulled out (core: ManagementEngine.DrainageAdvice).
            var lastReview = _data.Reviews.OrderByDescending(r => r.Year).FirstOrDefault();
            // With no review yet, ReviewYear and ReviewFlags are left unset.
            if (lastReview != null)
            {
                advice.ReviewYear = lastReview.Year;
                // The flags compare the latest review with the one just before it. That earlier
                // review is null when only one year has been reviewed.
                advice.ReviewFlags = YearReviews.Flags(lastReview,
                    _data.Reviews.Where(r => r.Year < lastReview.Year).OrderByDescending(r => r.Year).FirstOrDefault());
            }
            // A crop is listed by its scientific name, or by its species id when there is no name.
            // The project's own crops are added after. Empty entries and exact duplicates are
            // dropped.
            advice.Crops = scene.Instances.Select(i => i.SpeciesId).Distinct().Where(_state.Library.Contains)
                .Select(id => _state.Library.Get(id).ScientificName ?? id)
                .Concat((p.Crops ?? new List<ProjectCrop>()).Select(c => c.CropId))
                .Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            foreach (var z in advice.Zones)
            {
                var pz = p.Zones.FirstOrDefault(x => x.Id == z.Id);
                z.Name = pz?.Name;
                // A ring is only drawn for a boundary of at least three points, the least that
                // encloses an area. It needs the site latitude to convert from site coordinates.
                if (p.Site?.Latitude != null && pz?.Boundary != null && pz.Boundary.Count >= 3)
                {
                    z.Ring = pz.Boundary.Select(b =>
                    {
                        var ll = SiteGeo.ToLatLon(p.Site, b[0], b[1]);
                        return new[] { ll.lat, ll.lon };
                    }).ToList();
                }
            }
            return advice;
        }

        /// <summary>
        /// Writes the plan down for the years ahead: the site always, and interventions or phone
        /// reports only where the farm has used the recording for this — so telling it the site does
        /// not put a management layer in the front end. A plan already on the farm is replaced only
        /// after the farmer confirms.
        /// </summary>
        private async Task AskSaveBaseline()
        {
            // Confirmation is asked only when a plan already exists. A first plan is saved
            // straight away.
            if (_data.Baseline != null
                && !CzAsk.Confirm(this, "Save the plan again",
                    "This replaces the plan saved on " + _data.Baseline.SavedOn
                        + ". The years will be compared with today's design from now on.",
                    "Replace the plan", "Keep"))
                return;
            await SaveBaseline();
        }

        internal async Task SaveBaseline()
        {
            await BackgroundWork(Tx("Working out the plan for the next years..."), async () =>
            {
                var thisYear = DateTime.Today.Year;
                var notes = new List<ReviewMessage>();
                // The analyses run off the UI thread. The notes list is filled there and read only
                // after the await.
                var rows = await Task.Run(() =>
                {
                    var result = new List<PlanYearZone>();
                    // Site limits are prepared once and shared by every planned year.
                    var forecast = PrepareSiteLimits(_state, notes);
                    // k is the offset from this year, so the rows cover thisYear through thisYear
                    // + BaselineYears − 1.
                    for (var k = 0; k < BaselineYears; k++)
                        result.AddRange(YearReviews.PlanRows(_state.Project, _state.Species, thisYear + k, thisYear,
                            Needs(false, k, notes, planYields: forecast)));
                    return result;
                });
                _data.Baseline = new PlanBaseline
                {
                    SavedOn = ManagementDates.Of(DateTime.Today),
                    AppVersion = AppVersion,
                    Rows = rows,
                    Notes = notes
                };
                // Marked changed only after the new baseline is in place.
                Changed();
                CzToast.Show(Tx("Plan saved."));
            });
        }

        private async Task AskRunReview()
        {
            var thisYear = DateTime.Today.Year;
            var form = new ManageForm(this, "Run a review",
                "Runs the analyses twice for the year: on the plan and on the trees as measured. It can take a minute on a large farm.",
                "Run");
            // Offers this year and the five before it. Tag and label are the same invariant
            // string, so the parse below always reads it back.
            var year = form.Choice("Year",
                Enumerable.Range(0, 6).Select(k => (tag: (thisYear - k).ToString(CultureInfo.InvariantCulture), label: (thisYear - k).ToString(CultureInfo.InvariantCulture))),
                thisYear.ToString(CultureInfo.InvariantCulture));
            if (form.ShowDialog() == true)
                await RunReview(int.Parse(year(), CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Compares the plan made for the year with the year as the farm measured it, and keeps the
        /// review for the farmer and the next plan. Each zone is evaluated with the salinity of its own
        /// site at the time — the recorded value first, the forecast where there is no reading
        /// (Core/Management/ManagementEngine.cs). The site's way of working is checked too, weather
        /// included: a feasibility that rests on a foundation not in the saved plan gives a note
        /// rather than a confident outcome.
        /// </summary>
        internal async Task RunReview(int year)
        {
            // The review itself is worked out by ReviewRun (ManagementWindow.NestedClasses.cs): the year's
            // weather, the measured needs and, without a saved plan, today's plan, built into one
            // YearReview that replaces any earlier review of the year.
            await BackgroundWork(Tx("Running the analyses for the year..."),
                () => new ReviewRun { year = year, owner = this }.Run());
        }

        /// <summary>
        /// The weather a season was actually recorded with (core: ManagementEngine.YearReviews.Analyse):
        /// the kept copy when it is complete, otherwise fetched for the project's site, falling back
        /// to the kept copy when nothing could be fetched.
        /// </summary>
        private async Task<YearWeather> WeatherOf(int year)
        {
            var kept = _data.YearWeather.FirstOrDefault(w => w.Year == year);
            // A complete kept copy is used without going to the network.
            if (kept != null && kept.Complete)
                return kept;
            var p = _state.Project;
            // Latitude and longitude each fall back separately from the site to the climate
            // dataset.
            var lat = p.Site?.Latitude ?? p.ClimateDataset?.Latitude;
            var lon = p.Site?.Longitude ?? p.ClimateDataset?.Longitude;
            // With no coordinates, the kept copy is returned as it is. It may be incomplete or
            // null.
            if (lat == null || lon == null)
                return kept;
            try
            {
                var fetched = await ClimateDownloader.FetchYearAsync(lat.Value, lon.Value, year);
                // An empty fetch does not replace what was kept.
                if (fetched.Months.Count == 0)
                    return kept;
                // Only one weather record is kept per year.
                _data.YearWeather.RemoveAll(w => w.Year == year);
                _data.YearWeather.Add(fetched);
                return fetched;
            }
            catch (Exception)
            {
                // Any failure while fetching gives the kept copy, so a review still runs offline.
                return kept;
            }
        }

        /// <summary>
        /// The review page: the management outcome and the renewal plan for the coming year.
        /// </summary>
        private string ReviewHtml(YearReview review)
        {
            var language = UiSettingsService.GetLanguage();
            // Arabic is laid out right to left. With no language set, English is used.
            return YearReviews.Html(review, _data.Reviews, _state.Project.Name, Tx,
                language == "ar", language ?? "en");
        }

        /// <summary>
        /// Asks where and writes the review as a PDF there (core: ReportPdfExporter); when the PDF
        /// cannot be made, the HTML page stays beside it.
        /// </summary>
        private async Task SaveReviewPdf(YearReview review)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = $"Yearly review {review.Year}.pdf",
                Filter = "PDF|*.pdf",
                AddExtension = true
            };
            if (dialog.ShowDialog(this) != true) return;
            // The intermediate HTML page sits beside the chosen PDF under the same name.
            var page = Path.ChangeExtension(dialog.FileName, ".html");
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(page, ReviewHtml(review), new UTF8Encoding(false));
            var error = await RevitLandscapePlugin.Services.ReportPdfExporter.ExportAsync(page, dialog.FileName, ReportPaper.A4);
            if (error != null)
            {
                CzToast.Show("PDF not made (" + error + "); the HTML page is beside it.", CzToastKind.Error);
                return;
            }
            // The page is removed only after the PDF was made. If the file is locked, the page
            // stays and the PDF still opens.
            try { File.Delete(page); } catch (IOException) { }
            Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
        }

        /// <summary>
        /// Makes the review a report on the farm, where users expect reports: the farm keeps the PDF
        /// next to the season's other records, and the phone's Reports tab downloads it the way it
        /// downloads an export (farm: a report for the farm).
        /// </summary>
        private async Task SendReview(YearReview review)
        {
            var link = _state.Project.Cloud;
            var client = CloudClient.Current;
            // Both a cloud site for the project and a signed-in client are needed. The upload goes
            // to that site.
            if (link?.SiteId == null || !client.SignedIn)
            {
                CzToast.Show("Sign in and save the project to the cloud first (project menu): the phones work on that farm site.", CzToastKind.Warning);
                return;
            }
            // A fresh folder per send keeps two sends from overwriting each other's files.
            var work = Path.Combine(Path.GetTempPath(), "WelroVia-reports", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            var page = Path.Combine(work, "review.html");
            var pdf = Path.Combine(work, "review.pdf");
            File.WriteAllText(page, ReviewHtml(review), new UTF8Encoding(false));
            try
            {
                var error = await RevitLandscapePlugin.Services.ReportPdfExporter.ExportAsync(page, pdf, ReportPaper.A4);
                if (error != null)
                {
                    CzToast.Show("PDF not made: " + error, CzToastKind.Error);
                    return;
                }
                await client.UploadReportAsync(link.SiteId, pdf, $"{_state.Project.Name} - {Tx("Yearly review")} {review.Year}", "season");
                CzToast.Show(Tx("Review sent to the farm: open it on the phone under Reports."));
            }
            catch (CloudException ex)
            {
                CzToast.Show("The report was not sent: " + ex.Message, CzToastKind.Error);
            }
            // The temporary folder is left for the system to clean up.
        }

        /// <summary>
        /// Writes the kept review of the given year as an HTML page into the folder, when there is one.
        /// </summary>
        internal void WriteReview(string folder, int year)
        {
            var review = _data.Reviews.FirstOrDefault(r => r.Year == year);
            // A year with no kept review writes no file.
            if (review != null)
                File.WriteAllText(Path.Combine(folder, $"review-{year}.html"), ReviewHtml(review), new UTF8Encoding(false));
        }

        internal void RenderSalinityHistoryTo(StackPanel body)
        {
            RenderSalinityHistory(body);
        }
    }
}
