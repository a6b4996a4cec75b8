/*
 * Registers an attached Kind on any element, defaulting to CzBadgeKind.Type, so a style can read
 * it to pick a badge variant; changing it marks the element for re-render.
 */
using System.Windows;

namespace RevitLandscapePlugin.UI.Controls;

/// <summary>Badge variants (Z33).</summary>
public static class Badge
{
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.RegisterAttached("Kind", typeof(CzBadgeKind), typeof(Badge),
            new FrameworkPropertyMetadata(CzBadgeKind.Type, FrameworkPropertyMetadataOptions.AffectsRender));

    public static void SetKind(DependencyObject element, CzBadgeKind value) => element.SetValue(KindProperty, value);
    public static CzBadgeKind GetKind(DependencyObject element) => (CzBadgeKind)element.GetValue(KindProperty);
}
