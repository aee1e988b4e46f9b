/*
 * Holds one peer's quorum result as an immutable record. Only the peer id, witness count, result
 * text and reachability flag are required; every other field defaults to null.
 */
namespace CalriLio.Abstractions.Admin;

public sealed record QuorumPeerDto(
    string PeerHubId,
    int WitnessCount,
    string Result,
    bool SubjectReachable,
    long? Sequence = null,
    string? RootHash = null,
    long? EquivocationSequence = null,
    string? RootHashA = null,
    string? RootHashB = null,
    long? RewindFromSequence = null,
    DateTimeOffset? RewindFromSignedAt = null,
    long? RewindToSequence = null,
    DateTimeOffset? RewindToSignedAt = null,
    int? WitnessesFound = null,
    int? WitnessesRequired = null);
