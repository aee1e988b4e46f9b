namespace CalriLio.Abstractions;

/// <summary>An element's rectangle in physical screen pixels.</summary>
public sealed record ElementBounds(int X, int Y, int Width, int Height);
