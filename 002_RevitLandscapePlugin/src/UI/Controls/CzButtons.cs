/*
 * Builds WPF buttons whose look comes from named style resources. Each factory sets the content,
 * then binds Style to one key such as CZ.Button.Primary by resource reference. The style is
 * therefore resolved from whatever dictionary is in scope where the button ends up, not when it is
 * created. The App variants go through a private helper, and the others repeat the same two steps
 * inline.
 */
using System.Windows;
using System.Windows.Controls;

namespace RevitLandscapePlugin.UI.Controls;

/// <summary>Typed button factories. Dialogs should use these for the OK/Cancel pair so
/// every dialog looks identical.</summary>
public static class CzButtons
{
    public static Button Primary(string text)
    {
        // Because this is a resource reference rather than a one-time lookup, the button takes the
        // style once it joins a tree whose resources define the key. It also follows later changes
        // to that resource.
        var b = new Button { Content = text }; b.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.Primary");
        return b;
    }

    public static Button Secondary(string text)
    {
        var b = new Button { Content = text }; b.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button");
        return b;
    }

    public static Button Subtle(string text)
    {
        var b = new Button { Content = text }; b.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.Subtle");
        return b;
    }

    public static Button Danger(string text)
    {
        var b = new Button { Content = text }; b.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.Danger");
        return b;
    }

    /// <summary>App-button variants for dashboards / pane cards.</summary>
    public static Button App(string text)        => Styled(text, "CZ.Button.App");
    public static Button AppPrimary(string text) => Styled(text, "CZ.Button.App.Primary");
    public static Button AppGhost(string text)   => Styled(text, "CZ.Button.App.Ghost");

    /// <summary>Icon button. Pass an icon glyph as content.</summary>
    public static Button Icon(object content, string tooltip)
    {
        // Content is typed as object, so the glyph can be text or any element; the tooltip is the
        // only text the button carries.
        var b = new Button { Content = content, ToolTip = tooltip };
        b.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Button.Icon");
        return b;
    }

    private static Button Styled(string text, string style)
    {
        var b = new Button { Content = text }; b.SetResourceReference(FrameworkElement.StyleProperty, style);
        return b;
    }
}
