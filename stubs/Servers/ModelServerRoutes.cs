// Stand-in for the model servers the engine calls: the Ollama-style API of Engine A, an external
// Ollama engine, the AI Server, gateway workers and the hosted engine (/api/...), llama-server's
// health and OpenAI routes (/health, /v1/chat/completions), OpenAI-compatible cloud providers
// (/cloud/v1/..., Bearer key required) and Hugging Face-style file downloads with Range.
// Replies are computed from each request; pulled models are kept in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace StandIn.Servers;

public static class ModelServerRoutes
{
    /// <summary>Known models by wire name: download size, and embedding width (0 for chat models).</summary>
    private static readonly Dictionary<string, (long Size, int Dims)> Table = new(StringComparer.OrdinalIgnoreCase)
    {
        ["llama3.2:1b"] = (1_300_000_000, 0),
        ["llama3.2:3b"] = (2_000_000_000, 0),
        ["standin-gpt-mini"] = (0, 0),
        ["nomic-embed-text:v1.5"] = (274_000_000, 768),
        ["all-minilm:l6-v2"] = (46_000_000, 384),
        ["mxbai-embed-large:335m"] = (670_000_000, 1024),
        ["bge-m3:567m"] = (1_200_000_000, 1024),
    };

    public static void Map(WebApplication app)
    {
        // Pulled models: the name as the client asked for it → the table name.
        var pulled = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var keys = (app.Configuration["ModelServer:Keys"] ?? "standin-key").Split(',', StringSplitOptions.TrimEntries);
        bool IsPulled(string name) => pulled.Values.Contains(Normalize(name), StringComparer.OrdinalIgnoreCase);

        app.MapGet("/api/version", () => Results.Json(new { version = "0.1.0-standin" }));
        app.MapGet("/health", () => Results.Json(new { status = "ok" }));
        app.MapGet("/api/policy", () => Results.Json(new
        {
            serverName = "Stand-in AI Server",
            governanceMode = app.Configuration["ModelServer:GovernanceMode"] ?? "federated",
            fingerprint = Convert.ToHexString(SHA256.HashData("stand-in"u8.ToArray())),
            version = "0.1.0-standin",
        }));
        // Each entry carries only name and size, while Ollama's /api/tags also gives fields such
        // as modified_at, digest and details.
        app.MapGet("/api/tags", () => Results.Json(new
        {
            models = pulled.Select(p => new { name = p.Key, size = Table[p.Value].Size }).ToArray(),
        }));

        // The body's stream flag is ignored here, so progress always goes out as lines, while
        // Ollama answers a pull with "stream": false in one object.
        app.MapPost("/api/pull", async ctx =>
        {
            var body = await Body(ctx);
            var name = (string?)body["model"] ?? (string?)body["name"] ?? "";
            if (!Table.TryGetValue(Normalize(name), out var entry))
            {
                await Error(ctx, 404, "pull model manifest: file does not exist");
                return;
            }
            ctx.Response.ContentType = "application/x-ndjson";
            await Line(ctx, new { status = "pulling manifest" });
            // Two layers (weights, then the rest), each reported in four steps.
            foreach (var (layer, total) in new[] { (0, entry.Size * 9 / 10), (1, entry.Size - entry.Size * 9 / 10) })
            {
                var digest = "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name + layer))).ToLowerInvariant();
                for (var step = 1; step <= 4; step++)
                    await Line(ctx, new { status = $"pulling {digest[7..19]}", digest, total, completed = total * step / 4 });
            }
            pulled[name] = Normalize(name);
            await Line(ctx, new { status = "verifying sha256 digest" });
            await Line(ctx, new { status = "success" });
        });

        app.MapDelete("/api/delete", async ctx =>
        {
            var name = (string?)(await Body(ctx))["model"] ?? "";
            if (!pulled.TryRemove(name, out _)) await Error(ctx, 404, $"model \"{name}\" not found");
        });

        // The reply is always streamed as lines whatever the body's stream flag says, unlike
        // Ollama, which gives one object for "stream": false. These lines also lack Ollama's
        // created_at.
        app.MapPost("/api/chat", async ctx =>
        {
            var body = await Body(ctx);
            var model = (string?)body["model"] ?? "";
            if (!IsPulled(model))
            {
                await Error(ctx, 404, $"model \"{model}\" not found, try pulling it first");
                return;
            }
            var messages = body["messages"]?.AsArray() ?? [];
            var (words, finish, promptTokens) = Reply(model, messages, (int?)body["options"]?["num_predict"]);
            ctx.Response.ContentType = "application/x-ndjson";
            foreach (var word in words)
                await Line(ctx, new { model, message = new { role = "assistant", content = word }, done = false });
            await Line(ctx, new { model, message = new { role = "assistant", content = "" }, done = true, done_reason = finish, prompt_eval_count = promptTokens, eval_count = words.Count });
        });

        app.MapPost("/api/embed", async ctx =>
        {
            var body = await Body(ctx);
            var model = (string?)body["model"] ?? "";
            if (await EmbeddingModel(ctx, model) is not { } dims) return;
            var inputs = body["input"] is JsonArray a ? a.Select(i => (string?)i ?? "").ToList() : [(string?)body["input"] ?? ""];
            await ctx.Response.WriteAsJsonAsync(new { model, embeddings = inputs.Select(i => Embed(i, dims)).ToArray() });
        });

        app.MapPost("/api/embeddings", async ctx =>
        {
            var body = await Body(ctx);
            if (await EmbeddingModel(ctx, (string?)body["model"] ?? "") is not { } dims) return;
            await ctx.Response.WriteAsJsonAsync(new { embedding = Embed((string?)body["prompt"] ?? "", dims) });
        });

        // A pulled embedding model's width, or an error answer (400 with the engine's "try pulling" text).
        async Task<int?> EmbeddingModel(HttpContext ctx, string model)
        {
            if (!IsPulled(model))
                await Error(ctx, 400, $"model \"{model}\" not found, try pulling it first");
            else if (Table[Normalize(model)].Dims == 0)
                await Error(ctx, 400, $"\"{model}\" does not support embeddings");
            else
                return Table[Normalize(model)].Dims;
            return null;
        }

        app.MapPost("/v1/chat/completions", ctx => OpenAiChat(ctx, null));
        app.MapPost("/cloud/v1/chat/completions", ctx => OpenAiChat(ctx, keys));
        // Entries hold only id and object, without the created and owned_by fields of OpenAI's
        // model list.
        app.MapGet("/cloud/v1/models", ctx => Authorized(ctx, keys)
            ? ctx.Response.WriteAsJsonAsync(new { @object = "list", data = Table.Where(t => t.Value.Dims == 0).Select(t => new { id = t.Key, @object = "model" }).ToArray() })
            : Error(ctx, 401, "invalid api key"));

        // Model files: the same bytes for the same path every time; Range requests get 206, or 416 past the end.
        app.MapGet("/{org}/{repo}/resolve/main/{*file}", (string org, string repo, string file) =>
        {
            // The bytes are made from a hash of the path rather than served from a repository.
            // Only the main revision is routed, while Hugging Face resolves any branch, tag or
            // commit.
            var seed = SHA256.HashData(Encoding.UTF8.GetBytes($"{org}/{repo}/{file}"));
            var data = new byte[200_000 + seed[0] * 256];
            for (var i = 0; i < data.Length; i++) data[i] = (byte)(seed[i % seed.Length] ^ (i >> 5));
            return Results.Bytes(data, "application/octet-stream", enableRangeProcessing: true);
        });
    }

