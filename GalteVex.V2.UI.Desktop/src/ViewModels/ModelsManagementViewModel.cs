/*
 * Builds the list of installed models from two places: each local runtime of the engine, and each
 * managed model source. RefreshAsync gathers rows into _all, and ApplyFilter projects them into
 * ModelsView by the search text. RemoveModelFromDiskAsync sends the removal to the row's own
 * source, or else to the engine, then refreshes. The storage figures are read separately by
 * RefreshStorageAsync, the first time the storage section is expanded.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Models;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Localization;

namespace GalteVex.V2.UI.ViewModels;

/// <summary>
/// The Settings models surface: every model installed on this device (local runtimes plus the
/// managed categories such as embedding models), search, remove from disk, and where the models
/// folder lives.
/// </summary>
public partial class ModelsManagementViewModel : ObservableObject
{
    private readonly IAIEngineService? _engine;
    /// <summary>
    /// Copied once at construction; empty when no sources are given.
    /// </summary>
    private readonly IReadOnlyList<IManagedModelSource> _managed;
    private List<ManagedModelRow> _all = new();

    [ObservableProperty] private string? _searchText;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// Becomes true after the first successful refresh and is never reset.
    /// </summary>
    [ObservableProperty] private bool _hasLoaded;

    [ObservableProperty] private bool _isStorageExpanded;
    [ObservableProperty] private bool _isCustomStorageRoot;
    [ObservableProperty] private bool _isStorageLoading;
    /// <summary>
    /// Stays false after a failed storage read, so expanding the section again retries the read.
    /// </summary>
    [ObservableProperty] private bool _isStorageLoaded;
    [ObservableProperty] private string? _modelStorageSummary;
    [ObservableProperty] private string? _modelStoragePath;
    [ObservableProperty] private string? _modelStorageUsed;
    [ObservableProperty] private string? _modelStorageFreeSpace;
    [ObservableProperty] private string? _moveFeedback;
    [ObservableProperty] private bool _canMoveStorage;

    public ModelsManagementViewModel(
        IAIEngineService? engine = null,
        IModelStorageService? modelStorage = null,
        IEnumerable<IManagedModelSource>? managedSources = null)
    {
        _engine = engine;
        ModelStorage = modelStorage;
        _managed = managedSources?.ToList() ?? [];
    }

    public ObservableCollection<ManagedModelRow> ModelsView { get; } = new();

    public IModelStorageService? ModelStorage { get; }
    public bool HasModelStorage => ModelStorage is not null;

    /// <summary>Shown under the storage figures and in the move confirmation.</summary>
    public string RelocateAdvisory =>
        "Other apps of the suite share this folder; close them before moving it. The move finishes after a restart.";

    partial void OnSearchTextChanged(string? value) => ApplyFilter();

    partial void OnIsStorageExpandedChanged(bool value)
    {
        // Only the first expansion loads the figures. The discarded task reports its own failures
        // through MoveFeedback.
        if (value && !IsStorageLoaded) _ = RefreshStorageAsync();
    }

    [RelayCommand]
    private void ClearSearch() => SearchText = null;

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Guards against overlapping refreshes; removal checks the same flag.
        if (IsBusy) return;
        IsBusy = true;
        StatusMessage = "Reading installed models…";
        try
        {
            var rows = new List<ManagedModelRow>();
            if (_engine is not null)
            {
                // Only local runtimes are listed, since only they keep models on this device.
                foreach (var runtime in _engine.Runtimes.Where(r => r.IsLocal))
                {
                    IReadOnlyList<ModelDescriptor> models;
                    try { models = await _engine.GetModelsAsync(runtime.Id); }
                    catch (Exception) { continue; } // an engine that cannot list its models contributes none
                    // Only installed models are kept. The size falls back from on-disk size to
                    // download size to 0, and the last use is shown in local time in the general
                    // short format, or empty.
                    rows.AddRange(models.Where(m => m.IsInstalled).Select(m => new ManagedModelRow(
                        m.Key, runtime.DisplayName, m.DisplayName,
                        FormatBytes(m.OnDiskSizeBytes ?? m.DownloadSizeBytes ?? 0),
                        m.LastUsedUtc?.ToLocalTime().ToString("g") ?? string.Empty,
                        m.IsActive, CanRemoveFromDisk: true)));
                }
            }
            foreach (var source in _managed)
            {
                // These rows carry their source so removal goes back to it. The category key is
                // localized into the runtime column. A source that throws ends the whole refresh
                // in the catch below.
                foreach (var m in await source.ListInstalledAsync())
                    rows.Add(new ManagedModelRow(m.Key, Tr.Get(source.CategoryKey), m.DisplayName,
                        FormatBytes(m.SizeBytes), string.Empty, false, CanRemoveFromDisk: true, source));
            }
            // _all is replaced only after every runtime and source has been read; a failed refresh
            // keeps the previous rows.
            _all = rows;
            ApplyFilter();
            StatusMessage = null;
            HasLoaded = true;
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RemoveModelFromDiskAsync(ManagedModelRow? row)
    {
        // Null rows, rows that cannot be removed, and clicks while busy do nothing.
        if (row is not { CanRemoveFromDisk: true } || IsBusy) return;
        try
        {
            // A row with a source belongs to a managed category; otherwise it belongs to the
            // engine. With neither, nothing is removed but the list still refreshes.
            if (row.Source is not null) await row.Source.RemoveAsync(row.ModelKey);
            else if (_engine is not null) await _engine.RemoveModelAsync(row.ModelKey);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not remove {row.DisplayName}: {ex.Message}";
            return;
        }
        // The message is set after the refresh because a successful RefreshAsync clears
        // StatusMessage.
        await RefreshAsync();
        StatusMessage = $"{row.DisplayName} removed.";
    }

    public async Task RefreshStorageAsync()
    {
        if (ModelStorage is null) return;
        IsStorageLoading = true;
        try
        {
            var s = await ModelStorage.GetSnapshotAsync();
            IsCustomStorageRoot = s.IsCustomLocation;
            ModelStoragePath = s.EffectiveRoot;
            // Shows "Label (root)" when the drive has a label, otherwise the root alone.
            ModelStorageSummary = string.IsNullOrEmpty(s.DriveLabel) ? s.DriveRoot : $"{s.DriveLabel} ({s.DriveRoot})";
            ModelStorageUsed = $"{FormatBytes(s.UsedBytes)} used";
            // A zero drive total means the size is unknown, so no free-space line is shown.
            ModelStorageFreeSpace = s.DriveTotalBytes > 0 ? $"{FormatBytes(s.DriveFreeBytes)} free of {FormatBytes(s.DriveTotalBytes)}" : null;
            // A pending move is reported before an unreachable folder.
            MoveFeedback = s.Pending is { } p
                ? $"A move to {p.ToRoot} is waiting for the app to restart."
                : s.IsOffline ? $"The models folder {s.ConfiguredRoot} is not reachable." : null;
            // A second move cannot be started while one is waiting for the restart.
            CanMoveStorage = s.Pending is null;
            IsStorageLoaded = true;
        }
        catch (Exception ex)
        {
            // Only MoveFeedback shows the failure; IsStorageLoaded stays false.
            MoveFeedback = ex.Message;
        }
        finally
        {
            IsStorageLoading = false;
        }
    }

    /// <summary>Bytes as "0 B", "512 KB", "1.3 GB" (binary units, one decimal from MB up).</summary>
    public static string FormatBytes(long bytes)
    {
        // Values under 1024 are shown in bytes, and negatives show as 0 B.
        if (bytes < 1024) return $"{Math.Max(0, bytes)} B";
        string[] units = ["KB", "MB", "GB", "TB"];
        double value = bytes;
        var i = -1;
        // The loop divides until the value is under 1024 or TB is reached. Example: 1,363,148,800
        // bytes gives 1,331,200 KB, then 1300 MB, then about 1.27 GB, shown as "1.3 GB".
        do { value /= 1024; i++; } while (value >= 1024 && i < units.Length - 1);
        // KB has no decimals (524,288 bytes is "512 KB"). From MB up, one optional decimal is
        // shown, so an exact 2 GB prints "2 GB".
        return i == 0 ? $"{value:0} {units[i]}" : $"{value:0.#} {units[i]}";
    }

    private void ApplyFilter()
    {
        var q = SearchText?.Trim();
        ModelsView.Clear();
        // Unlike the picker, the search also matches the runtime or category column.
        foreach (var row in _all.Where(r => string.IsNullOrEmpty(q)
                     || r.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || r.Key.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || r.RuntimeType.Contains(q, StringComparison.OrdinalIgnoreCase)))
            ModelsView.Add(row);
    }
}
