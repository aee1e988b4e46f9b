/*
 * Describes a backend for remote server peers, adding an availability flag, an optional policy and
 * offload operations for embeddings, transcription, voice synthesis and image generation to
 * IEngineBackend. Every operation has a default body, so an implementer overrides only what its
 * peer supports; the defaults return null keys or throw NotSupportedException.
 */
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.History;
using GalteVex.V2.Core.ImageGeneration;
using GalteVex.V2.Core.Server;
using GalteVex.V2.Core.Speech;
using GalteVex.V2.Core.Voice;
using System.Runtime.CompilerServices;

namespace GalteVex.V2.Engine.Backends;

/// <summary>
/// Server-discovery peers (remote inference).
/// </summary>
public interface IServerDiscoveryBackend : IEngineBackend
{
    /// <summary>
    /// Returns true when this backend is available for use.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// The policy for this discovery unit, or null when none is set.
    /// </summary>
    ServerPolicy? Policy { get; }

    /// <summary>
    /// By default this completes at once with null rather than an empty collection; a backend that
    /// can list its keys overrides it.
    /// </summary>
    Task<IReadOnlyCollection<ModelKey>?> GetInstalledKeysAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyCollection<ModelKey>?>(null);

    /// <summary>
    /// These defaults are not async, so NotSupportedException is thrown at the call itself rather
    /// than stored in a faulted task for the caller to await.
    /// </summary>
    Task<IReadOnlyList<float[]>> EmbedAsync(IReadOnlyList<string> inputs, ModelKey model, CancellationToken ct = default) =>
        throw new NotSupportedException("This server discovery backend does not support embeddings offload.");

    Task<TranscriptionResult> TranscribeAsync(TranscriptionRequest request, CancellationToken ct = default) =>
        throw new NotSupportedException("This server discovery backend does not support transcription offload.");

    /// <summary>
    /// This default is not an iterator, so the exception is thrown when the method is called,
    /// before any enumeration; both synthesis defaults below behave the same way.
    /// </summary>
    IAsyncEnumerable<TranscriptSegment> TranscribeStreamAsync(TranscriptionRequest request, CancellationToken ct = default) =>
        throw new NotSupportedException("This server discovery backend does not support live transcription offload.");

    IAsyncEnumerable<byte[]> SynthesizeStreamAsync(VoiceSynthesisRequest request, CancellationToken ct = default) =>
        throw new NotSupportedException("This server discovery backend does not support voice synthesis offload.");
    IAsyncEnumerable<byte[]> SynthesizeCloneStreamAsync(VoiceSynthesisRequest request, CancellationToken ct = default) =>
        throw new NotSupportedException("This server discovery backend does not support voice clone offload.");

    Task<IReadOnlyList<ImageGenerationResult>> GenerateImagesAsync(ImageGenerationRequest request, CancellationToken ct = default) =>
        throw new NotSupportedException("This server discovery backend does not support image generation offload.");

}
