using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Providers;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Backends.Cloud;

/// <summary>
/// Chat backend for any provider under the cloud family. Picks the wire shape
/// (OpenAI /chat/completions vs Anthropic /messages) from the provider definition,
/// drives the same SSE reader for either, and never stores API keys itself —
/// the credential store is asked at request time.
/// </summary>
public sealed class OpenAICompatibleBackend : IEngineBackend
{
    private readonly CloudProviderDefinition _def;
    private readonly IProviderCredentialStore _credStore;
    private readonly IHttpClientFactory _httpFactory;
    private readonly Microsoft.Extensions.Logging.ILogger<OpenAICompatibleBackend> _log;

    private EngineStatus _status;

    public OpenAICompatibleBackend(
        CloudProviderDefinition def,
        IProviderCredentialStore credStore,
        IHttpClientFactory httpFactory,
        Microsoft.Extensions.Logging.ILogger<OpenAICompatibleBackend> log)
    {
        _def = def;
        _credStore = credStore;
        _httpFactory = httpFactory;
        _log = log;
    }

    public string RuntimeId => _def.RuntimeId;
    public EngineStatus Status => _status;
    public event EventHandler<EngineStatusChangedEventArgs>? StatusChanged;

    public async Task StartAsync(CancellationToken ct)
    {
        var cred = await _credStore.GetAsync(_def.RuntimeId, ct).ConfigureAwait(false);

        // Providers with a native API that is not handled here get a clear explanation
        // instead of a generic failure. Keeps the picker hint accurate.
        if (!_def.IsOpenAiCompatible && _def.AuthScheme != CloudAuthScheme.AnthropicApiKey && _def.RuntimeId != "cloud-gemini")
        {
            SetStatus(EngineStatus.Unavailable, $"{_def.DisplayName} uses a native API not yet implemented in v2. Use OpenRouter as a bridge for now.");
            return;
        }
        // Providers with no auth scheme need no key and go straight to Ready.
        if (_def.AuthScheme != CloudAuthScheme.None)
        {
            if (string.IsNullOrWhiteSpace(cred?.ApiKey))
            {
                SetStatus(EngineStatus.Unavailable, $"No API key configured for {_def.DisplayName}. Click 'Configure provider' in the model picker.");
                return;
            }
        }
        SetStatus(EngineStatus.Ready, $"{_def.DisplayName} ready");
    }

    /// <summary>
    /// Cloud backends download nothing, so progress is never reported.
    /// </summary>
    public Task StartAsync(IProgress<DownloadProgress> progress, CancellationToken ct) => StartAsync(ct);
    public Task StopAsync(CancellationToken ct)
    {
        SetStatus(EngineStatus.Stopped, null);
        return Task.CompletedTask;
    }

    // No model download for cloud models.
    public Task PullModelAsync(ModelKey key, IProgress<DownloadProgress>? progress,
        long? expectedTotalBytes, CancellationToken ct) => Task.CompletedTask;
    /// <summary>
    /// Cloud models are always treated as installed, since nothing is stored locally.
    /// </summary>
    public Task<bool> IsModelInstalledAsync(ModelKey key, CancellationToken ct) => Task.FromResult(true);

    // Cloud backends need a credential per provider. Surface "no key" before the chat
    // dispatch so the UI (and the wire-to-engine tool path) can offer a "Configure provider"
    // action / clearer error rather than bouncing off an HTTP 401.
    public async Task<EnginePrerequisiteCheck> CheckPrerequisitesAsync(ModelKey key, CancellationToken ct)
    {
        // Keyless providers pass before the native-API gate is checked.
        if (_def.AuthScheme == CloudAuthScheme.None)
            return EnginePrerequisiteCheck.Ok();
        if (!_def.IsOpenAiCompatible && _def.AuthScheme != CloudAuthScheme.AnthropicApiKey && _def.RuntimeId != "cloud-gemini")
            return EnginePrerequisiteCheck.NotImplemented($"{_def.DisplayName} uses a native API not yet implemented in v2. Use OpenRouter as a bridge for now.");
        var cred = await _credStore.GetAsync(_def.RuntimeId, ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(cred?.ApiKey))
            return EnginePrerequisiteCheck.MissingCredential($"No API key configured for {_def.DisplayName}. Click 'Configure provider' to set one.");
        return EnginePrerequisiteCheck.Ok();
    }

