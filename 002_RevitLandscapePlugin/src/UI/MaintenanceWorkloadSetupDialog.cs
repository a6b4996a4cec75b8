/*
 * A modal dialog collects the crew's paid hours per day and an optional seasonal heat ban, then
 * exposes a workforce profile and a heat restriction for the caller to read once DialogResult is
 * true. The combo box offers None at index 0, Custom at index 1, and presets from index 2 on, each
 * preset kept in its item's Tag. Choosing a preset copies its values into the four text boxes.
 * Editing a box so it no longer matches the preset switches the selection to Custom. The _filling
 * flag stops the change handlers from reacting while code itself writes into the controls.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RevitLandscapePlugin.Core.Maintenance;
using RevitLandscapePlugin.TestScene;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI
{
    /// <summary>
    /// Asks the few site inputs the maintenance analysis needs that WelroVia does not know
    /// next to the model: the paid hours a crew day covers and any heat restriction. The
    /// restriction is optional: "None" runs the planner without one.
    /// </summary>
    public sealed class MaintenanceWorkloadSetupDialog : CzDialogWindow
    {
        private readonly TextBox _paidHoursBox;
        private readonly TextBox _fromBox;
        private readonly TextBox _toBox;
        private readonly TextBox _banFromBox;
        private readonly TextBox _banToBox;
        private readonly ComboBox _heatPresetCombo;
        private readonly StackPanel _heatPanel;
        private readonly TextBlock _heatSummary;
        private readonly TextBlock _statusText;
        /// <summary>
        /// True while code fills the boxes or changes the selection. The TextChanged handlers and
        /// OnPresetChanged test it so that programmatic writes are not treated as user edits.
        /// </summary>
        private bool _filling;

        public MaintenanceWorkforceProfile Workforce { get; private set; }
        public HeatRestriction HeatRestriction { get; private set; }

        public MaintenanceWorkloadSetupDialog()
            : base("Check maintenance analysis",
                "Set the crew's paid hours per day and whether heat restricts outdoor work on this site.",
                CzDialogSize.Small)
        {
            Grid paid = CzFormGrid.Create();
            _paidHoursBox = CzFormGrid.AddNumericRow(paid, "Paid hours per day", "h", "8", null);
            _paidHoursBox.TextChanged += delegate { UpdateSummary(); };
            AddBodySection(paid);

            _heatPresetCombo = new ComboBox();
            _heatPresetCombo.Items.Add(new ComboBoxItem { Content = "None" });
            _heatPresetCombo.Items.Add(new ComboBoxItem { Content = "Custom (type the period and hours)" });
            // The Tag is how SelectedPreset gets the preset back. The None and Custom items carry
            // no Tag.
            foreach (HeatRestriction sample in HeatRestriction.Presets)
                _heatPresetCombo.Items.Add(new ComboBoxItem { Content = "Example: " + sample.Describe(), Tag = sample });
            Grid heatChoice = CzFormGrid.Create();
            CzFormGrid.AddControlRow(heatChoice, "Heat restriction", _heatPresetCombo);
            AddBodySection(heatChoice);

            Grid heat = CzFormGrid.Create();
            _fromBox = CzFormGrid.AddTextRow(heat, "From (day/month)", "1/6", null);
            _toBox = CzFormGrid.AddTextRow(heat, "To (day/month)", "15/9", null);
            _banFromBox = CzFormGrid.AddTextRow(heat, "No outdoor work from", "12:00", null);
            _banToBox = CzFormGrid.AddTextRow(heat, "until", "15:00", null);
            foreach (TextBox box in new[] { _fromBox, _toBox, _banFromBox, _banToBox })
                box.TextChanged += delegate { if (!_filling) { SelectCustomIfEdited(); UpdateSummary(); } };
            _heatSummary = CzText.Hint(string.Empty, false);
            _heatSummary.TextWrapping = TextWrapping.Wrap;
            _heatPanel = new StackPanel();
            _heatPanel.Children.Add(heat);
            _heatPanel.Children.Add(_heatSummary);
            _heatPanel.Children.Add(CzText.Hint(
                "The examples are only starting points: check the current rule for the site. "
                + "A restricted day keeps the hours between 05:00 and 19:00 outside the ban, at most the paid day, minus 1.5 h when the ban splits the day in two shifts.", false));
            AddBodySection(_heatPanel);

            _statusText = CzText.Hint(string.Empty, true);
            _statusText.Visibility = Visibility.Collapsed;
            AddBodySection(_statusText);

            // The scene's stored restriction is matched to a preset by its Describe text. If no
            // preset matches, Custom (item 1) is selected and Fill loads the stored values.
            HeatRestriction current = SceneState.Current.HeatRestriction;
            _filling = true;
            if (current == null)
            {
                _heatPresetCombo.SelectedIndex = 0;
            }
            else
            {
                _heatPresetCombo.SelectedItem = _heatPresetCombo.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(i => i.Tag is HeatRestriction r && r.Describe() == current.Describe())
                    ?? _heatPresetCombo.Items[1];
            }
            _filling = false;
            if (current != null) Fill(current);
            _heatPresetCombo.SelectionChanged += delegate { OnPresetChanged(); };
            // SelectionChanged is subscribed only after the initial selection, so this call sets
            // the panel's visibility and the summary once by hand. For a matched preset it also
            // refills the boxes from that preset.
            OnPresetChanged();

            Button cancel = CzButtons.Secondary("Cancel");
            cancel.IsCancel = true;
            Button run = CzButtons.Primary("Run");
            run.IsDefault = true;
            run.Click += delegate
            {
                // Parsing uses the invariant culture, so "7.5" is accepted and "7,5" is rejected.
                // Valid values lie in (0, 16].
                if (!double.TryParse(_paidHoursBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double paidHours)
                    || paidHours <= 0 || paidHours > 16)
                { ShowStatus("Paid hours per day must be a positive number (up to 16)."); return; }
                // None leaves the restriction null. For Custom or a preset, a failed Read shows
                // its error and keeps the dialog open.
                HeatRestriction = null;
                if (_heatPresetCombo.SelectedIndex > 0)
                {
                    HeatRestriction = Read(out string error);
                    if (HeatRestriction == null) { ShowStatus(error); return; }
                }
                Workforce = MaintenanceWorkforceProfile.WithHeatRestriction(paidHours, HeatRestriction);
                DialogResult = true;
            };
            SetFooterButtons(cancel, run);
        }

        private HeatRestriction SelectedPreset => (_heatPresetCombo.SelectedItem as ComboBoxItem)?.Tag as HeatRestriction;

        private void OnPresetChanged()
        {
            if (_filling) return;
            // The period and ban boxes are visible for Custom and for presets, and hidden for
            // None.
            _heatPanel.Visibility = _heatPresetCombo.SelectedIndex > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (SelectedPreset != null) Fill(SelectedPreset);
            UpdateSummary();
        }

        private void SelectCustomIfEdited()
        {
            // Read copies the preset's Name only when all six parsed values equal the preset's. A
            // Name match therefore means the boxes still reproduce the preset, and an unparsable
            // box also falls through to Custom.
            if (SelectedPreset == null) return;
            HeatRestriction edited = Read(out _);
            if (edited != null && edited.Name == SelectedPreset.Name) return;
            // _filling is set so that OnPresetChanged does not run and refill the boxes from the
            // old preset, which would overwrite the user's edit.
            _filling = true;
            _heatPresetCombo.SelectedIndex = 1;
            _filling = false;
        }

        private void Fill(HeatRestriction r)
        {
            _filling = true;
            // Dates are written unpadded as day/month, for example 1/6, a form DayMonth reads
            // back.
            _fromBox.Text = r.StartDay + "/" + r.StartMonth;
            _toBox.Text = r.EndDay + "/" + r.EndMonth;
            _banFromBox.Text = Clock(r.BanStartHour);
            _banToBox.Text = Clock(r.BanEndHour);
            _filling = false;
        }

        private void UpdateSummary()
        {
            // The early return covers None and any call made before _heatSummary exists.
            if (_heatSummary == null || _heatPresetCombo.SelectedIndex <= 0) return;
            HeatRestriction r = Read(out string error);
            if (r == null) { _heatSummary.Text = error; return; }
            // If the paid-hours box does not parse, the summary assumes 8 h, so a preview still
            // appears while that box is being edited.
            if (!double.TryParse(_paidHoursBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double paid) || paid <= 0) paid = 8;
            _heatSummary.Text = r.Describe() + $": {r.RestrictedHours(paid):0.#} outdoor hours on a restricted day instead of {paid:0.#}.";
        }

        private HeatRestriction Read(out string error)
        {
            error = null;
            if (!DayMonth(_fromBox.Text, out int fromDay, out int fromMonth) || !DayMonth(_toBox.Text, out int toDay, out int toMonth))
            { error = "Type the dates as day/month, e.g. 15/6."; return null; }
            // The ban's end must come after its start, so "22:00 until 02:00" is rejected. The
            // dates are not checked for order.
            if (!Hour(_banFromBox.Text, out double from) || !Hour(_banToBox.Text, out double to) || to <= from)
            { error = "Type the banned hours as hh:mm, the end after the start (e.g. 12:00 until 15:00)."; return null; }
            var read = new HeatRestriction { StartDay = fromDay, StartMonth = fromMonth, EndDay = toDay, EndMonth = toMonth, BanStartHour = from, BanEndHour = to };
            HeatRestriction preset = SelectedPreset;
            // Hours are compared as doubles. For example, "12:30" parses to 12.5 and matches a
            // preset whose BanStartHour is 12.5.
            if (preset != null && preset.StartDay == fromDay && preset.StartMonth == fromMonth
                && preset.EndDay == toDay && preset.EndMonth == toMonth
                && preset.BanStartHour == from && preset.BanEndHour == to) read.Name = preset.Name;
            return read;
        }

        private static bool DayMonth(string text, out int day, out int month)
        {
            day = month = 0;
            // "15/6", "15.6" and "15-6" all parse. The day is checked only against 1..31, whatever
            // the month, so 31/2 is accepted.
            string[] parts = (text ?? string.Empty).Split('/', '.', '-');
            return parts.Length == 2 && int.TryParse(parts[0].Trim(), out day) && int.TryParse(parts[1].Trim(), out month)
                && month >= 1 && month <= 12 && day >= 1 && day <= 31;
        }

        private static bool Hour(string text, out double hour)
        {
            hour = 0;
            // "12:30", "12h30" and "12" are accepted. An empty minutes part, as in "12:" or "12h",
            // counts as 0.
            string[] parts = (text ?? string.Empty).Split(':', 'h');
            if (parts.Length == 0 || !int.TryParse(parts[0].Trim(), out int hh)) return false;
            int mm = 0;
            if (parts.Length > 1 && parts[1].Trim().Length > 0 && !int.TryParse(parts[1].Trim(), out mm)) return false;
            hour = hh + mm / 60.0;
            // Negative hours parse but fail the hh >= 0 check. "24:00" passes, while "24:30" fails
            // because hour exceeds 24.
            return hh >= 0 && mm >= 0 && mm < 60 && hour <= 24;
        }

        /// <summary>
        /// Formats fractional hours as hh:mm, for example 12.5 becomes "12:30" and 9.25 becomes
        /// "09:15". Minutes are rounded from the fraction.
        /// </summary>
        private static string Clock(double h) => $"{(int)h:00}:{(int)Math.Round((h - (int)h) * 60):00}";

        /// <summary>
        /// Only the Run handler calls this, to report input that stops the dialog from closing.
        /// </summary>
        private void ShowStatus(string text) { _statusText.Text = text; _statusText.Visibility = Visibility.Visible; }
    }
}
