using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace GalteVex.V2.UI.Controls;

/// <summary>Shows flyouts built in code, one at a time.</summary>
public static class ManagedFlyout
{
    private static FlyoutBase? s_current;

    /// <summary>
    /// Closes the flyout shown before, then shows <paramref name="flyout"/> at
    /// <paramref name="target"/>, at the pointer when <paramref name="atPointer"/> is true.
    /// </summary>
    public static void Show(FlyoutBase flyout, Control target, bool atPointer)
    {
        if (s_current is { } previous && !ReferenceEquals(previous, flyout))
            previous.Hide();
        s_current = flyout;
        if (flyout is PopupFlyoutBase popup)
            popup.ShowAt(target, atPointer);
        else
            flyout.ShowAt(target);
    }
}
