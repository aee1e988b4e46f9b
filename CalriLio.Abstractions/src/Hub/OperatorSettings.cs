namespace CalriLio.Abstractions.Hub;

/// <summary>
/// Partial update of operator settings. Every field is optional: null means "leave
/// the current value unchanged", so a settings UI can POST a single toggle
/// (History on/off, say) without restating all the others.
///
/// <para>
/// These are the settings that used to live only in environment variables - they
/// could not be changed on a running hub without a restart and an environment edit.
/// Persisted settings now take precedence over the environment, and every change is
/// appended to the hash-chained history as an <c>OperatorSettings</c> event, so a
/// config change is as attributable as an approval.
/// </para>
///
/// <para>
/// <see cref="RelayUrl"/> only takes effect on the next start: the relay client
/// captures its connection factory when the grant provider is resolved.
/// </para>
/// </summary>
public sealed record HubSettings
{
    public bool? RequireSignedAuditHead { get; init; }
    public int? AuditHeadMaxSignatureAgeSeconds { get; init; }
    public int? QuorumMonitorIntervalSeconds { get; init; }
    public bool? McpAdminWrites { get; init; }
    public bool? AllowAutoFinalize { get; init; }
    public bool? MdnsEnabled { get; init; }
    public string? RelayUrl { get; init; }
    public bool? HistoryEnabled { get; init; }
    public int? HistoryRetentionDays { get; init; }
    public string? EntraTenantId { get; init; }
    public string? EntraAudience { get; init; }

    /// <summary>Range and format checks; returns the first problem or null when the patch is sane.</summary>
    public string? Validate()
    {
        // Checks run in this order and stop at the first failure, so a patch with several bad
        // fields reports only the earliest. A null field is never checked, and zero passes for
        // both seconds fields.
        if (AuditHeadMaxSignatureAgeSeconds is { } a && a < 0) return "auditHeadMaxSignatureAgeSeconds must be >= 0";
        if (QuorumMonitorIntervalSeconds is { } q && q < 0) return "quorumMonitorIntervalSeconds must be >= 0";
        // Unlike the seconds fields, zero is rejected here, so retention is at least one day.
        if (HistoryRetentionDays is { } d && d < 1) return "historyRetentionDays must be >= 1";
        if (!string.IsNullOrWhiteSpace(RelayUrl)
            && !RelayUrl.StartsWith("wss://", StringComparison.OrdinalIgnoreCase)
            && !RelayUrl.StartsWith("ws://", StringComparison.OrdinalIgnoreCase))
        {
            return "relayUrl must be a ws:// or wss:// URL";
        }
        // Guid.TryParse accepts several layouts, so a tenant id in braces or without hyphens also
        // passes. Null, empty or whitespace is not checked.
        if (!string.IsNullOrWhiteSpace(EntraTenantId) && !Guid.TryParse(EntraTenantId, out _))
        {
            return "entraTenantId must be a GUID";
        }
        return null;
    }
}

/// <summary>
/// One operator action, as exported and as written to the audit file. Deliberately
/// flat and string-typed: this is both a persisted record and an HTTP response, and
/// keeping it independent of the ledger's internal types means the wire shape does
/// not change when those do.
/// </summary>
/// <param name="Detail">human-readable text, or compact JSON for machine rows</param>
public sealed record HubHistoryEntry(
    long Sequence,
    DateTimeOffset At,
    string InstanceId,
    string AppId,
    string AppName,
    string Direction,
    string? ToolName,
    string? ElementKey,
    string Source,
    string CallerLabel,
    AppUseTokenScope CallerScope,
    string Detail,
    string PrevHash,
    string ChainHash);

/// <summary>History export plus the result of verifying its hash chain.</summary>
public sealed record HubHistoryResult(
    IReadOnlyList<HubHistoryEntry> Entries,
    bool ChainOk,
    int? BrokenAt);
