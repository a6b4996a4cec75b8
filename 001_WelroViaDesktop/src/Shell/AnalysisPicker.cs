/*
 * Shows every analysis as a toggle card inside a popup, under section headings, and runs the
 * checked ones. Show rebuilds the headings and the _tiles list from the groups it is given, then
 * opens the popup below the target. Each check change calls UpdateRun, which keeps the Run caption
 * and the Select all/Clear caption in step. Run, or a double-click on a card, closes the popup and
 * queues each chosen analysis's Open callback. SelectAll and Select only affect cards built by the
 * latest Show call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop.Shell;

/// <summary>
/// The analysis picker: a popup of every analysis as a clickable card, grouped and scrollable. Clicking
/// toggles a card and Run opens the checked analyses, so several can be set up at once.
/// </summary>
public sealed class AnalysisPicker : Popup
{
    private readonly StackPanel _groups = new();
    /// <summary>
    /// Pairs each analysis with its card. Tile appends to it and Show clears it, and every count
    /// and selection reads it, so its order is display order, which is also the order RunSelected
    /// invokes Open.
    /// </summary>
    private readonly List<(AnalysisTile Tile, ToggleButton Card)> _tiles = new();
    private readonly Button _run = new() { Height = 40, MinWidth = 180 };
    private readonly Button _all = CzButtons.AppGhost("Select all");
    private readonly TextBlock _hint = ShellUi.Text("Click the analyses to run (one or several), then Run.", 13, null, "CZ.Brush.InkMuted");

    public AnalysisPicker()
    {
        AllowsTransparency = true;
        // With StaysOpen false, a click outside the popup closes it.
        StaysOpen = false;
        Placement = PlacementMode.Bottom;
        HorizontalOffset = 10;
        PopupAnimation = PopupAnimation.Fade;

        var body = new StackPanel { Width = 760, Margin = new Thickness(18) };

        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var close = CzButtons.Icon(CzIcons.Create("close", 16), "Close");
        close.Width = close.Height = 30;
        close.Click += (_, _) => IsOpen = false;
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        head.Children.Add(ShellUi.Text("Check", 18, FontWeights.SemiBold, "CZ.Brush.Ink"));
        body.Children.Add(head);
        body.Children.Add(_hint);

        body.Children.Add(new ScrollViewer
        {
            Content = _groups,
            MaxHeight = Math.Max(240, SystemParameters.WorkArea.Height - 230),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });

        var actions = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        _run.SetResourceReference(StyleProperty, "CZ.Button.App.Primary");
        _run.Click += (_, _) => RunSelected();
        DockPanel.SetDock(_run, Dock.Right);
        actions.Children.Add(_run);
        _all.Click += (_, _) =>
        {
            // allOn is true when any card is unchecked, so the button checks every card. It clears
            // them only when all are checked, which matches the "Clear" caption set in UpdateRun.
            // With no cards, Any is false and nothing changes.
            var allOn = _tiles.Any(t => t.Card.IsChecked != true);
            foreach (var (_, card) in _tiles) card.IsChecked = allOn;
            // Each card's change already calls UpdateRun. This extra call covers clicks where no
            // card changes state.
            UpdateRun();
        };
        _all.HorizontalAlignment = HorizontalAlignment.Left;
        actions.Children.Add(_all);
        body.Children.Add(actions);

        var shell = ShellUi.Float(body);
        shell.Margin = new Thickness(12);
        shell.SetResourceReference(TextElement.ForegroundProperty, "CZ.Brush.Ink");
        Child = shell;
        // No cards exist yet, so Run starts disabled and captioned "Run".
        UpdateRun();
    }

    public void Show(UIElement target, IEnumerable<(string Group, IEnumerable<AnalysisTile> Tiles)> groups)
    {
        // Both collections are cleared first, because Tile appends to _tiles and cards from an
        // earlier Show would otherwise still be counted and run.
        _groups.Children.Clear();
        _tiles.Clear();
        foreach (var (group, tiles) in groups)
        {
            var head = ShellUi.Section(group);
            head.Margin = new Thickness(0, 10, 0, 6);
            _groups.Children.Add(head);
            // Three cards per row, with as many rows as the group needs.
            var grid = new UniformGrid { Columns = 3 };
            foreach (var tile in tiles) grid.Children.Add(Tile(tile));
            _groups.Children.Add(grid);
        }
        // Fresh ToggleButtons start unchecked, so this resets Run to disabled for the new set.
        UpdateRun();
        PlacementTarget = target;
        IsOpen = true;
    }

    /// <summary>One clickable card: the icon (in the Canopy tone when done), its label, the guiding
    /// question, and a status line.</summary>
    private UIElement Tile(AnalysisTile t)
    {
        var stack = new StackPanel { Margin = new Thickness(12, 10, 12, 10) };

        // The icon sits with a green tick at its top-right while the card is checked; a stale answer
        // also shows an orange mark on the icon and its own status line.
        var icon = new Grid();
        var mark = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(10),
            Child = CzIcons.Create(t.Icon, 20),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // A finished analysis gets the Canopy background and ink on its icon box. Any other gets
        // the sunken surface.
        mark.SetResourceReference(Border.BackgroundProperty, t.Done ? "CZ.Brush.Canopy50" : "CZ.Brush.SurfaceSunken");
        mark.SetResourceReference(TextElement.ForegroundProperty, t.Done ? "CZ.Brush.Canopy700" : "CZ.Brush.Ink");
        ((FrameworkElement)mark.Child).HorizontalAlignment = HorizontalAlignment.Center;
        ((FrameworkElement)mark.Child).VerticalAlignment = VerticalAlignment.Center;
        icon.Children.Add(mark);
        var tick = new Border
        {
            Width = 20,
            Height = 20,
            CornerRadius = new CornerRadius(10),
            Child = CzIcons.Create("check", 12),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Hidden
        };
        tick.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Canopy600");
        // The white foreground is inherited by the check icon inside the green tick.
        TextElement.SetForeground(tick, Brushes.White);
        ((FrameworkElement)tick.Child).HorizontalAlignment = HorizontalAlignment.Center;
        ((FrameworkElement)tick.Child).VerticalAlignment = VerticalAlignment.Center;
        icon.Children.Add(tick);
        stack.Children.Add(icon);

        var label = ShellUi.Text(t.Label, 14, FontWeights.SemiBold, "CZ.Brush.Ink");
        label.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(label);
        // The question line is left out when it is null or empty.
        if (!string.IsNullOrEmpty(t.Question))
        {
            var question = ShellUi.Text(t.Question, 12, null, "CZ.Brush.InkMuted", true);
            question.Margin = new Thickness(0, 2, 0, 4);
            stack.Children.Add(question);
        }
        // A null Status becomes an empty line. The colour checks Stale before Done, so a card that
        // is both stale and done shows a semibold Warning700 status.
        stack.Children.Add(ShellUi.Text(t.Status ?? string.Empty, 12,
            t.Stale ? FontWeights.SemiBold : null,
            t.Stale ? "CZ.Brush.Warning700" : t.Done ? "CZ.Brush.Canopy700" : "CZ.Brush.InkMuted"));

        // A stale analysis adds an orange corner mark to the icon, next to the warning status line above.
        if (t.Stale)
        {
            var stale = new System.Windows.Shapes.Ellipse
            {
                Width = 9, Height = 9,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(30, -2, 0, 0)
            };
            stale.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "CZ.Brush.ClassOrange");
            icon.Children.Add(stale);
        }

        var card = new ToggleButton
        {
            Content = stack,
            Margin = new Thickness(4),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Click to choose, double-click to run it alone",
            Template = TileTemplate()
        };
        // The tick follows the check state, and every change refreshes the Run captions.
        card.Checked += (_, _) => { tick.Visibility = Visibility.Visible; UpdateRun(); };
        card.Unchecked += (_, _) => { tick.Visibility = Visibility.Hidden; UpdateRun(); };
        card.MouseDoubleClick += (_, _) =>
        {
            // The cast to object makes this a reference comparison, so only the double-clicked
            // card stays checked. RunSelected then runs that card alone.
            foreach (var (_, c) in _tiles) c.IsChecked = (object)c == card;
            RunSelected();
        };
        _tiles.Add((t, card));
        return card;
    }

    /// <summary>Checks every analysis.</summary>
    public void SelectAll()
    {
        foreach (var (_, card) in _tiles) card.IsChecked = true;
    }

    /// <summary>Checks exactly the named analyses and clears the rest.</summary>
    public void Select(params string[] labels)
    {
        // Label matching uses default string equality, which is case-sensitive. An empty array
        // clears every card. Tiles that share a label are all checked together.
        foreach (var (tile, card) in _tiles) card.IsChecked = labels.Contains(tile.Label);
    }

    private void UpdateRun()
    {
        // Only IsChecked == true counts, so a null (indeterminate) state counts as unchecked.
        var n = _tiles.Count(t => t.Card.IsChecked == true);
        _run.IsEnabled = n > 0;
        // Zero or one checked card shows "Run", and three show "Run 3 analyses".
        _run.Content = n <= 1 ? "Run" : $"Run {n} analyses";
        // The Count guard is needed because All is true on an empty list, which would show "Clear"
        // when there are no cards.
        _all.Content = _tiles.Count > 0 && _tiles.All(t => t.Card.IsChecked == true) ? "Clear" : "Select all";
    }

    private void RunSelected()
    {
        // The chosen tiles are copied to a list before the popup closes, so later card changes do
        // not alter this run.
        var chosen = _tiles.Where(t => t.Card.IsChecked == true).Select(t => t.Tile).ToList();
        if (chosen.Count == 0) return;
        IsOpen = false;
        // The Open callbacks run at Background priority after the close is processed, in _tiles
        // order. Tiles whose Open is null are skipped.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            foreach (var tile in chosen) tile.Open?.Invoke();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>A card template that fills with the Canopy tint and ring when checked.</summary>
    private static ControlTemplate TileTemplate()
    {
        var template = new ControlTemplate(typeof(ToggleButton));
        // The border is named "Bd" so the triggers' setters can target it.
        var border = new FrameworkElementFactory(typeof(Border), "Bd");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Border");
        border.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Surface");
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        border.AppendChild(content);
        template.VisualTree = border;

        var check = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        check.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "Bd"));
        check.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("CZ.Brush.Canopy600"), "Bd"));
        check.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CZ.Brush.Canopy50"), "Bd"));
        template.Triggers.Add(check);

        // This trigger comes after the checked trigger, so for Background it wins when both apply.
        // A hovered checked card shows SurfaceHover but keeps the 2-pixel Canopy ring.
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CZ.Brush.SurfaceHover"), "Bd"));
        template.Triggers.Add(hover);
        return template;
    }
}
