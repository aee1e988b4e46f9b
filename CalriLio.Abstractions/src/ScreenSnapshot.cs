namespace CalriLio.Abstractions;

/// <summary>The active screen, its elements and the names of the latest events.</summary>
public sealed record ScreenSnapshot(string? Active, IReadOnlyList<ElementState> Elements, IReadOnlyList<string> RecentEvents);
