namespace GalteVex.V2.Chat.ViewModels;

/// <summary>A dropped file waiting in the composer; a null MimeType is sent as octet-stream.</summary>
public sealed record ChatPendingAttachment(string FileName, byte[] Data, string? MimeType);
