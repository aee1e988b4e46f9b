using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalteVex.V2.AppServer.Client;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Voice;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.VoiceGeneration.Core;

// Single facade over voice synthesis: consumers call through this interface, whether
// synthesis happens locally or on a remote voice node.

/// <summary>
/// Shared voice-generation service implemented by both the built-in (in-process) engine
/// and the remote AppServer override. Consumers (UI + CLI) depend on this only.
/// </summary>
public interface IVoiceGenerationService
{
    /// <summary>Shipped voices; clones are merged in at the UI layer.</summary>
    IReadOnlyList<VoiceCatalogEntry> Voices { get; }

    /// <summary>
    /// Speak text as a stream of in-memory audio chunks. Cancelling <paramref name="ct"/>
    /// stops generation.
    /// </summary>
    IAsyncEnumerable<byte[]> SpeakStreamAsync(string text, VoiceCatalogEntry voice,
                                double speed, string format = "wav",
                                CancellationToken ct = default);

    /// <summary>Buffered synthesis: whole utterance → bytes.</summary>
    Task<byte[]> SpeakToBytesAsync(string text, VoiceCatalogEntry voice,
                                   double speed, string format = "wav",
                                   CancellationToken ct = default);

    /// <summary>Synthesis to a file. Returns the written path.</summary>
    Task<string> SpeakToFileAsync(string text, VoiceCatalogEntry voice,
                                  double speed, string path,
                                  CancellationToken ct = default);

    /// <summary>
    /// Make sure the voice's model is present locally. Remote mode is a no-op - the node
    /// has everything.
    /// </summary>
    Task DownloadAsync(VoiceCatalogEntry voice, IProgress<DownloadProgress>? progress = null,
                       CancellationToken ct = default);

    /// <summary>
    /// Remote mode always answers Ok here and true from IsInstalledAsync, because the node owns its
    /// models.
    /// </summary>
    Task<EnginePrerequisiteSummary> CheckPrerequisitesAsync(VoiceCatalogEntry voice,
                                                            CancellationToken ct = default);
    /// <summary>
    /// Local implementations decide from their own model store; a UI gating download buttons on
    /// this will never offer a download in remote mode.
    /// </summary>
    Task<bool> IsInstalledAsync(VoiceCatalogEntry voice, CancellationToken ct = default);

    /// <summary>
    /// UI hint only: true when <see cref="SpeakStreamAsync"/> would take the remote path for
    /// this clone voice right now. Advisory and inherently racy. The default implementation
    /// always answers false.
    /// </summary>
    Task<bool> WillOffloadCloneAsync(VoiceCatalogEntry voice, CancellationToken ct = default)
        => Task.FromResult(false);
}

/// <summary>
/// Remote (override) mode: synthesis runs on the selected node's voice service
/// (<c>POST /v1/voice/speak</c>, streaming NDJSON incl. base64 audio chunk lines).
/// </summary>
public sealed class RemoteVoiceGenerationService : IVoiceGenerationService
{
    /// <summary>
    /// HTTP client for the selected node; the NDJSON streaming call goes through it.
    /// </summary>
    private readonly AppServerHttp _http;
    private readonly ILogger<RemoteVoiceGenerationService> _log;

    public RemoteVoiceGenerationService(AppServerHttp http, ILogger<RemoteVoiceGenerationService> log)
        => (_http, _log) = (http, log);

    // Remote mode can use all shipped voices; clones are LOCAL references and do not
    // travel with a remote job.
    public IReadOnlyList<VoiceCatalogEntry> Voices => VoiceCatalog.Seed;

