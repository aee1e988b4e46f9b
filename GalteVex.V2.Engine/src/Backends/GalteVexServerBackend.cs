/*
 * Finds one AI Server and talks to it over the Ollama-style wire inherited from OllamaWireBackend.
 * The server is the connection registry's active entry or, failing that, a local server advertised
 * in worker.json. StartAsync stores the resolved connection in _connection, fetches /api/policy,
 * checks any pinned fingerprint and sets IsAvailable, Policy and the engine status. Every later
 * request reads _connection for its address and bearer key. Probe results are reused for a fixed
 * window, and a change in the registry clears that window so the next StartAsync probes again.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Server;
using GalteVex.V2.Core.Storage;
using GalteVex.V2.Engine.Discovery;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Engine.Backends;

/// <summary>
/// The AI Server this app is connected to: the active saved connection, else a server on this
/// machine that announces itself in <c>worker.json</c> under the device-local data folder. The
/// server names models by their full key and states its policy at <c>/api/policy</c>; a pinned
/// fingerprint that no longer matches makes the server unavailable until the user trusts it again.
/// </summary>
public sealed class GalteVexServerBackend : OllamaWireBackend, IServerDiscoveryBackend
{
    /// <summary>
    /// Length of the window in which StartAsync returns at once, leaving the previous IsAvailable,
    /// Policy and status in place.
    /// </summary>
    private static readonly TimeSpan ProbeFor = TimeSpan.FromSeconds(15);

    private readonly ISharedStorage _storage;
    private readonly string? _appId;
    private readonly ConnectionRegistry? _connections;
    private readonly string? _installId;
    private readonly string? _machineId;
    private ConnectionEntry? _connection;
    /// <summary>
    /// Start time of the last probe; the default DateTime.MinValue means never probed, so the first
    /// StartAsync always probes.
    /// </summary>
    private DateTime _probedUtc;

    public GalteVexServerBackend(ISharedStorage storage, HttpClient http, ILogger<GalteVexServerBackend> log, string? appId,
        ConnectionRegistry? connectionRegistry = null, string? installId = null, string? machineId = null) : base(http, log)
    {
        _storage = storage;
        _appId = appId;
        _connections = connectionRegistry;
        _installId = installId;
        _machineId = machineId;
        // Clearing the timestamp makes the next StartAsync resolve the active connection again
        // instead of reusing the cached one for up to 15 seconds.
        if (_connections is not null) _connections.Changed += (_, _) => _probedUtc = default;
    }

    public override string RuntimeId => "galtevex-server";
    public bool IsAvailable { get; private set; }
    public ServerPolicy? Policy { get; private set; }

    /// <summary>
    /// Fallback address used only when no connection was resolved; StartAsync reports Unavailable
    /// before probing in that case.
    /// </summary>
    protected override string BaseUrl => _connection?.BaseUrl ?? "http://127.0.0.1:0";

    protected override string WireName(ModelKey key) => key.ToString();

    protected override void Decorate(HttpRequestMessage request, string baseUrl)
    {
        // No Authorization header is added for a connection without an API key, and each identity
        // header is added only when a value was supplied.
        if (!string.IsNullOrEmpty(_connection?.ApiKey))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _connection.ApiKey);
        if (_appId is not null) request.Headers.TryAddWithoutValidation("X-GalteVex-App-Id", _appId);
        if (_installId is not null) request.Headers.TryAddWithoutValidation("X-GalteVex-Install-Id", _installId);
        if (_machineId is not null) request.Headers.TryAddWithoutValidation("X-GalteVex-Machine-Id", _machineId);
    }

    /// <summary>Finds the server and reads its policy; repeated calls within a few seconds reuse the last answer.</summary>
    public override async Task StartAsync(CancellationToken ct)
    {
        // A failed probe is reused within the window too, because the timestamp is recorded before
        // probing rather than on success.
        if (DateTime.UtcNow - _probedUtc < ProbeFor) return;
        _probedUtc = DateTime.UtcNow;
        // The registry's active entry wins, and the worker.json server is only a fallback; with no
        // registry, only worker.json is consulted.
        _connection = (_connections is null ? null : await _connections.GetActiveAsync(ct).ConfigureAwait(false)) ?? LocalServer();
        // Cleared up front so that any early return or caught failure below leaves the backend
        // unavailable with no policy.
        IsAvailable = false;
        Policy = null;
        if (_connection is null)
        {
            SetStatus(EngineStatus.Unavailable, "No AI Server is connected.");
            return;
        }
        try
        {
            using var resp = await SendAsync(HttpMethod.Get, "/api/policy", null, false, ct).ConfigureAwait(false);
            await EnsureSuccessAsync(resp, ct).ConfigureAwait(false);
            var policy = JsonSerializer.Deserialize<ServerPolicy>(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false),
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // An empty pin skips the check. With a pin set, a policy without a fingerprint, or a
            // JSON null body, counts as a mismatch; the comparison ignores case.
            if (!string.IsNullOrEmpty(_connection.FingerprintPin)
                && !string.Equals(_connection.FingerprintPin, policy?.Fingerprint, StringComparison.OrdinalIgnoreCase))
            {
                SetStatus(EngineStatus.Unavailable, $"{_connection.Name} presents a different fingerprint than the one you trusted.");
                return;
            }
            Policy = policy;
            IsAvailable = true;
            SetStatus(EngineStatus.Ready, null);
            // Last-connected time is recorded only for entries carrying an Id.
            if (_connections is not null && !string.IsNullOrEmpty(_connection.Id))
                await _connections.TouchLastConnectedAsync(_connection.Id, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            // Non-success statuses land here too, since EnsureSuccessAsync throws
            // HttpRequestException; cancellation and other exceptions propagate.
            Log.LogDebug(ex, "AI Server at {Url} did not answer.", BaseUrl);
            SetStatus(EngineStatus.Unavailable, $"The AI Server at {BaseUrl} does not answer.");
        }
    }

    public async Task<IReadOnlyCollection<ModelKey>?> GetInstalledKeysAsync(CancellationToken ct = default)
    {
        await StartAsync(ct).ConfigureAwait(false);
        // Null means no server could be asked, unlike an empty list from a server without models.
        if (!IsAvailable) return null;
        // Names that ModelKey.TryParse rejects are dropped instead of failing the whole listing.
        return (await ListModelNamesAsync(ct).ConfigureAwait(false))
            .Select(n => ModelKey.TryParse(n, out var k) ? k : (ModelKey?)null)
            .OfType<ModelKey>()
            .ToList();
    }

    /// <summary>A server on this machine writes <c>{"url": …}</c> to <c>worker.json</c> while it runs.</summary>
    private ConnectionEntry? LocalServer()
    {
        // A missing or unreadable file, malformed JSON, or a url that is absent, not a string or
        // not absolute all give null, meaning no local server.
        var path = Path.Combine(_storage.UserData, "worker.json");
        try
        {
            if (!File.Exists(path)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (!Uri.TryCreate(Str(doc.RootElement, "url"), UriKind.Absolute, out var url)) return null;
            // Only the scheme, host and port are kept, so any path in the advertised url is
            // dropped; a url without an explicit port gets the scheme's default port from Uri.
            return new ConnectionEntry { Name = "This computer", Scheme = url.Scheme, Host = url.Host, Port = url.Port, Source = "local" };
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }
}
