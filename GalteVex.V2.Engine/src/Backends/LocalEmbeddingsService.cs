/*
 * Adapts an IEmbeddingsService to ILocalEmbeddingsService by forwarding both calls, with their
 * cancellation token, unchanged to the wrapped instance.
 */
using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Engine.Backends;

/// <summary>
/// Implements ILocalEmbeddingsService: wraps an inner IEmbeddingsService.
/// </summary>
internal sealed class LocalEmbeddingsService : ILocalEmbeddingsService
{
    private readonly IEmbeddingsService _inner;

    /// <summary>
    /// No null check is made here, so a null inner service fails only on the first forwarded call.
    /// </summary>
    public LocalEmbeddingsService(IEmbeddingsService inner)
    {
        _inner = inner;
    }

    public Task<IReadOnlyList<float[]>> EmbedAsync(IReadOnlyList<string> inputs, ModelKey model, CancellationToken ct = default)
        => _inner.EmbedAsync(inputs, model, ct);

    public Task<EnginePrerequisiteSummary> CheckPrerequisitesAsync(ModelKey model, CancellationToken ct = default)
        => _inner.CheckPrerequisitesAsync(model, ct);
}
