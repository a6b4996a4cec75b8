/*
 * A numeric input box that keeps a clamped double and shows it as formatted text with an optional
 * unit. The −/+ buttons and typed text, committed on Enter or focus loss, both go through Change,
 * which sets Value and raises ValueChanged only when the stored number really moves. Setting Value
 * from code clamps and reformats but raises nothing.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RevitLandscapePlugin.UI.Controls;

/// <summary>
/// A number input with a −/+ pair: the value can also be typed directly, it is
/// clamped to the allowed range, and the unit is shown inside the control.
/// </summary>
public sealed class CzStepper : Border
{
    private readonly TextBox _value;
    private double _current;

    public CzStepper(double value = 0, double minimum = 0, double maximum = 100, double step = 1, string format = "0.#", string? unit = null)
    {
        Minimum = minimum;
        Maximum = maximum;
        Step = step;
        Format = format;
        Unit = unit;

        SetResourceReference(BorderBrushProperty, "CZ.Brush.BorderControl");
        SetResourceReference(BackgroundProperty, "CZ.Brush.Surface");
        SetResourceReference(HeightProperty, "CZ.Size.ControlHApp");
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(10);
        ClipToBounds = true;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });

        var down = StepButton("−", -1);
        var up = StepButton("+", +1);
        Grid.SetColumn(up, 2);

        _value = new TextBox
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            FontWeight = FontWeights.SemiBold,
        };
        _value.SetResourceReference(Control.ForegroundProperty, "CZ.Brush.Ink");
        _value.SetResourceReference(Control.FontSizeProperty, "CZ.FontSize.AppBody");
        _value.LostFocus += (_, _) => Commit();
        _value.KeyDown += (_, e) => { if (e.Key == Key.Enter) Commit(); };
        Grid.SetColumn(_value, 1);

        grid.Children.Add(down);
        grid.Children.Add(_value);
        grid.Children.Add(up);
        Child = grid;

        // Set last: the setter writes into _value, which must exist by now, and it uses the range
        // and format stored above. Using the setter rather than Change fires no ValueChanged
        // during construction.
        Value = value;
    }

    /// <summary>Smallest allowed value.</summary>
    public double Minimum { get; set; }

    /// <summary>Largest allowed value.</summary>
    public double Maximum { get; set; }

    /// <summary>How much one − / + press changes the value.</summary>
    public double Step { get; set; }

    /// <summary>Number format for the displayed value, e.g. "0.#".</summary>
    public string Format { get; set; }

    /// <summary>Unit suffix shown after the number, e.g. "m" or "%".</summary>
    public string? Unit { get; set; }

    /// <summary>Fires when the user changes the value with the −/+ buttons or by typing.</summary>
    public event EventHandler? ValueChanged;

    /// <summary>
    /// Clamping happens only when Value is set, so narrowing Minimum or Maximum later leaves the
    /// current value as it was. With range 0–100, format "0.#" and unit "m", setting 12.345 shows
    /// "12.3 m" and setting 150 shows "100 m".
    /// </summary>
    public double Value
    {
        get => _current;
        set
        {
            _current = Math.Max(Minimum, Math.Min(Maximum, value));
            _value.Text = _current.ToString(Format, CultureInfo.InvariantCulture)
                + (string.IsNullOrEmpty(Unit) ? string.Empty : " " + Unit);
        }
    }

    private Button StepButton(string text, int direction)
    {
        var button = new Button { Content = text, FontSize = 18, Padding = new Thickness(0) };
        button.SetResourceReference(StyleProperty, "CZ.Button.App.Ghost");
        button.SetResourceReference(Control.ForegroundProperty, "CZ.Brush.InkMuted");
        // Each press adds direction × Step and clamps: at 99.5 with step 1 on a 0–100 range, +
        // gives 100.
        button.Click += (_, _) => Change(Value + direction * Step);
        return button;
    }

    private void Commit()
    {
        // With no unit, the null character is removed instead, since replacing an empty string
        // throws. "12,5 m" becomes "12.5", which parses to 12.5.
        var text = (_value.Text ?? string.Empty).Replace(string.IsNullOrEmpty(Unit) ? "\0" : Unit, string.Empty).Trim().Replace(',', '.');
        // Unparsable text falls back to the current value, which rewrites the box and fires
        // nothing.
        Change(double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : Value);
    }

    private void Change(double value)
    {
        var before = _current;
        Value = value;
        // The tolerance stops repeated presses at a bound, or re-entering the same number, from
        // raising the event.
        if (Math.Abs(before - _current) > 1e-9)
        {
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
