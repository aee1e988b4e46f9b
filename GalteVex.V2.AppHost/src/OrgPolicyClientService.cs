using System.Text.Json;
using GalteVex.V2.AppServer.Client;
using GalteVex.V2.Core.Policy;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.AppHost;

/// <summary>
/// Consumer-side org-policy service (rfc-org-policy.md §5.2 / §11.4.4 / §11.4.9):
/// <list type="bullet">
///   <item><description>refreshes the signed-in user's org policy from the resolver's
///   <c>GET /v1/client/org-policy</c> on start and every six hours by default
///   (multi-org users always hit the
///   personal account's default-org row, never an active org — §11.4.9; no refresh while
///   signed out),</description></item>
///   <item><description>caches the last observed policy at
///   <c>&lt;annex&gt;\registry\org-policy.json</c> and restores it on start (works offline;
///   §5.2 step 1),</description></item>
///   <item><description>clears the cache on sign-out, and — the §5.3 one-dimensional
///   clamp — self-heals when the refreshed policy says there is no default org (LKG is
///   never treated as more restrictive than the queried org's actual policy; the lapse
///   case is covered here and again on the resolver's 401/403).</description></item>
/// </list>
/// v3.20 — the default-org bundle also carries the <b>sharing</b> baseline
/// (<c>sharing_*</c> columns, absent → API defaults); the same cache feeds
/// <see cref="OrgSharingPolicy"/>.
/// Fail-soft like the JTI poller; independent of App Server opt-in. Per-org variants
/// (<c>/v1/client/org-policy?org_id=</c>) are the picker sub-step's scope.
/// </summary>
public sealed class OrgPolicyClientService : IOrgPolicyClient, IDisposable
{
    private static readonly TimeSpan DefaultRefreshInterval = TimeSpan.FromHours(6);

    private readonly ISharedStorage _storage;
    private readonly IAppServerUserTokenProvider _tokens;
    private readonly string _workerBaseUrl;
    private readonly HttpClient _http;
    private readonly ILogger<OrgPolicyClientService>? _log;
    private readonly TimeSpan _refreshInterval;
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private Task? _loop;

    public OrgPolicyClientService(
        ISharedStorage storage,
        IAppServerUserTokenProvider tokens,
        string workerBaseUrl,
        HttpClient? http = null,
        ILogger<OrgPolicyClientService>? log = null,
        TimeSpan? refreshInterval = null)
    {
        _storage = storage;
        _tokens = tokens;
        _workerBaseUrl = workerBaseUrl.TrimEnd('/');
        _http = http ?? new HttpClient();
        _log = log;
        _refreshInterval = refreshInterval ?? DefaultRefreshInterval;

        // Restored before the event subscription, so CurrentPolicy is already populated when the
        // object is handed out. This works offline.
        CurrentPolicy = ReadCache();
        _tokens.Changed += OnTokenStateChanged;
    }

    public OrgClientPolicy? CurrentPolicy { get; private set; }
    public event EventHandler? Changed;

    /// <summary>Absolute path of the LKG cache. §5.2 names
    /// <c>&lt;annex&gt;/registry/org-policy.json</c>; the slot is additive, so the
    /// canonical cloud-registry entity cache (rfc-entitlements-and-registry.md §10.6,
    /// <c>&lt;canonical&gt;/registry/cloud-registry.json</c>) can replace it without
    /// changing any call site.</summary>
    public string CachePath => Path.Combine(_storage.Root, "registry", "org-policy.json");

