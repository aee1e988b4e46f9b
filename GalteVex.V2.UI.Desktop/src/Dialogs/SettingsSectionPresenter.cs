using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using GalteVex.V2.Core.Settings;
using GalteVex.V2.UI.Desktop.Shell;
using GalteVex.V2.UI.Dialogs;

namespace GalteVex.V2.UI.Desktop.Dialogs;

/// <summary>
/// One entry point for showing a settings section as a float-and-dim modal,
/// preferring the host's <see cref="IOverlayHost"/> and falling back to a
/// standalone window when there isn't one.
/// </summary>
public static class SettingsSectionPresenter
{
    /// <summary>
    /// Shows <paramref name="content"/> as a titled modal anchored at
    /// <paramref name="anchor"/>. Under an overlay host the content is wrapped
    /// in a card with a title bar and a close ✕.
    /// The standalone fallback honors the centralized size-remembering store when
    /// one is supplied.
    /// </summary>
    public static async Task ShowAsync(
        Visual? anchor,
        Control content,
        string title,
        IAppSettingsStore? sizeStore = null,
        string? sizeKey = null)
    {
        // With an overlay host the method returns only after the overlay closes; the window path
        // below is never reached.
        if (OverlayHostLocator.Find(anchor) is { } host)
        {
            // Stretching lets the content fill the card instead of keeping its own alignment
            // inside the dock panel.
            content.HorizontalAlignment = HorizontalAlignment.Stretch;
            content.VerticalAlignment = VerticalAlignment.Stretch;

            var closeButton = new Button { Content = "✕", Padding = new Thickness(8, 2) };
            var header = new DockPanel { Margin = new Thickness(4, 0, 0, 8) };
            // Docking the close button right before adding the title lets the title take the
            // remaining header width.
            DockPanel.SetDock(closeButton, Dock.Right);
            header.Children.Add(closeButton);
            header.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 16,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            });

            var panel = new DockPanel { MinWidth = 300 };
            DockPanel.SetDock(header, Dock.Top);
            panel.Children.Add(header);
            // Added last, the content fills whatever space the docked header leaves in the panel.
            panel.Children.Add(content);

            var card = new Border
            {
                Padding = new Thickness(16),
                CornerRadius = new CornerRadius(12),
                Child = panel,
            };
            OverlayTheme.ApplyCard(card);

            var handle = host.ShowOverlay(card);
            // The close button is the only way out added here; awaiting Closed keeps the caller
            // suspended until then.
            closeButton.Click += (_, _) => handle.Close();
            await handle.Closed;
            return;
        }

        var window = new SettingsSectionDialog { Title = title };
        window.SetBody(content);
        // Size is remembered only when both a store and a non-blank key are given; otherwise the
        // window opens at its default size.
        if (sizeStore is not null && !string.IsNullOrWhiteSpace(sizeKey))
        {
            WindowStatePersistence.Attach(window, sizeStore, sizeKey!);
        }

        // Icon and theme are copied from the owner so the dialog matches the window it opens over.
        if (TopLevel.GetTopLevel(anchor) is Window owner)
        {
            if (owner.Icon is not null)
            {
                window.Icon = owner.Icon;
            }

            var themeVariant = Application.Current?.ActualThemeVariant;
            if (themeVariant is not null)
            {
                window.RequestedThemeVariant = themeVariant;
            }

            await window.ShowDialog(owner);
        }
        else
        {
            // Without an owning window the dialog is modeless, so the returned task completes at
            // once.
            window.Show();
        }
    }
}
