namespace GalteVex.V2.Voice;

/// <summary>Curated free-local Piper voices. Each is the HuggingFace (rhasspy/piper-voices) model id under code/name/quality. ljspeech/medium is the Free English voice.</summary>
public static class PiperVoiceCatalog
{
    /// <summary>
    /// Together with DefaultName this pair decides the only Free Piper voice; renaming or
    /// reordering the ljspeech entry in All changes both the tier and which voice
    /// VoiceCatalog.Default returns off iOS.
    /// </summary>
    public const string DefaultCode = "en_US";
    public const string DefaultName = "ljspeech";

    /// <summary>True when (code, name) is the free voice (en_US/ljspeech) — other Piper models are Pro.</summary>
    public static bool IsFree(string code, string name) =>
        string.Equals(code, DefaultCode, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(name, DefaultName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Quality for a known (code, name), or null if not in the curated list.</summary>
    public static string? FindQuality(string code, string name)
    {
        // Linear scan over the curated list; with under thirty entries this stays cheap, and the
        // first match wins if a (code, name) pair were ever listed twice.
        foreach (var p in All)
        {
            // Matching ignores case, so "EN_US"/"LJSpeech" resolves the same as the listed ids.
            if (string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                return p.Quality;
        }
        // Null means the pair is not curated, not that it lacks a quality; callers must handle it
        // rather than assume "medium".
        return null;
    }

    /// <summary>The curated voice set ("medium" quality), grouped by language from English (first = the default) across the world.</summary>
    public static readonly IReadOnlyList<PiperVoice> All = new[]
    {
        // English (US). ljspeech/medium is the Free default.
        new PiperVoice("en_US", "ljspeech", "medium", "en-US", "female", "LJ — English (US), local"),
        new PiperVoice("en_US", "libritts_r", "medium", "en-US", "", "LibriTTS — English (US), local"),
        new PiperVoice("en_US", "kristin", "medium", "en-US", "female", "Kristin — English (US), local"),
        new PiperVoice("en_US", "joe", "medium", "en-US", "male", "Joe — English (US), local"),
        new PiperVoice("en_US", "arctic", "medium", "en-US", "male", "Arctic — English (US), local"),
        new PiperVoice("en_US", "bryce", "medium", "en-US", "male", "Bryce — English (US), local"),
        new PiperVoice("en_US", "john", "medium", "en-US", "male", "John — English (US), local"),
        new PiperVoice("en_US", "norman", "medium", "en-US", "male", "Norman — English (US), local"),
        // English (UK)
        new PiperVoice("en_GB", "alba", "medium", "en-GB", "female", "Alba — English (UK), local"),
        new PiperVoice("en_GB", "aru", "medium", "en-GB", "", "Aru — English (UK), local"),
        new PiperVoice("en_GB", "cori", "medium", "en-GB", "female", "Cori — English (UK), local"),
        new PiperVoice("en_GB", "vctk", "medium", "en-GB", "", "VCTK — English (UK), local"),
        // Europe
        new PiperVoice("de_DE", "thorsten", "medium", "de-DE", "male", "Thorsten — German, local"),
        new PiperVoice("de_DE", "thorsten_emotional", "medium", "de-DE", "male", "Thorsten (emotional) — German, local"),
        new PiperVoice("fr_FR", "siwis", "medium", "fr-FR", "female", "Siwis — French, local"),
        new PiperVoice("fr_FR", "mls", "medium", "fr-FR", "", "MLS — French, local"),
        new PiperVoice("es_ES", "davefx", "medium", "es-ES", "male", "Davefx — Spanish (Spain), local"),
        new PiperVoice("es_ES", "sharvard", "medium", "es-ES", "", "Sharvard — Spanish (Spain), local"),
        // Latin America
        new PiperVoice("es_MX", "ald", "medium", "es-MX", "male", "Ald — Spanish (Mexico), local"),
        new PiperVoice("pt_BR", "faber", "medium", "pt-BR", "male", "Faber — Portuguese (Brazil), local"),
        // Rest of Europe
        new PiperVoice("nl_NL", "pim", "medium", "nl-NL", "male", "Pim — Dutch, local"),
        new PiperVoice("nl_NL", "ronnie", "medium", "nl-NL", "", "Ronnie — Dutch, local"),
        new PiperVoice("pl_PL", "darkman", "medium", "pl-PL", "male", "Darkman — Polish, local"),
        new PiperVoice("pl_PL", "gosia", "medium", "pl-PL", "female", "Gosia — Polish, local"),
        new PiperVoice("ru_RU", "denis", "medium", "ru-RU", "male", "Denis — Russian, local"),
        new PiperVoice("uk_UA", "ukrainian_tts", "medium", "uk-UA", "", "Ukrainian — local"),
        new PiperVoice("cs_CZ", "jirka", "medium", "cs-CZ", "male", "Jirka — Czech, local"),
        new PiperVoice("hu_HU", "anna", "medium", "hu-HU", "female", "Anna — Hungarian, local"),
        new PiperVoice("hu_HU", "imre", "medium", "hu-HU", "male", "Imre — Hungarian, local"),
    };
}
