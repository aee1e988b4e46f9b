using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using GalteVex.V2.UI.Controls;

namespace GalteVex.V2.UI.Desktop.Helpers;

/// <summary>
/// Launches a URI in the default browser. On Windows a Microsoft Store web URL is reopened as its
/// canonical ms-windows-store: deep link so the Store launches the app instead of stalling the page.
/// On Linux, Windows and macOS the URI is handed to the shell; if that fails, or on other platforms,
/// it falls back to Avalonia's launcher.
/// </summary>
public static class DesktopUrlOpener
{
    public static async Task OpenAsync(string? url, TopLevel? topLevel)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return;
        }
        // The Store deep link is tried first on Windows; if launching it throws, the plain web URL
        // is still opened below.
        if (OperatingSystem.IsWindows() && MicrosoftStoreDeepLink.TryFromWebUrl(uri, out var storeLink))
        {
            try { Process.Start(new ProcessStartInfo(storeLink!.AbsoluteUri) { UseShellExecute = true }); return; } catch { }
        }
        // Shell launch with UseShellExecute hands the URI to the OS default handler; a failure
        // falls through to Avalonia's launcher instead of surfacing.
        if (!OperatingSystem.IsBrowser() && (OperatingSystem.IsLinux() || OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()))
        {
            try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); return; } catch { }
        }
        var launcher = topLevel?.Launcher;
        if (launcher != null)
        {
            // Exceptions are swallowed, so a link that cannot be opened does nothing visible.
            try { await launcher.LaunchUriAsync(uri); } catch { }
        }
    }

    public static Task OpenExternalLinkAsync(string? uri, Visual host)
    {
        if (string.IsNullOrWhiteSpace(uri) || !Uri.TryCreate(uri, UriKind.Absolute, out var uriInstance))
        {
            return Task.CompletedTask;
        }
        var scheme = uriInstance.Scheme.ToLowerInvariant();
        // Only http, https and mailto are passed on, so file:, custom or other schemes in link
        // text are never launched from here.
        if (scheme != "http" && scheme != "https" && scheme != "mailto")
        {
            return Task.CompletedTask;
        }

        return DesktopUrlOpener.OpenAsync(uri, TopLevel.GetTopLevel(host));
    }
}
