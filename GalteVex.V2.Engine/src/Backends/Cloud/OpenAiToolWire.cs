/*
 * Translates between the app's chat request and result types and the Chat Completions JSON shape.
 * BuildMessages and AddTools fill a request body with anonymous objects for the serializer.
 * ParseResponse reads one whole reply. StreamAssembler takes a streamed reply chunk by chunk, and
 * once the stream ends Flush and EffectiveFinishReason give the tool calls and the finish reason.
 * Fields that are missing or not of the expected kind mostly fall back to defaults.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalteVex.V2.Core.Engine;

namespace GalteVex.V2.Engine.Backends.Cloud;

/// <summary>
/// The OpenAI Chat Completions wire: request messages and tools out, replies and streamed tool-call
/// pieces back in. Shared by every OpenAI-compatible backend (cloud providers, llama-server).
/// </summary>
public static class OpenAiToolWire
{
    /// <summary>
    /// Order is the system prompt (only when it has non-whitespace text), then each history
    /// message, then the current prompt as a user message.
    /// </summary>
    public static List<object> BuildMessages(ChatRequest request)
    {
        var messages = new List<object>();
        if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
            messages.Add(new { role = "system", content = request.SystemPrompt });
        foreach (var h in request.History) messages.Add(BuildMessage(h));
        // Both branches cast content to object so the two anonymous types agree; a prompt whose
        // parts hold only text still goes out as the plain Prompt string.
        messages.Add(request.PromptParts?.Any(p => p is ImageContentPart) == true
            ? new { role = "user", content = (object)BuildContent(request.PromptParts, request.Prompt) }
            : new { role = "user", content = (object)request.Prompt });
        return messages;
    }

    /// <summary>
    /// Tool calls are checked first, so a message with both tool calls and a tool call id goes out
    /// in the assistant form.
    /// </summary>
    private static object BuildMessage(ChatMessage h)
    {
        if (h.ToolCalls is { Count: > 0 })
        {
            return new
            {
                role = "assistant",
                content = h.Content,
                tool_calls = h.ToolCalls.Select(tc => new
                {
                    id = tc.Id,
                    type = "function",
                    function = new { name = tc.Name, arguments = tc.ArgumentsJson },
                }).ToArray(),
            };
        }
        // A null tool result is sent as an empty string, so a tool reply never carries null
        // content.
        if (!string.IsNullOrEmpty(h.ToolCallId))
            return new { role = "tool", tool_call_id = h.ToolCallId, content = h.Content ?? string.Empty };
        // Only messages flagged as having images use the parts array; the others send plain
        // content, with null turned into an empty string.
        return h.HasImages
            ? new { role = h.Role, content = (object)BuildContent(h.Parts, h.Content) }
            : new { role = h.Role, content = (object)(h.Content ?? string.Empty) };
    }

    /// <summary>Text and image_url parts; inline bytes travel as a data: URL. The plain text leads when no text part exists.</summary>
    private static object[] BuildContent(IReadOnlyList<ChatContentPart> parts, string? fallbackText)
    {
        var blocks = new List<object>();
        foreach (var p in parts)
        {
            switch (p)
            {
                case TextContentPart t:
                    blocks.Add(new { type = "text", text = t.Text });
                    break;
                // Inline bytes win over a URL because this case is tested first, and an image with
                // neither is dropped; a missing media type becomes image/png.
                case ImageContentPart { Bytes.Length: > 0 } img:
                    var mediaType = string.IsNullOrEmpty(img.MediaType) ? "image/png" : img.MediaType;
                    blocks.Add(new { type = "image_url", image_url = new { url = $"data:{mediaType};base64,{Convert.ToBase64String(img.Bytes)}" } });
                    break;
                case ImageContentPart { Url.Length: > 0 } img:
                    blocks.Add(new { type = "image_url", image_url = new { url = img.Url } });
                    break;
            }
        }
        // When the parts carry no text, the fallback text goes first, e.g. one image plus the
        // prompt "describe" gives [text "describe", image].
        if (!parts.Any(p => p is TextContentPart) && !string.IsNullOrEmpty(fallbackText))
            blocks.Insert(0, new { type = "text", text = fallbackText });
        return blocks.ToArray();
    }

    /// <summary>
    /// Adds the function-calling schema and tool_choice: "auto", "none" and "required" go as they
    /// are, any other value names the one tool to call.
    /// </summary>
    public static void AddTools(Dictionary<string, object?> body, ChatRequest request)
    {
        // With no tools the body is left untouched, and tool_choice is then not set even when one
        // was asked for.
        if (request.Tools is not { Count: > 0 } tools) return;
        // Each tool's schema is parsed from its JSON text; an empty or invalid schema becomes an
        // empty object instead of failing the request.
        body["tools"] = tools.Select(t => new
        {
            type = "function",
            function = new { name = t.Name, description = t.Description, parameters = ParseNodeOrNull(t.ParametersJson) ?? new JsonObject() },
        }).ToArray();
        if (string.IsNullOrEmpty(request.ToolChoice)) return;
        // e.g. ToolChoice "get_weather" becomes {type: function, function: {name: get_weather}};
        // the match is case-sensitive, so "Auto" is sent as a tool name.
        body["tool_choice"] = request.ToolChoice is "auto" or "none" or "required"
            ? request.ToolChoice
            : new { type = "function", function = new { name = request.ToolChoice } };
    }

    /// <summary>
    /// Reads only the first choice. The finish reason starts as "stop", takes the reply's
    /// finish_reason when that is a string, and is forced to "tool_calls" whenever any tool call
    /// was parsed.
    /// </summary>
    public static ChatTurnResult ParseResponse(JsonElement root)
    {
        string? text = null;
        var toolCalls = new List<ToolCallSpec>();
        var finish = "stop";
        if (root.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0)
        {
            var first = choices[0];
            if (first.TryGetProperty("message", out var message))
            {
                if (message.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String)
                    text = c.GetString();
                if (message.TryGetProperty("tool_calls", out var calls) && calls.ValueKind == JsonValueKind.Array)
                {
                    foreach (var call in calls.EnumerateArray())
                    {
                        // A call without a function object still yields an entry with an empty
                        // name and "{}" arguments; a missing id becomes call_ plus the call's
                        // position, e.g. call_0 for the first.
                        var fn = call.TryGetProperty("function", out var f) ? f : default;
                        toolCalls.Add(new ToolCallSpec(
                            Str(call, "id") ?? $"call_{toolCalls.Count}",
                            fn.ValueKind == JsonValueKind.Object ? Str(fn, "name") ?? "" : "",
                            fn.ValueKind == JsonValueKind.Object ? Str(fn, "arguments") ?? "{}" : "{}"));
                    }
                }
            }
            finish = Str(first, "finish_reason") ?? finish;
        }
        if (toolCalls.Count > 0) finish = "tool_calls";
        ChatUsage? usage = null;
        if (root.TryGetProperty("usage", out var u) && u.ValueKind == JsonValueKind.Object)
        {
            // Token counts are read only when numeric; usage stays null when both counts are zero
            // or absent.
            var input = u.TryGetProperty("prompt_tokens", out var i) && i.ValueKind == JsonValueKind.Number ? i.GetInt32() : 0;
            var output = u.TryGetProperty("completion_tokens", out var o) && o.ValueKind == JsonValueKind.Number ? o.GetInt32() : 0;
            if (input > 0 || output > 0) usage = new ChatUsage(input, output);
        }
        // Empty content is reported as null, the same as no content.
        return new ChatTurnResult(string.IsNullOrEmpty(text) ? null : text, toolCalls, finish, usage);
    }

    /// <summary>The JSON text as a node, or null when it is empty or not JSON.</summary>
    public static JsonNode? ParseNodeOrNull(string? json)
    {
        // Whitespace-only text counts as empty, and a JsonException during parsing gives null
        // instead of throwing.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonNode.Parse(json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Null when the property is absent or not a string, e.g. a numeric id gives null.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Collects one streamed turn: text deltas pass straight through, tool calls arrive in pieces
    /// keyed by index (id and name first, arguments appended) and are handed out whole at the end.
    /// </summary>
    public sealed class StreamAssembler
    {
        /// <summary>
        /// Keyed by the stream's tool-call index and kept sorted, so Flush lists calls in index
        /// order whatever order their pieces arrived in.
        /// </summary>
        private readonly SortedDictionary<int, (string Id, string Name, StringBuilder Args)> _calls = new();
        /// <summary>
        /// The last non-null finish_reason seen across all chunks.
        /// </summary>
        private string? _finish;

        /// <summary>Takes one chunk; returns its text delta, or null when it carries none.</summary>
        public string? AcceptChunk(JsonElement chunk)
        {
            if (!chunk.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0)
                return null;
            var first = choices[0];
            // The finish reason is recorded before the delta check, so a final chunk without a
            // delta still counts.
            _finish = Str(first, "finish_reason") ?? _finish;
            if (!first.TryGetProperty("delta", out var delta) || delta.ValueKind != JsonValueKind.Object) return null;
            if (delta.TryGetProperty("tool_calls", out var calls) && calls.ValueKind == JsonValueKind.Array)
            {
                foreach (var call in calls.EnumerateArray())
                {
                    // A piece without a numeric index opens a slot at the current count, e.g. with
                    // two calls stored it gets index 2.
                    var index = call.TryGetProperty("index", out var ix) && ix.ValueKind == JsonValueKind.Number ? ix.GetInt32() : _calls.Count;
                    // A new index starts with an empty id and name. The tuple is a value, so the
                    // id and name must be written back below; the StringBuilder is shared by
                    // reference.
                    var entry = _calls.TryGetValue(index, out var e) ? e : (Id: "", Name: "", Args: new StringBuilder());
                    var fn = call.TryGetProperty("function", out var f) && f.ValueKind == JsonValueKind.Object ? f : default;
                    entry.Id = Str(call, "id") ?? entry.Id;
                    if (fn.ValueKind == JsonValueKind.Object)
                    {
                        entry.Name = Str(fn, "name") ?? entry.Name;
                        // Argument fragments are appended in arrival order; appending a null
                        // string adds nothing.
                        entry.Args.Append(Str(fn, "arguments"));
                    }
                    _calls[index] = entry;
                }
            }
            // Text and tool-call pieces can share a chunk; only the text is returned, and empty
            // text becomes null.
            var text = Str(delta, "content");
            return string.IsNullOrEmpty(text) ? null : text;
        }

        /// <summary>The tool calls in index order; a call that streamed no arguments gets "{}".</summary>
        public IReadOnlyList<ToolCallSpec> Flush()
            => _calls.Select(kv => new ToolCallSpec(
                    string.IsNullOrEmpty(kv.Value.Id) ? $"call_{kv.Key}" : kv.Value.Id,
                    kv.Value.Name,
                    kv.Value.Args.Length == 0 ? "{}" : kv.Value.Args.ToString()))
                .ToList();

        /// <summary>"tool_calls" whenever a tool call streamed, else the last finish_reason seen, else "stop".</summary>
        public string EffectiveFinishReason() => _calls.Count > 0 ? "tool_calls" : _finish ?? "stop";
    }
}
