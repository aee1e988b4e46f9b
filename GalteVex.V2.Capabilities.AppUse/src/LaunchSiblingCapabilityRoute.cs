using System.Runtime.CompilerServices;

namespace GalteVex.V2.Capabilities.AppUse;

/// <summary>
/// Routes a capability to an installed sibling app that declares it but is not running: the match
/// starts the app, waits for its endpoint and then calls it. Starting another program needs the
/// user's confirmation, so the match says so.
/// </summary>
public sealed class LaunchSiblingCapabilityRoute : ICapabilityRoute
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);
    private readonly ICapabilityCatalog _catalog;
    private readonly CapabilityEndpointReader _reader;
    private readonly ISiblingCapabilityInvoker _invoker;
    private readonly ISiblingAppLauncher _launcher;

    public LaunchSiblingCapabilityRoute(ICapabilityCatalog catalog, CapabilityEndpointReader reader,
        ISiblingCapabilityInvoker invoker, ISiblingAppLauncher launcher)
    {
        _catalog = catalog;
        _reader = reader;
        _invoker = invoker;
        _launcher = launcher;
    }

    public int Order => 200;

    public Task<CapabilityRouteMatch> TryResolveAsync(string capabilityId, CancellationToken ct = default)
    {
        // This app itself and apps that are already running are not started again.
        var app = _catalog.ProvidersOf(capabilityId).FirstOrDefault(m =>
            !string.IsNullOrEmpty(m.Executable) && m.Executable != Environment.ProcessPath && _reader.FindLive(m.AppId) is null);
        return Task.FromResult(app is null
            ? null!
            : new CapabilityRouteMatch("launch", app.AppId, app.AppName, true,
                (request, token) => LaunchAndInvokeAsync(app, request, token)));
    }

    private async IAsyncEnumerable<CapabilityChunk> LaunchAndInvokeAsync(CapabilityManifest app, CapabilityRequest request,
        [EnumeratorCancellation] CancellationToken ct)
    {
        if (!_launcher.TryLaunch(app.Executable!))
        {
            yield return CapabilityChunk.Error("sibling_launch_failed", $"{app.AppName} could not be started.");
            yield break;
        }
        var deadline = DateTime.UtcNow + StartTimeout;
        CapabilityEndpointDescriptor? endpoint;
        while ((endpoint = _reader.FindLive(app.AppId)) is null && DateTime.UtcNow < deadline)
            await Task.Delay(500, ct).ConfigureAwait(false);
        if (endpoint is null)
        {
            yield return CapabilityChunk.Error("sibling_not_ready", $"{app.AppName} started but published no App-Use endpoint.");
            yield break;
        }
        await foreach (var chunk in _invoker.InvokeAsync(endpoint, request, ct).ConfigureAwait(false))
            yield return chunk;
    }
}
