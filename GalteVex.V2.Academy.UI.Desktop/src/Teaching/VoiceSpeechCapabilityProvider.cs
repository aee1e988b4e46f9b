using System.Globalization;
using System.Runtime.CompilerServices;
using GalteVex.V2.Capabilities;
using GalteVex.V2.VoiceGeneration.Core;

namespace GalteVex.V2.Academy.UI.Desktop.Teaching;

/// <summary>
/// <c>speech.synthesize</c> served by the voice generation service, so the teacher's lines are
/// spoken. Args: <c>text</c>; optional <c>voice</c> (a voice name or model key; otherwise the first
/// catalogue voice), <c>speed</c> and <c>audioFormat</c>.
/// </summary>
public sealed class VoiceSpeechCapabilityProvider(IVoiceGenerationService voices) : ICapabilityProvider
{
    public string CapabilityId => "speech.synthesize";

    public Task<CapabilityAvailability> CheckAvailabilityAsync(CancellationToken ct = default) =>
        Task.FromResult(voices.Voices.Count > 0 ? CapabilityAvailability.Ok : CapabilityAvailability.No("no_voice"));

    public async IAsyncEnumerable<CapabilityChunk> InvokeAsync(CapabilityRequest request, [EnumeratorCancellation] CancellationToken ct = default)
    {
        var text = request.Arg("text");
        if (string.IsNullOrWhiteSpace(text))
        {
            yield return CapabilityChunk.Error("missing_text", "speech.synthesize requires 'text'.");
            yield break;
        }

        var name = request.Arg("voice");
        var voice = voices.Voices.FirstOrDefault(v => name is not null && (v.Voice == name || v.Key.ToString() == name)) ?? voices.Voices[0];
        var speed = double.TryParse(request.Arg("speed"), NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 1d;
        await foreach (var audio in voices.SpeakStreamAsync(text, voice, speed, request.Arg("audioFormat") ?? "wav", ct).ConfigureAwait(false))
            yield return CapabilityChunk.Audio(audio);
        yield return CapabilityChunk.Done();
    }
}
