using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RevitLandscapePlugin.UI.Controls;

/// <summary>
/// The shared base of the analysis result windows: a scrolling body of sections, a quiet status
/// line below the action row and an optional collapsible log. Style and width come from the
/// CZ.Window style and the dialog size resources.
/// </summary>
public abstract class CzAnalysisResultsWindow : Window
{
    protected StackPanel Body { get; }
    protected TextBlock StatusLabel { get; }
    private TextBox? _logBox;
    private Button? _showLogButton;
    private bool _logVisible;

    protected CzAnalysisResultsWindow(string title, double left, double top, CzDialogSize size = CzDialogSize.Medium)
    {
        Title = title;
        SetResourceReference(StyleProperty, "CZ.Window");
        // Resource references, so style and width follow the current resource values; only the
        // height is fixed.
        SetResourceReference(WidthProperty, size == CzDialogSize.Large ? "CZ.Size.DialogL" : "CZ.Size.DialogM");
        Height = 580;
        // Manual placement is required for the Left and Top below to take effect.
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = left;
        Top = top;
        ShowInTaskbar = false;
        Body = new StackPanel { Margin = new Thickness(16) };
        // Sections scroll inside the fixed height instead of stretching the window.
        Content = new ScrollViewer { Content = Body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Created here but shown only by AddButtonRow, so a window that never calls it has no
        // visible status line.
        StatusLabel = CzText.Hint(string.Empty);
    }

    /// <summary>Adds one pre-built block (labels, grids) with a uniform gap below it.</summary>
    protected void AddSection(UIElement element, double bottomMargin = 12)
    {
        if (element is FrameworkElement frameworkElement)
        {
            // Overwrites any margin the element already had.
            frameworkElement.Margin = new Thickness(0, 0, 0, bottomMargin);
        }
        Body.Children.Add(element);
    }

    /// <summary>A collapsible subtle-button log nobody has to read by default, only when something looks wrong.</summary>
    protected void AddLogSection(string logText)
    {
        _showLogButton = CzButtons.Subtle("Show log");
        _showLogButton.HorizontalAlignment = HorizontalAlignment.Left;
        _showLogButton.Click += (s, e) => ToggleLog();
        AddSection(_showLogButton, 0);
        _logBox = new TextBox
        {
            IsReadOnly = true,
            Text = logText,
            TextWrapping = TextWrapping.NoWrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new FontFamily("Consolas"),
            AcceptsReturn = true,
            MinHeight = 120,
            Margin = new Thickness(0, 8, 0, 12),
            Visibility = Visibility.Collapsed,
        };
        // Added directly rather than through AddSection, so its own top and bottom margins
        // survive.
        Body.Children.Add(_logBox);
    }

    private void ToggleLog()
    {
        _logVisible = !_logVisible;
        // Both fields are set in AddLogSection, the only place this method is wired up.
        _logBox!.Visibility = _logVisible ? Visibility.Visible : Visibility.Collapsed;
        _showLogButton!.Content = _logVisible ? "Hide log" : "Show log";
    }

    /// <summary>One right-aligned row of actions then the quiet status line beneath, added last.</summary>
    protected void AddButtonRow(params UIElement[] buttons)
    {
        var row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        for (int i = 0; i < buttons.Length; i++)
        {
            if (buttons[i] is FrameworkElement fe)
            {
                // 8 between buttons and none before the first; the bottom 8 keeps wrapped rows
                // apart.
                fe.Margin = new Thickness(i == 0 ? 0 : 8, 0, 0, 8);
            }
            // A button handed over from a caller's own panel leaves it first.
            if (VisualTreeHelper.GetParent(buttons[i]) is Panel from) from.Children.Remove(buttons[i]);
            row.Children.Add(buttons[i]);
        }
        AddSection(row, 8);
        // StatusLabel is a single element: it is placed once, and stays where it is (a results
        // sheet keeps it in its footer).
        if (StatusLabel.Parent == null) AddSection(StatusLabel, 0);
    }
}

/// <summary>Builds the small styled badge the analysis result windows reuse.</summary>
public static class CzBadgeFactory
{
    public static Border Create(string text, CzBadgeKind kind)
    {
        var badge = new Border { HorizontalAlignment = HorizontalAlignment.Left };
        badge.Child = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        // The style is looked up by resource key, like the windows' own style.
        badge.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Badge");
        Badge.SetKind(badge, kind);
        return badge;
    }
}
