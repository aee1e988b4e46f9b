/*
 * Lists the system time zones and selects the stored one, falling back to this computer's zone.
 * Each later selection is written to the settings store. The _loading flag keeps the constructor's
 * initial selection from being saved back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalteVex.V2.Core.Settings;

namespace GalteVex.V2.UI.ViewModels;

/// <summary>
/// The Settings time-zone card: the system's time zones and the one the app shows dates in,
/// kept in the <c>ui.timeZone</c> setting (absent = this computer's zone).
/// </summary>
public partial class TimeZonePickerViewModel : ObservableObject
{
    public const string SettingKey = "ui.timeZone";

    private readonly IAppSettingsStore? _settings;
    private readonly bool _loading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TimeZoneHint))]
    private TimeZoneInfo? _selectedTimeZone;

    [ObservableProperty] private string? _timeZoneStatus;

    public TimeZonePickerViewModel(IAppSettingsStore? settings = null)
    {
        _settings = settings;
        TimeZones = TimeZoneInfo.GetSystemTimeZones();
        var stored = _settings?.Get<string?>(SettingKey, null);
        // Set around the initial selection so OnSelectedTimeZoneChanged does not write the current
        // value back.
        _loading = true;
        // Tries the stored id first, then the local zone's id, then a zone with the same rules as
        // local, then the first zone. With nothing stored, the first test matches nothing.
        SelectedTimeZone = TimeZones.FirstOrDefault(z => z.Id == stored)
            ?? TimeZones.FirstOrDefault(z => z.Id == TimeZoneInfo.Local.Id)
            ?? TimeZones.FirstOrDefault(z => z.HasSameRules(TimeZoneInfo.Local))
            ?? TimeZones.FirstOrDefault();
        _loading = false;
    }

    public IReadOnlyList<TimeZoneInfo> TimeZones { get; }

    /// <summary>
    /// Recomputed from the current time when the selection changes, through
    /// NotifyPropertyChangedFor.
    /// </summary>
    public string TimeZoneHint => SelectedTimeZone is { } z
        ? $"It is now {TimeZoneInfo.ConvertTime(DateTimeOffset.Now, z):HH:mm} there."
        : string.Empty;

    partial void OnSelectedTimeZoneChanged(TimeZoneInfo? value)
    {
        // Nothing is saved during loading, for a null selection, or without a store.
        if (_loading || value is null || _settings is null) return;
        _ = SaveAsync(value);
    }

    private async Task SaveAsync(TimeZoneInfo zone)
    {
        try
        {
            // _settings is non-null here because the only caller checks it first.
            await _settings!.SetAsync(SettingKey, zone.Id);
            TimeZoneStatus = $"Time zone set to {zone.DisplayName}.";
        }
        catch (Exception ex)
        {
            TimeZoneStatus = $"Could not save the time zone: {ex.Message}";
        }
    }
}
