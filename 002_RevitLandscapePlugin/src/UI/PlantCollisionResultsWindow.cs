/*
 * Builds the results sheet for the pairwise plant collision analysis. It keeps only pairs that
 * collide at the selected year or later within the horizon, and turns them into preformatted
 * string rows for a table. It also fills in a verdict, a stat strip and the report log. The action
 * buttons call the optional model callbacks or the host bridge, and each reports its outcome in a
 * shared status label through the Dispatcher. Closing the window calls the model's Close callback
 * once, unless "Keep highlighting" is ticked when the close happens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RevitLandscapePlugin.Core.Collision;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.TestScene;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI
{
    /// <summary>
    /// Results renderer for the pairwise plant collision analysis.
    /// </summary>
    public sealed class PlantCollisionResultsWindow : CzResultsSheet
    {
        /// <summary>
        /// Year offset the analysis ran for; HTML export passes it on again.
        /// </summary>
        private readonly double _analysisYearOffset;
        /// <summary>
        /// Full, unfiltered result list, passed unchanged to the HTML export.
        /// </summary>
        private readonly List<CollisionPairResult> _results;
        /// <summary>
        /// Optional bundle of view callbacks; when it or one of its members is null, the matching
        /// button or toggle is collapsed.
        /// </summary>
        private readonly ModelView? _model;
        private readonly TextBlock _statusLabel;
        /// <summary>
        /// Set once the revert has run, so a repeated Closing event does nothing.
        /// </summary>
        private bool _highlightCleared;
        /// <summary>
        /// Read by the Closing handler; written by the toggle and by the Close button just before
        /// it closes.
        /// </summary>
        private bool _skipClearOnClose;

        /// <summary>
        /// Builds the whole UI here, so the model's callbacks must already be set when it is
        /// constructed; later changes to the model do not change button visibility.
        /// </summary>
        public PlantCollisionResultsWindow(
            string reportText,
            double analysisYearOffset,
            List<CollisionPairResult> results,
            ModelView? model = null)
            : base("Plant collision results", 200, 220, CzDialogSize.Medium)
        {
            _analysisYearOffset = analysisYearOffset;
            _results = results;
            _model = model;

            // Closing the window clears the per-instance colouring that the
            // runner left behind, so the scene is no longer "stuck" in the
            // highlighted state once the user dismisses the report. Skipped
            // when the user ticks the "Keep highlighting" checkbox.
            Closing += (s, e) => ClearHighlightAndRevertColors();

        // Per-pair conflict breakdown. Show pairs that conflict at the selected year as
        // primary content, and any pair that will conflict at any time within the analysis
        // horizon as a secondary indication ("In Y years").
        var instanceById = SceneState.Current.Instances.ToDictionary(i => i.Id);
            // Results whose ids are missing from SceneState.Current.Instances make the dictionary
            // indexer throw, and ToDictionary throws on duplicate ids. Sorting puts pairs
            // colliding now first, because true sorts above false when descending. Within each
            // group, pairs are ordered by their first collision offset: future pairs at 3.5 and
            // 1.2 years list as 1.2, then 3.5.
            var rows = results
                .Where(r => r.CollidesAtSelectedYear || r.CollidesWithinHorizon)
                .OrderByDescending(r => r.CollidesAtSelectedYear)
                .ThenBy(r => r.FirstCollisionYearOffsetFromNow)
                .Select(r => new Row
                {
                    PlantA = instanceById[r.InstanceAId].Label,
                    PlantB = instanceById[r.InstanceBId].Label,
                    ConflictType = r.Type == CollisionType.Root ? "Root" : "Foliage",
                    Distance = r.DistanceMeters.ToString("0.##"),
                    // Root overlap % is reported only for ROOT conflicts.
                    Overlap = r.Type == CollisionType.Root ? r.OverlapPercent.ToString("0.#") : "-",
                    Rating = r.Type == CollisionType.Root ? RootOverlap.Label(r.Rating) : "-",
                    Status = r.CollidesAtSelectedYear
                        ? "Colliding now"
                        : $"In {r.FirstCollisionYearOffsetFromNow:0.#} y"
                })
                .ToList();

            // Counted over the filtered rows, so these totals include pairs that only collide
            // later in the horizon, not just current ones.
            int root = rows.Count(r => r.ConflictType == "Root");
            int foliage = rows.Count(r => r.ConflictType == "Foliage");

            // Counts every plant in the scene, not only plants that appear in a conflict.
            int plantCount = SceneState.Current.Instances.Count;
            AddYearChip(analysisYearOffset);

            // The two counts are disjoint and together equal rows.Count, because the row filter is
            // "now OR within horizon".
            int nowConflicts = results.Count(r => r.CollidesAtSelectedYear);
            int willConflict = results.Count(r => !r.CollidesAtSelectedYear && r.CollidesWithinHorizon);

            // Verdict for the pairwise analysis: "no crowding" when nothing touches in the horizon.
            var pairVerdict = nowConflicts > 0
                ? new CzVerdictInfo(CzVerdictKind.Warn,
                    $"{nowConflicts} pair{(nowConflicts == 1 ? " of plants touches" : "s of plants touch")} each other now",
                    (willConflict > 0 ? $"{willConflict} more will as they grow. " : string.Empty)
                    + "Crowns or roots overlap: space them out, prune, or accept it for a hedge.")
                : willConflict > 0
                    ? new CzVerdictInfo(CzVerdictKind.Warn,
                        $"{willConflict} pair{(willConflict == 1 ? "" : "s")} of plants will touch as they grow",
                        "Nothing overlaps yet; the table says when each pair meets.")
                    : new CzVerdictInfo(CzVerdictKind.Ok,
                        "No plants crowd each other",
                        "Crowns and roots stay apart within the analysis horizon.");
            // Plural wording: 1 gives "1 pair of plants touches each other now", 3 gives "3 pairs
            // of plants touch each other now"; the future-only branch works the same way.
            SetVerdict(pairVerdict);

            // Stat strip + table.
            var body = Body;
            // Bottom margin of 12 separates the stat strip from the legend or info bar below it.
            body.Children.Add(WithMargin(CzStatStrip.Create(
                new CzStat(plantCount.ToString(), "plants"),
                new CzStat(root.ToString(), "root collisions"),
                new CzStat(foliage.ToString(), "foliage collisions"),
                new CzStat($"+{analysisYearOffset:0.#}", "year", "y")), 0, 0, 0, 12));

            // With no rows, an info bar replaces the legend and table entirely.
            if (rows.Count == 0)
            {
                body.Children.Add(CzInfoBar.Create(CzInfoBarKind.Ok,
                    "No conflicts",
                    "no root or foliage collisions at this year within the analysis horizon."));
            }
            else
            {
                var legend = new StackPanel { Orientation = Orientation.Horizontal };
                legend.Margin = new Thickness(0, 0, 0, 8);
                legend.Children.Add(CzBadgeFactory.Create("Root", CzBadgeKind.Soil));
                var foliageBadge = CzBadgeFactory.Create("Foliage", CzBadgeKind.Warn);
                foliageBadge.Margin = new Thickness(6, 0, 0, 0);
                legend.Children.Add(foliageBadge);
                body.Children.Add(legend);

                var grid = CzResultsTable.Create();
                // Caps the table height so long result lists scroll inside the grid instead of
                // growing the sheet.
                grid.MaxHeight = 260;
                grid.ItemsSource = rows;
                // Bindings use nameof on Row properties, so renaming a property keeps the column
                // bound; the grid can only show what Row exposes.
                grid.Columns.Add(new DataGridTextColumn { Header = "Plant", Binding = new System.Windows.Data.Binding(nameof(Row.PlantA)) });
                grid.Columns.Add(new DataGridTextColumn { Header = "Overlapping with", Binding = new System.Windows.Data.Binding(nameof(Row.PlantB)) });
                grid.Columns.Add(new DataGridTextColumn { Header = "Conflict type", Binding = new System.Windows.Data.Binding(nameof(Row.ConflictType)) });
                grid.Columns.Add(new DataGridTextColumn { Header = "Distance (m)", Binding = new System.Windows.Data.Binding(nameof(Row.Distance)) });
                grid.Columns.Add(new DataGridTextColumn { Header = "Root overlap (%)", Binding = new System.Windows.Data.Binding(nameof(Row.Overlap)) });
                grid.Columns.Add(new DataGridTextColumn { Header = "Rating", Binding = new System.Windows.Data.Binding(nameof(Row.Rating)) });
                grid.Columns.Add(new DataGridTextColumn { Header = "Status", Binding = new System.Windows.Data.Binding(nameof(Row.Status)) });
                body.Children.Add(grid);
            }

            SetLog(reportText);

            // Starts empty; the heat-map, export and image actions overwrite it with progress or
            // error text.
            _statusLabel = CzText.Hint(string.Empty, isError: false);
            _statusLabel.Margin = new Thickness(0, 8, 0, 0);
            body.Children.Add(_statusLabel);

            // Action row
            var actions = new WrapPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            var heatMapBtn = CzButtons.Secondary("Show heat-map view");
            heatMapBtn.Margin = new Thickness(0, 0, 8, 8);
            heatMapBtn.Click += (s, e) => ShowHeatMapView();
            // Hidden unless a model with a ShowMapView callback was supplied.
            heatMapBtn.Visibility = _model?.ShowMapView != null ? Visibility.Visible : Visibility.Collapsed;

            var exportHtmlBtn = CzButtons.Secondary("Export report (HTML)");
            exportHtmlBtn.Margin = new Thickness(0, 0, 8, 8);
            exportHtmlBtn.Click += (s, e) => ExportHtmlReport();

            var exportImageBtn = CzButtons.Secondary("Export heat-map image");
            exportImageBtn.Margin = new Thickness(0, 0, 8, 8);
            exportImageBtn.Click += (s, e) => ExportHeatMapImage();
            // Hidden unless the model provides ExportViewImage.
            exportImageBtn.Visibility = _model?.ExportViewImage != null ? Visibility.Visible : Visibility.Collapsed;

            // Operator-controlled leave-on toggle: when ticked, closing the window
            // keeps the highlighting in the model.
            var keepHighlightToggle = new System.Windows.Controls.CheckBox
            {
                Content = "Keep highlighting",
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 8)
            };
            // Keeps the flag in sync whenever the box is clicked.
            keepHighlightToggle.Click += (s, e) => _skipClearOnClose = keepHighlightToggle.IsChecked == true;
            // Hidden without a Close callback, since there would be no highlight revert to skip.
            keepHighlightToggle.Visibility = _model?.Close != null ? Visibility.Visible : Visibility.Collapsed;

            var close = CzButtons.Primary("Close");
            close.Margin = new Thickness(0, 0, 0, 8);
            // Sets the flag before Close(), because Close raises Closing, which reads the flag.
            close.Click += (s, e) => { _skipClearOnClose = keepHighlightToggle.IsChecked == true; Close(); };

            actions.Children.Add(heatMapBtn);
            actions.Children.Add(exportHtmlBtn);
            actions.Children.Add(exportImageBtn);
            actions.Children.Add(keepHighlightToggle);
            actions.Children.Add(close);
            // Passes every child, including collapsed ones; their Visibility is what hides them.
            AddButtonRow(actions.Children.OfType<UIElement>().ToArray());
        }

        private static UIElement WithMargin(UIElement element, double l, double t, double r, double b)
        {
            // Only FrameworkElement has a Margin; any other element comes back unchanged.
            if (element is FrameworkElement fe) fe.Margin = new Thickness(l, t, r, b);
            return element;
        }

        /// <summary>
        /// Rebinds the window's owner to the host application window through
        /// the shared host bridge.
        /// </summary>
        public void SetOwnerToHostWindow()
        {
            // Does nothing when no host bridge is current.
            WelroViaHost.Current?.OwnWindow(this);
        }

        private void ShowHeatMapView()
        {
            // The error text is set through Dispatcher.Invoke so the label is updated on the
            // window's thread.
            _model?.ShowMapView?.Invoke(ex =>
            {
                Dispatcher.Invoke(() => _statusLabel.Text = "Could not switch view: " + ex.Message);
            });
        }

        private void ExportHtmlReport()
        {
            _statusLabel.Text = "Exporting report...";
            // Locals are captured by the work lambda handed to the host bridge.
            var offset = _analysisYearOffset;
            var results = _results;
            // The first delegate does the export and opens the file; the second receives any
            // exception and reports it.
            WelroViaHost.Current.Run(
                () =>
                {
                    var reportPath = RevitLandscapePlugin.Services.PlantCollisionService.ExportHtmlReport(offset, results);
                    try
                    {
                        // Opens the report with the shell's default handler; an open failure is
                        // ignored, so the status still reports the path.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(reportPath) { UseShellExecute = true });
                    }
                    catch
                    {
                    }

                    Dispatcher.Invoke(() => _statusLabel.Text = "Report exported: " + reportPath);
                },
                ex => Dispatcher.Invoke(() => _statusLabel.Text = "Export failed: " + ex.Message));
        }

        private void ExportHeatMapImage()
        {
            _statusLabel.Text = "Exporting the active view as an image...";
            // Returns without calling anything when there is no image callback; the button is
            // hidden in that case.
            if (_model?.ExportViewImage == null)
            {
                return;
            }

            _model.ExportViewImage(
                imagePath =>
                {
                    // A null path from the callback means no file was produced.
                    if (imagePath == null)
                    {
                        Dispatcher.Invoke(() => _statusLabel.Text = "Image export failed - no file was produced.");
                        return;
                    }

                    try
                    {
                        // As with the HTML report, a failure to open the image is ignored and the
                        // path is still shown.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(imagePath) { UseShellExecute = true });
                    }
                    catch
                    {
                    }

                    Dispatcher.Invoke(() => _statusLabel.Text = "Heat-map image exported: " + imagePath);
                },
                ex => Dispatcher.Invoke(() => _statusLabel.Text = "Export failed: " + ex.Message));
        }

        // Revert the highlighted plants back to their original colours the first
        // time the window is closed, but only when the operator has not switched
        // the leave-on checkbox. The revert runs through the model's Close callback.
        private void ClearHighlightAndRevertColors()
        {
            // Runs the revert at most once, and never when the operator chose to keep
            // highlighting.
            if (_highlightCleared || _skipClearOnClose)
            {
                return;
            }
            // The flag is set before the callback runs, so a second Closing event cannot trigger
            // another revert.
            _highlightCleared = true;
            _model?.Close?.Invoke();
        }

        /// <summary>
        /// Display-only row; every value is formatted as a string when built, with "-" where a
        /// column does not apply to foliage conflicts.
        /// </summary>
        private sealed class Row
        {
            public string PlantA { get; set; }
            public string PlantB { get; set; }
            public string ConflictType { get; set; }
            public string Distance { get; set; }
            public string Overlap { get; set; }
            public string Rating { get; set; }
            public string Status { get; set; }
        }
    }
}
