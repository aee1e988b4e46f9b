using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Settings;

namespace GalteVex.V2.Engine.Embeddings;

/// <summary>
/// <see cref="IModelCatalogSource"/> for embedding models. Scope for semantic memory,
/// skills and file search can pick an embedding model (e.g. the on-device
/// <c>nomic-embed-text v1.5</c> GGUF) instead of the active chat model, without forcing the
/// user to swap their conversation model between turns.
/// </summary>
/// <remarks>
/// Models come from the fixed <see cref="EmbeddingCatalog"/>, every one listed
/// (installed or available to download via the Embedding Models manager modal). Selection is
/// an independent settings key (<c>embedding.model.active</c>); switching between chat and
/// embedding models doesn't disturb the active chat model, and neither source knows the
/// other exists.
/// </remarks>
public sealed class EmbeddingModelCatalogSource : IModelCatalogSource
{
    private readonly EmbeddingModelManager _manager;
    private readonly IAppSettingsStore? _settings;
    private readonly string _settingsKey;
    private EmbeddingModelInfo? _selected;

    public EmbeddingModelCatalogSource(
        EmbeddingModelManager manager,
        IAppSettingsStore? settings = null,
        string settingsKey = "embedding.model.active")
    {
        _manager = manager;
        _settings = settings;
        _settingsKey = settingsKey;

        // Synchronous settings read at construction time so the source always has
        // a defined selection before the manager/UI looks at it.
        _selected = ResolveInitialSelection();
    }

    public ModelKey? SelectedKey => _selected?.Key;

    public event EventHandler? SelectedChanged;

    public ModelDescriptor? ActiveModel => _selected is null ? null : Map(_selected);

    public IReadOnlyList<RuntimeDescriptor> Runtimes =>
        EmbeddingCatalog.All.Select(m => m.Key.RuntimeId).Distinct(StringComparer.OrdinalIgnoreCase)
                          .Select(RuntimeFor).ToList();

    public event EventHandler<EngineStatusChangedEventArgs>? StatusChanged;

    public Task EnsureReadyAsync(CancellationToken ct = default) => Task.CompletedTask;

    public Task<IReadOnlyList<ModelDescriptor>> GetModelsAsync(string runtimeId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<ModelDescriptor>>(
            EmbeddingCatalog.All
                .Where(m => string.Equals(m.Key.RuntimeId, runtimeId, StringComparison.OrdinalIgnoreCase))
                .Select(Map)
                .ToList());

    /// <summary>
    /// Resolves the catalog entry first, so an unknown key throws before any download starts.
    /// Install runs before the selection changes, so a failed or cancelled install leaves the
    /// previous model selected and no event raised.
    /// </summary>
    public async Task SetActiveModelAsync(ModelKey key, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
    {
        var model = EmbeddingCatalog.Find(key) ?? throw new InvalidOperationException($"Unknown embedding model '{key}'.");

        await _manager.EnsureInstalledAsync(key, progress, ct).ConfigureAwait(false);

        _selected = model;
        if (_settings is not null)
        {
            // A failed settings write is swallowed, so the in-memory selection still changes and
            // listeners are notified; only the next launch falls back to the stored or default
            // model.
            try { await _settings.SetAsync(_settingsKey, key.ToString(), ct).ConfigureAwait(false); }
            catch { /* persistence failure is not fatal */ }
        }
        RaiseChanged();
    }

    /// <summary>Test/diagnostic helper: switch without triggering an install. The model must already be installed.</summary>
    public void SetSelected(ModelKey key)
    {
        // Reselecting the current model is a no-op and raises no events. Unknown keys are ignored
        // silently rather than throwing.
        if (_selected?.Key.Equals(key) == true) return;
        var m = EmbeddingCatalog.Find(key);
        if (m is null) return;
        _selected = m;
        RaiseChanged();
    }

    /// <summary>Whether the given embedding model is installed, so the badge can refresh without a view.</summary>
    public Task<bool> IsModelInstalledAsync(ModelKey key, CancellationToken ct = default) => _manager.IsInstalledAsync(key, ct);

    /// <summary>Whether an embedding model would be gated behind a Pro license (free tier, not a free-permitted model). The modal shows a lock badge instead of a download button.</summary>
    public bool IsLocked(ModelKey key) => _manager.IsLocked(key);

    /// <summary>Uninstall an embedding model through the backend that hosts its runtime.</summary>
    public Task RemoveModelAsync(ModelKey key, CancellationToken ct = default) => _manager.RemoveAsync(key, ct);

    private void RaiseChanged()
    {
        // Both events fire on every successful selection change, and StatusChanged always reports
        // Ready because this source has no startup work of its own.
        SelectedChanged?.Invoke(this, EventArgs.Empty);
        StatusChanged?.Invoke(this, new EngineStatusChangedEventArgs { Status = EngineStatus.Ready });
    }

    /// <summary>
    /// Falls back to the default when the stored value is missing, unparsable or no longer in the
    /// catalog. Can still return null if the default key is not in the catalog either.
    /// </summary>
    private EmbeddingModelInfo? ResolveInitialSelection()
    {
        var stored = _settings?.Get<string?>(_settingsKey, null);
        if (!string.IsNullOrEmpty(stored) && ModelKey.TryParse(stored!, out var parsed))
        {
            var match = EmbeddingCatalog.Find(parsed);
            if (match is not null) return match;
        }
        return EmbeddingCatalog.Find(EmbeddingDefaults.ResolveDefault());
    }

    private static ModelDescriptor Map(EmbeddingModelInfo m) => new()
    {
        Key = m.Key,
        DisplayName = m.DisplayName,
        FamilyDisplayName = FamilyFor(m.Key.RuntimeId),
        Description = m.Description,
        DownloadSizeBytes = m.DownloadSizeBytes,
    };

    /// <summary>
    /// Any runtime id other than "embeddedllama" is presented as the local AI engine, and every
    /// runtime is reported local and available regardless of actual state.
    /// </summary>
    private static RuntimeDescriptor RuntimeFor(string runtimeId) => runtimeId switch
    {
        "embeddedllama" => new RuntimeDescriptor { Id = runtimeId, DisplayName = "On-device", IsLocal = true, IsAvailable = true, Description = "Embedding models that run fully on this device — no engine needed." },
        _ => new RuntimeDescriptor { Id = runtimeId, DisplayName = "Local AI Engine", IsLocal = true, IsAvailable = true, Description = "Embedding models served by the local AI engine." },
    };

    /// <summary>
    /// Must stay in step with RuntimeFor so family names match runtime display names.
    /// </summary>
    private static string FamilyFor(string runtimeId) => runtimeId switch
    {
        "embeddedllama" => "On-device",
        _ => "Local AI Engine"
    };
}
