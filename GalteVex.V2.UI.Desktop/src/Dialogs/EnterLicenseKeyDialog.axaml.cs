namespace GalteVex.V2.UI.Desktop.Dialogs;

using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using GalteVex.V2.UI.Dialogs;

public partial class EnterLicenseKeyDialog : Window
{
    /// <summary>
    /// Stays null unless Apply accepts non-empty text, so Cancel or closing the window returns
    /// null.
    /// </summary>
    private string? _result;

    /// <summary>
    /// Prompts the user for a license GUID. Returns the trimmed value, or
    /// <c>null</c> if they cancelled.
    ///
    /// The <paramref name="owner"/> window parents the dialog and supplies
    /// its icon; the theme follows the application's current theme variant.
    /// </summary>
    public static async Task<string?> ShowAsync(Window owner)
    {
        var dlg = new EnterLicenseKeyDialog();
        var currentTheme = Avalonia.Application.Current?.ActualThemeVariant;
        // The new window has no parent theme scope, so the app's current variant is copied onto
        // it.
        if (currentTheme is not null) dlg.RequestedThemeVariant = currentTheme;
        if (owner.Icon is not null) dlg.Icon = owner.Icon;

        // Completes only after Close(), so _result is final when read below.
        await dlg.ShowDialog(owner);
        return dlg._result;
    }

    /// <summary>
    /// Overlay variant: renders an inline overlay instead of spawning a
    /// new top-level window when an overlay host can be found for
    /// <paramref name="anchor"/>.
    /// </summary>
    public static Task<string?> ShowAsync(Visual anchor)
    {
        var host = OverlayHostLocator.Find(anchor);
        if (host is not null) return ShowOverlayAsync(host);

        // Fall back to the window path if no overlay host was found.
        if (TopLevel.GetTopLevel(anchor) is Window owner) return ShowAsync(owner);
        // With neither an overlay host nor a Window root, nothing is shown and the result is the
        // same as a cancel.
        return Task.FromResult<string?>(null);
    }

    private static Task<string?> ShowOverlayAsync(IOverlayHost host)
    {
        var tcs = new TaskCompletionSource<string?>();

        var title = new TextBlock
        {
            Text = "Paste your license key (GUID)",
            FontSize = 14,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
        };
        var keyBox = new TextBox
        {
            Watermark = "00000000-0000-0000-0000-000000000000",
        };
        var status = new TextBlock { Opacity = 0.8, FontSize = 12, TextWrapping = TextWrapping.Wrap };

        var cancel = new Button
        {
            Content = "Cancel", MinWidth = 100, Padding = new Avalonia.Thickness(16, 8),
        };
        var apply = new Button
        {
            Content = "Apply", MinWidth = 100, Padding = new Avalonia.Thickness(16, 8),
        };
        apply.Classes.Add("Flat");
        apply.Classes.Add("Accent");

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { cancel, apply },
        };

        // The fixed colour is used only when the theme brush cannot be resolved.
        var card = new Border
        {
            Background = ResolveBrush("SukiCardBackground")
                ?? new SolidColorBrush(Color.FromRgb(42, 42, 46)),
            CornerRadius = new Avalonia.CornerRadius(10),
            Padding = new Avalonia.Thickness(24),
            MinWidth = 360, MaxWidth = 460,
            Child = new StackPanel
            {
                Spacing = 14,
                Children = { title, keyBox, status, buttonRow },
            },
        };
        OverlayTheme.ApplyCard(card);
        var handle = host.ShowOverlay(card);

        // The result is set before Close() so the Closed continuation only
        // resolves null when the overlay was dismissed some other way.
        cancel.Click += (_, _) =>
        {
            tcs.TrySetResult(null);
            handle.Close();
        };
        apply.Click += (_, _) =>
        {
            // Text may be null, and whitespace-only input trims to empty, so both are refused.
            // Only emptiness is checked; the text is not parsed as a GUID.
            var value = keyBox.Text?.Trim() ?? string.Empty;
            if (value.Length == 0)
            {
                status.Text = "Enter a license key to continue.";
                return;
            }
            tcs.TrySetResult(value);
            handle.Close();
        };
        // TrySetResult makes this a no-op once Apply or Cancel has resolved the task, so only
        // other kinds of dismissal produce null here.
        handle.Closed.ContinueWith(_ => tcs.TrySetResult(null),
            System.Threading.Tasks.TaskScheduler.Default);
        return tcs.Task;
    }

    /// <summary>
    /// Returns null if there is no application, the key is absent, or the resource is not a brush.
    /// </summary>
    private static Avalonia.Media.IBrush? ResolveBrush(string key)
    {
        if (Avalonia.Application.Current is { } app
            && app.TryGetResource(key, app.ActualThemeVariant, out var value)
            && value is Avalonia.Media.IBrush b)
            return b;
        return null;
    }

    public EnterLicenseKeyDialog()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void ApplyClicked(object? sender, RoutedEventArgs e)
    {
        // A missing KeyBox reads as empty, so the dialog stays open rather than returning nothing.
        var text = this.FindControl<TextBox>("KeyBox")?.Text?.Trim() ?? string.Empty;
        if (text.Length == 0)
        {
            // Empty => refuse and keep dialog open so the user knows why.
            var status = this.FindControl<TextBlock>("StatusText");
            if (status is not null) status.Text = "Enter a license key to continue.";
            return;
        }
        _result = text;
        Close();
    }

    private void CancelClicked(object? sender, RoutedEventArgs e) => Close();
}
