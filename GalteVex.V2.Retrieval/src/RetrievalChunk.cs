namespace GalteVex.V2.Retrieval;

/// <summary>
/// A unit of raw text extracted from the source corpus, before embedding.
/// </summary>
public sealed record RetrievalChunk(int Index, string Text, int StartOffset = 0);

/// <summary>
/// A chunk + its L2-normalized embedding. The embedding space (model id +
/// dimension) is held one level up so it can change without rewrapping each chunk.
/// </summary>
public sealed record EmbeddedChunk(int Index, string Text, float[] Embedding);
