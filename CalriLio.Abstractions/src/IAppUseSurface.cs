using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace CalriLio.Abstractions;

/// <summary>
/// The contract a running app provides: self-description and UI operation.
/// </summary>
public interface IAppUseSurface
{
    /// <summary>
    /// Implementers must return the full self-description; unlike the capability and event members
    /// below, this member has no default body, so every surface has to supply it.
    /// </summary>
    Task<AppSpec> DescribeAsync(CancellationToken ct = default);
    Task<ScreenSnapshot> ReadScreenAsync(CancellationToken ct = default);
    /// <summary>
    /// Reads through AppUseResult rather than a bare string, so a missing or unreadable control can
    /// be reported as a result instead of an exception.
    /// </summary>
    Task<AppUseResult> GetValueAsync(string controlKey, CancellationToken ct = default);
    Task<AppUseResult> NavigateAsync(string screenId, CancellationToken ct = default);
    Task<AppUseResult> HighlightAsync(string controlKey, CancellationToken ct = default);
    Task<AppUseResult> FocusAsync(string controlKey, CancellationToken ct = default);
    /// <summary>
    /// The value is always passed as a string, whatever the control's type; converting it is left
    /// to the surface.
    /// </summary>
    Task<AppUseResult> SetValueAsync(string controlKey, string value, CancellationToken ct = default);
    Task<AppUseResult> InvokeAsync(string controlKey, CancellationToken ct = default);
    /// <summary>
    /// Modifiers arrive as a single string alongside the key, so the surface decides how to parse
    /// any combination it receives.
    /// </summary>
    Task<AppUseResult> PressKeyAsync(string key, string modifiers, CancellationToken ct = default);
    Task<AppUseResult> ClickLinkAsync(string controlKey, CancellationToken ct = default);
    /// Move the window to (x, y).
    Task<AppUseResult> MoveWindowAsync(int x, int y, CancellationToken ct = default);
    /// Resize the window to the given size.
    Task<AppUseResult> ResizeWindowAsync(int width, int height, CancellationToken ct = default);
    /// <summary>
    /// Brings the app's own window to the foreground, as opposed to FocusAsync, which moves focus
    /// to one control inside it.
    /// </summary>
    Task<AppUseResult> FocusWindowAsync(CancellationToken ct = default);
    Task<AppUseResult> SetWindowStateAsync(string state, CancellationToken ct = default);
    /// <summary>
    /// A null control asks for the whole window; otherwise the capture is limited to the named
    /// control.
    /// </summary>
    Task<CaptureResult> CaptureWindowAsync(string? control = null, CancellationToken ct = default);

    /// UI events after `sinceSequence`. Default: none.
    Task<IReadOnlyList<AppUseEvent>> PollEventsAsync(
        int sinceSequence = 0, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<AppUseEvent>>(
            System.Array.Empty<AppUseEvent>());

    /// Coordinates of a control. Default: unsupported.
    Task<LocateResult> LocateAsync(string controlKey, CancellationToken ct = default)
        => Task.FromResult(LocateResult.Fail("unsupported", "this surface does not expose screen coordinates"));

    // ── Capabilities (self-extension) ────────────────────────────────────────
    // The app advertises in-process tools it can act on itself. Defaults: the host
    // exposes none.

    /// `{"capabilities":[…]}` — the app's catalog.
    Task<string> CapabilityListAsync(CancellationToken ct = default)
        => Task.FromResult("{\"capabilities\":[]}");

    /// One-shot invocation. Default: an `error` chunk reporting no capabilities.
    Task<string> CapabilityInvokeAsync(string argumentsJson, CancellationToken ct = default)
        => Task.FromResult(
            "{\"chunks\":[{\"type\":\"error\",\"errorCode\":\"capability_unsupported\"," +
            "\"text\":\"This app exposes no capabilities.\"}]}");

    /// Start a long-running invocation that streams typed chunks.
    Task<string> CapabilityStartAsync(string argumentsJson, CancellationToken ct = default)
        => Task.FromResult("{\"error\":\"capability_unsupported\"}");

    /// Poll a started invocation: `{"chunks":[…],"next":i,"done":bool}`.
    Task<string> CapabilityPollAsync(string argumentsJson, CancellationToken ct = default)
        => Task.FromResult(
            "{\"chunks\":[],\"next\":0,\"done\":true,\"error\":\"unknown_invocation\"}");

    /// Abort a started invocation.
    Task<string> CapabilityCancelAsync(string argumentsJson, CancellationToken ct = default)
        => Task.FromResult("{\"ok\":false}");
}
