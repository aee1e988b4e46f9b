using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Core.Speech;

/// <summary>
/// Audio to transcribe with a model. Language is an ISO code, or null to detect it.
/// </summary>
public sealed record TranscriptionRequest(ModelKey Model, Stream Audio, string? Language = null);