    /// <summary>
    /// The iterator is lazy: no request is sent until the caller starts enumerating, and cancelling
    /// ct ends both the HTTP stream and generation.
    /// </summary>
    public async IAsyncEnumerable<byte[]> SpeakStreamAsync(string text, VoiceCatalogEntry voice,
                                                           double speed, string format = "wav",
                                                           [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The backend streams chunked audio lines; each decoded chunk is yielded as it arrives.
        await foreach (var line in _http.PostNdjsonStreamAsync<object>(
            "v1/voice/speak", ToWire(text, voice, speed, format, stream: true), ct))
        {
            // Lines without a "type" field, and unknown types such as progress lines, are skipped
            // so that new server line kinds do not break older clients.
            if (!line.TryGetProperty("type", out var kind)) continue;
            switch (kind.GetString())
            {
                // Audio lines with missing or empty data yield nothing; a malformed base64 payload
                // throws FormatException out of the enumeration.
                case "audio" when line.TryGetProperty("data", out var dataEl) && dataEl.GetString()?.Length > 0:
                    yield return Convert.FromBase64String(dataEl.GetString()!);
                    break;
                // "done" ends the stream even if the server sends more lines; a stream that closes
                // without "done" also ends normally, so truncation is not detected here.
                case "done": yield break;
                // ThrowWireError always throws, so the break is never reached and any chunks
                // already yielded stay with the caller.
                case "error": ThrowWireError(line); break;
            }
        }
    }

    /// <summary>
    /// Buffered path over the same stream: any failure mid-stream discards the partial bytes.
    /// </summary>
    public async Task<byte[]> SpeakToBytesAsync(string text, VoiceCatalogEntry voice,
                                                double speed, string format = "wav",
                                                CancellationToken ct = default)
    {
        // Buffered path: concatenate the streamed chunks.
        using var ms = new MemoryStream();
        // Chunks are appended in arrival order. For a WAV format the result is only a single valid
        // file if the server's chunks form one continuous file.
        await foreach (var chunk in SpeakStreamAsync(text, voice, speed, format, ct).ConfigureAwait(false))
            await ms.WriteAsync(chunk, ct).ConfigureAwait(false);
        // ToArray copies the buffer; peak memory is roughly twice the utterance size.
        return ms.ToArray();
    }

    public async Task<string> SpeakToFileAsync(string text, VoiceCatalogEntry voice,
                                               double speed, string path,
                                               CancellationToken ct = default)
    {
        // The requested container follows the file extension (e.g. .mp3 → format mp3);
        // unknown/absent extension → wav. A remote failure propagates as-is.
        var format = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        // With no extension, "out" becomes wav; "x.MP3" becomes mp3. Any other extension is passed
        // to the server unchecked.
        if (string.IsNullOrEmpty(format)) format = "wav";
        // The bytes are fully buffered before the file is touched, so a remote failure leaves no
        // partial file behind.
        var result = await SpeakToBytesAsync(text, voice, speed, format, ct).ConfigureAwait(false);
        await File.WriteAllBytesAsync(path, result, ct).ConfigureAwait(false);
        return path;
    }

    // Remote engine owns its models; the download machinery is local-only.
    public Task DownloadAsync(VoiceCatalogEntry voice, IProgress<DownloadProgress>? progress = null,
                              CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// Always Ok: any prerequisite problem on the node surfaces only when speaking.
    /// </summary>
    public Task<EnginePrerequisiteSummary> CheckPrerequisitesAsync(VoiceCatalogEntry voice,
                                                                   CancellationToken ct = default)
        => Task.FromResult(EnginePrerequisiteSummary.Ok());

    /// <summary>
    /// Always true, matching DownloadAsync being a no-op.
    /// </summary>
    public Task<bool> IsInstalledAsync(VoiceCatalogEntry voice, CancellationToken ct = default)
        => Task.FromResult(true);

    // Wire shape of the speak request.
    private static object ToWire(string text, VoiceCatalogEntry voice, double speed,
                                 string format, bool stream) => new Dictionary<string, object?>
    {
        ["text"] = text,
        ["model"] = voice.Key.ToString(),
        ["voice"] = voice.Voice,
        ["speed"] = speed <= 0 ? 1.0 : speed,
        ["format"] = string.IsNullOrWhiteSpace(format) ? "wav" : format,
        ["stream"] = stream,
    };

    // Wire error line ({"type":"error","code","message"}): surfaced as an AppServerException
    // carrying the backend's own error code.
    private static void ThrowWireError(JsonElement line)
    {
        // Missing code or message fields become null instead of throwing, so a bare error line
        // still produces an exception.
        var code = line.TryGetProperty("code", out var codeEl) ? codeEl.GetString() : null;
        var message = line.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : null;
        // Status 0 marks an error reported inside a stream rather than through the HTTP status.
        // Example: code "oom" with no message gives "Voice server error (oom).".
        throw new AppServerException(0, code, message ?? $"Voice server error ({code ?? "unknown"}).");
    }
}

/// <summary>
/// Routes every call to whichever implementation <see cref="AppServerServiceSelector{T}"/>
/// currently exposes.
/// </summary>
public sealed class RoutingVoiceGenerationService : IVoiceGenerationService
{
    /// <summary>
    /// Current is read on every call, so switching between local and remote takes effect on the
    /// next call.
    /// </summary>
    private readonly AppServerServiceSelector<IVoiceGenerationService> _selector;

    public RoutingVoiceGenerationService(AppServerServiceSelector<IVoiceGenerationService> selector)
        => _selector = selector;

    /// <summary>
    /// Can change between reads if the selector switches modes.
    /// </summary>
    public IReadOnlyList<VoiceCatalogEntry> Voices => _selector.Current.Voices;

    /// <summary>
    /// Current is read when this method is called, not when enumeration starts, so a stream already
    /// obtained keeps its backend even if the selector switches.
    /// </summary>
    public IAsyncEnumerable<byte[]> SpeakStreamAsync(string text, VoiceCatalogEntry voice,
                                                     double speed, string format = "wav",
                                                     CancellationToken ct = default)
        => _selector.Current.SpeakStreamAsync(text, voice, speed, format, ct);

    /// <summary>
    /// Each call resolves Current independently; two consecutive calls may hit different backends.
    /// </summary>
    public Task<byte[]> SpeakToBytesAsync(string text, VoiceCatalogEntry voice, double speed,
                                          string format = "wav", CancellationToken ct = default)
        => _selector.Current.SpeakToBytesAsync(text, voice, speed, format, ct);

    /// <summary>
    /// Format inference from the extension is done by whichever implementation is current.
    /// </summary>
    public Task<string> SpeakToFileAsync(string text, VoiceCatalogEntry voice, double speed,
                                         string path, CancellationToken ct = default)
        => _selector.Current.SpeakToFileAsync(text, voice, speed, path, ct);

    /// <summary>
    /// Becomes a no-op whenever remote mode is selected.
    /// </summary>
    public Task DownloadAsync(VoiceCatalogEntry voice, IProgress<DownloadProgress>? progress = null,
                              CancellationToken ct = default)
        => _selector.Current.DownloadAsync(voice, progress, ct);

    /// <summary>
    /// Reflects only the backend current at call time.
    /// </summary>
    public Task<EnginePrerequisiteSummary> CheckPrerequisitesAsync(VoiceCatalogEntry voice,
                                                                   CancellationToken ct = default)
        => _selector.Current.CheckPrerequisitesAsync(voice, ct);

    /// <summary>
    /// Result may go stale after a mode switch.
    /// </summary>
    public Task<bool> IsInstalledAsync(VoiceCatalogEntry voice, CancellationToken ct = default)
        => _selector.Current.IsInstalledAsync(voice, ct);

    /// <summary>
    /// Forwarded explicitly so the current backend's own answer is used rather than the interface
    /// default of false.
    /// </summary>
    public Task<bool> WillOffloadCloneAsync(VoiceCatalogEntry voice, CancellationToken ct = default)
        => _selector.Current.WillOffloadCloneAsync(voice, ct);
}
