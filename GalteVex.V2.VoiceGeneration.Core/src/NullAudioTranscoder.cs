using System.Threading;
using System.Threading.Tasks;

namespace GalteVex.V2.VoiceGeneration.Core;

/// <summary>
/// The default <see cref="IAudioTranscoder"/>: reports no MP3 support.
/// </summary>
/// <remarks>
/// Clients that want MP3 support must register a real transcoder as their
/// <see cref="IAudioTranscoder"/>.
/// </remarks>
public sealed class NullAudioTranscoder : IAudioTranscoder
{
    /// <inheritdoc />
    public bool CanEncodeMp3 => false;

    /// <inheritdoc />
    public Task EncodeWavToMp3Async(byte[] wav, string outputPath, CancellationToken ct = default)
    {
        // Callers are expected to check CanEncodeMp3 first; this implementation always reports
        // false, so reaching this call always fails with NotSupportedException.
        throw new System.NotSupportedException("MP3 encoding is not available on this platform.");
    }
}
