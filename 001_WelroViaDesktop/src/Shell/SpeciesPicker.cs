using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using RevitLandscapePlugin.Core;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Shell;

/// <summary>
/// The common species panel over the map: a searchable list of the library's species, the age
/// at planting and the planting choices of the tool (rows, a line or a hedge), then Start. The
/// modes are place, rows, line, field (a planted area) and change (another species for the
/// selected plants). The window listens to its events and reads <see cref="Options"/>.
/// </summary>
public sealed class SpeciesPicker : Popup
{
    private readonly TextBlock _title = ShellUi.Text(string.Empty, 18, FontWeights.SemiBold, "CZ.Brush.Ink");
    private readonly TextBox _filter = new() { Height = 32, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 8, 0, 6), ToolTip = "Type part of a name" };
    private readonly StackPanel _list = new();
    private readonly DockPanel _ageRow = new() { Margin = new Thickness(0, 8, 0, 0) };
    private readonly CzStepper _age = new(0, 0, 200, 1, "0.#", "years") { Width = 170 };
    private readonly StackPanel _planting = new();
    private readonly Button _start = new() { Height = 40, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch };
    private RevitLandscapePlugin.Core.PlantLibrary? _library;
    private string? _chosen;
    private string _mode = "place";

    public SpeciesPicker()
    {
        AllowsTransparency = true;
        // The window closes it when the map is clicked, so a click on the tools keeps it open.
        StaysOpen = true;
        Placement = PlacementMode.Right;
        HorizontalOffset = 10;
        PopupAnimation = PopupAnimation.Fade;

        var body = new StackPanel { Width = 340, Margin = new Thickness(16) };
        var head = new DockPanel();
        var close = CzButtons.Icon(CzIcons.Create("close", 16), "Close");
        close.Width = close.Height = 30;
        close.Click += (_, _) => IsOpen = false;
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        head.Children.Add(_title);
        body.Children.Add(head);

        _filter.TextChanged += (_, _) => Fill();
        body.Children.Add(_filter);
        body.Children.Add(new ScrollViewer
        {
            Content = _list,
            MaxHeight = 240,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });

        _age.ValueChanged += (_, _) => AgeChanged?.Invoke(_age.Value);
        DockPanel.SetDock(_age, Dock.Right);
        _ageRow.Children.Add(_age);
        _ageRow.Children.Add(new TextBlock { Text = "Age at planting", VerticalAlignment = VerticalAlignment.Center });
        body.Children.Add(_ageRow);
        body.Children.Add(_planting);

        _start.SetResourceReference(StyleProperty, "CZ.Button.App.Primary");
        // Listeners act first, then the panel closes, as the crop picker does.
        _start.Click += (_, _) => { Started?.Invoke(_mode); IsOpen = false; };
        body.Children.Add(_start);

        var shell = ShellUi.Float(body);
        shell.Margin = new Thickness(12);
        shell.SetResourceReference(TextElement.ForegroundProperty, "CZ.Brush.Ink");
        Child = shell;
    }

    /// <summary>The planting choices, kept from one pass to the next.</summary>
    public PlantingOptions Options { get; } = new();

    /// <summary>True while planted rows are reviewed on the map: the direction can then be turned.</summary>
    public bool Reviewing { get; set; }

    /// <summary>A species was clicked: its id.</summary>
    public event Action<string>? SpeciesChosen;

    /// <summary>Start was pressed: the mode the panel was opened in.</summary>
    public event Action<string>? Started;

    /// <summary>A spacing or another planting choice changed.</summary>
    public event Action? OptionsChanged;

    /// <summary>A row direction was asked for: edge (the longest side), ns (north-south) or draw.</summary>
    public event Action<string>? DirectionAsked;

    public event Action<double>? AgeChanged;

    /// <summary>Opens the panel by the target for a mode, with the species and age preselected; a
    /// null startText gives the mode's own words on Start.</summary>
    public void Show(UIElement target, RevitLandscapePlugin.Core.PlantLibrary library, string? speciesId, double age, string mode, string? startText)
    {
        _library = library;
        _chosen = speciesId;
        _mode = mode ?? "place";
        _title.Text = _mode switch
        {
            "rows" => "Plant rows",
            "line" => "Line of trees or hedge",
            "field" => "Planted area",
            "change" => "Change the species",
            _ => "Place trees",
        };
        _filter.Text = string.Empty;
        // A new species for existing plants keeps their ages.
        _ageRow.Visibility = _mode == "change" ? Visibility.Collapsed : Visibility.Visible;
        _age.Value = age;
        Fill();
        RefreshPlanting();
        SetStartText(startText ?? _mode switch
        {
            "rows" => Reviewing ? "Plant the trees" : "Start: draw the area on the map",
            "line" => "Start: draw the line on the map",
            "field" => "Start: draw the area on the map",
            "change" => "Use this species",
            _ => "Start: click the map",
        });
        PlacementTarget = target;
        IsOpen = true;
    }

    public void SetStartText(string text) => _start.Content = text;

    /// <summary>Builds the planting choices again from <see cref="Options"/>, after they were changed from outside.</summary>
    public void RefreshPlanting()
    {
        _planting.Children.Clear();
        var o = Options;
        if (_mode == "rows")
        {
            Heading("Rows");
            Stepper("Between rows", o.RowSpacing, 0.5, 30, 0.5, "0.#", "m", v => o.RowSpacing = v);
            Stepper("Between trees", o.TreeSpacing, 0.5, 30, 0.5, "0.#", "m", v => o.TreeSpacing = v);
            Toggle("Offset every other row", o.Offset, v => o.Offset = v);
            if (Reviewing)
            {
                Stepper("Row direction", o.BearingDeg, 0, 359, 1, "0", "°", v => o.BearingDeg = v);
                var ways = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
                foreach (var (how, label) in new[] { ("edge", "Along the longest side"), ("ns", "North-south"), ("draw", "Draw the direction") })
                {
                    var b = CzButtons.AppGhost(label);
                    b.Height = 30;
                    b.Margin = new Thickness(0, 0, 6, 6);
                    b.Click += (_, _) => DirectionAsked?.Invoke(how);
                    ways.Children.Add(b);
                }
                _planting.Children.Add(ways);
            }
        }
        else if (_mode == "line")
        {
            Heading("Line");
            var kind = new CzSegmented("Trees", "Clipped hedge") { Margin = new Thickness(0, 0, 0, 6), SelectedIndex = o.LineIsHedge ? 1 : 0 };
            kind.SelectionChanged += (_, _) =>
            {
                o.LineIsHedge = kind.SelectedIndex == 1;
                OptionsChanged?.Invoke();
                // The choices differ for a hedge; rebuilt after the event has run.
                Dispatcher.BeginInvoke((Action)RefreshPlanting);
            };
            _planting.Children.Add(kind);
            if (o.LineIsHedge)
            {
                Stepper("Height", o.HedgeHeight, 0.3, 6, 0.1, "0.0#", "m", v => o.HedgeHeight = v);
                Stepper("Width", o.HedgeWidth, 0.2, 4, 0.1, "0.0#", "m", v => o.HedgeWidth = v);
            }
            else
            {
                Stepper("Between trees", o.LineSpacing, 0.3, 50, 0.5, "0.0#", "m", v => o.LineSpacing = v);
                Stepper("Rows", o.LineRows, 1, 6, 1, "0", null, v => o.LineRows = (int)v);
                Stepper("Between rows", o.LineRowSpacing, 0.3, 20, 0.5, "0.0#", "m", v => o.LineRowSpacing = v);
                Toggle("Staggered rows", o.LineStaggered, v => o.LineStaggered = v);
                Toggle("Spread evenly along the line", o.LineFitEvenly, v => o.LineFitEvenly = v);
            }
        }
    }

    /// <summary>The top and bottom of Start on the screen, in device-independent pixels; zeros while it is not shown.</summary>
    public (double, double) StartOnScreen()
    {
        var source = PresentationSource.FromVisual(_start);
        if (source?.CompositionTarget == null) return (0, 0);
        var top = source.CompositionTarget.TransformFromDevice.Transform(_start.PointToScreen(new Point(0, 0))).Y;
        return (top, top + _start.ActualHeight);
    }

    /// <summary>The species whose common or scientific name or id holds the typed text, by name.</summary>
    private void Fill()
    {
        _list.Children.Clear();
        if (_library == null) return;
        var typed = (_filter.Text ?? string.Empty).Trim();
        var species = _library.Species.Values
            .Where(s => typed.Length == 0
                || (s.CommonName ?? string.Empty).Contains(typed, StringComparison.OrdinalIgnoreCase)
                || (s.ScientificName ?? string.Empty).Contains(typed, StringComparison.OrdinalIgnoreCase)
                || (s.Id ?? string.Empty).Contains(typed, StringComparison.OrdinalIgnoreCase))
            .OrderBy(s => s.CommonName ?? s.Id, StringComparer.CurrentCultureIgnoreCase);
        foreach (var s in species)
        {
            var words = new StackPanel();
            words.Children.Add(new TextBlock { Text = s.CommonName ?? s.Id, FontSize = 13, FontWeight = FontWeights.SemiBold });
            if (!string.IsNullOrEmpty(s.ScientificName))
                words.Children.Add(ShellUi.Text(s.ScientificName, 12, null, "CZ.Brush.InkMuted"));
            var row = new ToggleButton
            {
                Content = words,
                IsChecked = s.Id == _chosen,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 0, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            row.SetResourceReference(StyleProperty, "CZ.Segment");
            var id = s.Id;
            row.Click += (_, _) =>
            {
                _chosen = id;
                // The rows are separate toggles, so one choice is kept by hand.
                foreach (var other in _list.Children.OfType<ToggleButton>()) other.IsChecked = other == row;
                SpeciesChosen?.Invoke(id);
            };
            _list.Children.Add(row);
        }
        if (_list.Children.Count == 0)
            _list.Children.Add(ShellUi.Text("No species of the library has that name.", 13, null, "CZ.Brush.InkMuted", true));
    }

    private void Heading(string text)
    {
        var heading = ShellUi.Section(text);
        heading.Margin = new Thickness(0, 12, 0, 4);
        _planting.Children.Add(heading);
    }

    private void Stepper(string label, double value, double min, double max, double step, string format, string? unit, Action<double> set)
    {
        var stepper = new CzStepper(value, min, max, step, format, unit) { Width = 170 };
        stepper.ValueChanged += (_, _) => { set(stepper.Value); OptionsChanged?.Invoke(); };
        var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        DockPanel.SetDock(stepper, Dock.Right);
        row.Children.Add(stepper);
        row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        _planting.Children.Add(row);
    }

    private void Toggle(string label, bool value, Action<bool> set)
    {
        var box = new CheckBox { Content = label, IsChecked = value, Margin = new Thickness(0, 4, 0, 4) };
        box.SetResourceReference(StyleProperty, "CZ.Toggle");
        box.Click += (_, _) => { set(box.IsChecked == true); OptionsChanged?.Invoke(); };
        _planting.Children.Add(box);
    }
}
