/*
 * Holds one peer hub's state as an immutable record: its id and base URI plus audit-head,
 * revocation, rotation and certificate observations, each nullable so a missing value can be
 * shown.
 */
namespace CalriLio.Abstractions.Admin;

/// <summary>
/// The two quorum fields default to null, so callers may leave them out.
/// </summary>
public sealed record PeerEntryDto(
    string HubId,
    string BaseUri,
    DateTimeOffset? LastSeenUtc,
    long? LastObservedAuditSequence,
    string? LastObservedAuditChainHash,
    DateTimeOffset? LastObservedAuditHeadUtc,
    long? HighestObservedAuditSequence,
    bool? LastAuditHeadSignatureOk,
    long? LastRevocationSequence,
    DateTimeOffset? LastRevocationAppliedUtc,
    long? LastRotationVersion,
    DateTimeOffset? LastRotationAppliedUtc,
    bool? PeerCertMigratedUnderNewCa,
    string? LastQuorumResult = null,
    DateTimeOffset? LastQuorumCheckedUtc = null);
