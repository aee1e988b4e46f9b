using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace GalteVex.V2.AppServer.Client;

/// <summary>Classifies a wire/transport exception into the closed <see cref="AppServerErrorKind"/>
/// set with a plain-language message (Client_Integration_v2.1.0 §B.2) — never leaked URLs or raw
/// codes to the end user. Callers surface the neutral status "Server unavailable — using local
/// only"; nothing here throws out of a feature's Execute.</summary>
public static class AppServerErrorMapper
{
    /// <summary>
    /// Never throws; any unrecognised exception falls through to the generic server error.
    /// </summary>
    public static AppServerErrorInfo Map(Exception exception)
    {
        if (exception is AppServerException ase) return MapAppServer(ase);
        // TaskCanceledException is counted as unreachable, so a cancellation by the caller is also
        // reported as an unreachable server.
        if (exception is HttpRequestException or TimeoutException or TaskCanceledException or SocketException)
            return Unreachable();
        return ServerError();
    }

    /// <summary>
    /// Codes are compared case-insensitively; a null or unknown code falls back to the HTTP status.
    /// </summary>
    private static AppServerErrorInfo MapAppServer(AppServerException ex) => (ex.Code?.ToLowerInvariant()) switch
    {
        "invalid_api_key" => AuthInvalid(),
        "org_member_required" => new AppServerErrorInfo(
            AppServerErrorKind.OrgMembershipRequired, "AppServer.Error.OrgMembershipRequired",
            // Neutral English fallback — the console UI localizes via the key.
            "Sign in with your organization account to use this server."),
        "license_required" or "license_required_language" or "license_required_model" => LicenseRequired(),
        "rate_limit_exceeded" => RateLimited(ex.RetryAfter),
        "content_blocked" => new AppServerErrorInfo(
            AppServerErrorKind.ContentBlocked, "AppServer.Error.ContentBlocked",
            "The request was blocked by the server's content policy."),
        _ => ex.StatusCode switch
        {
            401 or 403 => AuthInvalid(),
            402 => LicenseRequired(),
            429 => RateLimited(ex.RetryAfter),
            _ => ServerError(),
        },
    };

    private static AppServerErrorInfo AuthInvalid() => new(
        AppServerErrorKind.AuthInvalid, "AppServer.Error.AuthInvalid",
        "The server rejected this app's credentials. Check the API key in Settings, or sign in again.");

    private static AppServerErrorInfo LicenseRequired() => new(
        AppServerErrorKind.LicenseRequired, "AppServer.Error.LicenseRequired",
        "This feature requires an active subscription.");

    // §C.2/§C.9: "server is busy — try again in ~{n}s" when a Retry-After hint is known.
    private static AppServerErrorInfo RateLimited(TimeSpan? retryAfter)
    {
        if (retryAfter is { } delay)
        {
            // Rounds up and floors at 1, e.g. 0.2 s gives "about 1 seconds" and 4.1 s gives 5.
            int seconds = Math.Max(1, (int)Math.Ceiling(delay.TotalSeconds));
            return new AppServerErrorInfo(
                AppServerErrorKind.RateLimited, "AppServer.Error.RateLimited",
                $"The server is busy — try again in about {seconds} seconds.", delay);
        }
        // Without a hint a different resource key is used, so localisers need both keys.
        return new AppServerErrorInfo(
            AppServerErrorKind.RateLimited, "AppServer.Error.RateLimitedSoon",
            "The server is busy — try again in a moment.");
    }

    private static AppServerErrorInfo ServerError() => new(
        AppServerErrorKind.ServerError, "AppServer.Error.ServerError",
        "The server reported an error. Try again later.");

    private static AppServerErrorInfo Unreachable() => new(
        AppServerErrorKind.Unreachable, "AppServer.Error.Unreachable",
        "The server can't be reached. Check the server URL and your network connection.");
}
