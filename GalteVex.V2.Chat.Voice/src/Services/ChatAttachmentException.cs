namespace GalteVex.V2.Chat.Voice.Services;

public sealed partial class ChatAttachmentException
{
    /// <summary>
    /// Example: ("upload", 413, "too_large") gives "Chat attachment upload failed with HTTP 413
    /// (too_large)."
    /// </summary>
    public ChatAttachmentException(string operation, int statusCode, string? errorCode)
        : base($"Chat attachment {operation} failed with HTTP {statusCode}{(errorCode is null ? "" : $" ({errorCode})")}.")
    {
        Operation = operation;
        StatusCode = statusCode;
        ErrorCode = errorCode;
    }
}
