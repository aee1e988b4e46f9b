// Stand-in for the App Server (setting appserver.baseUrl, here <base>/appserver/): per-member
// translation history and roaming settings, kept per app. Every call needs an app API key the server
// issued (X-Api-Key; 401 invalid_api_key); v1/user/* also needs a member's Bearer token that the
// server issued. A settings write whose updated_at is not newer than the stored one gets 409.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Servers;

public static class AppServerRoutes
{
    private sealed class Member
    {
        public readonly ConcurrentDictionary<string, Dictionary<string, JsonObject>> History = new();
        public readonly ConcurrentDictionary<string, (JsonObject Values, DateTimeOffset UpdatedAt)> Settings = new();
    }

    public static void Map(WebApplication app)
    {
        var apiKeys = new ConcurrentDictionary<string, bool>();
        var members = new ConcurrentDictionary<string, Member>();
        var s = app.MapGroup("/appserver");
        IResult Error(string code, string message, int status) => Results.Json(new { code, message }, statusCode: status);

        // Admin console: issue an app key, and enrol a member (the server hands out the member's token).
        s.MapPost("/v1/admin/api-keys", () =>
        {
            var key = "ask_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            apiKeys[key] = true;
            return Results.Json(new { api_key = key });
        });
        s.MapPost("/v1/admin/members", () =>
        {
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
            members[token] = new Member();
            return Results.Json(new { id_token = token });
        });

        IResult? Refuse(HttpRequest q, out Member? member)
        {
            member = null;
            if (!apiKeys.ContainsKey(q.Headers["X-Api-Key"].ToString()))
                return Error("invalid_api_key", "The app key is missing or not known to this server.", 401);
            var auth = q.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || !members.TryGetValue(auth[7..], out member))
                return Error("org_member_required", "Sign in with your organization account to use this server.", 401);
            return null;
        }
        Dictionary<string, JsonObject> History(Member m, string? appId) => m.History.GetOrAdd(appId ?? "", _ => new());

        s.MapGet("/v1/user/history", (HttpRequest q, string? app, int? max) =>
        {
            if (Refuse(q, out var m) is { } refused) return refused;
            var h = History(m!, app);
            lock (h)
                return Results.Json(new
                {
                    entries = h.Values.OrderByDescending(e => (DateTime?)e["timestampUtc"] ?? DateTime.MinValue).Take(max is > 0 ? max.Value : 1000).ToList(),
                });
        });
        s.MapPost("/v1/user/history", async (HttpRequest q, string? app) =>
        {
            if (Refuse(q, out var m) is { } refused) return refused;
            JsonObject? entry;
            try { entry = await JsonNode.ParseAsync(q.Body) as JsonObject; }
            catch (JsonException) { entry = null; }
            if ((string?)entry?["id"] is not { Length: > 0 } id) return Error("invalid_entry", "A history entry needs an id.", 400);
            var h = History(m!, app);
            lock (h) h[id] = entry!;
            return Results.Json(new { id });
        });
        s.MapDelete("/v1/user/history/{id}", (HttpRequest q, string id, string? app) =>
        {
            if (Refuse(q, out var m) is { } refused) return refused;
            var h = History(m!, app);
            lock (h) h.Remove(id);
            return Results.NoContent();
        });
        s.MapDelete("/v1/user/history", (HttpRequest q, string? app) =>
        {
            if (Refuse(q, out var m) is { } refused) return refused;
            var h = History(m!, app);
            lock (h) h.Clear();
            return Results.NoContent();
        });

        s.MapGet("/v1/user/settings", (HttpRequest q, string? app) =>
        {
            if (Refuse(q, out var m) is { } refused) return refused;
            return m!.Settings.TryGetValue(app ?? "", out var doc)
                ? Results.Json(new { values = doc.Values, updated_at = doc.UpdatedAt.ToString("O") })
                : Results.Json(new { values = new JsonObject() });
        });
        s.MapPut("/v1/user/settings", async (HttpRequest q, string? app) =>
        {
            if (Refuse(q, out var m) is { } refused) return refused;
            JsonObject? body;
            try { body = await JsonNode.ParseAsync(q.Body) as JsonObject; }
            catch (JsonException) { body = null; }
            if (body?["values"] is not JsonObject values || !DateTimeOffset.TryParse((string?)body["updated_at"], out var updatedAt))
                return Error("invalid_settings", "Send {values, updated_at}.", 400);
            lock (m!.Settings)
            {
                if (m.Settings.TryGetValue(app ?? "", out var stored) && updatedAt <= stored.UpdatedAt)
                    return Error("stale_write", "The settings changed on the server since this copy was read.", 409);
                m.Settings[app ?? ""] = ((JsonObject)values.DeepClone(), updatedAt);
            }
            return Results.Json(new { updated_at = updatedAt.ToString("O") });
        });
    }
}
