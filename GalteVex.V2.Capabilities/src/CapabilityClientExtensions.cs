/*
 * Extension methods over a capability client that build a CapabilityRequest with a fixed
 * capability id and string arguments, enumerate the chunk stream from InvokeAsync, and reshape it
 * into text, audio bytes or raw JSON. Chunks are told apart by Type: "delta" carries text, "audio"
 * carries bytes, "result" carries JSON, and "error" makes the helper throw a CapabilityException
 * built from ErrorCode (or "error" when that is null) and Text. Chunk types a helper does not
 * handle are skipped. TranslateAsync and SpeakAsync consume their streaming counterparts, so each
 * request is built in a single place.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace GalteVex.V2.Capabilities;

/// <summary>
/// High-level convenience helpers layered over <see cref="ICapabilityClient"/>.
/// Each helper invokes the canonical catalog capability and adapts the streaming
/// chunks into the natural shape for the task at hand:
/// <list type="bullet">
///   <item><c>speech.transcribe</c> → final text (+ optional detected language)</item>
///   <item><c>text.translate</c> → token stream / final text</item>
///   <item><c>speech.synthesize</c> → audio byte stream / concatenated audio</item>
///   <item><c>chat.answer</c> → token stream</item>
///   <item>any query capability → raw JSON result</item>
/// </list>
/// </summary>
public static class CapabilityClientExtensions
{
    // ------------------------------------------------------------------
    // Audio
    // ------------------------------------------------------------------

    public static async Task<(string Text, string? Language)> TranscribeAsync(
        this ICapabilityClient client,
        byte[] audio,
        string audioFormat,
        string? languageHint = null,
        int sampleRate = 16000,
        int channels = 1,
        CancellationToken ct = default)
    {
        // When no hint is given, the "language" key is still sent, with a null value; the audio
        // bytes, format, sample rate and channel count travel as request fields rather than as
        // Args.
        var request = new CapabilityRequest
        {
            CapabilityId = "speech.transcribe",
            Args = new Dictionary<string, string?>
            {
                ["language"] = languageHint,
            },
            Data = audio,
            DataFormat = audioFormat,
            SampleRate = sampleRate,
            Channels = channels,
        };

        // Delta text builds up here as a fallback, and a well-formed result chunk can replace it;
        // language is set only from a result chunk.
        var sb = new System.Text.StringBuilder();
        string? language = null;

        await foreach (var chunk in client.InvokeAsync(request, ct).ConfigureAwait(false))
        {
            switch (chunk.Type)
            {
                case "delta":
                    if (!string.IsNullOrEmpty(chunk.Text)) sb.Append(chunk.Text);
                    break;
                case "result":
                    if (!string.IsNullOrEmpty(chunk.Json))
                    {
                        try
                        {
                            // A result whose "text" is a string discards all earlier deltas:
                            // deltas "hel" and "lo" followed by {"text":"Hello."} return "Hello.".
                            // If "text" is missing or not a string, the delta text is kept.
                            using var doc = JsonDocument.Parse(chunk.Json!);
                            if (doc.RootElement.TryGetProperty("text", out var textEl) &&
                                textEl.ValueKind == JsonValueKind.String)
                            {
                                sb.Clear();
                                sb.Append(textEl.GetString());
                            }
                            if (doc.RootElement.TryGetProperty("language", out var langEl) &&
                                langEl.ValueKind == JsonValueKind.String)
                            {
                                language = langEl.GetString();
                            }
                        }
                        catch { /* ignore malformed result; fall back to deltas */ }
                    }
                    break;
                case "error":
                    // An error chunk ends enumeration at once, so any partial text is lost and the
                    // exception reaches the caller.
                    throw new CapabilityException(chunk.ErrorCode ?? "error", chunk.Text);
            }
        }

        // With no usable deltas and no result text, this returns an empty string; Language stays
        // null unless a result carried a string "language".
        return (sb.ToString(), language);
    }

    /// <summary>
    /// Stream translation deltas for <c>text.translate</c>.
    /// </summary>
    public static async IAsyncEnumerable<string> TranslateStreamingAsync(
        this ICapabilityClient client,
        string text,
        string targetLanguage,
        string sourceLanguage = "auto",
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var request = new CapabilityRequest
        {
            CapabilityId = "text.translate",
            Args = new Dictionary<string, string?>
            {
                ["text"] = text,
                ["sourceLanguage"] = sourceLanguage,
                ["targetLanguage"] = targetLanguage,
            },
        };

        // Deltas are yielded as they arrive, so a caller may already have consumed some text
        // before a later error chunk throws.
        await foreach (var chunk in client.InvokeAsync(request, ct).ConfigureAwait(false))
        {
            if (chunk.Type == "error")
                throw new CapabilityException(chunk.ErrorCode ?? "error", chunk.Text);

            // Null or empty delta text is dropped rather than yielded as an empty string.
            if (chunk.Type == "delta" && !string.IsNullOrEmpty(chunk.Text))
                yield return chunk.Text!;
        }
    }

    /// <summary>
    /// Translate and aggregate into a single string.
    /// </summary>
    public static async Task<string> TranslateAsync(
        this ICapabilityClient client,
        string text,
        string targetLanguage,
        string sourceLanguage = "auto",
        CancellationToken ct = default)
    {
        var sb = new System.Text.StringBuilder();
        // If the stream throws, the exception propagates and the partial text gathered here is
        // discarded.
        await foreach (var delta in client.TranslateStreamingAsync(text, targetLanguage, sourceLanguage, ct).ConfigureAwait(false))
        {
            sb.Append(delta);
        }
        return sb.ToString();
    }

    public static async IAsyncEnumerable<byte[]> SpeakStreamingAsync(
        this ICapabilityClient client,
        string text,
        string? voice = null,
        string? language = null,
        string audioFormat = "wav",
        double speed = 1d,
        IReadOnlyDictionary<string, string?>? extraArgs = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The ordinal comparer makes keys case-sensitive, so "Speed" and "speed" are two separate
        // arguments.
        var args = new Dictionary<string, string?>(StringComparer.Ordinal);
        if (extraArgs is not null)
        {
            // Extra arguments with an empty key or an empty or null value are skipped, so they can
            // never block the defaults applied below.
            foreach (var (key, value) in extraArgs)
            {
                if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                {
                    args[key] = value;
                }
            }
        }

        // Precedence differs by key: "text" always replaces any extra value, voice and language
        // replace one only when non-empty, and audioFormat and speed fill in only when extraArgs
        // lacks them. For example, extraArgs {"speed":"1.5"} with speed 1 sends "1.5".
        args["text"] = text;
        if (!string.IsNullOrEmpty(voice)) args["voice"] = voice;
        if (!string.IsNullOrEmpty(language)) args["language"] = language;
        if (!args.ContainsKey("audioFormat")) args["audioFormat"] = audioFormat;
        // Invariant formatting with up to three decimals gives 1 → "1", 1.25 → "1.25" and 0.66667
        // → "0.667", with a period separator regardless of the current culture.
        if (!args.ContainsKey("speed")) args["speed"] = speed.ToString("0.###", CultureInfo.InvariantCulture);

        var request = new CapabilityRequest
        {
            CapabilityId = "speech.synthesize",
            Args = args,
        };

        await foreach (var chunk in client.InvokeAsync(request, ct).ConfigureAwait(false))
        {
            if (chunk.Type == "error")
                throw new CapabilityException(chunk.ErrorCode ?? "error", chunk.Text);

            // Only audio chunks with at least one byte are yielded; other non-error chunks are
            // ignored.
            if (chunk.Type == "audio" && chunk.Data is { Length: > 0 })
                yield return chunk.Data!;
        }
    }

    public static async Task<byte[]> SpeakAsync(
        this ICapabilityClient client,
        string text,
        string? voice = null,
        string? language = null,
        string audioFormat = "wav",
        double speed = 1d,
        IReadOnlyDictionary<string, string?>? extraArgs = null,
        CancellationToken ct = default)
    {
        // Buffers are appended in arrival order into one array, and the result is empty if no
        // audio chunk arrived.
        using var ms = new MemoryStream();
        await foreach (var buf in client.SpeakStreamingAsync(text, voice, language, audioFormat, speed, extraArgs, ct).ConfigureAwait(false))
        {
            ms.Write(buf, 0, buf.Length);
        }
        return ms.ToArray();
    }

    // ------------------------------------------------------------------
    // Conversation / search
    // ------------------------------------------------------------------

    /// <summary>
    /// Stream answer deltas from a chat backend.
    /// </summary>
    public static async IAsyncEnumerable<string> AnswerStreamingAsync(
        this ICapabilityClient client,
        string prompt,
        string? systemPrompt = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // When no system prompt is given, the "system" key is still sent, with a null value.
        var request = new CapabilityRequest
        {
            CapabilityId = "chat.answer",
            Args = new Dictionary<string, string?>
            {
                ["prompt"] = prompt,
                ["system"] = systemPrompt,
            },
        };

        await foreach (var chunk in client.InvokeAsync(request, ct).ConfigureAwait(false))
        {
            if (chunk.Type == "error")
                throw new CapabilityException(chunk.ErrorCode ?? "error", chunk.Text);

            if (chunk.Type == "delta" && !string.IsNullOrEmpty(chunk.Text))
                yield return chunk.Text!;
        }
    }

    public static async Task<string?> QueryJsonAsync(
        this ICapabilityClient client,
        string capabilityId,
        string query,
        int? maxResults = null,
        CancellationToken ct = default)
    {
        // Unlike the other helpers, the capability id comes from the caller, so any query-style
        // capability can be used; a null maxResults is sent as a null value.
        var request = new CapabilityRequest
        {
            CapabilityId = capabilityId,
            Args = new Dictionary<string, string?>
            {
                ["query"] = query,
                ["maxResults"] = maxResults?.ToString(),
            },
        };

        string? resultJson = null;

        // Only result chunks are kept, and a later one overwrites an earlier one, so the last
        // result wins; deltas are ignored. If no result arrives, this returns null.
        await foreach (var chunk in client.InvokeAsync(request, ct).ConfigureAwait(false))
        {
            if (chunk.Type == "error")
                throw new CapabilityException(chunk.ErrorCode ?? "error", chunk.Text);

            if (chunk.Type == "result")
                resultJson = chunk.Json;
        }

        return resultJson;
    }
}
