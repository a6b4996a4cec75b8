using System.Windows;
using System.Windows.Controls;

namespace RevitLandscapePlugin.UI.Controls;

/// <summary>
/// Text blocks in the shared typographic styles, as factory methods.
/// </summary>
public static class CzText
{
    /// <summary>
    /// Styles are applied by resource reference so they follow theme changes after creation.
    /// </summary>
    private static TextBlock Create(string text, string styleKey, bool wrap)
    {
        var tb = new TextBlock { Text = text };
        // Wrapping is set locally only when requested, and a local value overrides the style; with
        // wrap false the style's own setting stands.
        if (wrap)
        {
            tb.TextWrapping = TextWrapping.Wrap;
        }

        tb.SetResourceReference(FrameworkElement.StyleProperty, styleKey);
        return tb;
    }

    /// <summary>A number in a stat.</summary>
    public static TextBlock Stat(string text) => Create(text, "CZ.Text.Stat", wrap: false);

    /// <summary>A dialog title.</summary>
    public static TextBlock DialogTitle(string text) => Create(text, "CZ.Text.DialogTitle", wrap: false);

    /// <summary>A section header.</summary>
    public static TextBlock Section(string text) => Create(text, "CZ.Text.Section", wrap: false);

    /// <summary>Ordinary prose. Wraps by default.</summary>
    public static TextBlock Body(string text, bool wrap = true) => Create(text, "CZ.Text.Body", wrap);

    /// <summary>The label voice (fields, stat captions, table headers).</summary>
    public static TextBlock Label(string text) => Create(text, "CZ.Label", wrap: false);

    /// <summary>Small metadata text.</summary>
    public static TextBlock Caption(string text) => Create(text, "CZ.Text.Caption", wrap: false);

    /// <summary>An exact value.</summary>
    public static TextBlock Scientific(string text) => Create(text, "CZ.Text.Scientific", wrap: false);

    /// <summary>A number inside UI chrome or a grid cell.</summary>
    public static TextBlock Numeric(string text) => Create(text, "CZ.Text.Numeric", wrap: false);

    /// <summary>Small explanatory or error text under a field.</summary>
    public static TextBlock Hint(string text, bool isError = false) =>
        Create(text, isError ? "CZ.Hint.Error" : "CZ.Hint", wrap: true);
}
