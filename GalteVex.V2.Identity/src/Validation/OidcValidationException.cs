/*
 * Carries a validation failure code, which also becomes the exception message.
 */
namespace GalteVex.V2.Identity.Validation;

public sealed class OidcValidationException(string code) : Exception(code)
{
    public string Code { get; } = code;
}
