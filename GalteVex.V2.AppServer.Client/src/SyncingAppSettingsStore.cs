using System.Text.Json;
using GalteVex.V2.Core.Settings;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.AppServer.Client;

/// <summary>
/// Decorator that mirrors the roaming portion of the setting tree (manifest
/// <c>roamingSettings</c> root keys, per-provider records, theme/culture) with the server
/// while connected — local-first: <b>local always wins until the user is signed in</b>.
///  - On connect / sign-in / app start: pull the server document and overlay roaming keys
///    locally when it's newer than the last applied stamp (LWW); if the server has nothing,
///    seed it from local.
///  - On a locally-changed roaming key: push of the whole roaming document
///    (optimistic concurrency on the account document's <c>updated_at</c>).
///  - <c>_appserver.*</c> keys (connection + auth metadata) stay local-only.
/// When disconnected it is a pure pass-through, so it behaves exactly like the plain local
/// store and leaves it in place after disconnect.
/// </summary>
public sealed class SyncingAppSettingsStore : IAppSettingsStore, IDisposable
{
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);
    private const string RoamingStampKey = "_appserver.roamingUpdatedAt";

    private readonly IAppSettingsStore _local;
    private readonly AppServerHttp _http;
    private readonly IAppServerSession _session;
    private readonly string _appId;
    private readonly string[] _roamingPrefixes;
    private readonly ILogger<SyncingAppSettingsStore> _log;
    private readonly AppServerSyncStatus? _syncStatus;
    private bool _applyingRemote;
    private readonly SemaphoreSlim _syncGate = new(1, 1);

    public SyncingAppSettingsStore(
        IAppSettingsStore local,
        AppServerHttp http,
        IAppServerSession session,
        string appId,
        IEnumerable<IRoamingSettingsContributor> contributors,
        ILogger<SyncingAppSettingsStore> log,
        AppServerSyncStatus? syncStatus = null)
    {
        _local = local;
        _http = http;
        _session = session;
        _appId = appId;
        _roamingPrefixes = contributors
            .SelectMany(c => c.RoamingKeyPrefixes)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        _log = log;
        _syncStatus = syncStatus;

        _local.Changed += OnLocalChanged;
        _session.Changed += OnSessionChanged;
    }

    public event EventHandler<AppSettingChangedEventArgs>? Changed;

    /// <summary>
    /// With no contributor prefixes nothing can roam, so the store behaves as disconnected even
    /// during an active, signed-in session.
    /// </summary>
    private bool Connected => _session.IsActive && _session.IsSignedIn && _roamingPrefixes.Length > 0;

    private bool IsRoaming(string key) => _roamingPrefixes.Any(p => key.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    public bool Contains(string key) => _local.Contains(key);
    public T? Get<T>(string key, T? fallback = default) => _local.Get(key, fallback);
    public IEnumerable<string> Keys => _local.Keys;

    public async Task SetAsync<T>(string key, T value, CancellationToken ct = default)
    {
        await _local.SetAsync(key, value, ct);
        // The local write always lands first; a failed push never undoes it. _applyingRemote stops
        // keys written during a pull from being pushed straight back.
        if (!_applyingRemote && Connected && IsRoaming(key)) await PushRoamingDocAsync(ct);
    }

    public async Task RemoveAsync(string key, CancellationToken ct = default)
    {
        await _local.RemoveAsync(key, ct);
        if (!_applyingRemote && Connected && IsRoaming(key)) await PushRoamingDocAsync(ct);
    }

    /// <summary>Pull the server document; overlay if newer, else seed the server from local.</summary>
    public async Task SyncNowAsync(CancellationToken ct = default)
    {
        if (!Connected) return;
        await _syncGate.WaitAsync(ct);
        try
        {
            var doc = await _http.GetJsonAsync<JsonElement>($"v1/user/settings?app={_appId}", ct);
            // A missing or unparsable updated_at counts as "server has nothing", which leads to
            // the seeding branch below.
            var serverStamp = doc.TryGetProperty("updated_at", out var su) && DateTimeOffset.TryParse(su.GetString(), out var so) ? (DateTimeOffset?)so : null;
            var localStamp = _local.Get<string>(RoamingStampKey) is { } ls && DateTimeOffset.TryParse(ls, out var lo) ? (DateTimeOffset?)lo : null;

            // Strictly newer only: equal stamps mean this document was already applied or was
            // pushed from here, so nothing is overlaid.
            if (serverStamp.HasValue && doc.TryGetProperty("values", out var values) && values.ValueKind == JsonValueKind.Object &&
                (localStamp is null || serverStamp.Value > localStamp.Value))
            {
                _applyingRemote = true;
                try
                {
                    // Only keys matching a roaming prefix are written, so a server document cannot
                    // overwrite _appserver.* or other local-only keys.
                    foreach (var prop in values.EnumerateObject())
                    {
                        if (IsRoaming(prop.Name))
                            await _local.SetAsync(prop.Name, prop.Value, ct);
                    }
                    // Stored after the values so a cancelled or failed overlay leaves the old
                    // stamp and the next sync applies the document again.
                    await _local.SetAsync(RoamingStampKey, serverStamp.Value.ToString("O"), ct);
                }
                finally { _applyingRemote = false; }
                _log.LogInformation("Applied roaming settings from server (updated {At})", serverStamp.Value);
            }
            else if (!serverStamp.HasValue)
            {
                // Reached only when the server has no stamp; a server that is older than local is
                // left alone here.
                await PushRoamingDocAsync(ct, underSyncGate: true); // first connect: seed server from local
            }
            // Reached whenever the pull finishes, including the seeding path, whose push swallows
            // its own errors, so a failed seed still clears the status.
            _syncStatus?.Report(null);
        }
        catch (Exception ex)
        {
            // Offline / update window / transient: app keeps running on local settings;
            // next connect/sign-in or roaming change retries.
            var info = AppServerErrorMapper.Map(ex);
            _syncStatus?.Report(info);
            _log.LogInformation(ex, "Settings sync failed ({Kind}); will retry on next sign-in/connection change", info.Kind);
        }
        finally { _syncGate.Release(); }
    }

    private async Task PushRoamingDocAsync(CancellationToken ct, bool underSyncGate = false)
    {
        try
        {
            var values = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in EnumerateRoamingKeys())
            {
                if (_local.Get<JsonElement?>(key) is { } el) values[key] = el;
            }
            // The client clock stamps the document, so last-writer-wins ordering between devices
            // depends on their clocks agreeing. For example, a device running 5 minutes fast wins
            // any edit made elsewhere within those 5 minutes.
            var updatedAt = DateTimeOffset.UtcNow;
            var body = new Dictionary<string, object?> { ["values"] = values, ["updated_at"] = updatedAt.ToString("O") };
            try
            {
                await _http.PutJsonAsync<object, JsonElement>($"v1/user/settings?app={_appId}", body, ct);
                // Saved only after a successful PUT so the local stamp never claims a version the
                // server does not hold.
                await _local.SetAsync(RoamingStampKey, updatedAt.ToString("O"), ct);
            }
            catch (AppServerException ex) when (ex.StatusCode == 409)
            {
                // Remote changed underneath us — pull and merge (LWW). The first-connect seed holds
                // the sync gate, so its pull starts once the gate is free.
                if (underSyncGate) _ = SyncNowAsync(ct);
                else await SyncNowAsync(ct);
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Roaming settings push failed; next roaming change retries");
        }
    }

    private IEnumerable<string> EnumerateRoamingKeys() => _local.Keys.Where(IsRoaming);

    private void OnLocalChanged(object? sender, AppSettingChangedEventArgs e) => Changed?.Invoke(this, e);

    private void OnSessionChanged(object? sender, EventArgs e)
    {
        // Fire-and-forget; SyncNowAsync catches its own failures, so no exception escapes
        // unobserved.
        if (Connected) _ = SyncNowAsync();
    }

    public void Dispose()
    {
        _local.Changed -= OnLocalChanged;
        _session.Changed -= OnSessionChanged;
    }
}
