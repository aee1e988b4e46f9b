/*
 * Exception whose message comes with the code of the language that needs a license.
 */
using System;

namespace GalteVex.V2.Core.Licensing;

public sealed class LicenseRequiredForLanguageException : Exception
{
    public LicenseRequiredForLanguageException(string languageCode, string message) : base(message)
    {
        LanguageCode = languageCode;
    }

    public string LanguageCode { get; }
}
