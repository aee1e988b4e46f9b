using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using GalteVex.V2.Core.Server;
using GalteVex.V2.UI.Desktop;
using GalteVex.V2.UI.Dialogs;

namespace GalteVex.V2.UI.Desktop.Dialogs;

/// <summary>
/// Trust-on-first-use prompt shown when connecting to a server we haven't
/// pinned an identity for yet.
///
/// Displays the server's fingerprint, mode, and name in plain text. If the admin published
/// an API key requirement, asks for the key upfront.
/// </summary>
public partial class ServerTrustDialog : Window
{
    private bool _accepted;
    private string? _apiKey;

    public ServerTrustDialog()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// False until Trust is clicked. Cancel and closing the window leave it false.
    /// </summary>
    public bool Accepted => _accepted;
    public string? ApiKey => _apiKey;

    /// <summary>
    /// Static helper so the page can: `(bool ok, string? apiKey) = await ServerTrustDialog.ShowAsync(owner, url, policy, requiresKey);`
    /// </summary>
    public static async Task<(bool Accepted, string? ApiKey)> ShowAsync(
        Window owner, string url, ServerPolicy policy, bool requiresApiKey)
    {
        var dlg = new ServerTrustDialog();

        // Populate views by name (XAML names from x:Name="..."). For static
        // readonly content we set FindControl text directly.
        dlg.FindControl<TextBlock>("NameText")!.Text = string.IsNullOrEmpty(policy.ServerName) ? "(unnamed server)" : policy.ServerName;
        dlg.FindControl<TextBlock>("UrlText")!.Text = url;
        // Uses the invariant culture so the uppercased mode does not change with the user's
        // locale.
        dlg.FindControl<TextBlock>("ModeText")!.Text = policy.GovernanceMode.ToUpperInvariant();
        dlg.FindControl<TextBlock>("FingerprintText")!.Text = policy.Fingerprint;
        dlg.FindControl<TextBlock>("VersionText")!.Text = policy.Version;

        // API key field only relevant when the server requires one.
        dlg.FindControl<StackPanel>("ApiKeyPanel")!.IsVisible = requiresApiKey;

        if (owner.Icon is not null)
            dlg.Icon = owner.Icon;

        var variant = Avalonia.Application.Current?.ActualThemeVariant;
        if (variant is not null)
            dlg.RequestedThemeVariant = variant;

        await dlg.ShowDialog(owner);
        // _accepted stays false unless TrustClicked ran, so closing the window any other way
        // counts as a refusal.
        return (dlg._accepted, dlg._apiKey);
    }

    /// <summary>
    /// Host-aware overload. Prefers an in-app-window overlay hosted by a
    /// page, falling back to a top-level window for tests and pages hosted
    /// outside the MainWindow shell.
    /// </summary>
    public static Task<(bool Accepted, string? ApiKey)> ShowAsync(
        Visual? anchor, string url, ServerPolicy policy, bool requiresApiKey)
    {
        // Prefer a host overlay. If `anchor` lies under a page that implements
        // IOverlayHost, draw the trust UI as a backdropped card rather than a
        // separate OS window.
        if (OverlayHostLocator.Find(anchor) is { } host)
            return ShowOverlayAsync(host, url, policy, requiresApiKey);

        // Fallback: pre-overlay path, useful when the host page isn't wired
        // yet or ShowAsync is called with an owner instead of an anchor.
        if (TopLevel.GetTopLevel(anchor) is Window owner)
            return ShowAsync(owner, url, policy, requiresApiKey);

        // Neither an overlay host nor an owning window was found, so nothing is shown. The caller
        // gets the same (false, null) result as a Cancel and cannot tell the two apart.
        return Task.FromResult<(bool, string?)>((false, null));
    }

