/*
 * A WPF bar that picks a year offset from 0 to MaxYear and a month, can animate the year forward,
 * and draws a small harvest chart above the slider. The slider is the one holder of the year: its
 * ValueChanged handler refreshes the labels and bars, then raises Changed unless _quiet is set by
 * Set. Month buttons go through SetMonth and raise Changed themselves. A DispatcherTimer steps the
 * slider one year per tick while playing, and TogglePlay starts or stops it. SetHarvest stores the
 * data that DrawBars reads on every year change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Shell;

/// <summary>
/// The time machine: move the year, play the growth, pick the month.
///
/// The slider runs from now to thirty years on. The bars above it show what the orchard
/// typically gives each year, and the years the playhead has reached are highlighted.
/// </summary>
public sealed class YearBar : Grid
{
    /// <summary>
    /// The slider maximum, the timer's stop point and the chart all use this value, so the chart
    /// has MaxYear + 1 columns: 31 for years 0 to 30.
    /// </summary>
    public const int MaxYear = 30;

    private readonly TextBlock _offset = ShellUi.Text("+0 y", 30, FontWeights.SemiBold, "CZ.Brush.Ink");
    private readonly TextBlock _calendar = ShellUi.Text(DateTime.Today.Year.ToString(CultureInfo.InvariantCulture), 15, color: "CZ.Brush.InkMuted");
    /// <summary>
    /// Snapping to ticks of 1 keeps dragged values whole numbers, so the labels and the highlighted
    /// bars always fall on a full year.
    /// </summary>
    private readonly Slider _slider = new()
    {
        Minimum = 0, Maximum = MaxYear,
        TickFrequency = 1, IsSnapToTickEnabled = true,
        SmallChange = 1, LargeChange = 5
    };
    /// <summary>
    /// The height of 22 matches the 22 pixels DrawBars scales the tallest bar to.
    /// </summary>
    private readonly UniformGrid _bars = new() { Rows = 1, Height = 22, VerticalAlignment = VerticalAlignment.Bottom };
    private readonly TextBlock _chartTitle = ShellUi.Text("Typical harvest, t", 12, color: "CZ.Brush.InkMuted");

    private readonly UniformGrid _months = new() { Columns = 6, Rows = 2 };
    private readonly List<ToggleButton> _monthButtons = [];

    private readonly Button _play;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Empty until SetHarvest is called; while empty, DrawBars draws no bars.
    /// </summary>
    private double[] _harvest = [];
    /// <summary>
    /// True only around the slider write in Set, so that write updates the display without raising
    /// Changed.
    /// </summary>
    private bool _quiet;

    /// <summary>
    /// Passed along in every Changed call, whether a slider move or a month click raised it.
    /// </summary>
    private int _month = DateTime.Today.Month;

    public YearBar()
    {
        MinHeight = 92;

        var grid = new Grid { Margin = new Thickness(18, 10, 18, 10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var yearBox = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        yearBox.Children.Add(ShellUi.Text("ANALYSIS YEAR", 11, FontWeights.SemiBold, "CZ.Brush.InkMuted"));

        // The offset is the large figure; the calendar year sits beside it, smaller.
        var yearBoxRow = new StackPanel { Orientation = Orientation.Horizontal };
        yearBoxRow.Children.Add(_offset);
        _calendar.VerticalAlignment = VerticalAlignment.Bottom;
        _calendar.Margin = new Thickness(6, 0, 0, 5);
        yearBoxRow.Children.Add(_calendar);
        // DownOnly: the Viewbox shrinks the pair only when the column is too narrow for it,
        // and never enlarges it.
        var clippedYearBox = new Viewbox { Child = yearBoxRow, StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left };
        yearBox.Children.Add(clippedYearBox);
        grid.Children.Add(yearBox);

        var play = new Button { Width = 44, Height = 44, Margin = new Thickness(8, 0, 16, 0), ToolTip = "Play: the plants grow year by year" };
        play.Content = CzIcons.Create("play", 18);
        _play = play;
        _play.SetResourceReference(StyleProperty, "CZ.Button.App.Primary");
        _play.Template = RoundTemplate();
        System.Windows.Controls.Grid.SetColumn(_play, 1);
        _play.Click += (_, _) => TogglePlay();
        grid.Children.Add(_play);

        var sliderBlock = new Grid();
        sliderBlock.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        sliderBlock.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        sliderBlock.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        sliderBlock.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        sliderBlock.Children.Add(_chartTitle);

        // Bars first, the slider below them: a column the playhead has reached is Canopy-600,
        // the ones beyond it Canopy-100.
        System.Windows.Controls.Grid.SetRow(_bars, 1);
        sliderBlock.Children.Add(_bars);

        _slider.SetResourceReference(StyleProperty, "CZ.Slider");
        _slider.Margin = new Thickness(0, -6, 0, -4);
        System.Windows.Controls.Grid.SetRow(_slider, 2);
        sliderBlock.Children.Add(_slider);

        var marks = new UniformGrid { Rows = 1 };
        foreach (var mark in new[] { "Now", "+5", "+10", "+15", "+20", "+25", "+30" })
            marks.Children.Add(ShellUi.Text(mark, 11, color: "CZ.Brush.InkMuted"));
        Grid.SetRow(marks, 3);
        sliderBlock.Children.Add(marks);

        System.Windows.Controls.Grid.SetColumn(sliderBlock, 2);
        grid.Children.Add(sliderBlock);

        var monthBox = new StackPanel { Margin = new Thickness(18, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        monthBox.Children.Add(ShellUi.Text("MONTH", 11, FontWeights.SemiBold, "CZ.Brush.InkMuted"));

        for (var m = 1; m <= 12; m++)
        {
            // The for loop shares one variable m across iterations, so each handler captures this
            // copy instead; capturing m would give 13 to every button.
            var month = m;
            var button = new ToggleButton
            {
                Content = CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(m),
                Width = 31, Height = 22,
                Margin = new Thickness(1.5),
                FontSize = 11,
                Padding = new Thickness(0)
            };
            button.SetResourceReference(StyleProperty, "CZ.Segment");
            button.Template = MonthTemplate();
            // A click has already flipped IsChecked, so clicking the checked month would clear it;
            // SetMonth sets it back, keeping exactly one month checked. Changed is raised even
            // when the month did not change.
            button.Click += (_, _) =>
            {
                SetMonth(month);
                Changed?.Invoke(_slider.Value, month);
            };
            _monthButtons.Add(button);
            _months.Children.Add(button);
        }

        monthBox.Children.Add(_months);
        Grid.SetColumn(monthBox, 3);
        grid.Children.Add(monthBox);

        Children.Add(ShellUi.Float(grid));

        // This fires for drags, timer ticks, TogglePlay's reset to 0 and Set; only Set suppresses
        // Changed.
        _slider.ValueChanged += (_, _) =>
        {
            ShowYear(_slider.Value);
            if (!_quiet) Changed?.Invoke(_slider.Value, _month);
        };

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        // Each tick adds one year; from 29 the tick moves to 30, and the next tick stops playback
        // through TogglePlay instead.
        _timer.Tick += (_, _) =>
        {
            if (_slider.Value >= MaxYear) TogglePlay();
            else _slider.Value = Math.Min(MaxYear, _slider.Value + 1);
        };

        // Checks the button for today's month; this needs the loop above to have filled
        // _monthButtons.
        SetMonth(_month);
    }

    /// <summary>Value: years from now. Key: month 1-12.</summary>
    public event Action<double, int>? Changed;

    /// <summary>Moves the bar to the given year and month without raising Changed for the year.</summary>
    public void Set(double yearOffset, int month)
    {
        // ValueChanged runs synchronously inside this assignment, so the flag is only needed
        // around it.
        _quiet = true;
        // Rounds, then clamps to 0 to MaxYear: 31.7 becomes 32 and then 30, and -2 becomes 0;
        // Math.Round rounds halves to even, so 2.5 gives 2.
        _slider.Value = Math.Max(0, Math.Min(MaxYear, Math.Round(yearOffset)));
        _quiet = false;
        // Called explicitly because ValueChanged does not fire when the slider already holds this
        // value.
        ShowYear(_slider.Value);
        // A month outside 1 to 12 falls back to today's month; SetMonth never raises Changed, so
        // nothing is raised for the month here.
        SetMonth(month is >= 1 and <= 12 ? month : DateTime.Today.Month);
    }

    /// <summary>
    /// The harvest curve in kg, one value per year from now; years past its end repeat
    /// the last value.
    /// </summary>
    public void SetHarvest(double[] kgByYear)
    {
        // A null array is treated as empty. Hidden, unlike Collapsed, keeps the title's space, so
        // the layout does not move when data arrives.
        _harvest = kgByYear ?? [];
        _chartTitle.Visibility = _harvest.Length > 0 ? Visibility.Visible : Visibility.Hidden;
        DrawBars();
    }

    private void ShowYear(double year)
    {
        // A plain offset goes beside the calendar year ("+9 y", "2032") while scrubbing.
        _offset.Text = year < 0.5 ? "Now" : $"+{year:0} y";
        _calendar.Text = (DateTime.Today.Year + (int)Math.Round(year)).ToString(CultureInfo.InvariantCulture);
        DrawBars();
    }

    private void SetMonth(int month)
    {
        _month = month;
        // Expects all twelve buttons to exist; the button at index month - 1 is checked and every
        // other one is cleared.
        for (var i = 0; i < 12; i++) _monthButtons[i].IsChecked = (i + 1 == month);
    }

    private void DrawBars()
    {
        // Every call rebuilds all the bars, so their colours follow the current slider value.
        _bars.Children.Clear();
        if (_harvest.Length == 0) return;
        // The tiny floor avoids dividing by zero when every value is zero or below; those bars
        // then get the 3-pixel minimum height.
        var max = Math.Max(1e-9, _harvest.Max());

        for (var y = 0; y <= MaxYear; y++)
        {
            // For harvest [0, 500, 1000], the max is 1000, so year 0 is 3 px high, year 1 is 11
            // px, and years 2 to 30 reuse 1000 and are 22 px.
            var value = y < _harvest.Length ? _harvest[y] : _harvest[^1];
            var bar = new System.Windows.Shapes.Rectangle
            {
                Height = Math.Max(3, 22 * value / max),
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(1, 0, 1, 0),
                RadiusX = 1.5, RadiusY = 1.5
            };
            // Years up to and including the slider value get the darker brush, so year 0 is always
            // highlighted.
            bar.SetResourceReference(System.Windows.Shapes.Shape.FillProperty,
                y <= _slider.Value ? "CZ.Brush.Canopy600" : "CZ.Brush.Canopy100");
            // Values are kilograms shown as tonnes with at most one decimal: 1500 shows as "1.5 t"
            // and 1000 as "1 t".
            bar.ToolTip = $"{DateTime.Today.Year + y}: {value / 1000.0:0.#} t";
            _bars.Children.Add(bar);
        }
    }

    private void TogglePlay()
    {
        // A running timer means playback is on, so this click pauses and puts the play icon back.
        if (_timer.IsEnabled)
        {
            _timer.Stop();
            _play.Content = CzIcons.Create("play", 18);
            return;
        }
        // This reset goes through ValueChanged, so listeners get Changed for year 0 before the
        // first tick.
        if (_slider.Value >= MaxYear) _slider.Value = 0;   // at the end: start again from now
        _timer.Start();
        // The pause glyph is two white rounded bars side by side.
        var pause = new StackPanel { Orientation = Orientation.Horizontal };
        for (var i = 0; i < 2; i++)
            pause.Children.Add(new System.Windows.Shapes.Rectangle { Width = 4, Height = 14, Fill = System.Windows.Media.Brushes.White,
                Margin = new Thickness(2, 0, 2, 0), RadiusX = 1, RadiusY = 1 });
        _play.Content = pause;
    }

    /// <summary>
    /// Builds the play button's look in code. A corner radius of 22, half the 44-pixel size, makes
    /// it a circle. The hover trigger changes the background of the border named "Bd", and the
    /// dynamic resource lets the brush follow theme changes.
    /// </summary>
    private static ControlTemplate RoundTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border), "Bd");
        border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(22));
        border.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "CZ.Brush.Canopy600");
        border.SetValue(System.Windows.Documents.TextElement.ForegroundProperty, System.Windows.Media.Brushes.White);
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        template.VisualTree = border;
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(System.Windows.Controls.Border.BackgroundProperty, new DynamicResourceExtension("CZ.Brush.Canopy700"), "Bd"));
        template.Triggers.Add(hover);
        return template;
    }

    /// <summary>
    /// Month buttons show a sunken background until checked. The checked trigger swaps in the
    /// canopy brush on "Bd" and sets white text on the toggle button itself, since that setter
    /// names no target.
    /// </summary>
    private static ControlTemplate MonthTemplate()
    {
        var template = new ControlTemplate(typeof(ToggleButton));
        var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border), "Bd");
        border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(6));
        border.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "CZ.Brush.SurfaceSunken");
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        template.VisualTree = border;
        var trigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        trigger.Setters.Add(new Setter(System.Windows.Controls.Border.BackgroundProperty, new DynamicResourceExtension("CZ.Brush.Canopy600"), "Bd"));
        trigger.Setters.Add(new Setter(Control.ForegroundProperty, System.Windows.Media.Brushes.White));
        template.Triggers.Add(trigger);
        return template;
    }
}
