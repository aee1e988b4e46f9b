/*
 * Obtains an app-only access token by posting a form to a tenant's token endpoint. Each public
 * method puts its own credential fields into a fresh dictionary and passes it to the shared
 * private method. That method adds the grant type, client id and scope, posts the form and parses
 * the JSON reply. A body that is not JSON, a non-success status, or a reply without access_token
 * becomes an exception carrying the server's error code or an http_ status. Otherwise the token is
 * returned with an expiry worked out from expires_in.
 */
using System.Text.Json;

namespace CalriLio.Sdk.Identity;

/// <summary>
/// The OAuth 2.0 client-credentials grant against a tenant's Entra ID token endpoint, with a
/// client secret or a signed client assertion. An error reply throws
/// <see cref="EntraClientCredentialsException"/>.
/// </summary>
public sealed class EntraClientCredentialsClient
{
    private readonly HttpClient _http;
    private readonly string _clientId;

    public EntraClientCredentialsClient(HttpClient http, string clientId, string tenantId)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _clientId = clientId;
        // The tenant id is escaped, so a value containing a slash or a space stays a single path
        // segment.
        TokenEndpoint = $"https://login.microsoftonline.com/{Uri.EscapeDataString(tenantId)}/oauth2/v2.0/token";
    }

    /// <summary>The token endpoint; also the audience of a client assertion.</summary>
    public string TokenEndpoint { get; }

    public Task<EntraTokenResponse> AcquireWithSecretAsync(string scope, string clientSecret, CancellationToken ct = default)
        => AcquireAsync(scope, new() { ["client_secret"] = clientSecret }, ct);

    public Task<EntraTokenResponse> AcquireWithAssertionAsync(string scope, string clientAssertion, CancellationToken ct = default)
        => AcquireAsync(scope, new()
        {
            ["client_assertion_type"] = "urn:ietf:params:oauth:client-assertion-type:jwt-bearer",
            ["client_assertion"] = clientAssertion,
        }, ct);

    private async Task<EntraTokenResponse> AcquireAsync(string scope, Dictionary<string, string> form, CancellationToken ct)
    {
        // These keys are added after the credential fields, so one dictionary carries the whole
        // request.
        form["grant_type"] = "client_credentials";
        form["client_id"] = _clientId;
        form["scope"] = scope;
        using var response = await _http.PostAsync(TokenEndpoint, new FormUrlEncodedContent(form), ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        JsonElement root;
        // A body that is not JSON, such as an HTML error page, is reported as invalid_response
        // with only the numeric status.
        try { root = JsonDocument.Parse(body).RootElement; }
        catch (JsonException) { throw new EntraClientCredentialsException("invalid_response", $"HTTP {(int)response.StatusCode}"); }

        // A success status without access_token is treated as an error too. The error code falls
        // back to a status form such as http_400 when the reply has no error field.
        if (!response.IsSuccessStatusCode || !root.TryGetProperty("access_token", out var token))
        {
            throw new EntraClientCredentialsException(
                root.TryGetProperty("error", out var e) ? e.GetString() ?? "error" : $"http_{(int)response.StatusCode}",
                root.TryGetProperty("error_description", out var d) ? d.GetString() : null);
        }
        // When expires_in is absent, the token is treated as valid for 3600 seconds, that is, one
        // hour.
        var seconds = root.TryGetProperty("expires_in", out var exp) && exp.TryGetInt32(out var s) ? s : 3600;
        // The expiry is counted from the local clock once the reply has been read, so it falls
        // slightly after the server's own count.
        return new EntraTokenResponse(token.GetString()!, DateTimeOffset.UtcNow.AddSeconds(seconds));
    }
}
