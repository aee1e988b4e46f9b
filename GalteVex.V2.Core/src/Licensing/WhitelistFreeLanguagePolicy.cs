/*
 * Treats a language as free when its code appears in a case-insensitive whitelist that is fixed at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalteVex.V2.Core.Licensing;

public sealed class WhitelistFreeLanguagePolicy : IFreeLanguagePolicy
{
    private readonly HashSet<string> _free;

    public WhitelistFreeLanguagePolicy(IEnumerable<string> freeLanguageCodes)
    {
        if (freeLanguageCodes is null)
            throw new ArgumentNullException(nameof(freeLanguageCodes));

        // OrdinalIgnoreCase makes "EN" and "en" match, and duplicate codes collapse into one
        // entry.
        _free = new HashSet<string>(freeLanguageCodes, StringComparer.OrdinalIgnoreCase);
    }

    public bool IsFree(string languageCode)
    {
        // Blank or whitespace codes are never free.
        if (string.IsNullOrWhiteSpace(languageCode))
            return false;

        // "auto" is free even when it is not in the whitelist.
        if (string.Equals(languageCode, "auto", StringComparison.OrdinalIgnoreCase))
            return true;

        return _free.Contains(languageCode);
    }

    /// <summary>
    /// Returns a new array on each call, so callers cannot change the whitelist.
    /// </summary>
    public IReadOnlyCollection<string> FreeLanguages => _free.ToArray();
}
