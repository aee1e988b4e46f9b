/*
 * Turns a licence key into a signed lease from the licence server, stores the lease under the
 * shared storage root, and decides the licence tier from its claims. ActivateAsync posts the key,
 * checks the answer through Evaluate, writes the envelope to disk and adopts its claims.
 * LoadOnStartupAsync re-reads and re-judges that file, and RemoveKeyAsync deletes it. All three go
 * through Adopt, which sets the one shared _claims field and raises Changed when the resulting
 * tier differs. Tier is recomputed from _claims and the clock on every read, so no timer is needed
 * for expiry.
 */
using System.Net.Http.Json;
using System.Text.Json;
using GalteVex.V2.Core.Licensing;
using GalteVex.V2.Core.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GalteVex.V2.Licensing.Lease;

/// <summary>
/// Custom-key tier. The licence server exchanges a key for a signed lease, which is kept under the
/// shared storage and verified again at every start. A paid tier comes only from a lease that passes
/// <see cref="LeaseVerifier.Verify"/> with the built-in keys, names this app and is in date.
/// </summary>
public sealed class LeaseLicenseService : ILicenseService
{
    /// <summary>
    /// With LeaseFile this puts the lease at licensing/lease.json under the storage root; LeasePath
    /// and the write in ActivateAsync both build that location.
    /// </summary>
    private const string LicenseDir = "licensing";
    private const string LeaseFile = "lease.json";

    private readonly string _appId;
    private readonly CustomKeyOptions _options;
    private readonly ISharedStorage _storage;
    private readonly HttpClient _http;
    private readonly ILogger<LeaseLicenseService> _log;
    /// <summary>Claims of the held lease; set only from a lease whose signature verified.</summary>
    private LeaseClaims? _claims;

    public LeaseLicenseService(string appId, IOptions<LicenseOptions> options, ISharedStorage storage, HttpClient http,
        ILogger<LeaseLicenseService> log)
    {
        _appId = appId;
        // Only the custom-key section of the licence options is kept; it supplies the server base
        // URL, the app id override and the major version sent on activation.
        _options = options.Value.CustomKey;
        _storage = storage;
        _http = http;
        _log = log;
    }

    /// <summary>Judged on every read, so a lease that runs out drops to Free.</summary>
    public LicenseTier Tier => TierOf(_claims, _appId, DateTime.UtcNow);

    /// <summary>
    /// The feature id is not consulted: any paid tier gives true and Free gives false.
    /// </summary>
    public Task<bool> HasFeatureAsync(string featureId, CancellationToken ct = default) =>
        Task.FromResult(Tier != LicenseTier.Free);

    public event EventHandler? Changed;

    public async Task<EnterKeyOutcome> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        // A null or whitespace-only key becomes empty and is refused before any network call.
        licenseKey = licenseKey?.Trim() ?? string.Empty;
        if (licenseKey.Length == 0) return new EnterKeyOutcome(false, "Enter a licence key.");
        SignedLeaseEnvelope? envelope;
        try
        {
            // The app id sent to the server is the configured override when one is set, but the
            // returned lease is still judged against the constructor's app id below.
            var request = new
            {
                license_key = licenseKey,
                app_id = string.IsNullOrEmpty(_options.AppId) ? _appId : _options.AppId,
                app_major_version = _options.AppMajorVersion,
            };
            // The relative "activate" is resolved against the base URL by Uri rules, so a base
            // path without a trailing slash has its last segment replaced rather than extended.
            using var resp = await _http.PostAsJsonAsync(new Uri(new Uri(_options.LicenseServerBaseUrl), "activate"), request, ct)
                .ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // When a refusal body has an error text, that text becomes the user-facing
                // message; otherwise the HTTP status code is quoted.
                var reason = await ReadErrorAsync(resp, ct).ConfigureAwait(false);
                _log.LogInformation("Lease: licence server refused the key (HTTP {Status}): {Reason}", (int)resp.StatusCode, reason);
                return new EnterKeyOutcome(false, reason ?? $"The licence server refused the key (HTTP {(int)resp.StatusCode}).");
            }
            envelope = await resp.Content.ReadFromJsonAsync<SignedLeaseEnvelope>(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any exception from sending the request or reading the response ends here, including
            // a body that will not deserialize, and is reported as the server being unreachable.
            _log.LogInformation(ex, "Lease: licence server request failed.");
            return new EnterKeyOutcome(false, "The licence server could not be reached.");
        }

        var evaluation = Evaluate(envelope, _appId, DateTime.UtcNow, out var claims);
        // A lease with a valid signature that was issued for a different key is downgraded to
        // Free, so only a lease naming exactly the entered key is accepted. The comparison is
        // ordinal and uses the trimmed key.
        if (claims is not null && !string.Equals(claims.LicenseKey, licenseKey, StringComparison.Ordinal))
            evaluation = new LeaseEvaluation(LeaseVerdict.Free, "the lease is for another key");
        // MustRevalidate is rejected here as well as Free, so a freshly issued lease that is
        // already past its grace gives no paid tier.
        if (evaluation.Verdict is not (LeaseVerdict.Valid or LeaseVerdict.ValidInGrace))
        {
            _log.LogWarning("Lease: lease from the licence server rejected: {Reason}", evaluation.Reason);
            return new EnterKeyOutcome(false, "The licence server's answer was rejected: " + evaluation.Reason + ".");
        }

