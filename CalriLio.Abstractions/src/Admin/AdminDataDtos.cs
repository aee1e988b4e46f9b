/*
 * Immutable records carrying admin request and response bodies: a settings patch whose every field
 * is an optional override, plus the request and result of a keystore migration that can run as a
 * dry run.
 */
namespace CalriLio.Abstractions.Admin;

/// <summary>PATCH body for <c>hub.settings</c>. Every non-null field overrides the current value.</summary>
public sealed record HubSettingsUpdateDto(
    bool? RequireSignedAuditHead = null,
    int? AuditHeadMaxSignatureAgeSeconds = null,
    int? QuorumMonitorIntervalSeconds = null,
    bool? McpAdminWrites = null,
    bool? AllowAutoFinalize = null,
    bool? MdnsEnabled = null,
    string? RelayUrl = null,
    bool? HistoryEnabled = null,
    int? HistoryRetentionDays = null,
    string? EntraTenantId = null,
    string? EntraAudience = null);

/// <summary>POST body for <c>backup.migrateFromSso</c>.</summary>
public sealed record MigrateKeystoreRequestDto(string From, string Passphrase, bool DryRun = false);

/// <summary>
/// Result of a keystore migration: the detected source and destination kinds as strings, the count
/// of staged files, whether they were committed, any backup paths, and whether the daemon must
/// restart.
/// </summary>
public sealed record MigrateKeystoreResultDto(
    string DetectedSourceKind,
    string DestinationKind,
    int FilesStaged,
    bool Committed,
    IReadOnlyList<string> BackupPaths,
    bool RequiresDaemonRestart);
