/*
 * The attached Key property mirrors keyed controls into ElementRegistry.Shared. Changing a key
 * unregisters the old value and registers the new one. A control leaving the visual tree
 * unregisters its current key. A private Hooked flag keeps the detach handler subscribed at most
 * once per control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace GalteVex.V2.AppUse.Desktop;

public static class AppUseAttached
{
    public static readonly AttachedProperty<string?> KeyProperty =
        AvaloniaProperty.RegisterAttached<Control, string?>(
            name: "Key",
            ownerType: typeof(AppUseAttached));

    private static readonly AttachedProperty<bool> HookedProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>(
            name: "Hooked",
            ownerType: typeof(AppUseAttached));

    public static string? GetKey(Control control) => control.GetValue(KeyProperty);
    public static void SetKey(Control control, string? value) => control.SetValue(KeyProperty, value);

    static AppUseAttached()
    {
        // The class handler fires for Key changes on any Control, so setting the key in markup or
        // in code both register it.
        KeyProperty.Changed.AddClassHandler<Control>(OnKeyChanged);
    }

    private static void OnKeyChanged(Control control, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.OldValue is string oldKey && oldKey.Length > 0)
        {
            ElementRegistry.Shared.Unregister(oldKey);
        }
        if (args.NewValue is string newKey && newKey.Length > 0)
        {
            ElementRegistry.Shared.Register(newKey, control);
            // Without this flag, each key change would add another DetachedFromVisualTree
            // subscription.
            if (!control.GetValue(HookedProperty))
            {
                control.SetValue(HookedProperty, true);
                control.DetachedFromVisualTree += OnDetached;
            }
        }
    }

    private static void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is Control { } control)
        {
            var key = GetKey(control);
            if (key is { Length: > 0 })
            {
                ElementRegistry.Shared.Unregister(key);
            }
        }
    }
}
