/*
 * Routes each embeddings call to one of two services by the model's runtime id, passing the
 * inputs, model and token through unchanged.
 */
using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Engine.Backends;

/// <summary>
/// Sends on-device models (runtime <c>embeddedllama</c>) to the in-process service and every
/// other model to the engine.
/// </summary>
public sealed class RoutingEmbeddingsService : IEmbeddingsService
{
    public const string OnDeviceRuntimeId = "embeddedllama";

    private readonly IEmbeddingsService _engineServed;
    private readonly IOnDeviceEmbeddingsService _onDevice;

    public RoutingEmbeddingsService(IEmbeddingsService engineServed, IOnDeviceEmbeddingsService onDevice)
    {
        _engineServed = engineServed;
        _onDevice = onDevice;
    }

    public Task<IReadOnlyList<float[]>> EmbedAsync(IReadOnlyList<string> inputs, ModelKey model, CancellationToken ct = default)
        => For(model).EmbedAsync(inputs, model, ct);

    public Task<EnginePrerequisiteSummary> CheckPrerequisitesAsync(ModelKey model, CancellationToken ct = default)
        => For(model).CheckPrerequisitesAsync(model, ct);

    /// <summary>
    /// The comparison ignores case, so a runtime id of "EmbeddedLlama" also goes on-device; every
    /// other id, including an empty one, goes to the engine.
    /// </summary>
    private IEmbeddingsService For(ModelKey model)
        => string.Equals(model.RuntimeId, OnDeviceRuntimeId, StringComparison.OrdinalIgnoreCase) ? _onDevice : _engineServed;
}
