using System.Text.Json;

namespace GalteVex.V2.Chat.Services;

/// <summary>
/// Parsed representation of an inbound call signalling event emitted by the server.
/// </summary>
/// <param name="Type">The signalling event type.</param>
/// <param name="CallId">Call session identifier the event refers to.</param>
/// <param name="From">Who initiated the event.</param>
/// <param name="Raw">The full event payload for additional fields specific to the event type.</param>
public sealed record CallSignalFrame(string Type, string CallId, string From, JsonElement Raw);
