/*
 * Presents the catalog models for one VisionTask as a model source. The constructor restores a
 * persisted selection, falling back to the task's first catalog entry. SetActiveModelAsync
 * replaces the selection, saves it best-effort, then raises SelectedChanged followed by
 * StatusChanged. Every query filters VisionCatalog.Seed by task, and every listed model reports as
 * installed.
 */
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Settings;

namespace GalteVex.V2.Vision;

/// <summary>
/// Engine-Explorer source for vision (object detection, faces, background removal). Mirrors
/// <c>GalteVex.V2.ImageBackends.CatalogImageSourceBase</c>: persisted active-model per task,
/// installed-state from the catalog (all local). Gating happens in
/// <see cref="CompositeVisionService"/>, not here.
/// </summary>
public sealed class VisionModelCatalogSource : IModelCatalogSource
{
    private readonly VisionTask _task;
    private readonly IAppSettingsStore? _settings;
    private readonly string _settingsKey;
    /// <summary>
    /// Null only when the task has no catalog entries, because both the constructor and
    /// SetActiveModelAsync assign only entries found in TaskModels.
    /// </summary>
    private VisionModelCatalogEntry? _selected;

    /// <summary>
    /// Settings key suffix the persisted selection lives under; per-task defaults mean the
    /// detector and the face model don't fight over one key.
    /// </summary>
    public VisionModelCatalogSource(VisionTask task, IAppSettingsStore? settings = null, string? settingsKey = null)
    {
        _task = task;
        _settings = settings;
        // The key must be assigned before ResolveInitialSelection, which reads it. For example,
        // the Face task gives "imagetool.model.face" and BackgroundRemoval gives
        // "imagetool.model.backgroundremoval".
        _settingsKey = settingsKey ?? "imagetool.model." + task.ToString().ToLowerInvariant();
        _selected = ResolveInitialSelection();
    }

    public ModelKey? SelectedKey => _selected?.Key;
    public event EventHandler? SelectedChanged;

    private IEnumerable<VisionModelCatalogEntry> TaskModels =>
        VisionCatalog.Seed.Where(m => m.Task == _task);

    /// <summary>The selected model for this task.</summary>
    public ModelDescriptor? ActiveModel => _selected is null ? null : Map(_selected);

    /// <summary>
    /// For Detect, yolo11n and yolo11l share "python-vision", so Distinct leaves a single runtime
    /// descriptor.
    /// </summary>
    public IReadOnlyList<RuntimeDescriptor> Runtimes =>
        TaskModels.Select(m => m.ProviderId).Distinct(StringComparer.OrdinalIgnoreCase).Select(RuntimeFor).ToList();

    public event EventHandler<EngineStatusChangedEventArgs>? StatusChanged;

    public Task EnsureReadyAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// A runtime belonging to another task yields an empty list, because TaskModels filters by task
    /// before the id match.
    /// </summary>
    public Task<IReadOnlyList<ModelDescriptor>> GetModelsAsync(string runtimeId, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<ModelDescriptor>>(TaskModels
            .Where(m => string.Equals(m.ProviderId, runtimeId, StringComparison.OrdinalIgnoreCase))
            .Select(Map).ToList());

    public async Task SetActiveModelAsync(ModelKey key, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
    {
        // A key from another task's catalog entries is rejected here even though it exists in
        // Seed.
        var entry = TaskModels.FirstOrDefault(m => m.Key.Equals(key))
            ?? throw new InvalidOperationException($"Unknown vision model '{key}'.");

        // The in-memory selection is set before saving, so a failed or thrown save still leaves
        // the new choice active.
        _selected = entry;
        if (_settings is not null)
        {
            try { await _settings.SetAsync(_settingsKey, key.ToString(), ct).ConfigureAwait(false); }
            catch { /* persistence is best-effort */ }
        }
        // Both events fire after the save attempt, and StatusChanged always reports Ready.
        SelectedChanged?.Invoke(this, EventArgs.Empty);
        StatusChanged?.Invoke(this, new EngineStatusChangedEventArgs { Status = EngineStatus.Ready });
    }

    /// <summary>
    /// Here "installed" only means the key is in this task's catalog list; nothing on disk is
    /// checked.
    /// </summary>
    public Task<bool> IsModelInstalledAsync(ModelKey key, CancellationToken ct = default) =>
        Task.FromResult(TaskModels.Any(m => m.Key.Equals(key)));

    private VisionModelCatalogEntry? ResolveInitialSelection()
    {
        // Falls through to the first entry when the setting is missing or empty, fails to parse,
        // or names a model outside this task's list.
        if (!string.IsNullOrEmpty(_settings?.Get<string?>(_settingsKey)) &&
            ModelKey.TryParse(_settings!.Get<string?>(_settingsKey)!, out var persisted))
        {
            var entry = TaskModels.FirstOrDefault(m => m.Key.Equals(persisted));
            if (entry is not null) return entry;
        }
        return TaskModels.FirstOrDefault();
    }

    private static ModelDescriptor Map(VisionModelCatalogEntry m) => new()
    {
        Key = m.Key,
        DisplayName = m.DisplayName,
        FamilyDisplayName = FamilyFor(m.ProviderId),
        DownloadSizeBytes = m.ApproxBytes,
    };

    /// <summary>
    /// Provider ids not listed here get a bare descriptor that uses the id as its display name.
    /// </summary>
    private static RuntimeDescriptor RuntimeFor(string provider) => provider switch
    {
        VisionCatalog.PythonVisionRuntime => new RuntimeDescriptor
        {
            Id = provider, DisplayName = "On-device object detection", IsLocal = true, RequiresPython = true,
            IsAvailable = true,
            Description = "Detects objects entirely on this device via a local YOLO model — no engine needed.",
        },
        VisionCatalog.PythonFaceRuntime => new RuntimeDescriptor
        {
            Id = provider, DisplayName = "On-device face recognition", IsLocal = true, RequiresPython = true,
            IsAvailable = true,
            Description = "Detects + groups faces fully on this device — nothing leaves the machine.",
        },
        VisionCatalog.PythonBgRemoveRuntime => new RuntimeDescriptor
        {
            Id = provider, DisplayName = "On-device background removal", IsLocal = true, RequiresPython = true,
            IsAvailable = true,
            Description = "Removes image backgrounds entirely on this device.",
        },
        _ => new RuntimeDescriptor { Id = provider, DisplayName = provider, IsAvailable = true }
    };

    /// <summary>
    /// These names repeat the DisplayName values in RuntimeFor, so a model's family label matches
    /// its runtime label.
    /// </summary>
    private static string FamilyFor(string provider) => provider switch
    {
        VisionCatalog.PythonVisionRuntime => "On-device object detection",
        VisionCatalog.PythonFaceRuntime => "On-device face recognition",
        VisionCatalog.PythonBgRemoveRuntime => "On-device background removal",
        _ => provider
    };
}
