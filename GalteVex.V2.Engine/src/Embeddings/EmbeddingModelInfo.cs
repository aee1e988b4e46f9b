/*
 * Immutable record holding one embedding model's key, display name, download size and description.
 */
using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Engine.Embeddings;

/// <summary>
/// Two instances are equal when all six positional values match.
/// </summary>
public sealed record EmbeddingModelInfo(
    ModelKey Key,
    string DisplayName,
    int Dims,
    long DownloadSizeBytes,
    bool IsFree,
    string Description);
