/*
 * Immutable submission result: id, status text and creation time as an offset.
 */
namespace GalteVex.V2.IssueTracking.Services;

public sealed record IssueSubmissionResult(
    string Id,
    string Status,
    DateTimeOffset CreatedUtc);
