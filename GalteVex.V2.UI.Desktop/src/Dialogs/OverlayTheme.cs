using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace GalteVex.V2.UI.Dialogs;

/// <summary>The one look of overlay cards and their buttons, on the theme's Suki* resources.</summary>
public static class OverlayTheme
{
    public static void ApplyCard(Control card)
    {
        if (card is Border border)
        {
            // A background the caller set is kept. Only an unset one follows the theme resource.
            if (border.Background is null)
                border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SukiCardBackground"));
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("SukiBorderBrush"));
            border.BorderThickness = new Thickness(1);
            border.BoxShadow = BoxShadows.Parse("0 8 32 0 #50000000");
        }
        // Bound on any control, not only a Border, so text follows theme changes.
        card.Bind(TextElement.ForegroundProperty, card.GetResourceObservable("SukiText"));
    }

    public static void ApplyButton(Button button, bool primary)
    {
        // Keeps a larger MinWidth set by the caller. 100 is only the floor.
        button.MinWidth = Math.Max(button.MinWidth, 100);
        button.Padding = new Thickness(16, 8);
        button.Classes.Add("Flat");
        if (primary)
            button.Classes.Add("Accent");
    }
}