    private static Task<(bool Accepted, string? ApiKey)> ShowOverlayAsync(
        IOverlayHost host, string url, ServerPolicy policy, bool requiresApiKey)
    {
        // Completed exactly once, by whichever fires first: Cancel, Trust, or the host closing the
        // overlay.
        var tcs = new TaskCompletionSource<(bool, string?)>();

        var fingerprint = policy.Fingerprint;
        var apiKeyBox = new TextBox { Watermark = "API key", PasswordChar = '•' };
        var apiKeyPanel = new StackPanel
        {
            Spacing = 4,
            IsVisible = requiresApiKey,
            Children =
            {
                new TextBlock { Text = "API key", FontWeight = Avalonia.Media.FontWeight.SemiBold, FontSize = 12 },
                apiKeyBox,
            },
        };

        var cancelBtn = new Button { Content = "Cancel", MinWidth = 100, Padding = new Avalonia.Thickness(16, 8) };
        var trustBtn = new Button
        {
            Content = "Trust & Connect",
            MinWidth = 140,
            Padding = new Avalonia.Thickness(16, 8),
            Classes = { "Flat", "Accent" },
        };

        var card = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text = string.IsNullOrEmpty(policy.ServerName) ? "(unnamed server)" : policy.ServerName,
                    FontSize = 16,
                    FontWeight = Avalonia.Media.FontWeight.SemiBold,
                },
                MutedLabel("URL"),
                ValueText(url),
                MutedLabel("Governance mode"),
                ValueText(policy.GovernanceMode.ToUpperInvariant()),
                MutedLabel("Fingerprint"),
                ValueText(fingerprint),
                MutedLabel("Version"),
                ValueText(policy.Version),
                apiKeyPanel,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { cancelBtn, trustBtn },
                },
            },
        };

        // Falls back to a fixed dark gray when the SukiCardBackground resource is missing or is
        // not a brush.
        var panel = new Border
        {
            Background = ResolveBrush("SukiCardBackground")
                ?? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(42, 42, 46)),
            CornerRadius = new Avalonia.CornerRadius(10),
            Padding = new Avalonia.Thickness(24),
            MinWidth = 360,
            MaxWidth = 480,
            Child = card,
        };
        OverlayTheme.ApplyCard(panel);

        // The handle is obtained before the button handlers are wired because both handlers close
        // through it.
        var handle = host.ShowOverlay(panel);

        cancelBtn.Click += (_, _) =>
        {
            // The result is set before Close() on purpose. Closing also completes handle.Closed,
            // whose continuation tries to set (false, null). TrySetResult keeps only the first
            // result, so the button's choice wins and the second attempt is ignored.
            tcs.TrySetResult((false, null));
            handle.Close();
        };
        trustBtn.Click += (_, _) =>
        {
            var key = string.IsNullOrEmpty(apiKeyBox.Text) ? null : apiKeyBox.Text;
            // A key is returned only when the server asked for one. An empty box becomes null, so
            // callers never receive "".
            tcs.TrySetResult((true, requiresApiKey ? key : null));
            handle.Close();
        };
        // If the host closes the overlay without a button (Esc, backdrop
        // click), treat it as Cancel.
        handle.Closed.ContinueWith(_ => tcs.TrySetResult((false, null)),
                                   TaskScheduler.Default);

        return tcs.Task;
    }

    private static Avalonia.Media.IBrush? ResolveBrush(string key)
    {
        // Looks the resource up under the app's resolved theme variant. Returns null when there is
        // no running Application.
        if (Avalonia.Application.Current is { } app
            && app.TryGetResource(key, app.ActualThemeVariant, out var o)
            && o is Avalonia.Media.IBrush b)
        {
            return b;
        }
        return null;
    }

    private async void CopyFingerprintClicked(object? sender, RoutedEventArgs e)
    {
        // If the fingerprint block cannot be found, an empty string is copied instead of failing.
        var text = this.FindControl<TextBlock>("FingerprintText")?.Text ?? "";
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
            await clipboard.SetTextAsync(text);
    }

    private static TextBlock MutedLabel(string t) => new() { Text = t, Opacity = 0.7, FontSize = 11 };
    private static TextBlock ValueText(string t) =>
        new() { Text = t, FontSize = 13, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

    private void TrustClicked(object? sender, RoutedEventArgs e)
    {
        _accepted = true;
        var keyField = this.FindControl<TextBox>("ApiKeyBox");
        // An empty or missing field yields null rather than an empty string, matching the overlay
        // path.
        _apiKey = string.IsNullOrEmpty(keyField?.Text) ? null : keyField.Text;
        Close();
    }

    private void CancelClicked(object? sender, RoutedEventArgs e) => Close();
}
