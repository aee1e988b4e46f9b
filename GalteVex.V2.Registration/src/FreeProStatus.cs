namespace GalteVex.V2.Registration;

/// <summary>
/// Full lifecycle snapshot of one Free-Pro request — the single source of
/// truth the <see cref="FreeProRequestService"/> persists and the dialog
/// renders. <c>Status</c> is one of pending | approved | rejected |
/// insufficient; <c>Category</c> is one of solo | maker | school |
/// business | other.
/// </summary>
public sealed record FreeProStatus(
    string? Id,
    string Status,
    string? DecisionNote,
    string? LicenseKey,
    DateTimeOffset? LicenseExpiresUtc,
    DateTimeOffset RequestedUtc,
    DateTimeOffset? DecidedUtc,
    string Category,
    string? InstitutionDomain = null);
