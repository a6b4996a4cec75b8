using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RevitLandscapePlugin.Services;

namespace RevitLandscapePlugin.UI;

/// <summary>
/// Tooltips for the plant library. This attaches a tooltip from the translation file
/// (<c>tip.&lt;key&gt;</c>) to any labelled control in a panel - its label text and the
/// control in the next form column.
/// </summary>
public static class LibraryTips
{
    /// <summary>Attaches tooltips to every labelled row under <paramref name="root"/>.</summary>
    public static void Apply(DependencyObject root)
    {
        if (root is null) return;
        if (root is TextBlock tb)
        {
            Attach(tb, tb.Text);
        }
        else if (root is CheckBox cb && cb.Content is string s)
        {
            Attach(cb, s);
        }
        // Recurses through the whole logical tree, so labels nested at any depth get tips.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            Apply(child);
    }

    private static void Attach(FrameworkElement element, string text)
    {
        // A control that already has a tooltip keeps it, so calling Apply again replaces nothing.
        if (string.IsNullOrWhiteSpace(text) || element.ToolTip is not null) return;
        var tip = TipFor(text.Trim());
        if (tip is null) return;
        element.ToolTip = Bubble(tip);
        element.Cursor = System.Windows.Input.Cursors.Help;
        // Keeps the tip open for 30 s (30000 ms) so longer text can be read.
        ToolTipService.SetShowDuration(element, 30000);
        // Only labels placed directly in a Grid pass the tip on to their field.
        if (element.Parent is Grid g)
        {
            // The field control sits in the next column of the same row.
            int row = Grid.GetRow(element), col = Grid.GetColumn(element);
            foreach (var other in g.Children.OfType<FrameworkElement>()
                                     .Where(c => Grid.GetRow(c) == row && Grid.GetColumn(c) == col + 1 && c.ToolTip is null))
            {
                // Each control gets its own TextBlock, because a WPF element can have only one
                // parent.
                other.ToolTip = Bubble(tip);
                ToolTipService.SetShowDuration(other, 30000);
            }
        }
    }

    /// <summary>
    /// The tip for a label, trying in order: its language-neutral key ("tip." + key),
    /// then the text itself ("tip." + text).
    /// </summary>
    private static string TipFor(string text)
    {
        // Trying the neutral key first lets one tip serve the label in every language. When
        // neither key exists, the result is null and no tip is attached.
        var key = LocalizationService.KeyOf(text);
        if (key is not null && LocalizationService.Has("tip." + key))
            return LocalizationService.T("tip." + key);
        return LocalizationService.Has("tip." + text)
            ? LocalizationService.T("tip." + text)
            : null;
    }

    /// <summary>
    /// Wrapping at 380 px stops long tips from stretching into a single wide line.
    /// </summary>
    private static object Bubble(string text) => new TextBlock
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = 380,
    };
}
