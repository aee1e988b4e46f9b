/*
 * Turns guide steps into AppUse tool calls and reads back element bounds. ExecuteAsync picks a
 * tool from the step's action id, or falls back to highlighting the step's control. LocateAsync
 * asks the app for a control's rectangle and parses the JSON reply. Both methods go through the
 * injected caller.
 */
using System.Text.Json;

namespace GalteVex.V2.Assistant.Companion.AppUse;

/// <summary>
/// Executes a <see cref="GuideStep"/> via an AppUse tool call (routed through <see cref="IAppUseToolCaller"/>).
/// Action ids without a dot are sent as <c>app.&lt;actionId&gt;</c>; <c>app.navigate</c> takes the
/// control as its route argument.
/// </summary>
public sealed class AppUseGuideStepExecutor : IGuideStepExecutor
{
    private readonly IAppUseToolCaller _caller;

    public AppUseGuideStepExecutor(IAppUseToolCaller caller) => _caller = caller ?? throw new ArgumentNullException(nameof(caller));

    public async Task<string?> ExecuteAsync(GuideStep step, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(step);
        // An action id takes precedence over the control. A step with neither makes no call but
        // still returns its control.
        if (!string.IsNullOrWhiteSpace(step.ActionId))
        {
            await _caller.CallAsync(ResolveTool(step.ActionId!), BuildArgs(step), cancellationToken).ConfigureAwait(false);
        }
        else if (!string.IsNullOrWhiteSpace(step.Control))
        {
            await _caller.CallAsync("app.highlight", Json(new { controlId = step.Control }), cancellationToken).ConfigureAwait(false);
        }
        // The tool result is not inspected, so the control is returned whatever the call reported.
        return step.Control;
    }

    public async Task<AppUseElementRect?> LocateAsync(string control, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(control))
        {
            return null;
        }
        var r = await _caller.CallAsync("app.locate", Json(new { controlId = control }), ct).ConfigureAwait(false);
        // An error result or empty text yields null rather than an exception.
        if (r.IsError || string.IsNullOrWhiteSpace(r.Text))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(r.Text);
            var e = doc.RootElement;
            // The reply must be a JSON object with numeric X, Y, Width and Height properties. A
            // missing property or a non-number throws, and the catch below turns that into null.
            return new AppUseElementRect(e.GetProperty("X").GetDouble(), e.GetProperty("Y").GetDouble(), e.GetProperty("Width").GetDouble(), e.GetProperty("Height").GetDouble());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// For example, "click" becomes "app.click", while "nav.open" is passed through unchanged.
    /// </summary>
    private static string ResolveTool(string actionId) =>
        actionId.Contains('.', StringComparison.Ordinal) ? actionId : "app." + actionId;

    /// <summary>
    /// The id is resolved again so that "navigate" and "app.navigate" both get a route argument.
    /// Other tools get a controlId, or an empty object when the control is null.
    /// </summary>
    private static string BuildArgs(GuideStep step) =>
        string.Equals(ResolveTool(step.ActionId!), "app.navigate", StringComparison.Ordinal)
            ? Json(new { route = step.Control })
            : step.Control is null ? "{}" : Json(new { controlId = step.Control });

    private static string Json(object o) => JsonSerializer.Serialize(o);
}
