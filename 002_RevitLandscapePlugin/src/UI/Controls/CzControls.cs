/*
 * Builds WPF elements in code for the plugin's panels: selectable source cards, species result
 * rows, toast notifications, error cards, an out-of-date bar and a pulsing loading placeholder.
 * Each static factory returns a new element tree and keeps no state, except CzToast, which may add
 * toasts to the shared Host panel or open a small overlay window. Colours, radii, shadows and
 * button styles come from resource keys set with SetResourceReference, so the elements follow
 * theme dictionary swaps after they are created. Icons come from CzIcons, text from CzText and
 * badges from CzBadgeFactory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace RevitLandscapePlugin.UI.Controls;

/// <summary>
/// Who Will Provide card - icon tile, title + "Recommended" pill, muted effect line, green check.
/// </summary>
public static class CzSourceCard
{
    /// <summary>
    /// Lays the card out in three columns: icon tile, then text that takes the remaining width,
    /// then the check mark, which appears only when chosen. The click callback may be null; a click
    /// then does nothing.
    /// </summary>
    public static Border Create(string icon, string title, string detail, bool recommended, bool chosen, Action click)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var tile = new Border
        {
            Width = 38, Height = 38, CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = CzIcons.Create(icon, 18),
        };
        // Chosen cards get the green tile and icon colour, and unchosen cards get the sunken,
        // muted look. The tile's own foreground overrides the card-wide foreground set further
        // down.
        tile.SetResourceReference(Border.BackgroundProperty, chosen ? "CZ.Brush.Canopy100" : "CZ.Brush.SurfaceSunken");
        tile.SetResourceReference(TextElement.ForegroundProperty, chosen ? "CZ.Brush.Canopy700" : "CZ.Brush.InkMuted");
        grid.Children.Add(tile);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var nameRow = new WrapPanel();
        // Long titles end in an ellipsis at 260 px. Because the row is a WrapPanel, the
        // "Recommended" pill moves to a second line when there is no room beside the title.
        var name = new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 260 };
        name.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.Ink");
        nameRow.Children.Add(name);
        if (recommended)
        {
            var pt = new TextBlock { Text = "Recommended", FontSize = 11, FontWeight = FontWeights.SemiBold };
            pt.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.Canopy700");
            var pill = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 1, 6, 2), Margin = new Thickness(8, 0, 0, 0), Child = pt, VerticalAlignment = VerticalAlignment.Center };
            pill.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Canopy100");
            nameRow.Children.Add(pill);
        }
        text.Children.Add(nameRow);
        var sub = new TextBlock { Text = detail, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
        sub.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
        text.Children.Add(sub);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        if (chosen)
        {
            // No foreground is set here, so the check inherits the card's Canopy700 foreground.
            var check = CzIcons.Create("check", 18);
            check.Margin = new Thickness(10, 0, 0, 0);
            check.VerticalAlignment = VerticalAlignment.Center;
            // The check glyph must not mirror under RTL locales (e.g. Hebrew).
            check.FlowDirection = FlowDirection.LeftToRight;
            Grid.SetColumn(check, 2);
            grid.Children.Add(check);
        }

        // Padding shrinks by the same amount that the border grows, so content stays in place when
        // the card is selected. Horizontally, 13 + 2 = 14 + 1 = 15; vertically, 9 + 2 = 10 + 1 =
        // 11.
        int pad = chosen ? 13 : 14;
        var card = new Border
        {
            CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(chosen ? 2 : 1),
            Padding = new Thickness(pad, pad - 4, pad, pad - 4), Margin = new Thickness(0, 0, 0, 8),
            Child = grid, Cursor = Cursors.Hand,
        };
        card.SetResourceReference(Border.BorderBrushProperty, chosen ? "CZ.Brush.Canopy600" : "CZ.Brush.Border");
        card.SetResourceReference(Border.BackgroundProperty, chosen ? "CZ.Brush.Canopy50" : "CZ.Brush.Surface");
        card.SetResourceReference(TextElement.ForegroundProperty, "CZ.Brush.Canopy700");
        // MouseLeftButtonUp bubbles from child elements, so a click anywhere on the card,
        // including the tile, text or check, triggers the callback.
        card.MouseLeftButtonUp += (_, _) => click?.Invoke();
        return card;
    }
}

/// <summary>
/// Species search-result row: 32&#8239;px tile + title + italic scientific name + type badge.
/// Theme-aware.
/// </summary>
public static class CzSpeciesListItem
{
    /// <summary>
    /// Returns a grid at least 44 px tall with a thumbnail tile, a name stack and an optional type
    /// badge. The scientific-name line and the badge are added only when their strings are
    /// non-empty.
    /// </summary>
    public static FrameworkElement Create(string commonName, string scientificName, string typeLabel, BitmapSource thumbnail)
    {
        var grid = new Grid { MinHeight = 44 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // With no thumbnail, the tile shows the first character of the common name in upper case,
        // or "?" when the name is null or empty. For example, "oak" shows "O".
        FrameworkElement image = thumbnail != null
            ? new Image { Source = thumbnail, Width = 32, Height = 32, Stretch = Stretch.UniformToFill }
            : new TextBlock { Text = string.IsNullOrEmpty(commonName) ? "?" : commonName.Substring(0, 1).ToUpperInvariant(),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold };

        // ClipToBounds crops the UniformToFill image, which can overflow the 32 px square on its
        // longer side.
        var tile = new Border { Width = 32, Height = 32, Margin = new Thickness(0, 0, 12, 0), Child = image, ClipToBounds = true };
        tile.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.SurfaceSunken");
        tile.SetResourceReference(Border.CornerRadiusProperty, "CZ.Radius.Sm");
        // Setting the inheritable text foreground on the tile colours the fallback letter without
        // touching the TextBlock itself.
        tile.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.Canopy700");
        Grid.SetColumn(tile, 0);
        grid.Children.Add(tile);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(CzText.Body(commonName, false));
        if (!string.IsNullOrEmpty(scientificName))
            text.Children.Add(CzText.Scientific(scientificName));
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        if (!string.IsNullOrEmpty(typeLabel))
        {
            var badge = CzBadgeFactory.Create(typeLabel, CzBadgeKind.Type);
            badge.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(badge, 2);
            grid.Children.Add(badge);
        }
        return grid;
    }
}

/// <summary>
/// Toast notifications - bottom-left, shown in the optional shared <see cref="Host"/> panel,
/// with a topmost overlay window as the standalone fallback. Errors do not auto-dismiss.
/// Card styling is theme-aware: error = Danger-600, warning = Warning-700, info/success = Ink.
/// </summary>
public static class CzToast
{
    /// <summary>
    /// When set, toasts are stacked as children of this panel instead of opening overlay windows.
    /// It is read each time a toast is shown.
    /// </summary>
    public static Panel Host; // optional shared host

    /// <summary>
    /// Queues the work on the application dispatcher, so this can be called from any thread and
    /// returns before the toast appears. With no current WPF Application, nothing is shown.
    /// </summary>
    public static void Show(string text, CzToastKind kind = CzToastKind.Done, string actionLabel = null, Action action = null)
    {
        var app = Application.Current;
        if (app == null) return;
        app.Dispatcher.BeginInvoke(new Action(() => ShowNow(text, kind, actionLabel, action)));
    }

    /// <summary>
    /// Builds the card, then either appends it to Host or wraps it in a borderless window. A single
    /// remove delegate handles both cases, and both the close button and the auto-dismiss timer
    /// share it.
    /// </summary>
    private static void ShowNow(string text, CzToastKind kind, string actionLabel, Action action)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 10, 10, 10),
            Margin = new Thickness(0, 8, 0, 0),
            MaxWidth = 460,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Error uses the danger colour and Warning uses the warning colour. Every other kind falls
        // through to the Ink background.
        card.SetResourceReference(Border.BackgroundProperty, kind == CzToastKind.Error ? "CZ.Brush.Danger600"
            : kind == CzToastKind.Warning ? "CZ.Brush.Warning700" : "CZ.Brush.Ink");
        // TryFindResource yields null when the key is missing, and the card then has no shadow.
        card.Effect = Application.Current.TryFindResource("CZ.Shadow.Float") as Effect;
        var grid = new DockPanel();
        // Right-docked buttons are added before the icon and text, which fill the rest.
        var dismiss = new Button { Content = "✕", Width = 26, Height = 26, Padding = new Thickness(0), Margin = new Thickness(6, 0, 0, 0), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Brushes.White, Cursor = Cursors.Hand };
        DockPanel.SetDock(dismiss, Dock.Right);
        grid.Children.Add(dismiss);
        if (actionLabel != null && action != null)
        {
            var retry = new Button { Content = actionLabel, Height = 28, Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(10, 0, 0, 0), Background = Brushes.Transparent, BorderThickness = new Thickness(0), FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand };
            // The action button uses a light tint that matches the card: a danger tint on error
            // cards and a canopy tint on the rest.
            retry.SetResourceReference(Control.ForegroundProperty, kind == CzToastKind.Error ? "CZ.Brush.Danger100" : "CZ.Brush.Canopy100");
            retry.Click += (_, _) => action();
            DockPanel.SetDock(retry, Dock.Right);
            grid.Children.Add(retry);
        }
        // Error and Warning share the warning glyph, Info gets the info glyph, and any other kind
        // shows a check.
        var icon = CzIcons.Create(kind is CzToastKind.Error or CzToastKind.Warning ? "warning" : kind == CzToastKind.Info ? "info" : "check", 16);
        icon.Margin = new Thickness(0, 0, 10, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        TextElement.SetForeground(icon, Brushes.White);
        grid.Children.Add(icon);
        grid.Children.Add(new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 13, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        card.Child = grid;

        Action remove;
        if (Host != null)
        {
            Host.Children.Add(card);
            while (Host.Children.Count > 3) Host.Children.RemoveAt(0);
            remove = () => Host.Children.Remove(card);
        }
        else
        {
            // Topmost overlay window placed near the active window.
            var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(f => f.IsActive) ?? Application.Current.MainWindow;
            var window = new Window
            {
                WindowStyle = WindowStyle.None, AllowsTransparency = true,
                Background = Brushes.Transparent, ShowInTaskbar = false,
                Topmost = true, SizeToContent = SizeToContent.WidthAndHeight,
                Content = new Border { Padding = new Thickness(12), Child = card },
                ShowActivated = false,
            };
            if (owner != null && owner.IsVisible)
            {
                window.Left = owner.Left + 24;
                // Anchors the toast 140 px above the owner's bottom edge and 24 px in from its
                // left edge. For an owner at Left 100, Top 100 and height 800, the toast goes to
                // (124, 760).
                window.Top = owner.Top + owner.ActualHeight - 140;
            }
            else
            {
                // When there is no visible owner, the work area is used so the toast stays clear
                // of the taskbar.
                window.Left = SystemParameters.WorkArea.Left + 24;
                window.Top = SystemParameters.WorkArea.Bottom - 140;
            }
            window.Show();
            remove = () => window.Close();
        }
        dismiss.Click += (_, _) => remove();
        // Errors stay until dismissed. Info, done and warning toasts close after 6 seconds.
        if (kind != CzToastKind.Error)
        {
            // The timer calls remove even if the user has already dismissed the toast. It stops
            // itself after the first tick, so it fires only once.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            timer.Tick += (_, _) => { timer.Stop(); remove(); };
            timer.Start();
        }
    }
}

public static class CzErrorCard
{
    /// <summary>
    /// Error card with a plain-English title/message, a recovery action, and an expandable
    /// "Technical details" section (copyable).
    /// </summary>
    public static FrameworkElement Create(string title, string message, System.Exception technical = null,
        params KeyValuePair<string, Action>[] actions)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 14, 16, 14),
        };
        card.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Danger100");
        card.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Danger600");
        var stack = new StackPanel();
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        var icon = CzIcons.Create("warning", 18);
        icon.Margin = new Thickness(0, 0, 10, 0);
        icon.SetResourceReference(TextElement.ForegroundProperty, "CZ.Brush.Danger600");
        header.Children.Add(icon);
        header.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(header);
        if (!string.IsNullOrEmpty(message))
            stack.Children.Add(new TextBlock { Text = message, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(28, 4, 0, 0) });
        var actionRow = new WrapPanel { Margin = new Thickness(28, 8, 0, 0) };
        // Entries whose action is null are skipped. The action row is attached only if at least
        // one button was made, so an empty row adds no spacing.
        foreach (var a in actions.Where(a => a.Value != null))
        {
            var b = new Button { Content = a.Key, Height = 32, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(0, 0, 8, 0) };
            b.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.App");
            // Copying the delegate into a local gives each button's handler its own action.
            var act = a.Value;
            b.Click += (_, _) => act();
            actionRow.Children.Add(b);
        }
        if (actionRow.Children.Count > 0) stack.Children.Add(actionRow);
        if (technical != null)
        {
            var expander = new Expander { Header = "Technical details", Margin = new Thickness(28, 8, 0, 0), FontSize = 12 };
            // Exception.ToString includes the type, message, stack trace and inner exceptions. The
            // read-only TextBox still lets the user select and copy that text. Its height is
            // capped at 160 px, and it scrolls beyond that.
            expander.Content = new TextBox
            {
                Text = technical.ToString(), IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 11,
                MaxHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, TextWrapping = TextWrapping.Wrap,
            };
            stack.Children.Add(expander);
        }
        card.Child = stack;
        return card;
    }
}

public static class CzStaleBar
{
    /// <summary>Orange "Out of date" bar with an optional Update button.</summary>
    public static FrameworkElement Create(string reason, Action update)
    {
        var bar = new Border
        {
            CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 8, 8, 8),
        };
        bar.SetResourceReference(Border.BackgroundProperty, "CZ.Brush.Warning100");
        bar.SetResourceReference(Border.BorderBrushProperty, "CZ.Brush.Warning700");
        var row = new DockPanel();
        // The Update button is left out entirely when no callback is given. It is added before the
        // dot and the text so that the right dock takes effect and the text fills the rest.
        if (update != null)
        {
            var btn = new Button { Content = "Update now", Height = 32, Padding = new Thickness(12, 0, 12, 0) };
            btn.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.App");
            btn.Click += (_, _) => update();
            DockPanel.SetDock(btn, Dock.Right);
            row.Children.Add(btn);
        }
        var dot = new Ellipse { Width = 9, Height = 9, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        dot.SetResourceReference(Shape.FillProperty, "CZ.Brush.ClassOrange");
        row.Children.Add(dot);
        // The reason is appended as is, so a null reason leaves just the "Out of date - " prefix.
        row.Children.Add(new TextBlock { Text = "Out of date - " + reason, FontSize = 13, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        bar.Child = row;
        return bar;
    }
}

public static class CzSkeleton
{
    /// <summary>
    /// Builds a column of grey bars that pulse while content loads. The rows argument sets the
    /// number of bars, and zero returns an empty panel.
    /// </summary>
    public static FrameworkElement Create(int rows = 6)
    {
        var stack = new StackPanel();
        // The fixed seed gives every placeholder the same sequence of bar widths, so repeated
        // loads look identical. Widths range from 220 to 599 px, because Next(0, 380) returns 0 to
        // 379.
        var rnd = new Random(7);
        for (int i = 0; i < rows; i++)
        {
            var line = new Rectangle
            {
                Height = 14, RadiusX = 6, RadiusY = 6, Margin = new Thickness(0, 6, 0, 6),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 220 + rnd.Next(0, 380),
            };
            line.SetResourceReference(Shape.FillProperty, "CZ.Brush.SurfaceSunken");
            // Each bar fades from full opacity to 0.45 and back every 1.6 seconds, forever. Start
            // times are staggered by 90 ms per row, so row 3 begins at 270 ms, which produces a
            // rippling wave down the list.
            var anim = new DoubleAnimation(1.0, 0.45, TimeSpan.FromMilliseconds(800)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromMilliseconds(i * 90) };
            line.BeginAnimation(UIElement.OpacityProperty, anim);
            stack.Children.Add(line);
        }
        return stack;
    }
}
