namespace GalteVex.V2.Registration;

/// <summary>Free-Pro pre-flight for the registered email's domain.</summary>
public sealed record FreeProEligibility(
    string EmailDomain,
    bool WouldAutofill,
    string? QualifiedCategory,
    bool WouldAutoApprove,
    bool IsPublicEmailDomain,
    IReadOnlyList<FreeProCategory> AvailableCategories);
