namespace GalteVex.V2.Chat.Voice.Services;

/// <summary>Chat attachments through the registration worker, authenticated as this install.</summary>
public interface IChatAttachmentService
{
    Task<ChatAttachmentUploadResult> UploadAsync(
        string sessionId, Stream content, string filename, string contentType,
        long sizeBytes, IProgress<double>? progress = null, CancellationToken ct = default);

    Task<Stream> DownloadAsync(string sessionId, string attachmentId, CancellationToken ct = default);
}
