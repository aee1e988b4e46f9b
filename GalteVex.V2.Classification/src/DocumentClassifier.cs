/*
 * Turns a document's text, or an image with optional OCR text, into a DocumentClassification. Each
 * classify method builds one chat request whose system prompt embeds the schema's guidance and
 * sends it through the engine. It then parses the reply twice: once against the schema's fixed
 * aspects and once for model-invented aspects under "additional". The two lists are merged, and a
 * fixed aspect wins when both use the same id. PII entities come from the optional local catalog,
 * not from the model. A failed or unparseable reply still yields a classification, only with fewer
 * or no aspects.
 */
using System.Text;
using System.Text.Json;
using GalteVex.V2.Classification;
using GalteVex.V2.Core.Engine;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Classification;

/// <summary>
/// Structured, multi-aspect classifier. One model call per document, prompted
/// with the user's fixed aspect list (closed choices for most, open extraction
/// for dates/entities/language/subject/key terms), returns a JSON object the
/// parser turns into typed <see cref="AspectValue"/>s. PII detection runs
/// locally via <see cref="PiiEntityCatalog"/> and is merged in afterwards.
/// </summary>
public sealed class DocumentClassifier : IDocumentClassifier
{
    /// <summary>
    /// Upper bound on characters of document or OCR text placed in the prompt; see Truncate.
    /// </summary>
    private const int MaxTextChars = 8000;

    private readonly IAIEngineService _engine;
    /// <summary>
    /// Optional; when it is absent, the classification carries an empty PII list.
    /// </summary>
    private readonly PiiEntityCatalog? _pii;
    private readonly ILogger<DocumentClassifier>? _log;

    public DocumentClassifier(
        IAIEngineService engine,
        PiiEntityCatalog? pii = null,
        ILogger<DocumentClassifier>? log = null)
    {
        _engine = engine;
        _pii = pii;
        _log = log;
    }

