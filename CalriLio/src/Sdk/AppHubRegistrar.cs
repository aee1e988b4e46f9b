using System.Net.Http.Json;
using System.Text.Json;
using CalriLio.Abstractions;
using CalriLio.Abstractions.Hub;
using CalriLio.Sdk.Identity;

namespace CalriLio.Sdk;

/// <summary>Registration knobs. Nothing is discovered implicitly—ports, auth and manifests are stated.</summary>
public sealed class RegistrationOptions
{
    public required string AppId { get; init; }
    public required string AppName { get; init; }
    public string AppVersion { get; init; } = "";

    /// <summary>The shared AI-AppUse root. Null = resolved from the environment.</summary>
    public AppUsePaths? SharedRoot { get; init; }

    /// <summary>Write the live instance file into the shared instances directory and keep it fresh on every heartbeat.</summary>
    public bool UseFile { get; init; } = true;

    /// <summary>POST registration + heartbeat to a centralized Hub. Null = file-only.</summary>
    public string? HubUrl { get; init; }

    public TimeSpan HeartbeatInterval { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The launch declaration written to the apps directory (when absent) and
    /// carried in every instance registration. Null = derived from the running
    /// process path and command-line arguments.
    /// </summary>
    public AppLaunchManifest? LaunchManifest { get; init; }

    /// <summary>
    /// The app's own identity credential. When set, every register POST
    /// acquires a fresh access token for <see cref="HubAudience"/> and sends it
    /// as <c>Authorization: Bearer</c>. Null keeps the register POST anonymous.
    /// </summary>
    public IAppIdentityCredential? AppCredential { get; init; }

    /// <summary>Hub resource URI the app token is acquired for. Required whenever <see cref="AppCredential"/> is set.</summary>
    public string? HubAudience { get; init; }
}

/// <summary>
/// Self-describes an app to the Hub: writes the launch manifest + a live
/// instance file and heartbeats the latter. <see cref="InstanceId"/> is per
/// registrar instance, so launching the same app N times yields N instances on
/// the shared Hub.
/// </summary>
public sealed class AppHubRegistrar : IAsyncDisposable
{
    private readonly RegistrationOptions _options;
    private readonly AppUsePaths _paths;
    /// <summary>
    /// The short timeout keeps a dead Hub from stalling registration or each heartbeat for long.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(3) };
    private readonly object _gate = new();
    private AppInstanceRegistration? _current;
    private Timer? _heartbeat;

    /// <summary>
    /// A new id is made per registrar, so two launches of one app appear as two instances and never
    /// overwrite each other's file.
    /// </summary>
    public string InstanceId { get; } = Guid.NewGuid().ToString("N");

    public AppHubRegistrar(RegistrationOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        ArgumentException.ThrowIfNullOrWhiteSpace(_options.AppId);
        // Checked here so a credential without an audience fails at construction rather than on
        // the first register POST.
        if (_options.AppCredential is not null && string.IsNullOrWhiteSpace(_options.HubAudience))
            throw new ArgumentException("RegistrationOptions.HubAudience must be set when AppCredential is supplied", nameof(options));
        _paths = options.SharedRoot ?? AppUsePaths.FromEnvironment();
    }

    /// <summary>The paths this registrar reads/writes—auth/runs consumers should use the same root.</summary>
    public AppUsePaths Paths => _paths;

