namespace CalriLio.Mcp;

/// <summary>
/// The result of one tools/call: the text content, an optional structured JSON copy (as a JSON
/// string) and an optional image.
/// </summary>
public sealed record McpCallResult(
    bool IsError,
    string? OutputText,
    object? Structured = null,
    byte[]? ImageData = null,
    string? ImageMimeType = null);
