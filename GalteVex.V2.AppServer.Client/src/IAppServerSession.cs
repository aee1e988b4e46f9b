namespace GalteVex.V2.AppServer.Client;

/// <summary>
/// Read-only view of "is the App.Server server mode currently
/// active?". Lets push layers (history sync, settings sync) skip
/// network work when the desktop app is in local-only mode, without
/// having to dig into <see cref="IAppServerConnection"/> directly.
/// </summary>
public interface IAppServerSession
{
    /// <summary>True when a base URL is configured.</summary>
    bool HasServer { get; }

    /// <summary>True when a user is currently signed in.</summary>
    bool IsSignedIn { get; }

    /// <summary>
    /// HasServer and, when a licence service is wired, a paid tier.
    /// Sync callers check this together with IsSignedIn.
    /// </summary>
    bool IsActive { get; }

    /// <summary>
    /// Raised on any of: base URL change, sign-in, sign-out.
    /// Subscribers run a fresh sync pass when this fires.
    /// </summary>
    event EventHandler? Changed;
}
