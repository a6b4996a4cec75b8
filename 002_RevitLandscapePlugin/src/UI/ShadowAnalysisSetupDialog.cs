/*
 * Builds a modal setup form that collects the inputs for the shadow check: a date, whether to
 * enable native shadows, a shadow-map mode and, for the instant mode, an hour of day. The
 * constructor adds each body section and the footer buttons in display order. The Run handler
 * validates the hour and copies the control states into the public properties. Callers should read
 * those properties only after the dialog returns true. TryParseHour turns the hour text into a
 * fractional hour for that handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RevitLandscapePlugin.UI.Controls;
using RevitLandscapePlugin.TestScene;

namespace RevitLandscapePlugin.UI;

/// <summary>
/// Pre-flight dialog for the Check shadow analysis command. Shows the analysis
/// year set in the Landscape Timeline panel, asks for the analysis date
/// (defaulting to today), offers an optional "Also enable native shadows for
/// this date" convenience and lets the user choose the shadow-map mode.
/// </summary>
public sealed class ShadowAnalysisSetupDialog : CzDialogWindow
{
    private readonly DatePicker _datePicker;
    private readonly CheckBox _enableNativeShadowsCheckBox;
    private readonly RadioButton _noneRadio;
    private readonly RadioButton _instantRadio;
    private readonly RadioButton _fullDayRadio;
    private readonly TextBox _hourBox;
    /// <summary>
    /// Hint line for hour errors; it stays collapsed until a Run click fails to parse the hour.
    /// </summary>
    private readonly TextBlock _hourStatusText;

    /// <summary>
    /// These four results keep their defaults until Run succeeds, so they hold user choices only
    /// when DialogResult is true.
    /// </summary>
    public DateTime SelectedDate { get; private set; }
    public bool EnableNativeShadows { get; private set; }
    public ShadowMapMode ShadowMapMode { get; private set; }
    /// <summary>
    /// Set to 12 when the mode is not Instant, because the hour box is then ignored.
    /// </summary>
    public double SelectedHour { get; private set; }

    public ShadowAnalysisSetupDialog()
        : base(
            "Check shadow analysis",
            "Checks whether any plant receives fewer direct-sun hours than its species needs, because a neighboring plant's canopy shadows it, on the date below.",
            CzDialogSize.Small)
    {
        // The offset is read once here, so scrubbing the timeline while the dialog is open does
        // not update it; "0.#" shows 2.5 as "+2.5 y" and 3 as "+3 y".
        FrameworkElement yearInfo = CzInfoBar.Create(
            CzInfoBarKind.Info,
            $"Analysis year: +{SceneState.Current.CurrentAnalysisYearOffset:0.#} y",
            "set in Landscape Timeline - open it and scrub the year to change this before running.");
        AddBodySection(yearInfo);

        Grid formGrid = CzFormGrid.Create();
        _datePicker = new DatePicker { SelectedDate = DateTime.Today };
        CzFormGrid.AddControlRow(formGrid, "Date", _datePicker);
        AddBodySection(formGrid);

        _enableNativeShadowsCheckBox = new CheckBox
        {
            Content = "Also enable Revit's native sun-path shadows in the active view, synced to this date",
            IsChecked = true,
        };
        AddBodySection(_enableNativeShadowsCheckBox);

        var radioPanel = new StackPanel();
        // All three radios share one GroupName, so WPF lets only one of them be checked at a time.
        _noneRadio = new RadioButton { Content = "None", GroupName = "ShadowMap", Margin = new Thickness(0, 2, 0, 2) };
        radioPanel.Children.Add(_noneRadio);
        var instantRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        _instantRadio = new RadioButton
        {
            Content = "One instant, at hour (24h)",
            GroupName = "ShadowMap",
            VerticalAlignment = VerticalAlignment.Center,
        };
        instantRow.Children.Add(_instantRadio);
        // Free text rather than a numeric control, so the value is validated only when Run is
        // clicked.
        _hourBox = new TextBox { Text = "12:00", Width = 70, Margin = new Thickness(8, 0, 0, 0) };
        _hourBox.SetResourceReference(FrameworkElement.StyleProperty, "CZ.TextBox.Numeric");
        _hourBox.TextAlignment = TextAlignment.Left;
        instantRow.Children.Add(_hourBox);
        radioPanel.Children.Add(instantRow);
        // Full day is preselected, so it is the mode used if the user changes nothing.
        _fullDayRadio = new RadioButton
        {
            Content = "Full day (every daylight hour's shadow overlaid at once)",
            GroupName = "ShadowMap",
            IsChecked = true,
            Margin = new Thickness(0, 2, 0, 2),
        };
        radioPanel.Children.Add(_fullDayRadio);
        AddBodySection(CzGroup.Create("Shadow map", radioPanel));

        _hourStatusText = CzText.Hint(string.Empty);
        _hourStatusText.Visibility = Visibility.Collapsed;
        AddBodySection(_hourStatusText);

        Button cancel = CzButtons.Secondary("Cancel");
        // In WPF, IsCancel lets Escape close the dialog without setting any of the result
        // properties.
        cancel.IsCancel = true;
        Button run = CzButtons.Primary("Run");
        run.IsDefault = true;
        run.Click += (_, _) =>
        {
            // This default survives when Instant is not selected, because the && short-circuits
            // and TryParseHour never runs.
            double hour = 12;
            // A bad hour returns early, leaving the dialog open with the hint shown so the user
            // can correct it.
            if (_instantRadio.IsChecked == true && !TryParseHour(_hourBox.Text, out hour))
            {
                _hourStatusText.Text = "Hour must be in HH:MM (24-hour) format, e.g. 06:30 or 18:00.";
                _hourStatusText.Visibility = Visibility.Visible;
                return;
            }
            // A cleared date picker yields null, which falls back to today.
            SelectedDate = _datePicker.SelectedDate ?? DateTime.Today;
            EnableNativeShadows = _enableNativeShadowsCheckBox.IsChecked == true;
            // Any state other than None or Instant maps to FullDay.
            ShadowMapMode = _noneRadio.IsChecked == true ? ShadowMapMode.None
                : _instantRadio.IsChecked == true ? ShadowMapMode.Instant
                : ShadowMapMode.FullDay;
            SelectedHour = hour;
            // Setting DialogResult on a window shown with ShowDialog closes it and makes
            // ShowDialog return true.
            DialogResult = true;
        };
        SetFooterButtons(cancel, run);
    }

    /// <summary>Parses "H:MM" or "HH:MM" 24-hour text into a fractional hour, using InvariantCulture.</summary>
    private static bool TryParseHour(string? text, out double hour)
    {
        hour = 0;
        // Exactly one colon is required, so "12", "12:00:00" and empty or null text all fail.
        string[] parts = (text ?? string.Empty).Split(':');
        if (parts.Length != 2) return false;
        if (!int.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int h)) return false;
        if (!int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int m)) return false;
        // The range check rejects values such as "24:00" and "12:60".
        if (h < 0 || h > 23 || m < 0 || m > 59) return false;
        // Minutes become a fraction of an hour; for example, "06:30" gives 6 + 30/60 = 6.5 and
        // "18:45" gives 18.75.
        hour = h + m / 60.0;
        return true;
    }
}
