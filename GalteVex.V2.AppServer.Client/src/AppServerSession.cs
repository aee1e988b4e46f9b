using System;
using GalteVex.V2.Core.Licensing;

namespace GalteVex.V2.AppServer.Client;

/// <summary>Def0 reference <see cref="IAppServerSession"/> (ConnectionInit v2.0.3 §2.5):
/// <c>HasServer</c> reads the connection, <c>IsSignedIn</c> the optional member-auth client,
/// and <c>IsActive</c> is the one test a server-backed capability checks before returning
/// results (Lock D) — with no server configured the answer is false → the capability stays
/// local-only (Governing Vision I3). Re-raises the stores' changes as its own
/// <see cref="Changed"/> so gates re-evaluate without wiring every owner.</summary>
public sealed class AppServerSession : IAppServerSession, IDisposable
{
    private readonly IAppServerConnection _connection;
    private readonly IAppServerUserTokenProvider? _user;
    // Recurring Commercial Data Delta v3.0.0 §2.6 — optional so an unconfigured install / test stub
    // keeps working exactly as before; when non-null, IsActive additionally requires a paid
    // license tier.
    private readonly ILicenseService? _license;

    public AppServerSession(IAppServerConnection connection, IAppServerUserTokenProvider? user = null,
        ILicenseService? license = null)
    {
        _connection = connection;
        _user = user;
        _license = license;
        // Subscribes to every source so one Changed covers URL, sign-in and licence changes;
        // Dispose must undo each one.
        _connection.Changed += OnStateChanged;
        if (_user is not null) _user.Changed += OnStateChanged;
        if (_license is not null) _license.Changed += OnStateChanged;
    }

    /// <summary>A base URL is configured (Governing Vision I1).</summary>
    public bool HasServer => !string.IsNullOrWhiteSpace(_connection.BaseUrl);

    /// <summary>A member is signed into the configured server, as reported by the optional
    /// user token provider; false when none is registered.</summary>
    public bool IsSignedIn => _user?.IsSignedIn == true;

    /// <summary>The post-bootstrap <c>IsAvailable</c> rollup: a server is configured AND the
    /// single local license proves a paid tier (Recurring Commercial Data Delta v3.0.0 §2.6 —
    /// the server enforces real commercial limits independently; this gate only unlocks the
    /// server-backed Client features). Without license actuation wired (<c>_license == null</c>)
    /// this falls back to the pre-delta true → source-only-AVAILABLE result.</summary>
    public bool IsActive => HasServer && (_license?.Tier.IsPaid() ?? true);

    public event EventHandler? Changed;

    /// <summary>
    /// Always passes this session as sender, hiding which source changed.
    /// </summary>
    private void OnStateChanged(object? sender, EventArgs e) => Changed?.Invoke(this, EventArgs.Empty);

    public void Dispose()
    {
        _connection.Changed -= OnStateChanged;
        if (_user is not null) _user.Changed -= OnStateChanged;
        if (_license is not null) _license.Changed -= OnStateChanged;
    }
}
