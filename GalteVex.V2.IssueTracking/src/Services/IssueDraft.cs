/*
 * Immutable submission payload: app id, text, category, version, platform, client context JSON and
 * attachments.
 */
namespace GalteVex.V2.IssueTracking.Services;

public sealed record IssueDraft(
    string AppId,
    string Title,
    string Description,
    IssueCategory Category,
    string AppVersion,
    string Platform,
    string ClientContextJson,
    IReadOnlyList<IssueDraftAttachment> Attachments);
