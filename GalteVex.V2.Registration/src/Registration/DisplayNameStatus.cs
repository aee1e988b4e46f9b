namespace GalteVex.V2.Registration;

/// <summary>Moderation state of the requested display name: pending | approved | rejected.</summary>
public sealed record DisplayNameStatus(
    string Status,
    string RequestedName,
    DateTimeOffset RequestedUtc,
    DateTimeOffset? DecidedUtc,
    string? DecisionNote);
