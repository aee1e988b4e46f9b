using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalriLio.Abstractions;

namespace CalriLio.Sdk;

/// <summary>
/// The full app-side host: an MCP endpoint plus AppHub registration, started in
/// the right order with the right retry semantics. This is what an app calls.
///
/// <code>
/// await using var host = await AppUseHost.StartAsync(new AppUseHostOptions
/// {
///     AppId = "my-app",
///     AppName = "My App",
///     Surface = new MySurface(),          // your IAppUseSurface
///     SharedRoot = "/var/lib/calrilio", // app and agent must see the same root
///     HubUrl = "http://localhost:7480",
/// });
/// </code>
/// </summary>
public sealed class AppUseHost : IAsyncDisposable
{
    private readonly AppUseEndpoint _endpoint;
    private readonly AppHubRegistrar _registrar;
    private readonly IAppUseObserver _observer;

    private AppUseHost(AppUseEndpoint endpoint, AppHubRegistrar registrar, IAppUseObserver observer)
    {
        _endpoint = endpoint;
        _registrar = registrar;
        _observer = observer;
    }

    /// <summary>The underlying MCP endpoint (already serving).</summary>
    public IAppUseMcpEndpoint Endpoint => _endpoint;

    /// <summary>
    /// Broadcast an unsolicited notification AppHub tab-teams can receive —
    /// e.g. <c>elementsChanged</c> with params <c>{ "widgets": ["chart"] }</c>,
    /// or <c>layoutChanged</c>/<c>sizeChanged</c>/<c>navigate</c>/<c>guidesChanged</c>.
    /// </summary>
    public void NotifySessions(string method, System.Text.Json.Nodes.JsonObject? @params = null)
        => _endpoint.NotifySessions(method, @params);

    public string InstanceId => _registrar.InstanceId;

    /// <summary>
    /// The host's observer: interaction coverage (<see cref="IAppUseObserver.Coverage"/>)
    /// plus, when <see cref="AppUseHostOptions.ObserveUserActions"/> was on, the
    /// user-action feed (<see cref="IAppUseObserver.UserActions"/>).
    /// </summary>
    public IAppUseObserver Observer => _observer;

    /// <summary>
    /// Order is endpoint, optional spec validation, then hub registration; a spec error or a
    /// registration failure stops the endpoint before the exception propagates.
    /// </summary>
    public static async Task<AppUseHost> StartAsync(AppUseHostOptions options, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        var endpoint = new AppUseEndpoint(options.Surface, options.Scope, options.Approve, options.Guides,
                                          options.GuideLocalizer, options.ConsentPrompt, options.AuditSink,
                                          options.AppId, options.TapStream, options.AuditRootDir,
                                          options.AuditHmacKey)
        { AuthorizeConnection = options.AuthorizeConnection };
        // The endpoint must be serving before registration, because the hub is handed the returned
        // connection info and may call back at once.
        var info = await endpoint.StartAsync(ct).ConfigureAwait(false);

        // Validate the spec before going live: a malformed spec means a silently
        // broken experience for every user, so surface the mistakes at startup.
        if (options.ValidateSpecAtStartup)
        {
            var spec = await options.Surface.DescribeAsync(ct).ConfigureAwait(false);
            // Surfaces that are not an IElementSource pass null keys, and the validator then has
            // no registered element keys to check against.
            IReadOnlyCollection<string>? elementKeys = (options.Surface as CalriLio.Abstractions.IElementSource)?.RegisteredKeys;
            var issues = AppSpecValidator.Validate(spec, elementKeys);
            if (issues.Count > 0)
            {
                // Issues are always reported, even warnings only; throwing depends solely on the
                // error count, so warnings never stop startup.
                var report = options.OnSpecValidationIssues ?? DefaultLog;
                report(issues);
                var errorCount = AppSpecValidator.CountErrors(issues);
                if (options.ThrowOnSpecError && errorCount > 0)
                {
                    // Stop the endpoint before throwing: it is already serving, and the caller
                    // never receives a host to dispose, so nothing else would close it.
                    await endpoint.StopAsync().ConfigureAwait(false);
                    var first = issues.First(AppSpecValidator.IsError);
                    throw new InvalidOperationException($"AppSpec failed validation with {errorCount} error(s). First: {first}");
                }
            }
        }

        var registrar = new AppHubRegistrar(new RegistrationOptions
        {
            AppId = options.AppId,
            AppName = options.AppName,
            AppVersion = options.AppVersion,
            SharedRoot = options.SharedRoot,
            HubUrl = options.HubUrl,
            HeartbeatInterval = options.HeartbeatInterval,
            AppCredential = options.AppCredential,
            HubAudience = options.HubAudience
        });
        // Registration comes only after validation passes, so an app whose spec has errors and
        // ThrowOnSpecError set is never announced to the hub.
        try
        {
            await registrar.RegisterAsync(info, ct).ConfigureAwait(false);
        }
        catch
        {
            // The caller never receives a host to dispose, so close the serving endpoint here.
            await endpoint.StopAsync().ConfigureAwait(false);
            throw;
        }

        // Coverage is served either way; with ObserveUserActions off the host exposes the null
        // observer rather than the endpoint's.
        IAppUseObserver observer = options.ObserveUserActions ? endpoint.Observer : NullAppUseObserver.Instance;
        return new AppUseHost(endpoint, registrar, observer);
    }

    private static void DefaultLog(IReadOnlyList<string> issues)
    {
        for (var i = 0; i < issues.Count; i++)
        {
            Console.Error.WriteLine($"[AppSpec] {issues[i]}");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Unregister first so the hub is told of the shutdown while this instance can still
        // answer; stopping the endpoint first would leave the hub listing a dead endpoint until
        // the signal arrives.
        await _registrar.DisposeAsync().ConfigureAwait(false); // send shutdown while hub is still up
        await _endpoint.StopAsync().ConfigureAwait(false);
    }
}
