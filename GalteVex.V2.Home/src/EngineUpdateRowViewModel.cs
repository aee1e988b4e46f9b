/*
 * Holds one engine's update state for a list row and turns user actions into calls on the engine
 * service. The constructor and each refresh pass an EngineUpdateStatus snapshot through Apply.
 * Apply raises a suppress flag so that loading AutoUpdate from the snapshot is not written back to
 * settings. The check and apply commands share an IsBusy guard, call the engine, re-read the
 * statuses to update this row, and report the outcome through the optional notifier.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Notifications;
using GalteVex.V2.Core.Settings;

namespace GalteVex.V2.Home.ViewModels;

/// <summary>
/// One engine row in the AI engine update list: installed +
/// latest version, the automatic-update toggle (persisted to settings), a Check now
/// button and an "Update available" indicator with Apply now.
/// </summary>
public partial class EngineUpdateRowViewModel : ObservableObject
{
    private readonly IAIEngineService _engine;
    private readonly IAppSettingsStore? _settings;
    private readonly INotificationService? _notify;
    /// <summary>
    /// True only while Apply copies a snapshot; OnAutoUpdateChanged reads it to tell a user toggle
    /// apart from a refresh.
    /// </summary>
    private bool _suppress;

    [ObservableProperty] private string? _installedVersion;
    [ObservableProperty] private string? _pendingVersion;
    [ObservableProperty] private bool _updateReady;
    [ObservableProperty] private bool _autoUpdate = true;
    [ObservableProperty] private bool _isBusy;

    public EngineUpdateRowViewModel(
        IAIEngineService engine,
        EngineUpdateStatus status,
        IAppSettingsStore? settings,
        INotificationService? notify)
    {
        _engine = engine;
        _settings = settings;
        _notify = notify;
        RuntimeId = status.RuntimeId;
        DisplayName = status.DisplayName;
        Apply(status);
    }

    /// <summary>Stable engine id; also the settings key.</summary>
    public string RuntimeId { get; }

    /// <summary>Human-readable engine name for the header.</summary>
    public string DisplayName { get; }

    /// <summary>Display label for the installed version (or "Not installed").</summary>
    public string InstalledVersionLabel =>
        string.IsNullOrEmpty(InstalledVersion) ? "Not installed" : $"v{InstalledVersion}";

    /// <summary>Display label for the pending on-disk-ready version (empty when none).</summary>
    public string PendingVersionLabel =>
        UpdateReady && !string.IsNullOrEmpty(PendingVersion)
            ? $"Update v{PendingVersion} ready — applies on next start"
            : string.Empty;

    /// <summary>Refresh the row from a core <see cref="EngineUpdateStatus"/> snapshot.</summary>
    public void Apply(EngineUpdateStatus status)
    {
        // Without the flag, every refresh would save the snapshot's auto-update value to settings
        // as if the user had changed it.
        _suppress = true;
        try
        {
            InstalledVersion = status.InstalledVersion;
            PendingVersion = status.PendingVersion;
            UpdateReady = status.UpdateReady;
            AutoUpdate = status.AutoUpdateEnabled;
        }
        finally
        {
            _suppress = false;
        }
        // Both labels are computed properties, so their change notifications are raised by hand
        // after the fields are set.
        OnPropertyChanged(nameof(InstalledVersionLabel));
        OnPropertyChanged(nameof(PendingVersionLabel));
    }

    partial void OnAutoUpdateChanged(bool value)
    {
        if (_suppress || _settings is null)
        {
            return;
        }
        // The save task is discarded, so the toggle returns without waiting for the settings write
        // to finish.
        _ = _settings.SetAsync(EngineUpdateSettingKeys.AutoUpdate(RuntimeId), value);
    }

    [RelayCommand]
    private async Task CheckNowAsync()
    {
        // A second click while a check or apply is running returns at once; the finally block
        // clears IsBusy even when the engine call throws.
        if (IsBusy)
        {
            return;
        }
        IsBusy = true;
        try
        {
            var pending = await _engine.CheckEngineUpdateAsync(RuntimeId);
            RefreshStatus();
            // A non-empty result is the downloaded version, so "1.4.0" gives "Update v1.4.0
            // downloaded"; a null or empty result means no update was found.
            if (!string.IsNullOrEmpty(pending))
            {
                _notify?.Notify(
                    DisplayName,
                    $"Update v{pending} downloaded — applies on next start.",
                    NotificationSeverity.Success);
            }
            else
            {
                _notify?.Notify(DisplayName, "Already up to date.", NotificationSeverity.Info);
            }
        }
        catch (Exception ex)
        {
            _notify?.Notify(DisplayName, ex.Message, NotificationSeverity.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ApplyNowAsync()
    {
        if (IsBusy)
        {
            return;
        }
        IsBusy = true;
        try
        {
            await _engine.ApplyEngineUpdateAsync(RuntimeId);
            RefreshStatus();
            // InstalledVersion is the value RefreshStatus just applied; if no status matched, the
            // message shows the previous version.
            _notify?.Notify(DisplayName, $"Updated to v{InstalledVersion}.", NotificationSeverity.Success);
        }
        catch (Exception ex)
        {
            _notify?.Notify(DisplayName, ex.Message, NotificationSeverity.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void RefreshStatus()
    {
        // The id match ignores case, and a row with no matching status keeps its current values.
        foreach (var status in _engine.GetEngineUpdateStatuses())
        {
            if (string.Equals(status.RuntimeId, RuntimeId, StringComparison.OrdinalIgnoreCase))
            {
                Apply(status);
                return;
            }
        }
    }
}
