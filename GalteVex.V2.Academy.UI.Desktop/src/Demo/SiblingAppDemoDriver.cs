/*
 * Runs lesson steps in a separate application by turning each demo action into one named tool
 * call, with JSON arguments, on that app's App-Use server. CheckAsync must run first: it finds the
 * discovered endpoint whose id matches, opens a tool caller and probes it. The resulting _caller
 * is the only state the other methods share. While it is null, LocateAsync returns null,
 * ExecuteAsync fails every non-wait step with "not connected", and ClearAsync does nothing.
 * Replies are parsed as JSON only where a rectangle or a readback value is needed.
 */
using System.Text.Json;
using GalteVex.V2.Academy.Content;
using GalteVex.V2.Academy.Demo;
using GalteVex.V2.Assistant.Companion.AppUse;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Academy.UI.Desktop.Demo;

/// <summary>
/// Drives a <b>sibling</b> application process through its App-Use server.
/// <para>
/// Per-call failures surface as a failed <see cref="DemoStepResult"/>, never a
/// thrown exception. A cancellation still propagates — that is how a lesson
/// step is stopped.
/// </para>
/// </summary>
public sealed class SiblingAppDemoDriver : IDemoDriver, IAsyncDisposable
{
    private readonly string _appUseId;
    private readonly AppUseAppDiscovery _discovery;
    private readonly ILogger<SiblingAppDemoDriver>? _log;
    /// <summary>
    /// This field is replaced on each CheckAsync and reset to null when no endpoint is found or the
    /// probe throws.
    /// </summary>
    private SseAppUseToolCaller? _caller;

    public SiblingAppDemoDriver(
        string appUseId,
        AppUseAppDiscovery? discovery = null,
        ILogger<SiblingAppDemoDriver>? log = null)
    {
        _appUseId = appUseId;
        _discovery = discovery ?? new AppUseAppDiscovery();
        _log = log;
    }

    /// <summary>
    /// Ready only when the app's App-Use server is found <b>and</b> its
    /// tools respond.
    /// </summary>
    public async Task<DemoAvailability> CheckAsync(CancellationToken ct = default)
    {
        // The endpoint is matched by app id, ignoring case, and the first match is used.
        var endpoint = _discovery.Discover(onlyLive: false)
            .FirstOrDefault(d => string.Equals(d.AppId, _appUseId, StringComparison.OrdinalIgnoreCase));
        if (endpoint is null)
        {
            _caller = null;
            return DemoAvailability.NotRunning;
        }

        try
        {
            _caller = new SseAppUseToolCaller(endpoint);

            // The probe also brings the app forward.
            var probe = await _caller.CallAsync("app.window.focus", "{}", ct).ConfigureAwait(false);
            // An error reply still leaves _caller assigned, but the app is reported as
            // NotAvailable rather than Ready.
            return probe.IsError ? DemoAvailability.NotAvailable : DemoAvailability.Ready;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log?.LogDebug(ex, "App-Use probe of {App} failed", _appUseId);
            _caller = null;
            return DemoAvailability.NotAvailable;
        }
    }

    public async Task<DemoTargetRect?> LocateAsync(string target, CancellationToken ct = default)
    {
        if (_caller is null)
        {
            return null;
        }

        try
        {
            var result = await _caller
                .CallAsync("app.locate", JsonSerializer.Serialize(new {element_id = target}), ct)
                .ConfigureAwait(false);
            if (result.IsError)
            {
                return null;
            }

            // The reply must be a JSON object with numeric X, Y, Width and Height properties. If
            // one is missing or is not a number, the parse throws and the catch below turns that
            // into null.
            using var doc = JsonDocument.Parse(result.Text);
            var root = doc.RootElement;
            return new DemoTargetRect(
                root.GetProperty("X").GetDouble(),
                root.GetProperty("Y").GetDouble(),
                root.GetProperty("Width").GetDouble(),
                root.GetProperty("Height").GetDouble());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log?.LogDebug(ex, "app.locate {Target} on {App} failed", target, _appUseId);
            return null;
        }
    }

