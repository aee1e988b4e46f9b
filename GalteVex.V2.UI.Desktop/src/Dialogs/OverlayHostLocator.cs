using Avalonia;
using Avalonia.VisualTree;

namespace GalteVex.V2.UI.Dialogs;

public static class OverlayHostLocator
{
    /// <summary>The nearest overlay host at or above <paramref name="anchor"/> in the visual tree, or null.</summary>
    public static IOverlayHost? Find(Visual? anchor)
    {
        for (var v = anchor; v is not null; v = v.GetVisualParent())
        {
            if (v is IOverlayHost host)
                return host;
        }
        return null;
    }
}
