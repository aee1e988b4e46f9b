/*
 * Describes an app-server error with a message key, English fallback text and an optional retry
 * delay.
 */
namespace GalteVex.V2.AppServer.Client;

public sealed record AppServerErrorInfo(
    AppServerErrorKind Kind,
    string MessageKey,
    string FallbackEnglish,
    TimeSpan? RetryAfter = null)
{
    /// <summary>
    /// Rounds up to whole seconds with a floor of one: 1.2s gives 2, and zero gives 1.
    /// </summary>
    public int? RetryAfterSeconds => RetryAfter.HasValue
        ? Math.Max(1, (int)Math.Ceiling(RetryAfter.Value.TotalSeconds))
        : null;
}