    public async Task<DemoStepResult> ExecuteAsync(DemoStep step, CancellationToken ct = default)
    {
        // This runs before the connection check, so a wait step succeeds even when no caller
        // exists.
        if (step.Action == "wait")
        {
            // Same rule as InProcessDemoDriver.WaitAsync.
            var ms = int.TryParse(step.Value, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed)
                ? Math.Clamp(parsed, 0, 10000) : 500;
            await Task.Delay(ms, ct).ConfigureAwait(false);
            return DemoStepResult.Success;
        }

        if (_caller is null)
        {
            return DemoStepResult.Fail("not connected");
        }

        try
        {
            // The first arm casts its arguments to object because each anonymous type is distinct;
            // the cast gives all arms one common tuple type. Fill, select and toggle all send the
            // raw value through set_value, so the server interprets that value.
            var (tool, arguments) = step.Action switch
            {
                "highlight" => ("app.highlight", (object)new {element_id = step.Target}),
                "focus" => ("app.focus", new {element_id = step.Target}),
                "fill" => ("app.set_value", new {element_id = step.Target, value = step.Value ?? ""}),
                "select" => ("app.set_value", new {element_id = step.Target, value = step.Value ?? ""}),
                "toggle" => ("app.set_value", new {element_id = step.Target, value = step.Value ?? ""}),
                "click" => ("app.invoke", new {element_id = step.Target}),
                "assert" => ("app.get_value", new {element_id = step.Target}),
                _ => (null, new {element_id = step.Target})
            };
            if (tool is null)
            {
                return DemoStepResult.Fail($"unknown action '{step.Action}'");
            }

            var result = await _caller.CallAsync(tool, JsonSerializer.Serialize(arguments), ct).ConfigureAwait(false);
            if (result.IsError)
            {
                // The server's own error text becomes the failure message shown for the step.
                return DemoStepResult.Fail(result.Text);
            }

            if (step.Action == "assert")
            {
                var actual = ExtractDetail(result.Text);
                var expected = step.Value ?? string.Empty;
                // Only a case-insensitive containment check is made here, with no trimming. An
                // empty or missing expected value therefore passes whenever the readback is not
                // null.
                return actual is not null && actual.Contains(expected, StringComparison.OrdinalIgnoreCase)
                    ? DemoStepResult.Success
                    : DemoStepResult.Fail($"expected '{expected}' but found '{actual}'");
            }

            return DemoStepResult.Success;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log?.LogDebug(ex, "Demo step {Action} {Target} on {App} failed", step.Action, step.Target, _appUseId);
            return DemoStepResult.Fail(ex.Message);
        }
    }

    public async Task ClearAsync(IReadOnlyList<string> targets, CancellationToken ct = default)
    {
        if (_caller is null)
        {
            return;
        }

        // Each target gets its own try block, so one failed reset does not skip the rest. A
        // cancellation still ends the loop.
        foreach (var target in targets)
        {
            try
            {
                await _caller
                    .CallAsync("app.set_value", JsonSerializer.Serialize(new {element_id = target, value = ""}), ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Best-effort: reset must not abort the lesson it is preparing.
                _log?.LogDebug(ex, "Clearing {Target} on {App} failed", target, _appUseId);
            }
        }
    }

    /// <summary>
    /// Pulls the readback text out of an app.* result: the <c>detail</c>
    /// property of a JSON object, otherwise the raw text.
    /// </summary>
    private static string? ExtractDetail(string resultText)
    {
        try
        {
            using var doc = JsonDocument.Parse(resultText);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("detail", out var detail))
            {
                // A detail that is not a string makes GetString throw; the catch below handles
                // that, and the whole raw text is returned instead.
                return detail.GetString();
            }
        }
        catch
        {
            // Not usable JSON — fall through and compare the raw text.
        }

        // For example, {"detail":"Blue"} yields "Blue", while plain text or an object without
        // detail is compared as it stands.
        return resultText;
    }

    /// <summary>
    /// This disposes only the caller from the most recent CheckAsync, if there is one.
    /// </summary>
    public ValueTask DisposeAsync() => _caller?.DisposeAsync() ?? default;
}
