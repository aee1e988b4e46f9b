/*
 * Holds a fixed list built once at type load and exposed only through All; nothing is computed or
 * looked up at run time.
 */
namespace GalteVex.V2.Core.Speech;

/// <summary>
/// The languages capabilities offer as source and target, sorted by English name.
/// </summary>
public static class CapabilityLanguageCatalog
{
    /// <summary>
    /// Keep entries ordered by English name rather than by code, so codes look out of order (zh
    /// sits between bg and cs); a new language goes where its name falls alphabetically. Norwegian
    /// is listed under nb.
    /// </summary>
    public static IReadOnlyList<CapabilityLanguage> All { get; } =
    [
        new("ar", "Arabic"),
        new("bg", "Bulgarian"),
        new("zh", "Chinese"),
        new("cs", "Czech"),
        new("da", "Danish"),
        new("nl", "Dutch"),
        new("en", "English"),
        new("et", "Estonian"),
        new("fi", "Finnish"),
        new("fr", "French"),
        new("de", "German"),
        new("el", "Greek"),
        new("he", "Hebrew"),
        new("hi", "Hindi"),
        new("hu", "Hungarian"),
        new("id", "Indonesian"),
        new("it", "Italian"),
        new("ja", "Japanese"),
        new("ko", "Korean"),
        new("lv", "Latvian"),
        new("lt", "Lithuanian"),
        new("nb", "Norwegian"),
        new("pl", "Polish"),
        new("pt", "Portuguese"),
        new("ro", "Romanian"),
        new("ru", "Russian"),
        new("sk", "Slovak"),
        new("sl", "Slovenian"),
        new("es", "Spanish"),
        new("sv", "Swedish"),
        new("th", "Thai"),
        new("tr", "Turkish"),
        new("uk", "Ukrainian"),
        new("vi", "Vietnamese"),
    ];
}
