/*
 * Immutable value record pairing a timestamp with a tool name, arguments text and result preview.
 */
namespace CalriLio.Sdk.Recording;

public sealed record RecordedFlowStep(
    DateTimeOffset At,
    string ToolName,
    string ArgumentsJson,
    string ResultPreview);
