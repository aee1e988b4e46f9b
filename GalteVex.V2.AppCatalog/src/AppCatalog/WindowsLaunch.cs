namespace GalteVex.V2.AppCatalog;

public sealed record WindowsLaunch
{
    /// <summary>Registered URI scheme, e.g. "ai-notepad" (no "://").</summary>
    public string? Protocol { get; init; }
    public string? PackageFamilyName { get; init; }
    public string? DeepLinkPath { get; init; }
}
