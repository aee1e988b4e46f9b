namespace GalteVex.V2.Core.Engine;

/// <summary>
/// One part of a multimodal prompt or message.
/// </summary>
public abstract record ChatContentPart;
