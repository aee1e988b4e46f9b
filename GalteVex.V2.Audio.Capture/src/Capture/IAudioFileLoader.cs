namespace GalteVex.V2.Audio.Capture;

/// <summary>Opens an audio file's bytes, decoding to PCM16 where the platform can and the caller asks.</summary>
public interface IAudioFileLoader
{
    /// <param name="format">The container, e.g. "wav" or "mp3" (a leading dot is allowed).</param>
    Task<LoadedAudio> LoadAsync(Stream input, string format, bool decodeToPcm, CancellationToken ct = default);
}
