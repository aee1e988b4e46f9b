using System;
using System.Collections.Generic;

namespace CalriLio.Abstractions.Admin;

/// <summary>
/// Response shape of <c>GET /admin/federation/audit</c>. Carries the
/// bounded most-recent-first snapshot of audit rows the seat holds in
/// memory, plus the inputs the hub applied so an operator can reason
/// about what the snapshot represents.
/// </summary>
/// <param name="Entries">
/// Rows in <b>descending</b> sequence order (most recent first). May be
/// empty — the canonical empty shape is <c>{ "entries": [], ... }</c>.
/// </param>
/// <param name="Returned">
/// Copy of <c>Entries.Count</c>. Surfaced as a top-level field so a
/// consumer doing a quick triage does not have to walk the entire
/// payload.
/// </param>
/// <param name="Max">
/// Resolved <c>max</c> query parameter the hub applied, after the
/// <c>1..AuditTailMaxEntriesCap</c> clamp.
/// </param>
/// <param name="Since">
/// Resolved <c>since</c> query parameter the hub applied, or
/// <see langword="null"/> when not supplied (or rejected as malformed).
/// </param>
/// <param name="Peer">
/// Resolved <c>peer</c> filter the hub applied, or <see langword="null"/>
/// when no per-peer slice was requested. Matched case-insensitively
/// against <see cref="AuditEntryDto.LocalHubId"/> /
/// <see cref="AuditEntryDto.PeerHubId"/>.
/// </param>
/// <param name="Truncated">
/// <c>true</c> when the underlying store had more rows that did not fit
/// under <paramref name="Max"/>.
/// </param>
/// <param name="ReadAtUtc">
/// Wall-clock UTC instant the store snapshotted the rows.
/// </param>
public sealed record AuditTailResponseDto(
    IReadOnlyList<AuditEntryDto> Entries,
    int Returned,
    int Max,
    long? Since,
    string? Peer,
    bool Truncated,
    DateTimeOffset ReadAtUtc);
