namespace CalriLio.Abstractions;

/// <summary>One element as read from the live screen.</summary>
public sealed record ElementState(string Key, string Kind, string? Value, bool Enabled, bool Visible, ElementBounds? Bounds);
