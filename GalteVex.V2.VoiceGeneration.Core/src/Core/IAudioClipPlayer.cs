namespace GalteVex.V2.VoiceGeneration.Core;

/// <summary>
/// Media-player controls over one loaded WAV clip.
/// </summary>
public interface IAudioClipPlayer : IDisposable
{
    event EventHandler? PositionChanged;
    event EventHandler? IsPlayingChanged;

    TimeSpan Duration { get; }
    TimeSpan Position { get; }
    bool IsPlaying { get; }

    void Load(byte[] wav);
    void Play();
    void Pause();
    void Stop();
    void Seek(TimeSpan position);
}
