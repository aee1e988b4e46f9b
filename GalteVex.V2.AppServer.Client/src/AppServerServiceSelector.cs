using GalteVex.V2.Core.Settings;

namespace GalteVex.V2.AppServer.Client;

/// <summary>
/// Mode-aware service holder: before the server is connected it serves the local
/// implementation; once <see cref="IAppServerSession.IsActive"/> it serves the remote one.
/// Disconnect returns resolution to the local implementation automatically.
/// </summary>
public sealed class AppServerServiceSelector<T> where T : class
{
    private readonly IAppServerSession _session;
    private readonly Func<T> _local;
    private readonly Func<T> _remote;

    /// <summary>
    /// Both factories run on every access to Current, so they should be cheap and return the shared
    /// instance rather than build a new one.
    /// </summary>
    public AppServerServiceSelector(IAppServerSession session, Func<T> local, Func<T> remote)
    {
        _session = session;
        _local = local;
        _remote = remote;
    }

    /// <summary>Resolved at call time; callers should not hold the returned instance.</summary>
    public T Current => _session.IsActive ? _remote() : _local();
}
