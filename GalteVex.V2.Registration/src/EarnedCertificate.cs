namespace GalteVex.V2.Registration;

// Self-service recovery - one earned group certificate, as listed by re-verification.
public sealed record EarnedCertificate(
    string GroupId,
    string GroupTitle,
    string CertificateId,
    DateTimeOffset IssuedUtc);
