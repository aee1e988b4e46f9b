// Stand-in for the issue routes of the registration host (IssueTracking:BaseUrl, here <base>/registration).
// A caller is an install the registration routes bootstrapped: X-Install-Id plus the base64 X-Install-Secret
// it was issued (401 invalid_secret otherwise). Issues are kept per install with their comments, stored
// attachment bytes, audit trail and unread mark. Staff replies have no client route: the stand-in's own
// /registration/staff/issues/{id}/reply adds one (and may set the status), as the vendor's staff would.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Servers;

public static class IssueRoutes
{
    private sealed class Issue
    {
        public required JsonObject Header;
        public int Unread = 1;
        public readonly List<JsonObject> Comments = [];
        public readonly List<(JsonObject Meta, byte[] Bytes)> Attachments = [];
        public readonly List<JsonObject> Audit = [];
    }

    public static void Map(WebApplication app)
    {
        var issues = new ConcurrentDictionary<string, Issue>(StringComparer.Ordinal);
        var r = app.MapGroup("/registration");
        IResult Error(string code, int status) => Results.Json(new { error = code }, statusCode: status);
        string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        string Now() => DateTimeOffset.UtcNow.ToString("O");

        string? Caller(HttpRequest q)
        {
            var id = q.Headers["X-Install-Id"].ToString();
            if (InstallRegistry.For(app).SecretOf(id) is not { } known) return null;
            try { return CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(q.Headers["X-Install-Secret"].ToString()), known) ? id : null; }
            catch (FormatException) { return null; }
        }
        // Another install's issue answers as if it did not exist.
        IResult? Find(HttpRequest q, string id, out Issue? issue)
        {
            issue = null;
            if (Caller(q) is not { } install) return Error("invalid_secret", 401);
            if (!issues.TryGetValue(id, out issue) || (string?)issue.Header["install_id"] != install) return Error("not_found", 404);
            return null;
        }
        void Record(Issue issue, string action, string actor, string? before = null, string? after = null, string? reason = null)
        {
            issue.Audit.Add(new JsonObject
            {
                ["id"] = NewId(), ["action"] = action, ["actor"] = actor, ["actor_email"] = null,
                ["before_value"] = before, ["after_value"] = after, ["reason"] = reason, ["at_utc"] = Now(),
            });
            issue.Header["updated_utc"] = Now();
        }
        JsonObject Attach(Issue issue, string filename, string contentType, byte[] bytes, string? commentId, string by)
        {
            var id = NewId();
            var meta = new JsonObject
            {
                ["id"] = id, ["comment_id"] = commentId, ["uploaded_by"] = by, ["filename"] = filename, ["content_type"] = contentType,
                ["size_bytes"] = bytes.Length, ["r2_key"] = $"issues/{issue.Header["id"]}/{id}", ["uploaded_utc"] = Now(),
            };
            issue.Attachments.Add((meta, bytes));
            return meta;
        }
        JsonObject Comment(Issue issue, string author, string body)
        {
            var comment = new JsonObject { ["id"] = NewId(), ["author"] = author, ["author_email"] = null, ["body"] = body, ["created_utc"] = Now(), ["edited_utc"] = null };
            issue.Comments.Add(comment);
            Record(issue, "comment", author);
            return comment;
        }

        r.MapPost("/v1/issues", async (HttpRequest q) =>
        {
            if (Caller(q) is not { } install) return Error("invalid_secret", 401);
            JsonObject b;
            try { b = await JsonNode.ParseAsync(q.Body) as JsonObject ?? []; }
            catch (JsonException) { return Error("invalid_json", 400); }
            if (string.IsNullOrWhiteSpace((string?)b["title"])) return Error("missing_title", 400);
            if ((string?)b["category"] is not ("bug" or "idea" or "question" or "other")) return Error("invalid_category", 400);
            var id = NewId();
            var issue = new Issue { Header = new JsonObject
            {
                ["id"] = id, ["install_id"] = install, ["machine_id"] = (string?)b["machine_id"], ["app_id"] = (string?)b["app_id"] ?? "",
                ["email"] = null, ["title"] = ((string)b["title"]!).Trim(), ["description"] = (string?)b["description"] ?? "",
                ["category"] = (string)b["category"]!, ["status"] = "open", ["created_utc"] = Now(), ["updated_utc"] = Now(),
                ["app_version"] = (string?)b["app_version"], ["platform"] = (string?)b["platform"], ["client_context"] = (string?)b["client_context"],
            } };
            try
            {
                foreach (var a in b["attachments"] as JsonArray ?? [])
                    Attach(issue, (string?)a?["filename"] ?? "file", (string?)a?["content_type"] ?? "application/octet-stream",
                        Convert.FromBase64String((string?)a?["content_base64"] ?? ""), null, "user");
            }
            catch (FormatException) { return Error("invalid_attachment", 400); }
            Record(issue, "create", "user", after: "open");
            issues[id] = issue;
            return Results.Json(new { id, status = "open", created_utc = (string?)issue.Header["created_utc"] });
        });

