namespace CalriLio.Sdk.Recording;

/// <summary>A recorded sequence of tool calls, replayed in order.</summary>
public sealed record RecordedFlow(IReadOnlyList<RecordedFlowStep> Steps);
