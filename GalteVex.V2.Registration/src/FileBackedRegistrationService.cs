/*
 * Keeps an install registered with a remote registration server over HTTP and mirrors the server's
 * answers on local disk. The first step is bootstrap: BootstrapIfNeededAsync obtains an install
 * secret, and later authenticated calls send it base64-encoded in X-Install-Secret, next to
 * X-Install-Id and X-Machine-Id. The constructor starts a background load of the cached secret,
 * token and free-pro status from FileBackedRegistrationStore, so the service can work from that
 * cache when the server can't be reached. Server results (token, eligibility, free-pro status,
 * display name, certificates) are kept in fields, written back through the store, and announced
 * through Changed, while bootstrap transitions go through SetState and StateChanged. A 401 from
 * status sync, or a delete-my-data call, wipes the local credentials and bootstraps again; most
 * network methods catch their own exceptions and return a failure value instead of throwing.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace GalteVex.V2.Registration;

/// <summary>
/// Default <see cref="IRegistrationService"/> — talks to the Cloudflare Worker over HTTPS
/// and persists state through a <see cref="FileBackedRegistrationStore"/>. Fully usable when
/// the Worker is unreachable: the constructor loads any cached secret + token, and SyncStatusAsync
/// falls back to the cache on transport failure.
/// </summary>
public sealed class FileBackedRegistrationService : IRegistrationService
{
    /// <summary>
    /// Requests are built by appending a path to _options.BaseUrl, so this client needs no
    /// BaseAddress of its own.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Options snapshot read once from IOptions.Value in the constructor; BaseUrl, AppId and the
    /// timeouts are taken from it on every call.
    /// </summary>
    private readonly RegistrationOptions _options;
    /// <summary>
    /// Disk persistence for the secret, token, free-pro status, display name and certificate cache;
    /// memory fields below mirror what it holds.
    /// </summary>
    private readonly FileBackedRegistrationStore _store;
    /// <summary>
    /// Supplies CombinedId, which is sent as X-Install-Id, as the bootstrap InstallId and as the
    /// reclaim NewInstallId.
    /// </summary>
    private readonly GalteVex.V2.Core.Telemetry.IInstallIdProvider _installId;
    /// <summary>
    /// Supplies MachineId, which is sent as X-Machine-Id and in the bootstrap and reclaim bodies.
    /// </summary>
    private readonly GalteVex.V2.Core.Telemetry.IMachineIdProvider _machineId;
    private readonly ILogger<FileBackedRegistrationService> _log;

    /// <summary>
    /// Starts at NotStarted and is changed only through SetState, so every real transition raises
    /// StateChanged.
    /// </summary>
    private BootstrapState _state = BootstrapState.NotStarted;
    /// <summary>
    /// Raw install secret bytes; non-null is what lets authenticated methods proceed, and it is
    /// cleared only by WipeAuthStateAsync.
    /// </summary>
    private byte[]? _secretCache;
    /// <summary>
    /// Last parsed claims from status sync or from disk; failed syncs leave it in place so their
    /// results still carry the previous token.
    /// </summary>
    private RegistrationToken? _token;
    /// <summary>
    /// One-shot guard for the 401 self-heal: set when a wipe-and-rebootstrap runs, reset only by a
    /// successful sync, so repeated 401s cannot loop through wipes.
    /// </summary>
    private bool _selfHealAttempted;
    /// <summary>
    /// Last eligibility answer; null until CheckFreeProEligibilityAsync succeeds, and kept when a
    /// later check fails.
    /// </summary>
    private FreeProEligibility? _freeProEligibility;
    /// <summary>
    /// Last known free-pro row; null means none fetched yet or the server answered 404.
    /// </summary>
    private FreeProStatus? _freeProStatus;
    /// <summary>
    /// Last display-name status from a request, a refresh or the store.
    /// </summary>
    private DisplayNameStatus? _displayName;
    /// <summary>
    /// Single-slot gate for the slow bootstrap path, so concurrent callers without a secret send
    /// only one /v1/bootstrap POST; the fast path does not take it.
    /// </summary>
    private readonly SemaphoreSlim _bootstrapGate = new(1, 1);

    public FileBackedRegistrationService(
        HttpClient http,
        Microsoft.Extensions.Options.IOptions<RegistrationOptions> options,
        FileBackedRegistrationStore store,
        GalteVex.V2.Core.Telemetry.IInstallIdProvider installId,
        GalteVex.V2.Core.Telemetry.IMachineIdProvider machineId,
        ILogger<FileBackedRegistrationService>? log = null)
    {
        // Only the client is null-checked here; the other dependencies are stored as given.
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _options = options.Value;
        _store = store;
        _installId = installId;
        _machineId = machineId;
        // Substituting NullLogger lets every method log without a null check.
        _log = log ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<FileBackedRegistrationService>.Instance;

        // Best-effort cache load. The host (or the first caller) kicks BootstrapIfNeededAsync
        // to actually drive the state machine — we don't try to be both lazy and eager here.
        _ = TryLoadCacheAsync();
    }

    /// <summary>
    /// Read-only view of _state for callers; transitions happen through BootstrapIfNeededAsync, the
    /// wipe helpers and the cache load.
    /// </summary>
    public BootstrapState State => _state;
    public event EventHandler? StateChanged;
    /// <summary>
    /// May still be null right after construction, because the cache load runs asynchronously and
    /// assigns the token when the read completes.
    /// </summary>
    public RegistrationToken? CurrentToken => _token;
    public event EventHandler? Changed;

    /// <summary>Set when a status sync returns a different registered email than we had cached
    /// (the machine's email was freed and re-registered to a new one). The UI surfaces a
    /// dismissible note and calls <see cref="AcknowledgeEmailRebind"/>.</summary>
    public bool EmailRebindDetected { get; private set; }

    /// <summary>
    /// Only clears the flag; no Changed event is raised, so listeners pick the change up on their
    /// next refresh.
    /// </summary>
    public void AcknowledgeEmailRebind() { if (EmailRebindDetected) EmailRebindDetected = false; }

    /// <summary>
    /// Double-checked bootstrap: a quick check for a secret outside the gate, a second check after
    /// acquiring it, then the network call. Example: two callers start with no secret; the first
    /// takes the gate and POSTs, the second waits, then finds _secretCache set and returns Ready
    /// without a second POST.
    /// </summary>
    public async Task BootstrapIfNeededAsync(CancellationToken ct = default)
    {
        // Fast path — secret already present (cached or loaded from disk).
        if (_secretCache is not null || _store.HasSecret)
        {
            // Reads from disk only when memory is still empty, which happens when the background
            // cache load has not finished yet.
            _secretCache ??= await _store.ReadSecretAsync(ct).ConfigureAwait(false);
            SetState(BootstrapState.Ready);
            return;
        }

        // Waiting sits outside the try, so a cancellation while waiting throws to the caller
        // without reaching the finally; Release runs only after the slot was actually acquired.
        await _bootstrapGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Another caller may have finished bootstrap while this one waited on the gate.
            if (_secretCache is not null) { SetState(BootstrapState.Ready); return; }
            // The secret may have appeared on disk meanwhile, for example written by a reclaim.
            if (_store.HasSecret)
            {
                _secretCache = await _store.ReadSecretAsync(ct).ConfigureAwait(false);
                SetState(BootstrapState.Ready);
                return;
            }

            // InProgress is published before the request so listeners can show progress during the
            // wait.
            SetState(BootstrapState.InProgress);
            // Linked source: the caller's token or the configured timeout cancels both the POST
            // and the body read; a timeout surfaces as a cancellation exception, which the catch
            // turns into Failed.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(_options.BootstrapTimeoutSeconds));

            // Serialised through WireJson, so InstallId goes over the wire as install_id,
            // MachineId as machine_id, and so on.
            var req = new BootstrapRequest
            {
                InstallId   = _installId.CombinedId,
                MachineId   = _machineId.MachineId,
                AppId       = _options.AppId,
                Client      = ClientInstallInfo.Detect(),
            };

            var resp = await _http
                .PostAsJsonAsync(_options.BaseUrl + "/v1/bootstrap", req, WireJson, cts.Token)
                .ConfigureAwait(false);

            // A 409 ends as Failed without an exception; the return still passes through the
            // finally, which releases the gate.
            if (resp.StatusCode == HttpStatusCode.Conflict)
            {
                // Install already bootstrapped on the server but local secret is gone — user
                // has to use the reclaim flow (email OTP). Bootstrap can't recover on its own.
                _log.LogInformation("Bootstrap: install already registered; reclaim required");
                SetState(BootstrapState.Failed);
                return;
            }
            // Any other non-success status throws HttpRequestException here, which the catch
            // records as Failed.
            resp.EnsureSuccessStatusCode();

            // A JSON null body becomes an exception, so it also ends as Failed with nothing
            // written.
            var body = await resp.Content.ReadFromJsonAsync<BootstrapResponse>(WireJson, cts.Token)
                       ?? throw new InvalidOperationException("Empty bootstrap response");
            // Malformed base64 throws FormatException before anything is stored.
            var secret = Convert.FromBase64String(body.InstallSecret);
            // Disk first, then memory: _secretCache is set only after the write succeeded. The
            // write uses the caller's token rather than the timed one, so the bootstrap timeout
            // cannot cut it off halfway.
            await _store.WriteSecretAsync(secret, ct).ConfigureAwait(false);
            _secretCache = secret;
            SetState(BootstrapState.Ready);
        }
        catch (Exception ex)
        {
            // Failures are not rethrown; callers learn the outcome by checking _secretCache or
            // State after the await.
            _log.LogWarning(ex, "Bootstrap failed");
            SetState(BootstrapState.Failed);
        }
        finally { _bootstrapGate.Release(); }
    }

    /// <summary>
    /// Same as BuildManageUrlAsync except for the page path.
    /// </summary>
    public Task<string> BuildRegisterUrlAsync(GalteVex.V2.Core.Licensing.LicenseTier reportedTier, CancellationToken ct = default)
        => BuildUrlAsync(reportedTier, "/register", ct);

    public Task<string> BuildManageUrlAsync(GalteVex.V2.Core.Licensing.LicenseTier reportedTier, CancellationToken ct = default)
        => BuildUrlAsync(reportedTier, "/manage", ct);

    /// <summary>
    /// Ensures bootstrap, reprimes the server, encrypts a short-lived payload with the secret and
    /// assembles the URL. Unlike most methods here, it throws when there is still no secret.
    /// </summary>
    private async Task<string> BuildUrlAsync(GalteVex.V2.Core.Licensing.LicenseTier reportedTier, string path, CancellationToken ct)
    {
        // Bootstrap is attempted only when the state isn't Ready; the secret check on the next
        // line covers a Failed outcome.
        if (_state != BootstrapState.Ready) await BootstrapIfNeededAsync(ct).ConfigureAwait(false);
        if (_secretCache is null) throw new InvalidOperationException("Registration is not ready; bootstrap has not completed.");

        // Prime the server-side KV cache BEFORE generating the URL. The website's landing
        // page table-lookups install_id/machine_id; if the server doesn't have them yet
        // and the user clicks immediately (typical "open register on first launch" flow)
        // they hit "Link expired". Reprime upserts both keys (120s install / 1y machine)
        // in the same window the URL is valid for. Best-effort — never block URL build on
        // a network hiccup; the user can always retry.
        await TryReprimeAsync(ct).ConfigureAwait(false);

        // ExpiresUtc is now plus UrlValiditySeconds in round-trip "O" format, e.g. a 300-second
        // setting expires five minutes after the call. The nonce keeps the first 16 of the 32 hex
        // digits of a fresh GUID, so two URLs built in the same second still differ.
        var payload = new GalteVex.V2.Registration.Crypto.UrlPayload
        {
            AppId      = _options.AppId,
            Tier       = reportedTier.ToString(),
            ExpiresUtc = DateTimeOffset.UtcNow.AddSeconds(_options.UrlValiditySeconds).ToString("O"),
            Nonce      = Guid.NewGuid().ToString("N")[..16],
        };
        // Only t is bound to the secret; the install and machine ids travel as plain query values.
        var t = Crypto.UrlCrypto.Encrypt(_secretCache, payload);
        var installEsc = Uri.EscapeDataString(_installId.CombinedId);
        var machineEsc = Uri.EscapeDataString(_machineId.MachineId);
        // TrimEnd stops a BaseUrl ending in '/' from producing a double slash before the path, and
        // each query value goes through EscapeDataString so reserved characters in the ids or in t
        // cannot break the query string.
        return $"{_options.BaseUrl.TrimEnd('/')}{path}?id={installEsc}&mid={machineEsc}&t={Uri.EscapeDataString(t)}";
    }

    /// <summary>
    /// Proactively re-POST the bootstrap body so server-side KV (installs:&lt;id&gt;,
    /// machines:&lt;mid&gt;) matches the current cached secret. Idempotent — re-priming
    /// just extends the TTL and refreshes ClientInfo / LastSeenUtc on both records.
    /// Failures are swallowed: a stale cache is the only thing reprime could fix, and
    /// we'd rather hand the user a URL that might work than refuse to give them one.
    /// </summary>
    private async Task TryReprimeAsync(CancellationToken ct)
    {
        // Without a secret the request could not authenticate, so it is skipped silently.
        if (_secretCache is null) return;
        try
        {
            // Authenticated request layout shared with the other calls: install id, machine id and
            // the base64 secret as headers.
            using var req = new HttpRequestMessage(HttpMethod.Post, _options.BaseUrl.TrimEnd('/') + "/v1/reprime");
            req.Headers.Add("X-Install-Id",     _installId.CombinedId);
            req.Headers.Add("X-Machine-Id",     _machineId.MachineId);
            req.Headers.Add("X-Install-Secret", Convert.ToBase64String(_secretCache));
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Fixed 8-second cap, separate from BootstrapTimeoutSeconds, so a slow reprime delays
            // URL building by at most that long.
            cts.CancelAfter(TimeSpan.FromSeconds(8));
            using var resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
            // A rejected reprime is logged at Debug only; the URL is still returned.
            if (!resp.IsSuccessStatusCode)
                _log.LogDebug("Reprime returned {Status}", resp.StatusCode);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Reprime failed; proceeding without it (Register may show Link expired)");
        }
    }

    /// <summary>
    /// Pulls the signed registration claims for this install, replaces the cached token, and
    /// persists both the raw token and the parsed claims. Returns a failure result rather than
    /// throwing, and on a first 401 it wipes the credentials and bootstraps again.
    /// </summary>
    public async Task<RegistrationSyncResult> SyncStatusAsync(
        GalteVex.V2.Core.Licensing.LicenseTier reportedTier,
        CancellationToken ct = default)
    {
        // If bootstrap still leaves no secret, the result carries the last token and the
        // "bootstrap-not-ready" code.
        if (_state != BootstrapState.Ready) await BootstrapIfNeededAsync(ct).ConfigureAwait(false);
        if (_secretCache is null)
            return new RegistrationSyncResult(false, _token, "bootstrap-not-ready");

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post,
                _options.BaseUrl + "/v1/status");
            req.Headers.Add("X-Install-Id",     _installId.CombinedId);
            req.Headers.Add("X-Machine-Id",     _machineId.MachineId);
            req.Headers.Add("X-Install-Secret", Convert.ToBase64String(_secretCache));
            AddAppIdHeader(req);
            // The anonymous property names are already snake_case, so WireJson's naming policy
            // leaves reported_tier and client unchanged.
            req.Content = JsonContent.Create(new { reported_tier = reportedTier.ToString(),
                                                    client = ClientInstallInfo.Detect() },
                mediaType: null, WireJson);

            // No timeout of its own here: only the caller's token and the HttpClient's Timeout
            // limit this request.
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                _log.LogWarning("Status sync returned {Status}", resp.StatusCode);
                // 401 against a non-empty cached secret usually means the install row was
                // pruned server-side (90-day retention) or reclaimed elsewhere. Without
                // self-heal the cache stays poisoned forever — every Free-pro click
                // 401s and there's no in-app way out.
                if (resp.StatusCode == HttpStatusCode.Unauthorized
                    && _secretCache is not null
                    && !_selfHealAttempted)
                {
                    // The flag is set before healing, so a 401 on the next sync returns "http-401"
                    // without a second wipe. Example: 401 wipes, re-bootstraps and returns
                    // "self-heal-401"; another 401 returns "http-401".
                    _selfHealAttempted = true;
                    _log.LogWarning("Status sync 401 with a local secret present; self-healing (wipe + re-bootstrap)");
                    await SelfHealInvalidSecretAsync(ct).ConfigureAwait(false);
                    // Returns failure even when re-bootstrap succeeded. _token is null after the
                    // wipe, so callers must sync again to get claims.
                    return new RegistrationSyncResult(false, _token, "self-heal-401");
                }
                // Failure codes take the form http-NNN, e.g. http-503 for a 503 response.
                return new RegistrationSyncResult(false, _token, $"http-{(int)resp.StatusCode}");
            }

            // A JSON null body throws, and the catch below reports it through ex.Message.
            var body = await resp.Content.ReadFromJsonAsync<StatusResponse>(WireJson, ct).ConfigureAwait(false)
                       ?? throw new InvalidOperationException("Empty status response");
            // A missing HistorySummary becomes an empty array, so consumers of the token never see
            // a null history list.
            var newToken = new RegistrationToken(
                InstallId:        body.Claims.InstallId,
                AppId:            body.Claims.AppId,
                RecordedTier:     body.Claims.CurrentRecordedTier,
                EmailRegistered:  body.Claims.EmailRegistered,
                EmailConfirmed:   body.Claims.EmailConfirmed,
                MarketingOptIn:   body.Claims.MarketingOptIn,
                HistorySummary:   body.Claims.HistorySummary
                                  ?? (IReadOnlyList<RegistrationHistoryEntry>)Array.Empty<RegistrationHistoryEntry>(),
                IssuedUtc:        body.Claims.IssuedUtc,
                ValidUntil:       body.Claims.ValidUntil);

            // Same machine, different email than we last knew — its email was freed and
            // re-registered to a new one (the Worker allows that and frees the old row).
            // Surface it once so the portal explains "(new email)" rather than looking like a
            // portal bug. Independent of the token's ETag cache.
            var previousEmail = _token?.EmailRegistered;
            // A rebind is flagged only when both the old and the new email are non-empty and
            // differ ignoring case. A first registration (no previous email) or a change in letter
            // case alone does not set it.
            if (!string.IsNullOrEmpty(previousEmail) && !string.IsNullOrEmpty(newToken.EmailRegistered)
                && !string.Equals(previousEmail, newToken.EmailRegistered, StringComparison.OrdinalIgnoreCase))
                EmailRebindDetected = true;
            // Memory is updated before persistence, so a failing WriteTokenAsync is reported as a
            // failure while CurrentToken already holds the new claims.
            _token = newToken;
            // A successful sync re-arms self-heal, so a later 401 can trigger it once more.
            _selfHealAttempted = false;
            // The raw server token is stored next to the parsed claims.
            await _store.WriteTokenAsync(body.Token, newToken, ct).ConfigureAwait(false);
            // Changed fires only after the store write returned.
            RaiseChanged();
            return new RegistrationSyncResult(true, _token, null);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Status sync failed");
            // The exception message becomes the error text of the result.
            return new RegistrationSyncResult(false, _token, ex.Message);
        }
    }

    // ----- Reclaim flow ------------------------------------------------

    public async Task<bool> RequestReclaimOtpAsync(string email, CancellationToken ct = default)
    {
        // Blank input is rejected locally without a request.
        if (string.IsNullOrWhiteSpace(email)) return false;
        try
        {
            // No install headers are sent, since reclaim is used when the local secret is gone;
            // the email is trimmed and lowercased before sending.
            var resp = await _http.PostAsJsonAsync(
                _options.BaseUrl + "/v1/reclaim/request",
                new { email = email.Trim().ToLowerInvariant() }, WireJson, ct).ConfigureAwait(false);
            // True only means the server accepted the request; the response body is not read.
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Reclaim request failed");
            return false;
        }
    }

    public async Task<bool> ConfirmReclaimAsync(string email, string otp, CancellationToken ct = default)
    {
        // Both fields must be non-blank before any request is made.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(otp)) return false;
        try
        {
            // NewInstallId carries this install's current id, so the reclaimed registration is
            // tied to this install and machine.
            var resp = await _http.PostAsJsonAsync(
                _options.BaseUrl + "/v1/reclaim/confirm",
                new ReclaimConfirmRequest
                {
                    Email        = email.Trim().ToLowerInvariant(),
                    Otp          = otp.Trim(),
                    NewInstallId = _installId.CombinedId,
                    MachineId    = _machineId.MachineId,
                    AppId        = _options.AppId,
                }, WireJson, ct).ConfigureAwait(false);
            // A rejected OTP leaves the local secret and state untouched.
            if (!resp.IsSuccessStatusCode) return false;

            // The answer has the same shape as a bootstrap answer, so BootstrapResponse is reused.
            var body = await resp.Content.ReadFromJsonAsync<BootstrapResponse>(WireJson, ct).ConfigureAwait(false)
                       ?? throw new InvalidOperationException("Empty reclaim response");
            // Malformed base64 throws FormatException here, before any write, and the catch
            // returns false.
            var newSecret = Convert.FromBase64String(body.InstallSecret);
            // Same order as bootstrap: disk, then memory, then Ready.
            await _store.WriteSecretAsync(newSecret, ct).ConfigureAwait(false);
            _secretCache = newSecret;
            SetState(BootstrapState.Ready);

            // Best-effort background refresh of the GC token after reclaim.
            await SyncStatusAsync(default, ct).ConfigureAwait(false);
            // The sync above sends the enum's default tier and its result is ignored;
            // SyncStatusAsync reports errors through its return value, so true here reflects the
            // reclaim alone.
            return true;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Reclaim confirm failed");
            return false;
        }
    }

    // ----- E-SIGN two-step email verification ----------

    public async Task<bool> RequestSigningOtpAsync(string email, CancellationToken ct = default)
    {
        // Blank email is rejected before any bootstrap or network work.
        if (string.IsNullOrWhiteSpace(email)) return false;
        // Bootstrap here depends on a missing secret, not on State, so a loaded secret is enough
        // even before Ready is set.
        if (_secretCache is null) await BootstrapIfNeededAsync(ct).ConfigureAwait(false);
        if (_secretCache is null) return false;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post,
                _options.BaseUrl + "/v1/esign/verify/request");
            req.Headers.Add("X-Install-Id",     _installId.CombinedId);
            req.Headers.Add("X-Machine-Id",     _machineId.MachineId);
            req.Headers.Add("X-Install-Secret", Convert.ToBase64String(_secretCache));
            AddAppIdHeader(req);
            // The email is normalised to trimmed lowercase, matching the reclaim calls.
            req.Content = JsonContent.Create(new { email = email.Trim().ToLowerInvariant() }, mediaType: null, WireJson);

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // A failure is logged with the numeric status; the return value mirrors success.
            if (!resp.IsSuccessStatusCode)
                _log.LogWarning("Signing OTP request returned HTTP {Status} (is the registration worker deployed with /v1/esign/verify/* and migration 0016 applied?)", (int)resp.StatusCode);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Signing OTP request failed");
            return false;
        }
    }

    public async Task<SigningVerificationReceipt?> VerifySigningOtpAsync(string email, string otp, CancellationToken ct = default)
    {
        // Blank email or OTP yields null without a request.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(otp)) return null;
        if (_secretCache is null) await BootstrapIfNeededAsync(ct).ConfigureAwait(false);
        if (_secretCache is null) return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post,
                _options.BaseUrl + "/v1/esign/verify/confirm");
            req.Headers.Add("X-Install-Id",     _installId.CombinedId);
            req.Headers.Add("X-Machine-Id",     _machineId.MachineId);
            req.Headers.Add("X-Install-Secret", Convert.ToBase64String(_secretCache));
            AddAppIdHeader(req);
            // Both the email and the OTP are trimmed before sending; only the email is lowercased.
            req.Content = JsonContent.Create(new { email = email.Trim().ToLowerInvariant(), otp = otp.Trim() }, mediaType: null, WireJson);

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                _log.LogWarning("Signing OTP confirm returned HTTP {Status}", (int)resp.StatusCode);
                return null;
            }
            var body = await resp.Content.ReadFromJsonAsync<EsignVerifyResponse>(WireJson, ct).ConfigureAwait(false);
            // A receipt is produced only for a non-empty reference id; a missing verified time
            // falls back to the local UTC clock.
            return body is { ReferenceId: { Length: > 0 } }
                ? new SigningVerificationReceipt(body.ReferenceId!, body.VerifiedUtc ?? DateTime.UtcNow)
                : null;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Signing OTP confirm failed");
            return null;
        }
    }

    /// <summary>
    /// Public lookup: plain GET with no install headers, so it works without bootstrap. The
    /// reference is trimmed and escaped into the query.
    /// </summary>
    public async Task<SigningVerificationLookup?> LookupSigningVerificationAsync(string referenceId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(referenceId)) return null;
        try
        {
            using var resp = await _http.GetAsync(
                _options.BaseUrl + "/v1/esign/verify/lookup?ref=" + Uri.EscapeDataString(referenceId.Trim()), ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadFromJsonAsync<EsignLookupResponse>(WireJson, ct).ConfigureAwait(false);
            // Null covers a non-success status, an empty body and Verified false alike.
            return body is { Verified: true }
                ? new SigningVerificationLookup(body.VerifiedUtc, body.EmailMasked, body.Issuer)
                : null;
        }
        catch (Exception ex)
        {
            // Distinguish "verifier can't reach the registry" from a genuine invalid ref.
            _log.LogWarning(ex, "Signing verification lookup failed");
            return null;
        }
    }

    /// <summary>
    /// Read through WireJson, so the fields map from reference_id and verified_utc.
    /// </summary>
    private sealed class EsignVerifyResponse
    {
        public string? ReferenceId { get; set; }
        public DateTime? VerifiedUtc { get; set; }
    }

    /// <summary>
    /// Mapped from verified, verified_utc, email_masked and issuer; all are optional apart from the
    /// Verified flag.
    /// </summary>
    private sealed class EsignLookupResponse
    {
        public bool Verified { get; set; }
        public DateTime? VerifiedUtc { get; set; }
        public string? EmailMasked { get; set; }
        public string? Issuer { get; set; }
    }

    /// <summary>
    /// Authenticated POST with no body and no X-App-Id header; true only on a success status.
    /// </summary>
    public async Task<bool> UnsubscribeAsync(CancellationToken ct = default)
    {
        // Bootstrap runs only when there is no secret in memory.
        if (_secretCache is null) await BootstrapIfNeededAsync(ct).ConfigureAwait(false);
        if (_secretCache is null) return false;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post,
                _options.BaseUrl + "/v1/unsubscribe");
            req.Headers.Add("X-Install-Id",     _installId.CombinedId);
            req.Headers.Add("X-Machine-Id",     _machineId.MachineId);
            req.Headers.Add("X-Install-Secret", Convert.ToBase64String(_secretCache));
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Unsubscribe failed");
            return false;
        }
    }

    /// <summary>
    /// Asks the server to resend the confirmation mail and maps the outcome onto
    /// ResendConfirmationResult, keeping the worker's error code where possible.
    /// </summary>
    public async Task<ResendConfirmationResult> ResendConfirmationEmailAsync(CancellationToken ct = default)
    {
        if (_secretCache is null) await BootstrapIfNeededAsync(ct).ConfigureAwait(false);
        // Without a secret the result carries both flags false and the code "bootstrap-not-ready".
        if (_secretCache is null) return new ResendConfirmationResult(false, false, "bootstrap-not-ready");

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post,
                _options.BaseUrl + "/v1/register/resend");
            req.Headers.Add("X-Install-Id",     _installId.CombinedId);
            req.Headers.Add("X-Machine-Id",     _machineId.MachineId);
            req.Headers.Add("X-Install-Secret", Convert.ToBase64String(_secretCache));
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadFromJsonAsync<ResendResponse>(WireJson, ct).ConfigureAwait(false);
                // Example: a body with already_confirmed true yields (false, true, null); an empty
                // or unparseable-null body yields (true, false, null), so success is assumed when
                // the server says nothing.
                return new ResendConfirmationResult(!(body?.AlreadyConfirmed ?? false), body?.AlreadyConfirmed ?? false, null);
            }
            // Read the worker's error body so callers can branch on cooldown /
            // invalid-email etc instead of just "failed". Falls back to the HTTP
            // code when the body isn't parseable.
            var code = $"http-{(int)resp.StatusCode}";
            // Reading the error body is tried separately, so a non-JSON body keeps the http-NNN
            // code instead of turning into "network".
            try
            {
                var errBody = await resp.Content.ReadFromJsonAsync<WorkerErrorBody>(WireJson, ct).ConfigureAwait(false);
                // A non-empty error field replaces the code, e.g. a body whose error is "cooldown"
                // yields "cooldown" instead of "http-429".
                if (!string.IsNullOrEmpty(errBody?.Error)) code = errBody!.Error!;
            }
            catch { /* not JSON, keep the HTTP code */ }
            return new ResendConfirmationResult(false, false, code);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Resend confirmation failed");
            // Every exception in the outer try is reported as "network", including JSON problems
            // on a success body.
            return new ResendConfirmationResult(false, false, "network");
        }
    }

    /// <summary>
    /// Withdraws this install's free-pro grant on the server, then refreshes the cached row.
    /// </summary>
    public async Task<bool> RevokeFreeProAsync(CancellationToken ct = default)
    {
        if (_secretCache is null) await BootstrapIfNeededAsync(ct).ConfigureAwait(false);
        if (_secretCache is null) return false;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post,
                _options.BaseUrl + "/v1/free-pro/revoke-self");
            req.Headers.Add("X-Install-Id",     _installId.CombinedId);
            req.Headers.Add("X-Machine-Id",     _machineId.MachineId);
            req.Headers.Add("X-Install-Secret", Convert.ToBase64String(_secretCache));
            AddAppIdHeader(req);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // A rejected revoke returns false without touching the cached status.
            if (!resp.IsSuccessStatusCode) return false;
            // Force a refresh of the row so the local cache reflects 'revoked'
            // before the next UI render.
            await RefreshFreeProStatusAsync(ct).ConfigureAwait(false);
            // The refresh above catches its own errors, so true reflects the revoke alone.
            return true;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Revoke free-pro failed");
            return false;
        }
    }

    /// <summary>
    /// Sets marketing_opt_in to true through the profile endpoint. CurrentToken.MarketingOptIn
    /// changes only on the next status sync.
    /// </summary>
    public async Task<bool> SubscribeAsync(CancellationToken ct = default)
    {
        if (_secretCache is null) await BootstrapIfNeededAsync(ct).ConfigureAwait(false);
        if (_secretCache is null) return false;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post,
                _options.BaseUrl + "/v1/profile");
            req.Headers.Add("X-Install-Id",     _installId.CombinedId);
            req.Headers.Add("X-Machine-Id",     _machineId.MachineId);
            req.Headers.Add("X-Install-Secret", Convert.ToBase64String(_secretCache));
            req.Content = JsonContent.Create(new { marketing_opt_in = true }, mediaType: null, WireJson);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Subscribe failed");
            return false;
        }
    }

    // Free-pro: institutional verification ---------------

    public FreeProEligibility? FreeProEligibility => _freeProEligibility;
    /// <summary>
    /// Memory mirror of the free-pro row; updated by RefreshFreeProStatusAsync and the cache load.
    /// </summary>
    public FreeProStatus?      FreeProStatus      => _freeProStatus;

    /// <summary>
    /// Asks the server which free-pro route this install's email qualifies for and caches the
    /// answer in _freeProEligibility.
    /// </summary>
    public async Task<FreeProEligibility?> CheckFreeProEligibilityAsync(CancellationToken ct = default)
    {
        if (_secretCache is null) await BootstrapIfNeededAsync(ct).ConfigureAwait(false);
        if (_secretCache is null) return null;

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post,
                _options.BaseUrl + "/v1/free-pro/eligibility");
            req.Headers.Add("X-Install-Id",     _installId.CombinedId);
            req.Headers.Add("X-Machine-Id",     _machineId.MachineId);
            req.Headers.Add("X-Install-Secret", Convert.ToBase64String(_secretCache));

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // A non-success status returns null but keeps the previous eligibility value.
            if (!resp.IsSuccessStatusCode)
            {
                _log.LogDebug("Free-pro eligibility check returned {Status}", resp.StatusCode);
                return null;
            }
            var body = await resp.Content.ReadFromJsonAsync<EligibilityResponse>(WireJson, ct).ConfigureAwait(false);
            if (body is null) return null;

            // WouldAutofill is true when the server sent a qualified_domain block. The
            // public-domain flag is true if either the server or the local PublicEmailDomains list
            // says so. A missing category list becomes an empty one.
            _freeProEligibility = new FreeProEligibility(
                EmailDomain:         body.EmailDomain ?? string.Empty,
                WouldAutofill:       body.QualifiedDomain is not null,
                QualifiedCategory:   body.QualifiedDomain?.Category,
                WouldAutoApprove:    body.WouldAutoApprove,
                IsPublicEmailDomain: body.IsPublicEmailDomain || PublicEmailDomains.IsPublicDomain(body.EmailDomain),
                AvailableCategories: body.AvailableCategories?.Select(c => new FreeProCategory(c.Id, c.Description)).ToList()
                                  ?? (IReadOnlyList<FreeProCategory>)Array.Empty<FreeProCategory>());
            // Changed fires only when a new eligibility value was stored.
            RaiseChanged();
            return _freeProEligibility;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Free-pro eligibility check failed");
            return null;
        }
    }

    /// <summary>
    /// Submits a free-pro request and returns the server's receipt or an error code; on success the
    /// cached status row is refreshed.
    /// </summary>
    public async Task<FreeProRequestResult> RequestFreeProAsync(
        string? category, string? organisation, string? justification, CancellationToken ct = default)
    {
        if (_secretCache is null) await BootstrapIfNeededAsync(ct).ConfigureAwait(false);
        // Same shape as FreeProErrorResult: empty id, status "error", and the code in the last
        // position.
        if (_secretCache is null) return new FreeProRequestResult(string.Empty, "error", null, null, null, "bootstrap-not-ready");

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post,
                _options.BaseUrl + "/v1/free-pro/request");
            req.Headers.Add("X-Install-Id",     _installId.CombinedId);
            req.Headers.Add("X-Machine-Id",     _machineId.MachineId);
            req.Headers.Add("X-Install-Secret", Convert.ToBase64String(_secretCache));
            AddAppIdHeader(req);
            // A null category is sent as JSON null, while a null organisation or justification is
            // sent as an empty string.
            req.Content = JsonContent.Create(new
            {
                category      = category,
                organisation  = organisation ?? string.Empty,
                justification = justification ?? string.Empty,
            }, mediaType: null, WireJson);

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // 400 with structured body carries timer_remaining_ms et al.
                // Surface the worker's error code so the UI can distinguish
                // "verification_in_progress" / "rejected_cooldown" from a
                // generic network failure and react appropriately (banner,
                // retry-time display, contact link).
                var code = $"http-{(int)resp.StatusCode}";
                try
                {
                    var body = await resp.Content.ReadFromJsonAsync<WorkerErrorBody>(WireJson, ct).ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(body?.Error)) code = body!.Error!;
                }
                catch { /* not JSON, keep the http-N code */ }
                _log.LogWarning("Free-pro request returned {Status} ({Code})", resp.StatusCode, code);
                // The error code from the body or the http-NNN fallback is wrapped into a uniform
                // error result.
                return FreeProErrorResult(code);
            }
            var receipt = await resp.Content.ReadFromJsonAsync<FreeProRequestResponse>(WireJson, ct).ConfigureAwait(false);
            // A JSON null receipt is reported as "empty-response" rather than as an exception.
            if (receipt is null) return FreeProErrorResult("empty-response");

            // The server's DateTime expiry is pinned to a zero offset, e.g. a value read as 12:00
            // becomes 12:00+00:00.
            var result = new FreeProRequestResult(
                Id:               receipt.Id,
                Status:           receipt.Status,
                LicenseKey:       receipt.LicenseKey,
                LicenseExpiresUtc: receipt.LicenseExpiresUtc is null
                    ? (DateTimeOffset?)null
                    : new DateTimeOffset(receipt.LicenseExpiresUtc.Value, TimeSpan.Zero),
                DecisionNote:     receipt.DecisionNote,
                ErrorCode:        null);
            // Fold the new row into our local cache so the portal page can render
            // "pending review" the instant the user submits.
            await RefreshFreeProStatusAsync(ct).ConfigureAwait(false);
            // The result comes from the request response; the refresh above only updates the
            // cached row and events.
            return result;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Free-pro request failed");
            return FreeProErrorResult("network");
        }
    }

    /// <summary>
    /// Fetches the free-pro row and mirrors it in memory and on disk. It returns the last known
    /// value when the server can't be used, and null when the server reports no row.
    /// </summary>
    public async Task<FreeProStatus?> RefreshFreeProStatusAsync(CancellationToken ct = default)
    {
        if (_secretCache is null) await BootstrapIfNeededAsync(ct).ConfigureAwait(false);
        if (_secretCache is null) return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                _options.BaseUrl + "/v1/free-pro/status");
            req.Headers.Add("X-Install-Id",     _installId.CombinedId);
            req.Headers.Add("X-Machine-Id",     _machineId.MachineId);
            req.Headers.Add("X-Install-Secret", Convert.ToBase64String(_secretCache));
            AddAppIdHeader(req);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // 404 means the server holds no row: the in-memory status is cleared and listeners are
            // told.
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                _freeProStatus = null;
                RaiseChanged();
                return null;
            }
            // Other failures keep and return the previous value without raising an event.
            if (!resp.IsSuccessStatusCode) return _freeProStatus;
            var body = await resp.Content.ReadFromJsonAsync<FreeProStatusResponse>(WireJson, ct).ConfigureAwait(false);
            if (body is null) return _freeProStatus;
            // Timestamps are pinned to a zero offset. A missing category becomes an empty string
            // and a blank institution domain becomes null.
            _freeProStatus = new FreeProStatus(
                Id:                body.Id,
                Status:            body.Status,
                DecisionNote:      body.DecisionNote,
                LicenseKey:        body.LicenseKey,
                LicenseExpiresUtc: body.LicenseExpiresUtc is null
                    ? (DateTimeOffset?)null
                    : new DateTimeOffset(body.LicenseExpiresUtc.Value, TimeSpan.Zero),
                RequestedUtc:      new DateTimeOffset(body.RequestedUtc, TimeSpan.Zero),
                DecidedUtc:        body.DecidedUtc is null
                    ? (DateTimeOffset?)null
                    : new DateTimeOffset(body.DecidedUtc.Value, TimeSpan.Zero),
                Category:          body.Category ?? string.Empty,
                InstitutionDomain: string.IsNullOrWhiteSpace(body.InstitutionDomain) ? null : body.InstitutionDomain);
            // A failing disk write is logged at Debug only; memory and the Changed event are still
            // updated.
            try { await _store.WriteFreeProStatusAsync(_freeProStatus, ct).ConfigureAwait(false); }
            catch (Exception ex) { _log.LogDebug(ex, "Free-pro status persist failed"); }
            RaiseChanged();
            return _freeProStatus;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Free-pro status refresh failed");
            // An exception also returns the last known row rather than null.
            return _freeProStatus;
        }
    }

    // ----- Delete my data ----------------------------------------------

    /// <summary>
    /// POSTs to /v1/delete with the install's auth headers. The Worker
    /// soft-deletes both `installs` and `machines` rows (purge_after = now +
    /// 30 days; the daily Cron purges past-deadline). On 200/404 we wipe
    /// the local secret, token and free-pro status and bootstrap again.
    ///
    /// Failures keep the local files — server state may or may not have
    /// moved, so we leave local-machine artefacts intact and let the user
    /// retry. The 401 case is treated as success (the server already forgot
    /// us before this call).
    /// </summary>
    public async Task<DeleteMyDataResult> DeleteMyDataAsync(CancellationToken ct = default)
    {
        // Requests server-side deletion, then wipes local state and bootstraps again; the return
        // value distinguishes local-only, network and server outcomes.
        if (_secretCache is null) await BootstrapIfNeededAsync(ct).ConfigureAwait(false);
        if (_secretCache is null)
        {
            // With no secret there is nothing to authenticate with, so only local state is wiped
            // and the result reports failure.
            await WipeLocalStateAsync(ct).ConfigureAwait(false);
            _log.LogWarning("Delete-my-data: no install secret; cleared local state only");
            return new DeleteMyDataResult(false, "not-bootstrapped");
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post,
                _options.BaseUrl + "/v1/delete");
            req.Headers.Add("X-Install-Id",     _installId.CombinedId);
            req.Headers.Add("X-Machine-Id",     _machineId.MachineId);
            req.Headers.Add("X-Install-Secret", Convert.ToBase64String(_secretCache));

            // No timeout of its own; an HttpClient timeout surfaces as TaskCanceledException and
            // is handled below.
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);

            // 401 — server doesn't recognise our secret. This happens when our
            // server-side row was already soft-marked for purge (deleted on
            // another machine, or the periodic Cron got there first). Wipe
            // the local secret + token (both are bound to the install
            // identity, so they're orphaned without it) but keep the free-pro
            // status and the install ids, then bootstrap again.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                _log.LogWarning("Delete-my-data: 401 — secret invalid, server row not deleted; wiping local auth + re-bootstrapping");
                await WipeAuthStateAsync(ct).ConfigureAwait(false);
                try { await BootstrapIfNeededAsync(ct).ConfigureAwait(false); }
                catch (Exception ex) { _log.LogDebug(ex, "Post-delete-401 re-bootstrap failed"); }
                // Reported as success with a code, so callers can tell the server-side row was not
                // removed by this call.
                return new DeleteMyDataResult(true, "deleted-locally-secret-invalid");
            }
            // 404 counts as success alongside 2xx. Example: 404 falls through to the full wipe;
            // 500 returns "http-500" and leaves every local file in place.
            if (!resp.IsSuccessStatusCode && resp.StatusCode != HttpStatusCode.NotFound)
            {
                var code = $"http-{(int)resp.StatusCode}";
                _log.LogWarning("Delete-my-data: server returned {Code}", code);
                return new DeleteMyDataResult(false, code);
            }

            // The full wipe, including the free-pro status, runs before re-bootstrap so the new
            // secret starts from an empty cache.
            await WipeLocalStateAsync(ct).ConfigureAwait(false);
            // BootstrapIfNeededAsync catches its own network errors; this try covers what lies
            // outside its catch, such as a cancelled gate wait or a fast-path disk read.
            try { await BootstrapIfNeededAsync(ct).ConfigureAwait(false); }
            catch (Exception ex) { _log.LogDebug(ex, "Post-delete bootstrap failed; user can retry from Settings"); }
            return new DeleteMyDataResult(true, null);
        }
        catch (HttpRequestException hre)
        {
            // Network-class failure (DNS / connection refused / TLS handshake).
            // Genuine "couldn't reach the server" — server state may or may not
            // have moved. Local cleanup deferred so the user can retry cleanly.
            _log.LogWarning(hre, "Delete-my-data: network failure");
            // Local files are kept, so a retry can still authenticate with the existing secret.
            return new DeleteMyDataResult(false, "network");
        }
        catch (TaskCanceledException tce)
        {
            // Timeout-class failure. Logged separately, reported as a network failure.
            _log.LogWarning(tce, "Delete-my-data: request timed out / cancelled");
            // A cancellation from the caller's own token also lands here and is reported as
            // "network".
            return new DeleteMyDataResult(false, "network");
        }
        catch (Exception ex)
        {
            // Anything else (DTO shape, JSON encode, header parse).
            _log.LogWarning(ex, "Delete-my-data failed");
            // Any other exception leaves local state untouched and returns "exception".
            return new DeleteMyDataResult(false, "exception");
        }
    }

    /// <summary>
    /// Deletes the secret and token files independently, so a failing secret delete still attempts
    /// the token. Memory is then cleared regardless, and NotStarted makes the next authenticated
    /// call bootstrap again.
    /// </summary>
    private async Task WipeAuthStateAsync(CancellationToken ct)
    {
        try { await _store.DeleteSecretAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) { _log.LogDebug(ex, "Wipe-auth: clearing secret failed"); }
        try { await _store.DeleteTokenAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) { _log.LogDebug(ex, "Wipe-auth: clearing token failed"); }
        _secretCache = null;
        _token = null;
        EmailRebindDetected = false;
        // State is reset before Changed fires, so Changed listeners already see NotStarted.
        SetState(BootstrapState.NotStarted);
        RaiseChanged();
    }

    /// <summary>
    /// Full local wipe: free-pro status first, then the auth state; the install and machine ids are
    /// left alone.
    /// </summary>
    private async Task WipeLocalStateAsync(CancellationToken ct)
    {
        try { await _store.DeleteFreeProStatusAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) { _log.LogDebug(ex, "Delete-my-data: clearing free-pro status failed"); }
        _freeProStatus = null;
        await WipeAuthStateAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Wipe then bootstrap; any failure is logged, and the caller learns the outcome from State or
    /// _secretCache.
    /// </summary>
    private async Task SelfHealInvalidSecretAsync(CancellationToken ct)
    {
        await WipeAuthStateAsync(ct).ConfigureAwait(false);
        try { await BootstrapIfNeededAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) { _log.LogDebug(ex, "Self-heal re-bootstrap failed; user can retry from Settings"); }
    }

    // ----- internals ---------------------------------------------------

    private async Task TryLoadCacheAsync()
    {
        // Loads in order secret, token, free-pro status. An exception stops the remaining steps,
        // e.g. a failing token read leaves the status unloaded and State not yet Ready, although
        // the secret is in memory; the fast path of BootstrapIfNeededAsync then sets Ready.
        try
        {
            // Store reads run without a cancellation token, since no caller's token exists at
            // construction time.
            if (_store.HasSecret) _secretCache = await _store.ReadSecretAsync().ConfigureAwait(false);
            if (_store.HasToken)
            {
                _token = await _store.ReadTokenAsync().ConfigureAwait(false);
                // Changed fires once per item loaded, so listeners may see two events.
                RaiseChanged();
            }
            if (_store.HasFreeProStatus)
            {
                _freeProStatus = await _store.ReadFreeProStatusAsync().ConfigureAwait(false);
                RaiseChanged();
            }
            // Ready is set only when a secret was loaded; otherwise the state stays NotStarted
            // until someone bootstraps.
            if (_secretCache is not null) SetState(BootstrapState.Ready);

            // When no token or free-pro status is cached yet, fetch them in the
            // background. Best-effort — failures are logged by the callees.
            if (_secretCache is not null)
            {
                // Fire-and-forget calls: both catch their own errors, and State is already Ready,
                // so the sync skips bootstrap.
                if (_token is null) _ = SyncStatusAsync(default);
                if (_freeProStatus is null) _ = RefreshFreeProStatusAsync();
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Loading registration cache failed");
        }
    }

    /// <summary>
    /// Publishes only real transitions, e.g. Ready to Ready raises nothing. The event is raised on
    /// whatever thread runs the caller, often a thread-pool thread after ConfigureAwait(false).
    /// </summary>
    private void SetState(BootstrapState s)
    {
        if (_state == s) return;
        _state = s;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reports an earned certificate for a group to the server and caches the returned id locally,
    /// one entry per group.
    /// </summary>
    public async Task<CertificateClaimResult> ClaimCertificateAsync(
        string groupId, string groupTitle, CancellationToken ct = default)
    {
        if (_state != BootstrapState.Ready) await BootstrapIfNeededAsync(ct).ConfigureAwait(false);
        if (_secretCache is null) return new CertificateClaimResult(false, null, null, "bootstrap-not-ready");
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _options.BaseUrl + "/v1/certificates/earned");
            req.Headers.Add("X-Install-Id", _installId.CombinedId);
            req.Headers.Add("X-Machine-Id", _machineId.MachineId);
            req.Headers.Add("X-Install-Secret", Convert.ToBase64String(_secretCache));
            AddAppIdHeader(req);
            req.Content = JsonContent.Create(new { groupId, groupTitle }, mediaType: null, WireJson);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // A non-success status is reported as http-NNN and nothing is cached.
            if (!resp.IsSuccessStatusCode) return new CertificateClaimResult(false, null, null, $"http-{(int)resp.StatusCode}");
            var dto = await resp.Content.ReadFromJsonAsync<CertResponse>(WireJson, ct).ConfigureAwait(false);
            // A response without a certificate id is treated as "bad-response".
            if (dto?.CertificateId is null) return new CertificateClaimResult(false, null, null, "bad-response");
            // A missing issue time falls back to the local UTC clock.
            var issued = dto.IssuedUtc ?? DateTimeOffset.UtcNow;
            // Cache locally so it shows after sign-out / offline.
            try
            {
                var cache = await _store.ReadCertificatesAsync(ct).ConfigureAwait(false) ?? new List<EarnedCertificate>();
                // Removes any earlier entry for the same group ignoring case, e.g. a cached
                // "Group-A" is replaced by a new claim for "group-a".
                cache.RemoveAll(c => string.Equals(c.GroupId, groupId, StringComparison.OrdinalIgnoreCase));
                cache.Add(new EarnedCertificate(groupId, groupTitle, dto.CertificateId, issued));
                await _store.WriteCertificatesAsync(cache, ct).ConfigureAwait(false);
            }
            catch (Exception ex) { _log.LogDebug(ex, "Failed to cache certificate locally"); }
            // Success is reported even when the local cache write failed above.
            return new CertificateClaimResult(true, dto.CertificateId, issued, null);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Certificate claim failed");
            return new CertificateClaimResult(false, null, null, "network");
        }
    }

    /// <summary>
    /// Prefers the server list and refreshes the cache from it, falling back to the cache when
    /// offline, not Ready or the request fails; an empty list when nothing is cached.
    /// </summary>
    public async Task<IReadOnlyList<EarnedCertificate>> ListCertificatesAsync(CancellationToken ct = default)
    {
        // No bootstrap attempt here: the network is used only when bootstrap already finished.
        if (_state == BootstrapState.Ready && _secretCache is not null)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, _options.BaseUrl + "/v1/certificates");
                req.Headers.Add("X-Install-Id", _installId.CombinedId);
                req.Headers.Add("X-Machine-Id", _machineId.MachineId);
                req.Headers.Add("X-Install-Secret", Convert.ToBase64String(_secretCache));
                AddAppIdHeader(req);
                using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode)
                {
                    var dto = await resp.Content.ReadFromJsonAsync<CertListResponse>(WireJson, ct).ConfigureAwait(false);
                    // Items without a certificate id are dropped; a missing group becomes an empty
                    // string and a missing time the local UTC clock.
                    var items = (dto?.Items ?? new List<CertResponse>())
                        .Where(i => i.CertificateId is not null)
                        .Select(i => new EarnedCertificate(i.GroupId ?? "", i.GroupTitle ?? "", i.CertificateId!, i.IssuedUtc ?? DateTimeOffset.UtcNow))
                        .ToList();
                    // The server list replaces the whole cache; a write failure throws into the
                    // catch and the method falls back to the cache.
                    await _store.WriteCertificatesAsync(items, ct).ConfigureAwait(false);
                    return items;
                }
            }
            catch (Exception ex) { _log.LogDebug(ex, "Certificate list fetch failed; using local cache"); }
        }
        return await _store.ReadCertificatesAsync(ct).ConfigureAwait(false) ?? new List<EarnedCertificate>();
    }

    /// <summary>
    /// Memory mirror set by RequestDisplayNameAsync, RefreshDisplayNameStatusAsync or a store read.
    /// </summary>
    public DisplayNameStatus? DisplayNameStatus => _displayName;

    /// <summary>
    /// Submits a public display name for review and records the returned status as the current one.
    /// </summary>
    public async Task<DisplayNameResult> RequestDisplayNameAsync(string requestedName, CancellationToken ct = default)
    {
        if (_state != BootstrapState.Ready) await BootstrapIfNeededAsync(ct).ConfigureAwait(false);
        if (_secretCache is null) return new DisplayNameResult(false, "error", "bootstrap-not-ready");
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _options.BaseUrl + "/v1/display-names/request");
            req.Headers.Add("X-Install-Id", _installId.CombinedId);
            req.Headers.Add("X-Machine-Id", _machineId.MachineId);
            req.Headers.Add("X-Install-Secret", Convert.ToBase64String(_secretCache));
            AddAppIdHeader(req);
            req.Content = JsonContent.Create(new { requestedName }, mediaType: null, WireJson);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // The worker's error field is used when readable, otherwise http-NNN.
                var err = await TryReadErrorAsync(resp, ct).ConfigureAwait(false);
                return new DisplayNameResult(false, "error", err ?? $"http-{(int)resp.StatusCode}");
            }
            var dn = await resp.Content.ReadFromJsonAsync<DnResponse>(WireJson, ct).ConfigureAwait(false);
            // A missing status becomes "pending"; a missing name or time falls back to the
            // submitted name and the local clock, and the decision fields stay null.
            var status = dn?.Status ?? "pending";
            _displayName = new DisplayNameStatus(status, dn?.RequestedName ?? requestedName,
                dn?.RequestedUtc ?? DateTimeOffset.UtcNow, null, null);
            // Store failures are ignored entirely, so memory can be newer than disk.
            try { await _store.WriteDisplayNameAsync(_displayName, ct).ConfigureAwait(false); } catch { }
            RaiseChanged();
            return new DisplayNameResult(true, status, null);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Display-name request failed");
            return new DisplayNameResult(false, "error", "network");
        }
    }

    /// <summary>
    /// Returns the server's display-name status when Ready, otherwise the memory or stored value. A
    /// 404 clears memory and returns null.
    /// </summary>
    public async Task<DisplayNameStatus?> RefreshDisplayNameStatusAsync(CancellationToken ct = default)
    {
        if (_state == BootstrapState.Ready && _secretCache is not null)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, _options.BaseUrl + "/v1/display-names/status");
                req.Headers.Add("X-Install-Id", _installId.CombinedId);
                req.Headers.Add("X-Machine-Id", _machineId.MachineId);
                req.Headers.Add("X-Install-Secret", Convert.ToBase64String(_secretCache));
                AddAppIdHeader(req);
                using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
                if (resp.StatusCode == HttpStatusCode.NotFound) { _displayName = null; RaiseChanged(); return null; }
                if (resp.IsSuccessStatusCode)
                {
                    var d = await resp.Content.ReadFromJsonAsync<DnResponse>(WireJson, ct).ConfigureAwait(false);
                    // A success body without a status falls through to the cached value instead of
                    // replacing it.
                    if (d?.Status is not null)
                    {
                        _displayName = new DisplayNameStatus(d.Status, d.RequestedName ?? "", d.RequestedUtc ?? DateTimeOffset.UtcNow, d.DecidedUtc, d.DecisionNote);
                        try { await _store.WriteDisplayNameAsync(_displayName, ct).ConfigureAwait(false); } catch { }
                        RaiseChanged();
                        return _displayName;
                    }
                }
            }
            catch (Exception ex) { _log.LogDebug(ex, "Display-name status refresh failed; using cache"); }
        }
        // The memory value wins; disk is read only when nothing is in memory.
        _displayName ??= await _store.ReadDisplayNameAsync(ct).ConfigureAwait(false);
        return _displayName;
    }

    /// <summary>
    /// Public roster for this app: plain GET with no install headers; every failure yields an empty
    /// list.
    /// </summary>
    public async Task<IReadOnlyList<PublishedName>> ListPublishedNamesAsync(CancellationToken ct = default)
    {
        try
        {
            // A null AppId is sent as an empty app_id value.
            var app = Uri.EscapeDataString(_options.AppId ?? "");
            using var resp = await _http.GetAsync(_options.BaseUrl + "/v1/display-names?app_id=" + app, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return Array.Empty<PublishedName>();
            var dto = await resp.Content.ReadFromJsonAsync<DnRosterResponse>(WireJson, ct).ConfigureAwait(false);
            // Blank names are dropped before mapping.
            return (dto?.Items ?? new List<DnRosterItem>())
                .Where(i => !string.IsNullOrWhiteSpace(i.Name))
                .Select(i => new PublishedName(i.Name!))
                .ToList();
        }
        catch (Exception ex) { _log.LogDebug(ex, "Display-name roster fetch failed"); return Array.Empty<PublishedName>(); }
    }

    /// <summary>
    /// Certificate wire shape, read via WireJson: certificate_id, group_id, group_title,
    /// issued_utc.
    /// </summary>
    private sealed class CertResponse
    {
        public string? CertificateId { get; set; }
        public string? GroupId { get; set; }
        public string? GroupTitle { get; set; }
        public DateTimeOffset? IssuedUtc { get; set; }
    }
    /// <summary>
    /// List wrapper: an items array of the same entries; a missing array is treated as empty.
    /// </summary>
    private sealed class CertListResponse { public List<CertResponse>? Items { get; set; } }
    /// <summary>
    /// Shared by the request and status display-name calls; DecidedUtc and DecisionNote are read
    /// only by the refresh.
    /// </summary>
    private sealed class DnResponse
    {
        public string? Status { get; set; }
        public string? RequestedName { get; set; }
        public DateTimeOffset? RequestedUtc { get; set; }
        public DateTimeOffset? DecidedUtc { get; set; }
        public string? DecisionNote { get; set; }
    }
    /// <summary>
    /// Roster wrapper: an items array of name objects.
    /// </summary>
    private sealed class DnRosterResponse { public List<DnRosterItem>? Items { get; set; } }
    private sealed class DnRosterItem { public string? Name { get; set; } }
    /// <summary>
    /// Same single error field as WorkerErrorBody; read only by TryReadErrorAsync.
    /// </summary>
    private sealed class ErrResponse { public string? Error { get; set; } }

    /// <summary>
    /// Returns null on a missing field or on any read failure, including a non-JSON body, so
    /// callers can fall back to the status code.
    /// </summary>
    private static async Task<string?> TryReadErrorAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        try { return (await resp.Content.ReadFromJsonAsync<ErrResponse>(WireJson, ct).ConfigureAwait(false))?.Error; }
        catch { return null; }
    }

    /// <summary>
    /// Without subscribers the null-conditional makes this a no-op.
    /// </summary>
    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Calls that use this helper send X-App-Id only when AppId is non-blank; calls that skip it
    /// never send the header.
    /// </summary>
    private void AddAppIdHeader(HttpRequestMessage req)
    {
        if (!string.IsNullOrWhiteSpace(_options.AppId))
            req.Headers.Add("X-App-Id", _options.AppId);
    }

    /// <summary>
    /// Shared serializer settings: property names are written as snake_case and matched ignoring
    /// case on read, e.g. InstallSecret maps to install_secret and EmailRegistered to
    /// email_registered.
    /// </summary>
    private static readonly JsonSerializerOptions WireJson = new()
    {
        PropertyNamingPolicy    = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    // ----- DTOs --------------------------------------------------------
    //
    // serverClock is included in BootstrapResponse for completeness; clock-skew
    // measurement is implementation-dependent and deferred. We deliberately do
    // NOT read it yet — adding it back when the caller actually consumes it
    // avoids speculative properties that the wire format may rename.

    /// <summary>
    /// Identifies the install to the Worker — lets the operator see what platform /
    /// architecture / host-kind registrations come from. Total payload is well under
    /// 512 bytes; never contains user data.
    /// </summary>
    private sealed class BootstrapRequest
    {
        /// <summary>
        /// String fields default to empty, so they serialise as "" rather than null if never set.
        /// </summary>
        public string InstallId { get; set; } = string.Empty;
        public string MachineId { get; set; } = string.Empty;
        public string AppId     { get; set; } = string.Empty;
        /// <summary>
        /// Filled by ClientInstallInfo.Detect; null would serialise as JSON null.
        /// </summary>
        public ClientInstallInfo? Client { get; set; }
    }
    private sealed class ReclaimConfirmRequest
    {
        /// <summary>
        /// Normalised by ConfirmReclaimAsync before sending: email trimmed and lowercased, OTP
        /// trimmed.
        /// </summary>
        public string Email        { get; set; } = string.Empty;
        public string Otp          { get; set; } = string.Empty;
        public string NewInstallId { get; set; } = string.Empty;
        public string MachineId    { get; set; } = string.Empty;
        public string AppId        { get; set; } = string.Empty;
    }
    /// <summary>
    /// Used for both bootstrap and reclaim answers; a missing install_secret leaves the default
    /// string.
    /// </summary>
    private sealed class BootstrapResponse
    {
        public string InstallSecret { get; set; } = string.Empty;
    }
    /// <summary>
    /// Eligibility wire shape; the booleans default to false when the server omits them.
    /// </summary>
    private sealed class EligibilityResponse
    {
        public string? EmailDomain { get; set; }
        /// <summary>
        /// Its mere presence sets WouldAutofill, and its Category becomes QualifiedCategory.
        /// </summary>
        public QualifiedDomainBlob? QualifiedDomain { get; set; }
        public bool WouldAutoApprove { get; set; }
        public bool IsPublicEmailDomain { get; set; }
        public List<CategoryBlob>? AvailableCategories { get; set; }
    }
    private sealed class QualifiedDomainBlob
    {
        public string Category    { get; set; } = string.Empty;
        public bool AutoApprove   { get; set; }
    }
    /// <summary>
    /// Mapped one-to-one onto FreeProCategory by id and description.
    /// </summary>
    private sealed class CategoryBlob
    {
        public string Id          { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }
    /// <summary>
    /// Receipt of a new request; the DateTime expiry is converted to a zero-offset DateTimeOffset
    /// on mapping.
    /// </summary>
    private sealed class FreeProRequestResponse
    {
        public string Id                   { get; set; } = string.Empty;
        public string Status               { get; set; } = string.Empty;
        public string? LicenseKey          { get; set; }
        public DateTime? LicenseExpiresUtc { get; set; }
        public string? DecisionNote        { get; set; }
    }
    /// <summary>
    /// Free-pro row shape; every DateTime field is pinned to a zero offset when mapped onto
    /// FreeProStatus.
    /// </summary>
    private sealed class FreeProStatusResponse
    {
        public string Id                 { get; set; } = string.Empty;
        public string Status             { get; set; } = string.Empty;
        public string? DecisionNote      { get; set; }
        public string? LicenseKey        { get; set; }
        public DateTime? LicenseExpiresUtc { get; set; }
        /// <summary>
        /// Not nullable, so a missing requested_utc reads as default(DateTime).
        /// </summary>
        public DateTime RequestedUtc     { get; set; }
        public DateTime? DecidedUtc      { get; set; }
        public string? Category          { get; set; }
        public string? InstitutionDomain { get; set; }
    }
    /// <summary>
    /// Raw token string plus parsed claims; Claims defaults to a new object so an omitted claims
    /// block yields default claims instead of null.
    /// </summary>
    private sealed class StatusResponse
    {
        public string Token           { get; set; } = string.Empty;
        public StatusClaimsDto Claims { get; set; } = new();
    }
    private sealed class StatusClaimsDto
    {
        public string InstallId        { get; set; } = string.Empty;
        public string AppId            { get; set; } = string.Empty;
        /// <summary>
        /// Used when the server omits the tier.
        /// </summary>
        public string CurrentRecordedTier { get; set; } = "Free";
        public string? EmailRegistered  { get; set; }
        public bool EmailConfirmed     { get; set; }
        public bool MarketingOptIn     { get; set; }
        public List<RegistrationHistoryEntry>? HistorySummary { get; set; }
        /// <summary>
        /// Both default to default(DateTimeOffset) when omitted.
        /// </summary>
        public DateTimeOffset IssuedUtc  { get; set; }
        public DateTimeOffset ValidUntil { get; set; }
    }

    /// <summary>Map a free-pro error code onto a result. Centralised so every
    /// error path returns the same shape.</summary>
    internal static FreeProRequestResult FreeProErrorResult(string code)
        => new(string.Empty, "error", null, null, null, code);

    /// <summary>Read-back of {error, ...} bodies the worker emits on 4xx.</summary>
    private sealed class WorkerErrorBody
    {
        /// <summary>
        /// Worker error code such as a cooldown name; null when absent.
        /// </summary>
        public string? Error { get; set; }
    }

    private sealed class ResendResponse
    {
        /// <summary>
        /// False when the field is omitted, which the resend mapping treats as "mail sent".
        /// </summary>
        public bool AlreadyConfirmed { get; set; }
    }
}
