/*
 * Outcome of a status sync: a success flag, the signed token when one is returned, and an error
 * code.
 */
namespace GalteVex.V2.Registration;

public sealed record RegistrationSyncResult(bool Success, RegistrationToken? Token, string? Error);
