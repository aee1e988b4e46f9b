namespace CalriLio.Abstractions.Admin;

/// <summary>
/// Request to revoke one cert serial or one user objectId. Kind is
/// <c>serial</c> or <c>principal</c>; Value is the hex serial or
/// objectId; Reason is a short operator string.
/// </summary>
public sealed record RevokeRequestDto(
    string Kind,
    string Value,
    string Reason);

/// <summary>What the list looks like *after* a revoke. The committed
/// <see cref="Sequence"/>, the entries, and the timestamp the master
/// stamped on the emitted list.</summary>
public sealed record RevocationListDto(
    long Sequence,
    DateTimeOffset GeneratedAt,
    IReadOnlyList<RevocationEntryDto> Entries);

/// <summary>
/// One revoked item in RevocationListDto.Entries. Both identifier fields are nullable, so a reader
/// must null-check the one it needs instead of relying on Kind alone. RevokedAt belongs to this
/// entry and is separate from the GeneratedAt stamp on the emitted list.
/// </summary>
public sealed record RevocationEntryDto(
    string Kind,
    string? CertSerialHex,
    string? PrincipalObjectId,
    DateTimeOffset RevokedAt,
    string Reason);

/// <summary>
/// Result of a fan-out push. <see cref="PushApplied"/> = 2xx (peer
/// now has the list), <see cref="PushNoOps"/> = 304 (peer already had
/// the same or newer sequence). <see cref="PushFailures"/> is a
/// disjoint bucket — non-2xx-and-not-304 audit-recordable transport
/// or protocol drifts. The sum <c>PushApplied + PushNoOps +
/// PushFailures</c> always equals <c>PushedTo</c>.
/// </summary>
public sealed record RevokePushResultDto(
    long? Sequence,
    int EntryCount,
    int PushedTo,
    int PushApplied,
    int PushNoOps,
    int PushFailures);

/// <summary>
/// Aggregate snapshot of the revocation list. Surfaces in
/// GET /api/admin/revocations. The per-peer counters split the
/// "cluster has caught up" story across two buckets: peers whose
/// reported sequence equals <see cref="List"/>'s sequence, and peers
/// that report an older sequence or no sequence at all.
/// </summary>
public sealed record RevocationStatusDto(
    string Phase,
    RevocationListDto List,
    int PeersAtCurrentSequence,
    int PeersBehindOrUnknown,
    int PeersTotal,
    DateTimeOffset CountedAtUtc);
