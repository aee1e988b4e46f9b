namespace GalteVex.V2.IssueTracking.Services;

public sealed class IssueServiceException : Exception
{
    public string Operation { get; }
    public int StatusCode { get; }
    /// <summary>
    /// Null when the failure carried no error code, so callers must handle it.
    /// </summary>
    public string? ErrorCode { get; }
}
