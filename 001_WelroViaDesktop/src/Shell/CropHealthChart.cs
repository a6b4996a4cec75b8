/*
 * Draws a WPF line chart with one line per zone for a chosen index across a list of months,
 * rebuilding every child element whenever Show is called or the size changes. Show stores the
 * zones, months, index name and selected month, then Redraw lays down gridlines, axis labels, a
 * dashed marker at the selected month, the shared hover line and the zone polylines. Mouse
 * movement maps the pointer's x to the nearest month, moves the hover line there and fills the
 * tooltip with each zone's value for that month. A left click raises MonthPicked with that same
 * month.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using WelroVia.Desktop.Cloud;
using RevitLandscapePlugin.Core.Management;

namespace WelroVia.Desktop.Shell;

/// <summary>Per-zone index across months.</summary>
public sealed class CropHealthChart : Canvas
{
    /// <summary>
    /// Colours by zone position. ZoneColor takes the dark set when AppTheme.IsDark is set, and any
    /// position past the eighth gets a fixed grey.
    /// </summary>
    private static readonly string[] LightLines =
    {
        "#2a78d6", "#eb6834", "#1baf7a", "#eda100",
        "#e87ba4", "#008300", "#6250d6", "#e34948",
    };

    private static readonly string[] DarkLines =
    {
        "#3987e5", "#d95926", "#199e70", "#c98500",
        "#d55181", "#008300", "#9085e9", "#e66767",
    };

    /// <summary>
    /// Plot margins in device-independent pixels. The left margin leaves room for the y labels
    /// drawn at x 0, and the bottom margin leaves room for the month labels.
    /// </summary>
    private const double Left = 34, Right = 8, Top = 8, Bottom = 20;

    private IList<CloudHealthZone> _zones = new List<CloudHealthZone>();
    private IList<string> _months = new List<string>();
    private string _index = "ndvi";
    private int _selected;
    /// <summary>
    /// Created once and re-added by every Redraw after Children.Clear, so Hover can move it without
    /// rebuilding the chart.
    /// </summary>
    private readonly Line _hover;
    private readonly TextBlock _tip;

    public CropHealthChart()
    {
        _hover = new Line { StrokeThickness = 1, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        _tip = new TextBlock();
        // A transparent background, unlike a null one, lets the canvas receive mouse events over
        // empty areas.
        Background = System.Windows.Media.Brushes.Transparent;
        FlowDirection = System.Windows.FlowDirection.LeftToRight;
        ClipToBounds = true;
        ToolTip = new ToolTip { Content = _tip };
        ToolTipService.SetInitialShowDelay(this, 0);
        ToolTipService.SetPlacement(this, System.Windows.Controls.Primitives.PlacementMode.Mouse);
        SizeChanged += (s, e) => Redraw();
        MouseMove += (s, e) => Hover(e.GetPosition(this).X);
        MouseLeave += (s, e) => _hover.Visibility = Visibility.Collapsed;
        // MonthAt returns -1 only when there are no months, so a click on an empty chart raises
        // nothing.
        MouseLeftButtonDown += (s, e) => { var m = MonthAt(e.GetPosition(this).X); if (m >= 0) MonthPicked?.Invoke(m); };
        Cursor = System.Windows.Input.Cursors.Hand;
    }

    /// <summary>A month was picked by clicking it.</summary>
    public event Action<int>? MonthPicked;

    public static Color ZoneColor(int position)
    {
        var lines = AppTheme.IsDark ? DarkLines : LightLines;
        return position < lines.Length
            ? (Color)ColorConverter.ConvertFromString(lines[position])
            : Color.FromRgb(150, 155, 150);
    }

    /// <summary>
    /// <paramref name="zones"/> is drawn back to front, so the first zone
    /// is the last polyline drawn. A month without a value is not
    /// interpolated; the line breaks there.
    /// </summary>
    public void Show(IList<CloudHealthZone> zones, IList<string> months, string index, int selected)
    {
        _zones = zones;
        _months = months;
        _index = index;
        _selected = selected;
        Redraw();
    }

    /// <summary>
    /// With width 334 and 4 months, the plot spans 334-34-8=292 and month 2 sits at 34+584/3≈228.7.
    /// A single month is centred.
    /// </summary>
    private double X(int month) =>
        _months.Count < 2 ? Left + (ActualWidth - Left - Right) / 2 : Left + (month * (ActualWidth - Left - Right)) / (_months.Count - 1);

    private int MonthAt(double x)
    {
        if (_months.Count == 0) return -1;
        if (_months.Count == 1) return 0;
        // Inverse of X. For the 334-wide, 4-month example, x=200 gives 166*3/292≈1.71, which
        // rounds to 2. The clamp maps clicks in the margins to the first or last month.
        int m = (int)Math.Round((x - Left) * (_months.Count - 1) / (ActualWidth - Left - Right));
        return Math.Max(0, Math.Min(_months.Count - 1, m));
    }

    private void Hover(double x)
    {
        int m = MonthAt(x);
        if (m < 0) return;
        _hover.X1 = _hover.X2 = X(m);
        _hover.Visibility = Visibility.Visible;
        var lines = new List<string> { _months[m] };
        foreach (var zone in _zones)
        {
            // A missing month record and a missing value both yield null, which the tooltip shows
            // as "-".
            double? v = zone.At(_months[m])?.Of(_index);
            lines.Add(zone.Name + ": " + (v is null ? "-" : CropHealthScale.Format(v.Value)));
        }
        _tip.Text = string.Join(Environment.NewLine, lines);
    }

    private void Redraw()
    {
        Children.Clear();
        // A chart that is too small, or that has no months, is left empty.
        if (ActualWidth < 60 || ActualHeight < 60 || _months.Count == 0) return;

        var range = CropHealthScale.Range(_zones.SelectMany(z => z.Series)
            .Select(p => p.Of(_index)).Where(v => v.HasValue).Select(v => v!.Value));
        // Range covers every non-null value of every zone. If it returns null, nothing at all is
        // drawn, not even gridlines.
        if (range is null) return;
        var (low, high) = range.Value;
        double plot = ActualHeight - Top - Bottom;

        // Maps high to Top and low to Top+plot. With low 0.2, high 0.8 and plot 100, the value 0.5
        // lands at 8+50=58.
        double yOf(double v) => Top + (high - v) / (high - low) * plot;

        // Gridlines and axis labels. Zero is not forced in at the base.
        foreach (double v in new[] { low, (low + high) / 2, high })
        {
            var grid = new Line { X1 = Left, X2 = ActualWidth - Right, Y1 = yOf(v), Y2 = yOf(v), StrokeThickness = 1, IsHitTestVisible = false };
            grid.SetResourceReference(Shape.StrokeProperty, "CZ.Brush.Border");
            Children.Add(grid);
            Label(CropHealthScale.Format(v), 0, yOf(v) - 8);
        }
        Label(_months[0], Left, ActualHeight - Bottom + 3);
        // The last label is placed 46 pixels in from the right edge and is skipped when first and
        // last are the same month.
        if (_months.Count > 1) Label(_months[^1], ActualWidth - Right - 46, ActualHeight - Bottom + 3);

        var selectedX = new Line { X1 = X(_selected), X2 = X(_selected), Y1 = Top, Y2 = Top + plot, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 3 }, IsHitTestVisible = false };
        selectedX.SetResourceReference(Shape.StrokeProperty, "CZ.Brush.InkMuted");
        Children.Add(selectedX);

        _hover.Y1 = Top;
        _hover.Y2 = Top + plot;
        _hover.SetResourceReference(Shape.StrokeProperty, "CZ.Brush.InkMuted");
        // Added before the polylines so the zone lines paint over it.
        Children.Add(_hover);

        // Back to front: the zone drawn first sits at the back.
        for (int i = _zones.Count - 1; i >= 0; i--)
        {
            var brush = new SolidColorBrush(ZoneColor(i));
            var run = new PointCollection();
            // A run is drawn only with at least two points, so a value isolated between gaps draws
            // no line; it shows only as the selection dot if that month is selected.
            void Flush()
            {
                if (run.Count > 1)
                {
                    Children.Add(new Polyline { Points = run, Stroke = brush, StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round, IsHitTestVisible = false });
                }
                run = new PointCollection();
            }
            for (int m = 0; m < _months.Count; m++)
            {
                double? v = _zones[i].At(_months[m])?.Of(_index);
                if (v.HasValue) run.Add(new Point(X(m), yOf(v.Value)));
                else Flush();
            }
            // Emits the run still open after the last month.
            Flush();

            // The selection dot uses the zone colour with a surface-coloured ring, centred by
            // offsetting half its 10-pixel size.
            double? sv = _zones[i].At(_months[_selected])?.Of(_index);
            if (sv.HasValue)
            {
                var dot = new Ellipse { Width = 10, Height = 10, Fill = brush, StrokeThickness = 2, IsHitTestVisible = false };
                dot.SetResourceReference(Shape.StrokeProperty, "CZ.Brush.Surface");
                SetLeft(dot, X(_selected) - 5);
                SetTop(dot, yOf(sv.Value) - 5);
                Children.Add(dot);
            }
        }
    }

    private void Label(string text, double x, double y)
    {
        var label = new TextBlock { Text = text, FontSize = 11, IsHitTestVisible = false };
        label.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
        SetLeft(label, x);
        SetTop(label, y);
        Children.Add(label);
    }
}
