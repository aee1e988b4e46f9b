/*
 * Receipt of a completed signing OTP check: its reference id and the verification time.
 */
namespace GalteVex.V2.Registration;

public sealed record SigningVerificationReceipt(string ReferenceId, DateTime VerifiedUtc);
