using System.Collections.Generic;
using Avalonia.Media;

namespace GalteVex.V2.UI.Desktop;

/// <summary>跨平台 CJK font fallback — 讓 Avalonia 字型系統在 Windows / macOS / Linux
/// 三平台都能找到 Han / Katakana / emoji glyph，否則會出現「豆腐塊」(□□□).
///
/// 為什麼各 OS 不一樣:
///   • Windows:  Microsoft YaHei (MS 簡中), JhengHei (繁中), Yu Gothic (日文),
///     Malgun Gothic (韓文) + Segoe UI Emoji
///   • macOS:    PingFang SC / TC (蘋果簡 / 繁), Hiragino Sans (日文),
///     Apple SD Gothic Neo (韓文) + Apple Color Emoji
///   • Linux:    Noto Sans CJK SC / TC / JP / KR + Noto Color Emoji
///
/// 為什麼需要顯式註冊:
///   透過 FontManagerOptions.FontFallbacks 明列，FontManager 在構造期就把 fallback 串起來。
/// </summary>
public static class GalteVexFontFallbacks
{
    /// <summary>
    /// Built once in the static initializer, so the OS check runs a single time per process; a
    /// FontManager constructed from these options keeps the chain fixed afterwards.
    /// </summary>
    public static FontManagerOptions Options { get; } = new()
    {
        FontFallbacks = BuildFallbacks(),
    };

    private static IReadOnlyList<Avalonia.Media.FontFallback> BuildFallbacks()
    {
        // Any OS that is neither Windows nor macOS gets the Linux Noto list. The last entry in
        // each list is a Latin family.
        var families = System.OperatingSystem.IsWindows()
            ? new[] { "Microsoft YaHei", "Microsoft JhengHei", "Yu Gothic", "Malgun Gothic", "Segoe UI Emoji", "Segoe UI" }
            : System.OperatingSystem.IsMacOS()
                ? new[] { "PingFang SC", "PingFang TC", "Hiragino Sans", "Apple SD Gothic Neo", "Apple Color Emoji", "Helvetica" }
                : new[] { "Noto Sans CJK SC", "Noto Sans CJK TC", "Noto Sans CJK JP", "Noto Sans CJK KR", "Noto Color Emoji", "DejaVu Sans" };

        // List order is the lookup order, so Simplified Chinese comes before Traditional, then
        // Japanese, Korean and emoji.
        var list = new List<Avalonia.Media.FontFallback>(families.Length);
        foreach (var name in families)
            list.Add(new Avalonia.Media.FontFallback { FontFamily = new Avalonia.Media.FontFamily(name) });
        return list;
    }
}
