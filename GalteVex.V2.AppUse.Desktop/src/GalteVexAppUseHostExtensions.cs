using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using CalriLio.Abstractions;
using CalriLio.Sdk;
using CalriLio.Sdk.Identity;
using CalriLio.Sdk.Tap;

namespace GalteVex.V2.AppUse.Desktop;

/// <summary>Options for starting the embedded AppUse MCP host in an app.</summary>
public sealed class GalteVexAppUseOptions
{
    public string AppId { get; set; } = "";
    public string AppName { get; set; } = "";
    public string AppVersion { get; set; } = "0.1.0";

    /// <summary>Factory for the app's UI surface. Required.</summary>
    public Func<IServiceProvider, IAppUseSurface> SurfaceFactory { get; set; } =
        _ => throw new InvalidOperationException("SurfaceFactory not set");

    public string? HubUrl { get; set; }
    public bool AutoEnableAutomationScope { get; set; }
    public bool ObserveUserActions { get; set; }

    /// <summary>
    /// Optional logged-in app identity. When set, the host passes it on as the app's credential.
    /// The credential is created from the app's service provider.
    /// </summary>
    public Func<IServiceProvider, IAppIdentityCredential>? CredentialFactory { get; set; }

    /// <summary>Audience for the app identity. Only used when CredentialFactory is set.</summary>
    public string? HubAudience { get; set; }
}

public static class GalteVexAppUseHostExtensions
{
    public static IServiceCollection AddGalteVexAppUseHost(
        this IServiceCollection services, Action<GalteVexAppUseOptions> configure)
    {
        // The options object is built once at registration time and shared as a singleton, so
        // changes made after this call are not seen by the host.
        var o = new GalteVexAppUseOptions();
        configure(o);
        // AppId names the descriptor file and tags every log line, so it is checked before
        // anything is registered.
        if (string.IsNullOrWhiteSpace(o.AppId))
            throw new InvalidOperationException("GalteVexAppUseOptions.AppId must be set.");
        services.AddSingleton(o);
        // The registry and tracker are process-wide shared instances. The tracker is registered
        // both as its concrete type and as its interface, and both resolve to the same object.
        services.AddSingleton(ElementRegistry.Shared);
        services.AddSingleton(AppUseDialogTracker.Shared);                 // concrete (host wiring)
        services.AddSingleton<IAppUseDialogTracker>(AppUseDialogTracker.Shared);
        services.AddSingleton<IAppUseEventChannel, AppUseEventChannel>();  // typed event channel
        services.AddSingleton<AppUseAutomationScope>();
        services.AddSingleton<IAppUseHostRunner, AppUseHostRunner>();
        // Capability invocation table — its changes are forwarded as notifications to embedded MCP sessions.
        services.TryAddSingleton<CapabilityInvocationTable>();
        return services;
    }

