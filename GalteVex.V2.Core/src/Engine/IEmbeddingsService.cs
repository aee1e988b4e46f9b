namespace GalteVex.V2.Core.Engine;

/// <summary>
/// Turns texts into vectors with an embedding model; vector i belongs to input i.
/// </summary>
public interface IEmbeddingsService
{
    Task<IReadOnlyList<float[]>> EmbedAsync(IReadOnlyList<string> inputs, ModelKey model, CancellationToken ct = default);
    Task<EnginePrerequisiteSummary> CheckPrerequisitesAsync(ModelKey model, CancellationToken ct = default);
}
