/*
 * Records a failed call's operation, HTTP status and optional error code; a null code drops the
 * message's parenthesised suffix.
 */
namespace GalteVex.V2.IssueTracking.Services;

public sealed class IssueServiceException(string operation, int statusCode, string? errorCode)
    : Exception($"Issue service call '{operation}' failed with HTTP {statusCode}{(errorCode is null ? "" : $" ({errorCode})")}.")
{
    public string Operation { get; } = operation;
    public int StatusCode { get; } = statusCode;
    public string? ErrorCode { get; } = errorCode;
}
