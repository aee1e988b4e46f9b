/*
 * Describes one issue: required fields come positionally, while the optional ones below are
 * init-only and stay null unless set in an initializer or with expression.
 */
namespace GalteVex.V2.IssueTracking.Services;

public sealed record IssueHeader(
    string Id,
    string InstallId,
    string MachineId,
    string AppId,
    string Email,
    string Title,
    string Description,
    string Category,
    string Status,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    string AppVersion,
    string Platform,
    string ClientContextJson)
{
    public string? AssigneeEmail { get; init; }
    public DateTimeOffset? ExpectedStartUtc { get; init; }
    public DateTimeOffset? ExpectedCompleteUtc { get; init; }
    public DateTimeOffset? ActualStartUtc { get; init; }
    public DateTimeOffset? ActualCompleteUtc { get; init; }
    /// <summary>
    /// Holds only an id string; no parent record is kept here.
    /// </summary>
    public string? ParentIssueId { get; init; }
}
