using System.Windows.Controls;
using RevitLandscapePlugin.UI.Controls;
using Tr = RevitLandscapePlugin.Services.Tr;

namespace WelroVia.Desktop;

/// <summary>
/// One line of typed text in the product's own dialog, for small questions such as
/// a new zone's name.
/// </summary>
public sealed class Prompt : CzDialogWindow
{
    private readonly TextBox _box;

    /// <summary>
    /// Private: callers go through Ask, which reads the result.
    /// </summary>
    private Prompt(string title, string label, string value)
        : base(title, null, CzDialogSize.Small)
    {
        var grid = CzFormGrid.Create();
        _box = CzFormGrid.AddTextRow(grid, label, value);
        AddBodySection(grid);

        var cancel = CzButtons.Secondary("Cancel");
        cancel.IsCancel = true;
        var ok = CzButtons.Primary("OK");
        ok.IsDefault = true;
        ok.Click += (_, _) => DialogResult = true;
        SetFooterButtons(cancel, ok);
        // Focusing and selecting the text on load lets typing replace the default value at once.
        Loaded += (_, _) => { _box.Focus(); _box.SelectAll(); };
    }

    /// <summary>The typed value, or null when cancelled or left empty.</summary>
    public static string? Ask(System.Windows.Window owner, string title, string label, string value)
    {
        var dlg = new Prompt(title, label, value) { Owner = owner };
        // The text is trimmed. Cancel, or text that is empty or only whitespace, gives null.
        return dlg.ShowDialog() == true ? dlg._box.Text.Trim() is { Length: > 0 } t ? t : null : null;
    }
}
