/*
 * Plain-text chat content part, beside ImageContentPart under ChatContentPart.
 */
namespace GalteVex.V2.Core.Engine;

public sealed record TextContentPart(string Text) : ChatContentPart;
