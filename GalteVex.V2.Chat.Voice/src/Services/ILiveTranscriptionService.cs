namespace GalteVex.V2.Chat.Voice.Services;

/// <summary>
/// Transcribes captured call audio (16-bit mono PCM) while a call is connected.
/// </summary>
public interface ILiveTranscriptionService
{
    event EventHandler<LocalTranscriptChunk>? ChunkProduced;

    /// <summary>Starts reading <paramref name="audio"/> as it grows; returns at once.</summary>
    Task StartAsync(Stream audio, CancellationToken ct);

    Task StopAsync();
}
