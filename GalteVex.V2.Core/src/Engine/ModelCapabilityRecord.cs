namespace GalteVex.V2.Core.Engine;

/// <summary>
/// A stored capability fact, with when it was first and last seen and how often.
/// </summary>
public sealed record ModelCapabilityRecord(
    string ModelKey,
    string Capability,
    bool? Supported,
    string Source,
    string? Detail,
    DateTimeOffset? FirstSeenUtc,
    DateTimeOffset? LastSeenUtc,
    int Count);
