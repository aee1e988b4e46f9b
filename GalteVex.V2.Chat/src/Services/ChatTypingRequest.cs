/*
 * Body of the typing ping ChatClient posts to a room's typing route.
 */
using System.Text.Json.Serialization;

namespace GalteVex.V2.Chat.Services;

internal sealed record ChatTypingRequest(
    [property: JsonPropertyName("installId")] string InstallId,
    [property: JsonPropertyName("isTyping")] bool IsTyping);
