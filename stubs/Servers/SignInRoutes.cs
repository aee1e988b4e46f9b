// Stand-in for an OIDC provider's authorize and token endpoints (OidcProviderOptions.AuthorizeEndpoint /
// TokenEndpoint, here <base>/signin/...). It refuses every sign-in: the authorize request is sent back to
// its loopback redirect_uri with error=access_denied, and the token endpoint answers invalid_grant. It
// mints no token and publishes no key.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Servers;

public static class SignInRoutes
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/signin/authorize", (string? redirect_uri, string? state, string? client_id) =>
        {
            if (!Uri.TryCreate(redirect_uri, UriKind.Absolute, out var back) || back.Scheme != Uri.UriSchemeHttp || !back.IsLoopback)
                return Results.Json(new { error = "invalid_request", error_description = "redirect_uri must be a loopback http address." }, statusCode: 400);
            var reason = string.IsNullOrEmpty(client_id) ? "unauthorized_client" : "access_denied";
            return Results.Redirect($"{redirect_uri}{(redirect_uri!.Contains('?') ? '&' : '?')}error={reason}&state={Uri.EscapeDataString(state ?? "")}");
        });
        app.MapPost("/signin/token", async (HttpRequest request) =>
        {
            var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
            var grant = form?["grant_type"].ToString();
            return Results.Json(new
            {
                error = grant is "authorization_code" or "refresh_token" ? "invalid_grant" : "unsupported_grant_type",
                error_description = "This sign-in server grants no tokens.",
            }, statusCode: 400);
        });
    }
}
