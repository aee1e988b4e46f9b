using GalteVex.V2.Academy.Content;
using GalteVex.V2.Academy.Teaching;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Academy.Demo;

/// <summary>
/// Plays a <see cref="LessonActivity"/> through a real app: point at each step's target (or narrate
/// when there's no target), execute the step via the app driver, then let the student take over.
/// When pointing at a target fails, the step still executes — a demo never dead-ends on a missing element.
/// </summary>
public sealed class DemoPlayer
{
    /// <summary>Pause between steps when the activity doesn't specify otherwise (human-watchable pace).</summary>
    public const int DefaultPaceMs = 900;

    private readonly IDemoDriverFactory _drivers;
    private readonly IAvatarTeacher _teacher;
    private readonly ILogger<DemoPlayer>? _log;

    public DemoPlayer(IDemoDriverFactory drivers, IAvatarTeacher teacher, ILogger<DemoPlayer>? log = null)
    {
        _drivers = drivers;
        _teacher = teacher;
        _log = log;
    }

    /// <param name="progress">Reports each step before it runs (and a final done/failed), for the UI.</param>
    /// <param name="paceMs">The pacing wait between steps, clamped to 0–2000 ms.</param>
    /// <returns><see langword="true"/> when every step executed; <see langword="false"/> when the driver
    /// degraded or a step failed (the player stops rather than continuing against a broken app).</returns>
    public async Task<bool> PlayAsync(LessonActivity activity, IProgress<DemoProgress>? progress = null,
        int paceMs = DefaultPaceMs, CancellationToken ct = default)
    {
        // Only activities of kind "demo" with at least one step are played; anything else returns
        // false before a driver is created.
        if (activity.Kind is not "demo" || activity.Steps is not { Count: > 0 }) return false;
        // Out-of-range values are pulled into range rather than rejected, so 5000 becomes 2000 and
        // -50 becomes 0.
        paceMs = Math.Clamp(paceMs, 0, 2000);
        progress?.Report(new DemoProgress("checking", -1, null, DemoAvailability.Ready));

        var driver = await _drivers.CreateAsync(activity.AppId, ct).ConfigureAwait(false);
        var availability = await driver.CheckAsync(ct).ConfigureAwait(false);
        // Any availability other than Ready stops the demo before a single step runs, and the
        // reported progress carries the driver's reason.
        if (availability != DemoAvailability.Ready)
        {
            progress?.Report(new DemoProgress("degraded", -1, null, availability));
            return false;
        }

        for (var i = 0; i < activity.Steps.Count; i++)
        {
            // Checked at the top of each step so a cancel lands between steps, never halfway
            // through one.
            ct.ThrowIfCancellationRequested();
            var step = activity.Steps[i];
            progress?.Report(new DemoProgress("step", i, step, DemoAvailability.Ready));

            if (!string.IsNullOrWhiteSpace(step.Target))
            {
                // Pointing and narration are best effort: a failure is only logged and the step
                // still runs, but cancellation is rethrown so it can stop the demo.
                try { await _teacher.PointAtAsync(step.Target, step.Narration, ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException) { _log?.LogDebug(ex, "Demo pointer failed for {Target}", step.Target); }
            }
            else if (!string.IsNullOrWhiteSpace(step.Narration))
            {
                // The line id uses the one-based step number, matching the numbers in the log
                // messages.
                try { await _teacher.PresentLineAsync(new AvatarScriptLine($"activity:step:{i + 1}", step.Narration), ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException) { _log?.LogDebug(ex, "Demo narration failed at step {Step}", i + 1); }
            }

            var result = await driver.ExecuteAsync(step, ct).ConfigureAwait(false);
            // A failed step ends the demo straight away, and the your-turn handover never happens.
            if (!result.Ok)
            {
                _log?.LogInformation("Demo step {Index} ({Action} {Target}) failed: {Detail}",
                    i + 1, step.Action, step.Target, result.Detail);
                progress?.Report(new DemoProgress("failed", i, step, DemoAvailability.Ready, result.Detail));
                return false;
            }

            // A "wait" step does its own pausing, so the pace delay is skipped to avoid waiting
            // twice.
            if (step.Action != "wait" && paceMs > 0)
                await Task.Delay(paceMs, ct).ConfigureAwait(false);
        }

        // Your turn: clear what the student is about to repeat, then hand over.
        if (activity.YourTurn is { } yourTurn)
        {
            // The practice fields are cleared before the your-turn prompt is reported, so the
            // student starts from empty fields.
            if (yourTurn.ClearTargets is { Count: > 0 })
                await driver.ClearAsync(yourTurn.ClearTargets, ct).ConfigureAwait(false);
            progress?.Report(new DemoProgress("yourTurn", -1, null, DemoAvailability.Ready, yourTurn.Instructions));
            if (!string.IsNullOrWhiteSpace(yourTurn.Narration))
            {
                try { await _teacher.PresentLineAsync(new AvatarScriptLine("activity:yourturn", yourTurn.Narration), ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException) { _log?.LogDebug(ex, "Your-turn narration failed"); }
            }
        }

        progress?.Report(new DemoProgress("done", -1, null, DemoAvailability.Ready));
        return true;
    }
}
