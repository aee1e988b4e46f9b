namespace GalteVex.V2.VoiceGeneration.Core;

/// <summary>
/// Encodes synthesized WAV audio into other containers.
/// </summary>
public interface IAudioTranscoder
{
    /// <summary>True when <see cref="EncodeWavToMp3Async"/> can run on this platform.</summary>
    bool CanEncodeMp3 { get; }

    Task EncodeWavToMp3Async(byte[] wav, string outputPath, CancellationToken ct = default);
}
