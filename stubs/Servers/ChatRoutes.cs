// Stand-in for the AI Rapid chat server (setting Chat:ServerUrl, here <base>/chat) and for the registration
// worker's chat routes (setting ChatVoice:RegistrationBaseUrl, here <base>/registration). Rooms, messages,
// attachments and calls are kept in memory. An install joins a room by opening it (a room id is its
// invitation); every room stream gets the room first, then its message and session frames and a keepalive
// each second, and call-* frames sent on a stream are relayed to the room's other installs. The worker
// routes answer 401 unless X-Install-Id / X-Install-Secret are an install and secret the registration
// stand-in issued.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Servers;

public static class ChatRoutes
{
    private sealed class Room
    {
        public required string Id;
        public readonly DateTimeOffset Created = DateTimeOffset.UtcNow;
        public readonly List<string> Members = [];
        public readonly List<JsonObject> Messages = [];
        public readonly Dictionary<string, int> Seen = [];
        public readonly List<(string Install, WebSocket Socket, SemaphoreSlim Gate)> Streams = [];
        public readonly Dictionary<string, (byte[] Data, string Type)> Attachments = [];
        public readonly Dictionary<string, JsonObject> Calls = [];
        public readonly Dictionary<string, Task<JsonObject>> Finalized = [];
    }

