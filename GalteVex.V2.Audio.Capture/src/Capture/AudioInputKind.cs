namespace GalteVex.V2.Audio.Capture;

/// <summary>Where captured audio comes from.</summary>
public enum AudioInputKind
{
    Microphone,
    /// <summary>What the machine itself is playing (system output).</summary>
    Loopback,
    File,
}
