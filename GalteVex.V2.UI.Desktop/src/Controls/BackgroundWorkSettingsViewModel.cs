/*
 * Loads the background-pressure limits once, from the suite-wide policy document when an available
 * suite store is given, otherwise from per-app settings with literal defaults. It then writes each
 * edited value back through the generated property-changed hooks. The constructor assigns backing
 * fields directly, so no hook fires while loading, and the `_loaded` flag blocks any save that
 * runs before loading ends. Activity-log entries are listed on demand and, once shown, refreshed
 * on the UI thread whenever the log reports a change.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using GalteVex.V2.BackgroundWork;
using GalteVex.V2.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalteVex.V2.UI.Desktop.Controls;

/// <summary>
/// Edits the "background.pressure.*" settings, or the suite-wide work policy when one is
/// available. Values are read once when the page is created and written back whenever a
/// bound control changes them.
/// </summary>
public sealed partial class BackgroundWorkSettingsViewModel : ObservableObject
{
    private readonly IAppSettingsStore _settings;
    private readonly ISuiteWorkPolicyStore? _suite;
    private readonly IAnalysisActivityLog? _activity;
    /// <summary>
    /// Set true only as the last load step; `Save` returns immediately while it is false.
    /// </summary>
    private readonly bool _loaded;

    public ObservableCollection<ActivityRow> RecentActivity { get; } = [];
    [ObservableProperty] private bool _hasActivity;
    [ObservableProperty] private bool _activityShown;

    [ObservableProperty] private int _maxParallel;
    [ObservableProperty] private bool _pauseWhileActive;
    [ObservableProperty] private int _cpuCeilingPercent;
    [ObservableProperty] private int _minFreeMemoryPercent;
    [ObservableProperty] private int _gpuTempCeilingC;
    [ObservableProperty] private int _gpuUtilCeilingPercent;
    [ObservableProperty] private bool _showAdvanced;
    [ObservableProperty] private bool _onlyDuringAllowedHours;
    [ObservableProperty] private int _allowedStartHour;
    [ObservableProperty] private int _allowedEndHour;

    public BackgroundWorkSettingsViewModel(
        IAppSettingsStore settings,
        IAnalysisActivityLog? activity = null,
        ISuiteWorkPolicyStore? suite = null)
    {
        _settings = settings;
        // A store that exists but reports it is unavailable is dropped, so every read and write
        // falls back to app settings and `IsSuiteWide` is false.
        _suite = suite is { IsAvailable: true } ? suite : null;
        var doc = _suite?.Read();
        // Precedence is suite document value, then stored setting, then literal default; the final
        // `??` also covers a null settings store. With no suite and no stored key, MaxParallel
        // becomes 2.
        _maxParallel = doc?.MaxParallel ?? settings?.Get("background.pressure.maxParallel", 2) ?? 2;
        _pauseWhileActive = doc?.PauseWhileActive ?? settings?.Get("background.pressure.pauseWhileActive", true) ?? true;
        _cpuCeilingPercent = doc?.CpuCeilingPercent ?? settings?.Get("background.pressure.cpuCeilingPercent", 80) ?? 80;
        _minFreeMemoryPercent = doc?.MinFreeMemoryPercent ?? settings?.Get("background.pressure.minFreeMemoryPercent", 10) ?? 10;
        _gpuTempCeilingC = doc?.GpuTempCeilingC ?? settings?.Get("background.pressure.gpuTempCeilingC", 80) ?? 80;
        _gpuUtilCeilingPercent = doc?.GpuUtilCeilingPercent ?? settings?.Get("background.pressure.gpuUtilCeilingPercent", 90) ?? 90;
        _onlyDuringAllowedHours = doc?.AllowedHoursEnabled ?? settings?.Get("background.pressure.allowedHoursEnabled", false) ?? false;
        // Hours are stored as "HH:mm" strings. A value that `ParseHour` rejects, such as "abc",
        // falls back to 22 here and to 7 for the end hour.
        _allowedStartHour = ParseHour(doc?.AllowedHoursStart ?? settings?.Get<string?>("background.pressure.allowedHoursStart", null)) ?? 22;
        _allowedEndHour = ParseHour(doc?.AllowedHoursEnd ?? settings?.Get<string?>("background.pressure.allowedHoursEnd", null)) ?? 7;
        _loaded = true;
        _activity = activity;
        if (_activity is not null)
        {
            // Posting to the UI thread keeps changes to the bound `RecentActivity` collection on
            // that thread. Events that arrive while the list is hidden are ignored.
            _activity.Changed += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (ActivityShown) RefreshActivity();
            });
        }
    }

    /// <summary>Whether the values edited here set the suite-wide policy rather than this
    /// app's own policy.</summary>
    public bool IsSuiteWide => _suite is not null;

    private void RefreshActivity()
    {
        // Rebuilds the whole list, taking at most the first 200 entries in the order `Recent`
        // yields them.
        RecentActivity.Clear();
        foreach (var entry in _activity?.Recent.Take(200) ?? Enumerable.Empty<AnalysisActivityEntry>())
        {
            // The time is shown in local time, for example "Mar 5, 14:03:09".
            RecentActivity.Add(new ActivityRow(
                entry.TimeUtc.LocalDateTime.ToString("MMM d, HH:mm:ss"),
                entry.Title,
                entry.Detail,
                entry.Success));
        }
        HasActivity = RecentActivity.Count > 0;
    }

    [RelayCommand]
    private void ShowActivity()
    {
        // Set before the refresh so that later `Changed` events also refresh the list.
        ActivityShown = true;
        RefreshActivity();
    }

    [RelayCommand]
    private void ClearActivity() => _activity?.Clear();

    /// <summary>
    /// Each hook supplies both a record edit for suite mode and a key and value for app mode;
    /// `Save` uses exactly one of them.
    /// </summary>
    partial void OnMaxParallelChanged(int value)
        => Save(d => d with { MaxParallel = value }, "background.pressure.maxParallel", value);

    partial void OnPauseWhileActiveChanged(bool value)
        => Save(d => d with { PauseWhileActive = value }, "background.pressure.pauseWhileActive", value);

    partial void OnCpuCeilingPercentChanged(int value)
        => Save(d => d with { CpuCeilingPercent = value }, "background.pressure.cpuCeilingPercent", value);

    partial void OnMinFreeMemoryPercentChanged(int value)
        => Save(d => d with { MinFreeMemoryPercent = value }, "background.pressure.minFreeMemoryPercent", value);

    partial void OnGpuTempCeilingCChanged(int value)
        => Save(d => d with { GpuTempCeilingC = value }, "background.pressure.gpuTempCeilingC", value);

    partial void OnGpuUtilCeilingPercentChanged(int value)
        => Save(d => d with { GpuUtilCeilingPercent = value }, "background.pressure.gpuUtilCeilingPercent", value);

    partial void OnOnlyDuringAllowedHoursChanged(bool value)
        => Save(d => d with { AllowedHoursEnabled = value }, "background.pressure.allowedHoursEnabled", value);

    /// <summary>
    /// The hour is clamped and formatted, so 7 is stored as "07:00" and 25 as "23:00".
    /// </summary>
    partial void OnAllowedStartHourChanged(int value)
        => Save(d => d with { AllowedHoursStart = FormatHour(value) }, "background.pressure.allowedHoursStart", FormatHour(value));

    partial void OnAllowedEndHourChanged(int value)
        => Save(d => d with { AllowedHoursEnd = FormatHour(value) }, "background.pressure.allowedHoursEnd", FormatHour(value));

    private void Save<T>(System.Func<SuiteWorkPolicyDocument, SuiteWorkPolicyDocument> mutate, string key, T value)
    {
        // Guards against writes before construction has finished reading every value.
        if (!_loaded) return;
        if (_suite is { } suite)
        {
            // Re-reads the current document and changes one field, so fields written elsewhere are
            // kept. The write is not awaited, so this returns before it completes.
            suite.WriteAsync(mutate(suite.Read()));
            return;
        }
        // Also not awaited; a null settings store makes this a no-op.
        _settings?.SetAsync(key, value);
    }

    /// <summary>
    /// The "00" format pads to two digits, and clamping keeps the result within 00:00 to 23:00.
    /// </summary>
    private static string FormatHour(int hour) => $"{Math.Clamp(hour, 0, 23):00}:00";

    /// <summary>The hour digits of a "HH:mm" time ("22:30" → 22), or null when it is not a
    /// time of day this pressure policy would accept.</summary>
    private static int? ParseHour(string? time)
        => GalteVex.V2.BackgroundWork.FileSuiteWorkPolicyStore.ParseTimeOfDay(time)?.Hours;

    /// <summary>An activity row, already formatted for display.</summary>
    public sealed record ActivityRow(string When, string Title, string Detail, bool Success);
}
