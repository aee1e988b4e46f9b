namespace GalteVex.V2.Core.Engine;

/// <summary>
/// One streamed item of a turn: a text delta, a completed tool call, or the final item with
/// the finish reason.
/// </summary>
public sealed record ChatStreamItem(string? Text, ToolCallSpec? ToolCall, string? FinishReason);