    public async IAsyncEnumerable<string> ChatStreamingAsync(ModelKey active, ChatRequest request,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var (client, url, content) = await BuildRequestAsync(active, request, streaming: true, ct).ConfigureAwait(false);
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        // ResponseHeadersRead returns as soon as headers arrive, so the body can be read line by
        // line as it streams. With the default option the whole SSE body would be buffered before
        // any delta was yielded.
        using var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var bodyText = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            _log.LogWarning("{Provider} chat returned {Status}: {Body}", _def.DisplayName, resp.StatusCode, bodyText);
            // The full body goes to the log, while the exception message keeps at most 240
            // characters plus "…", so a 1,000-character error body becomes 241 characters.
            throw new HttpRequestException($"{_def.DisplayName} returned {(int)resp.StatusCode}: {Truncate(bodyText, 240)}");
        }
        using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var reader = new StreamReader(stream);
        var isAnthropic = _def.AuthScheme == CloudAuthScheme.AnthropicApiKey;
        var isGemini = _def.RuntimeId == "cloud-gemini";
        while (!reader.EndOfStream)
        {
            // ReadLineAsync is called without the token, so this check is where cancellation is
            // observed, once per line.
            ct.ThrowIfCancellationRequested();
            var line = await reader.ReadLineAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(line)) continue;
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            // Strips the 5-character "data:" prefix and the space that usually follows it, e.g.
            // "data: {...}" becomes "{...}".
            var payload = line.Substring(5).Trim();
            // "[DONE]" is the OpenAI-style end sentinel. Gemini and Anthropic streams carry no
            // sentinel here and simply end at end of stream.
            if (payload == "[DONE]") break;
            string? delta = null;
            try
            {
                using var doc = JsonDocument.Parse(payload);
                if (isGemini)
                {
                    // Gemini SSE chunks: { candidates: [{ content: { parts: [{ text }] } }] }.
                    // Multi-part chunks concatenate.
                    if (doc.RootElement.TryGetProperty("candidates", out var cands)
                        && cands.ValueKind == JsonValueKind.Array && cands.GetArrayLength() > 0)
                    {
                        // Only the first candidate is read. Additional candidates are ignored.
                        var first = cands[0];
                        if (first.TryGetProperty("content", out var candContent)
                            && candContent.TryGetProperty("parts", out var parts)
                            && parts.ValueKind == JsonValueKind.Array)
                        {
                            var sb = new StringBuilder();
                            foreach (var p in parts.EnumerateArray())
                                if (p.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String)
                                    sb.Append(t.GetString());
                            if (sb.Length > 0) delta = sb.ToString();
                        }
                    }
                }
                else if (isAnthropic)
                {
                    // Anthropic SSE chunks are typed events: message_start, content_block_start,
                    // content_block_delta (with delta.type / delta.text), content_block_stop,
                    // message_delta, message_stop. We only forward text deltas here.
                    if (doc.RootElement.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String
                        && t.GetString() == "content_block_delta")
                    {
                        if (doc.RootElement.TryGetProperty("delta", out var deltaEl)
                            && deltaEl.TryGetProperty("type", out var dt) && dt.ValueKind == JsonValueKind.String
                            && dt.GetString() == "text_delta"
                            && deltaEl.TryGetProperty("text", out var dtext) && dtext.ValueKind == JsonValueKind.String)
                        {
                            delta = dtext.GetString();
                        }
                    }
                }
                else
                {
                    // Only the first choice's delta.content is forwarded, and tool-call deltas are
                    // ignored on this text-only path.
                    if (doc.RootElement.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
                    {
                        var first = choices[0];
                        if (first.TryGetProperty("delta", out var d) && d.TryGetProperty("content", out var c))
                            delta = c.GetString();
                    }
                }
            }
            catch (JsonException) { continue; }
            // Chunks with no text, such as role-only or tool-call chunks, are dropped, so only
            // non-empty strings are yielded.
            if (string.IsNullOrEmpty(delta)) continue;
            yield return delta;
        }
    }

    public async Task<string> ChatAsync(ModelKey active, ChatRequest request, CancellationToken ct)
    {
        // Convenience overload — drains the streaming path into a single string. Used by the
        // simple (non-tool) sender so chat still flows through the existing pump.
        var sb = new StringBuilder();
        // Only the text deltas that ChatStreamingAsync yields are collected. Tool calls never
        // appear on this path.
        await foreach (var d in ChatStreamingAsync(active, request, ct).ConfigureAwait(false)) sb.Append(d);
        return sb.ToString();
    }

    public async Task<ChatTurnResult> ChatTurnAsync(ModelKey active, ChatRequest request, CancellationToken ct)
    {
        // Non-streaming variant. One round-trip to the provider; the response is parsed
        // for text plus any tool_calls so the wire layer can drive the agent loop. Smaller
        // and simpler than the streaming version, but adds the seam tool-using agents need.
        var (client, url, content) = await BuildRequestAsync(active, request, streaming: false, ct).ConfigureAwait(false);
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        // Without ResponseHeadersRead the response is fully buffered, which the single
        // JsonDocument.Parse below relies on.
        using var resp = await client.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var bodyText = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            _log.LogWarning("{Provider} chat returned {Status}: {Body}", _def.DisplayName, resp.StatusCode, bodyText);
            throw new HttpRequestException($"{_def.DisplayName} returned {(int)resp.StatusCode}: {Truncate(bodyText, 240)}");
        }
        // The whole body is read before parsing, which suits this non-streaming reply.
        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(json);
        if (_def.RuntimeId == "cloud-gemini")
            return ParseGeminiResponse(doc.RootElement);
        return _def.AuthScheme == CloudAuthScheme.AnthropicApiKey
            ? ParseAnthropicResponse(doc.RootElement)
            : OpenAiToolWire.ParseResponse(doc.RootElement);
    }

    /// <summary>
    /// Streaming variant of <see cref="ChatTurnAsync"/> that surfaces text deltas as they
    /// arrive plus tool calls: Anthropic-shaped wires emit each call as soon as its block has
    /// fully streamed, OpenAI-shaped wires emit them once the stream ends, and Gemini delivers
    /// each call whole inside a single part. Used by the agent loop so the chat panel can
    /// render the model's reply live instead of "Thinking…" until the whole turn finishes.
    /// </summary>
    public async IAsyncEnumerable<ChatStreamItem> ChatTurnStreamingAsync(
        ModelKey active, ChatRequest request,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var (client, url, content) = await BuildRequestAsync(active, request, streaming: true, ct).ConfigureAwait(false);
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        using var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var bodyText = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            _log.LogWarning("{Provider} chat returned {Status}: {Body}", _def.DisplayName, resp.StatusCode, bodyText);
            throw new HttpRequestException($"{_def.DisplayName} returned {(int)resp.StatusCode}: {Truncate(bodyText, 240)}");
        }
        using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var reader = new StreamReader(stream);
        var isAnthropic = _def.AuthScheme == CloudAuthScheme.AnthropicApiKey;

        if (_def.RuntimeId == "cloud-gemini")
        {
            // Gemini's SSE shape carries the WHOLE call inside one functionCall part (no
            // delta accumulation needed) and finishReason rides on each chunk's candidate.
            // Text deltas come from text parts inside each chunk.
            var geminiItems = StreamGeminiAsync(reader, ct);
            await foreach (var item in geminiItems.ConfigureAwait(false)) yield return item;
            // yield break keeps Gemini from falling through to the OpenAI/Anthropic dispatch
            // below.
            yield break;
        }

        var items = isAnthropic ? StreamAnthropicAsync(reader, ct) : StreamOpenAiAsync(reader, ct);
        await foreach (var item in items.ConfigureAwait(false)) yield return item;
    }

    private static async IAsyncEnumerable<ChatStreamItem> StreamOpenAiAsync(
        StreamReader reader, [EnumeratorCancellation] CancellationToken ct)
    {
        var asm = new OpenAiToolWire.StreamAssembler();
        while (!reader.EndOfStream)
        {
            ct.ThrowIfCancellationRequested();
            var line = await reader.ReadLineAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(line)) continue;
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            var payload = line.Substring(5).Trim();
            if (payload == "[DONE]") break;
            string? delta = null;
            try
            {
                using var doc = JsonDocument.Parse(payload);
                // A null return means the chunk carried no text to forward. Tool-call pieces stay
                // in the assembler until Flush after the stream ends.
                delta = asm.AcceptChunk(doc.RootElement);
            }
            catch (JsonException) { continue; }

            if (delta != null)
            {
                yield return new ChatStreamItem(Text: delta, ToolCall: null, FinishReason: null);
            }
        }
        // Emit each completed tool call after the stream closes, in the order the
        // assembler hands them back.
        foreach (var tc in asm.Flush())
            yield return new ChatStreamItem(Text: null, ToolCall: tc, FinishReason: null);
        yield return new ChatStreamItem(Text: null, ToolCall: null, FinishReason: asm.EffectiveFinishReason());
    }

    private static async IAsyncEnumerable<ChatStreamItem> StreamGeminiAsync(
        StreamReader reader, [EnumeratorCancellation] CancellationToken ct)
    {
        var sawToolCall = false;
        var finish = "stop";
        while (!reader.EndOfStream)
        {
            ct.ThrowIfCancellationRequested();
            var line = await reader.ReadLineAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(line)) continue;
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            var payload = line.Substring(5).Trim();
            // A bare "data:" line has nothing to parse and is skipped.
            if (payload.Length == 0) continue;
            // Items are collected into a list and yielded after the try block because C# forbids
            // yield return inside a try with a catch clause; a chunk that fails to parse therefore
            // emits nothing, not half its parts.
            var emit = new List<ChatStreamItem>();
            try
            {
                using var doc = JsonDocument.Parse(payload);
                if (doc.RootElement.TryGetProperty("candidates", out var cands)
                    && cands.ValueKind == JsonValueKind.Array && cands.GetArrayLength() > 0)
                {
                    var first = cands[0];
                    if (first.TryGetProperty("content", out var content)
                        && content.TryGetProperty("parts", out var parts)
                        && parts.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var p in parts.EnumerateArray())
                        {
                            if (p.TryGetProperty("text", out var tEl) && tEl.ValueKind == JsonValueKind.String)
                            {
                                var txt = tEl.GetString();
                                if (!string.IsNullOrEmpty(txt)) emit.Add(new ChatStreamItem(txt, null, null));
                            }
                            else if (p.TryGetProperty("functionCall", out var fc))
                            {
                                var (name, id, argsJson) = ReadGeminiFunctionCall(fc);
                                emit.Add(new ChatStreamItem(null, new ToolCallSpec(id, name, argsJson), null));
                                sawToolCall = true;
                            }
                        }
                    }
                    if (first.TryGetProperty("finishReason", out var fr) && fr.ValueKind == JsonValueKind.String)
                        finish = MapGeminiFinish(fr.GetString());
                }
            }
            catch (JsonException) { continue; }
            foreach (var item in emit) yield return item;
        }
        // Any emitted functionCall forces "tool_calls" regardless of the finishReason Gemini sent,
        // so the agent loop keys on one value for every wire shape.
        yield return new ChatStreamItem(null, null, sawToolCall ? "tool_calls" : finish);
    }

    /// <summary>
    /// Anthropic's SSE encoding is event-typed and structurally different from OpenAI's: a
    /// tool call is a single content block delivered as content_block_start → input_json_delta*
    /// → content_block_stop, where input arrives as a partial-JSON string spread across deltas.
    /// We accumulate that locally and emit a complete <see cref="ToolCallSpec"/> on
    /// content_block_stop so the tool layer doesn't have to know about the wire shape.
    /// </summary>
    private static async IAsyncEnumerable<ChatStreamItem> StreamAnthropicAsync(
        StreamReader reader, [EnumeratorCancellation] CancellationToken ct)
    {
        // index → (id, name, argsBuilder) for in-progress tool_use blocks.
        var toolBlocks = new SortedDictionary<int, (string Id, string Name, StringBuilder Args)>();
        var finish = "stop";
        var sawToolCall = false;
        while (!reader.EndOfStream)
        {
            ct.ThrowIfCancellationRequested();
            var line = await reader.ReadLineAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(line)) continue;
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            var payload = line.Substring(5).Trim();
            if (payload.Length == 0) continue;
            string? textDelta = null;
            ToolCallSpec? completedToolCall = null;
            try
            {
                using var doc = JsonDocument.Parse(payload);
                var root = doc.RootElement;
                // Events without a type fall through every branch and contribute nothing.
                var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;
                if (type == "content_block_start"
                    && root.TryGetProperty("index", out var idxEl)
                    && root.TryGetProperty("content_block", out var blk)
                    && blk.TryGetProperty("type", out var bt) && bt.GetString() == "tool_use")
                {
                    var id = blk.TryGetProperty("id", out var idv) ? idv.GetString() ?? "" : "";
                    var name = blk.TryGetProperty("name", out var nv) ? nv.GetString() ?? "" : "";
                    // Tool blocks are keyed by the block index because later input_json_delta and
                    // content_block_stop events refer to the block only by index. Text blocks
                    // never enter this map, so their content_block_stop finds no entry and emits
                    // nothing.
                    toolBlocks[idxEl.GetInt32()] = (id, name, new StringBuilder());
                }
                else if (type == "content_block_delta" && root.TryGetProperty("delta", out var delta))
                {
                    var dt = delta.TryGetProperty("type", out var dtEl) ? dtEl.GetString() : null;
                    if (dt == "text_delta" && delta.TryGetProperty("text", out var txtEl) && txtEl.ValueKind == JsonValueKind.String)
                    {
                        textDelta = txtEl.GetString();
                    }
                    else if (dt == "input_json_delta"
                        && delta.TryGetProperty("partial_json", out var pjEl) && pjEl.ValueKind == JsonValueKind.String
                        && root.TryGetProperty("index", out var di) && toolBlocks.TryGetValue(di.GetInt32(), out var build))
                    {
                        build.Args.Append(pjEl.GetString());
                    }
                }
                else if (type == "content_block_stop"
                    && root.TryGetProperty("index", out var stopIdx) && toolBlocks.TryGetValue(stopIdx.GetInt32(), out var done))
                {
                    // A tool whose input streamed no input_json_delta still gets "{}", so the
                    // arguments are valid JSON text instead of an empty string.
                    var argsText = done.Args.Length == 0 ? "{}" : done.Args.ToString();
                    completedToolCall = new ToolCallSpec(done.Id, done.Name, argsText);
                    sawToolCall = true;
                }
                else if (type == "message_delta"
                    && root.TryGetProperty("delta", out var md)
                    && md.TryGetProperty("stop_reason", out var sr) && sr.ValueKind == JsonValueKind.String)
                {
                    // stop_reason arrives in message_delta near the end of the stream. It is only
                    // remembered here, and the final item still reports "tool_calls" if any tool
                    // block completed.
                    finish = MapAnthropicFinish(sr.GetString());
                }
            }
            catch (JsonException) { continue; }

            // Both yields sit outside the try block because C# does not allow yield return inside
            // a try that has a catch clause, so the parsed result is held in locals and emitted
            // after the parse succeeds.
            if (textDelta != null)
                yield return new ChatStreamItem(Text: textDelta, ToolCall: null, FinishReason: null);
            if (completedToolCall != null)
                yield return new ChatStreamItem(Text: null, ToolCall: completedToolCall, FinishReason: null);
        }
        // The finish item is always the last item, after every text delta and tool call, so
        // consumers can treat it as the end of the turn.
        yield return new ChatStreamItem(
            Text: null,
            ToolCall: null,
            FinishReason: sawToolCall ? "tool_calls" : finish);
    }

    internal static ChatTurnResult ParseAnthropicResponse(JsonElement root)
    {
        var sb = new StringBuilder();
        var toolCalls = new List<ToolCallSpec>();
        if (root.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
        {
            foreach (var block in content.EnumerateArray())
            {
                var type = block.TryGetProperty("type", out var ty) ? ty.GetString() : null;
                if (type == "text" && block.TryGetProperty("text", out var t))
                    sb.Append(t.GetString());
                else if (type == "tool_use")
                {
                    var id = block.TryGetProperty("id", out var idv) ? idv.GetString() ?? "" : "";
                    var name = block.TryGetProperty("name", out var nv) ? nv.GetString() ?? "" : "";
                    // Anthropic gives us the args already parsed as JSON. Round-trip via
                    // raw text so the registry sees the same shape OpenAI gives it.
                    var inputText = block.TryGetProperty("input", out var inv) ? inv.GetRawText() : "{}";
                    toolCalls.Add(new ToolCallSpec(id, name, inputText));
                }
            }
        }
        // Any tool_use block wins over stop_reason, so a reply with text plus a tool call still
        // reports "tool_calls".
        var finish = toolCalls.Count > 0
            ? "tool_calls"
            : (root.TryGetProperty("stop_reason", out var sr) && sr.ValueKind == JsonValueKind.String
                ? MapAnthropicFinish(sr.GetString())
                : "stop");
        ChatUsage? usage = null;
        if (root.TryGetProperty("usage", out var u) && u.ValueKind == JsonValueKind.Object)
        {
            var input = u.TryGetProperty("input_tokens", out var iTok) && iTok.ValueKind == JsonValueKind.Number ? iTok.GetInt32() : 0;
            var output = u.TryGetProperty("output_tokens", out var oTok) && oTok.ValueKind == JsonValueKind.Number ? oTok.GetInt32() : 0;
            // Usage stays null when both counts are zero or absent, so "not reported" stays
            // distinct from a real count. For example, input 120 and output 0 still produces
            // usage.
            if (input > 0 || output > 0) usage = new ChatUsage(input, output);
        }
        // An empty text result becomes null instead of "", so a pure tool-call turn carries no
        // text.
        return new ChatTurnResult(sb.Length == 0 ? null : sb.ToString(), toolCalls, finish, usage);
    }

    internal static ChatTurnResult ParseGeminiResponse(JsonElement root)
    {
        // Gemini's response shape:
        // { "candidates": [ { "content": { "parts": [ {"text"}, {"functionCall"} ], "role": "model" }, "finishReason": "STOP" } ] }.
        // functionCall parts have name + args, no id.
        var sb = new StringBuilder();
        var toolCalls = new List<ToolCallSpec>();
        var finish = "stop";
        if (root.TryGetProperty("candidates", out var candidates) && candidates.ValueKind == JsonValueKind.Array && candidates.GetArrayLength() > 0)
        {
            var first = candidates[0];
            if (first.TryGetProperty("content", out var content)
                && content.TryGetProperty("parts", out var parts)
                && parts.ValueKind == JsonValueKind.Array)
            {
                foreach (var p in parts.EnumerateArray())
                {
                    if (p.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String)
                        sb.Append(t.GetString());
                    else if (p.TryGetProperty("functionCall", out var fc))
                    {
                        var (name, id, argsJson) = ReadGeminiFunctionCall(fc);
                        toolCalls.Add(new ToolCallSpec(id, name, argsJson));
                    }
                }
            }
            if (first.TryGetProperty("finishReason", out var fr) && fr.ValueKind == JsonValueKind.String)
                finish = MapGeminiFinish(fr.GetString());
        }
        // Tool calls override Gemini's own finishReason, matching the streaming path and the
        // Anthropic parser.
        if (toolCalls.Count > 0) finish = "tool_calls";
        ChatUsage? usage = null;
        if (root.TryGetProperty("usageMetadata", out var um) && um.ValueKind == JsonValueKind.Object)
        {
            // Gemini reports promptTokenCount + candidatesTokenCount. No cache breakout.
            var prompt = um.TryGetProperty("promptTokenCount", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : 0;
            var cand = um.TryGetProperty("candidatesTokenCount", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : 0;
            if (prompt > 0 || cand > 0) usage = new ChatUsage(prompt, cand);
        }
        return new ChatTurnResult(sb.Length == 0 ? null : sb.ToString(), toolCalls, finish, usage);
    }

    /// <summary>
    /// Pull name + args out of a single Gemini functionCall part. Gemini doesn't assign
    /// per-call ids so we fabricate the name as the id too — downstream code only needs
    /// a stable pairing within one turn, and the function name is unique within a turn
    /// in practice.
    /// </summary>
    private static (string Name, string Id, string ArgsJson) ReadGeminiFunctionCall(JsonElement fc)
    {
        var name = fc.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
        var argsJson = fc.TryGetProperty("args", out var a) ? a.GetRawText() : "{}";
        // A call without a name gets an empty name and an empty id.
        return (name, name, argsJson);
    }

    /// <summary>
    /// Anthropic reasons map to the OpenAI vocabulary the agent loop checks, e.g. "max_tokens"
    /// becomes "length". Unknown reasons pass through unchanged, and null or empty becomes "stop".
    /// </summary>
    private static string MapAnthropicFinish(string? r) => r switch
    {
        "tool_use" => "tool_calls",
        "end_turn" => "stop",
        "max_tokens" => "length",
        "" or null => "stop",
        _ => r,
    };

    /// <summary>
    /// Known values map to the OpenAI vocabulary. Any other value is just lowercased, e.g. "OTHER"
    /// becomes "other", and null or empty becomes "stop".
    /// </summary>
    private static string MapGeminiFinish(string? r) => r switch
    {
        "STOP" => "stop",
        "MAX_TOKENS" => "length",
        "" or null => "stop",
        _ => r.ToLowerInvariant(),
    };

    /// <summary>
    /// Build a wire-shape message dictionary for Anthropic Messages. Translates the
    /// OpenAI-style assistant tool_calls + tool messages into Anthropic's content-block
    /// model:
    ///   - assistant with tool_calls → role=assistant, content=[{type:text}, {type:tool_use,...}]
    ///   - tool result                → role=user, content=[{type:tool_result, tool_use_id, content}]
    /// All other shapes pass straight through as { role, content }.
    /// </summary>
    internal static object BuildAnthropicMessage(ChatMessage h)
    {
        if (h.ToolCalls is { Count: > 0 })
        {
            var blocks = new List<object>();
            // The text block goes before the tool_use blocks, and empty content adds no text block
            // at all.
            if (!string.IsNullOrEmpty(h.Content)) blocks.Add(new { type = "text", text = h.Content });
            foreach (var tc in h.ToolCalls)
            {
                blocks.Add(new
                {
                    type = "tool_use",
                    id = tc.Id,
                    name = tc.Name,
                    input = OpenAiToolWire.ParseNodeOrNull(tc.ArgumentsJson) ?? new JsonObject(),
                });
            }
            return new { role = "assistant", content = blocks.ToArray() };
        }
        if (!string.IsNullOrEmpty(h.ToolCallId))
        {
            // Anthropic expects tool results as a user message wrapping a tool_result block.
            var block = new
            {
                type = "tool_result",
                tool_use_id = h.ToolCallId,
                content = h.Content ?? string.Empty,
            };
            // Missing tool output is sent as an empty string so the tool_result block always has
            // content.
            return new { role = "user", content = new object[] { block } };
        }
        // When the message has image parts, emit the array form so Anthropic sees both
        // text and image blocks. Otherwise fall through to the simpler flat-content shape.
        if (h.HasImages)
            return new { role = h.Role, content = BuildAnthropicContent(h.Parts, h.Content) };
        return new { role = h.Role, content = h.Content ?? string.Empty };
    }

    /// <summary>
    /// Anthropic Messages content blocks. Text+image parts map to
    ///   { type:"text",  text:"…" }                       — text part
    ///   { type:"image", source:{ type:"base64", media_type:"image/png", data:"…" } } — inline
    ///   { type:"image", source:{ type:"url",    url:"https://…" } }                  — fetched
    /// When no text part is present we fall back to the message's plain Content as a leading
    /// text block, so callers don't have to special-case it themselves.
    /// </summary>
    internal static object[] BuildAnthropicContent(IReadOnlyList<ChatContentPart> parts, string? fallbackText)
    {
        var blocks = new List<object>(parts.Count + 1);
        var hadText = false;
        foreach (var p in parts)
        {
            switch (p)
            {
                case TextContentPart t:
                    hadText = true;
                    blocks.Add(new { type = "text", text = t.Text });
                    break;
                // Bytes are checked first, so an image part with both bytes and a URL is sent
                // inline. A missing media type defaults to "image/png".
                case ImageContentPart img when img.Bytes is { Length: > 0 } bytes:
                    blocks.Add(new
                    {
                        type = "image",
                        source = new
                        {
                            type = "base64",
                            media_type = string.IsNullOrEmpty(img.MediaType) ? "image/png" : img.MediaType,
                            data = Convert.ToBase64String(bytes),
                        },
                    });
                    break;
                // data: URLs are excluded from the url source form. An image part with neither
                // bytes nor a usable URL matches no case and is dropped without a block.
                case ImageContentPart img when !string.IsNullOrEmpty(img.Url) && !img.Url.StartsWith("data:", StringComparison.OrdinalIgnoreCase):
                    blocks.Add(new
                    {
                        type = "image",
                        source = new { type = "url", url = img.Url },
                    });
                    break;
            }
        }
        if (!hadText && !string.IsNullOrEmpty(fallbackText))
        {
            // Anthropic accepts image-only arrays, but most callers also supply a prompt
            // alongside; keep the prompt as the leading text block so the message reads
            // sensibly. Skip when there's nothing at all.
            blocks.Insert(0, new { type = "text", text = fallbackText });
        }
        return blocks.ToArray();
    }

    /// <summary>
    /// Gemini parts. Emits a parts[] array with { text } and { inline_data: { mime_type, data } }
    /// entries. URL-only image parts get dropped at this layer — callers who want to send a
    /// hosted image to Gemini should embed it inline first.
    /// </summary>
    internal static object[] BuildGeminiParts(IReadOnlyList<ChatContentPart> parts, string? fallbackText)
    {
        var arr = new List<object>(parts.Count + 1);
        var hadText = false;
        foreach (var p in parts)
        {
            switch (p)
            {
                case TextContentPart t:
                    hadText = true;
                    arr.Add(new { text = t.Text });
                    break;
                case ImageContentPart img when img.Bytes is { Length: > 0 } bytes:
                    arr.Add(new
                    {
                        inline_data = new
                        {
                            mime_type = string.IsNullOrEmpty(img.MediaType) ? "image/png" : img.MediaType,
                            data = Convert.ToBase64String(bytes),
                        },
                    });
                    break;
            }
        }
        // Same rule as the Anthropic builder: fallback text is added only when no text part exists
        // and is placed before the inline images. Empty fallback adds nothing, so an image-only
        // array can result.
        if (!hadText && !string.IsNullOrEmpty(fallbackText))
            arr.Insert(0, new { text = fallbackText });
        return arr.ToArray();
    }

    /// <summary>
    /// Null or empty part lists count as text-only, so the caller falls back to the plain Prompt
    /// string.
    /// </summary>
    private static bool HasImageParts(IReadOnlyList<ChatContentPart>? parts)
        => parts != null && parts.Count > 0 && parts.Any(p => p is ImageContentPart);

    internal static object[]? BuildAnthropicTools(IReadOnlyList<ToolDefinition>? tools)
    {
        if (tools == null || tools.Count == 0) return null;
        return tools.Select(t => (object)new
        {
            name = t.Name,
            description = t.Description,
            input_schema = OpenAiToolWire.ParseNodeOrNull(t.ParametersJson) ?? new JsonObject(),
        }).ToArray();
    }

    internal static object BuildGeminiContent(ChatMessage h)
    {
        // Gemini uses "user"/"model" roles. Map assistant → model so tool result rounds
        // and history render correctly.
        var role = string.Equals(h.Role, "assistant", StringComparison.OrdinalIgnoreCase) ? "model" : h.Role;
        if (h.ToolCalls is { Count: > 0 })
        {
            var parts = new List<object>();
            if (!string.IsNullOrEmpty(h.Content)) parts.Add(new { text = h.Content });
            foreach (var tc in h.ToolCalls)
            {
                parts.Add(new
                {
                    functionCall = new
                    {
                        name = tc.Name,
                        args = OpenAiToolWire.ParseNodeOrNull(tc.ArgumentsJson) ?? new JsonObject(),
                    },
                });
            }
            // Tool-call turns are always sent as "model", whatever Role says.
            return new { role = "model", parts = parts.ToArray() };
        }
        if (!string.IsNullOrEmpty(h.ToolCallId))
        {
            // Gemini functionResponse pairs with the functionCall by name. Gemini call ids
            // are the function name (see ReadGeminiFunctionCall), so the ToolCallId is sent
            // as functionResponse.name.
            return new
            {
                role = "user",
                parts = new object[]
                {
                    new
                    {
                        functionResponse = new
                        {
                            name = h.ToolCallId,
                            response = new { content = h.Content ?? string.Empty },
                        },
                    },
                },
            };
        }
        // Multimodal message: emit a parts[] array of text + inline_data entries.
        if (h.HasImages)
            return new { role = role, parts = BuildGeminiParts(h.Parts, h.Content) };
        return new { role = role, parts = new object[] { new { text = h.Content ?? string.Empty } } };
    }

    internal static object[]? BuildGeminiTools(IReadOnlyList<ToolDefinition>? tools)
    {
        if (tools == null || tools.Count == 0) return null;
        var decls = tools.Select(t => (object)new
        {
            name = t.Name,
            description = t.Description,
            parameters = OpenAiToolWire.ParseNodeOrNull(t.ParametersJson) ?? new JsonObject(),
        }).ToArray();
        // All function declarations go into one tools entry instead of one entry per tool.
        return new object[] { new { functionDeclarations = decls } };
    }

    public Task<string?> GetInstalledVersionAsync(CancellationToken ct) => Task.FromResult<string?>("cloud");
    public Task<string?> CheckForUpdateAsync(CancellationToken ct) => Task.FromResult<string?>(null);
    public Task ApplyUpdateAsync(IProgress<DownloadProgress>? progress, CancellationToken ct) => Task.CompletedTask;

    private async Task<(HttpClient Client, string Url, HttpContent Content)> BuildRequestAsync(
        ModelKey active, ChatRequest request, bool streaming, CancellationToken ct)
    {
        var cred = await _credStore.GetAsync(_def.RuntimeId, ct).ConfigureAwait(false);
        // Resolve base URL (user override beats provider default).
        var baseUrl = !string.IsNullOrWhiteSpace(cred?.BaseUrl) ? cred!.BaseUrl!.TrimEnd('/') : _def.DefaultBaseUrl.TrimEnd('/');

        // Named per runtime id, so handler settings registered for that name apply only to this
        // provider.
        var client = _httpFactory.CreateClient($"cloud-{_def.RuntimeId}");
        // Long generations and streams can run past HttpClient's default 100-second timeout.
        client.Timeout = TimeSpan.FromMinutes(5);
        // A header already present on the named client is kept, and the provider default only
        // fills gaps. Add would otherwise append a second value.
        foreach (var (k, v) in _def.DefaultHeaders)
            if (!client.DefaultRequestHeaders.Contains(k)) client.DefaultRequestHeaders.Add(k, v);

        string url;
        switch (_def.AuthScheme)
        {
            case CloudAuthScheme.Bearer:
                // A missing key sends an empty credential. The absence is reported by StartAsync
                // and CheckPrerequisitesAsync, not here.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", cred?.ApiKey ?? "");
                url = baseUrl + _def.ChatCompletionsPath;
                break;
            case CloudAuthScheme.AzureApiKey:
                if (!client.DefaultRequestHeaders.Contains("api-key"))
                    client.DefaultRequestHeaders.Add("api-key", cred?.ApiKey ?? "");
                // A deployment name in Extras replaces the model id in the URL path, and an
                // api-version in Extras replaces the built-in default.
                var deployment = cred?.Extras != null && cred.Extras.TryGetValue("azure.deployment", out var deploymentOverride) ? deploymentOverride : active.ModelId;
                var apiVersion = cred?.Extras != null && cred.Extras.TryGetValue("azure.api-version", out var versionOverride) ? versionOverride : "2024-08-01-preview";
                url = $"{baseUrl}/openai/deployments/{deployment}/chat/completions?api-version={apiVersion}";
                break;
            case CloudAuthScheme.AnthropicApiKey:
                // Anthropic native auth uses x-api-key (not Bearer) plus the anthropic-version
                // header set in _def.DefaultHeaders. No URL-side change vs OpenAI.
                if (!client.DefaultRequestHeaders.Contains("x-api-key"))
                    client.DefaultRequestHeaders.Add("x-api-key", cred?.ApiKey ?? "");
                url = baseUrl + _def.ChatCompletionsPath;
                break;
            case CloudAuthScheme.QueryStringKey:
                if (_def.RuntimeId == "cloud-gemini")
                {
                    // Gemini uses {baseUrl}/models/{model}:generateContent (or :streamGenerateContent
                    // with alt=sse for streaming, so chat deltas arrive as Server-Sent Events).
                    // API key lives in the query string as ?key=.
                    var key = Uri.EscapeDataString(cred?.ApiKey ?? "");
                    url = streaming
                        ? $"{baseUrl}/models/{active.ModelId}:streamGenerateContent?alt=sse&key={key}"
                        : $"{baseUrl}/models/{active.ModelId}:generateContent?key={key}";
                }
                else
                {
                    // Other query-string-key providers append ?key= to the chat path.
                    url = baseUrl + _def.ChatCompletionsPath + "?key=" + Uri.EscapeDataString(cred?.ApiKey ?? "");
                }
                break;
            default:
                url = baseUrl + _def.ChatCompletionsPath;
                break;
        }

        // Build the request body in the wire shape the provider expects. Gemini is its own
        // shape — also needed before any plain OpenAI fallback below catches it.
        Dictionary<string, object?> body;
        if (_def.RuntimeId == "cloud-gemini")
        {
            // Gemini uses a different message shape: contents[] with role/parts and a
            // separate generationConfig. Tools map to functionDeclarations.
            var contents = new List<object>();
            foreach (var h in request.History) contents.Add(BuildGeminiContent(h));
            // The prompt is always appended after the history as the final user turn.
            if (HasImageParts(request.PromptParts))
                contents.Add(new { role = "user", parts = BuildGeminiParts(request.PromptParts!, request.Prompt) });
            else
                contents.Add(new { role = "user", parts = new[] { new { text = request.Prompt } } });
            body = new Dictionary<string, object?>
            {
                ["contents"] = contents,
                ["generationConfig"] = new
                {
                    temperature = request.Temperature,
                    topP = request.TopP,
                    maxOutputTokens = request.MaxTokens > 0 ? request.MaxTokens : 8192,
                },
            };
            if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
                body["systemInstruction"] = new { parts = new[] { new { text = request.SystemPrompt } } };
            var geminiTools = BuildGeminiTools(request.Tools);
            if (geminiTools != null) body["tools"] = geminiTools;
        }
        else if (_def.AuthScheme == CloudAuthScheme.AnthropicApiKey)
        {
            var messages = new List<object>();
            foreach (var h in request.History) messages.Add(BuildAnthropicMessage(h));
            // Multimodal user prompt: build the array form when PromptParts carries images.
            if (HasImageParts(request.PromptParts))
                messages.Add(new { role = "user", content = BuildAnthropicContent(request.PromptParts!, request.Prompt) });
            else
                messages.Add(new { role = "user", content = request.Prompt });
            body = new Dictionary<string, object?>
            {
                ["model"] = active.ModelId,
                ["messages"] = messages,
                ["max_tokens"] = request.MaxTokens > 0 ? request.MaxTokens : 4096,
                ["stream"] = streaming,
                ["temperature"] = request.Temperature,
                ["top_p"] = request.TopP,
            };
            if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
                body["system"] = request.SystemPrompt;
            var anthropicTools = BuildAnthropicTools(request.Tools);
            if (anthropicTools != null)
            {
                body["tools"] = anthropicTools;
                // "required" maps to tool_choice="any" (Anthropic's equivalent of OpenAI's "required").
                if (string.Equals(request.ToolChoice, "required", StringComparison.OrdinalIgnoreCase))
                    body["tool_choice"] = new { type = "any" };
            }
        }
        else
        {
            // OpenAI Chat-Completions-compatible wire. Messages may carry tool_calls
            // (assistant turn that asked for a tool) or a tool role + tool_call_id (the
            // result of running one). Tools are sent as a function-calling schema.
            body = new Dictionary<string, object?>
            {
                ["model"] = active.ModelId,
                ["messages"] = OpenAiToolWire.BuildMessages(request),
                ["stream"] = streaming,
                ["temperature"] = request.Temperature,
                ["top_p"] = request.TopP,
            };
            // Omitted when MaxTokens is zero or negative, so the provider's default limit applies.
            if (request.MaxTokens > 0) body["max_tokens"] = request.MaxTokens;
            if (request.Seed.HasValue) body["seed"] = request.Seed;
            OpenAiToolWire.AddTools(body, request);
        }
        // System.Text.Json keeps anonymous-type member names as written, which is why wire names
        // such as tool_use_id, media_type and inline_data are spelled that way in the builders.
        var json = JsonSerializer.Serialize(body);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        return (client, url, content);
    }

    private void SetStatus(EngineStatus next, string? detail)
    {
        // Only real transitions raise StatusChanged. Setting the same status again with a
        // different detail raises no event, so the earlier message stays the one reported.
        if (_status == next) return;
        // The field is updated before the event fires, so handlers reading Status see the new
        // value.
        _status = next;
        StatusChanged?.Invoke(this, new EngineStatusChangedEventArgs { Status = next, Message = detail });
    }

    private static string Truncate(string s, int max)
        => s.Length <= max ? s : s.Substring(0, max) + "…";
}
