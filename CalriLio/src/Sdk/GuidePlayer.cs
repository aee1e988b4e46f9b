/*
 * Plays guide actions against an IAppUseSurface at three levels. ExecuteActionAsync dispatches one
 * action by kind. RunStepAsync runs one step's actions in order and returns their results.
 * RunAsync walks every step and streams a GuideUpdate per stage. The class keeps no state, so one
 * instance can serve any number of runs.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using CalriLio.Abstractions;

namespace CalriLio.Sdk;

/// <summary>
/// Runs guided experience scripts against the controlled screen runtime.
/// Agent sends guide commands -> GuidePlayer streams progress -> screen runtime navigates/highlights/focuses.
/// </summary>
public sealed class GuidePlayer
{
    /// <summary>
    /// Executes a single guide action against the surface.
    /// </summary>
    public async Task<AppUseResult> ExecuteActionAsync(GuideAction action, IAppUseSurface surface, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(action);
        ArgumentNullException.ThrowIfNull(surface);

        // Navigate to target screen first if specified.
        if (action.Kind != GuideActionKind.Navigate && !string.IsNullOrEmpty(action.TargetScreen))
        {
            // The pre-navigation result is discarded, so the action still runs even if the screen
            // change failed. OpenGuide also navigates here before returning its host message.
            await surface.NavigateAsync(action.TargetScreen!, ct).ConfigureAwait(false);
        }

        // Missing or empty screen or control keys return a Fail result instead of throwing.
        // OpenGuide reports success without calling the surface at all.
        return action.Kind switch
        {
            GuideActionKind.Navigate => action.TargetScreen is { Length: > 0 } screen
                ? await surface.NavigateAsync(screen, ct).ConfigureAwait(false)
                : AppUseResult.Fail("navigate action has no target screen"),
            GuideActionKind.Highlight => action.ControlKey is { Length: > 0 } ctrlKey
                ? await surface.HighlightAsync(ctrlKey, ct).ConfigureAwait(false)
                : AppUseResult.Fail("highlight action has no control"),
            GuideActionKind.Focus => action.ControlKey is { Length: > 0 } focusKey
                ? await surface.FocusAsync(focusKey, ct).ConfigureAwait(false)
                : AppUseResult.Fail("focus action has no control"),
            GuideActionKind.SetValue => action.ControlKey is { Length: > 0 } setKey
                ? await SetAndHighlightAsync(surface, setKey, action.Value, ct).ConfigureAwait(false)
                : AppUseResult.Fail("set_value action has no control"),
            GuideActionKind.Invoke => action.ControlKey is { Length: > 0 } invokeKey
                ? await surface.InvokeAsync(invokeKey, ct).ConfigureAwait(false)
                : AppUseResult.Fail("invoke action has no control"),
            GuideActionKind.OpenGuide => AppUseResult.Success("open_guide is handled by the host"),
            _ => AppUseResult.Fail($"unknown guide action kind '{action.Kind}'"),
        };
    }

    /// <summary>
    /// Runs all actions in a guide step sequentially and collects their results.
    /// </summary>
    public async Task<IReadOnlyList<AppUseResult>> RunStepAsync(GuideStep step, IAppUseSurface surface, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(step);

        var results = new List<AppUseResult>();
        // A null action list counts as an empty step and yields an empty list. An exception thrown
        // by an action propagates, and the results gathered so far are lost.
        foreach (var action in step.Actions ?? Array.Empty<GuideAction>())
        {
            var result = await ExecuteActionAsync(action, surface, ct).ConfigureAwait(false);
            results.Add(result);
        }
        return results;
    }

    /// <summary>
    /// Runs the full guide and streams progress updates, ending the stream on the first action that throws.
    /// </summary>
    public async IAsyncEnumerable<GuideUpdate> RunAsync(
        Guide guide,
        IAppUseSurface surface,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(guide);

        yield return new GuideStarted(guide.Id);

        // The index i is zero-based and is passed into GuideStepEntered and GuideActionRan to
        // identify the step.
        for (var i = 0; i < guide.Steps.Count; i++)
        {
            var step = guide.Steps[i];
            yield return new GuideStepEntered(guide.Id, i, step.Id);

            foreach (var action in step.Actions ?? Array.Empty<GuideAction>())
            {
                AppUseResult result;
                string? failure = null;
                try
                {
                    // Cancellation is not caught here and ends the enumeration with
                    // OperationCanceledException rather than a GuideFailed update.
                    result = await ExecuteActionAsync(action, surface, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    result = AppUseResult.Fail(ex.Message);
                    // The message is kept in a flag because C# forbids yield return inside a catch
                    // block or a try block that has a catch, so the failure update is yielded
                    // after the try.
                    failure = ex.Message;
                }
                if (failure != null)
                {
                    yield return new GuideFailed(guide.Id, failure);
                    yield break;
                }
                // An action that returned Ok false is only reported, and the run continues with
                // the next action.
                yield return new GuideActionRan(guide.Id, i, action, result.Ok, result.Detail);
            }
        }

        // GuideFinished is reached only when no action threw, even if some actions reported Ok
        // false.
        yield return new GuideFinished(guide.Id);
    }

    private static async Task<AppUseResult> SetAndHighlightAsync(IAppUseSurface surface, string control, string? value, CancellationToken ct)
    {
        var set = await surface.SetValueAsync(control, value, ct).ConfigureAwait(false);
        if (set.Ok)
        {
            // The highlight outcome is ignored, so the caller sees only whether setting the value
            // succeeded.
            await surface.HighlightAsync(control, ct).ConfigureAwait(false);
        }
        return set;
    }
}
