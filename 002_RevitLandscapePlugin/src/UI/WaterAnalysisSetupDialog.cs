/*
 * Modal dialog that gathers a preview week and an irrigation efficiency before a water analysis
 * runs. The constructor builds the whole body. It shows an info bar with the year offset read from
 * SceneState.Current, a week slider with a live "N of 52" label, and a two-item irrigation picker.
 * The chosen values are copied into the public properties only when Run is clicked, so callers
 * should read them after the dialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RevitLandscapePlugin.TestScene;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI
{
    public sealed class WaterAnalysisSetupDialog : CzDialogWindow
    {
        private readonly Slider _weekSlider;
        private readonly TextBlock _weekStat;
        private readonly ComboBox _irrigationCombo;

        /// <summary>
        /// Both properties stay at their default 0 unless Run was clicked, because Cancel never
        /// assigns them.
        /// </summary>
        public int SelectedWeekIndex { get; private set; }
        public double IrrigationEfficiency { get; private set; }

        public WaterAnalysisSetupDialog()
            : base(
                "Check water analysis",
                "Maps each plant's weekly water need (ET0 x plant coefficient x effective root area) netted against rainfall, using a real regional climate schedule.",
                CzDialogSize.Small)
        {
            var yearOffset = SceneState.Current.CurrentAnalysisYearOffset;
            var yearInfo = CzInfoBar.Create(
                CzInfoBarKind.Info,
                $"Analysis year: +{yearOffset:0.#} y",
                "set in Landscape Timeline - open it and scrub the year to change this before running.");
            AddBodySection(yearInfo);

            var weekPanel = new StackPanel();

            var weekHeader = new Grid();
            weekHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            weekHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // This is the section title on the left; the numeric week shown on the right is the
            // separate weekValue block.
            _weekStat = CzText.Section("Preview week");
            Grid.SetColumn(_weekStat, 0);
            weekHeader.Children.Add(_weekStat);

            var weekValue = CzText.Stat(string.Empty);
            weekValue.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(weekValue, 1);
            weekHeader.Children.Add(weekValue);

            weekPanel.Children.Add(weekHeader);

            _weekSlider = new Slider
            {
                Minimum = 1,
                Maximum = 52,
                Value = CurrentIsoWeek(),
                TickFrequency = 4,
                Margin = new Thickness(0, 8, 0, 0),
            };
            _weekSlider.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Slider");
            _weekSlider.ValueChanged += (s, e) => UpdateWeekLabel(weekValue);
            weekPanel.Children.Add(_weekSlider);

            // The ValueChanged handler is attached after the initial Value is set, so this call
            // fills the label for the starting week.
            UpdateWeekLabel(weekValue);

            AddBodySection(CzGroup.Create("Preview week (export always computes all 52 weeks)", weekPanel));

            var grid = CzFormGrid.Create();

            _irrigationCombo = new ComboBox();
            _irrigationCombo.Items.Add("Spray / overhead (75% efficient)");
            _irrigationCombo.Items.Add("Drip (81% efficient)");
            _irrigationCombo.SelectedIndex = 0;
            CzFormGrid.AddControlRow(grid, "Irrigation method", _irrigationCombo);

            AddBodySection(CzGroup.Create("MWELO standard efficiencies", grid));

            var cancel = CzButtons.Secondary("Cancel");
            cancel.IsCancel = true;

            var run = CzButtons.Primary("Run");
            run.IsDefault = true;
            run.Click += (s, e) =>
            {
                SelectedWeekIndex = (int)Math.Round(_weekSlider.Value);
                // Index 1 (Drip) maps to 0.81 and any other index maps to 0.75, so these values
                // must stay in the same order as the items added above.
                IrrigationEfficiency = _irrigationCombo.SelectedIndex == 1 ? 0.81 : 0.75;
                DialogResult = true;
            };

            SetFooterButtons(cancel, run);
        }

        private void UpdateWeekLabel(TextBlock weekValue)
        {
            // The slider value is a double, so it is rounded; for example 12.6 shows as week 13.
            int week = (int)Math.Round(_weekSlider.Value);
            weekValue.Text = $"{week} of 52";
        }

        private static int CurrentIsoWeek()
        {
            // Counts 7-day blocks from January 1 rather than ISO weeks: days 1 to 7 give week 1,
            // and day 365 gives 364/7+1 = 53, which the return clamps to 52.
            var week = (DateTime.Now.DayOfYear - 1) / 7 + 1;

            return week < 1 ? 1 : Math.Min(52, week);
        }
    }
}
