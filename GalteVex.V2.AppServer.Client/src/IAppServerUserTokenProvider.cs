namespace GalteVex.V2.AppServer.Client;

/// <summary>
/// Authenticates this desktop app as a specific GalteVex user against
/// App.Server. Backed by Firebase ID tokens — the server verifies the
/// bearer token offline via the matching Firebase service account.
///
/// Lifecycle: the binding layer (<c>V2AppServerClientExtensions</c>)
/// constructs an instance only when a base URL is configured, and
/// replaces it whenever the configured base URL changes. The handle an
/// app shell holds is therefore valid for as long as
/// <see cref="IsSignedIn"/> stays true; on the server being disconnected
/// the user gets an "App.Server connected" notification, and the
/// expectation is that they restart the app to pick up the new wiring.
/// </summary>
public interface IAppServerUserTokenProvider
{
    /// <summary>
    /// Returns a non-expired Firebase ID token, refreshing it silently
    /// if the cached one is within a few minutes of expiry. Null when
    /// there is no signed-in user (the request then goes anonymously);
    /// the next sign-in event triggers a reconciliation pass.
    /// </summary>
    Task<string?> GetIdTokenAsync(CancellationToken ct = default);

    /// <summary>True if a Firebase user is currently signed in.</summary>
    bool IsSignedIn { get; }

    /// <summary>
    /// Raised when the signed-in state changes (sign-in, sign-out, or
    /// refresh-failure-induced sign-out). Subscribers (the
    /// SyncingHistoryService) use this to know when to begin
    /// a full sync or stop pushing.
    /// </summary>
    event EventHandler? Changed;
}
