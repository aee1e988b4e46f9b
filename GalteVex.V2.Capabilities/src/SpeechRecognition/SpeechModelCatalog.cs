using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Speech;

namespace GalteVex.V2.SpeechRecognition;

/// <summary>The speech-recognition models the suite knows.</summary>
public static class SpeechModelCatalog
{
    /// <summary>The Whisper <c>base.en</c> GGML model the voice features download on first use.</summary>
    public static IReadOnlyList<SpeechModelDescriptor> Seed { get; } =
    [
        new(new ModelKey("whisper-cpp", "whisper", "base.en"), "Whisper base (English)", false, true, LicenseTier.Free),
    ];
}
