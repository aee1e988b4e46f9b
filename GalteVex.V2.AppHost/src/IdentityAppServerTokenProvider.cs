using GalteVex.V2.AppServer.Client;
using GalteVex.V2.Identity;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.AppHost;

/// <summary>
/// Adapter from the shared-kernel <see cref="IIdentityService"/> to the App Server
/// client's <see cref="IAppServerUserTokenProvider"/> contract — platform ownership
/// per <c>GalteVex.V2.AppServer.Client/HANDOFF.md</c> §2.2: the client package never
/// references Identity (keeps modeling); the host (gmd) wires the adapter.
///
/// While signed out, only the first request asks the identity service for a fresh
/// token; later signed-out requests go out anonymously. Identity changes publish
/// <see cref="Changed"/> so the registry rebinds the App Server agent without a
/// restart. A failed refresh degrades to an anonymous request with
/// <see langword="null"/>; it never throws into chat.
/// </summary>
public sealed class IdentityAppServerTokenProvider : IAppServerUserTokenProvider, IDisposable
{
    private readonly IIdentityService _identity;
    private readonly ILogger<IdentityAppServerTokenProvider>? _log;
    /// <summary>
    /// Acts as a 0/1 flag, flipped atomically so that concurrent signed-out callers get exactly one
    /// resume attempt between them.
    /// </summary>
    private int _resumeAttempted;

    public IdentityAppServerTokenProvider(IIdentityService identity,
        ILogger<IdentityAppServerTokenProvider>? log = null)
    {
        _identity = identity;
        _log = log;
        // Subscribing keeps this instance reachable from the identity service until Dispose
        // unsubscribes.
        _identity.UserChanged += OnUserChanged;
    }

    public bool IsSignedIn => _identity.IsSignedIn;

    public event EventHandler? Changed;

    /// <summary>
    /// Returns null for anonymous. Cancellation is the only exception that propagates to the
    /// caller.
    /// </summary>
    public async Task<string?> GetIdTokenAsync(CancellationToken ct = default)
    {
        // One attempt while signed out; afterwards signed-out requests go anonymous.
        if (!_identity.IsSignedIn && Interlocked.Exchange(ref _resumeAttempted, 1) != 0)
            return null;

        // Reached whenever the user is signed in, or on the first signed-out call, which may
        // restore a session silently.
        try { return await _identity.EnsureFreshIdTokenAsync(ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Silent refresh failed (e.g. server-side session revocation) — send
            // anonymously so chat works; the failure surfaces at 401.
            _log?.LogDebug(ex, "Silent token refresh failed; sending request anonymously");
            return null;
        }
    }

    /// <summary>
    /// Re-raised with this instance as the sender, so listeners see the provider and not the
    /// identity service.
    /// </summary>
    private void OnUserChanged(object? sender, EventArgs e) => Changed?.Invoke(this, EventArgs.Empty);

    public void Dispose() => _identity.UserChanged -= OnUserChanged;
}
