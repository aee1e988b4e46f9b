// Stand-in for the App Server's voice node (the App Server address pointed at <base>/voicenode/):
// POST v1/voice/speak {text, model, voice, speed, format, stream} answers NDJSON lines
// {"type":"audio","data":<base64>} ... {"type":"done"}, or one {"type":"error","code","message"}.
// The audio is computed from the request: a 22.05 kHz mono PCM16 WAV tone whose pitch follows the
// voice name and whose length follows the text (60 ms a character at speed 1.0).
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn.Servers;

public static class VoiceServerRoutes
{
    private const int SampleRate = 22050;

    public static void Map(WebApplication app)
    {
        app.MapPost("/voicenode/v1/voice/speak", async ctx =>
        {
            if (string.IsNullOrEmpty(ctx.Request.Headers["X-App-Id"]))
            {
                ctx.Response.StatusCode = 401;
                await ctx.Response.WriteAsJsonAsync(new { code = "app_id_required", message = "Calls must name their app." });
                return;
            }
            var body = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync())!;
            var text = (string?)body["text"] ?? "";
            var format = (string?)body["format"] ?? "wav";
            ctx.Response.ContentType = "application/x-ndjson";
            if (string.IsNullOrWhiteSpace(text))
            {
                await Line(ctx, new { type = "error", code = "empty_text", message = "There is no text to speak." });
                return;
            }
            if (format != "wav")
            {
                await Line(ctx, new { type = "error", code = "unsupported_format", message = $"This node speaks wav, not {format}." });
                return;
            }
            var speed = (double?)body["speed"] is > 0 and var s ? s : 1.0;
            var wav = Speak(text, (string?)body["voice"] ?? "", speed);
            for (var i = 0; i < wav.Length; i += 4096)
                await Line(ctx, new { type = "audio", data = Convert.ToBase64String(wav, i, Math.Min(4096, wav.Length - i)) });
            await Line(ctx, new { type = "done" });
        });
    }

    private static byte[] Speak(string text, string voice, double speed)
    {
        double pitch = 150 + voice.Sum(c => c) % 150;
        int samples = (int)(SampleRate * 0.06 * text.Length / speed);
        var wav = new byte[44 + samples * 2];
        var span = wav.AsSpan();
        "RIFF"u8.CopyTo(span);
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], wav.Length - 8);
        "WAVEfmt "u8.CopyTo(span[8..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(span[20..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(span[22..], 1);
        BinaryPrimitives.WriteInt32LittleEndian(span[24..], SampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(span[28..], SampleRate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(span[32..], 2);
        BinaryPrimitives.WriteInt16LittleEndian(span[34..], 16);
        "data"u8.CopyTo(span[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[40..], samples * 2);
        for (var i = 0; i < samples; i++)
            BinaryPrimitives.WriteInt16LittleEndian(span[(44 + i * 2)..], (short)(8000 * Math.Sin(2 * Math.PI * pitch * i / SampleRate)));
        return wav;
    }

    private static async Task Line(HttpContext ctx, object value)
    {
        await ctx.Response.WriteAsync(JsonSerializer.Serialize(value) + "\n");
        await ctx.Response.Body.FlushAsync();
    }
}