    /// <summary>Tiny breadcrumb so the in-process endpoint is verifiable.</summary>
    public static void TraceAppUse(string appId, string message)
    {
        // Logging is best-effort: any I/O failure is swallowed so diagnostics can never break the
        // caller.
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalteVex", "v2", "logs");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "appuse.log"),
                $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} [{appId}] {message}{Environment.NewLine}");
        }
        catch { /* best-effort diagnostics */ }
    }

    private sealed class AppUseHostRunner : IAppUseHostRunner, IAsyncDisposable
    {
        private readonly IServiceProvider _sp;
        private readonly GalteVexAppUseOptions _options;
        private AppUseHost? _host;

        public AppUseHostRunner(IServiceProvider sp, GalteVexAppUseOptions options)
        {
            _sp = sp; _options = options;
        }

        public AppUseHost? Current => _host;

        public async Task<AppUseHost> StartAsync(CancellationToken ct = default)
        {
            // A second call returns the host already started instead of starting another one over
            // the same surface and scope.
            if (_host is not null) return _host;

            var scope = _sp.GetRequiredService<AppUseAutomationScope>();
            if (_options.AutoEnableAutomationScope)
                scope.Enable();

            // Migrate the app's own local MCP endpoint settings before the host starts.
            await AppUseLocalEndpointSettings.MigrateAsync(TryGetSettings(), ct).ConfigureAwait(false);

            var surface = _options.SurfaceFactory(_sp);
            // A null credential leaves the app anonymous, and in that case the audience is also
            // passed as null below.
            var credential = _options.CredentialFactory?.Invoke(_sp); // logged-in app identity (null = anonymous)

            // The Hub link depends only on HubUrl (or the CALRILIO_HUB environment variable),
            // so a Hub can be configured without logging the app in.
            var host = await AppUseHost.StartAsync(new AppUseHostOptions
            {
                AppId = _options.AppId, AppName = _options.AppName, AppVersion = _options.AppVersion,
                Surface = surface, Scope = scope, TapStream = new BoundedChannelTapStream(1024),
                ObserveUserActions = _options.ObserveUserActions,
                HubUrl = _options.HubUrl ?? Environment.GetEnvironmentVariable("CALRILIO_HUB"),
                AppCredential = credential,
                HubAudience = credential is null ? null : _options.HubAudience,
                AuthorizeConnection = AuthorizeConnection,
            }, default);

            // The order below matters: the descriptor, manifest and notification wiring all need
            // the started host, and the runner is exposed to user-action tracking only once a host
            // exists.
            _host = host;
            AppUseUserActions.Host = this;
            MaybePublishEndpointDescriptor(_host, _options.AppId);
            TryPublishCapabilityManifest();
            WireEventNotifications(_host);
            return _host;
        }

        // Raise MCP notifications (notifications/app.event, notifications/app.capability.chunk,
        // notifications/app.capability.done) to embedded sessions whenever the typed event channel
        // or invocation table changes.
        private void WireEventNotifications(AppUseHost host)
        {
            // Camel-case naming with nulls omitted sets the JSON shape that sessions receive in
            // every notification raised below.
            var wire = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            };

            // Handler failures are caught inside each handler, so one bad event cannot break the
            // event source or block later notifications.
            try
            {
                // Typed app event channel: notifications/app.event wraps the envelope.
                if (_sp.GetService<IAppUseEventChannel>() is AppUseEventChannel channel)
                {
                    channel.Emitted += evt =>
                    {
                        try
                        {
                            // Payloads that do not serialise to a JSON object are dropped instead
                            // of being sent in a different shape.
                            var node = JsonSerializer.SerializeToNode(evt, wire) as System.Text.Json.Nodes.JsonObject;
                            if (node is not null)
                                host.NotifySessions("notifications/app.event", new System.Text.Json.Nodes.JsonObject
                                {
                                    ["event"] = node,
                                });
                        }
                        catch { /* notifications are optional best-effort */ }
                    };
                }

                // Capability invocation chunks & completion:
                // notifications/app.capability.chunk carries {invocationId, seq, chunk};
                // notifications/app.capability.done carries {invocationId}.
                if (_sp.GetService<CapabilityInvocationTable>() is { } table)
                {
                    // Each chunk is forwarded with its invocation id and sequence number, so a
                    // session can put chunks in order and tell invocations apart.
                    table.ChunkAppended += (invocationId, seq, chunk) =>
                    {
                        try
                        {
                            var node = JsonSerializer.SerializeToNode(chunk, wire) as System.Text.Json.Nodes.JsonObject;
                            if (node is not null)
                                host.NotifySessions("notifications/app.capability.chunk", new System.Text.Json.Nodes.JsonObject
                                {
                                    ["invocationId"] = invocationId,
                                    ["seq"] = seq,
                                    ["chunk"] = node,
                                });
                        }
                        catch { /* notification-only observability path */ }
                    };

                    // Completion carries only the invocation id; it tells sessions that no more
                    // chunks follow for that invocation.
                    table.InvocationCompleted += invocationId =>
                    {
                        try
                        {
                            host.NotifySessions("notifications/app.capability.done", new System.Text.Json.Nodes.JsonObject
                            {
                                ["invocationId"] = invocationId,
                            });
                        }
                        catch { /* notification-only observability path */ }
                    };
                }
            }
            catch (Exception ex)
            {
                // Notifications are additive; failing to wire them must never break the host.
                TraceAppUse(_options.AppId, "event-notification bridge not wired (non-fatal): " + ex.Message);
            }
        }

        /// <summary>
        /// Publishes the app's capability manifest (metadata only).
        /// Non-fatal: a publish failure never breaks the host run.
        /// </summary>
        private void TryPublishCapabilityManifest()
        {
            try
            {
                GalteVex.V2.Capabilities.CapabilitiesServiceCollectionExtensions.PublishCapabilityManifest(
                    _sp, _options.AppId, _options.AppName, _options.AppVersion);
                TraceAppUse(_options.AppId, "capability manifest refreshed (metadata only).");
            }
            catch (Exception ex)
            {
                TraceAppUse(_options.AppId, "capability manifest publish failed (non-fatal): " + ex.Message);
            }
        }

        /// <summary>
        /// Publishes the endpoint descriptor only on supported platforms and when a local-control
        /// mode is enabled in the settings; otherwise deletes any existing descriptor.
        /// </summary>
        private void MaybePublishEndpointDescriptor(AppUseHost host, string appId)
        {
            var publish = false;
            // Publishing needs both a supported platform and at least one local-control mode
            // enabled; anything else deletes an existing descriptor, so a stale file never
            // advertises an endpoint that is no longer wanted.
            if (!publish && IsLocalEndpointPlatformAllowed() && AppUseLocalEndpointSettings.AnyLocalControlEnabled(TryGetSettings()))
                publish = true;

            TraceAppUse(appId, $"publish decision={publish}; endpoint.Current={(host.Endpoint.Current is null ? "NULL" : "set")}");

            if (publish)
                TryPublishEndpointDescriptor(host, appId);
            else
                TryDeleteEndpointDescriptor(appId);
        }

        /// <summary>
        /// This must produce the same path that TryPublishEndpointDescriptor writes, or deleting
        /// the descriptor would miss the file.
        /// </summary>
        private static string EndpointDescriptorPath(string appId) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalteVex", "v2", "appuse", appId + ".endpoint.json");

        private static void TryDeleteEndpointDescriptor(string appId)
        {
            try
            {
                var path = EndpointDescriptorPath(appId);
                if (File.Exists(path)) File.Delete(path);
            }
            catch { /* descriptor may never have existed */ }
        }

        /// <summary>
        /// The local endpoint is advertised only on Windows and Linux; on other platforms the
        /// descriptor is always deleted.
        /// </summary>
        private static bool IsLocalEndpointPlatformAllowed() => OperatingSystem.IsWindows() || OperatingSystem.IsLinux();

        /// <summary>Loopback caller gate. allowOtherApps authorizes every loopback caller; otherwise allowGalteVex authorizes only GalteVex callers. Both off = refuse everything.</summary>
        private bool AuthorizeConnection(CalriLio.Mcp.SseConnectionInfo connection)
        {
            var settings = TryGetSettings();
            // A missing settings store yields null here, and the null-coalescing keeps the
            // GalteVex-only switch on by default rather than refusing everyone.
            var allowGalteVex = settings?.Get<bool>("appuse.localControl.allowGalteVex", true) ?? true;
            // The other-apps switch is checked first, so when it is on every loopback caller is
            // admitted even if the GalteVex-only switch is off. With no settings store both
            // switches fall back to their defaults, which admits only callers identified as
            // GalteVex.
            if (settings?.Get<bool>("appuse.localControl.allowOtherApps", false) == true) return true;
            if (!allowGalteVex) return false;
            var caller = LocalCallerIdentity.Identify(connection.RemoteEndPoint, connection.LocalPort);
            var allowed = caller.Kind == LocalCallerKind.GalteVex;
            // Only refusals are traced, so the log records who was turned away without growing on
            // every accepted connection.
            if (!allowed) TraceAppUse(_options.AppId, $"connection REFUSED: {caller.Description} [{caller.Kind}]");
            return allowed;
        }

        private GalteVex.V2.Core.Settings.IAppSettingsStore? TryGetSettings()
        {
            // A failure while resolving the store is treated as having no settings, and callers
            // then use their defaults.
            try { return _sp.GetService<GalteVex.V2.Core.Settings.IAppSettingsStore>(); }
            catch { return null; }
        }

        private static void TryPublishEndpointDescriptor(AppUseHost host, string appId)
        {
            try
            {
                var info = host.Endpoint.Current;
                // The loopback endpoint may not have started, and then there is no URL or token to
                // publish, so nothing is written.
                if (info is null)
                {
                    TraceAppUse(appId, "NOT published: host.Endpoint.Current is null (loopback endpoint did not start).");
                    return;
                }
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GalteVex", "v2", "appuse");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, appId + ".endpoint.json");
                // The descriptor carries the bearer token so local consumers can authenticate.
                var json = System.Text.Json.JsonSerializer.Serialize(new
                {
                    appId,
                    url = info.Url,
                    messagesUrl = info.MessagesUrl,
                    token = info.Token,
                    pid = Environment.ProcessId,
                    publishedAt = DateTimeOffset.UtcNow,
                });
                // Each start overwrites the whole file, so it always reflects the current process
                // id and token.
                File.WriteAllText(path, json);
                Console.WriteLine($"[AppUse] {appId} loopback MCP endpoint: {info.Url}  (descriptor: {path})");
                TraceAppUse(appId, "published: " + info.Url + " -> " + path);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[AppUse] could not publish endpoint descriptor: {ex.Message}");
                TraceAppUse(appId, "publish EXCEPTION: " + ex);
            }
        }

        /// <summary>
        /// Clearing the field after disposal lets a later StartAsync start a new host instead of
        /// returning the disposed one.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_host is not null)
            {
                await _host.DisposeAsync().ConfigureAwait(false);
                _host = null;
            }
        }
    }
}
