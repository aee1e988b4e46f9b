using CalriLio.Mcp;

namespace CalriLio.Sdk.Recording;

/// <summary>
/// Outcome of playing back one recorded step.
/// </summary>
/// <param name="Index">0-based step index.</param>
/// <param name="Step">The recorded step that was played back.</param>
/// <param name="Result">The replayed tool result (<c>null</c> only if the call could not be issued).</param>
/// <param name="Error">The exception that aborted the step, or <c>null</c> on success.</param>
public sealed record PlaybackStepResult(int Index, RecordedFlowStep Step, McpCallResult? Result, Exception? Error)
{
    /// <summary>
    /// <c>true</c> when the step played back without error and the recorded call itself succeeded
    /// (i.e. the outcome did not flip from success to failure).
    /// </summary>
    public bool Ok => Error is null && Result is not { IsError: true };
}