    public async Task<DocumentClassification> ClassifyAsync(
        string documentId, string text, ModelKey model,
        AspectSchema? schema = null, CancellationToken ct = default)
    {
        // A null schema falls back to the default catalog, so the prompt and both parsers work
        // from the same aspect list.
        schema ??= DefaultAspectCatalog.Schema;

        // Low temperature keeps the JSON shape and the select values steady between runs;
        // MaxTokens caps the reply length.
        var request = new ChatRequest
        {
            SystemPrompt = BuildSystemPrompt(schema),
            Prompt = Truncate(text),
            Temperature = 0.1,
            MaxTokens = 900
        };

        string raw;
        // A failed model call is logged and treated as an empty reply, so the method still returns
        // a classification (with no model aspects) instead of throwing; caller cancellation propagates.
        try { raw = await _engine.CompleteAsync(model, request, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter lets an OperationCanceledException escape only when the caller's token is
            // cancelled. One raised for any other reason, such as a timeout inside the engine, is
            // caught here like any other failure.
            _log?.LogWarning(ex, "Classification model call failed for {Doc}", Short(documentId));
            raw = string.Empty;
        }

        // Both parsers read the same raw reply independently; an empty reply gives two empty lists
        // and so no aspects.
        var aspects = MergeDiscovered(ParseAspects(raw, schema), ParseDiscoveredAspects(raw, schema));
        // PII is scanned from the full text, not the truncated prompt, so entities past the first
        // 8000 characters are still found.
        var pii = _pii?.Scan(text) ?? Array.Empty<PiiEntity>();
        _log?.LogInformation("Classified {Doc}: {Aspects} aspects, {Pii} PII entities",
            Short(documentId), aspects.Count, pii.Count);

        // The model key's string form is stored with the result, and the timestamp is taken in UTC
        // once the reply is parsed.
        return new DocumentClassification(
            documentId, model.ToString(), DateTimeOffset.UtcNow, aspects, pii) { SchemaVersion = 1 };
    }

    /// <summary>
    /// Multimodal classification for an IMAGE: a vision model call with the
    /// image part plus the OCR text (so entity/language/subject/date aspects
    /// work from what's written in the picture), constrained to
    /// <see cref="StandardAspects.ImageSchema"/>. PII is scanned from the OCR
    /// text when present.
    /// </summary>
    public async Task<DocumentClassification> ClassifyImageAsync(
        string documentId, byte[] imageBytes, string mediaType, string? ocrText,
        ModelKey model, AspectSchema? schema = null, CancellationToken ct = default)
    {
        schema ??= StandardAspects.ImageSchema;

        // OCR text is appended only when it has non-whitespace content, and it is truncated to the
        // same 8000-character limit as document text.
        var instruction = new StringBuilder("Classify this image across the aspects.");
        if (!string.IsNullOrWhiteSpace(ocrText))
            instruction.Append("\n\nText detected in the image (OCR), for the language/subject/entities aspects:\n")
                       .Append(Truncate(ocrText));

        // The instruction and the image bytes are sent as two content parts of a single prompt.
        var request = new ChatRequest
        {
            SystemPrompt = BuildImageSystemPrompt(schema),
            PromptParts = new ChatContentPart[]
            {
                new TextContentPart(instruction.ToString()),
                new ImageContentPart(null, imageBytes, mediaType)
            },
            Temperature = 0.1,
            MaxTokens = 900
        };

        string raw;
        try { raw = await _engine.CompleteAsync(model, request, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log?.LogWarning(ex, "Image classification model call failed for {Doc}", Short(documentId));
            raw = string.Empty;
        }

        var aspects = MergeDiscovered(ParseAspects(raw, schema), ParseDiscoveredAspects(raw, schema));
        // Runs only when the first reply parsed to nothing (empty, failed, or not valid JSON) and
        // the caller has not cancelled; the identical request is sent once more. The retry's
        // aspects replace the empty list only if it produced any. A failed retry is logged at
        // debug level and leaves the empty result.
        if (aspects.Count == 0 && !ct.IsCancellationRequested)
        {
            // One retry when nothing parsed.
            try { raw = await _engine.CompleteAsync(model, request, ct).ConfigureAwait(false);
                  var retry = MergeDiscovered(ParseAspects(raw, schema), ParseDiscoveredAspects(raw, schema));
                  if (retry.Count > 0) aspects = retry; }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            { _log?.LogDebug(ex, "Image classification retry failed for {Doc}", Short(documentId)); }
        }

        // Scanning uses the full OCR text; with no OCR text or no catalog, the PII list ends up
        // empty.
        var pii = !string.IsNullOrEmpty(ocrText) ? _pii?.Scan(ocrText) : null;
        pii ??= Array.Empty<PiiEntity>();
        _log?.LogInformation("Classified image {Doc}: {Aspects} aspects", Short(documentId), aspects.Count);
        return new DocumentClassification(
            documentId, model.ToString(), DateTimeOffset.UtcNow, aspects, pii) { SchemaVersion = 1 };
    }

    // ------------------------------------------------------------- prompt

    private static string BuildImageSystemPrompt(AspectSchema schema) =>
        "You are a meticulous image classifier. Look at the image and classify it across the aspects "
        + "below. For SELECT aspects use ONLY the listed allowed values, copied exactly. For open "
        + "aspects extract concise value(s). For the date aspect use \"kind:YYYY-MM-DD\". Omit an "
        + "aspect entirely if it does not apply. Respond with ONLY a single JSON object mapping each "
        + "aspect id to {\"values\":[...],\"confidence\":<number 0..1>}. You MAY also add up to 5 "
        + "IMAGE-SPECIFIC aspects not in the list above, when clearly relevant, under an "
        + "\"additional\" key: {\"additional\":{\"<aspect-id>\":{\"values\":[...],\"confidence\":<0..1>}}}. "
        + "Use short lowercase hyphenated aspect ids (e.g. \"vehicle-type\", \"cuisine\", \"brand\", "
        + "\"activity\"). Omit \"additional\" entirely if nothing extra is clearly applicable. No "
        + "commentary, no code fences.\n\n" + "ASPECTS:\n" + schema.BuildPromptGuidance();

    /// <summary>
    /// Both prompts ask for the JSON shape that ParseAspects and ParseDiscoveredAspects read:
    /// aspect id mapped to an object with values and confidence, plus an optional "additional"
    /// object. The parser also enforces the limit of five extra aspects.
    /// </summary>
    private static string BuildSystemPrompt(AspectSchema schema) =>
        "You are a meticulous document classifier. Classify the document the user provides across the "
        + "aspects below. For SELECT aspects use ONLY the listed allowed values, copied exactly. For open "
        + "aspects extract concise value(s). For the dates aspect use \"kind:YYYY-MM-DD\". Omit an "
        + "aspect entirely if it does not apply. Respond with ONLY a single JSON object mapping each "
        + "aspect id to {\"values\":[...],\"confidence\":<number 0..1>}. You MAY also add up to 5 "
        + "DOCUMENT-SPECIFIC aspects not in the list above, when clearly relevant, under an "
        + "\"additional\" key: {\"additional\":{\"<aspect-id>\":{\"values\":[...],\"confidence\":<0..1>}}}. "
        + "Prefer aspects a person would care about (e.g. \"occasion\", \"project\", \"purpose\", "
        + "\"trip\"). Use short lowercase hyphenated aspect ids. Omit \"additional\" entirely if nothing "
        + "extra is clearly applicable. No commentary, no code fences.\n\n"
        + "ASPECTS:\n" + schema.BuildPromptGuidance();

    /// <summary>
    /// Example: a 12000-character text keeps its first 8000 characters; null or empty text becomes
    /// an empty string.
    /// </summary>
    private static string Truncate(string text) =>
        string.IsNullOrEmpty(text) ? string.Empty
        : (text.Length <= MaxTextChars ? text : text.Substring(0, MaxTextChars));

    // ------------------------------------------------------------- parsing

    internal static IReadOnlyList<AspectValue> ParseAspects(string raw, AspectSchema schema)
    {
        var result = new List<AspectValue>();
        if (string.IsNullOrWhiteSpace(raw)) return result;

        // The JSON is cut from the first '{' to the last '}', which drops any prose or code fences
        // around the object. A reply with no braces, or with '}' before '{', yields no aspects.
        int start = raw.IndexOf('{'), end = raw.LastIndexOf('}');
        if (start < 0 || end <= start) return result;

        JsonDocument doc;
        try { doc = JsonDocument.Parse(raw.Substring(start, end - start + 1)); }
        catch (JsonException) { return result; }

        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return result;

            // Only ids in the schema are looked up, and TryGetProperty matches names
            // case-sensitively; top-level keys the model invents are ignored here.
            foreach (var aspect in schema.Aspects)
            {
                if (!doc.RootElement.TryGetProperty(aspect.Id, out var node)) continue;
                var values = ReadValues(node, aspect);
                double conf = ReadConfidence(node);
                // Drop aspects with no values and an explicit zero confidence.
                if (values.Count == 0 && conf == 0) continue;
                // A missing confidence reads as 0.5, so an aspect sent as {"values":[]} with no
                // confidence is still kept, with an empty value list.
                result.Add(new AspectValue(aspect.Id, values, conf));
            }
        }
        return result;
    }

    /// <summary>
    /// Aspects the model found on its own beyond the fixed list, under an
    /// "additional" object (capped at 5). Ids are sanitized to short lowercase
    /// hyphenated slugs; anything empty, clashing with a fixed aspect, or the
    /// reserved User tags id is dropped.
    /// </summary>
    internal static IReadOnlyList<AspectValue> ParseDiscoveredAspects(string raw, AspectSchema schema)
    {
        var result = new List<AspectValue>();
        if (string.IsNullOrWhiteSpace(raw)) return result;

        int start = raw.IndexOf('{'), end = raw.LastIndexOf('}');
        if (start < 0 || end <= start) return result;
        JsonDocument doc;
        try { doc = JsonDocument.Parse(raw.Substring(start, end - start + 1)); }
        catch (JsonException) { return result; }

        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return result;
            // Without an object-valued "additional" key there are no discovered aspects.
            if (!doc.RootElement.TryGetProperty("additional", out var addNode) ||
                addNode.ValueKind != JsonValueKind.Object) return result;

            // Fixed ids are compared case-insensitively, so a discovered id differing from a fixed
            // id only in case is dropped.
            var fixedIds = new HashSet<string>(schema.Aspects.Select(a => a.Id),
                StringComparer.OrdinalIgnoreCase);
            foreach (var prop in addNode.EnumerateObject())
            {
                // The cap counts accepted aspects only, so rejected entries do not use up any of
                // the five slots.
                if (result.Count >= 5) break;
                string? id = SanitizeAspectId(prop.Name);
                if (id is null || fixedIds.Contains(id) ||
                    string.Equals(id, "user-tags", StringComparison.OrdinalIgnoreCase) ||
                    result.Any(r => string.Equals(r.AspectId, id, StringComparison.OrdinalIgnoreCase)))
                    continue;
                // Treat discovered aspects as open-text, preserving extracted case.
                var aspect = new ClassificationAspect(id, id, AspectKind.OpenText,
                    Array.Empty<string>(), string.Empty);
                // Each discovered value is cut to 60 characters, and empty values are dropped.
                // Case-insensitive duplicates are removed, keeping the first spelling, and at most
                // 6 values are kept.
                var values = ReadValues(prop.Value, aspect)
                    .Select(v => v.Length > 60 ? v.Substring(0, 60) : v)
                    .Where(v => v.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(6)
                    .ToList();
                if (values.Count == 0) continue;
                result.Add(new AspectValue(id, values, ReadConfidence(prop.Value)));
            }
        }
        return result;
    }

    private static IReadOnlyList<AspectValue> MergeDiscovered(
        IReadOnlyList<AspectValue> fixedAspects, IReadOnlyList<AspectValue> discovered)
    {
        // Fixed aspects come first and keep their order; a discovered aspect is appended only if
        // its id is not already taken, compared case-insensitively.
        if (discovered.Count == 0) return fixedAspects;
        var merged = new List<AspectValue>(fixedAspects);
        var taken = new HashSet<string>(fixedAspects.Select(a => a.AspectId),
            StringComparer.OrdinalIgnoreCase);
        foreach (var d in discovered)
            if (taken.Add(d.AspectId)) merged.Add(d);
        return merged;
    }

    /// <summary>Sanitizes a discovered aspect id to a short lowercase slug, or null.</summary>
    private static string? SanitizeAspectId(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var sb = new StringBuilder(raw.Length);
        // Example: " Vehicle Type/Make " becomes "vehicle-type-make", and "__foo__" becomes "foo".
        // Separators are skipped at the start, a run of them collapses to one hyphen, and a
        // trailing hyphen is trimmed. Any other character, including punctuation and non-ASCII
        // letters, is dropped.
        foreach (char c in raw.Trim().ToLowerInvariant())
        {
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9') sb.Append(c);
            else if ((c == ' ' || c == '-' || c == '_' || c == '/')
                     && sb.Length > 0 && sb[sb.Length - 1] != '-')
                sb.Append('-');
        }
        var id = sb.ToString().Trim('-');
        // Ids longer than 40 characters are cut to 40 with trailing hyphens trimmed; an id that
        // sanitizes to nothing, such as "!!!", gives null.
        return id.Length is > 0 and <= 40 ? id : (id.Length > 40 ? id.Substring(0, 40).Trim('-') : null);
    }

    /// <summary>
    /// An aspect value node may be a bare string/array (values when no
    /// confidence object is present) or <c>{"values":[...],"confidence":x}</c>.
    /// An empty result means the document aspect isn't present.
    /// </summary>
    private static IReadOnlyList<string> ReadValues(JsonElement node, ClassificationAspect aspect)
    {
        // An object without a "values" property falls through as the node itself, so its values
        // come out empty.
        JsonElement valuesNode = node.ValueKind == JsonValueKind.Object && node.TryGetProperty("values", out var v)
            ? v : node;
        var raw = new List<string>();
        // Non-string array items and blank strings are skipped; a bare string counts as a one-item
        // list.
        if (valuesNode.ValueKind == JsonValueKind.Array)
            raw.AddRange(valuesNode.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString()!)
                .Where(s => !string.IsNullOrWhiteSpace(s)));
        else if (valuesNode.ValueKind == JsonValueKind.String && valuesNode.GetString() is { Length: > 0 } one)
            raw.Add(one);

        // Open aspects keep the model's casing and are only trimmed.
        if (!aspect.IsSelect) return raw.Select(x => x.Trim()).ToList();

        // Clamp to the allowed choices: keep only listed values, in their canonical spelling.
        var allowed = new HashSet<string>(aspect.Choices, StringComparer.OrdinalIgnoreCase);
        // Example: choices ["Invoice","Receipt"] and reply ["invoice ","RECEIPT","memo"] give
        // ["Invoice","Receipt"], with "memo" dropped. A single-select aspect keeps only "Invoice".
        var result = raw.Select(x => x.Trim()).Where(allowed.Contains)
            .Select(x => aspect.Choices.First(c => string.Equals(c, x, StringComparison.OrdinalIgnoreCase)))
            .Distinct().ToList();
        return aspect.Kind == AspectKind.MultiSelect ? result : result.Take(1).ToList();
    }

    private static double ReadConfidence(JsonElement node)
    {
        // Only a numeric confidence is read, clamped into 0..1, so 1.7 becomes 1 and -0.2 becomes
        // 0. A string such as "0.9" falls back to the default.
        if (node.ValueKind == JsonValueKind.Object &&
            node.TryGetProperty("confidence", out var c) &&
            c.ValueKind == JsonValueKind.Number && c.TryGetDouble(out var d))
            return Math.Clamp(d, 0d, 1d);
        return 0.5; // unspecified → moderate default
    }

    /// <summary>
    /// Limits log output to at most the first 8 characters of a document id.
    /// </summary>
    private static string Short(string s) => s.Length < 8 ? s : s.Substring(0, 8);
}
