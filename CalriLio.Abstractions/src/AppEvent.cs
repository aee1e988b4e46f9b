namespace CalriLio.Abstractions;

/// <summary>A named app event an agent can wait for.</summary>
public sealed record AppEvent(string Name, string Description);
