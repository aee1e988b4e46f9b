namespace GalteVex.V2.Core.Engine;

/// <summary>
/// A whole turn: text (null when the model only called tools), tool calls, the finish reason in
/// OpenAI words ("stop", "length", "tool_calls") and token usage when reported.
/// </summary>
public sealed record ChatTurnResult(
    string? Text,
    IReadOnlyList<ToolCallSpec> ToolCalls,
    string FinishReason,
    ChatUsage? Usage);
