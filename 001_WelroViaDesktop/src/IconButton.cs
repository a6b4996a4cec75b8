using System.Windows;
using System.Windows.Controls;
using RevitLandscapePlugin.UI.Controls;

namespace WelroVia.Desktop;

/// <summary>A square button that shows one icon of the line set and names its action in a tooltip.</summary>
public sealed class IconButton : Button
{
    private string? _icon;

    public IconButton()
    {
        Width = Height = 36;
        SetResourceReference(StyleProperty, "CZ.Button.Icon");
    }

    /// <summary>The icon's name in the line set, e.g. "plus".</summary>
    public string? Icon
    {
        get => _icon;
        set { _icon = value; Content = value == null ? null : CzIcons.Create(value, 18); }
    }

    /// <summary>What the button does, shown on hover.</summary>
    public string? Tooltip
    {
        get => ToolTip as string;
        set => ToolTip = value;
    }
}
