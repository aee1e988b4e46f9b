namespace GalteVex.V2.VoiceGeneration.Core;

/// <summary>
/// Plays a WAV that arrives in chunks (header first, then PCM) as it streams in.
/// </summary>
public interface IAudioPlaybackSink
{
    /// <summary>Consumes the whole stream and plays it; completes when the stream has been handed to the device.</summary>
    Task PlayAsync(IAsyncEnumerable<byte[]> wavStream, CancellationToken ct = default);

    /// <summary>Stops what is playing now.</summary>
    void Stop();
}
