using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Core.Voice;

/// <summary>
/// Text to speak with a model and voice, in an audio format ("wav", "mp3", …) at a speed
/// (1.0 is normal).
/// </summary>
public sealed record VoiceSynthesisRequest
{
    public ModelKey Model { get; init; }
    public string Text { get; init; } = "";
    public string? Voice { get; init; }
    public string AudioFormat { get; init; } = "wav";
    public double Speed { get; init; } = 1.0;
}
