namespace GalteVex.V2.Core.Speech;

/// <summary>
/// Transcription seam. Consumers inject this rather than concrete recognizers or
/// runners, so live-audio and offline-file pipelines can share one engine.
/// </summary>
public interface ISpeechRecognitionService
{
    /// <summary>List available speech models, including whether each is installed (REQ-MODELS-008).</summary>
    Task<IReadOnlyList<SpeechModelDescriptor>> GetModelsAsync(CancellationToken ct = default);

    /// <summary>One-shot transcription of a finite source (file / PCM / host buffer).</summary>
    Task<TranscriptionResult> TranscribeAsync(TranscriptionRequest request, CancellationToken ct = default);

    /// <summary>Streaming transcription; yields increasing segments until end-of-stream.</summary>
    IAsyncEnumerable<TranscriptSegment> TranscribeStreamAsync(TranscriptionRequest request, CancellationToken ct = default);

    /// <summary>
    /// Pre-run capability gate for a model: implementations whose models declare
    /// prerequisites report unmet ones here so callers can check before running.
    /// Default: all prerequisites satisfied, so existing implementations need no
    /// new member.
    /// </summary>
    Task<Engine.EnginePrerequisiteSummary> CheckPrerequisitesAsync(
        Engine.ModelKey model, CancellationToken ct = default)
        => Task.FromResult(Engine.EnginePrerequisiteSummary.Ok());
}
