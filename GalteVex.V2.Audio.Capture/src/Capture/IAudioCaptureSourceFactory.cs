namespace GalteVex.V2.Audio.Capture;

/// <summary>A capture backend: which input kinds it serves, its devices, and new captures.</summary>
public interface IAudioCaptureSourceFactory
{
    bool IsAvailable(AudioInputKind kind);

    /// <summary>A capture from the kind's default device.</summary>
    IAudioCaptureSource Create(AudioInputKind kind);

    /// <summary>A capture from the device with this id; null means the default device.</summary>
    IAudioCaptureSource Create(AudioInputKind kind, string? deviceId);

    IReadOnlyList<AudioCaptureDevice> GetDevices(AudioInputKind kind);
}
