using CalriLio.Abstractions;
using CalriLio.Mcp;
using CalriLio.Sdk.Identity;

namespace CalriLio.Sdk
{
    /// <summary>
    /// Per-call scope context: the capability scope of the current call flows
    /// through the async call chain. <see cref="Set"/> returns a handle that
    /// restores the previous scope when disposed.
    /// </summary>
    public static class AppUseCallContext
    {
        private static readonly AsyncLocal<AppUseTokenScope?> CurrentScope = new();

        /// <summary>
        /// The setter writes the flowing value directly with no restore handle; prefer Set for
        /// scoped use.
        /// </summary>
        public static AppUseTokenScope? Scope { get => CurrentScope.Value; set => CurrentScope.Value = value; }

        public static IDisposable Set(AppUseTokenScope scope)
        {
            // The previous value is captured so nested Set calls unwind in order when their
            // handles are disposed.
            var previous = CurrentScope.Value;
            CurrentScope.Value = scope;
            return new Restorer(previous);
        }

        private sealed class Restorer(AppUseTokenScope? previous) : IDisposable
        {
            private bool _disposed;
            public void Dispose()
            {
                // Repeated Dispose is ignored, so a second call cannot overwrite a scope set after
                // the first.
                if (_disposed) return;
                _disposed = true;
                CurrentScope.Value = previous;
            }
        }
    }

    /// <summary>
    /// The whole out-of-process adapter in one object: routes a surface to an MCP server and serves
    /// it over loopback SSE behind a per-host-session bearer token. Further capability tokens are
    /// issued, revoked and listed through the router's hooks. Pass a surface (the router is wired
    /// here), or a prebuilt <see cref="IMcpServer"/> for tests.
    /// </summary>
    public sealed class AppUseEndpoint : IAppUseMcpEndpoint
    {
        private readonly CalriLio.Mcp.IMcpServer _server;
        private readonly IAppUseObserver _observer;
        private SseMcpServer? _sse;
        private CancellationTokenSource? _cts;
        private AppUseMcpEndpointInfo? _current;
        private string? _hostToken;
        private readonly object _gate = new();
        /// <summary>
        /// Ordinal comparison: bearer tokens match exactly, with no case or culture folding.
        /// </summary>
        private readonly Dictionary<string, AppUseTokenInfo> _tokens = new(StringComparer.Ordinal);

        public AppUseEndpoint(
            IAppUseSurface surface,
            IAppUseAutomationScope? scope = null,
            Func<string, ToolRiskLevel, CancellationToken, Task<bool>>? approve = null,
            IGuideCatalog? guides = null,
            IGuideLocalizer? guideLocalizer = null,
            IAppUseConsentPrompt? consentPrompt = null,
            IAppUseAuditSink? auditSink = null,
            string? instanceLabel = null,
            IAppUseTapStream? tapStream = null,
            string? auditRootDir = null,
            byte[]? auditHmacKey = null)
        {
            var router = new AppUseToolRouter(surface, scope, approve, guides, guideLocalizer, consentPrompt, auditSink, instanceLabel, tapStream, auditRootDir, auditHmacKey);
            // The router calls back into this endpoint, so tokens minted through tools share one
            // table with the host token.
            router.IssueTokenFunc = IssueToken;
            router.RevokeTokenFunc = RevokeToken;
            router.ListTokensFunc = ListTokens;
            _observer = router;
            _server = router.ToServer();
        }

        public AppUseEndpoint(CalriLio.Mcp.IMcpServer server)
        {
            _server = server ?? throw new ArgumentNullException(nameof(server));
            _observer = NullAppUseObserver.Instance;
        }

        /// <summary>Host-facing observer of the routed surface.</summary>
        public IAppUseObserver Observer => _observer;

        /// <summary>True while the endpoint is serving.</summary>
        public bool Running => _current is not null;

        /// <summary>The current endpoint info; null when not running.</summary>
        public AppUseMcpEndpointInfo? Current => _current;

        public event EventHandler? Changed;

        /// <summary>Push a JSON-RPC notification to every live MCP session. No-op when the endpoint isn't running.</summary>
        public void NotifySessions(string method, System.Text.Json.Nodes.JsonObject? @params = null)
            => _sse?.NotifySessions(method, @params);

        /// <summary>
        /// Optional admission hook for the loopback MCP listener, set BEFORE
        /// <see cref="StartAsync"/>. A peer returning false is dropped.
        /// Null admits everything.
        /// </summary>
        public Func<SseConnectionInfo, bool>? AuthorizeConnection { get; set; }

        /// <summary>Start serving (idempotent); mints the per-host-session capability token. The listener binds a free loopback port and resolves each bearer to its scope.</summary>
        public Task<AppUseMcpEndpointInfo> StartAsync(CancellationToken ct = default)
        {
            // The lock makes a concurrent second StartAsync return the same endpoint instead of
            // binding a second listener.
            lock (_gate)
            {
                if (_current is not null) return Task.FromResult(_current);
                var hostToken = NewToken();
                // The host token is admin and is revoked by StopAsync, so each start mints a
                // fresh one.
                _tokens[hostToken] = new AppUseTokenInfo(hostToken, AppUseTokenScope.Admin, "host-admin", DateTimeOffset.UtcNow);
                _hostToken = hostToken;
                var sse = new SseMcpServer(_server, new SseMcpServerOptions
                {
                    Host = "127.0.0.1",
                    Port = 0, // free port
                    ResolveBearer = bearer =>
                    {
                        // Lookup happens per request under the same lock, so revoking a token
                        // takes effect on the next request; unknown bearers resolve to null.
                        lock (_gate) { return _tokens.TryGetValue(bearer, out var t) ? t.Scope : null; }
                    },
                    AuthorizeConnection = AuthorizeConnection,
                });
                sse.Start();
                _cts = new CancellationTokenSource();
                // Not awaited: the server runs in the background until the token source is
                // cancelled in StopAsync.
                sse.RunAsync(_cts.Token);
                _sse = sse;
                _current = new AppUseMcpEndpointInfo(sse.SseUrl.ToString(), sse.MessagesUrl.ToString(), hostToken);
            }
            // Raised outside the lock so a handler that calls back into the endpoint cannot
            // deadlock.
            Changed?.Invoke(this, EventArgs.Empty);
            return Task.FromResult(_current);
        }