    public static void Map(WebApplication app)
    {
        var rooms = new ConcurrentDictionary<string, Room>();
        IResult Error(string code, int status) => Results.Json(new { error = code }, statusCode: status);
        static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        async Task<JsonObject> Body(HttpRequest q)
        {
            try { return await JsonNode.ParseAsync(q.Body) as JsonObject ?? []; }
            catch (JsonException) { return []; }
        }

        JsonObject RoomJson(Room r, string install, bool withMessages = false)
        {
            lock (r)
            {
                var last = r.Messages.LastOrDefault();
                var json = new JsonObject
                {
                    ["id"] = r.Id, ["subject"] = "Chat", ["kind"] = r.Members.Count > 2 ? "group" : "direct",
                    ["participants"] = new JsonArray(r.Members.Select(m => (JsonNode)m).ToArray()),
                    ["messageCount"] = r.Messages.Count, ["lastMessagePreview"] = (string?)last?["body"],
                    ["lastActivityUtc"] = last?["createdUtc"]?.DeepClone() ?? r.Created,
                    ["inviteState"] = "accepted",
                    ["unreadCount"] = r.Messages.Skip(r.Seen.GetValueOrDefault(install)).Count(m => (string?)m["author"] != install),
                };
                if (withMessages) json["messages"] = new JsonArray(r.Messages.Select(m => (JsonNode)m.DeepClone()).ToArray());
                return json;
            }
        }
        Room? Join(string id, string? install)
        {
            if (string.IsNullOrEmpty(install) || !rooms.TryGetValue(id, out var room)) return null;
            lock (room) if (!room.Members.Contains(install)) room.Members.Add(install);
            return room;
        }
        Room? Member(string id, string? install)
        {
            if (install is null || !rooms.TryGetValue(id, out var room)) return null;
            lock (room) return room.Members.Contains(install) ? room : null;
        }
        async Task Send(WebSocket socket, SemaphoreSlim gate, JsonObject frame)
        {
            await gate.WaitAsync();
            try { await socket.SendAsync(Encoding.UTF8.GetBytes(frame.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
            finally { gate.Release(); }
        }
        Task Broadcast(Room room, JsonObject frame, string? exceptInstall = null)
        {
            List<(string Install, WebSocket Socket, SemaphoreSlim Gate)> streams;
            lock (room) streams = room.Streams.Where(s => s.Install != exceptInstall).ToList();
            return Task.WhenAll(streams.Select(s => Send(s.Socket, s.Gate, frame)));
        }
        async Task<JsonObject> Append(Room room, string author, string type, string body)
        {
            var message = new JsonObject
            {
                ["id"] = NewId(), ["sessionId"] = room.Id, ["author"] = author, ["authorEmail"] = null,
                ["messageType"] = type, ["body"] = body, ["createdUtc"] = DateTimeOffset.UtcNow,
            };
            lock (room)
            {
                room.Messages.Add(message);
                room.Seen[author] = room.Messages.Count;
            }
            await Broadcast(room, new JsonObject { ["type"] = "message", ["message"] = message.DeepClone() });
            return message;
        }

        var chat = app.MapGroup("/chat");
        chat.MapGet("/sessions", (string installId) =>
        {
            var mine = rooms.Values.Where(r => { lock (r) return r.Members.Contains(installId); }).Select(r => RoomJson(r, installId)).ToList();
            return Results.Json(new JsonObject
            {
                ["sessions"] = new JsonArray(mine.ToArray<JsonNode>()), ["unread"] = mine.Sum(r => (int)r["unreadCount"]!),
            });
        });
        chat.MapPost("/active-session", async (HttpRequest q) =>
        {
            if ((string?)(await Body(q))["installId"] is not { Length: > 0 } install) return Error("missing_install_id", 400);
            var room = rooms.Values.Where(r => { lock (r) return r.Members.Contains(install); }).MaxBy(r => r.Created);
            if (room is null)
            {
                room = new Room { Id = NewId() };
                room.Members.Add(install);
                rooms[room.Id] = room;
            }
            return Results.Json(RoomJson(room, install));
        });
        chat.MapGet("/{id}", (string id, string installId) =>
        {
            if (Join(id, installId) is not { } room) return Error("unknown_session", 404);
            lock (room) room.Seen[installId] = room.Messages.Count;
            return Results.Json(RoomJson(room, installId, withMessages: true));
        });
        chat.MapPost("/{id}/messages", async (string id, HttpRequest q) =>
        {
            var b = await Body(q);
            if (Member(id, (string?)b["installId"]) is not { } room) return Error("not_a_member", 403);
            if ((string?)b["body"] is not { Length: > 0 } text) return Error("empty_body", 400);
            return Results.Json(await Append(room, (string)b["installId"]!, "chat", text));
        });
        chat.MapPost("/{id}/messages/file", async (string id, HttpRequest q) =>
        {
            var b = await Body(q);
            if (Member(id, (string?)b["installId"]) is not { } room) return Error("not_a_member", 403);
            var data = (string?)b["data"] ?? "";
            var mime = (string?)b["mimeType"] ?? "application/octet-stream";
            if (!Convert.TryFromBase64String(data, new byte[data.Length], out _)) return Error("invalid_data", 400);
            return Results.Json(mime.StartsWith("image/", StringComparison.Ordinal)
                ? await Append(room, (string)b["installId"]!, "image", $"data:{mime};base64,{data}")
                : await Append(room, (string)b["installId"]!, "file", (string?)b["fileName"] ?? "file"));
        });
        chat.MapPost("/{id}/typing", async (string id, HttpRequest q) =>
        {
            var b = await Body(q);
            if (Member(id, (string?)b["installId"]) is not { } room) return Error("not_a_member", 403);
            await Broadcast(room, new JsonObject { ["type"] = "typing", ["who"] = "user", ["isTyping"] = (bool?)b["isTyping"] ?? false }, (string)b["installId"]!);
            return Results.Ok();
        });

        app.UseWebSockets();
        chat.Map("/{id}/stream", async (string id, string installId, HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest) return Error("websocket_expected", 400);
            if (Join(id, installId) is not { } room) return Error("unknown_session", 404);
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var stream = (installId, (WebSocket)socket, new SemaphoreSlim(1, 1));
            await Send(socket, stream.Item3, new JsonObject { ["type"] = "session", ["session"] = RoomJson(room, installId) });
            lock (room) room.Streams.Add(stream);
            using var stop = new CancellationTokenSource();
            var keepalive = Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested)
                {
                    await Task.Delay(1000);
                    await Send(socket, stream.Item3, new JsonObject { ["type"] = "keepalive" });
                }
            });
            try
            {
                var buffer = new byte[64 * 1024];
                while (true)
                {
                    var received = await socket.ReceiveAsync(buffer, app.Lifetime.ApplicationStopping);
                    if (received.MessageType == WebSocketMessageType.Close) break;
                    if (JsonNode.Parse(buffer.AsSpan(0, received.Count)) is JsonObject frame && ((string?)frame["type"])?.StartsWith("call-") == true)
                    {
                        frame["from"] = "user";
                        await Broadcast(room, frame, installId);
                    }
                }
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch (Exception ex) when (ex is WebSocketException or JsonException or OperationCanceledException) { }
            finally
            {
                stop.Cancel();
                lock (room) room.Streams.Remove(stream);
            }
            await keepalive;
            return Results.Empty;
        });

        // The registration worker's chat routes.
        var worker = app.MapGroup("/registration/v1/chat/sessions/{id}");
        bool Issued(string install, string secret)
        {
            var issued = InstallRegistry.For(app).SecretOf(install);
            try { return issued is not null && CryptographicOperations.FixedTimeEquals(issued, Convert.FromBase64String(secret)); }
            catch (FormatException) { return false; }
        }
        async Task<IResult> WithRoom(HttpRequest q, string id, Func<Room, string, Task<IResult>> then)
        {
            var install = q.Headers["X-Install-Id"].ToString();
            if (!Issued(install, q.Headers["X-Install-Secret"].ToString())) return Error("invalid_secret", 401);
            return Member(id, install) is { } room ? await then(room, install) : Error("not_a_member", 403);
        }
        async Task<(byte[] Data, string Type, string Name)?> Upload(HttpRequest q)
        {
            if (!q.HasFormContentType || (await q.ReadFormAsync()).Files["file"] is not { } file) return null;
            using var data = new MemoryStream();
            await file.CopyToAsync(data);
            return (data.ToArray(), file.ContentType ?? "application/octet-stream", file.FileName);
        }

        worker.MapPost("/attachments", (string id, HttpRequest q) => WithRoom(q, id, async (room, install) =>
        {
            if (await Upload(q) is not { } file) return Error("missing_file", 400);
            var attachment = NewId();
            lock (room) room.Attachments[attachment] = (file.Data, file.Type);
            var message = await Append(room, install, "file", file.Name);
            return Results.Json(new { id = attachment, message_id = (string?)message["id"], r2_key = $"chat/{room.Id}/{attachment}" });
        }));
        worker.MapGet("/attachments/{aid}", (string id, string aid, HttpRequest q) => WithRoom(q, id, (room, _) =>
        {
            lock (room)
                return Task.FromResult(room.Attachments.TryGetValue(aid, out var a) ? Results.Bytes(a.Data, a.Type) : Error("unknown_attachment", 404));
        }));
        worker.MapGet("/turn-credentials", (string id, HttpRequest q) => WithRoom(q, id, (_, install) =>
        {
            // Time-limited TURN REST credentials: username "<expiry>:<install>", credential its HMAC.
            var username = $"{DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()}:{install}";
            var credential = Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes(id), Encoding.UTF8.GetBytes(username)));
            return Task.FromResult(Results.Json(new { iceServers = new[] { new { urls = new[] { "turn:127.0.0.1:3478" }, username, credential } } }));
        }));
        worker.MapPost("/calls", (string id, HttpRequest q) => WithRoom(q, id, (room, install) =>
        {
            var call = new JsonObject { ["id"] = NewId(), ["initiator"] = install, ["started_utc"] = DateTimeOffset.UtcNow };
            lock (room) room.Calls[(string)call["id"]!] = call;
            return Task.FromResult(Results.Json(new { call }));
        }));
        JsonObject? Call(Room room, string cid) { lock (room) return room.Calls.GetValueOrDefault(cid); }
        foreach (var part in new[] { "recording", "transcript" })
        {
            worker.MapPost($"/calls/{{cid}}/{part}", (string id, string cid, HttpRequest q) => WithRoom(q, id, async (room, _) =>
            {
                if (Call(room, cid) is not { } call) return Error("unknown_call", 404);
                if (await Upload(q) is not { } file) return Error("missing_file", 400);
                lock (room) call[part] = part == "transcript" ? Encoding.UTF8.GetString(file.Data) : file.Data.Length;
                return Results.Ok();
            }));
        }
        worker.MapPost("/calls/{cid}/finalize", (string id, string cid, HttpRequest q) => WithRoom(q, id, async (room, install) =>
        {
            if (Call(room, cid) is not { } call) return Error("unknown_call", 404);
            var b = await Body(q);
            var preview = (string?)b["preview"];
            // Both ends finalize a call; it is written to the room once, by the first.
            Task<JsonObject> appended;
            lock (room)
            {
                if (!room.Finalized.TryGetValue(cid, out appended!))
                    room.Finalized[cid] = appended = Append(room, install, "call",
                        $"Voice call, {(int?)b["duration_seconds"] ?? 0} s ({(string?)b["end_reason"]}){(string.IsNullOrEmpty(preview) ? "" : ": " + preview)}");
            }
            return Results.Json(new { appended_message_id = (string?)(await appended)["id"] });
        }));
        // The stand-in's own read-back of what a call left behind.
        worker.MapGet("/calls/{cid}", (string id, string cid, HttpRequest q) => WithRoom(q, id, (room, _) =>
            Task.FromResult(Call(room, cid) is { } call ? Results.Json(call) : Error("unknown_call", 404))));
    }
}
