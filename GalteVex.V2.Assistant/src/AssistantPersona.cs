/*
 * Reads an optional persona.json sidecar that sits beside a character card and turns its fields
 * into a system prompt. TryLoad picks the folder: the given path itself if it is a directory,
 * otherwise the file's parent. It reads persona.json from that folder and passes the text to
 * TryParse. TryParse accepts a flat object or one wrapped in a "data" object, and looks up some
 * fields under "extensions" as well. Str, Strings and StyleAll discard absent, mistyped or blank
 * values. Read and parse failures become null rather than exceptions.
 */
using System.Text.Json;

namespace GalteVex.V2.Assistant;

/// <summary>
/// Optional voice profile attached to a persona.
/// </summary>
public sealed record AssistantPersonaVoice(
    string? Runtime,
    string? Family,
    string? Variant,
    double Speed = 1.0)
{
}

/// <summary>
/// Optional companion metadata for a persona-enabled character card. Parsed
/// from <c>persona.json</c>next to the card; a missing or broken
/// file yields <see langword="null"/>.
/// </summary>
public sealed record AssistantPersona
{
    public string? Name { get; init; }
    public string? Description { get; init; }
    public string? Personality { get; init; }

    /// <summary>Optional replacement for the composed system prompt.</summary>
    public string? SystemPrompt { get; init; }

    /// <summary>Character's own opening line.</summary>
    public string? FirstMes { get; init; }
    /// <summary>
    /// Lists default to empty, so callers can read Count without null checks.
    /// </summary>
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Style { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Topics { get; init; } = Array.Empty<string>();
    public AssistantPersonaVoice? Voice { get; init; }

    /// <summary>
    /// Extra instructions composed onto the user's base system prompt. Returns
    /// <paramref name="basePrompt"/> untouched when the persona declares nothing.
    /// </summary>
    public string ComposeSystemPrompt(string basePrompt)
    {
        // A non-blank SystemPrompt replaces everything, and basePrompt is discarded rather than
        // appended.
        if (!string.IsNullOrWhiteSpace(SystemPrompt))
        {
            return SystemPrompt;
        }

        // Sections are joined with newlines in fixed order: identity, description, personality,
        // style, then basePrompt last. Name "Mia" with Style ["warm","brief"] yields "You are
        // Mia.\nStyle: warm brief.\n" followed by basePrompt.
        var sections = new List<string>();
        if (!string.IsNullOrWhiteSpace(Name))
        {
            sections.Add("You are " + Name + ".");
        }

        if (!string.IsNullOrWhiteSpace(Description))
        {
            sections.Add(Description.Trim());
        }

        if (!string.IsNullOrWhiteSpace(Personality))
        {
            sections.Add("Personality: " + Personality.Trim());
        }

        if (Style.Count > 0)
        {
            // Style entries are joined with spaces, not commas, and the result ends with a period.
            sections.Add("Style: " + string.Join(" ", Style) + ".");
        }

        // Tags, Topics, FirstMes and Voice never contribute here, so a persona holding only those
        // returns basePrompt unchanged.
        if (sections.Count == 0)
        {
            return basePrompt;
        }

        sections.Add(basePrompt);
        return string.Join("\n", sections);
    }

    /// <summary>
    /// Loads <c>persona.json</c>next to a local card file or inside a character
    /// folder. Returns <see langword="null"/> for imported single-file cards
    /// with no sidecar, and swallows any read/parse problem.
    /// </summary>
    public static AssistantPersona? TryLoad(string characterSourcePath)
    {
        try
        {
            var directory = Directory.Exists(characterSourcePath)
                ? characterSourcePath
                : Path.GetDirectoryName(characterSourcePath);
            // Path.GetDirectoryName yields null for a root path, which leaves no folder to look
            // in.
            if (directory is null)
            {
                return null;
            }

            var path = Path.Combine(directory, "persona.json");
            // A missing sidecar returns null without throwing. A read error falls through to the
            // catch below.
            return File.Exists(path) ? TryParse(File.ReadAllText(path)) : null;
        }
        catch
        {
            return null;
        }
    }

    public static AssistantPersona? TryParse(string json)
    {
        try
        {
            // Comments and trailing commas are tolerated, so hand-edited files still parse.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Wrapped cards keep their fields under a "data" object. Without one, the root object
            // is read directly.
            var source = root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object
                ? data
                : root;
            // Without an extensions object this is a default element with ValueKind Undefined,
            // which Str, Strings and StyleAll treat as absent.
            var extensions = source.TryGetProperty("extensions", out var ext) && ext.ValueKind == JsonValueKind.Object
                ? ext
                : default;

            return new AssistantPersona
            {
                Name = Str(source, "name"),
                Description = Str(source, "description"),
                Personality = Str(source, "personality"),
                SystemPrompt = Str(source, "system_prompt") ?? Str(source, "systemPrompt"),
                FirstMes = Str(source, "first_mes") ?? Str(source, "firstMes"),
                Tags = Strings(source, "tags"),
                Style = StyleAll(source, extensions),
                Topics = Strings(source, "topics").Count > 0 ? Strings(source, "topics") : Strings(extensions, "topics"),
                Voice = ParseVoice(extensions.ValueKind == JsonValueKind.Object && extensions.TryGetProperty("voice", out var extVoice)
                                   ? extVoice
                                   : source.TryGetProperty("voice", out var srcVoice)
                                       ? srcVoice
                                       : default)
            };
        }
        catch
        {
            return null;
        }
    }

    static IReadOnlyList<string> StyleAll(JsonElement root, JsonElement extensions)
    {
        // Extensions are checked before the root. The first container with a style.all array wins,
        // even if filtering leaves it empty.
        foreach (var container in new[] { extensions, root })
        {
            if (container.ValueKind == JsonValueKind.Object &&
                container.TryGetProperty("style", out var style) &&
                style.ValueKind == JsonValueKind.Object &&
                style.TryGetProperty("all", out var all) &&
                all.ValueKind == JsonValueKind.Array)
            {
                return all.EnumerateArray()
                    .Where(x => x.ValueKind == JsonValueKind.String)
                    .Select(x => x.GetString())
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .ToList()!;
            }
        }

        return Array.Empty<string>();
    }

    static AssistantPersonaVoice? ParseVoice(JsonElement voice)
    {
        if (voice.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return new AssistantPersonaVoice(
            Runtime: Str(voice, "runtime"),
            Family: Str(voice, "family"),
            Variant: Str(voice, "variant"),
            Speed: voice.TryGetProperty("speed", out var s) && s.TryGetDouble(out var d)
                ? Math.Clamp(d, 0.5, 2.0)
                : 1.0);
    }

    /// <summary>
    /// Returns null for an absent, non-string or empty value. A whitespace-only string still
    /// passes; ComposeSystemPrompt filters it with IsNullOrWhiteSpace.
    /// </summary>
    static string? Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object
        && obj.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString() is { Length: > 0 } s ? s : null
            : null;

    /// <summary>
    /// Non-string items and blank strings are dropped. A missing key or a non-array value gives an
    /// empty list.
    /// </summary>
    static IReadOnlyList<string> Strings(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object
        && obj.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray()
                .Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList()!
            : Array.Empty<string>();
}
