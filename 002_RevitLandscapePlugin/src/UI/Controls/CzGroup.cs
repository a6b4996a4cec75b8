using System.Windows;
using System.Windows.Controls;

namespace RevitLandscapePlugin.UI.Controls;

/// <summary>Titled surface group — the standard wrapper for data sections in dialogs
/// and panes, styled with CZ.Group.</summary>
public static class CzGroup
{
    public static GroupBox Create(string header, UIElement content)
    {
        var group = new GroupBox { Header = header, Content = content };
        group.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Group");
        return group;
    }

    /// <summary>Header with a trailing action element at the right of the title.
    /// GroupBox's Header takes any object, so a Grid fits directly.</summary>
    public static GroupBox CreateWithHeaderAction(string title, UIElement headerAction, UIElement content)
    {
        var headerGrid = new Grid();
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var titleText = new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(titleText, 0);
        headerGrid.Children.Add(titleText);
        // The action element is added as a child of the header grid, so it must not already have a
        // parent.
        Grid.SetColumn(headerAction, 1);
        headerGrid.Children.Add(headerAction);

        // The cast routes the call to the private object-header overload rather than the public
        // string one.
        return Create((object)headerGrid, content);
    }

    private static GroupBox Create(object header, UIElement content)
    {
        var group = new GroupBox { Header = header, Content = content };
        group.SetResourceReference(FrameworkElement.StyleProperty, "CZ.Group");
        return group;
    }
}
