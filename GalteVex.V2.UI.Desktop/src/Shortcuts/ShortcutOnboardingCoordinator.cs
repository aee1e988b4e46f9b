using System;
using System.Threading;
using System.Threading.Tasks;

using Avalonia.Threading;

using GalteVex.V2.Core.Settings;
using GalteVex.V2.Core.Shortcuts;
using GalteVex.V2.UI.Desktop.Dialogs;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace GalteVex.V2.UI.Desktop.Shortcuts;

/// <summary>Avalonia-side implementation of <see cref="IShortcutOnboardingCoordinator"/>.
///
/// <para>Flow:
/// <list type="number">
///   <item>If the bound <see cref="IShortcutInstaller"/> is not supported → return silently.</item>
///   <item>If the settings flag (<see cref="ShortcutOptions.ShownFlagKey"/>) is set → return silently
///         unless the caller used <see cref="ShowAsync"/> explicitly.</item>
///   <item>Otherwise show <see cref="ShortcutPromptDialog"/>; on Confirm → build the
///         <see cref="ShortcutInstallOutcome"/> via the bound <see cref="IShortcutInstaller"/>;
///         set the shown-flag so the next launch is silent.</item>
/// </list>
///
/// We unconditionally set the flag after the prompt has been shown (regardless of accept /
/// cancel) so the user is not nagged on every launch.</para></summary>
public sealed class ShortcutOnboardingCoordinator : IShortcutOnboardingCoordinator
{
    private readonly IShortcutInstaller _installer;
    private readonly IAppSettingsStore? _settings;
    private readonly ShortcutOptions _options;
    private readonly ILogger<ShortcutOnboardingCoordinator> _log;

    public ShortcutOnboardingCoordinator(
        IShortcutInstaller? installer,
        IOptions<ShortcutOptions> options,
        IAppSettingsStore? settings = null,
        ILogger<ShortcutOnboardingCoordinator>? log = null)
    {
        // A null installer is replaced with the no-op instance, so later calls never need a null
        // check.
        _installer = installer ?? NullShortcutInstaller.Instance;
        _options = options.Value;
        _settings = settings;
        _log = log ?? NullLogger<ShortcutOnboardingCoordinator>.Instance;
    }

    /// <inheritdoc />
    public bool HasBeenShown
    {
        get
        {
            if (_settings is null) return false;
            // Any non-blank stored value counts as shown; without a settings store the prompt is
            // treated as never shown, so it can appear on every launch.
            return !string.IsNullOrWhiteSpace(_settings.Get<string?>(_options.ShownFlagKey));
        }
    }

    /// <inheritdoc />
    public async Task MaybeShowAsync(object owner, CancellationToken ct = default)
    {
        // Unsupported platforms are skipped before the flag is checked, so the flag is never
        // written there.
        if (!_installer.IsSupported)
        {
            return;
        }
        if (HasBeenShown)
        {
            return;
        }
        await ShowAsync(owner, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task ShowAsync(object owner, CancellationToken ct = default)
    {
        if (owner is not Avalonia.Controls.Window window)
        {
            // Non-Window owners return before the flag is written, so the prompt stays pending for
            // a later call.
            _log.LogDebug("ShortcutOnboarding ShowAsync: owner is not an Avalonia Window — skipping (likely browser/WASM head).");
            return;
        }

        // The dialog must be created and shown on the UI thread; a failure to show is treated like
        // a cancel.
        ShortcutInstallRequest? request = await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            try
            {
                var dlg = new ShortcutPromptDialog(
                    _installer.Supports,
                    _options.AppDisplayName ?? "this app");
                // ConfigureAwait(true) keeps the continuation on the UI thread while inside the
                // dispatcher callback.
                return await dlg.ShowDialog<ShortcutInstallRequest?>(window).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "ShortcutPromptDialog failed to show");
                return null;
            }
        }).ConfigureAwait(false);

        // Persist that the prompt was shown so we don't nag on every launch.
        if (_settings is not null)
        {
            try
            {
                // The flag is written whether the user confirmed, cancelled or the dialog failed;
                // the value is an ISO 8601 UTC timestamp, and a failed write only means the prompt
                // may return next launch.
                await _settings.SetAsync(
                    _options.ShownFlagKey,
                    DateTime.UtcNow.ToString("o"),
                    ct).ConfigureAwait(false);
            }
            catch (Exception ex) { _log.LogDebug(ex, "Could not persist shortcut-prompt shown flag."); }
        }

        // No request → user cancelled the dialog. Done.
        if (request is null)
        {
            return;
        }

        // Apply on a background context — don't block UI thread.
        try
        {
            // The flag is already saved at this point, so an installer failure is logged and not
            // retried on the next launch.
            var outcome = await _installer.ApplyAsync(request, ct).ConfigureAwait(false);
            _log.LogInformation(
                "Shortcut onboarding applied: desktop={Desktop} pinTaskbar={PinTaskbar} pinStart={PinStart} autostart={AutoStart}",
                outcome.CreateDesktopShortcut.Succeeded,
                outcome.PinToTaskbar.Succeeded,
                outcome.PinToStart.Succeeded,
                outcome.AutoStartOnLogin.Succeeded);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "ShortcutInstaller.ApplyAsync threw");
        }
    }
}
