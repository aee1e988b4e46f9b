namespace GalteVex.V2.Registration;

/// <summary>Claims of the handshake token the registration worker signs on each status sync.</summary>
public sealed record RegistrationToken(
    string InstallId,
    string AppId,
    string RecordedTier,
    string? EmailRegistered,
    bool EmailConfirmed,
    bool MarketingOptIn,
    IReadOnlyList<RegistrationHistoryEntry> HistorySummary,
    DateTimeOffset IssuedUtc,
    DateTimeOffset ValidUntil);
