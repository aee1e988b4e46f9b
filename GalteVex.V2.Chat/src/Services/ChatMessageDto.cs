using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalteVex.V2.Chat.Services;

/// <summary>
/// A persisted message in a chat room's turn log. Author is an email
/// address or the string "operator"; messageType is chat | image | file, so a
/// message is text or a captured image/file.
/// </summary>
public sealed class ChatMessageDto
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("sessionId")]
    public string? SessionId { get; set; }

    /// <summary>
    /// JsonElement, so a non-string author doesn't fail deserialization; an absent author has
    /// ValueKind Undefined and maps to "operator".
    /// </summary>
    [JsonPropertyName("author")]
    public JsonElement Author { get; set; }   // string email or "operator"

    [JsonPropertyName("authorEmail")]
    public string? AuthorEmail { get; set; }

    [JsonPropertyName("messageType")]
    public string? MessageType { get; set; }

    /// <summary>
    /// For images this is a data URI; ToMessage strips it to the raw base64 payload.
    /// </summary>
    [JsonPropertyName("body")]
    public string? Body { get; set; }

    /// <summary>
    /// An absent timestamp reads as MinValue, which sorts first in the history.
    /// </summary>
    [JsonPropertyName("createdUtc")]
    public DateTimeOffset CreatedUtc { get; set; }
}
