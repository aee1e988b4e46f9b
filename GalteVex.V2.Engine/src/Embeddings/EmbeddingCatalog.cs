using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Engine.Embeddings;

/// <summary>
/// The embedding models the app offers: the on-device GGUF and the models the local AI engine
/// serves. Only the free ones run on the Free tier.
/// </summary>
public static class EmbeddingCatalog
{
    public static IReadOnlyList<EmbeddingModelInfo> All { get; } =
    [
        new(new ModelKey("enginea", "nomic-embed-text", "v1.5"), "Nomic Embed Text v1.5", 768, 274_000_000, true,
            "General-purpose English embeddings with a long context; a good default for file search."),
        new(new ModelKey("enginea", "all-minilm", "l6-v2"), "all-MiniLM-L6-v2", 384, 46_000_000, true,
            "Small and fast sentence embeddings for short texts."),
        new(new ModelKey("enginea", "mxbai-embed-large", "335m"), "mxbai-embed-large", 1024, 670_000_000, false,
            "Large, high-accuracy English embeddings."),
        new(new ModelKey("enginea", "bge-m3", "567m"), "BGE-M3", 1024, 1_200_000_000, false,
            "Multilingual embeddings for more than 100 languages."),
        new(new ModelKey("embeddedllama", "nomic-embed-text", "v1.5-q8_0"), "Nomic Embed Text v1.5 (on-device)", 768, 146_000_000, true,
            "The Nomic model as a GGUF that runs inside the app, with no engine."),
    ];

    public static EmbeddingModelInfo? Find(ModelKey key) => All.FirstOrDefault(m => m.Key == key);
}
