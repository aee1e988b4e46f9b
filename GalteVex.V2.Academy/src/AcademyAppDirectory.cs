/*
 * Holds a fixed, case-insensitive table of apps keyed by content id, filled once in the static
 * constructor and read through Find and All. Each entry pairs the content id with a display name,
 * a dotted app-use id and a hyphenated catalog id. Callers look an id up and get null when the id
 * is null or not in the table.
 */
namespace GalteVex.V2.Academy;

/// <summary>Platform registry of apps, keyed by content id.</summary>
public static class AcademyAppDirectory
{
    /// <summary>
    /// OrdinalIgnoreCase makes "AIChatbot" and "aichatbot" the same key. The table is written only
    /// in the static constructor, so every read after type initialization sees the full set.
    /// </summary>
    private static readonly Dictionary<string, AcademyAppInfo> ById =
        new(StringComparer.OrdinalIgnoreCase);

    static AcademyAppDirectory()
    {
        // Assigns through the indexer rather than Dictionary.Add, so a repeated content id
        // replaces the earlier entry instead of throwing during type initialization.
        void Add(string contentId, string name, string appUseId, string catalogId) =>
            ById[contentId] = new AcademyAppInfo(contentId, name, appUseId, catalogId);

        Add("galtevex", "AI Suite", "galtevex.galtevex", "ai-suite");
        Add("aichatbot", "AI Chatbot", "galtevex.aichatbot", "ai-chatbot");
        Add("aiassistant", "AI Assistant", "galtevex.aiassistant", "ai-assistant");
        Add("aireasoning", "AI Reasoning", "galtevex.aireasoning", "ai-reasoning");
        Add("ainotepad", "AI Notepad", "galtevex.ainotepad", "ai-notepad");
        Add("aipdfreader", "AI PDF Reader", "galtevex.aipdfreader", "ai-pdf-reader");
        Add("aitranslate", "AI Translate", "galtevex.aitranslate", "ai-translate");
        Add("airewrite", "AI Rewrite", "galtevex.airewrite", "ai-rewrite");
        Add("aidictation", "AI Dictation", "galtevex.aidictation", "ai-dictation");
        Add("aiimagegeneration", "AI Image Generation", "galtevex.aiimagegeneration", "ai-image-generation");
        Add("aiimagetool", "AI Image Tool", "galtevex.aiimagetool", "ai-image-tool");
        Add("aivoicegeneration", "AI Voice Generation", "galtevex.aivoicegeneration", "ai-voice-generation");
        Add("aivideotool", "AI Video Tool", "galtevex.aivideotool", "ai-video-tool");
        Add("aiemailclient", "AI Email Client", "galtevex.aiemailclient", "ai-email-client");
        Add("aiemailserver", "AI Email Server", "galtevex.aiemailserver", "ai-email-server");
        Add("aimeetingassistant", "AI Meeting Assistant", "galtevex.aimeetingassistant", "ai-meeting-assistant");
        Add("aitable", "AI Table", "galtevex.aitable", "ai-table");
        Add("aidatabase", "AI Database", "galtevex.aidatabase", "ai-database");
        Add("aiaccounting", "AI Accounting", "galtevex.aiaccounting", "ai-accounting");
        Add("aiesign", "AI eSign", "galtevex.aiesign", "ai-esign");
        Add("aiinternet", "AI Internet", "galtevex.aiinternet", "ai-internet");
        Add("aiknowledgebase", "AI Knowledgebase", "galtevex.aiknowledgebase", "ai-knowledgebase");
        Add("aimcp", "AI MCP", "galtevex.aimcp", "ai-mcp");
        Add("aiflow", "AI Flow", "galtevex.aiflow", "ai-flow");
        Add("aiavatar", "AI Avatar", "galtevex.aiavatar", "ai-avatar");
        Add("aiface", "AI Face", "galtevex.aiface", "ai-face");
    }

    /// <summary>
    /// A null id is checked before TryGetValue, which would otherwise throw ArgumentNullException.
    /// Unknown ids also yield null.
    /// </summary>
    public static AcademyAppInfo? Find(string? contentAppId) =>
        contentAppId is not null && ById.TryGetValue(contentAppId, out var a) ? a : null;

    /// <summary>
    /// Returns the dictionary's live value collection. Its enumeration order is the dictionary's
    /// and is not guaranteed to match the order of the Add calls.
    /// </summary>
    public static IReadOnlyCollection<AcademyAppInfo> All => ById.Values;
}