    /// <summary>
    /// Write the launch declaration when absent; an existing file is never
    /// overwritten.
    /// </summary>
    public void EnsureLaunchManifest()
    {
        var manifest = _options.LaunchManifest ?? DefaultManifest();
        if (manifest is null) return;
        try
        {
            var file = _paths.AppManifestFile(_options.AppId);
            // An existing manifest wins over both the supplied and the derived one; changing a
            // manifest means deleting the file first.
            if (File.Exists(file)) return; // already authored (install written or prior run)
            Directory.CreateDirectory(_paths.Apps);
            AtomicWrite(file, JsonSerializer.Serialize(manifest, AppUsePaths.JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Publish the instance + start heartbeating. Call once the surface is up.</summary>
    public async Task RegisterAsync(AppUseMcpEndpointInfo endpoint, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        EnsureLaunchManifest();
        var reg = new AppInstanceRegistration(
            InstanceId, _options.AppId, _options.AppName, _options.AppVersion,
            endpoint.Url, endpoint.MessagesUrl, endpoint.Token,
            Environment.ProcessId,
            DateTimeOffset.UtcNow.ToString("O"),
            _options.LaunchManifest ?? DefaultManifest());

        // The registration is published under the lock because the heartbeat timer reads it from a
        // pool thread.
        lock (_gate) _current = reg;
        WriteInstance(reg);
        // A credential exception from the first POST propagates here, before the heartbeat timer
        // is created.
        await PostAsync(reg, ct).ConfigureAwait(false);

        if (_options.HeartbeatInterval > TimeSpan.Zero)
            _heartbeat = new Timer(_ => Beat(), null, _options.HeartbeatInterval, _options.HeartbeatInterval);
    }

    private void Beat()
    {
        AppInstanceRegistration? reg;
        lock (_gate) reg = _current;
        if (reg is null) return;
        // Rewriting the same record refreshes the file's write time, which is what keeps the
        // instance looking live between beats.
        WriteInstance(reg);
        // Fire-and-forget: a failing beat, including a credential error, is lost instead of
        // crashing the timer thread.
        _ = PostAsync(reg, CancellationToken.None);
    }

    /// <summary>
    /// Declaration derived from the running exe (+ argv), used when no
    /// <see cref="RegistrationOptions.LaunchManifest"/> is supplied. Null when
    /// the process path cannot be determined.
    /// </summary>
    private AppLaunchManifest? DefaultManifest()
    {
        var path = Environment.ProcessPath;
        if (string.IsNullOrEmpty(path))
        {
            var argv = Environment.GetCommandLineArgs();
            // When the process path is unknown, argv[0] is used, which may be a relative path or a
            // host name rather than the executable.
            path = argv.FirstOrDefault();
        }
        if (string.IsNullOrEmpty(path)) return null;
        // Arguments after argv[0] are replayed as-is, so a relaunch reuses the flags of this run.
        var args = Environment.GetCommandLineArgs().Skip(1).ToList();
        return new AppLaunchManifest(_options.AppId, _options.AppName, path, args);
    }

    private void WriteInstance(AppInstanceRegistration reg)
    {
        if (!_options.UseFile) return;
        try
        {
            Directory.CreateDirectory(_paths.Instances);
            AtomicWrite(_paths.InstanceFile(InstanceId), JsonSerializer.Serialize(reg, AppUsePaths.JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void DeleteInstance()
    {
        try
        {
            var f = _paths.InstanceFile(InstanceId);
            if (File.Exists(f)) File.Delete(f);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private async Task PostAsync(AppInstanceRegistration reg, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(_options.HubUrl)) return;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _options.HubUrl.TrimEnd('/') + "/register")
            { Content = new StringContent(JsonSerializer.Serialize(reg, AppUsePaths.JsonOptions), System.Text.Encoding.UTF8, "application/json") };

            // App identity token, attached only when a credential is configured;
            // otherwise the register stays anonymous.
            if (_options.AppCredential is not null && !string.IsNullOrWhiteSpace(_options.HubAudience))
            {
                // A token is fetched on every POST, including heartbeats, so expiry is left to the
                // credential.
                var appToken = await _options.AppCredential.GetAccessTokenAsync(_options.HubAudience, ct).ConfigureAwait(false);
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", appToken);
            }

            await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (EntraClientCredentialsException)
        {
            // A credential configuration mistake is surfaced rather than
            // swallowed like a transient Hub outage.
            throw;
        }
        catch { /* Hub offline is non-fatal; the instance file still works for on-disk discovery. */ }
    }

    private async Task DeleteRemoteAsync()
    {
        if (string.IsNullOrEmpty(_options.HubUrl)) return;
        try { await _http.DeleteAsync(_options.HubUrl.TrimEnd('/') + "/register/" + Uri.EscapeDataString(InstanceId)).ConfigureAwait(false); }
        catch { }
    }

    private static void AtomicWrite(string path, string content)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, content);
        // Writing to a side file and then moving it over the target means readers never see a
        // half-written JSON file.
        File.Move(tmp, path, overwrite: true);
    }

    public async ValueTask DisposeAsync()
    {
        // The timer is stopped first so a late beat cannot recreate the instance file after it is
        // deleted.
        if (_heartbeat is not null) await _heartbeat.DisposeAsync().ConfigureAwait(false);
        DeleteInstance();
        await DeleteRemoteAsync().ConfigureAwait(false);
        _http.Dispose();
    }
}
