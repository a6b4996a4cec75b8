using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace RevitLandscapePlugin.UI.Controls;

/// <summary>Two-column form grid: label column (min 160px) beside a 180px input,
/// 8px row gap.</summary>
public static class CzFormGrid
{
    public static Grid Create()
    {
        var grid = new Grid();
        // The label column takes the remaining width but never less than 160px; the input column
        // is fixed at 180px.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 160 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        return grid;
    }

    /// <param name="unit">Stored in the input's Tag.</param>
    public static TextBox AddNumericRow(Grid grid, string label, string? unit = null, string initialValue = "", string? hint = null)
    {
        // Rows are appended: the new row index is the current row count, so fields appear in call
        // order.
        int row = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var labelCell = CzText.Label(label);
        labelCell.Margin = new Thickness(0, 0, 8, 8);
        Grid.SetRow(labelCell, row);
        Grid.SetColumn(labelCell, 0);
        grid.Children.Add(labelCell);

        var box = new TextBox { Text = initialValue, Tag = unit, Margin = new Thickness(0, 0, 0, 8) };
        box.SetResourceReference(FrameworkElement.StyleProperty, "CZ.TextBox.Numeric");
        Grid.SetRow(box, row);
        Grid.SetColumn(box, 1);
        grid.Children.Add(box);

        if (!string.IsNullOrEmpty(hint))
        {
            int hintRow = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var hintText = CzText.Hint(hint!, html: false);
            // The hint sits in its own row under the input; the -4 top margin offsets the input's
            // 8px bottom margin, leaving a 4px gap.
            hintText.Margin = new Thickness(0, -4, 0, 8);
            Grid.SetRow(hintText, hintRow);
            Grid.SetColumn(hintText, 1);
            grid.Children.Add(hintText);
        }

        return box;
    }

    public static TextBox AddTextRow(Grid grid, string label, string initialValue = "", string? unit = null)
    {
        // Reuses the numeric row and then left-aligns the text; the box still carries the
        // CZ.TextBox.Numeric style, and a null unit leaves Tag null.
        var box = AddNumericRow(grid, label, unit!, initialValue);
        box.TextAlignment = TextAlignment.Left;
        return box;
    }

    /// <summary>A row with a drop-down of the given choices; each item shows its text and carries
    /// its value in Tag. Nothing is selected until the caller sets SelectedIndex.</summary>
    public static ComboBox AddSelectRow(Grid grid, string label, IEnumerable<(string Text, object Value)> choices)
    {
        var combo = new ComboBox();
        foreach (var (text, value) in choices)
            combo.Items.Add(new ComboBoxItem { Content = text, Tag = value });
        AddControlRow(grid, label, combo);
        return combo;
    }

    /// <summary>A row with a drop-down of text options, the given one selected; each item carries
    /// its text in Tag. A unit, when given, stands after the drop-down.</summary>
    public static ComboBox AddChoiceRow(Grid grid, string label, string? unit, IList<string> options, string? selected)
    {
        var combo = new ComboBox { MinWidth = 120 };
        foreach (var option in options)
        {
            var item = new ComboBoxItem { Content = option, Tag = option };
            combo.Items.Add(item);
            if (option == selected) combo.SelectedItem = item;
        }
        if (string.IsNullOrEmpty(unit))
        {
            AddControlRow(grid, label, combo);
            return combo;
        }
        var row = new DockPanel();
        var caption = CzText.Caption(unit!);
        caption.Margin = new Thickness(6, 0, 0, 0);
        caption.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(caption, Dock.Right);
        row.Children.Add(caption);
        row.Children.Add(combo);
        AddControlRow(grid, label, row);
        return combo;
    }

    /// <summary>A section title across both columns; a plain grid gets the form's two columns
    /// first.</summary>
    public static void AddSection(Grid grid, string title)
    {
        if (grid.ColumnDefinitions.Count == 0)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 160 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        }
        int row = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var header = CzText.Section(title);
        header.Margin = new Thickness(0, row == 0 ? 0 : 8, 0, 8);
        Grid.SetRow(header, row);
        Grid.SetColumnSpan(header, 2);
        grid.Children.Add(header);
    }

    /// <summary>Row whose value cell holds an arbitrary control (ComboBox, checkbox stack...).</summary>
    public static void AddControlRow(Grid grid, string label, UIElement control)
    {
        int row = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var labelCell = CzText.Label(label);
        labelCell.Margin = new Thickness(0, 0, 8, 8);
        Grid.SetRow(labelCell, row);
        Grid.SetColumn(labelCell, 0);
        grid.Children.Add(labelCell);

        // Any existing margin on the control is replaced by the 8px bottom gap used by the other
        // rows.
        if (control is FrameworkElement fe)
            fe.Margin = new Thickness(0, 0, 0, 8);
        Grid.SetRow(control, row);
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
    }
}
