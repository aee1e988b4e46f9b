namespace GalteVex.V2.Core.Engine;

/// <summary>
/// A set of models the model picker can list, install and select (chat engine, embeddings,
/// vision...). Members with bodies are defaults for sources without locks or removal.
/// </summary>
public interface IModelCatalogSource
{
    ModelKey? SelectedKey { get; }
    event EventHandler? SelectedChanged;
    ModelDescriptor? ActiveModel { get; }
    IReadOnlyList<RuntimeDescriptor> Runtimes { get; }
    event EventHandler<EngineStatusChangedEventArgs>? StatusChanged;

    Task EnsureReadyAsync(CancellationToken ct = default);
    Task<IReadOnlyList<ModelDescriptor>> GetModelsAsync(string runtimeId, CancellationToken ct = default);
    /// <summary>Installs the model when needed, then makes it the selection.</summary>
    Task SetActiveModelAsync(ModelKey key, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default);
    Task<bool> IsModelInstalledAsync(ModelKey key, CancellationToken ct = default);

    /// <summary>Selects an installed model without installing; the default ignores the call.</summary>
    void SetSelected(ModelKey key) { }
    /// <summary>True when the model needs a paid license on the current tier.</summary>
    bool IsLocked(ModelKey key) => false;
    Task RemoveModelAsync(ModelKey key, CancellationToken ct = default) => Task.CompletedTask;
}
