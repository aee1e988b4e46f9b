namespace GalteVex.V2.Core.Engine;

/// <summary>
/// An image given inline as bytes or by URL; bytes win when both are set.
/// </summary>
public sealed record ImageContentPart(string? Url, byte[]? Bytes, string? MediaType) : ChatContentPart;