        /// <summary>Mint a capability token for <paramref name="scope"/>.</summary>
        public string IssueToken(AppUseTokenScope scope, string? label = null)
        {
            var token = NewToken();
            lock (_gate) { _tokens[token] = new AppUseTokenInfo(token, scope, label, DateTimeOffset.UtcNow); }
            return token;
        }

        public bool RevokeToken(string bearer)
        {
            if (string.IsNullOrEmpty(bearer)) return false;
            lock (_gate) { return _tokens.Remove(bearer); }
        }

        public IReadOnlyList<AppUseTokenInfo> ListTokens()
        {
            lock (_gate) { return _tokens.Values.ToList(); }
        }

        public Task StopAsync()
        {
            lock (_gate)
            {
                if (_current is null) return Task.CompletedTask;
                // Each teardown step is guarded on its own so one failure cannot leave the
                // endpoint half-stopped and still marked running.
                try { _cts?.Cancel(); } catch { }
                try { _sse?.Dispose(); } catch { }
                try { _cts?.Dispose(); } catch { }
                if (_hostToken is not null) _tokens.Remove(_hostToken);
                _hostToken = null;
                _sse = null;
                _cts = null;
                _current = null;
            }
            Changed?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        private static string NewToken()
        {
            // 24 random bytes give a 48-character lowercase hex token.
            Span<byte> bytes = stackalloc byte[24];
            System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
            return Convert.ToHexStringLower(bytes);
        }
    }

    /// <summary>
    /// Options for hosting an app's surface behind an endpoint and publishing it
    /// to the shared registry.
    /// </summary>
    public sealed class AppUseHostOptions
    {
        public required string AppId { get; init; }
        public required string AppName { get; init; }
        public string AppVersion { get; init; } = "";
        public required IAppUseSurface Surface { get; init; }
        public IAppUseAutomationScope? Scope { get; init; }
        /// <summary>Blocking host consent hook. Null = no gate.</summary>
        public Func<string, ToolRiskLevel, CancellationToken, Task<bool>>? Approve { get; init; }
        /// <summary>Admission gate for the loopback MCP listener (see <see cref="AppUseEndpoint.AuthorizeConnection"/>). Null admits everything.</summary>
        public Func<SseConnectionInfo, bool>? AuthorizeConnection { get; init; }
        /// <summary>Pluggable user-consent surface; null = none.</summary>
        public IAppUseConsentPrompt? ConsentPrompt { get; init; }
        /// <summary>Pluggable action ledger; null = default.</summary>
        public IAppUseAuditSink? AuditSink { get; init; }
        /// <summary>Pluggable live tap stream; null = none.</summary>
        public IAppUseTapStream? TapStream { get; init; }
        /// <summary>Start observing user actions at host start.</summary>
        public bool ObserveUserActions { get; init; }
        /// <summary>Override the action-audit directory.</summary>
        public string? AuditRootDir { get; init; }
        /// <summary>File-integrity key for the action audit; null = default.</summary>
        public byte[]? AuditHmacKey { get; init; }

        /// <summary>Resolve + validate the app's spec while the host is starting.</summary>
        public bool ValidateSpecAtStartup { get; init; } = true;
        /// <summary>Treat spec validation errors as fatal.</summary>
        public bool ThrowOnSpecError { get; init; } = true;
        /// <summary>Notified with the spec validation findings; null = ignore.</summary>
        public Action<IReadOnlyList<string>>? OnSpecValidationIssues { get; init; }

        /// <summary>
        /// The shared AI-AppUse root. Null = resolved from the environment
        /// (<see cref="AppUsePaths.FromEnvironment"/>).
        /// </summary>
        public AppUsePaths? SharedRoot { get; init; }
        /// <summary>Publish this host's live surface in the shared Hub registry and heartbeat it.</summary>
        public string? HubUrl { get; init; }

        /// <summary>
        /// The app's own identity credential, used to attach a fresh access
        /// token to every register POST. Null keeps registration anonymous.
        /// Requires <see cref="HubAudience"/>.
        /// </summary>
        public Identity.IAppIdentityCredential? AppCredential { get; init; }

        /// <summary>Hub resource URI the app token is acquired for. Required whenever <see cref="AppCredential"/> is set.</summary>
        public string? HubAudience { get; init; }

        /// <summary>App-contributed agent guides. Null = the router's default catalog.</summary>
        public IGuideCatalog? Guides { get; init; }

        /// <summary>Localizer for guide resolution. Null = the plain <see cref="Guides"/> path.</summary>
        public IGuideLocalizer? GuideLocalizer { get; init; }

        /// <summary>Heartbeat cadence for the shared registry; <see cref="TimeSpan.Zero"/> disables the heartbeat (register once).</summary>
        public TimeSpan HeartbeatInterval { get; init; } = TimeSpan.FromSeconds(30);
    }
}
