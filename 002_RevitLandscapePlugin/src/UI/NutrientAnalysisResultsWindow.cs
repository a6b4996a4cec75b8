/*
 * Builds a read-only window that shows the per-plant nitrogen demand, the phosphorus, potassium
 * and iron ratings, and how each nitrogen figure was reached. The constructor does all of the
 * work: it fills the verdict, a stat strip, advisory bars, a map selector with its legend, the
 * results table, a text log and the action buttons from one NutrientAnalysisReport. Plant labels
 * come from the current scene's instances, matched by InstanceId. Model colouring, view switching
 * and image export go through optional callbacks on the ModelView, and a control is hidden when
 * its callback is absent. HTML and spatial exports run on the host, and their results reach the
 * status label through the Dispatcher.
 */
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using RevitLandscapePlugin.Core.Nutrient;
using RevitLandscapePlugin.TestScene;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI;

/// <summary>Read-only results window for the nutrient / fertilizer analysis: per-plant net nitrogen
/// demand, the needed elements (nitrogen, phosphorus, potassium), and the gross-N, soil-credit and
/// irrigation-water-credit breakdown behind each figure.</summary>
public sealed class NutrientAnalysisResultsWindow : CzResultsSheet
{
    /// <summary>
    /// Kept so the HTML export can run after construction, outside the constructor's local
    /// variables.
    /// </summary>
    private readonly NutrientAnalysisReport _report;
    /// <summary>
    /// Optional model bridge. When it is null, or one of its callbacks is null, the matching map
    /// bar or button is collapsed and the invoke is skipped.
    /// </summary>
    private readonly ModelView? _model;
    private readonly TextBlock _statusLabel;
    private readonly ComboBox _mapCombo;
    /// <summary>
    /// Null means the nitrogen heat map. Otherwise it holds the selected mineral tag ("phosphorus",
    /// "potassium" or "iron"), which is passed unchanged to the Highlight callback.
    /// </summary>
    private string? _currentMap;
    /// <summary>
    /// Top end of the heat legend. It is the largest net nitrogen figure in g/wk, or 0 when there
    /// are no results.
    /// </summary>
    private double _highestNet;
    /// <summary>
    /// Guard so the model's Close callback runs at most once, even if closing is triggered more
    /// than once.
    /// </summary>
    private bool _highlightCleared;
    /// <summary>
    /// Holds whichever legend matches the current map. UpdateLegend replaces its Content each time.
    /// </summary>
    private readonly ContentControl _legendHost = new();

