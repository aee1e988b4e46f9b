namespace CalriLio.Abstractions.Admin;

/// <summary>
/// Aggregate quorum snapshot. Surfaces in GET /api/admin/revocations/quorum.
/// <see cref="Conflicts"/> counts peers that have advanced past the
/// master's sequence — this is the "split quorum" signal and should
/// escalate alerts. <see cref="Insufficient"/> counts peers we don't
/// have a recent observation of. PeersEvaluated counts peers we polled,
/// not the cluster's declared size.
/// </summary>
public sealed record QuorumReportDto(
    int PeersEvaluated,
    int Conflicts,
    int Insufficient,
    IReadOnlyList<QuorumPeerDto> Peers,
    DateTimeOffset CountedAtUtc);
