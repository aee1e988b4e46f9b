namespace CalriLio.Abstractions;

/// <summary>A configuration key the app exposes to guides and agents.</summary>
public sealed record AppConfigKey(string Key, string Description);