    public NutrientAnalysisResultsWindow(NutrientAnalysisReport report, ModelView? model = null) : base("Nutrient analysis results", 200, 220, CzDialogSize.Medium)
    {
        _report = report;
        _model = model;
        var plants = report.Results;
        // Stop colouring the model and clear the legend when the window closes along any path.
        Closing += (_, __) => ClearHighlightAndRevertColors();
        // The dictionary from instance Id to instance is used to turn each result's InstanceId
        // into a display label. The table, the stat strip and the log all look labels up this way.
        var byId = SceneState.Current.Instances.ToDictionary(i => i.Id);
        // Sorting by net demand, highest first, gives the table order, and its first entry is the
        // top plant.
        var ordered = plants.OrderByDescending(r => r.NetNitrogenGramsPerWeek).ToList();
        var total = plants.Sum(r => r.NetNitrogenGramsPerWeek);
        var top = ordered.FirstOrDefault();
        var soilApplied = plants.Any(r => r.SoilCreditGramsPerWeek > 0);
        var waterApplied = plants.Any(r => r.WaterCreditGramsPerWeek > 0);
        // A plant counts as short when any of its three mineral ratings is Deficient. This count
        // sets both the verdict kind and the verdict detail.
        var deficient = plants.Count(IsShort);

        // The yearly figure is the weekly grams total converted to kilograms and multiplied by 52.
        // For example, 250 g/wk gives 0.25 kg × 52 = 13 kg a year. The detail line checks for
        // deficient plants first, then whether a soil credit was applied, and otherwise asks for a
        // soil test.
        SetVerdict(new CzVerdictInfo(
            deficient > 0 ? CzVerdictKind.Warn : CzVerdictKind.Ok,
            $"Your plants need {total / 1000.0 * 52:#,##0.#} kg of nitrogen a year ({total:#,##0} g this week)",
            deficient > 0
                ? $"{deficient} plants are likely short of phosphorus, potassium or iron - see their columns."
                : soilApplied ? "The soil test is already taken into account." : "Enter a soil test for a closer estimate."));

        var cropFields = RevitLandscapePlugin.Services.CropAnalysisService.Fields();
        // The Crops tab and its chip are added only when the crop service reports at least one
        // field.
        if (cropFields.Count > 0)
        {
            AddTab("Crops", UI.CropTabs.Nutrients(cropFields), cropFields.Count);
            AddChip($"Crops: {cropFields.Sum(f => f.NApplyKg):#,##0} kg of nitrogen to apply", "nutrients");
        }
        var body = Body;

        // With no results, top is null, so the second stat shows "0" under the generic caption
        // "highest plant" instead of a label.
        body.Children.Add(WithMargin(CzStatStrip.Create(
            new CzStat(total.ToString("0.##"), "total net N", "g/wk"),
            new CzStat(top != null ? top.NetNitrogenGramsPerWeek.ToString("0.##") : "0", top != null ? byId[top.InstanceId].Label : "highest plant", "g/wk"),
            new CzStat(soilApplied ? "Yes" : "No", "soil credit applied"),
            new CzStat(waterApplied ? "Yes" : "No", "water credit applied"),
            new CzStat(plants.Count(IsShort).ToString(), "plants likely short of P, K or iron")), 0, 0, 0, 12));

        if (report.SiteAdvisories.Count > 0)
        {
            var note = CzInfoBar.Create(CzInfoBarKind.Warn, "Site advisory", string.Join(" ", report.SiteAdvisories));
            note.Margin = new Thickness(0, 0, 0, 12);
            body.Children.Add(note);
        }
        // This bar appears when no plant has a soil credit above zero, which is the same test used
        // for the "soil credit applied" stat.
        if (!soilApplied)
        {
            var note = CzInfoBar.Create(CzInfoBarKind.Warn, "No soil credit applied", "enter a soil test in Site Soil & Water Profile for a more accurate demand estimate.");
            note.Margin = new Thickness(0, 0, 0, 12);
            body.Children.Add(note);
        }

        // Explain once when neither phosphorus nor potassium has been rated for any plant.
        if (!plants.Any(r => r.Phosphorus != null && r.Phosphorus.Status != MineralStatus.Unknown)
            && !plants.Any(r => r.Potassium != null && r.Potassium.Status != MineralStatus.Unknown))
        {
            var note = CzInfoBar.Create(CzInfoBarKind.Info, "No phosphorus or potassium rating",
                "enter the soil phosphorus and potassium test in Site Soil & Water Profile, and rate the species' P and K needs in the Plant Library, to see those columns.");
            note.Margin = new Thickness(0, 0, 0, 12);
            body.Children.Add(note);
        }

        // This must be set before the first UpdateLegend call below, because the heat legend's
        // upper label is read from it.
        _highestNet = top?.NetNitrogenGramsPerWeek ?? 0;

        // Map selector - drives the model colouring and the legend.
        var mapBar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        mapBar.Children.Add(CzText.Label("Map shown in the model:"));
        _mapCombo = new ComboBox { MinWidth = 260, Margin = new Thickness(8, 0, 0, 0) };
        // The nitrogen item uses an empty Tag, which OnMapChanged turns into a null _currentMap.
        _mapCombo.Items.Add(new ComboBoxItem { Content = "Nitrogen to apply (heat map)", Tag = string.Empty });
        _mapCombo.Items.Add(new ComboBoxItem { Content = "Phosphorus (status)", Tag = "phosphorus" });
        _mapCombo.Items.Add(new ComboBoxItem { Content = "Potassium (status)", Tag = "potassium" });
        _mapCombo.Items.Add(new ComboBoxItem { Content = "Iron (status)", Tag = "iron" });
        // The index is set before the SelectionChanged handler is attached, so OnMapChanged does
        // not fire during construction, while _statusLabel is still unassigned.
        _mapCombo.SelectedIndex = 0;
        _mapCombo.SelectionChanged += (_, __) => OnMapChanged();
        mapBar.Children.Add(_mapCombo);
        // The selector is shown only when the model can recolour itself.
        mapBar.Visibility = _model?.Highlight != null ? Visibility.Visible : Visibility.Collapsed;
        body.Children.Add(mapBar);
        _legendHost.Margin = new Thickness(0, 0, 0, 12);
        body.Children.Add(_legendHost);
        UpdateLegend();

        // Each row holds preformatted strings. A credit of zero or less shows as "0.00", and any
        // other value uses "0.##", so a credit of 1.5 shows as "1.5".
        var rows = ordered.Select(result => new
        {
            Plant = byId[result.InstanceId].Label,
            NetGPerWeek = result.NetNitrogenGramsPerWeek.ToString("0.##"),
            GrossGPerWeek = result.GrossNitrogenGramsPerWeek.ToString("0.##"),
            SoilCredit = result.SoilCreditGramsPerWeek > 0 ? result.SoilCreditGramsPerWeek.ToString("0.##") : "0.00",
            WaterCredit = result.WaterCreditGramsPerWeek > 0 ? result.WaterCreditGramsPerWeek.ToString("0.##") : "0.00",
            Phosphorus = StatusText(result.Phosphorus),
            Potassium = StatusText(result.Potassium),
            Iron = StatusText(result.Iron)
        }).ToList();

        var grid = CzResultsTable.Create();
        grid.MaxHeight = 240;
        grid.ItemsSource = rows;
        grid.Columns.Add(new DataGridTextColumn { Header = "Plant", Binding = new Binding("Plant") });
        grid.Columns.Add(CzResultsTable.TextColumn("Net N (g/wk)", "NetGPerWeek", numeric: true));
        grid.Columns.Add(CzResultsTable.TextColumn("Gross N (g/wk)", "GrossGPerWeek", numeric: true));
        grid.Columns.Add(CzResultsTable.TextColumn("Soil credit (g/wk)", "SoilCredit", numeric: true));
        grid.Columns.Add(CzResultsTable.TextColumn("Water credit (g/wk)", "WaterCredit", numeric: true));
        // Phosphorus / potassium / iron are qualitative ratings, shown to the right of
        // the quantitative nitrogen columns.
        grid.Columns.Add(new DataGridTextColumn { Header = "Phosphorus", Binding = new Binding("Phosphorus") });
        grid.Columns.Add(new DataGridTextColumn { Header = "Potassium", Binding = new Binding("Potassium") });
        grid.Columns.Add(new DataGridTextColumn { Header = "Iron", Binding = new Binding("Iron") });
        body.Children.Add(grid);

        // The log gets the longer text report, which includes each flagged mineral's reason. The
        // table does not show that reason.
        SetLog(BuildReport(report));

        // The status label comes after the table. Every asynchronous action writes its progress or
        // error into it.
        _statusLabel = CzText.Hint(string.Empty);
        _statusLabel.Margin = new Thickness(0, 8, 0, 0);
        body.Children.Add(_statusLabel);

        var buttons = new WrapPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        var heatMapButton = CzButtons.Secondary("Show heat-map view");
        heatMapButton.Margin = new Thickness(0, 0, 8, 8);
        heatMapButton.Click += (_, __) => ShowHeatMapView();
        // Buttons that depend on a model callback are collapsed when that callback is missing. The
        // HTML and spatial exports do not depend on the model, so they are always visible.
        heatMapButton.Visibility = _model?.ShowMapView != null ? Visibility.Visible : Visibility.Collapsed;
        var exportButton = CzButtons.Secondary("Export report (HTML)");
        exportButton.Margin = new Thickness(0, 0, 8, 8);
        exportButton.Click += (_, __) => ExportHtmlReport();
        var exportImageButton = CzButtons.Secondary("Export heat-map image");
        exportImageButton.Margin = new Thickness(0, 0, 8, 8);
        exportImageButton.Click += (_, __) => ExportHeatMapImage();
        exportImageButton.Visibility = _model?.ExportViewImage != null ? Visibility.Visible : Visibility.Collapsed;
        var exportSpatialButton = CzButtons.Secondary("Export spatial heat-map (real per-cell map)");
        exportSpatialButton.Margin = new Thickness(0, 0, 8, 8);
        exportSpatialButton.Click += (_, __) => ExportSpatialHeatMaps();
        var closeButton = CzButtons.Primary("Close");
        closeButton.Margin = new Thickness(0, 0, 0, 8);
        closeButton.Click += (_, __) => Close();
        buttons.Children.Add(heatMapButton);
        buttons.Children.Add(exportButton);
        buttons.Children.Add(exportImageButton);
        buttons.Children.Add(exportSpatialButton);
        buttons.Children.Add(closeButton);
        AddButtonRow(buttons.Children.OfType<System.Windows.UIElement>().ToArray());
    }