    private static async Task OpenAiChat(HttpContext ctx, string[]? keys)
    {
        if (keys is not null && !Authorized(ctx, keys))
        {
            await Error(ctx, 401, "invalid api key");
            return;
        }
        var body = await Body(ctx);
        var model = (string?)body["model"] ?? "";
        var (words, finish, promptTokens) = Reply(model, body["messages"]?.AsArray() ?? [], (int?)body["max_tokens"]);
        if ((bool?)body["stream"] != true)
        {
            // The answer lacks the id, object and created fields that OpenAI's chat completion
            // carries. The stream below also sends no first chunk with the assistant role.
            await ctx.Response.WriteAsJsonAsync(new
            {
                model,
                choices = new[] { new { index = 0, message = new { role = "assistant", content = string.Concat(words) }, finish_reason = finish } },
                usage = new { prompt_tokens = promptTokens, completion_tokens = words.Count, total_tokens = promptTokens + words.Count },
            });
            return;
        }
        ctx.Response.ContentType = "text/event-stream";
        foreach (var word in words)
            await Event(ctx, new { model, choices = new[] { new { index = 0, delta = new { content = word }, finish_reason = (string?)null } } });
        await Event(ctx, new { model, choices = new[] { new { index = 0, delta = new { content = (string?)null }, finish_reason = (string?)finish } } });
        await ctx.Response.WriteAsync("data: [DONE]\n\n");
    }

