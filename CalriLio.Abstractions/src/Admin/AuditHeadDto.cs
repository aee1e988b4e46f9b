using System;

namespace CalriLio.Abstractions.Admin;

/// <summary>
/// Current chain head advertised by <c>GET /admin/federation/audit/head</c>.
/// Downstream verifiers compare the head to the head they own from the
/// shipped audit stream as a periodic sanity check.
/// </summary>
/// <param name="Sequence">
/// Monotonic sequence number of the most recent row the seat wrote.
/// <c>0</c> when the seat has been authoring no rows so far.
/// </param>
/// <param name="ChainHash">
/// Lower-case hex hash of the most recent row's chain payload. Equals
/// the genesis sentinel when <paramref name="Sequence"/> is <c>0</c>.
/// </param>
/// <param name="IsEmpty">
/// <c>true</c> when the seat has no rows to advertise. Verifiers use
/// this to distinguish "no peer issued a call yet" from "the head hash
/// happens to be the genesis sentinel".
/// </param>
/// <param name="ReadAtUtc">
/// Wall-clock UTC instant the store snapshotted the head. Operators can
/// diff this against their last-known head to catch stuck/stalled peers.
/// </param>
public sealed record AuditHeadDto(
    long Sequence,
    string ChainHash,
    bool IsEmpty,
    DateTimeOffset ReadAtUtc);
