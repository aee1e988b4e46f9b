namespace GalteVex.V2.Core.Engine;

/// <summary>
/// Embeddings computed on this machine only, never offloaded to a server.
/// </summary>
public interface ILocalEmbeddingsService : IEmbeddingsService
{
}
