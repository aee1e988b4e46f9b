/*
 * Turns text into speech for a catalog voice by building a synthesis request and handing it to the
 * injected synthesis service. The audio chunks are either yielded as they arrive, buffered into
 * one array, or written to a file, where the target extension and the voice's runtime choose the
 * route. Download and install checks go to a composite synthesis service when one is available.
 */
using GalteVex.V2.Core.Voice;
using GalteVex.V2.Voice;

namespace GalteVex.V2.VoiceGeneration.Core;

public sealed class VoiceGenerationService : IVoiceGenerationService
{
    private readonly IVoiceSynthesisService _voice;
    private readonly IAudioTranscoder _transcoder;
    /// <summary>
    /// Comes from the constructor argument, or else from the synthesis service itself when it is
    /// this composite type. When null, DownloadAsync does nothing and IsInstalledAsync reports
    /// true.
    /// </summary>
    private readonly CompositeVoiceSynthesisService? _composite;

    public VoiceGenerationService(IVoiceSynthesisService voice, IAudioTranscoder? transcoder = null, CompositeVoiceSynthesisService? composite = null)
    {
        _voice = voice;
        _transcoder = transcoder ?? new NullAudioTranscoder();
        _composite = composite ?? voice as CompositeVoiceSynthesisService;
    }

    public IReadOnlyList<VoiceCatalogEntry> Voices => VoiceCatalog.Seed;

    /// <summary>
    /// A blank format falls back to wav, and a zero or negative speed falls back to 1.0, so a speed
    /// of -0.5 is sent as 1.0.
    /// </summary>
    public IAsyncEnumerable<byte[]> SpeakStreamAsync(string text, VoiceCatalogEntry voice, double speed, string format = "wav", CancellationToken ct = default) =>
        _voice.SynthesizeStreamAsync(new VoiceSynthesisRequest
        {
            Model = voice.Key,
            Text = text,
            Voice = voice.Voice,
            AudioFormat = string.IsNullOrWhiteSpace(format) ? "wav" : format,
            Speed = speed <= 0 ? 1.0 : speed
        }, ct);

    public async Task<byte[]> SpeakToBytesAsync(string text, VoiceCatalogEntry voice, double speed, string? format = "wav", CancellationToken ct = default)
    {
        using var ms = new MemoryStream();
        await foreach (var chunk in SpeakStreamAsync(text, voice, speed, format ?? "wav", ct).ConfigureAwait(false))
            await ms.WriteAsync(chunk, ct).ConfigureAwait(false);
        var result = ms.ToArray();
        // The return value is discarded, so any header correction the parser makes is applied in
        // place to the array returned.
        WavStreamParser.FixHeaderSizes(result);
        return result;
    }

    public async Task<string> SpeakToFileAsync(string text, VoiceCatalogEntry voice, double speed, string path, CancellationToken ct = default)
    {
        // An extensionless path such as "out" yields "wav", so the audio is written as WAV to that
        // same path.
        var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        if (string.IsNullOrEmpty(ext)) ext = "wav";

        // This runtime skips local conversion and streams straight to the file in whatever format
        // the extension names.
        if (string.Equals(voice.Key.RuntimeId, "cloud-openai", StringComparison.OrdinalIgnoreCase))
            return await WriteStreamAsync(SpeakStreamAsync(text, voice, speed, ext, ct), path, ct).ConfigureAwait(false);

        if (ext == "mp3" && _transcoder.CanEncodeMp3)
        {
            var wav = await SpeakToBytesAsync(text, voice, speed, "wav", ct).ConfigureAwait(false);
            await _transcoder.EncodeWavToMp3Async(wav, path, ct).ConfigureAwait(false);
            return path;
        }
        if (ext == "wav")
        {
            var wav = await SpeakToBytesAsync(text, voice, speed, "wav", ct).ConfigureAwait(false);
            await File.WriteAllBytesAsync(path, wav, ct).ConfigureAwait(false);
            return path;
        }

        // Reached for any other extension, and for mp3 when the transcoder cannot encode. For
        // example "clip.ogg" becomes "clip.wav", so callers must use the returned path.
        var wavPath = Path.ChangeExtension(path, ".wav");
        var bytes = await SpeakToBytesAsync(text, voice, speed, "wav", ct).ConfigureAwait(false);
        await File.WriteAllBytesAsync(wavPath, bytes, ct).ConfigureAwait(false);
        return wavPath;
    }

    private static async Task<string> WriteStreamAsync(IAsyncEnumerable<byte[]> stream, string path, CancellationToken ct)
    {
        // File.Create overwrites an existing file.
        await using var fs = File.Create(path);
        await foreach (var chunk in stream.ConfigureAwait(false))
            await fs.WriteAsync(chunk, ct).ConfigureAwait(false);
        return path;
    }

    public Task DownloadAsync(VoiceCatalogEntry voice, IProgress<GalteVex.V2.Core.Engine.DownloadProgress>? progress = null, CancellationToken ct = default) =>
        _composite is null ? Task.CompletedTask : _composite.DownloadAsync(voice.Key, progress, ct);

    public Task<GalteVex.V2.Core.Engine.EnginePrerequisiteSummary> CheckPrerequisitesAsync(VoiceCatalogEntry voice, CancellationToken ct = default) =>
        _voice.CheckPrerequisitesAsync(voice.Key, ct);

    public Task<bool> IsInstalledAsync(VoiceCatalogEntry voice, CancellationToken ct = default) =>
        _composite is null ? Task.FromResult(true) : _composite.IsInstalledAsync(voice.Key, ct);

    /// <summary>
    /// Returns false whenever the synthesis service does not implement the offload router.
    /// </summary>
    public Task<bool> WillOffloadCloneAsync(VoiceCatalogEntry voice, CancellationToken ct = default) =>
        _voice is IVoiceCloneOffloadRouter router
            ? router.WillOffloadCloneAsync(voice.Key, ct)
            : Task.FromResult(false);
}
