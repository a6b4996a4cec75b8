/*
 * Builds an info-bar item in code: a Grid holding a kind-specific icon glyph, wrapping
 * lead-plus-explanation text and an optional action, inside a ContentControl styled by the
 * "CZ.InfoBar" resource. The icon colour and style are dynamic resource references, so the loaded
 * theme supplies them. The wrapper also carries the InfoBar attached Kind so its style can vary
 * per kind.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace RevitLandscapePlugin.UI.Controls;

/// <summary>Inline info bar item (Z33).</summary>
public static class CzInfoBar
{
    /// <summary>
    /// Colored icon + bold lead phrase; the explanation (regular weight) follows when supplied.
    /// `action`, when supplied, renders right-aligned at the row's far end.
    /// </summary>
    public static FrameworkElement Create(CzInfoBarKind kind, string leadPhrase, string? explanation = null, FrameworkElement? action = null)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The third Auto column is added only with an action; without one the star-width text
        // column takes all remaining width.
        if (action != null)
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new TextBlock
        {
            Text = IconGlyph(kind),
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        // A resource reference, not a fixed brush, lets the glyph colour follow whichever theme
        // dictionary is loaded.
        icon.SetResourceReference(TextBlock.ForegroundProperty, IconBrushKey(kind));
        Grid.SetColumn(icon, 0);
        row.Children.Add(icon);

        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Inlines.Add(new Run(leadPhrase) { FontWeight = FontWeights.SemiBold });
        if (!string.IsNullOrEmpty(explanation))
            text.Inlines.Add(new Run(" " + explanation));
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        if (action != null)
        {
            // Replaces any margin the caller set on the action, leaving an 8-unit gap after the
            // text.
            action.Margin = new Thickness(8, 0, 0, 0);
            action.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(action, 2);
            row.Children.Add(action);
        }

        var item = new ContentControl { Content = row };
        item.SetResourceReference(FrameworkElement.StyleProperty, "CZ.InfoBar");
        // Kind is set on the wrapper, the element the CZ.InfoBar style applies to, so the style
        // can read it.
        InfoBar.SetKind(item, kind);
        return item;
    }

    /// <summary>
    /// Any kind besides Warn, Error and Ok, Info included, falls to the default glyph; IconBrushKey
    /// maps kinds the same way.
    /// </summary>
    private static string IconGlyph(CzInfoBarKind kind) => kind switch
    {
        CzInfoBarKind.Warn => "⚠",  // ⚠
        CzInfoBarKind.Error => "✕",  // ✕
        CzInfoBarKind.Ok => "✓",  // ✓
        _ => "ⓘ"              // ⓘ
    };

    private static string IconBrushKey(CzInfoBarKind kind) => kind switch
    {
        CzInfoBarKind.Warn => "CZ.Brush.Warning700",
        CzInfoBarKind.Error => "CZ.Brush.Danger600",
        CzInfoBarKind.Ok => "CZ.Brush.Canopy700",
        _ => "CZ.Brush.Water600"
    };
}

/// <summary>Attached Kind for the info bar's per-kind styling (Z33).</summary>
public static class InfoBar
{
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.RegisterAttached("Kind", typeof(CzInfoBarKind), typeof(InfoBar),
            new FrameworkPropertyMetadata(CzInfoBarKind.Info, FrameworkPropertyMetadataOptions.AffectsRender));

    public static void SetKind(DependencyObject element, CzInfoBarKind value) => element.SetValue(KindProperty, value);
    public static CzInfoBarKind GetKind(DependencyObject element) => (CzInfoBarKind)element.GetValue(KindProperty);
}
