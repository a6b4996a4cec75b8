using System.Collections.Generic;
using System.Windows.Controls;
using RevitLandscapePlugin.Core.Models;
using RevitLandscapePlugin.Services;

namespace RevitLandscapePlugin.UI.Controls;

/// <summary>
/// The picker of a table column's submission field: "(do not import)" first, then every field a
/// species can carry. An entry's Tag is its field path; "(do not import)" has none.
/// </summary>
public static class CzPick
{
    /// <summary>The field paths offered, set by the import window from its example species.</summary>
    public static IList<string> Fields { get; set; } = new List<string>();

    /// <summary>The field a column header names, or null when no single field matches.</summary>
    public static string? GuessField(string header) => SpeciesTableImport.Guess(header, Fields);

    /// <summary>A picker over <see cref="Fields"/> with the given field selected, or "(do not
    /// import)" when it is null or not offered.</summary>
    public static ComboBox Field(string? selected)
    {
        var pick = new ComboBox { MinWidth = 180, MaxDropDownHeight = 360 };
        pick.Items.Add(new ComboBoxItem { Content = Tr.T("(do not import)") });
        pick.SelectedIndex = 0;
        foreach (var field in Fields)
        {
            var item = new ComboBoxItem { Content = field, Tag = field };
            pick.Items.Add(item);
            if (field == selected) pick.SelectedItem = item;
        }
        return pick;
    }
}
