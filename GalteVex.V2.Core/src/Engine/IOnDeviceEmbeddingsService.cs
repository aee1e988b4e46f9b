namespace GalteVex.V2.Core.Engine;

/// <summary>
/// Embeddings run in-process (no engine), for the on-device embedding models.
/// </summary>
public interface IOnDeviceEmbeddingsService : IEmbeddingsService
{
}
