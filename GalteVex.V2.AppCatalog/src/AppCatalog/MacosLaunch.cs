/*
 * Optional macOS launch data: bundle id, URL scheme and deep-link path.
 */
namespace GalteVex.V2.AppCatalog;

public sealed record MacosLaunch
{
    public string? BundleId { get; init; }
    public string? Scheme { get; init; }
    public string? DeepLinkPath { get; init; }
}
