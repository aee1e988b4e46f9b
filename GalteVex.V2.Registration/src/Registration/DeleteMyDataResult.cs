/*
 * Outcome of a delete-my-data request: an Ok flag and an optional error code.
 */
namespace GalteVex.V2.Registration;

public sealed record DeleteMyDataResult(bool Ok, string? ErrorCode);
