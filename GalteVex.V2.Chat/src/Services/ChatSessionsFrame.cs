/*
 * Sessions listing response: the rooms, plus an unread count that ChatClient passes on.
 */
using System.Text.Json.Serialization;
using GalteVex.V2.Chat.Models;

namespace GalteVex.V2.Chat.Services;

internal record ChatSessionsFrame(
    [property: JsonPropertyName("sessions")] IReadOnlyList<ChatSessionDto> Sessions,
    [property: JsonPropertyName("unread")] int Unread);
