using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Platform;

namespace GalteVex.V2.Engine.Embeddings;

/// <summary>
/// The embedding model used until the user picks one, and the models free on every tier.
/// </summary>
public static class EmbeddingDefaults
{
    public static IReadOnlyList<ModelKey> FreeEmbeddingKeys { get; } =
        EmbeddingCatalog.All.Where(m => m.IsFree).Select(m => m.Key).ToArray();

    /// <summary>
    /// Nomic v1.5 on the local AI engine; the on-device copy in the Mac sandbox, where the engine
    /// is not installed.
    /// </summary>
    public static ModelKey ResolveDefault() => AppSandbox.IsMacSandboxed
        ? new ModelKey("embeddedllama", "nomic-embed-text", "v1.5-q8_0")
        : new ModelKey("enginea", "nomic-embed-text", "v1.5");
}
