// Stand-in for the telemetry origin (Telemetry:BaseUrl, here <base>/telemetry): event and error-report
// intake, model rankings computed from the received events, per-app catalog overlays and the org-policy
// endpoint. Events are checked against Telemetry:SignatureKey when the stand-in is given one. It can
// verify no ID token, so org policy always answers 401.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace StandIn.Servers;

public static class TelemetryRoutes
{
    public static void Map(WebApplication app)
    {
        var events = new ConcurrentQueue<JsonObject>();
        var errors = new ConcurrentQueue<JsonObject>();
        var catalogs = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var signatureKey = app.Configuration["Telemetry:SignatureKey"];
        var t = app.MapGroup("/telemetry/v1");

        // Both intakes take a JSON array; a configured key requires X-GalteVex-Sig = HMAC-SHA256(body).
        async Task<IResult> Intake(HttpRequest request, ConcurrentQueue<JsonObject> store)
        {
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            if (!string.IsNullOrEmpty(signatureKey))
            {
                var expected = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(signatureKey), Encoding.UTF8.GetBytes(body)));
                if (!string.Equals(request.Headers["X-GalteVex-Sig"], expected, StringComparison.Ordinal))
                    return Results.Json(new { error = "bad_signature" }, statusCode: 401);
            }
            JsonArray? items;
            try { items = JsonNode.Parse(body) as JsonArray; }
            catch (JsonException) { items = null; }
            if (items is null) return Results.Json(new { error = "expected_json_array" }, statusCode: 400);
            var accepted = 0;
            foreach (var item in items.OfType<JsonObject>())
            {
                store.Enqueue((JsonObject)item.DeepClone());
                accepted++;
            }
            return Results.Json(new { accepted }, statusCode: 202);
        }

        t.MapPost("/events", (HttpRequest r) => Intake(r, events));
        t.MapPost("/errors", (HttpRequest r) => Intake(r, errors));
        // The stand-in's own read-back of what it received, filtered by app.
        t.MapGet("/events", (string? appId) => Results.Json(events.Where(e => appId is null || (string?)e["appId"] == appId)));
        t.MapGet("/errors", (string? appId) => Results.Json(errors.Where(e => appId is null || (string?)e["appId"] == appId)));

        // Models ranked by how many installs used them (events carrying data.model_key) in the window.
        t.MapGet("/rankings/{appId}", (string appId, int? windowDays) =>
        {
            var days = windowDays is > 0 ? windowDays.Value : 30;
            var since = DateTimeOffset.UtcNow.AddDays(-days).ToUnixTimeMilliseconds();
            var popular = events
                .Where(e => (string?)e["appId"] == appId && ((long?)e["timestampMs"] ?? 0) >= since)
                .Select(e => (Model: (string?)e["data"]?["model_key"], Install: (string?)e["installId"]))
                .Where(x => !string.IsNullOrEmpty(x.Model))
                .GroupBy(x => x.Model!, StringComparer.OrdinalIgnoreCase)
                .Select(g => (ModelKey: g.Key, Installs: g.Select(x => x.Install).Distinct().Count()))
                .OrderByDescending(x => x.Installs).ThenBy(x => x.ModelKey, StringComparer.Ordinal)
                .Select((x, i) => new { modelKey = x.ModelKey, rank = i + 1 })
                .ToList();
            return popular.Count == 0
                ? Results.Json(new { error = "no_ranking_published" }, statusCode: 404)
                : Results.Json(new { publishedAtUtc = DateTime.UtcNow, windowDays = days, popular, recommended = Array.Empty<object>() });
        });

        // Catalog overlays: the stand-in's own publish route, then the read route the refresher calls.
        t.MapPut("/catalog/{appId}", async (string appId, HttpRequest request) =>
        {
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            try { if (JsonNode.Parse(body) is not JsonObject) return Results.Json(new { error = "root_must_be_object" }, statusCode: 400); }
            catch (JsonException) { return Results.Json(new { error = "invalid_json" }, statusCode: 400); }
            catalogs[appId] = body;
            return Results.NoContent();
        });
        t.MapGet("/catalog/{appId}", (string appId) => catalogs.TryGetValue(appId, out var body)
            ? Results.Text(body, "application/json")
            : Results.Json(new { error = "no_catalog_published" }, statusCode: 404));

        t.MapGet("/client/org-policy", (HttpRequest request) =>
        {
            var auth = request.Headers.Authorization.ToString();
            var reason = auth.StartsWith("Bearer ", StringComparison.Ordinal) && auth.Length > 7 ? "token_not_verifiable" : "missing_token";
            return Results.Json(new { error = reason }, statusCode: 401);
        });
    }
}
