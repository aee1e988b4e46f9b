/*
 * Lists the runtimes and the models of one chosen runtime so the user can pick one, and installs
 * and activates the picked model. LoadAsync fills Runtimes and picks a runtime. A change of
 * SelectedRuntime reloads the rows into _all. ApplyView then filters and sorts _all into Models,
 * and it runs again whenever the search text, sort index or installed-only flag changes.
 * ActivateAsync refuses locked models, models already downloading and models the org policy
 * rejects, then reloads the rows. Refresh and activation share IsBusy, so neither starts while the
 * other runs.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Hardware;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Notifications;
using GalteVex.V2.Core.Recommendations;
using GalteVex.V2.Core.Telemetry;
using GalteVex.V2.UI.Caching;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.UI.ViewModels;

/// <summary>
/// The unified model picker: runtimes, their models (search, sort, installed only, with ratings and
/// community rankings), refresh of the catalogs, and install + activate of one model. Locked models
/// (Free tier, model not free) and models the organisation's policy forbids are refused here and
/// again by the engine.
/// </summary>
public partial class ModelPickerViewModel : ObservableObject
{
    /// <summary>Sort orders, in the order of <see cref="SortIndex"/>.</summary>
    public static IReadOnlyList<string> SortModes { get; } = ["Recommended", "Popular", "Name", "Size"];

    private readonly IModelCatalogSource _catalog;
    private readonly IModelRatingService _ratings;
    private readonly ITelemetryClient? _telemetry;
    private readonly INotificationService? _notifications;
    private readonly IDownloadCoordinator? _downloads;
    private readonly IRankingService? _ranking;
    private readonly ILogger<ModelPickerViewModel>? _logger;
    private readonly IOrgModelPolicy? _orgPolicy;
    /// <summary>
    /// Every row of the selected runtime, unfiltered; Models is only ever rebuilt from this list.
    /// </summary>
    private List<ModelPickerRow> _all = new();

    [ObservableProperty] private RuntimeDescriptor? _selectedRuntime;
    [ObservableProperty] private string? _searchText;
    [ObservableProperty] private int _sortIndex;
    [ObservableProperty] private bool _installedOnly;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private double? _progressPercent;

    public ModelPickerViewModel(
        IModelCatalogSource catalog,
        IModelRatingService ratings,
        IHardwareProfileProvider? hardware,
        ITelemetryClient? telemetry,
        INotificationService? notifications,
        IDownloadCoordinator? downloads,
        ILicenseService? licenses,
        IFreeModelPolicy? freeModelPolicy,
        IRankingService? ranking,
        ITelemetryConsentService? consent,
        IModelUsageTracker? usage,
        IPickerSnapshotStore? snapshots,
        ILogger<ModelPickerViewModel>? logger,
        IInstalledModelIndex? installedIndex,
        IOrgModelPolicy? orgPolicy)
    {
        _catalog = catalog;
        _ratings = ratings;
        _telemetry = telemetry;
        _notifications = notifications;
        _downloads = downloads;
        _ranking = ranking;
        _logger = logger;
        _orgPolicy = orgPolicy;
        // By default this only waits until the catalog is ready and reports no failures; the
        // setter lets a host replace it with a real refresh.
        RefreshCatalogsAsync = async ct =>
        {
            await _catalog.EnsureReadyAsync(ct);
            return [];
        };
    }

    public ObservableCollection<RuntimeDescriptor> Runtimes { get; } = new();
    public ObservableCollection<ModelPickerRow> Models { get; } = new();

    /// <summary>Refreshes the model catalogs; returns one message per failure (empty when all succeeded).</summary>
    public Func<CancellationToken, Task<IReadOnlyList<string>>> RefreshCatalogsAsync { get; set; }

    /// <summary>Reads the runtimes and shows the models of the active (or first available) one.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        Runtimes.Clear();
        foreach (var r in _catalog.Runtimes) Runtimes.Add(r);
        var preferred = _catalog.SelectedKey?.RuntimeId;
        // Preference order is the runtime of the catalog's selected model, then the first
        // available runtime, then any runtime at all; with no runtimes the pick is null.
        var pick = Runtimes.FirstOrDefault(r => r.Id == preferred) ?? Runtimes.FirstOrDefault(r => r.IsAvailable) ?? Runtimes.FirstOrDefault();
        // The generated setter raises no change when the value is equal, so reselecting the same
        // runtime would not reload; the reload is called directly instead.
        if (pick == SelectedRuntime) await LoadModelsAsync(ct);
        else SelectedRuntime = pick;
    }

    /// <summary>
    /// The task is discarded, but LoadModelsAsync turns every failure except cancellation into
    /// StatusMessage.
    /// </summary>
    partial void OnSelectedRuntimeChanged(RuntimeDescriptor? value) => _ = LoadModelsAsync();
    partial void OnSearchTextChanged(string? value) => ApplyView();
    partial void OnSortIndexChanged(int value) => ApplyView();
    partial void OnInstalledOnlyChanged(bool value) => ApplyView();

    private async Task LoadModelsAsync(CancellationToken ct = default)
    {
        // With no runtime selected, _all and Models are left as they were.
        if (SelectedRuntime is not { } runtime) return;
        try
        {
            // The ranking is read once so every row of this load is ranked against the same
            // snapshot.
            var ranking = _ranking?.Current;
            var models = await _catalog.GetModelsAsync(runtime.Id, ct);
            // Size prefers the on-disk size, then the download size, then 0, which the row shows
            // as an empty size.
            _all = models.Select(m => new ModelPickerRow(
                m.Key, m.DisplayName, m.Description, m.OnDiskSizeBytes ?? m.DownloadSizeBytes ?? 0,
                m.IsInstalled, m.IsActive, _catalog.IsLocked(m.Key), _ratings.GetRating(m.Key),
                Rank(ranking?.Recommended, m.Key), Rank(ranking?.Popular, m.Key))).ToList();
            StatusMessage = null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // On failure the list is emptied, so the ApplyView below clears Models rather than
            // showing stale rows.
            _all = new();
            StatusMessage = ex.Message;
        }
        ApplyView();
    }

    [RelayCommand]
    private async Task RefreshCatalogs()
    {
        IsBusy = true;
        try
        {
            // Failures come back as messages rather than exceptions; the models are reloaded even
            // when some catalogs failed.
            var errors = await RefreshCatalogsAsync(CancellationToken.None);
            await LoadModelsAsync();
            // Set after the reload because a successful LoadModelsAsync clears StatusMessage.
            StatusMessage = errors.Count == 0 ? "Catalogs refreshed." : string.Join(Environment.NewLine, errors);
        }
        finally { IsBusy = false; }
    }

    /// <summary>Downloads the model when needed and makes it the active one.</summary>
    [RelayCommand]
    private async Task ActivateAsync(ModelPickerRow? row)
    {
        // IsBusy also blocks activation while a catalog refresh or another activation runs.
        if (row is null || IsBusy) return;
        if (row.IsLocked)
        {
            StatusMessage = $"{row.DisplayName} needs a Pro subscription on this app.";
            return;
        }
        // A model already being downloaded is not started a second time.
        if (_downloads?.IsInProgress(row.ModelKey) == true)
        {
            StatusMessage = $"{row.DisplayName} is already downloading.";
            return;
        }
        IsBusy = true;
        try
        {
            // A rejection thrown here lands in the catch below and is reported like any other
            // failure.
            _orgPolicy?.Ensure(row.ModelKey);
            // Example: 50 MB received of 200 MB gives 25.0; a missing or zero total gives null,
            // which leaves the percentage unknown.
            var progress = new Progress<DownloadProgress>(p =>
                ProgressPercent = p.TotalBytes is > 0 ? 100.0 * p.BytesReceived / p.TotalBytes.Value : null);
            await _catalog.SetActiveModelAsync(row.ModelKey, progress);
            StatusMessage = $"{row.DisplayName} is now active.";
            if (_telemetry is not null)
                await _telemetry.TrackAsync("model_picker.activate", new Dictionary<string, object?> { ["model_key"] = row.Key });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Non-cancellation failures are logged, shown and sent as a warning notification.
            // Cancellation passes on to the caller and skips the reload below.
            _logger?.LogWarning(ex, "Activating {Model} failed", row.Key);
            StatusMessage = ex.Message;
            _notifications?.Notify(row.DisplayName, ex.Message, NotificationSeverity.Warning);
        }
        finally
        {
            // Cleared on success and on failure, so the picker never stays busy or shows a stale
            // percentage.
            IsBusy = false;
            ProgressPercent = null;
        }
        // Reloads so the rows' installed and active flags match what the catalog now reports.
        await LoadModelsAsync();
    }

    private void ApplyView()
    {
        // The trimmed query matches the display name or the key, ignoring case; an empty query
        // matches every row.
        var q = SearchText?.Trim();
        IEnumerable<ModelPickerRow> rows = _all.Where(r => (!InstalledOnly || r.IsInstalled)
            && (string.IsNullOrEmpty(q) || r.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase) || r.Key.Contains(q, StringComparison.OrdinalIgnoreCase)));
        // Index 1 sorts by popularity, 2 by name and 3 by size ascending. Every other index, 0
        // included, sorts by recommendation rank, then higher rating, then name. Unranked rows
        // count as int.MaxValue, so recommended ranks 2, none, 1 come out as 1, 2, none.
        rows = SortIndex switch
        {
            1 => rows.OrderBy(r => r.PopularRank ?? int.MaxValue).ThenBy(r => r.DisplayName),
            2 => rows.OrderBy(r => r.DisplayName, StringComparer.CurrentCultureIgnoreCase),
            3 => rows.OrderBy(r => r.SizeBytes),
            _ => rows.OrderBy(r => r.RecommendedRank ?? int.MaxValue).ThenByDescending(r => r.Rating ?? 0).ThenBy(r => r.DisplayName),
        };
        // The view is rebuilt in full on each change rather than patched.
        Models.Clear();
        foreach (var r in rows) Models.Add(r);
    }

    /// <summary>
    /// Looks up the model key's string form; null when there is no ranking or the model is not
    /// listed in it.
    /// </summary>
    private static int? Rank(IReadOnlyDictionary<string, int>? ranks, ModelKey key)
        => ranks is not null && ranks.TryGetValue(key.ToString(), out var rank) ? rank : null;
}
