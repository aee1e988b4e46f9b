namespace GalteVex.V2.Voice;

/// <summary>A Piper TTS voice.</summary>
public sealed record PiperVoice(
    string Code,
    string Name,
    string Quality,
    string Locale,
    string Gender,
    string DisplayName);
