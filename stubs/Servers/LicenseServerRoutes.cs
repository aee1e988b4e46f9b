// Stand-in for the licence server that exchanges a custom licence key for a signed lease
// (LicenseOptions.CustomKey.LicenseServerBaseUrl, route "activate"). It knows no keys and holds no
// signing key, so it refuses every activation with the reason read from the request.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Servers;

public static class LicenseServerRoutes
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/licenses/activate", async (HttpRequest request) =>
        {
            string? key = null, appId = null;
            try
            {
                using var body = await JsonDocument.ParseAsync(request.Body);
                if (body.RootElement.TryGetProperty("license_key", out var k)) key = k.GetString();
                if (body.RootElement.TryGetProperty("app_id", out var a)) appId = a.GetString();
            }
            catch (JsonException) { }
            return string.IsNullOrWhiteSpace(key)
                ? Results.Json(new { error = "No licence key was sent." }, statusCode: StatusCodes.Status400BadRequest)
                : Results.Json(new { error = $"The licence key is not recognised for '{appId}'." }, statusCode: StatusCodes.Status403Forbidden);
        });
    }
}
