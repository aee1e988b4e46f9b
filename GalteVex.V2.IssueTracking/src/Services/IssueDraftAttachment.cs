/*
 * Immutable attachment record pairing a filename and content type with raw bytes.
 */
namespace GalteVex.V2.IssueTracking.Services;

public sealed record IssueDraftAttachment(
    string Filename,
    string ContentType,
    byte[] Bytes);
