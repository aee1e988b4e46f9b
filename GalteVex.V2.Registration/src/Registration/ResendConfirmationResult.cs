/*
 * Outcome of resending the confirmation email, including whether the address was already
 * confirmed.
 */
namespace GalteVex.V2.Registration;

public sealed record ResendConfirmationResult(bool Sent, bool AlreadyConfirmed, string? ErrorCode);
