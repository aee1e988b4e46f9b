/*
 * Replays a recorded flow by sending each step's tool name and arguments JSON through a
 * caller-supplied delegate, turning each outcome or thrown exception into a PlaybackStepResult
 * tagged with the step index. RunAsync collects the results, reports progress and stops at the
 * first failed step unless told to continue, and it can pause between steps. StepAsync yields
 * results one at a time with no pause and no early stop, leaving those choices to the consumer.
 */
using System.Text.Json;
using CalriLio.Mcp;

namespace CalriLio.Sdk.Recording;

public sealed class AppUseFlowPlayer
{
    private readonly Func<string, string, CancellationToken, Task<McpCallResult>> _call;
    private readonly TimeSpan _interStepDelay;

    public AppUseFlowPlayer(
        Func<string, string, CancellationToken, Task<McpCallResult>> callAsync,
        TimeSpan? interStepDelay = null)
    {
        _call = callAsync ?? throw new ArgumentNullException(nameof(callAsync));
        // A null delay becomes zero, which skips pausing entirely.
        _interStepDelay = interStepDelay ?? TimeSpan.Zero;
    }

    public async Task<IReadOnlyList<PlaybackStepResult>> RunAsync(
        RecordedFlow flow,
        IProgress<PlaybackStepResult>? progress = null,
        bool continueOnError = false,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(flow);
        var results = new List<PlaybackStepResult>(flow.Steps.Count);
        for (var i = 0; i < flow.Steps.Count; i++)
        {
            // Cancellation seen before a step throws, so the collected results are not returned;
            // cancellation during the pause below instead returns them.
            ct.ThrowIfCancellationRequested();
            var step = flow.Steps[i];
            PlaybackStepResult result;
            try
            {
                var call = await _call(step.ToolName, step.ArgumentsJson, ct).ConfigureAwait(false);
                result = new PlaybackStepResult(i, step, call, null);
            }
            catch (Exception ex)
            {
                // Any exception from the delegate, including cancellation raised inside it,
                // becomes a failed result rather than escaping.
                result = new PlaybackStepResult(i, step, null, ex);
            }

            results.Add(result);
            progress?.Report(result);

            if (!result.Ok && !continueOnError)
            {
                break;
            }

            // The pause is skipped after the last step, so a three-step flow waits twice.
            if (_interStepDelay > TimeSpan.Zero && i + 1 < flow.Steps.Count)
            {
                try
                {
                    await Task.Delay(_interStepDelay, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        return results;
    }

    public async IAsyncEnumerable<PlaybackStepResult> StepAsync(
        RecordedFlow flow,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(flow);
        for (var i = 0; i < flow.Steps.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var step = flow.Steps[i];
            PlaybackStepResult result;
            try
            {
                var call = await _call(step.ToolName, step.ArgumentsJson, ct).ConfigureAwait(false);
                result = new PlaybackStepResult(i, step, call, null);
            }
            catch (Exception ex)
            {
                result = new PlaybackStepResult(i, step, null, ex);
            }

            // Failures are yielded like successes, and the consumer decides whether to keep
            // iterating.
            yield return result;
        }
    }
}
