using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace RevitLandscapePlugin.UI.Controls;

/// <summary>
/// A growth timeline: years on a slider with Play/Stop, months as twelve toggles
/// beneath it. It reports changes through events and leaves it to the host to
/// animate whatever they drive.
/// </summary>
public sealed class CzTimelineScrubber
{
    /// <summary>
    /// Both arrays are indexed together and must stay twelve long in calendar order.
    /// </summary>
    private static readonly string[] MonthLetters =
        ["J", "F", "M", "A", "M", "J", "J", "A", "S", "O", "N", "D"];
    private static readonly string[] MonthNames =
        ["January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December"];

    private readonly Slider _yearSlider;
    private readonly TextBlock _yearStat;
    private readonly TextBlock _detailText;
    private readonly ToggleButton[] _monthButtons;
    private readonly Button _playButton;
    private readonly DispatcherTimer _playTimer;
    private bool _isPlaying;
    /// <summary>
    /// Marks slider changes made by the Play timer, so the change handler does not stop playback.
    /// </summary>
    private bool _isStepping;
    /// <summary>
    /// Set while the slider is synced from outside, so YearChanged stays silent.
    /// </summary>
    private bool _suppressEvents;

    public CzTimelineScrubber(double maxYears)
    {
        var root = new StackPanel();

        // Stat row: current year, a detail readout and the Play button.
        var statRow = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        statRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        statRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        statRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _yearStat = CzText.Stat("+0 y");
        Grid.SetColumn(_yearStat, 0);
        statRow.Children.Add(_yearStat);

        _detailText = CzText.Body(string.Empty, wrap: false);
        _detailText.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
        _detailText.Margin = new Thickness(8, 0, 0, 0);
        _detailText.VerticalAlignment = VerticalAlignment.Bottom;
        Grid.SetColumn(_detailText, 1);
        statRow.Children.Add(_detailText);

        _playButton = CzButtons.Subtle("▶ Play");
        _playButton.Click += (_, _) => TogglePlay();
        Grid.SetColumn(_playButton, 2);
        statRow.Children.Add(_playButton);

        root.Children.Add(statRow);

        // There is no snapping, so dragging gives fractional years.
        _yearSlider = new Slider { Minimum = 0, Maximum = maxYears, TickFrequency = 5, Margin = new Thickness(0, 0, 0, 4) };
        _yearSlider.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Slider");
        _yearSlider.ValueChanged += (_, _) =>
        {
            // The readout refreshes before the suppression check, so external syncs still update
            // it.
            UpdateYearStat();
            if (_suppressEvents)
            {
                return;
            }

            if (!_isStepping)
            {
                // A user drag stops playback; timer steps do not.
                StopPlaying();
            }

            YearChanged?.Invoke(_yearSlider.Value);
        };
        root.Children.Add(_yearSlider);

        // Month row: one toggle per month, one checked.
        var monthRow = new UniformGrid { Rows = 1, Columns = 12, Margin = new Thickness(0, 4, 0, 0) };
        _monthButtons = new ToggleButton[12];
        for (var i = 0; i < 12; i++)
        {
            // A for-loop variable is shared across iterations, so each handler needs its own copy.
            var index = i;
            var button = new ToggleButton
            {
                Content = MonthLetters[i],
                ToolTip = MonthNames[i],
                Height = 24,
                Margin = new Thickness(i == 0 ? 0 : 2, 0, 0, 0),
            };
            // A click has already toggled IsChecked, so clicking the checked month unchecks it.
            // SetMonthExternally then re-checks it, and MonthChanged fires even when the month is
            // unchanged.
            button.Click += (_, _) => SetMonthFromUser(index + 1);
            _monthButtons[i] = button;
            monthRow.Children.Add(button);
        }

        root.Children.Add(monthRow);

        _playTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.5) };
        _playTimer.Tick += (_, _) =>
        {
            // Playback stops at the end rather than wrapping to zero.
            if (_yearSlider.Value >= _yearSlider.Maximum)
            {
                StopPlaying();
                return;
            }

            _isStepping = true;
            // Caps the final step: with maximum 12.5, a tick from 12 lands on 12.5, and the next
            // tick stops.
            _yearSlider.Value = Math.Min(_yearSlider.Maximum, _yearSlider.Value + 1);
            _isStepping = false;
        };

        Visual = root;
        // Initial sync goes through the quiet setters, so no events fire during construction.
        SetYearExternally(0);
        SetMonthExternally(1);
    }

    /// <summary>The content to place in the panel card; the scrubber owns no border or heading.</summary>
    public UIElement Visual { get; }

    /// <summary>Fires when the year changes through the slider or Play, but not through <see cref="SetYearExternally"/>.</summary>
    public event Action<double>? YearChanged;

    /// <summary>Fires when the month changes from a month-toggle click; the current selection is also <see cref="Month"/>.</summary>
    public event Action<int>? MonthChanged;

    /// <summary>Current elapsed years.</summary>
    public double Year => _yearSlider.Value;

    /// <summary>Current 1-12 month selection.</summary>
    public int Month { get; private set; } = 1;

    /// <summary>Sync the slider without firing <see cref="YearChanged"/> (e.g. another control changed the time).</summary>
    public void SetYearExternally(double year)
    {
        _suppressEvents = true;
        _yearSlider.Value = year;
        _suppressEvents = false;
        // The slider raises no ValueChanged when the value is unchanged, so the readout is
        // refreshed explicitly.
        UpdateYearStat();
    }

    /// <summary>Sync the month toggles without firing <see cref="MonthChanged"/>.</summary>
    public void SetMonthExternally(int month)
    {
        Month = month;
        for (var i = 0; i < _monthButtons.Length; i++)
        {
            // A month outside 1–12 leaves every toggle unchecked, while Month still stores it.
            _monthButtons[i].IsChecked = i == month - 1;
        }
    }

    /// <summary>Set the readout shown beside the year stat.</summary>
    public void SetDetail(string text) => _detailText.Text = text;

    /// <summary>Stop the Play timer and reset its button label, if it is running.</summary>
    public void StopPlaying()
    {
        if (!_isPlaying)
        {
            return;
        }

        _isPlaying = false;
        _playTimer.Stop();
        _playButton.Content = "▶ Play";
    }

    private void SetMonthFromUser(int month)
    {
        StopPlaying();
        SetMonthExternally(month);
        MonthChanged?.Invoke(month);
    }

    private void TogglePlay()
    {
        // Play at the maximum starts the timer, and the first tick stops it again.
        _isPlaying = !_isPlaying;
        if (_isPlaying)
        {
            _playTimer.Start();
            _playButton.Content = "■ Stop";
        }
        else
        {
            _playTimer.Stop();
            _playButton.Content = "▶ Play";
        }
    }

    /// <summary>
    /// Uses the current culture, unlike the stepper; 2.5 shows "+2.5 y" and 3 shows "+3 y".
    /// </summary>
    private void UpdateYearStat() => _yearStat.Text = $"+{_yearSlider.Value:0.#} y";
}
