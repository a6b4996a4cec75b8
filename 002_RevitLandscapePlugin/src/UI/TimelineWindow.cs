/*
 * Keeps a year/month scrubber, the shared scene state and the host's plant geometry in step, and
 * manages plants that are past their typical lifespan. Every scrubber change first runs
 * RefreshAgesPreview, which writes the year and month into SceneState.Current and rebuilds the
 * summary, the age log and the lifespan notices. It then runs RequestGeometryUpdate, which passes
 * the same values to the host. Lifespan notices send instance ids to the host's remove or replant
 * calls and refresh again when they finish. Exports go through the host or the model, and their
 * callbacks report back into the status label through Dispatcher.Invoke. A value converter at the
 * end maps tolerance labels to colour brushes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Services;
using RevitLandscapePlugin.TestScene;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI
{
    /// <summary>
    /// Standalone, non-modal window for previewing plant growth across a year/month scrubber.
    /// It shows which plants are past their typical lifespan, lets them be kept, replanted or
    /// removed, and exports a report or a scene image.
    /// </summary>
    public sealed class TimelineWindow : Window
    {
        /// <summary>
        /// Handed to CzTimelineScrubber as its year limit; the scrubber's Year is what every method
        /// here reads as the analysis offset.
        /// </summary>
        private const double MaxYears = 40.0;
        /// <summary>
        /// The two combo labels pair with special tags: KeepAsIs carries a null Tag, which
        /// ApplyLifespanAction ignores, and RemoveDied carries RemoveSentinel.
        /// </summary>
        private const string KeepAsIs = "Keep as is";
        private const string RemoveDied = "Remove (considered dead)";
        private readonly CzTimelineScrubber _scrubber;
        private readonly StackPanel _lifespanPanel;
        private readonly Border _emptyState;
        private readonly TextBox _logBox;
        private readonly Button _showLogButton;
        /// <summary>
        /// The only record of the log toggle; ToggleLog derives both the box visibility and the
        /// button caption from it.
        /// </summary>
        private bool _logVisible;
        private readonly TextBlock _statusLabel;
        /// <summary>
        /// Optional; when it is null or has no ExportViewImage, the scene image button is never
        /// added and ExportSceneImage returns at once.
        /// </summary>
        private readonly ModelView? _model;

        public TimelineWindow(ModelView? model = null)
        {
            _model = model;
            Title = "Landscape Timeline";
            Width = 520;
            Height = 640;
            // Manual placement is required for the Left and Top values below to take effect.
            WindowStartupLocation = WindowStartupLocation.Manual;
            // No owner to center on — use a fixed screen position instead.
            Left = 100;
            Top = 100;
            ShowInTaskbar = false;
            SetResourceReference(StyleProperty, "CZ.Window");
            // This window is created once and then only shown/hidden — closing it hides it
            // instead of disposing it.
            Closing += (s, e) =>
            {
                // Cancelling the close keeps this same instance alive, with its scrubber state and
                // event handlers, so it can be shown again.
                e.Cancel = true;
                Hide();
            };

            var panel = new StackPanel { Margin = new Thickness(16) };

            // The Children[Count - 1] lookups below fetch the element just added, and the cast
            // relies on CzText.Body returning a TextBlock.
            panel.Children.Add(CzText.Body(
                "Drag the year to preview each plant's size (updates in place). The month previews seasonal dormancy " +
                "and is also what Check Nutrient Analysis uses for its own seasonal reduction.", true));
            ((TextBlock)panel.Children[panel.Children.Count - 1]).SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
            ((TextBlock)panel.Children[panel.Children.Count - 1]).Margin = new Thickness(0, 0, 0, 12);

            _scrubber = new CzTimelineScrubber(MaxYears);
            // Year and month changes run the same pair in the same order: first the window's own
            // preview and shared state, then the host geometry request.
            _scrubber.YearChanged += _ =>
            {
                RefreshAgesPreview();
                RequestGeometryUpdate();
            };
            _scrubber.MonthChanged += _ =>
            {
                RefreshAgesPreview();
                RequestGeometryUpdate();
            };
            panel.Children.Add(WithMargin(_scrubber.Visual, 0, 0, 0, 12));

            // Any click or key press in this window stops playback.
            PreviewMouseDown += (s, e) => _scrubber.StopPlaying();
            PreviewKeyDown += (s, e) => _scrubber.StopPlaying();

            _emptyState = CzEmptyState.Create(
                "No test scene yet",
                "Place plants from the Place tab (or convert existing ones) to preview their growth here.");
            _emptyState.Margin = new Thickness(0, 0, 0, 12);
            panel.Children.Add(_emptyState);

            _lifespanPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            panel.Children.Add(_lifespanPanel);

            // The per-plant age breakdown is hidden behind a "Show log" button so the scrubber
            // and action buttons stay compact by default; the Export buttons stay always visible.
            _showLogButton = CzButtons.Subtle("Show log");
            _showLogButton.HorizontalAlignment = HorizontalAlignment.Left;
            _showLogButton.Click += (s, e) => ToggleLog();
            panel.Children.Add(_showLogButton);

            _logBox = new TextBox
            {
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new FontFamily("Consolas"),
                AcceptsReturn = true,
                MinHeight = 120,
                Margin = new Thickness(0, 8, 0, 12),
                Visibility = Visibility.Collapsed
            };
            panel.Children.Add(_logBox);

            var bottomButtons = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            var exportButton = CzButtons.Secondary("Export Report (HTML)");
            exportButton.Margin = new Thickness(0, 0, 8, 8);
            exportButton.Click += (s, e) => ExportReport();
            var exportSceneImageButton = CzButtons.Secondary("Export Scene Image");
            exportSceneImageButton.Margin = new Thickness(0, 0, 0, 8);
            exportSceneImageButton.Click += (s, e) => ExportSceneImage();
            bottomButtons.Children.Add(exportButton);
            // The image button is always created but only added to the layout when the model
            // supplies an export delegate.
            if (_model?.ExportViewImage != null) bottomButtons.Children.Add(exportSceneImageButton);
            panel.Children.Add(bottomButtons);

            _statusLabel = CzText.Hint(string.Empty);
            panel.Children.Add(_statusLabel);

            // A growing number of notices (one info bar per past-lifespan instance) can
            // overflow a fixed-height window.
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            // At construction the window takes its starting year and month from the shared state;
            // the constructor itself calls only RefreshAgesPreview, not RequestGeometryUpdate.
            _scrubber.SetYearExternally(SceneState.Current.CurrentAnalysisYearOffset);
            _scrubber.SetMonthExternally(SceneState.Current.CurrentAnalysisMonth);
            RefreshAgesPreview();
        }

        /// <summary>
        /// Sets the margin only on FrameworkElements and leaves other elements unchanged; it
        /// returns the element so it can be added inline.
        /// </summary>
        private static UIElement WithMargin(UIElement element, double left, double top, double right, double bottom)
        {
            if (element is FrameworkElement fe) fe.Margin = new Thickness(left, top, right, bottom);
            return element;
        }

        /// <summary>Expands/collapses the per-plant age breakdown.</summary>
        private void ToggleLog()
        {
            _logVisible = !_logVisible;
            _logBox.Visibility = _logVisible ? Visibility.Visible : Visibility.Collapsed;
            _showLogButton.Content = _logVisible ? "Hide log" : "Show log";
        }

        public void SetOwnerToHostWindow()
        {
            // The null-conditional call means nothing happens when there is no current host.
            WelroViaHost.Current?.OwnWindow(this);
        }

        /// <summary>Re-reads state stored outside this window (e.g. the scene already had a
        /// non-zero year before this window was last opened).</summary>
        public void SyncToCurrentModel()
        {
            // Unlike the constructor, this path also requests a geometry update, so the model
            // follows the stored year and month as well as the panels.
            _scrubber.SetYearExternally(SceneState.Current.CurrentAnalysisYearOffset);
            _scrubber.SetMonthExternally(SceneState.Current.CurrentAnalysisMonth);
            RefreshAgesPreview();
            RequestGeometryUpdate();
        }

        private void RequestGeometryUpdate()
        {
            // Reads the scrubber rather than SceneState, although RefreshAgesPreview has normally
            // just copied these same values into SceneState.
            double yearOffset = _scrubber.Year;
            int month = _scrubber.Month;
            WelroViaHost.Current.SetAnalysisYear(yearOffset, month,
                failures =>
                {
                    // An empty failure list leaves the log untouched; otherwise the failure text
                    // replaces the age log already shown.
                    if (failures.Count > 0)
                    {
                        // Host callbacks go through Dispatcher.Invoke before they touch the log
                        // box, which belongs to the window's UI thread.
                        Dispatcher.Invoke(() => SetLog(
                            $"{failures.Count} instance(s) failed to resize (everything else updated normally):\n" + string.Join("\n", failures)));
                    }
                },
                ex => Dispatcher.Invoke(() => SetLog("Error resizing geometry: " + ex.Message)));
        }

        /// <summary>One-line ages summary plus the per-instance age log.</summary>
        private void RefreshAgesPreview()
        {
            double offset = _scrubber.Year;
            int month = _scrubber.Month;
            // Writing the scrubber values into the shared state makes this window the source of
            // the analysis year and month that other features read.
            SceneState.Current.CurrentAnalysisYearOffset = offset;
            SceneState.Current.CurrentAnalysisMonth = month;

            // An empty scene clears the notices, the scrubber detail and the log, and returns
            // before Min and Max, which throw on an empty sequence.
            if (SceneState.Current.Instances.Count == 0)
            {
                _emptyState.Visibility = Visibility.Visible;
                _lifespanPanel.Children.Clear();
                _scrubber.SetDetail(string.Empty);
                SetLog(string.Empty);
                return;
            }
            _emptyState.Visibility = Visibility.Collapsed;

            var instances = SceneState.Current.Instances;
            var ages = instances.Select(i => i.AgeAt(offset)).ToList();

            // Only whole years count toward the label. For example, an offset of 2.7 floors to 2,
            // so the shown year is the current calendar year plus 2.
            int currentYear = DateTime.Now.Year + (int)Math.Floor(offset);
            // The "0.#" format keeps at most one decimal place, so an age of 4.0 shows as "4" and
            // 4.26 shows as "4.3".
            _scrubber.SetDetail(ages.Count > 0
                ? $"{currentYear} · plants aged {ages.Min():0.#}–{ages.Max():0.#} y"
                : $"{currentYear}");

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Plant ages at this year:");
            foreach (var instance in instances)
                sb.AppendLine($"  {instance.Label}: {instance.AgeAt(offset):0.#} years old");
            SetLog(sb.ToString());
            // The notices are rebuilt on every refresh, so any combo choices not yet applied are
            // lost when the scrubber moves.
            RefreshLifespanPanel(offset);
        }

        private void SetLog(string text) => _logBox.Text = text;

        // ---- Past-lifespan management ---------

        private void RefreshLifespanPanel(double offset)
        {
            // The panel is cleared first, so old notices disappear even when nothing is past its
            // lifespan now.
            _lifespanPanel.Children.Clear();
            var pastLifespan = LifespanService.FindPastLifespan(offset);
            if (pastLifespan.Count == 0) return;

            // This sorted species list supplies the "Replace with" options shown in every notice.
            var library = SceneState.Current.Library.Species.Values
                                .OrderBy(s => s.CommonName).ToList();
            // Counts past-lifespan entries per species id. For example, three oaks and one birch
            // give oak 3 and birch 1, so only the oak notices get an apply-to-all checkbox.
            var totalBySpecies = pastLifespan
                .GroupBy(e => e.Species.Id)
                .ToDictionary(g => g.Key, g => g.Count());

            foreach (var entry in pastLifespan)
            {
                var actionCombo = new ComboBox { Width = 220, Margin = new Thickness(0, 0, 8, 0) };
                // Tag decides the action: null keeps the plant, a PlantSpeciesData replants it as
                // that species, and RemoveSentinel removes it. The same species comes first, and
                // every other library species follows.
                actionCombo.Items.Add(new ComboBoxItem { Content = KeepAsIs, Tag = null });
                actionCombo.Items.Add(new ComboBoxItem
                {
                    Content = $"Replace: same species ({entry.Species.CommonName}), fresh planting",
                    Tag = entry.Species
                });
                foreach (var s in library.Where(s => s.Id != entry.Species.Id))
                    actionCombo.Items.Add(new ComboBoxItem { Content = $"Replace with: {s.CommonName}, fresh planting", Tag = s });
                actionCombo.Items.Add(new ComboBoxItem { Content = RemoveDied, Tag = RemoveSentinel });
                // Defaulting to keep means that pressing Apply without choosing anything does
                // nothing.
                actionCombo.SelectedIndex = 0;

                int total = totalBySpecies[entry.Species.Id];
                CheckBox? applyToAllCheck = null;
                if (total > 1)
                {
                    applyToAllCheck = new CheckBox
                    {
                        // A TextBlock as Content lets the checkbox text wrap onto more lines
                        // instead of being clipped.
                        Content = new TextBlock
                        {
                            Text = $"Apply to all {total} {entry.Species.CommonName} instances past lifespan",
                            TextWrapping = TextWrapping.Wrap
                        },
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 8, 0)
                    };
                }

                var applyButton = CzButtons.Secondary("Apply");
                // The ids are copied into locals that the click handler closes over, so each Apply
                // button acts on its own entry.
                int capturedInstanceId = entry.Instance.Id;
                string capturedSpeciesId = entry.Species.Id;
                applyButton.Click += (s, e) =>
                {
                    // Apply-to-all uses the pastLifespan list captured when the panel was built
                    // and does not search again at click time. Ticking the box on any one of three
                    // oak notices sends all three oak ids.
                    var instanceIds = applyToAllCheck?.IsChecked == true
                        ? pastLifespan.Where(x => x.Species.Id == capturedSpeciesId)
                                      .Select(x => x.Instance.Id).ToList()
                        : new List<int> { capturedInstanceId };
                    // The selected item's Tag is passed through unchanged; ApplyLifespanAction
                    // decides what it means.
                    ApplyLifespanAction(instanceIds, ((ComboBoxItem)actionCombo.SelectedItem).Tag);
                };

                var actionRow = new StackPanel { Orientation = Orientation.Vertical };
                var comboRow = new StackPanel { Orientation = Orientation.Horizontal };
                comboRow.Children.Add(actionCombo);
                comboRow.Children.Add(applyButton);
                actionRow.Children.Add(comboRow);
                // The checkbox sits on its own line so a wide checkbox doesn't push the
                // combo and Apply button off-screen.
                if (applyToAllCheck != null)
                {
                    applyToAllCheck.Margin = new Thickness(0, 6, 0, 0);
                    actionRow.Children.Add(applyToAllCheck);
                }

                // The notice shows the entry's computed age next to the species' typical lifespan,
                // both rounded to one decimal place.
                var instanceNotice = CzInfoBar.Create(
                    CzInfoBarKind.Warn,
                    entry.Instance.Label + " past its typical lifespan",
                    $"planted, now {entry.AgeYears:0.#} y old — typical lifespan ~{entry.Species.LifespanYears:0.#} y.",
                    actionRow);
                instanceNotice.Margin = new Thickness(0, 0, 0, 8);
                _lifespanPanel.Children.Add(instanceNotice);
            }
        }

        private void ApplyLifespanAction(List<int> instanceIds, object? actionTag)
        {
            // "Keep as is" (null tag) or an empty id list makes no host call and leaves the panel
            // as it is.
            if (actionTag == null || instanceIds.Count == 0) return;

            // The current scrubber year is passed to ReplantPlants along with the chosen species.
            double offset = _scrubber.Year;

            // On success the whole preview is rebuilt on the UI thread, so replaced or removed
            // plants drop out of the notices.
            void Done() => Dispatcher.Invoke(RefreshAgesPreview);
            void Failed(Exception ex) => Dispatcher.Invoke(() => SetLog("Error applying lifespan action: " + ex.Message));

            // This is an identity check against the single sentinel object; any other non-null tag
            // is cast to PlantSpeciesData, which is what the replace entries carry.
            if (ReferenceEquals(actionTag, RemoveSentinel))
                WelroViaHost.Current.RemovePlants(instanceIds, Done, Failed);
            else
                WelroViaHost.Current.ReplantPlants(instanceIds, (PlantSpeciesData)actionTag, offset, Done, Failed);
        }

        /// <summary>Dropdown sentinel distinguishing a true "remove" choice from "Keep as
        /// is" (Tag null).</summary>
        private static readonly object RemoveSentinel = new object();

        // ---- Export --------------------------

        private void ExportReport()
        {
            // Year, month and a copied instance list are read on the UI thread before Run, so the
            // report work uses this snapshot.
            double offset = _scrubber.Year;
            int month = _scrubber.Month;
            var instances = SceneState.Current.Instances.ToList();
            // An empty scene skips the lifespan search and passes an empty list instead.
            var pastLifespan = SceneState.Current.Instances.Count == 0
                ? new List<PastLifespanEntry>()
                : LifespanService.FindPastLifespan(offset);

            _statusLabel.Text = "Exporting report...";
            // Run takes the work and an error callback, and both report into the status label
            // through the dispatcher.
            WelroViaHost.Current.Run(
                () =>
                {
                    string reportPath = TimelineAnalysisService.ExportHtmlReport(offset, month, instances, pastLifespan);
                    try
                    {
                        // UseShellExecute opens the file with its associated program. A failure
                        // here is swallowed, so the status still reports the exported path.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(reportPath) { UseShellExecute = true });
                    }
                    catch { /* opening is best-effort only */ }
                    Dispatcher.Invoke(() => _statusLabel.Text = "Report exported: " + reportPath);
                },
                ex => Dispatcher.Invoke(() => _statusLabel.Text = "Export failed: " + ex.Message));
        }

        /// <summary>Exports an image of the current scene view through
        /// ModelView.ExportViewImage and opens it.</summary>
        private void ExportSceneImage()
        {
            // This guard mirrors the constructor's check, which only adds the button when the
            // delegate exists.
            if (_model?.ExportViewImage == null) return;

            _statusLabel.Text = "Exporting a screenshot of the current scene...";
            _model.ExportViewImage(imagePath =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        // A null path is reported as a failure of its own, separate from the
                        // exception callback below.
                        if (imagePath == null)
                        {
                            _statusLabel.Text = "Image export failed - no file was produced.";
                            return;
                        }
                        try
                        {
                            System.Diagnostics.Process.Start(
                                new System.Diagnostics.ProcessStartInfo(imagePath) { UseShellExecute = true });
                        }
                        catch { /* opening is best-effort only */ }
                        _statusLabel.Text = "Scene image exported: " + imagePath;
                    });
                },
                ex => Dispatcher.Invoke(() => _statusLabel.Text = "Export failed: " + ex.Message));
        }
    }

    /// <summary>
    /// Maps a tolerance label (a trailing '*' is ignored) to its tolerance colour brush;
    /// anything unrecognized gets a transparent brush.
    /// </summary>
    internal sealed class ToleranceCellBrushConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// A single shared instance for bindings; the converter holds no state.
        /// </summary>
        public static readonly ToleranceCellBrushConverter Instance = new();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null or non-string values become empty, and TrimEnd removes every trailing asterisk,
            // so a starred label matches the same level as the bare label.
            string text = (value as string ?? string.Empty).TrimEnd('*');
            RevitLandscapePlugin.Core.Tolerance.ToleranceLevel? level = null;
            // Scans every enum value and compares it with its display label; if two levels shared
            // a label, the last one would win.
            foreach (RevitLandscapePlugin.Core.Tolerance.ToleranceLevel l in Enum.GetValues(typeof(RevitLandscapePlugin.Core.Tolerance.ToleranceLevel)))
                if (RevitLandscapePlugin.Core.Tolerance.ToleranceLevels.Label(l) == text) level = l;
            if (level == null) return Brushes.Transparent;
            return Brush(level.Value);
        }

        /// <summary>
        /// Parses the hex string from ToleranceAnalysisService.ColorHex into a new brush on each
        /// call; the cast relies on the result being a solid colour brush.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush Brush(RevitLandscapePlugin.Core.Tolerance.ToleranceLevel level)
            => (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter()
                .ConvertFromString(RevitLandscapePlugin.Services.ToleranceAnalysisService.ColorHex(level))!;

        /// <summary>
        /// The converter works one way only; converting back always throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }
}
