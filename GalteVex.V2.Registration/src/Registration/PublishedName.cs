namespace GalteVex.V2.Registration;

/// <summary>An approved public display name.</summary>
public sealed record PublishedName(string Name);
