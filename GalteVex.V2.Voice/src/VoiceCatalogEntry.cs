using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Licensing;

namespace GalteVex.V2.Voice;

/// <summary>
/// A downloadable voice the app can offer — the single entry shape for every TTS
/// engine (Piper, VibeVoice, Qwen3-TTS, ...).
/// </summary>
public sealed record VoiceCatalogEntry(
    ModelKey       Key,
    string         Voice,
    string         DisplayName,
    string         Locale,
    string         Gender,
    string         ProviderId,
    LicenseTier    RequiredTier,
    bool           RequiresDownload,
    long?          ApproxBytes)
{
    /// <summary>True when this voice needs a paid tier.</summary>
    public bool RequiresPro => RequiredTier.IsPaid();

    /// <summary>True for the slow Python engines.</summary>
    public bool IsSlow =>
        Key.RuntimeId.Equals("python-tts", StringComparison.OrdinalIgnoreCase)
        // Parler/Orpheus are the slow Python engines.
        && (Key.ModelId.Equals("parler", StringComparison.OrdinalIgnoreCase)
            || Key.ModelId.Equals("orpheus", StringComparison.OrdinalIgnoreCase));
}
