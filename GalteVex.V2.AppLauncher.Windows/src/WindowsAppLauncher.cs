/*
 * Checks whether a Windows app described by a catalog descriptor is installed, and launches it,
 * reporting problems as false rather than exceptions. Both public methods read the descriptor's
 * Windows settings and first try a protocol URI built by TryBuildProtocolUri and checked with
 * Launcher.QueryUriSupportAsync. They then fall back to a package family name lookup. Launching
 * adds a last step that opens the package through explorer.exe.
 */
using System.Runtime.Versioning;
using GalteVex.V2.AppCatalog;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Windows.Management.Deployment;
using Windows.System;

namespace GalteVex.V2.AppLauncher.Windows;

/// <summary>
/// Windows launcher: tries the registered protocol URI via Launcher.LaunchUriAsync,
/// then falls back to PackageManager.FindPackagesForUser to detect installation.
/// All calls are wrapped so a missed registration or API failure returns false,
/// allowing the caller to move to the next platform fallback.
/// </summary>
[SupportedOSPlatform("windows10.0.17763.0")]
public sealed class WindowsAppLauncher : IAppLauncher
{
    private readonly ILogger<WindowsAppLauncher> _log;

    /// <summary>
    /// With no logger given, the null logger is used, so later logging calls need no null checks.
    /// </summary>
    public WindowsAppLauncher(ILogger<WindowsAppLauncher>? log = null)
    {
        _log = log ?? NullLogger<WindowsAppLauncher>.Instance;
    }

    public async Task<bool> IsInstalledAsync(AppLaunchDescriptor descriptor, CancellationToken ct = default)
    {
        if (descriptor is null) return false;
        var win = descriptor.Platforms?.Windows;
        if (win is null) return false;

        // If the query throws or reports anything other than Available, control falls through to
        // the package lookup, so an installed package without a working protocol still counts as
        // installed.
        if (TryBuildProtocolUri(win, descriptor.DeepLinkPath, out var uri))
        {
            try
            {
                var status = await Launcher.QueryUriSupportAsync(uri!, LaunchQuerySupportType.Uri);
                if (status == LaunchQuerySupportStatus.Available)
                    return true;
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "QueryUriSupportAsync failed for {Uri}", uri);
            }
        }

        if (!string.IsNullOrWhiteSpace(win.PackageFamilyName))
        {
            try
            {
                var pm = new PackageManager();
                // An empty user string searches the current user's packages, and one match is
                // enough to report true.
                return pm.FindPackagesForUser(string.Empty, win.PackageFamilyName).Any();
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "FindPackagesForUser failed for {Pfn}", win.PackageFamilyName);
            }
        }

        return false;
    }

    public async Task<bool> TryLaunchAsync(AppLaunchDescriptor descriptor, CancellationToken ct = default)
    {
        if (descriptor is null) return false;
        var win = descriptor.Platforms?.Windows;
        if (win is null) return false;

        if (TryBuildProtocolUri(win, descriptor.DeepLinkPath, out var uri))
        {
            try
            {
                var status = await Launcher.QueryUriSupportAsync(uri!, LaunchQuerySupportType.Uri);
                if (status == LaunchQuerySupportStatus.Available)
                {
                    // A false result from LaunchUriAsync is not an exception, so it is only logged
                    // before the package fallback runs.
                    if (await Launcher.LaunchUriAsync(uri!))
                        return true;
                    _log.LogDebug("LaunchUriAsync returned false for {Uri}", uri);
                }
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Launcher.* failed for {Uri}", uri);
            }
        }

        if (!string.IsNullOrWhiteSpace(win.PackageFamilyName))
        {
            bool installed;
            try
            {
                var pm = new PackageManager();
                installed = pm.FindPackagesForUser(string.Empty, win.PackageFamilyName).Any();
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "FindPackagesForUser failed");
                // Unlike IsInstalledAsync, a lookup failure ends the launch attempt at once
                // instead of reaching the final return.
                return false;
            }

            if (installed)
            {
                try
                {
                    // explorer.exe resolves the AUMID through shell:appsFolder.
                    var aumid = win.PackageFamilyName + "!App";
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = $"shell:appsFolder\\{aumid}",
                        UseShellExecute = true
                    });
                    // True means explorer.exe was started, not that the app itself opened;
                    // explorer's outcome is not checked.
                    return true;
                }
                catch (Exception ex)
                {
                    _log.LogDebug(ex, "explorer activation failed for {Pfn}", win.PackageFamilyName);
                }
            }
        }

        return false;
    }

    private static bool TryBuildProtocolUri(WindowsLaunch win, string? descriptorPath, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(win.Protocol)) return false;
        var path = win.DeepLinkPath ?? descriptorPath ?? "open";
        try
        {
            uri = new Uri(win.Protocol + "://" + path, UriKind.Absolute);
            return true;
        }
        catch (UriFormatException)
        {
            // A protocol or path that cannot form an absolute URI yields false, so callers skip
            // straight to the package lookup.
            return false;
        }
    }
}
