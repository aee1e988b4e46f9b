/*
 * Request bodies the chat client posts as JSON. Each property names its camelCase wire key
 * explicitly, so the keys stay the same under any serializer naming policy.
 */
using System.Text.Json.Serialization;

namespace GalteVex.V2.Chat.Services;

internal record OpenChatRequest(
    [property: JsonPropertyName("installId")] string InstallId,
    [property: JsonPropertyName("appId")] string? AppId);

internal record SendChatMessageRequest(
    [property: JsonPropertyName("installId")] string InstallId,
    [property: JsonPropertyName("body")] string Body);

/// <summary>
/// Data is the file as base64, and ChatClient falls back to application/octet-stream when no MIME
/// type is given.
/// </summary>
internal record SendFileMessageRequest(
    [property: JsonPropertyName("installId")] string InstallId,
    [property: JsonPropertyName("fileName")] string FileName,
    [property: JsonPropertyName("data")] string Data,
    [property: JsonPropertyName("mimeType")] string MimeType);
