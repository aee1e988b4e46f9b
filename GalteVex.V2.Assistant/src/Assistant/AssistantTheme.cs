/*
 * Makes overlay controls follow app theme resources. ApplyBubble first sets fixed colours and then
 * binds each property to a resource key. Bind captures the current value as the fallback for when
 * a key is missing or holds the wrong type.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace GalteVex.V2.Assistant;

/// <summary>
/// Follows the app theme's resources on the overlay's code-built controls; a key the theme lacks
/// leaves the value already set.
/// </summary>
public static class AssistantTheme
{
    public static void ApplyBubble(Border bubble)
    {
        bubble.Background = Brushes.White;
        bubble.BorderBrush = Brushes.SteelBlue;
        TextElement.SetForeground(bubble, Brushes.Black);
        Bind(bubble, Border.BackgroundProperty, "SukiCardBackground");
        Bind(bubble, Border.BorderBrushProperty, "SukiPrimaryColor");
        Bind(bubble, TextElement.ForegroundProperty, "SukiText");
    }

    public static void Bind(AvaloniaObject target, AvaloniaProperty property, string resourceKey)
    {
        // Targets that are not resource hosts keep their current values.
        if (target is not IResourceHost host) return;
        // Captured before binding, which is why ApplyBubble sets its defaults before calling Bind.
        var fallback = target.GetValue(property);
        target.Bind(property, host.GetResourceObservable(resourceKey, value => value switch
        {
            Color color when typeof(IBrush).IsAssignableFrom(property.PropertyType) => new SolidColorBrush(color),
            null => fallback,
            _ when value == AvaloniaProperty.UnsetValue || !property.PropertyType.IsInstanceOfType(value) => fallback,
            _ => value,
        }));
    }
}
