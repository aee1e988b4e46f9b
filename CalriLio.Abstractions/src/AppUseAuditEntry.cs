namespace CalriLio.Abstractions;

/// <summary>
/// One append-only audit record of an AppUse action (§4 hash chain input).
/// </summary>
public sealed record AppUseAuditEntry(
    DateTimeOffset At,
    string InstanceId,
    string ToolName,
    string ElementKey,
    AppUseTokenScope CallerScope,
    string CallerLabel,
    bool Ok,
    string Detail,
    string PrevHash,
    string ChainHash);
