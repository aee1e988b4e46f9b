using System.Text.Json.Serialization;

namespace GalteVex.V2.Capabilities;

// Streamed output unit, per kind. The provider yields these; a stream ends with one Done or Error.
public sealed record CapabilityChunk
{
    public const string TypeDelta = "delta";     // text increment
    public const string TypeAudio = "audio";     // one independent audio artifact
    public const string TypeImage = "image";     // one independent image artifact
    public const string TypeResult = "result";   // the whole result as JSON
    public const string TypeError = "error";     // terminal; stop reading after this
    public const string TypeDone = "done";       // terminal

    /// <summary>
    /// Defaults to done, so a chunk built with no Type set ends the stream.
    /// </summary>
    public string Type { get; init; } = TypeDone;

    /// <summary>Text payload (delta).</summary>
    public string? Text { get; init; }

    /// <summary>Binary payload (audio: PCM; image: PNG). Not serialized as raw bytes.</summary>
    [JsonIgnore] public byte[]? Data { get; init; }

    /// <summary>Base64 transport copy of <see cref="Data"/> for JSON payloads.</summary>
    public string? DataBase64
    {
        // Encodes again on every read; callers reading it in a loop pay the full cost each time.
        get => Data is null ? null : System.Convert.ToBase64String(Data);
        // A null value leaves Data as it was, so a null DataBase64 in JSON never clears bytes
        // already set. Malformed base64 throws FormatException.
        init => Data = value is null ? Data : System.Convert.FromBase64String(value);
    }

    /// <summary>Metadata or result as JSON text (image, result).</summary>
    public string? Json { get; init; }

    /// <summary>Machine error code (<see cref="Type"/> == "error"); <see cref="Text"/> carries
    /// the message alongside it.</summary>
    public string? ErrorCode { get; init; }

    public static CapabilityChunk Delta(string text) => new() { Type = TypeDelta, Text = text };
    public static CapabilityChunk Audio(byte[] data) => new() { Type = TypeAudio, Data = data };
    public static CapabilityChunk Image(byte[] pngBytes, string? metadataJson = null)
        => new() { Type = TypeImage, Data = pngBytes, Json = metadataJson };
    public static CapabilityChunk Result(string json) => new() { Type = TypeResult, Json = json };
    /// <summary>
    /// The message is optional; consumers should branch on the code, not the text.
    /// </summary>
    public static CapabilityChunk Error(string code, string? message = null)
        => new() { Type = TypeError, ErrorCode = code, Text = message };
    public static CapabilityChunk Done() => new() { Type = TypeDone };
}
