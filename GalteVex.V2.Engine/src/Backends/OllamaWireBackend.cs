/*
 * Implements IEngineBackend over the Ollama-style HTTP API, leaving subclasses to supply the
 * address and optionally the wire model name, request headers and transport. Every call goes
 * through the virtual SendAsync into SendToAsync, which builds the request and lets Decorate add
 * headers. GETs are sent through the resilience policy and other methods exactly once. Pulls and
 * chats first call EnsureReadyAsync, which runs StartAsync, so the status set there decides
 * whether they proceed. Every status change goes through SetStatus, which records the last message
 * and raises StatusChanged, and streamed replies are parsed line by line in ReadLinesAsync.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Engine.Backends.Cloud;
using GalteVex.V2.Engine.Backends.Shared;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Backends;

/// <summary>
/// Client of the Ollama-style HTTP API that Engine A, an external Ollama engine and the AI
/// Servers speak: <c>/api/version</c>, <c>/api/tags</c>, <c>/api/pull</c> (NDJSON progress per
/// layer digest), <c>/api/chat</c> (NDJSON deltas), <c>/api/embed</c>, <c>/api/delete</c>.
/// Reads go through <see cref="HttpResiliencePolicy"/>; writes are sent once.
/// </summary>
public abstract class OllamaWireBackend : IEngineBackend
{
    protected readonly HttpClient Http;
    protected readonly ILogger Log;
    /// <summary>
    /// Starts as NotInstalled until a probe sets Ready or Unavailable.
    /// </summary>
    private EngineStatus _status = EngineStatus.NotInstalled;

    protected OllamaWireBackend(HttpClient http, ILogger log)
    {
        Http = http;
        Log = log;
    }

    public abstract string RuntimeId { get; }
    public EngineStatus Status => _status;
    public event EventHandler<EngineStatusChangedEventArgs>? StatusChanged;

    /// <summary>The engine's address, without a trailing slash.</summary>
    protected abstract string BaseUrl { get; }

    /// <summary>The model's name on this engine; <c>model:variant</c> by default.</summary>
    protected virtual string WireName(ModelKey key) => key.WireId;

    /// <summary>Adds this engine's headers (credentials, identity) to a request for <paramref name="baseUrl"/>.</summary>
    protected virtual void Decorate(HttpRequestMessage request, string baseUrl) { }

    /// <summary>Sends one call; a pool overrides this to pick and fail over between engines.</summary>
    protected virtual Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, bool streaming, CancellationToken ct)
        => SendToAsync(BaseUrl, method, path, body, streaming, ct);

    protected Task<HttpResponseMessage> SendToAsync(string baseUrl, HttpMethod method, string path, object? body, bool streaming, CancellationToken ct)
    {
        // A factory rather than a single request, so the resilience policy can build a fresh
        // message for each retry, because a sent HttpRequestMessage cannot be sent again.
        HttpRequestMessage Build()
        {
            var request = new HttpRequestMessage(method, baseUrl.TrimEnd('/') + path);
            if (body is not null) request.Content = JsonContent.Create(body);
            // Decorate receives baseUrl untrimmed, as the caller gave it, so subclasses can match
            // it against their configured addresses.
            Decorate(request, baseUrl);
            return request;
        }
        // Streaming calls return once the headers arrive so the body can be read as it comes;
        // other calls buffer the whole body first.
        var completion = streaming ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead;
        return method == HttpMethod.Get
            ? HttpResiliencePolicy.SendAsync(Http, Build, completion, Log, ct)
            : SendOnceAsync(Build(), completion, ct);
    }

    private async Task<HttpResponseMessage> SendOnceAsync(HttpRequestMessage request, HttpCompletionOption completion, CancellationToken ct)
    {
        // The request is disposed after sending, while the response passes to the caller, who must
        // dispose it.
        using (request) return await Http.SendAsync(request, completion, ct).ConfigureAwait(false);
    }

    /// <summary>Probes the engine: Ready when it answers, Unavailable when it does not.</summary>
    public virtual async Task StartAsync(CancellationToken ct)
    {
        try
        {
            using var resp = await SendAsync(HttpMethod.Get, "/api/version", null, false, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                SetStatus(EngineStatus.Ready, null);
                return;
            }
            SetStatus(EngineStatus.Unavailable, $"The engine at {BaseUrl} answered {(int)resp.StatusCode}.");
        }
        catch (HttpRequestException ex)
        {
            // Only transport errors become Unavailable here; cancellation and other exceptions
            // reach the caller.
            SetStatus(EngineStatus.Unavailable, $"No engine answers at {BaseUrl}: {ex.Message}");
        }
    }

    public virtual Task StopAsync(CancellationToken ct)
    {
        // Makes no call to the engine; only the reported status changes.
        SetStatus(EngineStatus.Stopped, null);
        return Task.CompletedTask;
    }

    /// <summary>Starts the engine when it is not Ready; throws with the status message when it still is not.</summary>
    protected async Task EnsureReadyAsync(CancellationToken ct)
    {
        // Running also counts as ready, so no probe is made while the engine is up.
        if (_status is EngineStatus.Ready or EngineStatus.Running) return;
        await StartAsync(ct).ConfigureAwait(false);
        // _lastMessage holds the message from the latest SetStatus, so the exception explains why
        // StartAsync failed. A StartAsync that returns without probing leaves the earlier message
        // in place.
        if (_status is not (EngineStatus.Ready or EngineStatus.Running))
            throw new InvalidOperationException(_lastMessage ?? $"The {RuntimeId} engine is not running.");
    }

    public virtual async Task PullModelAsync(ModelKey key, IProgress<DownloadProgress>? progress, long? expectedTotalBytes, CancellationToken ct)
    {
        await EnsureReadyAsync(ct).ConfigureAwait(false);
        // Status stays PullingModel for the whole download.
        SetStatus(EngineStatus.PullingModel, $"Downloading {key}");
        try
        {
            using var resp = await SendAsync(HttpMethod.Post, "/api/pull", new { model = WireName(key), stream = true }, true, ct).ConfigureAwait(false);
            await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
            var aggregate = new PullProgressAggregator(expectedTotalBytes, DateTime.UtcNow);
            // Each NDJSON line reports one layer digest, and the aggregator combines layers into
            // overall totals; Long reads missing numbers as 0.
            await foreach (var line in ReadLinesAsync(resp, ct).ConfigureAwait(false))
            {
                var root = line.RootElement;
                // An error line ends the pull with an exception instead of a progress report.
                if (Str(root, "error") is { } error) throw new InvalidOperationException($"Download of {key} failed: {error}");
                aggregate.Observe(Str(root, "digest"), Long(root, "completed"), Long(root, "total"));
                var bps = aggregate.BytesPerSecond(DateTime.UtcNow);
                progress?.Report(new DownloadProgress
                {
                    Model = key,
                    Phase = Str(root, "status") ?? "downloading",
                    CurrentFile = Str(root, "digest"),
                    BytesReceived = aggregate.BytesReceived,
                    TotalBytes = aggregate.EffectiveTotal,
                    BytesPerSecond = bps,
                    EstimatedTimeRemaining = aggregate.Eta(bps),
                });
            }
        }
        finally
        {
            // Status returns to Ready whether the pull finished, failed or was cancelled, so a
            // failed pull does not leave the engine stuck in PullingModel.
            SetStatus(EngineStatus.Ready, null);
        }
    }

    public async Task<bool> IsModelInstalledAsync(ModelKey key, CancellationToken ct)
        => (await ListInstalledAsync(new[] { key }, ct).ConfigureAwait(false)).Count > 0;

    /// <summary>One listing call for all candidates; the engine's implicit <c>:latest</c> tag matches a bare name.</summary>
    public async Task<IReadOnlyCollection<ModelKey>> ListInstalledAsync(IReadOnlyCollection<ModelKey> candidates, CancellationToken ct)
    {
        var names = await ListModelNamesAsync(ct).ConfigureAwait(false);
        // The name set ignores case, and a key whose wire name is m matches an engine entry
        // m:latest as well as m.
        return candidates.Where(k => names.Contains(WireName(k)) || names.Contains(WireName(k) + ":latest")).ToList();
    }

    protected async Task<HashSet<string>> ListModelNamesAsync(CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Get, "/api/tags", null, false, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A body without a models array yields an empty set instead of an error. Each entry's name
        // comes from name, else model, and entries with neither are skipped.
        if (doc.RootElement.TryGetProperty("models", out var models) && models.ValueKind == JsonValueKind.Array)
            foreach (var m in models.EnumerateArray())
                if ((Str(m, "name") ?? Str(m, "model")) is { } name) names.Add(name);
        return names;
    }

    public virtual async Task RemoveModelAsync(ModelKey key, CancellationToken ct)
    {
        // Sent once as a DELETE carrying a JSON body, without calling EnsureReadyAsync.
        using var resp = await SendAsync(HttpMethod.Delete, "/api/delete", new { model = WireName(key) }, false, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
    }

    public async IAsyncEnumerable<string> ChatStreamingAsync(ModelKey active, ChatRequest request, [EnumeratorCancellation] CancellationToken ct)
    {
        await EnsureReadyAsync(ct).ConfigureAwait(false);
        using var resp = await SendAsync(HttpMethod.Post, "/api/chat", ChatBody(active, request), true, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
        await foreach (var line in ReadLinesAsync(resp, ct).ConfigureAwait(false))
        {
            var root = line.RootElement;
            if (Str(root, "error") is { } error) throw new InvalidOperationException(error);
            // Empty content deltas are not yielded.
            if (root.TryGetProperty("message", out var message) && Str(message, "content") is { Length: > 0 } piece)
                yield return piece;
            // The stream stops at the first line with done set to true; a stream that closes
            // without one simply ends the enumeration.
            if (root.TryGetProperty("done", out var done) && done.ValueKind == JsonValueKind.True) yield break;
        }
    }

    public async Task<string> ChatAsync(ModelKey active, ChatRequest request, CancellationToken ct)
    {
        var sb = new StringBuilder();
        // Blocks until the whole stream has been read, then returns the concatenated deltas.
        await foreach (var piece in ChatStreamingAsync(active, request, ct).ConfigureAwait(false)) sb.Append(piece);
        return sb.ToString();
    }

    /// <summary>Embeds on this engine: one vector per input.</summary>
    public async Task<IReadOnlyList<float[]>> EmbedAsync(IReadOnlyList<string> inputs, ModelKey model, CancellationToken ct = default)
    {
        using var resp = await SendAsync(HttpMethod.Post, "/api/embed", new { model = WireName(model), input = inputs }, false, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
        return EngineAEmbeddingsService.ParseEmbedBatch(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }

    public virtual async Task<string?> GetInstalledVersionAsync(CancellationToken ct)
    {
        try
        {
            using var resp = await SendAsync(HttpMethod.Get, "/api/version", null, false, ct).ConfigureAwait(false);
            // Non-success statuses and transport errors give null, and so does an answer without a
            // string version, through Str.
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            return Str(doc.RootElement, "version");
        }
        catch (HttpRequestException) { return null; }
    }

    /// <summary>
    /// By default no update is reported and none is applied.
    /// </summary>
    public virtual Task<string?> CheckForUpdateAsync(CancellationToken ct) => Task.FromResult<string?>(null);
    public virtual Task ApplyUpdateAsync(IProgress<DownloadProgress>? progress, CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Chat body: system prompt, history and prompt as messages, images as base64, sampling as
    /// options (num_predict caps the reply).
    /// </summary>
    private object ChatBody(ModelKey active, ChatRequest request)
    {
        var messages = new List<object>();
        // A blank system prompt is left out entirely, not sent as an empty message.
        if (!string.IsNullOrWhiteSpace(request.SystemPrompt)) messages.Add(Message("system", request.SystemPrompt, null));
        // History entries with a ToolCallId are sent with role tool whatever their stored role;
        // the prompt is added last as a user message.
        foreach (var h in request.History)
            messages.Add(Message(string.IsNullOrEmpty(h.ToolCallId) ? h.Role : "tool", h.Content, h.Parts));
        messages.Add(Message("user", request.Prompt, request.PromptParts));
        var body = new Dictionary<string, object?>
        {
            ["model"] = WireName(active),
            ["messages"] = messages,
            ["stream"] = true,
            ["options"] = new
            {
                temperature = request.Temperature,
                top_p = request.TopP,
                num_predict = request.MaxTokens,
                repeat_penalty = request.RepetitionPenalty,
                seed = request.Seed,
                num_ctx = request.ContextWindow,
            },
        };
        // format is added only when ResponseFormatJson parses; otherwise the key is absent.
        if (OpenAiToolWire.ParseNodeOrNull(request.ResponseFormatJson) is { } format) body["format"] = format;
        return body;
    }

    private static object Message(string role, string? content, IReadOnlyList<ChatContentPart>? parts)
    {
        // Non-empty content wins; otherwise the text parts are joined with newlines, giving an
        // empty string when there are none.
        var text = !string.IsNullOrEmpty(content)
            ? content
            : string.Join("\n", parts?.OfType<TextContentPart>().Select(t => t.Text) ?? []);
        var images = parts?.OfType<ImageContentPart>().Where(i => i.Bytes is { Length: > 0 }).Select(i => Convert.ToBase64String(i.Bytes!)).ToArray();
        // The images key is present only when at least one image part has bytes.
        return images is { Length: > 0 } ? new { role, content = text, images } : new { role, content = text };
    }

    protected static async Task EnsureSuccessAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode) return;
        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // The body is cut to 240 characters plus an ellipsis, and the status code is carried on
        // the exception.
        throw new HttpRequestException($"{resp.RequestMessage?.RequestUri} answered {(int)resp.StatusCode}: {(body.Length > 240 ? body[..240] + "…" : body)}", null, resp.StatusCode);
    }

    /// <summary>The response as JSON lines; blank and malformed lines are skipped.</summary>
    protected static async IAsyncEnumerable<JsonDocument> ReadLinesAsync(HttpResponseMessage resp, [EnumeratorCancellation] CancellationToken ct)
    {
        using var reader = new StreamReader(await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false));
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            JsonDocument doc;
            try { doc = JsonDocument.Parse(line); }
            catch (JsonException) { continue; }
            // Each document is disposed as soon as the consumer asks for the next line, so callers
            // must not keep its JsonElement past that iteration.
            using (doc) yield return doc;
        }
    }

    protected static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Str returns null unless e is an object with a string property; Long returns 0 for a missing
    /// or non-number property.
    /// </summary>
    private static long Long(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;

    private string? _lastMessage;

    protected void SetStatus(EngineStatus status, string? message, string? updateVersion = null)
    {
        _lastMessage = message;
        // The event is skipped only for an unchanged status with no message; the same status with
        // a new message raises it again, and _lastMessage is updated in every case.
        if (_status == status && message is null) return;
        _status = status;
        StatusChanged?.Invoke(this, new EngineStatusChangedEventArgs { Status = status, Message = message, UpdateAvailableVersion = updateVersion });
    }
}
