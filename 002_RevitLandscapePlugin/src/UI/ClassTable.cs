using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using RevitLandscapePlugin.UI.Controls;

namespace RevitLandscapePlugin.UI;

/// <summary>
/// Shared pieces for the analysis-result sheets: the coloured class-column cell, a generic
/// text column (numeric cells right-aligned), the small legend row, and opening an exported file.
/// </summary>
internal static class ClassTable
{
    /// <summary>A coloured class cell: the row's colour as background, white semi-bold text.</summary>
    public static DataGridTextColumn Colored(string header, string textKey, string hexKey)
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(6, 2, 6, 2)));
        // The row is a string dictionary, so the hex arrives as text and WPF's type conversion
        // turns it into a brush. A string it can't parse leaves the cell without a background.
        style.Setters.Add(new Setter(TextBlock.BackgroundProperty, new Binding("[" + hexKey + "]")));
        style.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.White));
        style.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
        // ElementStyle applies only to the displayed cell, not to the editing box.
        return new DataGridTextColumn { Header = header, Binding = new Binding("[" + textKey + "]"), ElementStyle = style };
    }

    public static DataGridTextColumn Text(string header, string key, bool numeric = false)
    {
        if (!numeric)
        {
            return new DataGridTextColumn { Header = header, Binding = new Binding("[" + key + "]") };
        }
        // Numeric columns go to the shared results-table column builder, which takes the
        // already-bracketed indexer path.
        return Controls.CzResultsTable.TextColumn(header, "[" + key + "]", numeric: true);
    }

    public static FrameworkElement Legend(params (string Hex, string Label)[] items) =>
        Legend((IEnumerable<(string Hex, string Label)>)items);

    /// <summary>A wrapping row of colour swatches and labels, for the legend under a verdict.</summary>
    public static FrameworkElement Legend(IEnumerable<(string Hex, string Label)> items)
    {
        var panel = new WrapPanel();
        foreach (var (hex, label) in items)
        {
            var item = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 0) };
            item.Children.Add(new Border
            {
                Width = 14, Height = 14, CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, 5, 0),
                Background = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!,
            });
            item.Children.Add(CzText.Hint(label, false));
            panel.Children.Add(item);
        }
        return panel;
    }

    /// <summary>Opens a file with the OS default application (best effort).</summary>
    public static void Open(string path)
    {
        // On .NET 8, UseShellExecute must be true to open a document with its associated app.
        // Every failure is swallowed, so callers can't tell whether the file opened.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch { }
    }
}
