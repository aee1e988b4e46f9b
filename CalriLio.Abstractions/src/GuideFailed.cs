namespace CalriLio.Abstractions;

/// <summary>
/// A guidance analysis failed (target gone, model unavailable, drift budget
/// exhausted with no usable result).
/// </summary>
public sealed record GuideFailed(string GuideId, string Error) : GuideUpdate(GuideId);
