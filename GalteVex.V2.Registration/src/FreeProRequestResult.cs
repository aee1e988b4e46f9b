/*
 * Holds the outcome of one Free-Pro request: its status string plus optional license details.
 */
namespace GalteVex.V2.Registration;

/// <summary>
/// ErrorCode defaults to null, so results without an error can leave it out.
/// </summary>
public sealed record FreeProRequestResult(
    string? Id,
    string Status,          // "pending" | "approved" | "rejected" | "insufficient" | "institution-required" | "error"
    string? LicenseKey,
    DateTimeOffset? LicenseExpiresUtc,
    string? DecisionNote,
    string? ErrorCode = null);
