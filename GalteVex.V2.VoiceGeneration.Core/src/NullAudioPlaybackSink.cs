using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GalteVex.V2.VoiceGeneration.Core;

/// <summary>
/// The default <see cref="IAudioPlaybackSink"/>: discards WAV chunks without
/// ever emitting audible sound.
/// </summary>
/// <remarks>
/// Clients that need audible output must register a real streaming player
/// as their <see cref="IAudioPlaybackSink"/>.
/// </remarks>
public sealed class NullAudioPlaybackSink : IAudioPlaybackSink
{
    /// <inheritdoc />
    public async Task PlayAsync(IAsyncEnumerable<byte[]> wavStream, CancellationToken ct = default)
    {
        // Drain every chunk without touching the bytes: a well-behaved sink
        // consumes the stream whether or not it actually plays it back, so
        // the producer side of the stream is never left holding buffers.
        await foreach (var _ in wavStream.WithCancellation(ct).ConfigureAwait(false))
        {
        }
    }

    /// <inheritdoc />
    public void Stop()
    {
        // Nothing is ever playing, so there is nothing to cancel.
    }
}
