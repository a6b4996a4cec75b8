/*
 * Builds the weekly water results sheet from a list of per-plant results, joining each result to
 * its scene instance by InstanceId to get labels, species and zones. The constructor fills the
 * sheet in one pass: chips, a verdict from Summarise, four stats, a summary table grouped by
 * species or zone, optional Crops and Plants tabs, notices, a text log and export actions. Crop
 * litres for the same week are added to the site total and the verdict, but not to the tree rows.
 * Exports and view switching run through the host's Run or the optional ModelView delegates and
 * report back on StatusLabel through Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Media;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Water;
using RevitLandscapePlugin.Core.Site;
using RevitLandscapePlugin.Core.Crops;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.TestScene;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI
{
    /// <summary>
    /// The results view for the water schedule, hosted in a
    /// <see cref="CzResultsSheet"/>: verdict, stats, the grouped table with bar
    /// charts, notices, log, and the exports.
    /// </summary>
    public sealed class WaterAnalysisResultsWindow : CzResultsSheet
    {
        /// <summary>
        /// Kept so the exports, which run after construction, can recompute for the same year
        /// offset, week and efficiency that the sheet shows.
        /// </summary>
        private readonly double _analysisYearOffset;
        private readonly int _weekIndex;
        private readonly double _irrigationEfficiency;
        private readonly ModelView _model;

        /// <summary>The displayed week's per-plant applied water (litres).</summary>
        public IReadOnlyDictionary<int, double> MapValues { get; }

        /// <summary>
        /// Both MapValues and byId are built with ToDictionary, so a repeated InstanceId among the
        /// results, or a repeated Id among the scene instances, throws before anything is shown.
        /// </summary>
        public WaterAnalysisResultsWindow(double analysisYearOffset, int weekIndex,
            double irrigationEfficiency, List<WaterNeedResult> results,
            ModelView model = null)
            : base("Water this week", "water")
        {
            _analysisYearOffset = analysisYearOffset;
            _weekIndex = weekIndex;
            _irrigationEfficiency = irrigationEfficiency;
            _model = model;
            MapLayer = "water";
            MapValues = results.ToDictionary(r => r.InstanceId, r => r.AppliedWaterLiters);

            var scene = SceneState.Current;
            var byId = scene.Instances.ToDictionary(i => i.Id);

            // Computed once so the same month name appears in the week chip and in the Week stat.
            var month = MonthOfWeek(weekIndex);
            AddYearChip(analysisYearOffset);
            AddChip($"Week {weekIndex} · {month}", null);
            if (ClimateService.Current != null) AddChip(ClimateService.Current.Name, "climate");
            AddChip("Up to date", "check", true);

            // The crops this week join the totals, so the verdict and the site
            // total cover trees and crops together.
            var crops = CropAnalysisService.Fields(analysisYearOffset);
            // The crop litres come from the crop service, not from the results list, so they are
            // counted in the totals only and never appear as table rows.
            double cropLiters = CropAnalysisService.LitersInWeek(crops, weekIndex, analysisYearOffset);
            // Dividing weekly litres by 7000 gives cubic metres per day (7 days × 1000 L per m³);
            // for example, 14,000 L for the week shows as ≈ 2 m³ per day.
            double totalLiters = results.Sum(r => r.AppliedWaterLiters) + cropLiters;
            // This is null only when the list is empty, and then the stat shows "0" with no plant
            // label.
            var top = results.OrderByDescending(r => r.AppliedWaterLiters).FirstOrDefault();
            SetVerdict(Summarise(results, cropLiters));
            SetStats(new CzStatV2(totalLiters.ToString("#,##0", CultureInfo.InvariantCulture), "Site total",
                    "L", crops.Count > 0
                        ? $"≈ {totalLiters / 7000.0:#,##0.#} m³ per day · crops {cropLiters / 1000.0:#,##0.#} m³"
                        : $"≈ {totalLiters / 7000.0:#,##0.#} m³ per day"),
                new CzStatV2(top != null ? top.AppliedWaterLiters.ToString("#,##0", CultureInfo.InvariantCulture) : "0",
                    "Highest tree", "L",
                    top != null && byId.TryGetValue(top.InstanceId, out var t) ? t.Label : null),
                new CzStatV2(weekIndex.ToString(CultureInfo.InvariantCulture), "Week", null,
                    "of 52 · " + month),
                EfficiencyStat(results, irrigationEfficiency));

            // The grouped table works on plain objects, so every column and key function casts
            // back to WaterNeedResult.
            var rows = results.Cast<object>().ToList();
            // The swatch keys are common names, falling back to species ids, which matches what
            // SpeciesOf returns, so each species group finds its colour.
            var colors = SpeciesColors(scene);
            var table = new CzGroupedTable(rows, o => ((WaterNeedResult)o).InstanceId, Label,
                new[]
                {
                    new CzGroupedTable.Column { Header = "Plant", Text = Label },
                    new CzGroupedTable.Column
                    {
                        Header = "Applied (L)", Aggregate = "avg", Bar = true, Format = "#,##0",
                        Text = o => ((WaterNeedResult)o).AppliedWaterLiters.ToString("#,##0.#", CultureInfo.InvariantCulture),
                        Number = o => ((WaterNeedResult)o).AppliedWaterLiters
                    },
                    new CzGroupedTable.Column
                    {
                        Header = "Gross ETc (L)", Aggregate = "avg", Format = "#,##0",
                        Text = o => ((WaterNeedResult)o).GrossEtcLiters.ToString("#,##0.#", CultureInfo.InvariantCulture),
                        Number = o => ((WaterNeedResult)o).GrossEtcLiters
                    },
                    new CzGroupedTable.Column
                    {
                        Header = "Rain credit (L)", Aggregate = "avg",
                        Text = o => ((WaterNeedResult)o).EffectiveRainfallLiters.ToString("#,##0.#", CultureInfo.InvariantCulture),
                        Number = o => ((WaterNeedResult)o).EffectiveRainfallLiters
                    },
                    new CzGroupedTable.Column
                    {
                        Header = "Root area (m²)", Aggregate = "avg",
                        Text = o => ((WaterNeedResult)o).EffectiveRootAreaM2.ToString("#,##0.#", CultureInfo.InvariantCulture),
                        Number = o => ((WaterNeedResult)o).EffectiveRootAreaM2
                    }
                },
                new[]
                {
                    new CzGroupedTable.Grouping { Label = "Species", Key = SpeciesOf, Swatch = SpeciesSwatch },
                    new CzGroupedTable.Grouping { Label = "Zone", Key = ZoneOf }
                },
                ZoneOf, 1)
            {
                Height = 330
            };
            // Each column has a Number function for bars and averages and a separate Text
            // function, so the shown precision ("#,##0.#") can differ from the column's Format.
            AddSummary(table, 12);

            // The Crops tab is added only when the year has crop fields, matching the crop part of
            // the Site total stat.
            if (crops.Count > 0)
                AddTab("Crops", CropTabs.Water(crops, weekIndex, CropAnalysisService.AnalysisYear(analysisYearOffset)), crops.Count);

            // This tab has no groupings, and its Efficiency text shows the window-wide efficiency
            // when a result's own value is zero; its Number still returns the raw value, so zero
            // rows sort as zero.
            AddTab("Plants", new CzGroupedTable(rows, o => ((WaterNeedResult)o).InstanceId, Label,
                    new[]
                    {
                        new CzGroupedTable.Column
                        {
                            Header = "Plant", Text = Label
                        },
                        new CzGroupedTable.Column
                        {
                            Header = "Applied (L)", Bar = true,
                            Text = o => ((WaterNeedResult)o).AppliedWaterLiters.ToString("#,##0.#", CultureInfo.InvariantCulture),
                            Number = o => ((WaterNeedResult)o).AppliedWaterLiters
                        },
                        new CzGroupedTable.Column
                        {
                            Header = "Leaching",
                            Text = o => ((WaterNeedResult)o).LeachingRequirementFraction > 0
                                ? ((WaterNeedResult)o).LeachingRequirementFraction.ToString("P0", CultureInfo.InvariantCulture) : "-",
                            Number = o => ((WaterNeedResult)o).LeachingRequirementFraction
                        },
                        new CzGroupedTable.Column
                        {
                            Header = "Efficiency",
                            Text = o => (((WaterNeedResult)o).EfficiencyUsed > 0
                                ? ((WaterNeedResult)o).EfficiencyUsed : irrigationEfficiency).ToString("P0", CultureInfo.InvariantCulture),
                            Number = o => ((WaterNeedResult)o).EfficiencyUsed
                        }
                    },
                    new CzGroupedTable.Grouping[0], null, 1), results.Count);

            SetNotices(Notices(results, irrigationEfficiency), 1);
            SetLog(BuildReport(weekIndex, irrigationEfficiency, results));
            // An action is passed as null when the model lacks the matching delegate, including
            // when no model was given at all.
            SetModelActions(
                new KeyValuePair<string, Action>("Heat-map view", _model?.ShowMapView != null ? (Action)ShowHeatMapView : null),
                new KeyValuePair<string, Action>("View image", _model?.ExportViewImage != null ? (Action)ExportHeatMapImage : null));
            // The HTML and spatial exports need no model and are always offered, while the
            // heat-map image export is added only when the model can export a view.
            AddExport("HTML report (full year)", ExportHtmlReport);
            AddExport("Spatial water maps (PNG + SVG)", ExportSpatialHeatMaps);
            if (_model?.ExportViewImage != null)
                AddExport("Heat-map image (PNG)", ExportHeatMapImage);

            // The local functions below capture byId, scene and colors from the constructor, and a
            // result whose instance is not in the scene gets "?" or "-" instead of throwing.
            string Label(object o) =>
                byId.TryGetValue(((WaterNeedResult)o).InstanceId, out var plant) ? plant.Label : "?";

            string SpeciesOf(object o)
            {
                if (!byId.TryGetValue(((WaterNeedResult)o).InstanceId, out var plant)) return "-";
                return scene.Library?.Contains(plant.SpeciesId) == true
                    ? scene.Library.Get(plant.SpeciesId).CommonName
                    : plant.SpeciesId;
            }

            string ZoneOf(object o)
            {
                if (!byId.TryGetValue(((WaterNeedResult)o).InstanceId, out var plant)) return "-";
                // A plant whose ZoneId matches no zone is grouped under "No zone".
                return scene.Zones.FirstOrDefault(z => z.Id == plant.ZoneId)?.Name ?? "No zone";
            }

            Color? SpeciesSwatch(string key) =>
                colors.TryGetValue(key, out var color) ? color : (Color?)null;
        }

        /// <summary>The window's top verdict: the week's total for trees and, when
        /// there are any, crops together, with the whole-site daily average.</summary>
        public static CzVerdictInfo Summarise(IReadOnlyList<WaterNeedResult> results, double cropLiters)
        {
            // Zero or negative crop litres hand off to the trees-only overload, so the zone-share
            // detail appears only when there are no crops.
            if (cropLiters <= 0) return Summarise(results);   // no crops: verdict unchanged
            double total = results.Sum(r => r.AppliedWaterLiters);   // trees only, for the split
            // The daily figure covers trees and crops together, while the headline splits them.
            double perDay = (total + cropLiters) / 7000.0;
            // With crops but no tree water, the headline names the crops alone rather than showing
            // "0 m³" for trees.
            if (total <= 0)
                return new CzVerdictInfo(CzVerdictKind.Ok,
                    $"Your crops need {cropLiters / 1000.0:#,##0.#} m³ of water this week",
                    $"About {perDay:#,##0.#} m³ a day.");
            return new CzVerdictInfo(CzVerdictKind.Ok,
                $"Your trees need {total / 1000.0:#,##0.#} m³ and your crops {cropLiters / 1000.0:#,##0.#} m³ of water this week",
                $"About {perDay:#,##0.#} m³ a day.");
        }

        public static CzVerdictInfo Summarise(IReadOnlyList<WaterNeedResult> results)
        {
            double total = results.Sum(r => r.AppliedWaterLiters);
            // An empty list and a zero total get the same no-irrigation verdict, which also keeps
            // the share division below from dividing by zero.
            if (results.Count == 0 || total <= 0)
                return new CzVerdictInfo(CzVerdictKind.Ok, "Your plants need no irrigation this week",
                    "The rain covers what they use.");
            var scene = SceneState.Current;
            var byId = scene.Instances.ToDictionary(i => i.Id);
            // Each result is grouped by its zone name or, when the plant has no matching zone, by
            // its species' common name; results whose instance is missing or has neither key are
            // dropped. The largest share wins, so zone A with 30 L of a 100 L total yields 0.30.
            var biggestZone = results
                .GroupBy(r => byId.TryGetValue(r.InstanceId, out var i)
                    ? scene.Zones.FirstOrDefault(z => z.Id == i.ZoneId)?.Name
                      ?? (scene.Library?.Contains(i.SpeciesId) == true ? scene.Library.Get(i.SpeciesId).CommonName : null)
                    : null)
                .Where(g => g.Key != null)
                .Select(g => (name: g.Key, share: g.Sum(r => r.AppliedWaterLiters) / total))
                .OrderByDescending(g => g.share).FirstOrDefault();
            string detail = $"About {total / 7000.0:#,##0.#} m³ a day.";
            // The share line is skipped when one group holds the whole total (0.999 or more),
            // since "takes 100%" adds nothing; otherwise the 0.30 example reads "A takes 30% of
            // it".
            if (biggestZone.name != null && biggestZone.share < 0.999)
                detail += $" {biggestZone.name} takes {biggestZone.share:P0} of it.";
            return new CzVerdictInfo(CzVerdictKind.Ok,
                $"Your trees need {total / 1000.0:#,##0.#} m³ of water this week", detail);
        }

        /// <summary>
        /// Yields at most three notices in a fixed order: rain, leaching, then the efficiency note,
        /// which is always present.
        /// </summary>
        private static IEnumerable<CzNotice> Notices(List<WaterNeedResult> results, double efficiency)
        {
            // Summed in litres and shown in cubic metres.
            double rain = results.Sum(r => r.EffectiveRainfallLiters);
            if (rain > 0)
                yield return new CzNotice
                {
                    Code = "rain", Severity = CzNoticeSeverity.Info,
                    Title = $"The rain gives {rain / 1000.0:#,##0.#} m³ this week",
                    Detail = "already taken off the irrigation"
                };
            // The extra water for salt is EfficiencyUsed divided by the analyser's DeliveryShare,
            // minus one; if that share were 0.8 at an efficiency of 0.9, the extra is 0.9 / 0.8 −
            // 1 = 12.5%, above the 5% bar, so the plant is listed.
            var leaching = results.Where(r => r.LeachingRequirementFraction > 0 &&
                r.EfficiencyUsed / WaterNeedAnalyzer.DeliveryShare(r.EfficiencyUsed, r.LeachingRequirementFraction) - 1 > 0.05).ToList();
            // The detail shows the largest extra among the flagged plants, worked out with the
            // same formula, and the notice carries every flagged plant id.
            if (leaching.Count > 0)
                yield return new CzNotice
                {
                    Code = "leaching", Severity = CzNoticeSeverity.Warning,
                    Title = "Salty water: extra water to wash the salt down",
                    Detail = $"Up to {leaching.Max(r => r.EfficiencyUsed / WaterNeedAnalyzer.DeliveryShare(r.EfficiencyUsed, r.LeachingRequirementFraction) - 1):P0} more water for these plants so the salt does not build up in the roots.",
                    Count = leaching.Count,
                    PlantIds = leaching.Select(r => r.InstanceId).ToList()
                };
            yield return new CzNotice
            {
                Code = "method", Severity = CzNoticeSeverity.Info,
                Title = $"Irrigation efficiency {efficiency:P0}",
                Detail = "plants in an irrigation design use their hydrozone's method instead"
            };
        }

        private static string MonthOfWeek(int week)
        {
            // Any failure in the climate schedule falls back to spreading 52 weeks over 12 months:
            // week 26 gives ceil(6) = June, and week 0 gives 0, clamped to January.
            try { return CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(ClimateService.RequireSchedule().GetMonthForWeek(week)); }
            catch (Exception) { return CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(Math.Max(1, Math.Min(12, (int)Math.Ceiling(week * 12.0 / 52.0)))); }
        }

        /// <summary>Each species' colour (the table swatch): the library palette in
        /// order of its appearance in the plant library.</summary>
        internal static Dictionary<string, Color> SpeciesColors(SceneState scene)
        {
            // Only species that the scene actually uses get a colour, so palette slots are not
            // spent on unused library entries.
            var usedSpecies = new HashSet<string>(scene.Instances.Select(i => i.SpeciesId));
            // With no library the list is empty, so the loop never calls scene.Library.Get.
            var speciesIds = (scene.Library?.Species.Keys ?? Enumerable.Empty<string>())
                .Where(usedSpecies.Contains).ToList();
            var result = new Dictionary<string, Color>();
            // The palette is reused modulo its length, so the colour index follows the species'
            // position in this filtered list; two species with the same common name share one key
            // and the later one's colour wins.
            for (int i = 0; i < speciesIds.Count; i++)
                result[scene.Library.Get(speciesIds[i]).CommonName ?? speciesIds[i]] =
                    MapPalette.Species[i % MapPalette.Species.Count];
            return result;
        }

        /// <summary>The irrigation efficiency this analysis used - one number when
        /// every hydrozone uses the same method, otherwise the honest "mixed".</summary>
        private static CzStatV2 EfficiencyStat(List<WaterNeedResult> results, double fallback)
        {
            // Efficiencies are compared as whole percents after applying the fallback to zero
            // values, so 0.9 and 0.904 both become 90 and count as a single method.
            var used = results.Select(r => r.EfficiencyUsed > 0 ? r.EfficiencyUsed : fallback)
                .Select(e => Math.Round(e * 100.0)).Distinct().ToList();
            // A single value is labelled by its percent: 85 and above drip, 70 to 84 sprinkler,
            // below 70 surface.
            return used.Count == 1
                ? new CzStatV2(used[0].ToString("0"), "Irrigation efficiency", "%",
                    used[0] >= 85 ? "drip" : used[0] >= 70 ? "sprinkler" : "surface")
                : new CzStatV2("mixed", "Irrigation efficiency", null, "by hydrozone method");
        }

        /// <summary>Lets the host own this window.</summary>
        public void SetOwnerToHostWindow() => WelroViaHost.Current?.OwnWindow(this);

        private static string BuildReport(int weekIndex, double irrigationEfficiency, List<WaterNeedResult> results)
        {
            // The scene instances are looked up again here, since this method is static and cannot
            // use the constructor's byId.
            var byId = SceneState.Current.Instances.ToDictionary(i => i.Id);

            var sb = new StringBuilder();
            // Efficiency is passed as a fraction, so 0.75 prints as 75%.
            sb.AppendLine($"Previewing week {weekIndex} of 52, irrigation efficiency {irrigationEfficiency * 100.0:0}%");
            sb.AppendLine();
            sb.AppendLine("This week, highest applied water need first (root-to-root overlap already reduces effective area):");
            foreach (var row in results.OrderByDescending(r => r.AppliedWaterLiters))
            {
                // A result whose instance is missing from the scene is named "?", as in the
                // table labels.
                string name = byId.TryGetValue(row.InstanceId, out var plant) ? plant.Label : "?";
                // The applied value is right-aligned to six characters, so the litres line up in
                // the monospaced log.
                sb.AppendLine($"  {name}: applied {row.AppliedWaterLiters,6:0.#} L (gross ETc {row.GrossEtcLiters:0.#} L - effective rainfall {row.EffectiveRainfallLiters:0.#} L, effective root area {row.EffectiveRootAreaM2:0.#} m2)");
            }
            return sb.ToString();
        }

        private void ShowHeatMapView()
        {
            // The failure callback uses Dispatcher.Invoke so the status label is set on the
            // window's thread whichever thread reports the error.
            _model?.ShowMapView?.Invoke(ex =>
                Dispatcher.Invoke(() => StatusLabel.Text = "Could not switch view: " + ex.Message));
        }

        private void ExportHtmlReport()
        {
            // The status is set before the work starts because the full-year export runs through
            // the host and reports only when it finishes.
            StatusLabel.Text = "Computing the full 52-week schedule and exporting...";
            // The lambda reads these locals, so the export uses the sheet's year offset and
            // efficiency.
            double offset = _analysisYearOffset, ie = _irrigationEfficiency;
            WelroViaHost.Current.Run(() =>
            {
                // The report is opened from inside the host's Run, and only the label update is
                // sent back through the dispatcher.
                string reportPath = WaterAnalysisService.ExportHtmlReport(offset, ie);
                Open(reportPath);
                Dispatcher.Invoke(() => StatusLabel.Text = "Report exported: " + reportPath);
            }, ex => Dispatcher.Invoke(() => StatusLabel.Text = "Export failed: " + ex.Message));
        }

        private static void Open(string path)
        {
            try
            {
                // UseShellExecute opens the file in whatever program the system associates with
                // it; any failure is ignored, so a missing viewer never interrupts an export.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
                { UseShellExecute = true });
            }
            catch { /* best effort */ }
        }

        /// <summary>The heat map is taken on whatever view is open.</summary>
        private void ExportHeatMapImage()
        {
            // This guard covers direct calls as well as the buttons, which are added only when the
            // delegate exists.
            if (_model?.ExportViewImage == null) return;
            StatusLabel.Text = "Exporting the active view as an image...";
            _model.ExportViewImage(imagePath =>
            {
                // A null path from the model means no file was produced, and this is reported as a
                // failure rather than opening nothing.
                if (imagePath == null) { Dispatcher.Invoke(() => StatusLabel.Text = "Image export failed - no file was produced."); return; }
                Open(imagePath);
                Dispatcher.Invoke(() => StatusLabel.Text = "Heat-map image exported: " + imagePath);
            }, ex => Dispatcher.Invoke(() => StatusLabel.Text = "Export failed: " + ex.Message));
        }

        /// <summary>Exports the per-cell spatial water map as PNG + SVG.</summary>
        private void ExportSpatialHeatMaps()
        {
            StatusLabel.Text = "Rendering the real per-cell spatial water map...";
            // The export uses the displayed week and year offset, not the full year, unlike the
            // HTML report.
            double offset = _analysisYearOffset; int week = _weekIndex;
            WelroViaHost.Current.Run(() =>
            {
                var paths = WaterAnalysisService.ExportSpatialHeatMaps(offset, week);
                // An empty path list is reported as having no field or area fill to map, and
                // nothing is opened.
                if (paths.Count == 0)
                {
                    Dispatcher.Invoke(() => StatusLabel.Text = "No field or area to map - this needs at least one field / area fill.");
                    return;
                }
                // Only the PNG files are opened; the SVG paths are listed in the status with the
                // rest.
                foreach (var path in paths.Where(p => p.EndsWith(".png", StringComparison.OrdinalIgnoreCase))) Open(path);
                Dispatcher.Invoke(() => StatusLabel.Text = "Spatial maps exported (PNG + SVG for printing): " + string.Join(", ", paths));
            }, ex => Dispatcher.Invoke(() => StatusLabel.Text = "Export failed: " + ex.Message));
        }

        protected override void OnSheetClosed()
        {
            // Closing the sheet also runs the model's Close delegate when it has one.
            _model?.Close?.Invoke();
        }
    }
}
