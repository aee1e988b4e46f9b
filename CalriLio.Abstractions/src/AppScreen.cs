namespace CalriLio.Abstractions;

/// <summary>One screen (page, dialog) of the app.</summary>
public sealed record AppScreen(string Id, string Name, string Description);
