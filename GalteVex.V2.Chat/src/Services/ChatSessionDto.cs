using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalteVex.V2.Chat.Services;

/// <summary>
/// Wire shape of a chat room: an email conversation between the account and
/// the account's AI Rapid operator. Participants are email addresses.
/// The kind rides along verbatim ("group" → Group, otherwise Direct).
/// </summary>
internal sealed class ChatSessionDto
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("subject")]
    public string? Subject { get; set; }

    /// <summary>
    /// Only "group" maps to Group; null or any other value is Direct.
    /// </summary>
    [JsonPropertyName("kind")]
    public string? Kind { get; set; }

    [JsonPropertyName("participants")]
    public IReadOnlyList<string>? Participants { get; set; }

    /// <summary>
    /// Absent numbers and dates read as 0 and DateTimeOffset.MinValue, since these properties are
    /// not nullable.
    /// </summary>
    [JsonPropertyName("messageCount")]
    public int MessageCount { get; set; }

    [JsonPropertyName("lastMessagePreview")]
    public string? LastMessagePreview { get; set; }

    [JsonPropertyName("lastActivityUtc")]
    public DateTimeOffset LastActivityUtc { get; set; }

    /// <summary>
    /// May be absent; GetSessionAsync treats null as an empty history.
    /// </summary>
    [JsonPropertyName("messages")]
    public IReadOnlyList<ChatMessageDto>? Messages { get; set; }

    /// <summary>
    /// Values other than pending, accepted or declined map to None.
    /// </summary>
    [JsonPropertyName("inviteState")]
    public string? InviteState { get; set; }

    [JsonPropertyName("unreadCount")]
    public int UnreadCount { get; set; }

    [JsonPropertyName("resolvedUtc")]
    public DateTimeOffset? ResolvedUtc { get; set; }
}