        r.MapGet("/v1/issues", (HttpRequest q, string? app_id) =>
        {
            if (Caller(q) is not { } install) return Error("invalid_secret", 401);
            var mine = issues.Values.Where(i => (string?)i.Header["install_id"] == install && (string.IsNullOrEmpty(app_id) || (string?)i.Header["app_id"] == app_id))
                .OrderByDescending(i => (string?)i.Header["updated_utc"]).ToList();
            var items = mine.Select(i => new
            {
                id = (string?)i.Header["id"], app_id = (string?)i.Header["app_id"], title = (string?)i.Header["title"], category = (string?)i.Header["category"],
                status = (string?)i.Header["status"], created_utc = (string?)i.Header["created_utc"], updated_utc = (string?)i.Header["updated_utc"],
                unread_for_user = i.Unread, comment_count = i.Comments.Count, attachment_count = i.Attachments.Count,
            }).ToList();
            return Results.Json(new { items, unread_count = mine.Sum(i => i.Unread), total = mine.Count });
        });

        r.MapGet("/v1/issues/{id}", (HttpRequest q, string id) =>
        {
            if (Find(q, id, out var issue) is { } refused) return refused;
            issue!.Unread = 0;
            return Results.Json(new JsonObject
            {
                ["issue"] = issue.Header.DeepClone(),
                ["comments"] = new JsonArray(issue.Comments.Select(c => c.DeepClone()).ToArray()),
                ["attachments"] = new JsonArray(issue.Attachments.Select(a => a.Meta.DeepClone()).ToArray()),
                ["audit"] = new JsonArray(issue.Audit.Select(a => a.DeepClone()).ToArray()),
            });
        });

        r.MapPost("/v1/issues/{id}/comments", async (HttpRequest q, string id) =>
        {
            if (Find(q, id, out var issue) is { } refused) return refused;
            var body = ((string?)(await JsonNode.ParseAsync(q.Body))?["body"])?.Trim();
            if (string.IsNullOrEmpty(body)) return Error("empty_body", 400);
            return Results.Json(new { id = (string?)Comment(issue!, "user", body)["id"] });
        });

        r.MapPost("/v1/issues/{id}/attachments", async (HttpRequest q, string id) =>
        {
            if (Find(q, id, out var issue) is { } refused) return refused;
            if (!q.HasFormContentType || (await q.ReadFormAsync()) is not { } form || form.Files["file"] is not { } file) return Error("missing_file", 400);
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            var meta = Attach(issue!, file.FileName, file.ContentType, ms.ToArray(), form["comment_id"].ToString() is { Length: > 0 } c ? c : null, "user");
            return Results.Json(new { id = (string?)meta["id"], r2_key = (string?)meta["r2_key"] });
        });

        r.MapGet("/v1/issues/{id}/attachments/{aid}", (HttpRequest q, string id, string aid) =>
        {
            if (Find(q, id, out var issue) is { } refused) return refused;
            return issue!.Attachments.FirstOrDefault(a => (string?)a.Meta["id"] == aid) is { Meta: not null } found
                ? Results.Bytes(found.Bytes, (string?)found.Meta["content_type"]) : Error("not_found", 404);
        });

        r.MapPost("/v1/issues/{id}/reopen", (HttpRequest q, string id) =>
        {
            if (Find(q, id, out var issue) is { } refused) return refused;
            var status = (string?)issue!.Header["status"];
            if (status is not ("resolved" or "closed" or "auto_stale")) return Error("not_reopenable", 409);
            issue.Header["status"] = "open";
            Record(issue, "reopen", "user", status, "open");
            return Results.Ok();
        });

        // The vendor's staff answering: a comment that marks the issue unread, optionally with a new status.
        r.MapPost("/staff/issues/{id}/reply", async (HttpRequest q, string id) =>
        {
            if (!issues.TryGetValue(id, out var issue)) return Error("not_found", 404);
            var b = await JsonNode.ParseAsync(q.Body) as JsonObject ?? [];
            Comment(issue, "staff", (string?)b["body"] ?? "");
            if ((string?)b["status"] is { Length: > 0 } status && status != (string?)issue.Header["status"])
            {
                Record(issue, "status", "staff", (string?)issue.Header["status"], status, (string?)b["reason"]);
                issue.Header["status"] = status;
            }
            issue.Unread++;
            return Results.Ok();
        });
    }
}
