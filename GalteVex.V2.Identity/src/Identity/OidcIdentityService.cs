using System.Text.Json;
using GalteVex.V2.Identity.Validation;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GalteVex.V2.Identity;

/// <summary>
/// OIDC sign-in for Entra and Google: browser login through the redirect strategy, code exchange
/// at the provider's token endpoint, full ID-token validation, and silent renewal with the stored
/// refresh token. Nothing is signed in until a validated token arrives; a refused login or a failed
/// renewal leaves (or puts) the app signed out.
/// </summary>
public sealed class OidcIdentityService : IIdentityService
{
    private static readonly TimeSpan RenewBefore = TimeSpan.FromMinutes(5);

    private readonly IOptionsMonitor<OidcProviderOptions> _providers;
    private readonly IOidcRedirectStrategy _redirect;
    private readonly IRefreshTokenStore _refreshTokens;
    private readonly OidcTokenValidator _validator;
    private readonly HttpClient _http;
    private readonly ILogger<OidcIdentityService>? _log;
    private IdentityClaims? _user;
    private string? _idToken;

    public OidcIdentityService(IOptionsMonitor<OidcProviderOptions> providers, IOidcRedirectStrategy redirect,
        IRefreshTokenStore refreshTokens, OidcTokenValidator validator, HttpClient http, ILogger<OidcIdentityService>? log = null)
    {
        _providers = providers;
        _redirect = redirect;
        _refreshTokens = refreshTokens;
        _validator = validator;
        _http = http;
        _log = log;
    }

    public bool IsSignedIn => _user is not null;
    /// <summary>Null while signed out.</summary>
    public IdentityClaims? CurrentUser => _user;
    public event EventHandler? UserChanged;

    public async Task SignInAsync(OidcProviderKind provider, CancellationToken ct = default)
    {
        var options = Resolve(provider) ?? throw new InvalidOperationException($"Sign-in with {provider} is not configured.");
        var session = await _redirect.BeginAsync(options, ct).ConfigureAwait(false);
        var code = await session.AuthorizationCode.WaitAsync(ct).ConfigureAwait(false);
        await RedeemAsync(options, new()
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = session.RedirectUri,
            ["code_verifier"] = session.CodeVerifier,
        }, ct).ConfigureAwait(false);
    }

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        foreach (var kind in new[] { OidcProviderKind.Entra, OidcProviderKind.Google })
            await _refreshTokens.RemoveAsync(kind.ToString(), ct).ConfigureAwait(false);
        SetUser(null, null);
    }

    public async Task<string?> EnsureFreshIdTokenAsync(CancellationToken ct = default)
    {
        if (_user is not null && _user.ExpiresAtUtc - DateTimeOffset.UtcNow > RenewBefore) return _idToken;
        foreach (var kind in new[] { _user?.Provider ?? OidcProviderKind.Entra, OidcProviderKind.Entra, OidcProviderKind.Google }.Distinct())
        {
            if (Resolve(kind) is not { } options) continue;
            if (await _refreshTokens.GetAsync(kind.ToString(), ct).ConfigureAwait(false) is not { } stored) continue;
            try
            {
                await RedeemAsync(options, new() { ["grant_type"] = "refresh_token", ["refresh_token"] = stored.RefreshToken }, ct).ConfigureAwait(false);
                return _idToken;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log?.LogInformation(ex, "Silent renewal with {Provider} failed", kind);
            }
        }
        // The token is about to lapse and cannot be renewed: the session ends.
        SetUser(null, null);
        return null;
    }

    private OidcProviderOptions? Resolve(OidcProviderKind kind)
    {
        if (kind == OidcProviderKind.Auto)
            kind = Resolve(OidcProviderKind.Entra) is not null ? OidcProviderKind.Entra : OidcProviderKind.Google;
        var options = _providers.Get(kind.ToString());
        return string.IsNullOrWhiteSpace(options.ClientId) ? null : options;
    }

    /// <summary>Posts a token request; only a validated ID token signs the user in.</summary>
    private async Task RedeemAsync(OidcProviderOptions options, Dictionary<string, string> form, CancellationToken ct)
    {
        form["client_id"] = options.ClientId!;
        using var resp = await _http.PostAsync(options.TokenEndpoint, new FormUrlEncodedContent(form), ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false) is { Length: > 0 } body ? body : "{}");
        string? Field(string name) => doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(name, out var v) ? v.GetString() : null;
        if (!resp.IsSuccessStatusCode || Field("id_token") is not { } idToken)
            throw new InvalidOperationException($"Sign-in was refused ({Field("error") ?? $"http-{(int)resp.StatusCode}"}).");

        var claims = await _validator.ValidateAsync(idToken, new OidcValidationOptions { ExpectedAudiences = [options.ClientId!] }, ct).ConfigureAwait(false);
        if (Field("refresh_token") is { Length: > 0 } refresh)
            await _refreshTokens.SetAsync(options.Provider.ToString(), new RefreshTokenRecord(refresh, DateTimeOffset.UtcNow), ct).ConfigureAwait(false);
        SetUser(claims, idToken);
    }

    private void SetUser(IdentityClaims? user, string? idToken)
    {
        var changed = _user != user;
        _user = user;
        _idToken = idToken;
        if (changed) UserChanged?.Invoke(this, EventArgs.Empty);
    }
}
