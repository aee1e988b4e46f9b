namespace CalriLio.Abstractions;

/// <summary>
/// Asks the user to approve a value-carrying action (the §4 human-consent
/// gate). Resolve via <see cref="ConsentGate.Register"/>. The agent-declared
/// caller scope is surfaced so an agent cannot self-grant Ambient authority (G5).
/// </summary>
public sealed record ConsentRequest(
    string ToolName,
    string ElementKey,
    string Value,
    AppUseTokenScope CallerScope,
    string CallerLabel);
