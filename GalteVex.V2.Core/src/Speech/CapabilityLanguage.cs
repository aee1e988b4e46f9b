namespace GalteVex.V2.Core.Speech;

/// <summary>A language offered by capabilities: ISO 639-1 code and English name.</summary>
public sealed record CapabilityLanguage(string Code, string DisplayName);
