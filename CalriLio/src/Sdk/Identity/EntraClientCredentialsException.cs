/*
 * Carries Entra's error code in Error; the message is the code, or "code: description".
 */
namespace CalriLio.Sdk.Identity;

public sealed class EntraClientCredentialsException : Exception
{
    public string Error { get; }

    public EntraClientCredentialsException(string error, string? description = null)
        : base(description is null ? error : $"{error}: {description}")
    {
        Error = error;
    }
}
