/*
 * Treats every language code as free, so its list of named free languages stays empty.
 */
using System;
using System.Collections.Generic;

namespace GalteVex.V2.Core.Licensing;

public sealed class AllLanguagesFreePolicy : IFreeLanguagePolicy
{
    public bool IsFree(string languageCode) => true;

    public IReadOnlyCollection<string> FreeLanguages => Array.Empty<string>();
}
