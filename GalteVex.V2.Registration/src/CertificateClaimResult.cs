namespace GalteVex.V2.Registration;

// Self-service recovery - did the claim succeed, the certificate id, and the issue date.
public sealed record CertificateClaimResult(
    bool Ok,
    string? CertificateId,
    DateTimeOffset? IssuedUtc,
    string? Error);
