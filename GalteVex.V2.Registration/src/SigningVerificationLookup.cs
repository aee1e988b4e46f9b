namespace GalteVex.V2.Registration;

// Lightweight result for edge recovery flows: did this email prove it can
// receive mail, and if so when, and what does it look like (masked)? Never
// returns the raw address - the registration server is the system of
// record and this client deliberately doesn't cache the plaintext.
public sealed record SigningVerificationLookup(DateTime? VerifiedUtc, string? EmailMasked, string? Issuer);
