using System.Text.Json;
using System.Text.Json.Serialization;
using GalteVex.V2.Chat.Models;

namespace GalteVex.V2.Chat.Services;

/// <summary>
/// Inbound wire envelope: type=message carries a message; type=session
/// carries the room state snapshot; call-* frames carry call signalling; anything else is ignored
/// defensively (the stream may grow new frames).
/// </summary>
internal sealed class ChatStateFrame
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("session")]
    public ChatSessionDto? Session { get; set; }

    [JsonPropertyName("message")]
    public ChatMessageDto? Message { get; set; }

    /// <summary>
    /// Nullable so an absent field is distinguishable; presence dispatch reads a missing userOnline
    /// as true and a missing operatorOnline as false.
    /// </summary>
    [JsonPropertyName("userOnline")]
    public bool? UserOnline { get; set; }

    [JsonPropertyName("operatorOnline")]
    public bool? OperatorOnline { get; set; }

    [JsonPropertyName("operator")]
    public string? Operator { get; set; }

    [JsonPropertyName("who")]
    public string? Who { get; set; }

    /// <summary>
    /// A typing frame is dropped unless both who and isTyping are present.
    /// </summary>
    [JsonPropertyName("isTyping")]
    public bool? IsTyping { get; set; }

    /// <summary>The call a <c>call-*</c> frame refers to.</summary>
    [JsonPropertyName("callId")]
    public string? CallId { get; set; }

    /// <summary>Who sent a relayed <c>call-*</c> frame ("user" or "operator").</summary>
    [JsonPropertyName("from")]
    public string? From { get; set; }

    /// <summary>The fields specific to a frame type (sdp, candidate, reason…).</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Payload { get; set; }
}
