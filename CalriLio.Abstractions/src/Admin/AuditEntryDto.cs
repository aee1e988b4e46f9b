using System;
using System.Collections.Generic;

namespace CalriLio.Abstractions.Admin;

/// <summary>
/// One row of the federation interop-audit stream served by
/// <c>GET /admin/federation/audit</c>. The shape mirrors the on-disk
/// JSON Lines record produced by the W9 interop hash channel
/// (<c>appsettings.Federation.InteropHashFile</c>) so an operator can
/// move between the live admin endpoint and the file-tail consumer
/// without re-parsing.
///
/// Direction encodes which side of the seat the record was authored on
/// (<c>"INBOUND"</c> = peer-authored, hub received it; <c>"OUTBOUND"</c>
/// = hub-authored, peer received it). Latency fields are only meaningful
/// on <c>"OUTBOUND"</c> rows.
///
/// The chain triple (<see cref="Sequence"/> + <see cref="PrevHash"/>
/// + <see cref="ChainHash"/>) is what a downstream verifier walks:
/// each row's <see cref="PrevHash"/> must equal the prior row's
/// <see cref="ChainHash"/>, and the latest <see cref="ChainHash"/>
/// is the head advertised by <c>/admin/federation/audit/head</c>.
/// </summary>
/// <param name="Sequence">
/// Monotonic per-peer sequence number. First authored entry for a peer
/// is sequence <c>1</c>.
/// </param>
/// <param name="At">Wall-clock UTC instant when the seat wrote the row.</param>
/// <param name="Direction">
/// <c>"INBOUND"</c> or <c>"OUTBOUND"</c>. Always non-null.
/// </param>
/// <param name="LocalHubId">
/// Stable id of the local hub as registered in <c>FederationPeers[n].LocalHubId</c>.
/// </param>
/// <param name="PeerHubId">Stable id of the peer hub on the other side of the seat.</param>
/// <param name="CallerTenantId">Tenant id of the calling identity.</param>
/// <param name="CallerObjectId">Object id of the calling identity.</param>
/// <param name="CallerRoles">Resolved role list of the calling identity at audit time.</param>
/// <param name="ScopeInstanceId">
/// Instance hint produced by the scope injection pass, or empty when no
/// instance scoping was applied.
/// </param>
/// <param name="ScopeTool">Name of the forwarded tool call.</param>
/// <param name="CallId">
/// Per-call id. Present on both directions; on inbound rows it is the
/// id assigned by the originating hub, on outbound rows it is the id
/// the inner MCP client will use when it forwards the call.
/// </param>
/// <param name="ArgsSha256">
/// Lower-case hex SHA-256 of the canonicalised tool args. The redacted
/// on-disk shape never carries the raw args, only this fingerprint.
/// </param>
/// <param name="ResultCode">
/// Outcome code: <c>"OK"</c>, <c>"REJECTED"</c>, <c>"DENIED"</c>,
/// <c>"BUDGET_EXCEEDED"</c>, <c>"UPSTREAM_ERROR"</c> — in the hub-side
/// <see cref="Federation.InteropAuditResultCodes"/> vocabulary.
/// </param>
/// <param name="LatencyMs">
/// Wall-clock latency from the seat's <c>StartedAtUtc</c> to its
/// <c>CompletedAtUtc</c>. Meaningful only on <c>Direction = "OUTBOUND"</c>.
/// </param>
/// <param name="ForwarderCertThumbprint">
/// SHA-256 thumbprint of the peer's forwarder client certificate as
/// observed on the mTLS handshake. Empty on stdio-transport peers
/// (single-tenant lab deployments have no client cert).
/// </param>
/// <param name="PrevHash">
/// Hash of the immediately preceding row for the same peer. The
/// genesis row for a peer carries a well-known sentinel value.
/// </param>
/// <param name="ChainHash">
/// Hash of this row's chain payload. The seat's current head is the
/// <see cref="ChainHash"/> of the most recent row it wrote.
/// </param>
public sealed record AuditEntryDto(
    long Sequence,
    DateTimeOffset At,
    string Direction,
    string LocalHubId,
    string PeerHubId,
    string CallerTenantId,
    string CallerObjectId,
    IReadOnlyList<string> CallerRoles,
    string ScopeInstanceId,
    string ScopeTool,
    string CallId,
    string ArgsSha256,
    string ResultCode,
    int LatencyMs,
    string ForwarderCertThumbprint,
    string PrevHash,
    string ChainHash);
