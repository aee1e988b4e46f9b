namespace GalteVex.V2.Core.Engine;

/// <summary>
/// The chat engine: completes prompts on the active model or on a named one, and keeps the
/// self-updating local runtimes current. It is also the chat models' catalog source.
/// </summary>
public interface IAIEngineService : IModelCatalogSource
{
    /// <summary>Streams the reply of the active model.</summary>
    IAsyncEnumerable<string> CompleteStreamingAsync(ChatRequest request, CancellationToken ct = default);
    IAsyncEnumerable<string> CompleteStreamingAsync(ModelKey model, ChatRequest request, CancellationToken ct = default);
    Task<string> CompleteAsync(ModelKey model, ChatRequest request, CancellationToken ct = default);

    IReadOnlyList<EngineUpdateStatus> GetEngineUpdateStatuses();
    /// <summary>Downloads a newer runtime if there is one; returns its version, or null when up to date.</summary>
    Task<string?> CheckEngineUpdateAsync(string runtimeId, CancellationToken ct = default);
    /// <summary>Installs the staged or latest runtime version now.</summary>
    Task ApplyEngineUpdateAsync(string runtimeId, CancellationToken ct = default);
}
