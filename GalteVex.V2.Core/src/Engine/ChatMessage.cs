namespace GalteVex.V2.Core.Engine;

/// <summary>
/// One earlier turn of a conversation. An assistant turn may carry <see cref="ToolCalls"/>; a
/// tool result names the call it answers in <see cref="ToolCallId"/>.
/// </summary>
public sealed record ChatMessage(string Role, string? Content)
{
    public string? ToolCallId { get; init; }
    public IReadOnlyList<ToolCallSpec>? ToolCalls { get; init; }
    /// <summary>Text and image parts of a multimodal turn; empty for a plain text turn.</summary>
    public IReadOnlyList<ChatContentPart> Parts { get; init; } = Array.Empty<ChatContentPart>();
    public bool HasImages => Parts.Any(p => p is ImageContentPart);
}
