using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalteVex.V2.Localization;

namespace GalteVex.V2.UI.Dialogs;

/// <summary>A message with Cancel and a confirm button, as an overlay under an overlay host, else as a modal window.</summary>
public static class ConfirmDialog
{
    /// <summary>True only when the confirm button was pressed.</summary>
    public static async Task<bool> ShowAsync(Visual anchor, string message, string confirmText)
    {
        // The result is set once. TrySetResult lets the later close paths run without throwing.
        var tcs = new TaskCompletionSource<bool>();
        var cancel = new Button { Content = Tr.Current?.Get("Common.Cancel") ?? "Cancel" };
        var confirm = new Button { Content = confirmText };
        OverlayTheme.ApplyButton(cancel, primary: false);
        OverlayTheme.ApplyButton(confirm, primary: true);
        var card = new Border
        {
            Padding = new Thickness(24),
            CornerRadius = new CornerRadius(10),
            MinWidth = 320,
            MaxWidth = 480,
            Child = new StackPanel
            {
                Spacing = 16,
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { cancel, confirm },
                    },
                },
            },
        };
        OverlayTheme.ApplyCard(card);

        if (OverlayHostLocator.Find(anchor) is { } host)
        {
            var handle = host.ShowOverlay(card);
            cancel.Click += (_, _) => { tcs.TrySetResult(false); handle.Close(); };
            confirm.Click += (_, _) => { tcs.TrySetResult(true); handle.Close(); };
            // Closing the overlay any other way (Escape, a backdrop click) gives false. After a
            // button click the result is already set, and this does nothing.
            _ = handle.Closed.ContinueWith(_ => tcs.TrySetResult(false), TaskScheduler.Default);
            return await tcs.Task;
        }

        // With no overlay host and no owning window, nothing is shown and the answer is false.
        if (TopLevel.GetTopLevel(anchor) is not Window owner)
            return false;
        var window = new Window
        {
            Content = card,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Icon = owner.Icon,
        };
        // Cancel only closes. The false result comes after ShowDialog returns, which also covers
        // the window's own close button.
        cancel.Click += (_, _) => window.Close();
        confirm.Click += (_, _) => { tcs.TrySetResult(true); window.Close(); };
        await window.ShowDialog(owner);
        tcs.TrySetResult(false);
        return await tcs.Task;
    }
}
