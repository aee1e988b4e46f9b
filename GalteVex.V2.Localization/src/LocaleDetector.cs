using System.Globalization;

namespace GalteVex.V2.Localization;

/// <summary>
/// Maps the host OS culture (Thread.CurrentThread.CurrentUICulture or
/// CultureInfo.CurrentUICulture) to one of our SupportedLocales.
///
/// zh-TW/zh-HK/zh-MO → "zh-Hant" (Traditional). Does NOT collapse to
/// zh-Hans. Plain "zh-CN" / "zh" / "zh-Hans-*" → "zh-Hans".
///
/// This matters for a formal-site audience: a user in Taiwan on a decision
/// site should see Taiwanese Traditional, not Simplified characters.
/// </summary>
public static class LocaleDetector
{
    /// <summary>
    /// Returns a CultureName exactly as spelled in the supported list, or the literal "en" when the
    /// list has no English entry. It never returns null, even for an empty list.
    /// </summary>
    public static string PickBestMatch(CultureInfo osCulture, IReadOnlyList<SupportedLocale> supported)
    {
        // Index supported locales by ISO language code; the first one listed wins
        var byIso = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in supported)
        {
            // TryAdd keeps the first entry per language, so with "pt-BR" and "pt-PT" both listed,
            // every Portuguese OS culture maps to whichever comes first.
            byIso.TryAdd(Normalize(l.CultureName).Iso, l.CultureName);
        }

        // Special-case Traditional Chinese BEFORE any other match, because
        // shipping zh-Hans would collapse Traditional users to Simplified.
        for (var c = osCulture; c != null && !string.IsNullOrEmpty(c.Name); c = c.Parent)
        {
            // StartsWith also catches deeper names such as "zh-Hant-TW". The parent walk means
            // "zh-Hant-HK" matches on its first step.
            if (c.Name.StartsWith("zh-TW", StringComparison.OrdinalIgnoreCase) ||
                c.Name.StartsWith("zh-HK", StringComparison.OrdinalIgnoreCase) ||
                c.Name.StartsWith("zh-MO", StringComparison.OrdinalIgnoreCase) ||
                c.Name.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase))
            {
                if (TryFindByName(supported, "zh-Hant") is { } hant)
                {
                    return hant;
                }

                // A Traditional user goes to English, not to zh-Hans, when zh-Hant isn't shipped.
                // This return also stops the second walk from ever reaching a Simplified match.
                return TryFindByName(supported, "en") is { } en ? en : "en";
            }
        }

        // Walk up the OS culture chain (e.g., "fr-CA" → "fr")
        for (var c = osCulture; c != null && !string.IsNullOrEmpty(c.Name); c = c.Parent)
        {
            // Simplified Chinese forms
            if (c.Name.Equals("zh-CN", StringComparison.OrdinalIgnoreCase) ||
                c.Name.Equals("zh-Hans", StringComparison.OrdinalIgnoreCase) ||
                c.Name.Equals("zh-SG", StringComparison.OrdinalIgnoreCase) ||
                c.Name.StartsWith("zh-Hans-", StringComparison.OrdinalIgnoreCase))
            {
                if (TryFindByName(supported, "zh-Hans") is { } cs)
                {
                    return cs;
                }
            }

            // Plain "zh" → default to Simplified. "zh" alone doesn't
            // disambiguate, but Simplified is the more common audience.
            if (c.Name.Equals("zh", StringComparison.OrdinalIgnoreCase) &&
                TryFindByName(supported, "zh-Hans") is { } csFallback)
            {
                return csFallback;
            }

            // Generic ISO match
            if (!c.TwoLetterISOLanguageName.Equals("zh", StringComparison.OrdinalIgnoreCase) &&
                byIso.TryGetValue(c.TwoLetterISOLanguageName, out var match))
            {
                return match;
            }
        }

        // Reached when the culture chain is empty or nothing matched. The invariant culture has an
        // empty Name, so both loops skip it.
        return TryFindByName(supported, "en") is { } fallback ? fallback : "en";
    }

    private static string? TryFindByName(IReadOnlyList<SupportedLocale> list, string name)
    {
        foreach (var l in list)
        {
            // The comparison is case-insensitive, but the list's own spelling is returned, so the
            // stored setting and event consumers see one casing.
            if (l.CultureName.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return l.CultureName;
            }
        }

        return null;
    }

    private static (string Iso, string Full) Normalize(string cultureName)
    {
        // For example, "pt-BR" gives ("pt", "pt-BR") and "en" gives ("en", "en").
        var dash = cultureName.IndexOf('-');
        return dash < 0
            ? (cultureName.ToLowerInvariant(), cultureName)
            : (cultureName[..dash].ToLowerInvariant(), cultureName);
    }
}
