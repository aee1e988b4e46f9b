/*
 * Holds the identifiers the server returns after a chat attachment upload.
 */
namespace GalteVex.V2.Chat.Voice.Services;

/// <summary>
/// Each field is an empty string when the reply lacks it or holds JSON null, so none is ever null.
/// </summary>
public sealed record ChatAttachmentUploadResult(string AttachmentId, string MessageId, string R2Key);
