namespace CalriLio.Abstractions;

/// <summary>
/// One record of a "tap" — a single message crossing one of the three app-use
/// boundaries the app author chose to instrument (typically:
/// <c>host-to-app</c>, <c>app-to-agent</c>, <c>agent-to-app</c>).
///
/// The hub does NOT depend on OpenTelemetry; this record represents what a
/// Tap derived from a <c>Activity</c> span looks like at the wire level.
/// Keeping the wire shape stable and tiny means the dashboard can render
/// a timeline without pulling in OTel SDK types.
/// </summary>
/// <param name="Sequence">
/// Monotonically increasing per-hub sequence. Lets consumers detect missed
/// frames without relying on timestamps.
/// </param>
/// <param name="At">Wall-clock when the tap was recorded.</param>
/// <param name="Direction">
/// One of: <c>"host-to-app"</c>, <c>"app-to-host"</c>, <c>"app-to-agent"</c>,
/// <c>"agent-to-app"</c>. The hub doesn't enforce specific names — the SDK
/// emits whatever the app author wants — but tooling may filter on them.
/// </param>
/// <param name="ToolName">Short identifier (e.g. "propose_slab", "act").</param>
/// <param name="Arguments">JSON of the args, truncated to a reasonable cap.</param>
/// <param name="Result">JSON of the result, truncated. Empty for void tools.</param>
/// <param name="CallerScope">Which trust scope made this call.</param>
/// <param name="CallerLabel">Friendly name (entra user / session / agent id).</param>
/// <param name="Source">
/// Origin of the tap. <c>"agent"</c> (default) for LLM-driven dispatch.
/// <c>"human"</c> for clicks in the embedded viewer.
/// <c>"request"</c> for MCP protocol frames (<c>$/ping</c>,
/// <c>tools/list</c>, etc.).
/// <c>"tap"</c> for explicit <c>app.user.*</c> signals.
/// New values are safe to add — treat unknown strings as non-{agent,human,tap}.
/// </param>
public sealed record AppUseTapEvent(
    long Sequence,
    DateTimeOffset At,
    string Direction,
    string ToolName,
    string Arguments,
    string Result,
    AppUseTokenScope CallerScope,
    string CallerLabel,
    string Source = "agent");
