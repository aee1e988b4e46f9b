namespace GalteVex.V2.Audio.Capture;

/// <summary>
/// One running capture. <see cref="Start"/> returns a stream of mono 16 kHz PCM16 that ends once
/// the capture stops.
/// </summary>
public interface IAudioCaptureSource : IAsyncDisposable
{
    AudioInputKind Kind { get; }

    Stream Start(CancellationToken ct = default);

    Task StopAsync();
}
