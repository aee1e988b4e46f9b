/*
 * Keeps a brush property of a control in step with a resource key by resolving the key for the
 * control's current theme variant, both when it joins a logical tree and whenever its variant
 * changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace GalteVex.V2.UI.Desktop.Views;

internal static class DynamicResourceBindingExt
{
    /// <summary>
    /// Resolves SetValue using TryFindResource (re-applied when attached and when the theme variant changes).
    /// </summary>
    public static void SetDynamicResourceBrush(this Control control,
                                               AvaloniaProperty property,
                                               string resourceKey)
    {
        control.AttachedToLogicalTree += (_, _) =>
        {
            // If the key is missing or its value is not an IBrush, the property keeps its previous
            // value.
            if (control.TryFindResource(resourceKey, control.ActualThemeVariant, out var value) &&
                value is IBrush b)
                control.SetValue(property, b);
        };
        control.ActualThemeVariantChanged += (_, _) =>
        {
            if (control.TryFindResource(resourceKey, control.ActualThemeVariant, out var value) &&
                value is IBrush b)
                control.SetValue(property, b);
        };
    }
}
