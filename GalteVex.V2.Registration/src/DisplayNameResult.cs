namespace GalteVex.V2.Registration;

/// <summary>Result of setting/clearing the optional, public display name.</summary>
public sealed record DisplayNameResult(bool Ok, string Status, string? ErrorCode = null);
