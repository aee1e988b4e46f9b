/*
 * Groups one issue header with its comments, attachments and audit entries in one record.
 */
namespace GalteVex.V2.IssueTracking.Services;

public sealed record IssueDetail(
    IssueHeader Issue,
    IReadOnlyList<IssueComment> Comments,
    IReadOnlyList<IssueAttachment> Attachments,
    IReadOnlyList<IssueAuditEntry> Audit);
