/*
 * Displays the outcome of a maintenance schedule analysis in a results sheet with a stat strip,
 * heat legend, machine summary, per-plant table, text log, export buttons, an optional crops tab
 * and a closing verdict. The constructor builds every section once from the
 * MaintenanceScheduleResult, taking the plant and hedge count and the analysis year from
 * SceneState.Current. Export actions run their work through WelroViaHost.Current.Run, or through
 * the model's export delegate, and report back by setting StatusLabel through Dispatcher.Invoke.
 * When the window closes, the model's Close delegate is invoked at most once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RevitLandscapePlugin.Core.Crops;
using RevitLandscapePlugin.Core.Maintenance;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.TestScene;
using RevitLandscapePlugin.UI.Controls;
namespace RevitLandscapePlugin.UI
{
    public sealed class MaintenanceAnalysisResultsWindow : CzResultsSheet
    {
        /// <summary>
        /// Indexed 0 to 11, so month index m from the result arrays maps straight to MonthNames[m].
        /// </summary>
        private static readonly string[] MonthNames =
        {
            "Jan", "Feb", "Mar", "Apr", "May", "Jun",
            "Jul", "Aug", "Sep", "Oct", "Nov", "Dec",
        };

        private readonly MaintenanceScheduleResult _result;
        private readonly ModelView _model;
        private readonly MaintenanceWorkforceProfile _workforce;
        /// <summary>
        /// Set on the first cleanup so that the model's Close delegate is never invoked twice.
        /// </summary>
        private bool _highlightCleared;

        public MaintenanceAnalysisResultsWindow(MaintenanceScheduleResult result, ModelView model, MaintenanceWorkforceProfile workforce)
            : base("Maintenance analysis results", 180, 240, CzDialogSize.Medium)
        {
            _result = result;
            _model = model;
            _workforce = workforce;
            Closing += (s, e) => ClearHighlightAndRevertColors();

            double total = result.AnnualHoursByInstance.Values.Sum();
            // Starting at index 0 with a strict greater-than means ties keep the earlier month:
            // equal hours in Mar and Jul give Mar.
            int busiestMonth = 0;
            for (int m = 1; m < 12; m++)
                if (result.MonthlyTotalHours[m] > result.MonthlyTotalHours[busiestMonth]) busiestMonth = m;
            // Max throws on an empty sequence, so an empty result falls back to 0 and the legend
            // then reads 0 to 0 h/yr.
            double maxAnnual = result.AnnualHoursByInstance.Count > 0 ? result.AnnualHoursByInstance.Values.Max() : 0.0;
            int peakMonth = 0;
            for (int m = 1; m < 12; m++)
                if (result.WorkersNeededByMonth[m] > result.WorkersNeededByMonth[peakMonth]) peakMonth = m;

            // The plants + hedges count comes from the live scene state, not from the result, so
            // it can differ from the number of table rows.
            AddSection(CzStatStrip.Create(
                new CzStat(total.ToString("0.#"), "total annual labor", "h"),
                new CzStat(result.FteAnnual.ToString("0.##"), "annual FTE"),
                new CzStat(
                    $"{result.WorkersNeededByMonth[peakMonth]:0.##} ({MonthNames[peakMonth]})",
                    "peak crew"),
                new CzStat(MonthNames[busiestMonth], "busiest month"),
                new CzStat((SceneState.Current.Instances.Count + SceneState.Current.Hedges.Count).ToString(), "plants + hedges")), 12);

            AddSection(CzHeatLegend.Create(MapPalette.HeatScale, "0 h/yr", $"{maxAnnual:0.#} h/yr"), 12);

            if (result.MachineHoursByNameAndMonth.Count > 0)
            {
                // One entry per machine: its monthly hours summed, plus the peak from
                // MachinesNeededByNameAndMonth under the same key, so that dictionary must hold
                // every key found here.
                var machineLines = string.Join("; ", result.MachineHoursByNameAndMonth
                    .Select(kv => $"{kv.Key}: {kv.Value.Sum():0.#} h/yr (peak {result.MachinesNeededByNameAndMonth[kv.Key].Max()} machine(s))"));
                AddSection(CzInfoBar.Create(CzInfoBarKind.Info, "Machines", machineLines), 12);
            }

            // Instances with zero or negative annual hours are left out, and the rest are sorted
            // highest first; the property names of the anonymous rows are the binding paths of the
            // columns below.
            var tableRows = result.AnnualHoursByInstance
                .Where(kv => kv.Value > 0)
                .OrderByDescending(kv => kv.Value)
                .Select(kv =>
                {
                    // A missing entry leaves machineryH at 0, so the row shows "0" machine hours.
                    result.AnnualMachineryHoursByInstance.TryGetValue(kv.Key, out double machineryH);
                    return new
                    {
                        Plant = MaintenanceAnalysisService.GetLabel(kv.Key),
                        AnnualHours = kv.Value.ToString("0.#"),
                        AnnualMachineryHours = machineryH.ToString("0.#"),
                    };
                })
                .ToList();

            var table = CzResultsTable.Create();
            table.MaxHeight = 220;
            table.ItemsSource = tableRows;
            table.Columns.Add(new DataGridTextColumn
            {
                Header = "Plant / Hedge",
                Binding = new System.Windows.Data.Binding("Plant"),
            });
            table.Columns.Add(CzResultsTable.TextColumn("Annual hours", "AnnualHours", true));
            table.Columns.Add(CzResultsTable.TextColumn("Annual machine hours", "AnnualMachineryHours", true));
            AddSection(table, 12);

            AddLogSection(BuildReport(result));

            var heatMapBtn = CzButtons.Secondary("Show heat-map view");
            heatMapBtn.Click += (s, e) => ShowHeatMapView();
            // Hidden when there is no model or it offers no ShowMapView delegate.
            heatMapBtn.Visibility = _model?.ShowMapView != null ? Visibility.Visible : Visibility.Collapsed;

            var saveBtn = CzButtons.Secondary("Export report (HTML)");
            saveBtn.Click += (s, e) => ExportHtmlReport();

            var imageBtn = CzButtons.Secondary("Export heat-map image");
            imageBtn.Click += (s, e) => ExportHeatMapImage();
            imageBtn.Visibility = _model?.ExportViewImage != null ? Visibility.Visible : Visibility.Collapsed;

            var chartsBtn = CzButtons.Secondary("Export analysis charts");
            chartsBtn.ToolTip = "Spatial intervention-intensity maps (PNG + SVG), a monthly workload-by-category chart, and a crew-size comparison chart.";
            chartsBtn.Click += (s, e) => ExportAnalysisCharts();

            var closeBtn = CzButtons.Primary("Close");
            closeBtn.Click += (s, e) => Close();

            AddButtonRow(heatMapBtn, saveBtn, imageBtn, chartsBtn, closeBtn);

            // Any planner crops folded into the same site picture.
            var cropFields = CropAnalysisService.Fields();
            if (cropFields.Count > 0)
            {
                AddTab("Crops", CropTabs.Maintenance(cropFields), cropFields.Count);
                AddChip($"Crops: {cropFields.Sum(f => f.LabourHours):#,##0} hours of field work a year, {cropFields.Sum(f => f.MachineHours):#,##0} machine hours");
            }

            // With no crop fields every month sums to 0, so the verdict then reflects maintenance
            // work alone.
            var cropByMonth = Enumerable.Range(0, 12).Select(m => cropFields.Sum(f => f.LabourHoursByMonth[m])).ToArray();
            var monthHours = Enumerable.Range(0, 12).Select(m => result.MonthlyTotalHours[m] + cropByMonth[m]).ToArray();
            double yearHours = monthHours.Sum();
            // OrderByDescending is stable, so ties again resolve to the earliest month.
            int busiest = Enumerable.Range(0, 12).OrderByDescending(m => monthHours[m]).First();
            // Crop hours become extra crew by dividing by 176; for example, 2.5 workers plus 352
            // crop hours in a month gives 4.5, which shows as 5 people after Math.Ceiling. Unless
            // the array has exactly 12 entries the value stays 0 and the people clause is left
            // off.
            double peakCrew = result.WorkersNeededByMonth is { Length: 12 }
                ? Enumerable.Range(0, 12).Max(m => result.WorkersNeededByMonth[m] + cropByMonth[m] / 176.0) : 0;
            // GetMonthName is 1-based, hence busiest + 1; the invariant culture keeps the English
            // month names.
            SetVerdict(new CzVerdictInfo(CzVerdictKind.Ok,
                $"The site needs about {yearHours:#,##0} hours of work a year",
                $"Busiest in {System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(busiest + 1)} ({monthHours[busiest]:#,##0} h)" + (peakCrew > 0 ? $", {Math.Ceiling(peakCrew):0} people then." : ".")));
        }

        /// <summary>
        /// Hides the base member and hands ownership to the host integration; nothing happens when
        /// no host is current.
        /// </summary>
        public new void SetOwnerToHostWindow() => Services.WelroViaHost.Current?.OwnWindow(this);

        /// <summary>
        /// Builds the plain-text log: analysis year offset, annual FTE, twelve fixed-width monthly
        /// rows, the optional machine list, then per-instance hours with non-positive values
        /// skipped, the same filter the table uses.
        /// </summary>
        private static string BuildReport(MaintenanceScheduleResult result)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Analysis year: +{SceneState.Current.CurrentAnalysisYearOffset:0.#} years from now (set in Landscape Timeline)");
            sb.AppendLine($"Annual FTE: {result.FteAnnual:0.##}");
            sb.AppendLine();
            sb.AppendLine("Monthly totals (site-wide):");
            for (int m = 0; m < 12; m++)
                sb.AppendLine($"  {MonthNames[m]}: {result.MonthlyTotalHours[m],6:0.#} h labor, {result.MonthlyTotalMachineryHours[m],5:0.#} h machinery, {result.WorkersNeededByMonth[m],5:0.##} workers/day");
            if (result.MachineHoursByNameAndMonth.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Machines:");
                foreach (var kv in result.MachineHoursByNameAndMonth)
                    sb.AppendLine($"  {kv.Key}: {kv.Value.Sum():0.#} h/year, peak {result.MachinesNeededByNameAndMonth[kv.Key].Max()} needed");
            }
            sb.AppendLine();
            sb.AppendLine("Per-plant/hedge annual hours, highest first:");
            foreach (var kv in result.AnnualHoursByInstance.OrderByDescending(kv => kv.Value))
            {
                if (kv.Value <= 0) continue;
                sb.AppendLine($"  {MaintenanceAnalysisService.GetLabel(kv.Key)}: {kv.Value:0.#} h/year");
            }
            return sb.ToString();
        }

        private void ShowHeatMapView()
        {
            // The error callback sets the status through Dispatcher.Invoke, so it works whichever
            // thread reports the failure.
            _model?.ShowMapView?.Invoke(ex => Dispatcher.Invoke(() => StatusLabel.Text = "Could not switch view: " + ex.Message));
        }

        private void ExportHtmlReport()
        {
            StatusLabel.Text = "Exporting report...";
            // Copied into a local so the background delegate captures the value rather than the
            // window field.
            var result = _result;
            WelroViaHost.Current.Run(
                () =>
                {
                    string reportPath = MaintenanceAnalysisService.ExportHtmlReport(result);
                    // Any failure to open the file in its default program is ignored, so the
                    // export is still reported as done.
                    try { Process.Start(new ProcessStartInfo(reportPath) { UseShellExecute = true }); } catch { }
                    Dispatcher.Invoke(() => StatusLabel.Text = "Report exported: " + reportPath);
                },
                ex => Dispatcher.Invoke(() => StatusLabel.Text = "Export failed: " + ex.Message));
        }

        private void ExportHeatMapImage()
        {
            StatusLabel.Text = "Exporting the active view as an image...";
            // The button is hidden when this delegate is null, so this early return is normally
            // not reached.
            if (_model?.ExportViewImage == null)
                return;
            _model.ExportViewImage(imagePath =>
            {
                // A null path is how the export delegate signals that no image file was written.
                if (imagePath == null)
                {
                    Dispatcher.Invoke(() => StatusLabel.Text = "Image export failed - no file was produced.");
                    return;
                }
                try { Process.Start(new ProcessStartInfo(imagePath) { UseShellExecute = true }); } catch { }
                Dispatcher.Invoke(() => StatusLabel.Text = "Heat-map image exported: " + imagePath);
            }, ex => Dispatcher.Invoke(() => StatusLabel.Text = "Export failed: " + ex.Message));
        }

        private void ExportAnalysisCharts()
        {
            StatusLabel.Text = "Rendering intensity maps and workload charts...";
            var result = _result;
            var workforce = _workforce;
            WelroViaHost.Current.Run(
                () =>
                {
                    var paths = MaintenanceChartService.ExportAllCharts(result, workforce);
                    // An empty list means there was no scheduled work, so nothing is opened.
                    if (paths.Count == 0)
                    {
                        Dispatcher.Invoke(() => StatusLabel.Text = "Nothing to chart - no scheduled work this year.");
                        return;
                    }
                    // Only the PNG files are opened; the SVG paths appear only in the status text.
                    foreach (string p in paths)
                        if (p.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                            try { Process.Start(new ProcessStartInfo(p) { UseShellExecute = true }); } catch { }
                    Dispatcher.Invoke(() => StatusLabel.Text = "Charts exported (PNG + vector SVG for the intensity maps): " + string.Join(", ", paths));
                },
                ex => Dispatcher.Invoke(() => StatusLabel.Text = "Export failed: " + ex.Message));
        }

        private void ClearHighlightAndRevertColors()
        {
            // Closing can fire more than once, and the flag keeps cleanup to a single pass.
            if (_highlightCleared)
                return;
            _highlightCleared = true;
            _model?.Close?.Invoke();
        }
    }
}
