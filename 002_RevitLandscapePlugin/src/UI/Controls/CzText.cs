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

    /// <summary>Ordinary prose. Wraps by default; html reads &lt;b&gt;, &lt;i&gt; and &lt;br&gt; and
    /// entities, muted takes the quieter ink and bold the semibold weight.</summary>
    public static TextBlock Body(string text, bool wrap = true, bool html = false, bool muted = false, bool bold = false)
    {
        var tb = Create(text, "CZ.Text.Body", wrap);
        if (html) Markup(tb, text);
        if (muted) tb.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
        if (bold) tb.FontWeight = FontWeights.SemiBold;
        return tb;
    }

    /// <summary>The label voice (fields, stat captions, table headers).</summary>
    public static TextBlock Label(string text) => Create(text, "CZ.Label", wrap: false);

    /// <summary>Small metadata text.</summary>
    public static TextBlock Caption(string text) => Create(text, "CZ.Text.Caption", wrap: false);

    /// <summary>An exact value.</summary>
    public static TextBlock Scientific(string text) => Create(text, "CZ.Text.Scientific", wrap: false);

    /// <summary>A number inside UI chrome or a grid cell.</summary>
    public static TextBlock Numeric(string text) => Create(text, "CZ.Text.Numeric", wrap: false);

    /// <summary>Small explanatory or error text under a field.</summary>
    public static TextBlock Hint(string text, bool isError = false, bool wrap = true, bool html = false, bool warning = false, bool muted = false)
    {
        var tb = Create(text, isError ? "CZ.Hint.Error" : "CZ.Hint", wrap);
        // The style wraps a hint; a hint asked not to wrap stays on one line.
        if (!wrap) tb.TextWrapping = TextWrapping.NoWrap;
        if (html) Markup(tb, text);
        if (warning) tb.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.Warning700");
        if (muted) tb.SetResourceReference(TextBlock.ForegroundProperty, "CZ.Brush.InkMuted");
        return tb;
    }

    /// <summary>
    /// Replaces the plain text with runs: &lt;b&gt; bold, &lt;i&gt; italic, &lt;br&gt; a line break,
    /// any other tag dropped and entities decoded. "A &lt;b&gt;dry&lt;/b&gt; site" gives "A ", a bold
    /// "dry" and " site".
    /// </summary>
    private static void Markup(TextBlock tb, string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0 && text.IndexOf('&') < 0) return;
        tb.Inlines.Clear();
        bool bold = false, italic = false;
        foreach (var part in System.Text.RegularExpressions.Regex.Split(text, "(<[^>]+>)"))
        {
            if (part.StartsWith("<", System.StringComparison.Ordinal))
            {
                var tag = part.Trim('<', '>', '/', ' ').ToLowerInvariant();
                bool closing = part.StartsWith("</", System.StringComparison.Ordinal);
                if (tag is "b" or "strong") bold = !closing;
                else if (tag is "i" or "em") italic = !closing;
                else if (tag == "br") tb.Inlines.Add(new System.Windows.Documents.LineBreak());
                continue;
            }
            if (part.Length == 0) continue;
            var run = new System.Windows.Documents.Run(System.Net.WebUtility.HtmlDecode(part));
            if (bold) run.FontWeight = FontWeights.SemiBold;
            if (italic) run.FontStyle = FontStyles.Italic;
            tb.Inlines.Add(run);
        }
    }
}