    /// <summary>Host calls this once at startup: kicks the refresh loop; the cache was
    /// already restored synchronously in the constructor.</summary>
    public void Start()
    {
        if (_loop is not null) return;
        // A single background loop. The null check above makes repeated Start calls no-ops,
        // although that check is not thread-safe.
        _loop = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                // The first refresh runs immediately. The delay follows each attempt, so
                // successive attempts are spaced one interval after the previous one finishes, not
                // on a fixed clock.
                try { await RefreshAsync(_cts.Token); }
                catch (OperationCanceledException) when (_cts.IsCancellationRequested) { break; }
                catch { /* fail-soft: never let the refresh loop crash the host */ }
                try { await Task.Delay(_refreshInterval, _cts.Token); }
                catch (OperationCanceledException) { break; }
            }
        });
    }

    /// <summary>One refresh attempt (also the on-demand entry point). Fail-soft: any
    /// failure keeps the last-known-good policy.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // Serializes the loop refresh and the refreshes triggered by sign-in, so cache writes and
        // SetCurrent calls never interleave.
        await _refreshGate.WaitAsync(ct);
        try
        {
            string? token = null;
            // A throwing token provider is treated like a missing token.
            try { token = await _tokens.GetIdTokenAsync(ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { _log?.LogDebug(ex, "Org-policy refresh: token unavailable"); }

            if (string.IsNullOrEmpty(token))
            {
                // While still signed in, a missing token leaves the cached policy in place. It is
                // cleared only once the user is known to be signed out.
                if (!_tokens.IsSignedIn) ClearIfSignedOut();
                return; // anonymous = 401; never anonymous-query another org id (§5.2)
            }

            using var req = new HttpRequestMessage(HttpMethod.Get,
                _workerBaseUrl + "/v1/client/org-policy");
            req.Headers.Authorization = new("Bearer", token);
            using var resp = await _http.SendAsync(req, ct);

            // A 404 is the only status that clears the cache. Any other failure status keeps the
            // last-known-good policy.
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // This user has no default org — self-heal so the lapse is
                // honored immediately (§5.3 one-dimensional clamp).
                SetCurrent(null, persist: true);
                return;
            }
            if (!resp.IsSuccessStatusCode)
            {
                _log?.LogDebug("Org-policy fetch returned {Status} — keeping last-known-good", (int)resp.StatusCode);
                return;
            }

            var json = await resp.Content.ReadAsStringAsync(ct);
            var parsed = Parse(json);
            if (parsed is null)
            {
                _log?.LogDebug("Org-policy response unparseable — keeping last-known-good");
                return;
            }
            // The raw JSON is cached only after it has parsed, so ReadCache never restores a
            // payload that Parse rejected. persist is false because persist only matters when
            // clearing.
            WriteCache(json);
            SetCurrent(parsed, persist: false);
            _log?.LogInformation("Org policy refreshed (org {OrgId}; default tier: {Tier})",
                parsed.OrgId, parsed.DefaultTier ?? "none");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        { _log?.LogDebug(ex, "Org-policy refresh failed — keeping last-known-good"); }
        finally { _refreshGate.Release(); }
    }

    /// <summary>Parses the resolver's <c>/v1/client/org-policy</c> wire shape into the
    /// cached <see cref="OrgClientPolicy"/> (the default-org bundle: <c>org_id</c>,
    /// <c>org_name</c>, <c>default_tier</c>, <c>member_tier</c>, and the filtered
    /// <c>policy</c> columns).</summary>
    public static OrgClientPolicy? Parse(string json)
    {
        try
        {
            // Other failure modes are meant to surface as JsonException. A number outside the
            // Int32 range in sharing_invite_max_hours makes GetInt32 throw FormatException
            // instead, which this catch does not cover.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            var orgId = root.TryGetProperty("org_id", out var oi) && oi.ValueKind == JsonValueKind.String
                ? oi.GetString() : null;
            // An org id is required. Missing, non-string or empty values reject the whole payload.
            if (string.IsNullOrEmpty(orgId)) return null;

            // The filtered policy bundle (default-org shape; per-org shape too).
            string? governanceMode = null, region = null, sharingMode = null, sharingMaxRole = null;
            IReadOnlyList<string>? allowedProviders = null;
            // v3.20 — sharing baseline (the default-org bundle's sharing_* columns;
            // absent on older resolvers / per-org shape → API defaults).
            IReadOnlyList<string>? sharingAllowedRelays = null;
            bool? sharingAllowAutoInvites = null, sharingAllowCalls = null;
            int? sharingInviteMaxHours = null;
            if (root.TryGetProperty("policy", out var p) && p.ValueKind == JsonValueKind.Object)
            {
                governanceMode = StringOrNull(p, "governance_mode");
                region = StringOrNull(p, "region");
                if (p.TryGetProperty("allowed_providers", out var ap) && ap.ValueKind == JsonValueKind.Array)
                    allowedProviders = ap.EnumerateArray()
                        .Where(x => x.ValueKind == JsonValueKind.String)
                        .Select(x => x.GetString()!).Where(x => x.Length > 0).ToArray();
                sharingMode = StringOrNull(p, "sharing_mode");
                sharingMaxRole = StringOrNull(p, "sharing_max_role");
                if (p.TryGetProperty("sharing_allow_auto_invites", out var aai)
                    && aai.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    sharingAllowAutoInvites = aai.ValueKind == JsonValueKind.True;
                if (p.TryGetProperty("sharing_invite_max_hours", out var mh) && mh.ValueKind == JsonValueKind.Number)
                    sharingInviteMaxHours = mh.GetInt32();
                if (p.TryGetProperty("sharing_allowed_relays", out var ar) && ar.ValueKind == JsonValueKind.Array)
                    sharingAllowedRelays = ar.EnumerateArray()
                        .Where(x => x.ValueKind == JsonValueKind.String)
                        .Select(x => x.GetString()!).Where(x => x.Length > 0).ToArray();
                if (p.TryGetProperty("sharing_allow_calls", out var sc)
                    && sc.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    sharingAllowCalls = sc.ValueKind == JsonValueKind.True;
            }
            // Anything other than a literal true, including a missing value, means false.
            bool multiOrg = root.TryGetProperty("multi_org", out var mo) && mo.ValueKind == JsonValueKind.True;

            return new OrgClientPolicy(
                orgId, StringOrNull(root, "org_name"), StringOrNull(root, "default_tier"), StringOrNull(root, "member_tier"),
                governanceMode, region, allowedProviders, multiOrg,
                sharingMode, sharingAllowAutoInvites, sharingMaxRole,
                sharingInviteMaxHours, sharingAllowedRelays, sharingAllowCalls);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Returns null for a missing or non-string property, which callers interpret as "not set".
    /// </summary>
    internal static string? StringOrNull(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private void OnTokenStateChanged(object? sender, EventArgs e)
    {
        // The refresh is fire-and-forget on sign-in. Its exceptions are unobserved, and
        // cancellation after Dispose ends it.
        if (_tokens.IsSignedIn) _ = Task.Run(() => RefreshAsync(_cts.Token));
        else ClearIfSignedOut();
    }

    private void ClearIfSignedOut()
    {
        // Skips work when there is nothing to clear, so repeated sign-out events don't raise
        // Changed.
        if (CurrentPolicy is null && !File.Exists(CachePath)) return;
        SetCurrent(null, persist: true);
    }

    private void SetCurrent(OrgClientPolicy? policy, bool persist)
    {
        // Relies on OrgClientPolicy equality. If that is record value equality, a refresh with
        // identical content raises no Changed event.
        var changed = !Equals(CurrentPolicy, policy);
        CurrentPolicy = policy;
        // The on-disk cache is only ever deleted when clearing to null.
        if (persist && policy is null) DeleteCache();
        if (changed) Changed?.Invoke(this, EventArgs.Empty);
    }

    private OrgClientPolicy? ReadCache()
    {
        try { return File.Exists(CachePath) ? Parse(File.ReadAllText(CachePath)) : null; }
        catch { return null; }
    }

    private void WriteCache(string json)
    {
        try
        {
            var dir = Path.GetDirectoryName(CachePath);
            if (dir is not null) Directory.CreateDirectory(dir);
            // The write goes to a side file and is then moved over the target, so a crash
            // mid-write never leaves a truncated org-policy.json.
            var tmp = CachePath + ".new";
            File.WriteAllText(tmp, json);
            File.Move(tmp, CachePath, overwrite: true);
        }
        catch (Exception ex)
        { _log?.LogDebug(ex, "Org-policy cache write failed (state stays in-memory)"); }
    }

    private void DeleteCache()
    {
        try { if (File.Exists(CachePath)) File.Delete(CachePath); }
        catch { /* best-effort */ }
    }

    public void Dispose()
    {
        _tokens.Changed -= OnTokenStateChanged;
        // Cancels the loop's delay and any in-flight refresh. The HttpClient is not disposed here,
        // even when this class created it.
        _cts.Cancel();
        _cts.Dispose();
    }
}
