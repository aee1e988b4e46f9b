namespace CalriLio.Abstractions;

/// <summary>A named task flow: the element keys operated, in order.</summary>
public sealed record AppFlow(string Id, string Description, IReadOnlyList<string> Steps);
