/*
 * Immutable records holding issue comments, attachments, audit history and screen captures; they
 * carry data only and get value equality from being records.
 */
using System;

namespace GalteVex.V2.IssueTracking.Services;

/// <summary>
/// EditedUtc defaults to null when a caller leaves it out.
/// </summary>
public sealed record IssueComment(
    string Id,
    string Author,
    string AuthorEmail,
    string Body,
    DateTimeOffset CreatedUtc,
    DateTimeOffset? EditedUtc = null);

public sealed record IssueAttachment(
    string Id,
    string CommentId,
    string UploadedBy,
    string Filename,
    string ContentType,
    long SizeBytes,
    string R2Key,
    DateTimeOffset UploadedUtc);

public sealed record IssueAuditEntry(
    string Id,
    string Action,
    string Actor,
    string ActorEmail,
    string? BeforeValue,
    string? AfterValue,
    string? Reason,
    DateTimeOffset AtUtc);

/// <summary>
/// Record equality compares PngBytes by array reference, not by contents.
/// </summary>
public sealed record ScreenCaptureResult(
    byte[] PngBytes,
    string SuggestedFilename,
    int PixelWidth,
    int PixelHeight);