    // Classification only (the instance's need level against the site's soil/water) - never a quantity.
    private static bool IsShort(NutrientNeedResult r) => r.Phosphorus?.Status == MineralStatus.Deficient || r.Potassium?.Status == MineralStatus.Deficient || r.Iron?.Status == MineralStatus.Deficient;

    /// <summary>
    /// A missing assessment is shown with the Unknown label.
    /// </summary>
    private static string StatusText(MineralAssessment? assessment) => MineralStatusAnalyzer.Label(assessment?.Status ?? MineralStatus.Unknown);

    private void UpdateLegend()
    {
        // The heat map uses a continuous scale from 0 to _highestNet. Each mineral map uses the
        // same four-swatch status key, whichever mineral is selected.
        if (_currentMap == null)
        {
            _legendHost.Content = CzHeatLegend.Create(MapPalette.HeatScale, "0 g/wk", $"{_highestNet:0.#} g/wk");
            return;
        }
        var row = new WrapPanel();
        // Each status is mapped to a level by NutrientAnalysisService.LevelOf. That level is drawn
        // with the same brush the table cells use, so the swatches match the cell colours.
        foreach (var status in new[] { MineralStatus.Optimal, MineralStatus.Excess, MineralStatus.Deficient, MineralStatus.Unknown })
        {
            var item = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 0) };
            item.Children.Add(new Border
            {
                Width = 14, Height = 14, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 5, 0),
                Background = ToleranceCellBrushConverter.Brush(NutrientAnalysisService.LevelOf(status))
            });
            item.Children.Add(CzText.Hint(MineralStatusAnalyzer.Label(status)));
            row.Children.Add(item);
        }
        row.Children.Add(CzText.Hint("Screening only: the species' need level against the site's soil test and water. Not a fertilizer rate."));
        _legendHost.Content = row;
    }

    private void OnMapChanged()
    {
        var tag = (_mapCombo.SelectedItem as ComboBoxItem)?.Tag as string;
        // A null or empty tag selects the nitrogen heat map. The legend is rebuilt before the
        // model is asked to recolour.
        _currentMap = string.IsNullOrEmpty(tag) ? null : tag;
        UpdateLegend();
        // The error callback may run off the UI thread, so the status text is set through the
        // Dispatcher.
        _model?.Highlight?.Invoke(_currentMap, ex => Dispatcher.Invoke(() => _statusLabel.Text = "Could not update the map: " + ex.Message));
    }

    private static UIElement WithMargin(UIElement element, double l, double t, double r, double b)
    {
        // Elements that are not FrameworkElements have no Margin, so they are returned unchanged.
        if (element is FrameworkElement fe) fe.Margin = new Thickness(l, t, r, b);
        return element;
    }

    public void SetOwnerToHostWindow()
    {
        // This does nothing when no host is current.
        RevitLandscapePlugin.Services.WelroViaHost.Current?.OwnWindow(this);
    }

    private static string BuildReport(NutrientAnalysisReport report)
    {
        var byId = SceneState.Current.Instances.ToDictionary(i => i.Id);
        var sb = new System.Text.StringBuilder();
        // The header states the analysis year offset and month taken from the scene state at the
        // time the report is built.
        sb.AppendLine($"Analysis year: +{SceneState.Current.CurrentAnalysisYearOffset:0.#} years from now, month {SceneState.Current.CurrentAnalysisMonth} (both set in Landscape Timeline)");
        sb.AppendLine("Real ANSI A300 category rate x canopy area x seasonal factor, netted against the site's soil test and irrigation water nitrate credit (Setup > Site Soil & Water) where entered.");
        if (report.SiteAdvisories.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Advisories:");
            foreach (var a in report.SiteAdvisories) sb.AppendLine($"  - {a}");
        }
        sb.AppendLine();
        sb.AppendLine("Phosphorus, potassium and iron (screening: the species' need level against the site's soil test and water; no quantities):");
        // This keeps only plants where at least one of the three minerals is Deficient or Excess.
        // They are sorted by label, ignoring case, so the list order does not depend on the report
        // order.
        var atRisk = report.Results
            .Where(r => new[] { r.Phosphorus, r.Potassium, r.Iron }.Any(a => a?.Status == MineralStatus.Deficient || a?.Status == MineralStatus.Excess))
            .OrderBy(r => byId[r.InstanceId].Label, System.StringComparer.OrdinalIgnoreCase).ToList();
        if (atRisk.Count == 0) sb.AppendLine("  No plant is flagged.");
        foreach (var result in atRisk)
        {
            // For a flagged plant, each out-of-range mineral gets its own line with its reason.
            // Optimal, Unknown and null ratings are skipped.
            foreach (var assessment in new[] { result.Phosphorus, result.Potassium, result.Iron })
            {
                if (assessment != null && (assessment.Status == MineralStatus.Deficient || assessment.Status == MineralStatus.Excess))
                    sb.AppendLine($"  {byId[result.InstanceId].Label} - {assessment.Nutrient}: {MineralStatusAnalyzer.Label(assessment.Status)}. {assessment.Reason}");
            }
        }
        sb.AppendLine();
        sb.AppendLine("Per-plant net fertilizer nitrogen demand, highest first:");
        foreach (var result in report.Results.OrderByDescending(r => r.NetNitrogenGramsPerWeek))
        {
            // Applied credits are printed with a leading minus sign to show they are subtracted
            // from gross demand. For example, a gross of 10, a soil credit of 3 and a water credit
            // of 1 read as "-3" and "-1".
            var soil = result.SoilCreditGramsPerWeek > 0 ? $"-{result.SoilCreditGramsPerWeek:0.##}" : "0.00";
            var water = result.WaterCreditGramsPerWeek > 0 ? $"-{result.WaterCreditGramsPerWeek:0.##}" : "0.00";
            sb.AppendLine($"  {byId[result.InstanceId].Label}: {result.NetNitrogenGramsPerWeek:0.##} g/week (gross {result.GrossNitrogenGramsPerWeek:0.##}, soil credit {soil}, water credit {water})");
        }
        return sb.ToString();
    }

    /// <summary>
    /// The view switch is requested only when the model offers a ShowMapView callback, and errors
    /// are reported in the status label.
    /// </summary>
    private void ShowHeatMapView() => _model?.ShowMapView?.Invoke(ex => Dispatcher.Invoke(() => _statusLabel.Text = "Could not switch view: " + ex.Message));

    private void ExportHtmlReport()
    {
        _statusLabel.Text = "Exporting report...";
        var report = _report;
        // Revit API must be called from the Revit API thread - route via the queued host.
        RevitLandscapePlugin.Services.WelroViaHost.Current.Run(() =>
        {
            var reportPath = NutrientAnalysisService.ExportHtmlReport(report);
            // If the file cannot be opened in its default application, the error is ignored, and
            // the status still reports the exported path.
            try { Process.Start(new ProcessStartInfo(reportPath) { UseShellExecute = true }); } catch { }
            Dispatcher.Invoke(() => _statusLabel.Text = "Report exported: " + reportPath);
        }, ex => Dispatcher.Invoke(() => _statusLabel.Text = "Export failed: " + ex.Message));
    }

    private void ExportHeatMapImage()
    {
        _statusLabel.Text = "Exporting the active view as an image...";
        if (_model?.ExportViewImage == null) return;
        _model.ExportViewImage(imagePath =>
        {
            // A null path means the model produced no image file, and this is reported separately
            // from an exception.
            if (imagePath == null) { Dispatcher.Invoke(() => _statusLabel.Text = "Image export failed - no file was produced."); return; }
            try { Process.Start(new ProcessStartInfo(imagePath) { UseShellExecute = true }); } catch { }
            Dispatcher.Invoke(() => _statusLabel.Text = "Heat-map image exported: " + imagePath);
        }, ex => Dispatcher.Invoke(() => _statusLabel.Text = "Export failed: " + ex.Message));
    }

    // Renders the per-cell nutrient maps through the host and opens the PNG files for a preview.
    private void ExportSpatialHeatMaps()
    {
        _statusLabel.Text = "Rendering the real per-cell spatial nitrogen map...";
        WelroViaHost.Current.Run(() =>
        {
            var paths = NutrientAnalysisService.ExportSpatialHeatMaps();
            // An empty path list is reported as "no tracked field" instead of as a successful
            // export.
            if (paths.Count == 0)
                Dispatcher.Invoke(() => _statusLabel.Text = "No tracked field to map - this needs at least one Place Grass/Area Fill or Convert Grass Floor instance.");
            else
            {
                // Open the PNGs for an immediate preview; the SVGs are the print/report-grade vectors.
                foreach (var p in paths) if (p.EndsWith(".png", System.StringComparison.OrdinalIgnoreCase)) { try { Process.Start(new ProcessStartInfo(p) { UseShellExecute = true }); } catch { } }
                Dispatcher.Invoke(() => _statusLabel.Text = "Spatial heat-map(s) exported (PNG + vector SVG for printing): " + string.Join(", ", paths));
            }
        }, ex => Dispatcher.Invoke(() => _statusLabel.Text = "Export failed: " + ex.Message));
    }

    private void ClearHighlightAndRevertColors()
    {
        // Setting the flag before calling Close means a second closing pass returns at once.
        if (_highlightCleared) return;
        _highlightCleared = true;
        _model?.Close?.Invoke();
    }

}