    /// <summary>
    /// Restates the last user turn with the model name and the conversation's size, one word per
    /// token; a token limit cuts the reply and finishes with "length".
    /// </summary>
    private static (List<string> Words, string Finish, int PromptTokens) Reply(string model, JsonArray messages, int? maxTokens)
    {
        static string Text(JsonNode? content) => content is JsonArray parts
            ? string.Join(" ", parts.Where(p => (string?)p?["type"] == "text").Select(p => (string?)p?["text"]))
            : (string?)content ?? "";
        var texts = messages.Select(m => Text(m?["content"])).ToList();
        var last = messages.LastOrDefault(m => (string?)m?["role"] == "user") is { } user ? Text(user["content"]) : "";
        var promptTokens = texts.Sum(t => t.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
        var reply = $"[{model}] You said: {last} ({messages.Count} messages, {promptTokens} words)";
        var words = reply.Split(' ').Select((w, i) => i == 0 ? w : " " + w).ToList();
        if (maxTokens is > 0 && words.Count > maxTokens) return (words.Take(maxTokens.Value).ToList(), "length", promptTokens);
        return (words, "stop", promptTokens);
    }

    /// <summary>Feature-hashed bag of lower-cased words, L2-normalised, so similar texts get near vectors.</summary>
    private static float[] Embed(string text, int dims)
    {
        var v = new float[dims];
        foreach (var word in System.Text.RegularExpressions.Regex.Split(text.ToLowerInvariant(), @"\W+").Where(w => w.Length > 0))
        {
            var h = BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(word)));
            v[h % dims] += (h & 0x80000000) == 0 ? 1 : -1;
        }
        var norm = MathF.Sqrt(v.Sum(x => x * x));
        return norm == 0 ? v : v.Select(x => x / norm).ToArray();
    }

    /// <summary>A model name as the client sent it → its table name: <c>runtime/model/variant</c> becomes <c>model:variant</c>.</summary>
    private static string Normalize(string name)
    {
        var parts = name.Split('/');
        if (parts.Length >= 3) name = parts[^1] == "default" ? string.Join('/', parts[1..^1]) : $"{string.Join('/', parts[1..^1])}:{parts[^1]}";
        return name.EndsWith(":latest", StringComparison.OrdinalIgnoreCase) ? name[..^7] : name;
    }

    private static bool Authorized(HttpContext ctx, string[] keys)
        => ctx.Request.Headers.Authorization.ToString() is var auth && keys.Any(k => auth == "Bearer " + k);

    private static async Task<JsonNode> Body(HttpContext ctx)
    {
        try { return await JsonNode.ParseAsync(ctx.Request.Body) ?? new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }

    /// <summary>
    /// Every route's error is a flat {"error": message}, while OpenAI's API nests an object with
    /// message and type under error.
    /// </summary>
    private static async Task Error(HttpContext ctx, int status, string message)
    {
        ctx.Response.StatusCode = status;
        await ctx.Response.WriteAsJsonAsync(new { error = message });
    }

    private static async Task Line(HttpContext ctx, object value)
    {
        await ctx.Response.WriteAsync(JsonSerializer.Serialize(value) + "\n");
        await ctx.Response.Body.FlushAsync();
    }

    private static async Task Event(HttpContext ctx, object value)
    {
        await ctx.Response.WriteAsync("data: " + JsonSerializer.Serialize(value) + "\n\n");
        await ctx.Response.Body.FlushAsync();
    }
}
