using System;
using System.Collections.Generic;

namespace CalriLio.Abstractions.Admin;

/// <summary>
/// One peer's outcome from a rolling knowledge-migration pass. Status is a short
/// human-readable reason — e.g. "Migrated", "ImportSkipped: No local export snapshot.",
/// "Declared: ...", "Failed: ...". Best-effort, never fatal — finalize skips and is retryable.
/// </summary>
public sealed record AutoFinalizePeerOutcomeDto(
    string HubId,
    bool Migrated,
    string Status);

/// <summary>
/// Result of one auto-finalize pass: how many peers had a declared succeeding version and tried
/// the knowledge migration, how many actually migrated, plus a per-peer breakdown.
/// </summary>
public sealed record AutoFinalizeResultDto(
    int Attempted,
    int Migrated,
    int Failed,
    IReadOnlyList<AutoFinalizePeerOutcomeDto> Peers);

/// <summary>
/// Read-only cluster status of this hub. Profile detail API uses this
/// when run from a mounted cluster to surface the peer certificate subject and expiry, entra tenant, etc.
/// </summary>
/// <remarks>
/// <see cref="KeyStoreBackend"/> is a plain string (e.g. <c>"file"</c>, <c>"key-vault"</c>) rather than
/// the <c>KeyStoreBackendKind</c> enum so the Abstractions contract stays free of Client/Server
/// type imports.
/// </remarks>
public sealed record ClusterStatusDto(
    string ClusterId,
    string DisplayName,
    DateTimeOffset CreatedAt,
    string HubId,
    bool IsFounder,
    bool HasPeerCertificate,
    string? PeerCertSubject,
    DateTime? PeerCertExpiresUtc,
    string? EntraTenantId,
    string? RelayChannelId,
    string? KeyStoreBackend);

/// <summary>
/// After staging a member-credential revocation list and
/// pushing it (<see cref="CalriLio.Abstractions.Client.Cluster.IClusterRevocationPushSender"/>),
/// the founder/backup admin commits the rotation: fsync the <c>.staging.*</c> files, atomic renames,
/// clear the write flag, then friendly tombstone <c>LocalPeerCertThumbprint</c> (see
/// <c>RevocationListService.CommitStagedRevocationListAsync</c>). Next hub restart uses <c>EnvelopeRevoked</c>; this
/// admin process keeps running until the operator restarts after rotation reminders (not
/// <c>ErrorCode.PeerRevoked</c> on <c>cluster.member.claim</c> for that tombstone alone).
/// </summary>
public sealed record CommitRotationResultDto(
    string ClusterId,
    long RevocationSequence,
    int RevocationEntryCount,
    int PushedTo,
    int PushFailures);

/// <summary>
/// Read-only audit-chain verification result surfaced over the
/// admin API. A non-tamper-evident audit log is an integrity gap acknowledged on the cluster
/// roadmap's start-next list — this exposes the <c>AuditChainVerifier</c>
/// result so an operator can assert "no one has tampered with the log".
/// </summary>
public sealed record AuditVerifyDto(
    /// <summary>True when every scanned day's hash chain is intact (no corruption/tampering found).</summary>
    bool ChainOk,
    /// <summary>How many daily log files were scanned.</summary>
    int DaysChecked,
    /// <summary>Total audit entries examined across those days.</summary>
    int EntryCount,
    /// <summary>Sequence number of the first corrupted entry, or null when the chain is intact.</summary>
    long? FirstBrokenSequence,
    /// <summary>All corrupted-entry sequence numbers found (empty when intact).</summary>
    IReadOnlyList<long> BrokenSequences,
    /// <summary>When the verification was performed (server UTC).</summary>
    DateTimeOffset ReadAtUtc);
