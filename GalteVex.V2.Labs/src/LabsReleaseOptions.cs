/*
 * Holds the release metadata for a Labs build, and Validate checks it by throwing
 * ArgumentException with the name of the first failing property. Constructing the record does not
 * validate it, so callers must call Validate themselves.
 */
namespace GalteVex.V2.Labs;

/// <summary>Release metadata for a Labs build.</summary>
/// <param name="AppId">This app's Labs identifier.</param>
/// <param name="DisplayName">Human-readable version name.</param>
/// <param name="BuildId">Immutable build identifier.</param>
/// <param name="PublishedUtc">UTC publication time.</param>
/// <param name="ExpiresUtc">UTC expiry time.</param>
/// <param name="TrustedTimeEndpoint">HTTPS trusted-time endpoint.</param>
public sealed record LabsReleaseOptions(string AppId, string DisplayName, string BuildId, DateTimeOffset PublishedUtc, DateTimeOffset ExpiresUtc, Uri TrustedTimeEndpoint)
{
    public string TermsVersion { get; init; } = "2026-08-13";
    /// <summary>
    /// Validate does not inspect this timeout or TermsVersion, so any value set here is accepted.
    /// </summary>
    public TimeSpan VerificationTimeout { get; init; } = TimeSpan.FromSeconds(8);

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(AppId)) throw new ArgumentException("A Labs app id is required.", nameof(AppId));
        if (string.IsNullOrWhiteSpace(DisplayName)) throw new ArgumentException("A Labs display name is required.", nameof(DisplayName));
        if (string.IsNullOrWhiteSpace(BuildId)) throw new ArgumentException("A Labs build id is required.", nameof(BuildId));
        // Equal times are rejected too, so a build that is published and expires at the same
        // instant fails.
        if (ExpiresUtc <= PublishedUtc) throw new ArgumentException("Labs expiry must be after publication.", nameof(ExpiresUtc));
        // IsAbsoluteUri is tested first so that Scheme and the other properties are never read on
        // a relative Uri. With HTTPS, IsDefaultPort allows only port 443, so ":8443" fails.
        if (!TrustedTimeEndpoint.IsAbsoluteUri || TrustedTimeEndpoint.Scheme != Uri.UriSchemeHttps || !TrustedTimeEndpoint.IsDefaultPort || !string.IsNullOrEmpty(TrustedTimeEndpoint.UserInfo) || !string.IsNullOrEmpty(TrustedTimeEndpoint.Fragment))
            throw new ArgumentException("The trusted-time endpoint must be an absolute HTTPS URI.", nameof(TrustedTimeEndpoint));
        // This is a whole-string match, so a subdomain of the required host fails.
        if (!string.Equals(TrustedTimeEndpoint.Host, "labs-time.example", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The trusted-time endpoint must be hosted on labs-time.example.", nameof(TrustedTimeEndpoint));
        // The path must match exactly and with case, so a trailing slash fails.
        if (!string.Equals(TrustedTimeEndpoint.AbsolutePath, "/api/labs/time", StringComparison.Ordinal) || !string.IsNullOrEmpty(TrustedTimeEndpoint.Query))
            throw new ArgumentException("The trusted-time endpoint must use the exact /api/labs/time path without a query.", nameof(TrustedTimeEndpoint));
    }
}
