using System;

namespace GalteVex.V2.AppServer.Client;

/// <summary>
/// Carries the server's structured error envelope (docs/appserver/contracts.md §2):
/// HTTP status, machine-readable code, and optionally a parsed Retry-After backoff hint.
/// </summary>
public sealed class AppServerException : Exception
{
    /// <summary>
    /// RetryAfter stays null when the server sent no backoff hint; callers treat null as no
    /// suggested delay, not zero.
    /// </summary>
    public AppServerException(int statusCode, string code, string message, TimeSpan? retryAfter = null)
        : base(message)
    {
        StatusCode = statusCode;
        Code = code;
        RetryAfter = retryAfter;
    }

    public int StatusCode { get; }
    public string Code { get; }
    public TimeSpan? RetryAfter { get; }
}
