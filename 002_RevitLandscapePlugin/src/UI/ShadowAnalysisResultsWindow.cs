/*
 * Turns the per-plant light results of a sun-exposure analysis into a results sheet with four
 * parts: a headline stat strip, a sun-scale legend, one warning banner per plant short of sun
 * hours, a sortable table and a plain-text report. Plant labels come from the current scene's
 * instances, looked up by id. The constructor also sets an overall verdict. The button handlers
 * pass export work to WelroViaHost.Current.Run or to delegates on the model view, and post their
 * outcome to the status label through the dispatcher. Closing the window asks the model view to
 * clear its highlight, and the _highlightCleared flag makes sure this happens at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using RevitLandscapePlugin.Core.Light;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Core.Solar;
using RevitLandscapePlugin.TestScene;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI;

/// <summary>
/// Results of the shadow / sun-exposure analysis (<see cref="ShadowAnalysisService"/>):
/// which plants are shaded by their neighbours and pushed below their species'
/// minimum hours of direct sun.
/// </summary>
public sealed class ShadowAnalysisResultsWindow : CzResultsSheet
{
    /// <summary>
    /// The constructor arguments are kept in these fields so the export handlers can re-run the
    /// service calls after the constructor has returned.
    /// </summary>
    private readonly DateTime _date;
    private readonly double _analysisYearOffset;
    private readonly List<UnderShadedResult> _results;
    private readonly ModelView _model;
    /// <summary>
    /// Decimal hours of the day, e.g. 6.5 to 19.25. The stat strip and the report format them with
    /// FormatHour.
    /// </summary>
    private readonly (double StartHour, double EndHour) _daylightWindow;
    /// <summary>
    /// Set on the first call to ClearHighlightAndRevertColors, so later calls return without
    /// calling the model's Close again.
    /// </summary>
    private bool _highlightCleared;

    public ShadowAnalysisResultsWindow(DateTime date, double analysisYearOffset,
        List<UnderShadedResult> results, ModelView model, (double StartHour, double EndHour) daylightWindow,
        ShadowMapMode shadowMapMode, double selectedHour)
        : base("Shadow analysis results", 140, 200, CzDialogSize.Large)
    {
        _date = date;
        _analysisYearOffset = analysisYearOffset;
        _results = results;
        _model = model;
        _daylightWindow = daylightWindow;
        // However the window is closed, the model view is told to clear its highlight and colours.
        Closing += (_, _) => ClearHighlightAndRevertColors();

        // Maps instance id to definition, for labels. ToDictionary throws if two instances share
        // an id, and every later byId lookup throws if a result or a shaded-by id is not in the
        // current scene.
        Dictionary<int, PlantInstanceDefinition> byId = SceneState.Current.Instances.ToDictionary(i => i.Id);
        // Only results flagged IsUnderShaded, meaning short of sun hours, go here and get banners.
        // A plant short only of DLI is counted later but gets no banner.
        List<UnderShadedResult> shaded = results.Where(r => r.IsUnderShaded).OrderBy(r => byId[r.InstanceId].Label).ToList();

        // Headline stats.
        string shadowMapLabel = "none";
        // Any mode other than Instant or FullDay leaves the label as "none". Instant at 13.5 reads
        // "instant, 13:30".
        switch (shadowMapMode)
        {
            case ShadowMapMode.Instant:
                shadowMapLabel = "instant, " + FormatHour(selectedHour);
                break;
            case ShadowMapMode.FullDay:
                shadowMapLabel = "full day";
                break;
        }
        // The first stat counts banner plants only. The second counts every analysed plant, shaded
        // or not.
        AddSection(CzStatStrip.Create(
            new CzStat(shaded.Count.ToString(), "under-shaded"),
            new CzStat(results.Count.ToString(), "plants"),
            new CzStat($"{FormatHour(daylightWindow.StartHour)}–{FormatHour(daylightWindow.EndHour)}", "daylight sampled"),
            new CzStat(shadowMapLabel, "shadow map")));

        // The key for the continuous sun-percentage colour scale.
        AddSection(CzHeatLegend.Create(MapPalette.SunScale, "0% sun", "100% sun"));

        // One banner per under-shaded plant, or a single OK banner.
        if (shaded.Count == 0)
        {
            AddSection(CzInfoBar.Create(CzInfoBarKind.Ok,
                "No plant is under-shaded",
                "every plant meets its species' minimum sun on this date at this analysis year."));
        }
        else
        {
            // Banners follow the same label order as the table, so a plant is easy to find in
            // both.
            foreach (var r in shaded)
            {
                string label = byId[r.InstanceId].Label;
                // Joins the labels of the plants casting the shade, e.g. "Oak 1, Birch 3". An
                // empty shaded-by list leaves the text after "shaded by" blank.
                string shadedBy = string.Join(", ", r.ShadedByInstanceIds.Select(id => byId[id].Label));
                var bar = CzInfoBar.Create(CzInfoBarKind.Warn,
                    $"{label} under-shaded",
                    $"needs {r.RequiredSunHours:0.#} h, received {r.ReceivedSunHours:0.#} h — shaded by {shadedBy}.");
                AddSection(bar, bottomMargin: 8);
            }
        }

        var table = CzResultsTable.Create();
        table.MaxHeight = 220;
        // Builds anonymous rows sorted by label, with every number already formatted as text. The
        // columns therefore sort as strings, not as numbers. In Status, over-exposure wins over
        // any deficit. A plant short of sun hours or of DLI, and not over-exposed, shows
        // "Under-shaded".
        table.ItemsSource = results.OrderBy(r => byId[r.InstanceId].Label).Select(r => new
        {
            Plant = byId[r.InstanceId].Label,
            SunHours = r.ReceivedSunHours.ToString("0.#"),
            ShadeHours = r.ShadedHours.ToString("0.#"),
            RequiredHours = r.RequiredSunHours.ToString("0.#"),
            Dli = $"{r.ReceivedDliMolPerM2Day:0.#} / {r.RequiredDliMolPerM2Day:0.#}",
            Pacl = r.PaclPercent.ToString("0"),
            Verdict = r.Verdict.ToString(),
            Status = r.IsOverExposed ? "Over-exposed"
                   : (r.IsUnderShaded || r.IsLightDeficientByDli ? "Under-shaded" : "OK"),
        }).ToList();
        // The Binding paths must match the anonymous type's property names exactly. A misspelt
        // name leaves the column empty without any error.
        table.Columns.Add(new DataGridTextColumn { Header = "Plant", Binding = new Binding("Plant") });
        table.Columns.Add(CzResultsTable.TextColumn("Sun (h)", "SunHours"));
        table.Columns.Add(CzResultsTable.TextColumn("Shade (h)", "ShadeHours"));
        table.Columns.Add(CzResultsTable.TextColumn("Needs (h)", "RequiredHours"));
        table.Columns.Add(CzResultsTable.TextColumn("DLI (received/needed)", "Dli"));
        table.Columns.Add(CzResultsTable.TextColumn("PACL (%)", "Pacl"));
        table.Columns.Add(new DataGridTextColumn { Header = "Verdict", Binding = new Binding("Verdict") });
        table.Columns.Add(new DataGridTextColumn { Header = "Status", Binding = new Binding("Status") });
        AddSection(table);

        // Full text report.
        AddLogSection(BuildReport(date, analysisYearOffset, results, daylightWindow, shadowMapMode, selectedHour));

        // This button and the image export button are shown only when the model exposes the
        // matching delegate. The check is made once, at construction.
        var showMapButton = CzButtons.Secondary("Show heat-map view");
        showMapButton.Click += (_, _) => ShowHeatMapView();
        showMapButton.Visibility = _model?.ShowMapView != null ? Visibility.Visible : Visibility.Collapsed;

        var exportButton = CzButtons.Secondary("Export report (HTML)");
        exportButton.Click += (_, _) => ExportHtmlReport();
        var exportImageButton = CzButtons.Secondary("Export heat-map image");
        exportImageButton.Click += (_, _) => ExportHeatMapImage();
        exportImageButton.Visibility = _model?.ExportViewImage != null ? Visibility.Visible : Visibility.Collapsed;
        var exportSpatialButton = CzButtons.Secondary("Export spatial heat-map (real per-cell map)");
        exportSpatialButton.Click += (_, _) => ExportSpatialHeatMaps();
        var exportSeasonsButton = CzButtons.Secondary("Export 4-season shadow maps (top view)");
        exportSeasonsButton.Click += (_, _) => ExportSeasonShadowMaps();
        var closeButton = CzButtons.Primary("Close");
        closeButton.Click += (_, _) => Close();
        AddButtonRow(showMapButton, exportButton, exportImageButton, exportSpatialButton, exportSeasonsButton, closeButton);

        // The headline counts the plants short of light (the table's "Under-shaded": short of sun
        // hours or of DLI, and not over-exposed); an Unsuitable verdict can mean too much sun.
        int deficient = results.Count(r => !r.IsOverExposed && (r.IsUnderShaded || r.IsLightDeficientByDli));
        // A marginal plant that is also deficient is counted in both totals. The Bad verdict then
        // calls the marginal plants "more", even though they overlap.
        int marginal = results.Count(r => r.Verdict == LightVerdict.Marginal);
        AddYearChip(analysisYearOffset);
        // The invariant culture keeps the month name in English, e.g. "14 June", whatever the
        // host's locale.
        AddChip(date.ToString("d MMMM", System.Globalization.CultureInfo.InvariantCulture), "light");
        // Picks the most severe case: any deficit gives Bad, otherwise any marginal plant gives
        // Warn, otherwise Ok. The count of 1 switches "plant gets" to "plants get".
        if (deficient > 0)
            SetVerdict(new CzVerdictInfo(CzVerdictKind.Bad,
                $"{deficient} plant{(deficient == 1 ? " gets" : "s get")} too little sun",
                (marginal > 0 ? $"{marginal} more get just enough. " : string.Empty) +
                "Neighbours or buildings shade them; space them out or choose shade-tolerant plants."));
        else if (marginal > 0)
            SetVerdict(new CzVerdictInfo(CzVerdictKind.Warn,
                $"{marginal} plant{(marginal == 1 ? " gets" : "s get")} just enough sun",
                "They will grow but bear less as the crowns around them close in."));
        else
            SetVerdict(new CzVerdictInfo(CzVerdictKind.Ok,
                "Every plant gets the sun it needs",
                $"On {date:d MMMM}, over its growing season."));
    }

    /// <summary>
    /// Asks the host, if one exists, to own this window. Without a host the call does nothing.
    /// </summary>
    public void SetOwnerToHostWindow() => WelroViaHost.Current?.OwnWindow(this);

    /// <summary>
    /// Writes the plain-text report. It repeats the sheet's contents: settings, the sun-hour
    /// shortfalls with who shades them, then one line per plant in label order.
    /// </summary>
    private static string BuildReport(DateTime date, double analysisYearOffset,
        List<UnderShadedResult> results, (double StartHour, double EndHour) daylightWindow,
        ShadowMapMode shadowMapMode, double selectedHour)
    {
        // Builds its own lookup from the scene, so the same id precondition as the constructor
        // applies here.
        Dictionary<int, PlantInstanceDefinition> byId = SceneState.Current.Instances.ToDictionary(i => i.Id);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Date: {date:yyyy-MM-dd}, canopies grown to +{analysisYearOffset:0.#} years from now");
        sb.AppendLine($"Daylight sampled: {FormatHour(daylightWindow.StartHour)}-{FormatHour(daylightWindow.EndHour)} hourly " +
                      $"(this date's actual sunrise/sunset at the project's latitude, not a fixed clock window - " +
                      "samples below 10° sun altitude still don't count as usable direct sun)");
        // Uses the same three-way mode mapping as the stat strip, with the default arm covering
        // every other mode value.
        sb.AppendLine(shadowMapMode switch
        {
            ShadowMapMode.Instant => $"Shadow map shown: one instant, at {FormatHour(selectedHour)}",
            ShadowMapMode.FullDay => $"Shadow map shown: full day (every daylight hour's shadow overlaid)",
            _ => "Shadow map shown: none",
        });
        sb.AppendLine();

        // Like the banners, this list covers sun-hour shortfalls only. DLI-only deficits show up
        // just in the per-plant tag further down.
        var shaded = results.Where(r => r.IsUnderShaded).OrderBy(r => byId[r.InstanceId].Label).ToList();
        if (shaded.Count == 0)
        {
            sb.AppendLine("No plant is under-shaded (below its species' minimum) on this date at this analysis year.");
        }
        else
        {
            sb.AppendLine($"{shaded.Count} plant(s) under-shaded (received less sun than their species needs):");
            foreach (var r in shaded)
            {
                string label = byId[r.InstanceId].Label;
                var shadedBy = r.ShadedByInstanceIds.Select(id => byId[id].Label);
                sb.AppendLine($"  {label}: needs {r.RequiredSunHours:0.#}h, only received {r.ReceivedSunHours:0.#}h " +
                              $"- shaded by: {string.Join(", ", shadedBy)}");
            }
        }

        sb.AppendLine();
        sb.AppendLine("All plants (hours of sun vs. hours of shade, out of the sampled daylight window, plus Daily Light Integral):");
        // Each line adds the max-sun clause only when MaxSunHoursPerDay is positive. A zero value
        // is treated as "no upper limit" and left out.
        foreach (var r in results.OrderBy(r => byId[r.InstanceId].Label))
        {
            string label = byId[r.InstanceId].Label;
            // Same priority as the table's Status column: over-exposed first, then a sun-hour or
            // DLI deficit, otherwise no tag.
            string tag = r.IsOverExposed ? "  [OVER-EXPOSED]" : ((r.IsUnderShaded || r.IsLightDeficientByDli) ? "  [UNDER-SHADED]" : "");
            sb.AppendLine($"  {label}: {r.ReceivedSunHours:0.#}h sun / {r.ShadedHours:0.#}h shade " +
                          $"(of {r.TotalDaylightSamplesHours:0.#}h sampled) - needs {r.RequiredSunHours:0.#}h" +
                          (r.MaxSunHoursPerDay > 0 ? $", max {r.MaxSunHoursPerDay:0.#}h" : "") +
                          $" | DLI {r.ReceivedDliMolPerM2Day:0.#} of {r.RequiredDliMolPerM2Day:0.#} mol/m2/day" +
                          $" | {r.DappledHours:0.#}h dappled, PACL {r.PaclPercent:0}%" +
                          $" | {r.Verdict} - {r.VerdictReason}" +
                          tag);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Converts decimal hours to "HH:mm" by rounding to whole minutes first. For example, 13.5
    /// gives 810 minutes, shown as 13:30, and 6.999 gives 420 minutes, shown as 07:00.
    /// </summary>
    private static string FormatHour(double decimalHour)
    {
        int totalMinutes = (int)Math.Round(decimalHour * 60.0);
        // The modulo wraps 24.0 (1440 minutes) to 00:00 instead of showing 24:00.
        int h = (totalMinutes / 60) % 24;
        int m = totalMinutes % 60;
        return $"{h:00}:{m:00}";
    }

    /// <summary>
    /// Switches to the shadow heat-map view, when the model offers one.
    /// </summary>
    private void ShowHeatMapView()
    {
        // If the model or its ShowMapView delegate is null, nothing happens. Errors reported back
        // through the callback are posted to the status label on the UI thread.
        _model?.ShowMapView?.Invoke(ex => Dispatcher.Invoke(() => StatusLabel.Text = "Could not switch view: " + ex.Message));
    }

    private void ExportHtmlReport()
    {
        StatusLabel.Text = "Exporting report...";
        // Copies the fields into locals, so the lambda below captures plain values.
        var date = _date;
        double offset = _analysisYearOffset;
        var results = _results;
        var window = _daylightWindow;
        // The first lambda does the export. The second receives any failure and shows its message
        // in place of the progress text.
        WelroViaHost.Current.Run(() =>
        {
            string reportPath = ShadowAnalysisService.ExportHtmlReport(date, offset, results, window);
            try
            {
                // Opens the file with the shell's default handler. If that fails, the status still
                // reports the path, because the file was already written.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(reportPath) { UseShellExecute = true });
            }
            catch
            {
                // Non-fatal - the file is still written to disk.
            }
            // Dispatcher.Invoke moves the label update onto the window's UI thread, since the
            // callback may run elsewhere.
            Dispatcher.Invoke(() => StatusLabel.Text = "Report exported: " + reportPath);
        }, ex => Dispatcher.Invoke(() => StatusLabel.Text = "Export failed: " + ex.Message));
    }

    /// <summary>
    /// Exports the active view as an image through the model and opens the file.
    /// </summary>
    private void ExportHeatMapImage()
    {
        StatusLabel.Text = "Exporting the active view as an image...";
        // Without a model or delegate, this returns early and the progress text stays on screen.
        if (_model?.ExportViewImage == null) return;
        _model.ExportViewImage(imagePath =>
        {
            // A null path is the model's signal that no file was produced, so it is reported
            // rather than passed to the shell.
            if (imagePath == null)
            {
                Dispatcher.Invoke(() => StatusLabel.Text = "Image export failed - no file was produced.");
                return;
            }
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(imagePath) { UseShellExecute = true });
            }
            catch
            {
                // Non-fatal - the file is still written to disk.
            }
            Dispatcher.Invoke(() => StatusLabel.Text = "Heat-map image exported: " + imagePath);
        }, ex => Dispatcher.Invoke(() => StatusLabel.Text = "Export failed: " + ex.Message));
    }

    /// <summary>
    /// Exports the per-cell spatial heat-maps for the analysed plants and opens the PNG images.
    /// </summary>
    private void ExportSpatialHeatMaps()
    {
        StatusLabel.Text = "Rendering the real per-cell spatial light map...";
        double offset = _analysisYearOffset;
        var date = _date;
        var results = _results;
        WelroViaHost.Current.Run(() =>
        {
            // The result list can hold files other than PNGs; the status text names vector SVGs as
            // well. An empty list means there was nothing to map.
            var paths = ShadowAnalysisService.ExportSpatialHeatMaps(offset, date, results);
            if (paths.Count == 0)
            {
                Dispatcher.Invoke(() => StatusLabel.Text = "No tracked plant to map.");
                return;
            }
            foreach (string p in paths)
            {
                // Only PNG files are opened. The other exported files are just listed in the
                // status text.
                if (p.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(p) { UseShellExecute = true });
                    }
                    catch
                    {
                        // Non-fatal - the file is still written to disk.
                    }
                }
            }
            Dispatcher.Invoke(() => StatusLabel.Text = "Spatial heat-map(s) exported (PNG + vector SVG for printing): " + string.Join(", ", paths));
        }, ex => Dispatcher.Invoke(() => StatusLabel.Text = "Export failed: " + ex.Message));
    }

    /// <summary>
    /// Exports one top-view shadow map per season of the analysed date's year, at this
    /// analysis year, and opens the PNG images.
    /// </summary>
    private void ExportSeasonShadowMaps()
    {
        StatusLabel.Text = "Rendering the four season shadow maps (top view)...";
        double offset = _analysisYearOffset;
        // Only the year of the analysed date is passed on; the service picks the season dates
        // within that year.
        int year = _date.Year;
        WelroViaHost.Current.Run(() =>
        {
            var paths = ShadowAnalysisService.ExportSeasonShadowMaps(offset, year);
            if (paths.Count == 0)
            {
                Dispatcher.Invoke(() => StatusLabel.Text = "No tracked plant to map.");
                return;
            }
            // Same opening rule as the spatial export: only PNG files are opened, and a failed
            // open is ignored.
            foreach (string p in paths.Where(p => p.EndsWith(".png", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(p) { UseShellExecute = true });
                }
                catch
                {
                    // Non-fatal - the file is still written to disk.
                }
            }
            // paths[0] is safe here because the empty case returned above. The folder of the first
            // file is reported on the assumption that all the files share it.
            string folder = System.IO.Path.GetDirectoryName(paths[0]);
            Dispatcher.Invoke(() => StatusLabel.Text = $"4 season shadow maps exported (PNG + vector SVG for printing) to: {folder}");
        }, ex => Dispatcher.Invoke(() => StatusLabel.Text = "Export failed: " + ex.Message));
    }

    private void ClearHighlightAndRevertColors()
    {
        // Setting the flag before the call means a second Closing event, or a re-entrant one,
        // cannot invoke the model's Close twice.
        if (_highlightCleared) return;
        _highlightCleared = true;
        // Does nothing when there is no model or the model has no Close delegate.
        _model?.Close?.Invoke();
    }
}