        // Storing is best effort. If the write fails, the lease is still adopted for this session,
        // but LoadOnStartupAsync will find nothing to restore on the next start.
        try
        {
            var dir = _storage.Ensure(Path.Combine(_storage.Root, LicenseDir));
            await File.WriteAllTextAsync(Path.Combine(dir, LeaseFile), JsonSerializer.Serialize(envelope), ct).ConfigureAwait(false);
        }
        catch (Exception ex) { _log.LogWarning(ex, "Lease: failed to store the lease."); }
        Adopt(claims);
        return new EnterKeyOutcome(true, null);
    }

    public Task RemoveKeyAsync(CancellationToken ct = default)
    {
        // TryDelete swallows deletion errors, so the in-memory tier drops to Free even if the file
        // remains.
        TryDelete(LeasePath());
        Adopt(null);
        return Task.CompletedTask;
    }

    /// <summary>Verifies the stored lease again. A lease that fails is deleted; one that has run out
    /// past its grace is offered to the licence server for renewal and counts as Free meanwhile.</summary>
    public async Task LoadOnStartupAsync(CancellationToken ct = default)
    {
        var path = LeasePath();
        if (!File.Exists(path)) return;
        SignedLeaseEnvelope? envelope = null;
        // A read or parse failure is only logged; envelope stays null and is still passed to
        // Evaluate.
        try { envelope = JsonSerializer.Deserialize<SignedLeaseEnvelope>(await File.ReadAllTextAsync(path, ct).ConfigureAwait(false)); }
        catch (Exception ex) { _log.LogDebug(ex, "Lease: stored lease unreadable."); }

        var evaluation = Evaluate(envelope, _appId, DateTime.UtcNow, out var claims);
        _log.LogInformation("Lease: stored lease {Verdict} ({Reason}).", evaluation.Verdict, evaluation.Reason);
        // Any Free verdict deletes the stored lease, whether from a bad signature, another app, no
        // paid tier or an expired licence. It is then not checked again on later starts.
        if (evaluation.Verdict == LeaseVerdict.Free)
        {
            TryDelete(path);
            Adopt(null);
            return;
        }
        // A MustRevalidate lease is adopted as well, although TierOf treats it as Free; its claims
        // supply the key for the renewal call. If renewal fails, the file is kept and the same
        // attempt repeats on the next start.
        Adopt(claims);
        if (evaluation.Verdict == LeaseVerdict.MustRevalidate)
            await ActivateAsync(claims!.LicenseKey, ct).ConfigureAwait(false);
    }

    /// <summary>Checks the signature against the built-in keys, then judges the claims.</summary>
    internal static LeaseEvaluation Evaluate(SignedLeaseEnvelope? envelope, string appId, DateTime utcNow, out LeaseClaims? claims)
    {
        // Only a verified envelope yields claims. Otherwise claims is null, and the verifier's
        // error, or "no lease", becomes the reason.
        var verified = LeaseVerifier.Verify(envelope);
        claims = verified.Ok ? verified.Claims : null;
        return claims is null ? new LeaseEvaluation(LeaseVerdict.Free, verified.Error ?? "no lease") : Judge(claims, appId, utcNow);
    }

    /// <summary>Judges the claims of a lease whose signature has verified.</summary>
    internal static LeaseEvaluation Judge(LeaseClaims claims, string appId, DateTime utcNow)
    {
        // Checks run in this order: app, tier, licence expiry, then the lease windows. The first
        // failing check supplies the reason, and a null AppIds list counts as another app.
        // Example: with a licence expiring next year, a lease that expired yesterday and grace
        // until tomorrow, the result is ValidInGrace; a day after the grace ends, it is
        // MustRevalidate.
        if (claims.AppIds?.Contains(appId, StringComparer.Ordinal) != true)
            return new LeaseEvaluation(LeaseVerdict.Free, "the lease is for another app");
        if (LicenseTierMapper.Map(claims.Tier) is null)
            return new LeaseEvaluation(LeaseVerdict.Free, "the lease names no paid tier");
        // ExpiresUtc ends the licence outright and takes precedence over the lease windows;
        // LeaseExpiresUtc and GraceUntilUtc only decide whether renewal is due.
        if (utcNow >= claims.ExpiresUtc)
            return new LeaseEvaluation(LeaseVerdict.Free, "the licence has expired");
        if (utcNow < claims.LeaseExpiresUtc)
            return new LeaseEvaluation(LeaseVerdict.Valid, "the lease is current");
        if (utcNow < claims.GraceUntilUtc)
            return new LeaseEvaluation(LeaseVerdict.ValidInGrace, "the lease is in its grace period");
        return new LeaseEvaluation(LeaseVerdict.MustRevalidate, "the lease has run out and must be renewed");
    }

    /// <summary>
    /// Judge is run again at the current time, and the claimed tier is mapped only for Valid or
    /// ValidInGrace; MustRevalidate and Free both give Free.
    /// </summary>
    private static LicenseTier TierOf(LeaseClaims? claims, string appId, DateTime utcNow) =>
        claims is not null && Judge(claims, appId, utcNow).Verdict is LeaseVerdict.Valid or LeaseVerdict.ValidInGrace
            ? LicenseTierMapper.Map(claims.Tier) ?? LicenseTier.Free
            : LicenseTier.Free;

    private void Adopt(LeaseClaims? claims)
    {
        // Tier is read before and after the swap, so Changed fires only when the effective tier
        // changes, not on every new lease adopted.
        var before = Tier;
        _claims = claims;
        if (Tier != before) Changed?.Invoke(this, EventArgs.Empty);
    }

    private string LeasePath() => Path.Combine(_storage.Root, LicenseDir, LeaseFile);

    private static void TryDelete(string path)
    {
        // Delete failures are ignored; callers go on to clear the claims either way.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>The reason in a refusal's JSON <c>error</c> field, if it gives one.</summary>
    private static async Task<string?> ReadErrorAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            // Only JSON errors are caught. A body without an error field gives null, and the
            // caller then falls back to the status-code message.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            return doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
        }
        catch (JsonException) { return null; }
    }
}
